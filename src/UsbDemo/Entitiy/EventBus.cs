/*
 * Shared by the view models and the main window: asks the window to show or hide its mask.
 */
using System;

namespace UsbDemo.Entitiy
{
    public class EventBus
    {
        public event EventHandler<bool> OnWinMask;

        public string MaskMessage { get; private set; }

        public void Mask(bool show, string message)
        {
            MaskMessage = message;
            OnWinMask?.Invoke(this, show);
        }
    }
}
