/*
 * Stand-in for the tag. TagDevice answers the production test's AT commands on a stream with
 * readings from its settings, keeps SNID/MACID, and receives a firmware upgrade (header, 1024-byte
 * blocks, EOT, closing header) with a CRC16/MODBUS check on each block, writing the file out.
 * Usage: TagSim <serial port> [settings.json]
 */
using Newtonsoft.Json;

using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace TagSim
{
    public class TagSettings
    {
        public string LED { get; set; } = "OK";
        public string Charge_vol { get; set; } = "5.0V";
        public string Charge_cur { get; set; } = "300mA";
        public string Discharge_vol { get; set; } = "3.3V";
        public string Discharge_cur { get; set; } = "10mA";
        public string Bat_vol { get; set; } = "3.9V";
        public string Bat_rate { get; set; } = "80%";
        public string Acceleration { get; set; } = "1.0g";
        public string Distance { get; set; } = "100cm";
        public string RSSI { get; set; } = "-70dbm";
        public string FirmwareDir { get; set; } = "firmware";
        /// <summary>Answer the first data block with NAK once, to exercise a resend.</summary>
        public bool NakOnce { get; set; }
    }

    public class TagDevice
    {
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private readonly Stream stream;
        private readonly TagSettings settings;
        private string snid = "";
        private string macid = "";

        public TagDevice(Stream stream, TagSettings settings)
        {
            this.stream = stream;
            this.settings = settings;
        }

        /// <summary>Path of the last firmware file received.</summary>
        public string ReceivedFile { get; private set; }

        public void Run()
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != '\n')
                {
                    if (b != '\r') line.Append((char)b);
                    continue;
                }
                string command = line.ToString();
                line.Clear();
                string reply = Answer(command);
                if (reply != null) Write(Encoding.ASCII.GetBytes(reply + "\r\n"));
                if (command == "AT+IAP") ReceiveFirmware();
            }
        }

        public string Answer(string command)
        {
            if (command.StartsWith("AT+SNID=")) { snid = command.Substring(8); return "OK"; }
            if (command.StartsWith("AT+MACID=")) { macid = command.Substring(9); return "OK"; }
            switch (command)
            {
                case "+++": return "AT MODE OK";
                case "AT+SNID?": return "SNID=" + snid;
                case "AT+MACID?": return "MACID=" + macid;
                case "AT+CHARGE?": return $"LED={settings.LED},Charge_vol={settings.Charge_vol},Charge_cur={settings.Charge_cur}";
                case "AT+DISCHARGE": return $"Discharge_vol={settings.Discharge_vol},Discharge_cur={settings.Discharge_cur}";
                case "AT+BAT?": return $"Bat_vol={settings.Bat_vol},Bat_rate={settings.Bat_rate}";
                case "AT+GSENSOR": return "Acceleration=" + settings.Acceleration;
                case "AT+UWB": return $"Distance={settings.Distance},RSSI={settings.RSSI}";
                case "AT+LEDRED":
                case "AT+LEDBLUE":
                case "AT+LEDGREEN":
                case "AT+KEY":
                case "AT+BUZZER":
                case "AT+VIBRATOR":
                case "AT+TagPowerOff":
                    return "OK";
                case "AT+IAP": return "AT+IAP:";
                case "": return null;
                default: return "ERR";
            }
        }

        private void ReceiveFirmware()
        {
            string name = null;
            int length = 0;
            bool nakPending = settings.NakOnce;
            bool eotSeen = false;
            var file = new MemoryStream();
            while (true)
            {
                int fun = stream.ReadByte();
                if (fun < 0) return;
                if (fun == 0x04)
                {
                    Write(new[] { eotSeen ? ACK : NAK });
                    eotSeen = true;
                    continue;
                }
                byte[] block = ReadExact(2 + (fun == 0x02 ? 1024 : 128) + 2);
                byte[] body = block.Skip(2).Take(block.Length - 4).ToArray();
                byte[] crc = Crc16Modbus(body);
                bool good = block[block.Length - 2] == crc[1] && block[block.Length - 1] == crc[0] && block[0] + block[1] == 255;
                if (good && fun == 0x02 && nakPending)
                {
                    nakPending = false;
                    good = false;
                }
                if (!good)
                {
                    Write(new[] { NAK });
                    continue;
                }
                if (fun == 0x02)
                {
                    file.Write(body, 0, body.Length);
                }
                else if (name == null)
                {
                    int end = Array.IndexOf(body, (byte)0);
                    name = Encoding.ASCII.GetString(body, 0, end);
                    length = BitConverter.ToInt32(body, end + 1);
                }
                else
                {
                    Directory.CreateDirectory(settings.FirmwareDir);
                    ReceivedFile = Path.Combine(settings.FirmwareDir, Path.GetFileName(name));
                    File.WriteAllBytes(ReceivedFile, file.ToArray().Take(length).ToArray());
                    Write(new[] { ACK });
                    Console.WriteLine("Firmware received: " + ReceivedFile);
                    return;
                }
                Write(new[] { ACK });
            }
        }

        private byte[] ReadExact(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private void Write(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static byte[] Crc16Modbus(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string settingsFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "tagsim.json");
            var settings = JsonConvert.DeserializeObject<TagSettings>(File.ReadAllText(settingsFile));
            using var port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One);
            port.Open();
            Console.WriteLine("TagSim on " + args[0]);
            new TagDevice(port.BaseStream, settings).Run();
        }
    }
}
