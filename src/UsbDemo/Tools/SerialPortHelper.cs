/*
 * Serial port lists and the byte helpers that build firmware packets.
 */
using System.IO.Ports;
using System.Linq;

namespace UsbDemo.Tools
{
    public static class SerialPortHelper
    {
        public static string[] GetLocalComList()
        {
            return SerialPort.GetPortNames();
        }

        public static int[] GetLocalBandRateList()
        {
            return new[] { 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 115200, 230400, 460800, 921600 };
        }

        /// <summary>
        /// 低8位
        /// </summary>
        public static byte Uint16ToSingleByte(int value)
        {
            // Keeps the low 8 bits: 300 (0x12C) gives 0x2C, and -1 gives 0xFF.
            return (byte)(value & 0xFF);
        }

        /// <summary>
        /// 去掉末尾的0，再加一个0，代表字符串结束
        /// </summary>
        public static byte[] AppandOrDeleteZeroToEndByte(byte[] bytes)
        {
            int length = bytes.Length;
            // Cuts every trailing zero, then appends a single terminator: {41 00 00} gives {41
            // 00}, and an all-zero or empty array gives {00}.
            while (length > 0 && bytes[length - 1] == 0)
            {
                length--;
            }
            return bytes.Take(length).Append((byte)0).ToArray();
        }

        /// <summary>
        /// 补齐到总长度所需的填充字节
        /// </summary>
        public static byte[] AppandRestLength(byte[] first, byte[] second, int totalLength, byte pad)
        {
            // A null part counts as length 0, and a total that is already reached or passed gives
            // no padding; 10 bytes used of 128 gives 118 pad bytes.
            int rest = totalLength - (first?.Length ?? 0) - (second?.Length ?? 0);
            return Enumerable.Repeat(pad, rest < 0 ? 0 : rest).ToArray();
        }

        /// <summary>
        /// CRC16/MODBUS，高字节在前
        /// </summary>
        public static byte[] CRC16_modbus(byte[] data)
        {
            // Starts from 0xFFFF with the reflected polynomial 0xA001 and no final XOR; the result
            // is returned high byte first, so OtaUart reverses it to send the low byte first.
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return new[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
        }
    }
}
