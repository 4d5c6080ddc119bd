/*
 * One line of the serial traffic log.
 */
using System;

namespace UsbDemo.Entitiy
{
    public class LogInfo
    {
        public DateTime DateTime { get; set; }

        public string Message { get; set; }
    }
}
