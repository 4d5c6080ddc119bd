/*
 * The server's answer to a write: 200 on success.
 */
namespace UsbDemo.Entitiy
{
    public class ApiResult
    {
        public int Code { get; set; }
    }
}
