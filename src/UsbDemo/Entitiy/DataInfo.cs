/*
 * The filter of a server query: parts of the SN and ID codes.
 */
namespace UsbDemo.Entitiy
{
    public class DataInfo
    {
        public string SnCodeInput { get; set; }

        public string IdCodeInput { get; set; }
    }
}
