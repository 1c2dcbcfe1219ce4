/*
 * Talks to a USB HID device using fixed 64-byte frames. Every request goes through SendCmd, which
 * builds the opcode and optional payload, appends a byte checksum, writes the frame and reads one
 * reply under a lock. TryOpen tries each device matching the vendor and product IDs and marks the
 * connection live only once a version query returns readable text. Connected and Version raise
 * PropertyChanged on the Eto UI thread. Any exception or empty read in SendCmd sets Connected to
 * false, which fires DeviceDisconnected and clears Version.
 */
using Eto.Forms;
using HidSharp;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace SnekCharmerEto
{
    public class SnekConfig : INotifyPropertyChanged
    {
        /// <summary>
        /// Held across the whole write-then-read in SendCmd, so concurrent callers on this instance
        /// each read the reply to their own request.
        /// </summary>
        private readonly object snekLock = new object();

        /// <summary>
        /// The byte value of each opcode is written into byte 1 of the request frame.
        /// </summary>
        public enum SnekConfigCmd : byte
        {
            CONFIG_NOP = 0,
            CONFIG_GET_INFO = 1,
            CONFIG_SENDTO_BOOTLOADER = 2,
            CONFIG_EEPROM_READ = 3,
            CONFIG_EEPROM_WRITE = 4,
            CONFIG_GET_INPUTSTATE = 5,
            CONFIG_SET_LIGHTS = 6,
            CONFIG_SET_TO_DEFAULTS = 7,
            CONFIG_SET_EXTIO_SENSOR = 8,
            CONFIG_RESET = 9,
            CONFIG_DISCONNECT_EVENT = 10,
            CONFIG_MAXOPCODES = 11,
            CONFIG_OPCODE_ERROR = 255

        };

        /// <summary>
        /// Sent as the first payload byte of EEPROM read and write requests.
        /// </summary>
        public enum SnekEEPROMAddrs : byte
        {
            SET_ADDR_CHECK_SETTINGS_WRITTEN = 0, //if this is not a magic number then the config is uninitialized and shouldn't be read
            SET_ADDR_IO_MODE_MODE = 1,
            SET_ADDR_EN_EXTIO = 2,
            SET_ADDR_IDLELIGHTMODE = 3,
            SET_ADDR_LIGHTTIMEOUTMINS = 4,
            SET_ADDR_AUTO_PULSE_COIN = 5,
            SET_ADDR_DUAL_COIN_INSTALLED = 6,
            SET_ADDR_CURR_CABTYPE = 7,
        };

        /// <summary>
        /// Every request starts with this byte, and a reply is accepted only if it starts with the
        /// response byte below.
        /// </summary>
        static byte SNEK_CONFIG_START_WORD = 0x77;
        static byte SNEK_CONFIG_RESPONSE_START = 0x78;
        /// <summary>
        /// Size of both buffers. The last request byte holds the checksum, so payload bytes sit at
        /// indices 2 through 62.
        /// </summary>
        static int SNEK_MAX_MSG_SIZE = 64;

        static ushort SNEK_VID = 0x2E8A;
        static ushort SNEK_PID = 0x10A8;

        /// <summary>
        /// Set by TryOpen and used by SendCmd. Before any device opens it is null, so a SendCmd
        /// call throws inside its try and only clears Connected.
        /// </summary>
        HidStream SnekHIDStream;

        // To react to state changes
        public event PropertyChangedEventHandler PropertyChanged;

        // To react to device connections and disconnections. Use this instead of a third state in local_connected.
        public event EventHandler DeviceConnected;
        public event EventHandler DeviceDisconnected;

        // When you want people to not mess with a value directly.
        bool local_Connected = false;
        public bool Connected
        {
            get => local_Connected;
            // Notifies only on a real change. Going false also resets Version to "", which raises
            // its own change notification.
            private set
            {
                if (local_Connected != value)
                {
                    local_Connected = value;
                    OnPropertyChanged();
                    if (value == true)
                    {
                        DeviceConnected?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        DeviceDisconnected?.Invoke(this, EventArgs.Empty);
                        Version = "";
                    }
                }
            }
        }

        string local_Version = "";
        public string Version
        {
            get => local_Version;
            private set
            {
                if(local_Version != value)
                {
                    local_Version = value;
                    OnPropertyChanged();
                }
            }
        }
        public byte CurrentSensor { get; set; }

        public SnekConfig()
        {
            CurrentSensor = 0;
        }

        /// <summary>
        /// Skips the two header bytes. TakeWhile keeps a byte while any nonzero byte remains at or
        /// after it, so only trailing zeros are cut. For example, bytes 78,01,'1','.','2',0,0 give
        /// "1.2". A zero followed by more nonzero bytes survives the trim, so the string contains
        /// '\0' and null is returned.
        /// </summary>
        private string extractVersionString(byte[] array)
        {
            string result = null;

            byte[] stringArray=array.Skip(2).ToArray();

            var stringNoNull = stringArray.TakeWhile((v, index) => stringArray.Skip(index).Any(w => w != 0x00)).ToArray();

            result = System.Text.Encoding.Default.GetString(stringNoNull);

            if(result.Contains('\0')) // Invalid data must give me NOTHING back. Version adds nulls if its something other than a semantic version/invalid.
            {
                return null;
            }
            else
            {
                return result;
            }
        }

        private string GetVersion(SnekConfigCmd cmd)
        {
            string resultString = null;

            var result = SendCmd(cmd);

            if (result != null)
            {
                resultString = extractVersionString(result);
            }

            return resultString;
            
        }

        /// <summary>
        /// Updates Version only when the reply decodes to text, and returns whether it did. TryOpen
        /// uses this result as its connection test.
        /// </summary>
        public bool GetVersion()
        {
            bool gotVersions = false;

            var VersionString = GetVersion(SnekConfigCmd.CONFIG_GET_INFO);

            if (VersionString != null)
            {
                Version = VersionString;
                gotVersions = true;
            }
            return gotVersions;
        }
        /// <summary>
        /// Does nothing when already connected. A device that opens but fails the version query is
        /// skipped, and the loop tries the next match.
        /// </summary>
        public bool TryOpen()
        {
            if (Connected == false)
            {
                try
                {
                    foreach (var dev in DeviceList.Local.GetHidDevices(SNEK_VID, SNEK_PID))
                    {
                        System.Console.WriteLine("trying {0}", dev.ToString());
                        if (dev.TryOpen(out SnekHIDStream))
                        {
                            System.Console.WriteLine("Opened device.");

                            if (GetVersion())
                            {
                                System.Console.WriteLine("Success.");
                                Connected = true;
                                break;
                            }
                        }
                    }

                }
                //_PARTIALLY_ initialized connections such as pipe exceptions are valid. Ignore them.
                catch (Exception e)
                {

                }
            }

            return Connected;
        }
        /// <summary>
        /// The checksum is the wrapping byte sum of bytes 0 to 62. For example, GET_INFO with no
        /// data sums 0x77 + 1 = 0x78 into byte 63, and larger sums wrap modulo 256.
        /// </summary>
        private byte[] SendCmd(SnekConfigCmd opcode, byte[] data = null)
        {
            byte[] sendBuffer = new byte[SNEK_MAX_MSG_SIZE];
            byte[] recvBuffer = new byte[SNEK_MAX_MSG_SIZE];

            lock (snekLock)
            {
                try
                {
                    if (data != null)
                    {
                        Array.Copy(data, 0, sendBuffer, 2, data.Length);
                    }

                    sendBuffer[0] = SNEK_CONFIG_START_WORD;
                    sendBuffer[1] = (byte)opcode;

                    byte checksum = 0;
                    for (int i = 0; i < SNEK_MAX_MSG_SIZE - 1; i++)
                    {
                        checksum += sendBuffer[i];
                    }

                    sendBuffer[SNEK_MAX_MSG_SIZE - 1] = checksum;

                    SnekHIDStream.Write(sendBuffer);
                    var numBytes = SnekHIDStream.Read(recvBuffer);

                    // Needs more than one byte and the response marker. A reply with any other
                    // first byte returns null and leaves Connected unchanged.
                    if (numBytes > 1 && recvBuffer[0] == SNEK_CONFIG_RESPONSE_START)
                    {
                        // Zeroes the final byte so that extractVersionString treats it as padding
                        // rather than text.
                        recvBuffer[SNEK_MAX_MSG_SIZE - 1] = 0;
                        // Shrinks the buffer to the byte count the read reported.
                        Array.Resize(ref recvBuffer, numBytes);
                        return recvBuffer;
                    }
                    // on gets, sometimes we get a null response which means that the device disconnected
                    else if (numBytes==0)
                    {
                        Connected = false;
                    }
                }
                catch (Exception e)
                {
                    Connected = false;
                }
            }
             return null;
        }

        public byte[] UpdateInputState()
        {
            return SendCmd(SnekConfigCmd.CONFIG_GET_INPUTSTATE);
        }

        /// <summary>
        /// Steps CurrentSensor through 1 to 4 and sends the new value as the sole payload byte.
        /// From 0 it goes to 1; from 4 it reaches 5 and resets to 1; from 255 it wraps to 0 and
        /// becomes 1.
        /// </summary>
        private byte[] GetInputUsing(SnekConfigCmd cmd)
        {
            CurrentSensor++;
            if(CurrentSensor>4 || CurrentSensor==0)
            {
                CurrentSensor = 1;
            }
            return SendCmd(cmd, new byte[] { CurrentSensor});
        }

        public byte[] GetNextSensorState()
        {
            return GetInputUsing(SnekConfigCmd.CONFIG_SET_EXTIO_SENSOR);
        }

        public byte[] GetInputState()
        {
            return GetInputUsing(SnekConfigCmd.CONFIG_GET_INPUTSTATE);
        }

        public void SendLightState(Byte[] state)
        {
            SendCmd(SnekConfigCmd.CONFIG_SET_LIGHTS, state);
        }

        /// <summary>
        /// Ignores the reply and marks the device disconnected straight away, which fires
        /// DeviceDisconnected.
        /// </summary>
        public void RestartDevice()
        {
            SendCmd(SnekConfigCmd.CONFIG_RESET);
            Connected = false;
        }

        public void PushToBootloader()
        {
            SendCmd(SnekConfigCmd.CONFIG_SENDTO_BOOTLOADER);
        }

        /// <summary>
        /// Payload is the address followed by the value.
        /// </summary>
        public void SetSetting(SnekEEPROMAddrs addr, byte val)
        {
            SendCmd(SnekConfigCmd.CONFIG_EEPROM_WRITE, new byte[] { (byte)addr, val });
        }

        public void GracefulDisconnect()
        {
            SendCmd(SnekConfigCmd.CONFIG_DISCONNECT_EVENT);
        }

        /// <summary>
        /// Returns byte 2 of the reply, the first byte after the header, or null when SendCmd found
        /// no valid reply.
        /// </summary>
        public byte? LoadSetting(byte addr)
        {
            var result = SendCmd(SnekConfigCmd.CONFIG_EEPROM_READ, new byte[] { addr });

            if (result != null)
            {
                return result[2];
            }
            return null;
        }

        /// <summary>
        /// Posts the event through AsyncInvoke so handlers run on the UI thread even when SendCmd
        /// changes state from another thread. CallerMemberName supplies the property name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string memberName = null)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            });
        }

    }
}
