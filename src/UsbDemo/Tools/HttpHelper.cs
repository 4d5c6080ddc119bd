/*
 * Posts JSON to the production-line server named by ServerUrl in App.config.
 */
using System.Configuration;
using System.Net.Http;
using System.Text;

namespace UsbDemo.Tools
{
    public static class HttpHelper
    {
        private static readonly HttpClient client = new HttpClient();

        public static string HttpPost(string action, string json)
        {
            string url = ConfigurationManager.AppSettings["ServerUrl"] + action;
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Blocks until the reply body is read; the status code is not checked, so an error
            // answer's body comes back like any other.
            using var response = client.PostAsync(url, content).GetAwaiter().GetResult();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
