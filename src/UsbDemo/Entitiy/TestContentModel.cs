/*
 * One step of the test queue: the command or result text and its status.
 */
namespace UsbDemo.Entitiy
{
    public class TestContentModel
    {
        public int SeqNum { get; set; }

        public string TestMessage { get; set; }

        public string TestStatus { get; set; }
    }
}
