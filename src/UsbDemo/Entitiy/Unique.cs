/*
 * An SN/ID code pair as the production-line server keeps it.
 */
using System;

namespace UsbDemo.Entitiy
{
    public class Unique
    {
        public Guid Id { get; set; }

        public string SnCode { get; set; }

        public string IdCode { get; set; }

        public DateTime CreatedTime { get; set; }

        public DateTime UpdatedTime { get; set; }
    }
}
