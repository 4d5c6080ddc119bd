/*
 * Exercises UsbDemo's MainWindowViewModel through its commands as the window would, with the
 * serial port opened on a pty slave. NewViewModel starts the shared TagServer and test config
 * first, so settings and HTTP calls resolve, and OpenPort then selects the slave and runs the open
 * command. Nothing answers on the master. The tests therefore check only what was written there or
 * what the view model recorded: log lines, queued test commands, computed limit windows and query
 * results.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using UsbDemo.Entitiy;
using UsbDemo.ViewModels;

using Xunit;

namespace UsbDemo.Tests
{
    /// <summary>
    /// The main window's jobs through MainWindowViewModel's commands, with the test port on a pty
    /// whose master is read and not answered.
    /// </summary>
    public class ViewModelTests
    {
        private static MainWindowViewModel NewViewModel()
        {
            TestHost.Start();
            return new MainWindowViewModel(new EventBus(), null, null);
        }

        private static MainWindowViewModel OpenPort(Pty pty)
        {
            var vm = NewViewModel();
            vm.SelectedComName = pty.SlaveName;
            vm.IsOpenCloseSerialPortBtnChecked = true;
            vm.OpenCloseSerialPortCommand.Execute(null);
            return vm;
        }

        private static string ReadMaster(Pty pty, int length)
        {
            var read = Task.Run(() =>
            {
                var bytes = new byte[length];
                // Read may return fewer bytes than asked, so it loops until length bytes have
                // arrived; on a pty it blocks until the view model writes.
                for (int n = 0; n < length;) n += pty.Master.Read(bytes, n, length - n);
                return Encoding.ASCII.GetString(bytes);
            });
            // Reading on a task lets a missing write fail the test after 10 seconds instead of
            // blocking it forever.
            Assert.True(read.Wait(TimeSpan.FromSeconds(10)));
            return read.Result;
        }

        [Fact]
        public void OpenClose_OpensTheSelectedPortAndClosesItAgain()
        {
            using var pty = new Pty();
            var vm = OpenPort(pty);
            Assert.Contains("已连接", vm.LogInfos.Last().Message);
            Assert.True(vm.IsSerialPortOpen());

            vm.IsOpenCloseSerialPortBtnChecked = false;
            vm.OpenCloseSerialPortCommand.Execute(null);
            Assert.Contains("已关闭", vm.LogInfos.Last().Message);
            Assert.False(vm.IsSerialPortOpen());

            // A path that does not exist makes the open fail, and the failure message must be the
            // newest log entry.
            vm.SelectedComName = "/dev/no-such-port";
            vm.IsOpenCloseSerialPortBtnChecked = true;
            vm.OpenCloseSerialPortCommand.Execute(null);
            Assert.Equal("建立串口连接失败", vm.LogInfos.Last().Message);
        }

        [Theory]
        [InlineData(nameof(MainWindowViewModel.TagOffPowerCommand), "AT+TagPowerOff\r\n")]
        [InlineData(nameof(MainWindowViewModel.ReadSnCodeCommand), "+++\r\nAT+SNID?\r\n")]
        [InlineData(nameof(MainWindowViewModel.SaveCommand), "+++\r\nAT+SNID=000070026C01234\r\nAT+MACID=20400007\r\n")]
        public void TagCommands_WriteTheirAtLinesToThePort(string command, string expected)
        {
            using var pty = new Pty();
            var vm = OpenPort(pty);
            vm.SnCode = "000070026C01234";
            vm.IdCode = "20400007";

            ((System.Windows.Input.ICommand)typeof(MainWindowViewModel).GetProperty(command).GetValue(vm)).Execute(null);

            // Exactly the expected number of bytes is read back, so output sent ahead of these
            // lines or in a different order fails the comparison.
            Assert.Equal(expected, ReadMaster(pty, expected.Length));
        }

        [Fact]
        public void AndOne_CountsTheSnSuffixAndTheIdInHex()
        {
            var vm = NewViewModel();
            vm.SnCode = "000070026C0100F";
            vm.IdCode = "204000FF";

            // The SN suffix ...0100F plus one gives ...01010 with a carry, and 204000FF plus one
            // gives 20400100, so both are counted in hex rather than decimal.
            vm.AndOneCommand.Execute(null);

            Assert.Equal("000070026C01010", vm.SnCode);
            Assert.Equal("20400100", vm.IdCode);
        }

        [Fact]
        public void ReloadLimits_ReplacesAnUnsavedEditWithTheSavedValue()
        {
            var vm = NewViewModel();
            vm.Charge_vol = "9.9";

            // Charge_vol was edited to 9.9 but not saved, so the reload must bring back the
            // AppSettings value.
            vm.QurayCofigCommand.Execute(null);

            Assert.Equal(ConfigurationManager.AppSettings["Charge_vol"], vm.Charge_vol);
        }

        [Fact]
        public void BeginTest_QueuesTheFifteenCommandsWithWindowsFromTheSavedLimits()
        {
            using var pty = new Pty();
            var vm = OpenPort(pty);
            vm.SnCode = "000070026C01234";
            vm.IdCode = "20400007";
            // Since 9.9 is never saved, the windows checked below must come from AppSettings, not
            // from this edit.
            vm.Charge_vol = "9.9";

            vm.BeginTestCommand.Execute(null);

            Assert.Equal(new[]
            {
                "+++", "AT+SNID=000070026C01234", "AT+MACID=20400007", "AT+MACID?", "AT+CHARGE?", "AT+DISCHARGE", "AT+BAT?",
                "AT+GSENSOR", "AT+UWB", "AT+LEDRED", "AT+LEDBLUE", "AT+LEDGREEN", "AT+KEY", "AT+BUZZER", "AT+VIBRATOR",
            }, vm.TestContentInfos.Select(x => x.TestMessage));
            Assert.Equal(Enumerable.Range(1, 15), vm.TestContentInfos.Select(x => x.SeqNum));
            // Reads a private double field by name through reflection.
            double Window(string name) => (double)typeof(MainWindowViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vm);
            double chargeVol = double.Parse(ConfigurationManager.AppSettings["Charge_vol"]);
            double chargeVolError = double.Parse(ConfigurationManager.AppSettings["Charge_volError"]);
            // Each window is the saved value plus or minus its saved error; a saved 4.2 with error
            // 0.1 would give about 4.3 and 4.1.
            Assert.Equal(chargeVol + chargeVolError, Window("Charge_volHigh"));
            Assert.Equal(chargeVol - chargeVolError, Window("Charge_volLow"));
            Assert.Equal(double.Parse(ConfigurationManager.AppSettings["RSSI"]) - double.Parse(ConfigurationManager.AppSettings["RSSIError"]), Window("RSSILow"));
        }

        [Fact]
        public void Query_FillsQuaryInfosWithThePairsThatMatchTheInputs()
        {
            // Two of the three seeded SNs start with Q-SN-1, and with an empty ID input the query
            // should return just those two, in the order checked below.
            ServerTests.Add("Q-SN-100", "Q-ID-100");
            ServerTests.Add("Q-SN-101", "Q-ID-101");
            ServerTests.Add("Q-SN-200", "Q-ID-200");
            var vm = NewViewModel();
            vm.SnCodeInput = "Q-SN-1";
            vm.IdCodeInput = "";

            vm.QuaryDataInfoCommand.Execute(null);

            Assert.Equal(new[] { "Q-SN-100", "Q-SN-101" }, vm.QuaryInfos.Select(u => u.SnCode));
            // The second result must carry the ID that was seeded with its own SN.
            Assert.Equal("Q-ID-101", vm.QuaryInfos[1].IdCode);
        }
    }
}
