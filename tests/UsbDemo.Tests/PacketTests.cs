/*
 * Checks the byte helpers the firmware packets are built from: the Modbus CRC-16 of the standard
 * check string, and the padding that brings a header to 128 bytes and a data block to 1024.
 */
using System.Linq;
using System.Text;

using UsbDemo.Tools;

using Xunit;

namespace UsbDemo.Tests
{
    /// <summary>
    /// The byte rules the firmware packets rest on.
    /// </summary>
    public class PacketTests
    {
        [Fact]
        public void CRC16_modbus_GivesTheCheckValueHighByteFirst()
        {
            // The Modbus CRC of "123456789" is 0x4B37, and the helper returns the high byte 0x4B
            // first.
            Assert.Equal(new byte[] { 0x4B, 0x37 }, SerialPortHelper.CRC16_modbus(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void Padding_FillsTheLastDataBlockWith1AAndTheHeaderWithZero()
        {
            byte[] name = SerialPortHelper.AppandOrDeleteZeroToEndByte(Encoding.ASCII.GetBytes("fw.bin"));
            byte[] length = SerialPortHelper.AppandOrDeleteZeroToEndByte(new byte[] { 0xC4, 0x09, 0, 0 });
            byte[] headerPad = SerialPortHelper.AppandRestLength(name, length, 128, 0x00);
            byte[] dataPad = SerialPortHelper.AppandRestLength(new byte[1000], null, 1024, 0x1A);

            Assert.Equal(0, name.Last());
            Assert.Equal(new byte[] { 0xC4, 0x09, 0 }, length);
            // "fw.bin" plus its zero is 7 bytes and the length 2500 (0x09C4, little-endian)
            // trimmed to C4 09 00 is 3, so 118 bytes of padding complete the 128-byte header.
            Assert.Equal(128 - 7 - 3, headerPad.Length);
            Assert.All(headerPad, b => Assert.Equal(0, b));
            // 1000 data bytes leave 24 bytes of 0x1A to reach 1024.
            Assert.Equal(24, dataPad.Length);
            Assert.All(dataPad, b => Assert.Equal(0x1A, b));
        }
    }
}
