// Stand-in for the Snek board: a HidSharp HidDevice (VID 0x2E8A, PID 0x10A8) that answers SnekConfig's protocol, with its own state.
using System;
using System.Collections.Generic;
using System.IO;
using HidSharp;

namespace SnekStandIn
{
    public class SnekBoard : HidDevice
    {
        const int ReportSize = 64;

        readonly object stateLock = new object();
        BoardStream stream;
        bool plugged = true;
        System.Threading.Timer replug;

        // One byte for each SnekEEPROMAddrs, each among SettingsManager's options.
        public byte[] Eeprom { get; } = { 0x00, 0x01, 0x00, 0x02, 0x05, 0x00, 0x00, 0x01 };

        // The four state bytes of each of the four sensors.
        public byte[][] Sensors { get; } = { new byte[4], new byte[4], new byte[4], new byte[4] };

        public byte[] Lights { get; } = new byte[32];

        public string Version { get; } = "1.0.0";

        // What the board is told: each light state, EEPROM write, reset and disconnect event.
        public TextWriter Log { get; set; } = TextWriter.Null;

        // Unplugging ends the open stream, and the device list no longer holds the board.
        public bool Plugged
        {
            get => plugged;
            set
            {
                lock (stateLock)
                {
                    plugged = value;
                    if (!value)
                        stream = null;
                }
            }
        }

        public override int VendorID => 0x2E8A;
        public override int ProductID => 0x10A8;
        public override int ReleaseNumberBcd => 0x0100;
        public override string DevicePath => "snek-stand-in";

        public override string GetManufacturer(GetStringFlags flags) => "SnekStandIn";
        public override string GetProductName(GetStringFlags flags) => "Snek";
        public override string GetFileSystemName() => DevicePath;
        public override int GetMaxInputReportLength() => ReportSize;
        public override int GetMaxOutputReportLength() => ReportSize;
        public override int GetMaxFeatureReportLength() => 0;
        /// <summary>
        /// Empty here, whereas a real HID device gives its report descriptor bytes.
        /// </summary>
        public override byte[] GetRawReportDescriptor() => new byte[0];

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            lock (stateLock)
            {
                if (!plugged)
                    throw new IOException("The Snek is unplugged.");
                return stream = new BoardStream(this);
            }
        }

        // The answer to one 64-byte report, or null when the stream has ended.
        byte[] Answer(BoardStream from, byte[] report)
        {
            var answer = new byte[ReportSize];
            answer[0] = 0x78;
            answer[1] = report[1];
            byte checksum = 0;
            for (int i = 0; i < ReportSize - 1; i++)
                checksum += report[i];
            lock (stateLock)
            {
                if (from != stream)
                    return null;
                if (report[0] != 0x77 || checksum != report[ReportSize - 1])
                {
                    answer[1] = 0xFF; // CONFIG_OPCODE_ERROR
                    return answer;
                }
                switch (report[1])
                {
                    case 1: // CONFIG_GET_INFO
                        System.Text.Encoding.ASCII.GetBytes(Version).CopyTo(answer, 2);
                        break;
                    case 3: // CONFIG_EEPROM_READ
                        answer[2] = Eeprom[report[2]];
                        break;
                    case 4: // CONFIG_EEPROM_WRITE
                        Eeprom[report[2]] = report[3];
                        Log.WriteLine("eeprom write: address {0} value {1}", report[2], report[3]);
                        break;
                    case 5: // CONFIG_GET_INPUTSTATE
                    case 8: // CONFIG_SET_EXTIO_SENSOR
                        Sensors[report[2] - 1].CopyTo(answer, 2);
                        break;
                    case 6: // CONFIG_SET_LIGHTS
                        Array.Copy(report, 2, Lights, 0, Lights.Length);
                        Log.WriteLine("lights: {0}", BitConverter.ToString(Lights).Replace("-", " "));
                        break;
                    case 9: // CONFIG_RESET: the board goes away and comes back a moment later.
                        Log.WriteLine("reset");
                        stream = null;
                        plugged = false;
                        replug = new System.Threading.Timer(state => Plugged = true, null, 500, System.Threading.Timeout.Infinite);
                        break;
                    case 10: // CONFIG_DISCONNECT_EVENT
                        Log.WriteLine("disconnect event");
                        break;
                    case 2: // CONFIG_SENDTO_BOOTLOADER
                        break;
                    default:
                        answer[1] = 0xFF;
                        break;
                }
            }
            return answer;
        }

        class BoardStream : HidStream
        {
            readonly Queue<byte[]> answers = new Queue<byte[]>();

            public BoardStream(SnekBoard board) : base(board)
            {
            }

            SnekBoard Board => (SnekBoard)Device;

            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }

            public override void Write(byte[] buffer, int offset, int count)
            {
                var report = new byte[ReportSize];
                Array.Copy(buffer, offset, report, 0, Math.Min(count, ReportSize));
                var answer = Board.Answer(this, report);
                // Once the board is unplugged or reset, this stream takes writes without error and
                // queues nothing, whereas a HidSharp stream to a device that is gone throws
                // IOException.
                if (answer != null)
                    answers.Enqueue(answer);
            }

            // The answer to the last report written; 0 bytes once the board is gone.
            public override int Read(byte[] buffer, int offset, int count)
            {
                System.Threading.Thread.Sleep(1); // a USB frame
                // With nothing queued, this stub returns 0 after one millisecond and ignores
                // ReadTimeout, whereas a HidSharp stream waits for a report and throws
                // TimeoutException once ReadTimeout passes.
                if (answers.Count == 0)
                    return 0;
                var answer = answers.Dequeue();
                count = Math.Min(count, answer.Length);
                Array.Copy(answer, 0, buffer, offset, count);
                return count;
            }

            public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    // Lists the stand-in board while it is plugged in; installed as HidSharp's DeviceList.Local.
    public class SnekBoardList : DeviceList
    {
        readonly SnekBoard board;

        SnekBoardList(SnekBoard board)
        {
            this.board = board;
        }

        public static void Install(SnekBoard board)
        {
            typeof(DeviceList).GetProperty(nameof(Local)).SetValue(null, new SnekBoardList(board));
        }

        /// <summary>
        /// Plugging or unplugging the board raises no Changed event here, unlike HidSharp's own
        /// list, which raises it as devices come and go, so callers see the change only when they
        /// list the devices again.
        /// </summary>
        public override IEnumerable<Device> GetAllDevices()
        {
            return board.Plugged ? new Device[] { board } : new Device[0];
        }

        public override bool AreDriversBeingInstalled => false;
    }
}
