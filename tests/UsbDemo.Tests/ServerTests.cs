/*
 * Posts Unique records to a TagServer through HttpHelper and checks the returned codes. Post
 * starts the shared test server first and retries while the server is still coming up.
 * ViewModelTests also uses Add, to seed data for its query test.
 */
using Newtonsoft.Json;

using System;
using System.Threading.Tasks;

using UsbDemo.Entitiy;
using UsbDemo.Tools;

using Xunit;

namespace UsbDemo.Tests
{
    /// <summary>
    /// Record codes through HttpHelper against a TagServer on a free local port.
    /// </summary>
    public class ServerTests
    {
        private static string Post(string action, object body)
        {
            TestHost.Start();
            // The first 50 failures are caught with 100 ms between tries, about five seconds for
            // the server to start listening; the 51st failure propagates.
            for (int i = 0; ; i++)
            {
                try
                {
                    return HttpHelper.HttpPost(action, JsonConvert.SerializeObject(body));
                }
                catch (Exception) when (i < 50)
                {
                    Task.Delay(100).Wait();
                }
            }
        }

        public static int Add(string sn, string id)
        {
            var unique = new Unique { Id = Guid.NewGuid(), SnCode = sn, IdCode = id, CreatedTime = DateTime.Now, UpdatedTime = DateTime.Now };
            return JsonConvert.DeserializeObject<ApiResult>(Post("AddUpdateUnique", unique)).Code;
        }

        [Fact]
        public void AddUpdateUnique_AddsAndRepeatsAPairButRefusesAnotherPairing()
        {
            Assert.Equal(200, Add("A-SN-1", "A-ID-1"));
            Assert.Equal(200, Add("A-SN-1", "A-ID-1"));
            // The same SN with a new ID, and a new SN with an ID already in use, must both get a
            // code other than 200, while repeating an identical pair returns 200.
            Assert.NotEqual(200, Add("A-SN-1", "A-ID-2"));
            Assert.NotEqual(200, Add("A-SN-2", "A-ID-1"));
        }
    }
}
