/*
 * Main window that takes the injected event bus and handles its overlay on/off event.
 */
using System.Windows;

using UsbDemo.Entitiy;

namespace UsbDemo.Views
{
    public partial class MainWindow : Window
    {
        private readonly EventBus eventBus;

        public MainWindow(EventBus _eventBus)
        {
            eventBus = _eventBus;
            // While subscribed, the bus's event holds a reference to this window.
            eventBus.OnWinMask += _eventBus_OnWinMask;
            InitializeComponent();
        }

        private void _eventBus_OnWinMask(object sender, bool e)
        {
            Dispatcher.Invoke(() =>
            {
                if (e)
                {
                    MaskText.Text = eventBus.MaskMessage;
                    MaskGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    MaskGrid.Visibility = Visibility.Collapsed;
                }
            });
        }
    }
}
