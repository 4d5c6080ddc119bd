/*
 * One firmware packet and whether it has been sent.
 */
namespace UsbDemo.Entitiy
{
    public class UpdateData
    {
        public int SeqNum { get; set; }

        public byte[] BarraySendData { get; set; }

        public string SendFlag { get; set; }
    }
}
