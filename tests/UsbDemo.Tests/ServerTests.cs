using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using UsbDemo.Entitiy;
using UsbDemo.Tools;

using Xunit;

namespace UsbDemo.Tests
{
    /// <summary>
    /// Query and record codes through HttpHelper against a TagServer on a free local port.
    /// </summary>
    public class ServerTests
    {
        private static readonly Lazy<bool> server = new Lazy<bool>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = $"http://127.0.0.1:{port}/";
            string config = Path.Combine(Path.GetTempPath(), $"usbdemo-{port}.config");
            File.WriteAllText(config, $"<configuration><appSettings><add key=\"ServerUrl\" value=\"{url}\" /></appSettings></configuration>");
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
            Task.Run(() => TagServer.Program.Main(new[] { url }));
            return true;
        });

        private static string Post(string action, object body)
        {
            _ = server.Value;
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

        private static int Add(string sn, string id)
        {
            var unique = new Unique { Id = Guid.NewGuid(), SnCode = sn, IdCode = id, CreatedTime = DateTime.Now, UpdatedTime = DateTime.Now };
            return JsonConvert.DeserializeObject<ApiResult>(Post("AddUpdateUnique", unique)).Code;
        }

        [Fact]
        public void QuaryDataInfos_ReturnsThePairsThatContainBothInputs()
        {
            Add("Q-SN-100", "Q-ID-100");
            Add("Q-SN-101", "Q-ID-101");
            Add("Q-SN-200", "Q-ID-200");

            var some = JsonConvert.DeserializeObject<List<Unique>>(Post("QuaryDataInfos", new DataInfo { SnCodeInput = "Q-SN-1", IdCodeInput = "" }));
            var none = JsonConvert.DeserializeObject<List<Unique>>(Post("QuaryDataInfos", new DataInfo { SnCodeInput = "Q-SN-1", IdCodeInput = "Q-ID-200" }));

            Assert.Equal(new[] { "Q-SN-100", "Q-SN-101" }, some.ConvertAll(u => u.SnCode));
            Assert.Equal("Q-ID-101", some[1].IdCode);
            Assert.Empty(none);
        }

        [Fact]
        public void AddUpdateUnique_AddsAndRepeatsAPairButRefusesAnotherPairing()
        {
            Assert.Equal(200, Add("A-SN-1", "A-ID-1"));
            Assert.Equal(200, Add("A-SN-1", "A-ID-1"));
            Assert.NotEqual(200, Add("A-SN-1", "A-ID-2"));
            Assert.NotEqual(200, Add("A-SN-2", "A-ID-1"));
        }
    }
}
