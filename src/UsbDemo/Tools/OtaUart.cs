/*
 * Firmware upgrade of one tag over a serial port: builds the packets from the file, answers the
 * tag's AT+IAP:, ACK, NAK and CAN replies, and reports each step through OnOtaMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using UsbDemo.Entitiy;

namespace UsbDemo.Tools
{
    /// <summary>
    /// Runs one port's upgrade as a small state machine: Init fills packets, Send sets the port,
    /// StartOta asks the tag for upgrade mode, and _sp_DataReceived moves through the packets as
    /// reply bytes arrive.
    /// </summary>
    public class OtaUart
    {
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18;
        private const byte EOT = 0x04;

        private readonly string portName;
        private readonly string fileName;
        private readonly List<byte[]> packets = new List<byte[]>();
        private SerialPort serialPort;
        private string receivedText = string.Empty;
        /// <summary>
        /// -1 while waiting for the tag's "AT+IAP:" text; after that, the index of the packet last
        /// written, which the next ACK or NAK refers to.
        /// </summary>
        private int current = -1;
        /// <summary>
        /// Gates the receive handler: bytes that arrive while this is false are read and dropped,
        /// and finishing, cancelling or a failure clears it.
        /// </summary>
        private bool started;

        public event EventHandler<OtaUartEventArgs> OnOtaMessage;

        public OtaUart(string portName, int baudRate, string fileName)
        {
            this.portName = portName;
            this.fileName = fileName;
        }

        /// <summary>
        /// 读取升级文件，生成升级报文
        /// </summary>
        public bool Init()
        {
            byte[] file;
            try
            {
                file = File.ReadAllBytes(fileName);
            }
            catch (Exception)
            {
                return false;
            }
            packets.Clear();
            byte[] name = SerialPortHelper.AppandOrDeleteZeroToEndByte(Encoding.ASCII.GetBytes(Path.GetFileName(fileName)));
            // The length is the file size as BitConverter bytes, with trailing zeros cut and one
            // zero kept: 2500 bytes (C4 09 00 00 on a little-endian machine) becomes C4 09 00.
            byte[] length = SerialPortHelper.AppandOrDeleteZeroToEndByte(BitConverter.GetBytes(file.Length));
            // The header packet holds the name, a zero, the length, then 0x00 padding to 128 body
            // bytes; for "fw.bin" that is 7 + 3 bytes and 118 pad bytes, 133 bytes in all with
            // head and CRC.
            packets.Add(Packet(0x01, 0, name.Concat(length).Concat(SerialPortHelper.AppandRestLength(name, length, 128, 0x00)).ToArray()));
            // Rounds up to whole 1024-byte blocks: 2500 bytes gives 3, the last holding 452 file
            // bytes and 572 bytes of 0x1A; an empty file gives none.
            int count = (file.Length + 1023) / 1024;
            for (int j = 1; j <= count; j++)
            {
                byte[] data = file.Skip((j - 1) * 1024).Take(1024).ToArray();
                // The sequence byte wraps, so block 256 carries 0 again.
                packets.Add(Packet(0x02, j % 256, data.Concat(SerialPortHelper.AppandRestLength(data, null, 1024, 0x1A)).ToArray()));
            }
            // Two single EOT bytes come next, then an all-zero header; a 2500-byte file thus
            // yields 7 packets, with the EOTs at indexes 4 and 5.
            packets.Add(new[] { EOT });
            packets.Add(new[] { EOT });
            packets.Add(Packet(0x01, 0, SerialPortHelper.AppandRestLength(null, null, 128, 0x00)));
            return true;
        }

        private static byte[] Packet(byte fun, int seq, byte[] body)
        {
            // The head is the function byte, the sequence's low byte and its complement: sequence
            // 3 gives 03 FC.
            byte[] head = { fun, SerialPortHelper.Uint16ToSingleByte(seq), SerialPortHelper.Uint16ToSingleByte(255 - seq) };
            // CRC16_modbus returns the high byte first, so Reverse places the low byte first after
            // the body.
            return head.Concat(body).Concat(SerialPortHelper.CRC16_modbus(body).Reverse()).ToArray();
        }

        /// <summary>
        /// 在给定串口上发送文本，之后的报文也走这个串口
        /// </summary>
        public async Task Send(SerialPort port, string text)
        {
            // Every later packet goes to this port, so Send must run before StartOta; each call
            // waits 200 ms after its write.
            serialPort = port;
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            serialPort.Write(bytes, 0, bytes.Length);
            await Task.Delay(200);
        }

        public void StartOta()
        {
            // Resets the state so each run starts by waiting for "AT+IAP:"; Init must already have
            // filled packets, whose count goes out as the StepForward value.
            started = true;
            current = -1;
            receivedText = string.Empty;
            Raise(OtaMessageType.StepForward, packets.Count, "升级中");
            byte[] bytes = Encoding.ASCII.GetBytes("AT+IAP\r\n");
            serialPort.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// SerialPort raises DataReceived on a secondary thread, so OnOtaMessage handlers run on
        /// that thread too.
        /// </summary>
        public void _sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var port = (SerialPort)sender;
            // Every pending byte is read before started is checked, so bytes that arrive outside
            // an upgrade are drained and discarded instead of being seen by a later run.
            byte[] data = new byte[port.BytesToRead];
            int read = port.Read(data, 0, data.Length);
            if (!started)
            {
                return;
            }
            try
            {
                foreach (byte b in data.Take(read))
                {
                    if (current < 0)
                    {
                        receivedText += (char)b;
                        // Text builds up until the marker appears, even across several reads; once
                        // packet 0 is out, current is 0 and the remaining bytes of the same read
                        // are treated as replies.
                        if (receivedText.Contains("AT+IAP:"))
                        {
                            Raise(OtaMessageType.Info, 0, "开始传输");
                            SendPacket(0);
                        }
                    }
                    else if (b == ACK)
                    {
                        Raise(OtaMessageType.Progress, current + 1, string.Empty);
                        // An ACK to the last packet ends the run: with 7 packets, the ACK to index
                        // 6 makes current + 1 equal 7 and raises Finished.
                        if (current + 1 == packets.Count)
                        {
                            started = false;
                            Raise(OtaMessageType.Finished, packets.Count, "升级完成");
                            return;
                        }
                        SendPacket(current + 1);
                    }
                    else if (b == NAK)
                    {
                        // A NAK to an EOT packet moves on to the next packet instead of repeating
                        // it; a NAK to any other packet resends that same packet.
                        if (packets[current][0] == EOT)
                        {
                            Raise(OtaMessageType.Progress, current + 1, string.Empty);
                            SendPacket(current + 1);
                        }
                        else
                        {
                            Raise(OtaMessageType.Info, current, "重发第" + current + "包");
                            SendPacket(current);
                        }
                    }
                    else if (b == CAN)
                    {
                        started = false;
                        Raise(OtaMessageType.Error, current, "升级被取消");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from a packet write or from an event handler ends the run and is
                // reported as Error.
                started = false;
                Raise(OtaMessageType.Error, current, "设备已断开，升级失败:" + ex.Message);
            }
        }

        private void SendPacket(int index)
        {
            // current is set before the write, so the reply to this packet is matched against this
            // index.
            current = index;
            serialPort.Write(packets[index], 0, packets[index].Length);
        }

        private void Raise(OtaMessageType type, int value, string message)
        {
            // Value depends on the type: the packet total for StepForward and Finished, the
            // acknowledged count for Progress, and the packet index for resends, errors and
            // cancels.
            OnOtaMessage?.Invoke(this, new OtaUartEventArgs { Type = type, PortName = portName, Value = value, Message = message });
        }
    }
}
