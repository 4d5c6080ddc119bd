using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace UsbDemo.Tests
{
    /// <summary>
    /// Points the test host's config file at a copy of App.config whose ServerUrl names a TagServer
    /// on a free local port. Call Start before anything reads the configuration.
    /// </summary>
    public static class TestHost
    {
        private static readonly Lazy<string> server = new Lazy<string>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = $"http://127.0.0.1:{port}/";
            string config = Path.Combine(Path.GetTempPath(), $"usbdemo-{port}.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDir, "App.config")).Replace("http://127.0.0.1:5080/", url));
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
            Task.Run(() => TagServer.Program.Main(new[] { url }));
            return url;
        });

        public static string AppDir
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "UsbDemo.sln"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "src", "UsbDemo");
            }
        }

        public static string Start() => server.Value;
    }
}
