/*
 * Checks that App.config declares every key MainWindowViewModel's LoadConfig reads through
 * Settings["…"], plus ServerUrl, by reading both files as text rather than running the app.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Xunit;

namespace UsbDemo.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void AppConfig_HoldsEveryKeyThatLoadConfigReadsAndServerUrl()
        {
            string app = TestHost.AppDir;
            string viewModel = File.ReadAllText(Path.Combine(app, "ViewModels", "MainWindowViewModel.cs"));
            string loadConfig = viewModel.Substring(viewModel.IndexOf("void LoadConfig"));
            // The cut ends at the first line that starts with eight spaces and a closing brace,
            // which is where the method ends at its indentation, so reformatting LoadConfig can
            // shift this cut.
            loadConfig = loadConfig.Substring(0, loadConfig.IndexOf("\n        }"));
            var read = Regex.Matches(loadConfig, "Settings\\[\"(\\w+)\"\\]").Select(m => m.Groups[1].Value).ToList();
            var keys = XDocument.Load(Path.Combine(app, "App.config")).Descendants("add").Select(a => (string)a.Attribute("key")).ToList();

            // Exactly 16 reads are expected, so this count must change whenever a Settings read is
            // added to LoadConfig or removed from it.
            Assert.Equal(16, read.Count);
            Assert.All(read.Append("ServerUrl"), key => Assert.Contains(key, keys));
        }
    }
}
