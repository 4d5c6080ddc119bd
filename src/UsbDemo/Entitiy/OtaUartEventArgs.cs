/*
 * What an OtaUart reports about the upgrade on its port.
 */
using System;

namespace UsbDemo.Entitiy
{
    public enum OtaMessageType
    {
        Error,
        Info,
        Progress,
        StepForward,
        Finished,
    }

    public class OtaUartEventArgs : EventArgs
    {
        public OtaMessageType Type { get; set; }

        public string PortName { get; set; }

        public int Value { get; set; }

        public string Message { get; set; }
    }
}
