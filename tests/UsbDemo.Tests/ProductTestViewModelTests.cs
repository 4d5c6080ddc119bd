/*
 * Checks that in ProductTest's MainWindowViewModel, starting a test after the port was closed and
 * reopened mid-run closes the previous run's log file. The first run's FileStream is read from the
 * private fs field by reflection before the port is cycled. This keeps that stream reachable for
 * inspection after the second BeginTest replaces the field.
 */
using System.IO;
using System.Reflection;

using UsbDemo.Entitiy;

using ProductTest.ViewModels;

using Xunit;

namespace UsbDemo.Tests
{
    /// <summary>
    /// The ProductTest version of the main view model, built as the program builds UsbDemo's.
    /// </summary>
    public class ProductTestViewModelTests
    {
        [Fact]
        public void BeginTest_AfterARunCutShortByClosingThePort_ClosesThatRunsLogFile()
        {
            using var pty = new Pty();
            TestHost.Start();
            var vm = new MainWindowViewModel(new EventBus(), null, null);
            vm.SelectedComName = pty.SlaveName;
            vm.IsOpenCloseSerialPortBtnChecked = true;
            vm.OpenCloseSerialPortCommand.Execute(null);
            vm.BeginTestCommand.Execute(null);
            var firstLog = (FileStream)typeof(MainWindowViewModel).GetField("fs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vm);

            vm.IsOpenCloseSerialPortBtnChecked = false;
            vm.OpenCloseSerialPortCommand.Execute(null);
            vm.IsOpenCloseSerialPortBtnChecked = true;
            vm.OpenCloseSerialPortCommand.Execute(null);
            vm.BeginTestCommand.Execute(null);

            // Fifteen entries is the count a single run queues, so the second run did not add to
            // the first run's list.
            Assert.Equal(15, vm.TestContentInfos.Count);
            // A disposed FileStream reports CanWrite as false.
            Assert.False(firstLog.CanWrite);
        }
    }
}
