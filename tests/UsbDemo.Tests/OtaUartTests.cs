/*
 * Runs a full firmware upgrade through OtaUart over a pseudo-terminal, with TagDevice reading the
 * master end as the tag, then checks the reported events and the file the tag wrote. The Upgrade
 * helper writes a 2500-byte firmware file to a fresh temp folder and wires a test-owned
 * SerialPort's DataReceived to OtaUart's handler. It starts the device on a background task, then
 * calls Init, sends the "+++" line and StartOta in that order, and waits for a Finished or Error
 * event. Two tests run it with and without one refused block, and a third checks Init on a missing
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TagSim;

using UsbDemo.Entitiy;
using UsbDemo.Tools;

using Xunit;

namespace UsbDemo.Tests
{
    /// <summary>
    /// The firmware upgrade, as Upload runs it, against TagSim's device logic on a pty pair.
    /// </summary>
    public class OtaUartTests
    {
        private static (List<OtaUartEventArgs> Events, byte[] Firmware, byte[] Received) Upgrade(bool nakOnce)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ota-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "fw.bin");
            // Each byte is i*7 cut to a byte, so blocks differ and a misplaced one changes what
            // the tag receives; 2500 bytes gives the three data blocks counted in the first test.
            byte[] firmware = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, firmware);

            using var pty = new Pty();
            using var serialPort = new SerialPort(pty.SlaveName, 115200);
            var otaUart = new OtaUart(pty.SlaveName, 115200, file);
            var events = new List<OtaUartEventArgs>();
            var done = new ManualResetEventSlim();
            otaUart.OnOtaMessage += (s, e) =>
            {
                // The list is locked because the handler may run on a thread other than the
                // test's.
                lock (events) events.Add(e);
                // Either terminal event releases the wait, so a failed upgrade returns at once
                // instead of running into the timeout.
                if (e.Type == OtaMessageType.Finished || e.Type == OtaMessageType.Error) done.Set();
            };
            serialPort.DataReceived += otaUart._sp_DataReceived;
            serialPort.Open();
            var device = new TagDevice(pty.Master, new TagSettings { FirmwareDir = Path.Combine(dir, "out"), NakOnce = nakOnce });
            // The IOException is swallowed because disposing the pty at the end of Upgrade closes
            // the master under the running device loop.
            Task.Run(() => { try { device.Run(); } catch (IOException) { } });

            Assert.True(otaUart.Init());
            otaUart.Send(serialPort, "+++\r\n").Wait();
            otaUart.StartOta();

            // A false here means neither Finished nor Error arrived within 30 seconds.
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            return (events, firmware, File.ReadAllBytes(device.ReceivedFile));
        }

        [Fact]
        public void Upgrade_SendsEveryPacketAndTheTagReceivesTheFile()
        {
            var (events, firmware, received) = Upgrade(false);

            // header, 3 data blocks, 2 EOT, closing header
            Assert.Equal(OtaMessageType.StepForward, events[0].Type);
            // The first StepForward value of 7 is the packet total from the comment above, and the
            // seven Progress events count the same packets.
            Assert.Equal(7, events[0].Value);
            Assert.Equal(7, events.Count(e => e.Type == OtaMessageType.Progress));
            Assert.Equal(OtaMessageType.Finished, events.Last().Type);
            Assert.Equal(firmware, received);
        }

        [Fact]
        public void Upgrade_ResendsABlockThatTheTagRefuses()
        {
            var (events, firmware, received) = Upgrade(true);

            // With NakOnce the test expects an Info event with Value 1 and still seven Progress
            // events, so the resent block is not counted twice.
            Assert.Contains(events, e => e.Type == OtaMessageType.Info && e.Value == 1);
            Assert.Equal(7, events.Count(e => e.Type == OtaMessageType.Progress));
            Assert.Equal(OtaMessageType.Finished, events.Last().Type);
            Assert.Equal(firmware, received);
        }

        [Fact]
        public void Init_IsFalseForAMissingFile()
        {
            // The port name is never opened; Init returns false because the Guid-named file does
            // not exist.
            Assert.False(new OtaUart("COM1", 115200, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin")).Init());
        }
    }
}
