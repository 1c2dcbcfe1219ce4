/*
 * Holds a dance cabinet's input and light state. Raw sensor reports are copied in per sensor and
 * decoded into boolean button properties by bit position, while a 32-byte light buffer is edited
 * through boolean light properties. SetSensorState stores four bytes per sensor and, for sensor 1,
 * raises change events for the Button properties so that bound views read them again. Light
 * setters write 0 or 255 and set NewLightState. GetLightState clears that flag and hands out the
 * buffer, so a consumer can poll the flag and send only when something changed. All change events
 * are posted asynchronously to the Eto application thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SnekCharmerEto
{
    class CabinetState : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised on the Eto UI thread through OnPropertyChanged. For light changes the name passed
        /// is "SetLightIndex" rather than a property name, so the event does not identify which
        /// light changed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Dirty flag: set true by ResetState or by any light value that actually changes, and set
        /// false when GetLightState is called.
        /// </summary>
        public bool NewLightState { get; set; }

        const int NUM_OF_SENSORS = 4;
        const int SENSOR_ARRAY_SIZE = 4;
        public const int TOTAL_LIGHTS = 32;
        const int SENSOR_INDEX_UP = 0;
        const int SENSOR_INDEX_DOWN = 1;
        const int SENSOR_INDEX_LEFT = 2;
        const int SENSOR_INDEX_RIGHT = 3;

        /// <summary>
        /// Indexed by sensor number minus one (0 up, 1 down, 2 left, 3 right). Each entry holds
        /// four bytes copied from a sensor response, starting at the response's offset 2.
        /// </summary>
        byte[][] CurrentSensorState = new byte[NUM_OF_SENSORS][];
        /// <summary>
        /// One byte per light output, written only as 0 or 255 by SetLightIndex. The indices used
        /// are 2–7 for the cabinet, 8 for the neon, 16–19 for the P1 panel and 24–27 for the P2
        /// panel.
        /// </summary>
        byte[] CurrentLightState = new byte[TOTAL_LIGHTS];
        
        public CabinetState()
        {
            ResetState();
        }

        /// <summary>
        /// Replaces the arrays rather than clearing them, so a buffer returned earlier by
        /// GetLightState keeps its old contents and is no longer the live one. Setting
        /// NewLightState makes the next poll pick up the all-off lights, and UpdateAllChanged then
        /// tells views that every button reads released.
        /// </summary>
        public void ResetState()
        {
            for (int i = 0; i < NUM_OF_SENSORS; i++)
            {
                CurrentSensorState[i] = new byte[SENSOR_ARRAY_SIZE];
            }
            CurrentLightState = new byte[TOTAL_LIGHTS];
            NewLightState = true;
            UpdateAllChanged();
        }

        /// <summary>
        /// Per-sensor readings: each button is one bit in a sensor's four-byte block, and the same
        /// bit position is checked in each of the four blocks. Example: P1 up is bit 7 of byte 1
        /// (mask 0x80), so a left sensor reporting byte 1 as 0x80 makes Button_P1Up_SensorLeft
        /// true.
        /// </summary>
        public bool Button_P1Up_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][1], 7);
        public bool Button_P1Up_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][1], 7);
        public bool Button_P1Up_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][1], 7);
        public bool Button_P1Up_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][1], 7);

        public bool Button_P1Down_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][2], 2);
        public bool Button_P1Down_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][2], 2);
        public bool Button_P1Down_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][2], 2);
        public bool Button_P1Down_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][2], 2);

        public bool Button_P1Left_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][2], 0);
        public bool Button_P1Left_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][2], 0);
        public bool Button_P1Left_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][2], 0);
        public bool Button_P1Left_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][2], 0);

        public bool Button_P1Right_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][2], 5);
        public bool Button_P1Right_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][2], 5);
        public bool Button_P1Right_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][2], 5);
        public bool Button_P1Right_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][2], 5);

        public bool Button_P2Up_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][1], 6);
        public bool Button_P2Up_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][1], 6);
        public bool Button_P2Up_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][1], 6);
        public bool Button_P2Up_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][1], 6);

        public bool Button_P2Down_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][2], 3);
        public bool Button_P2Down_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][2], 3);
        public bool Button_P2Down_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][2], 3);
        public bool Button_P2Down_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][2], 3);

        public bool Button_P2Left_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][2], 1);
        public bool Button_P2Left_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][2], 1);
        public bool Button_P2Left_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][2], 1);
        public bool Button_P2Left_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][2], 1);

        public bool Button_P2Right_SensorUp => IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][2], 4);
        public bool Button_P2Right_SensorDown => IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][2], 4);
        public bool Button_P2Right_SensorLeft => IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][2], 4);
        public bool Button_P2Right_SensorRight => IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][2], 4);

        /// <summary>
        /// Combined readings OR the same bit across all four sensor blocks, so a button reads
        /// pressed if any one sensor reports it. Example: byte 2 = 0x04 in only the left block
        /// still makes Button_P1Down true.
        /// </summary>
        public bool Button_P1Up => IsAnyBitSet(1, 7);
        public bool Button_P1Down => IsAnyBitSet(2, 2);
        public bool Button_P1Left => IsAnyBitSet(2, 0);
        public bool Button_P1Right => IsAnyBitSet(2, 5);

        public bool Button_P2Up => IsAnyBitSet(1, 6);
        public bool Button_P2Down => IsAnyBitSet(2, 3);
        public bool Button_P2Left => IsAnyBitSet(2, 1);
        public bool Button_P2Right => IsAnyBitSet(2, 4);

        /// <summary>
        /// Start, menu, test, service and coin bits are read the same way, ORed across all four
        /// blocks.
        /// </summary>
        public bool Button_P1Start => IsAnyBitSet(1, 5);
        public bool Button_P1MenuLeft => IsAnyBitSet(3, 2);
        public bool Button_P1MenuRight => IsAnyBitSet(3, 0);
        
        public bool Button_P2Start => IsAnyBitSet(1, 4);
        public bool Button_P2MenuLeft => IsAnyBitSet(3, 3);
        public bool Button_P2MenuRight => IsAnyBitSet(3, 1);

        public bool Button_Test => IsAnyBitSet(1, 2);
        public bool Button_Service => IsAnyBitSet(0, 7);
        public bool Button_Coin1 => IsAnyBitSet(1, 0);
        public bool Button_Coin2 => IsAnyBitSet(1, 1);

        /// <summary>
        /// Light buffer positions: each panel's four lights are consecutive in up, down, left,
        /// right order, with P1 at 16–19 and P2 at 24–27.
        /// </summary>
        const int LOC_OUT_INDEX_P1_FL1 = 16;
        const int LOC_OUT_INDEX_P1_FL2 = LOC_OUT_INDEX_P1_FL1 + 1;
        const int LOC_OUT_INDEX_P1_FL3 = LOC_OUT_INDEX_P1_FL1 + 2;
        const int LOC_OUT_INDEX_P1_FL4 = LOC_OUT_INDEX_P1_FL1 + 3;

        const int LOC_OUT_INDEX_P2_FL1 = 24;
        const int LOC_OUT_INDEX_P2_FL2 = LOC_OUT_INDEX_P2_FL1 + 1;
        const int LOC_OUT_INDEX_P2_FL3 = LOC_OUT_INDEX_P2_FL1 + 2;
        const int LOC_OUT_INDEX_P2_FL4 = LOC_OUT_INDEX_P2_FL1 + 3;

        /// <summary>
        /// Cabinet lights sit at 2–7 and the neon at 8. The remaining indices below 32 are never
        /// written by this class and stay 0.
        /// </summary>
        const int LOC_OUT_INDEX_CAB_FL3_P1 = 2;
        const int LOC_OUT_INDEX_CAB_FL4_P2 = 3;
        const int LOC_OUT_INDEX_CAB_FL5_M_LR = 4;
        const int LOC_OUT_INDEX_CAB_FL6_M_UR = 5;
        const int LOC_OUT_INDEX_CAB_FL7_M_LL = 6;
        const int LOC_OUT_INDEX_CAB_FL8_M_UL = 7;

        const int LOC_OUT_INDEX_NEON_FL1_DDR = 8;

        /// <summary>
        /// Every light property follows this pattern. The getter treats any nonzero byte as on. The
        /// setter goes through SetLightIndex, so writing the same state again does not mark the
        /// buffer dirty.
        /// </summary>
        public bool Light_Marquee_UL
        {
            get 
            {
                return GetLightIndex(LOC_OUT_INDEX_CAB_FL8_M_UL);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_CAB_FL8_M_UL, value);
            }
        }
        public bool Light_Marquee_UR
        {
            get 
            {
                return GetLightIndex(LOC_OUT_INDEX_CAB_FL6_M_UR);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_CAB_FL6_M_UR, value);
            }
        }
        public bool Light_Marquee_LL
        {
            get 
            {
                return GetLightIndex(LOC_OUT_INDEX_CAB_FL7_M_LL);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_CAB_FL7_M_LL, value);
            }
        }
        public bool Light_Marquee_LR
        {
            get 
            {
                return GetLightIndex(LOC_OUT_INDEX_CAB_FL5_M_LR);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_CAB_FL5_M_LR, value);
            }
        }

        public bool Light_P1_BTN
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_CAB_FL3_P1);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_CAB_FL3_P1, value);
            }
        }
        public bool Light_P2_BTN
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_CAB_FL4_P2);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_CAB_FL4_P2, value);
            }
        }
        
        public bool Light_NEON
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_NEON_FL1_DDR);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_NEON_FL1_DDR, value);
            }
        }

        public bool Light_P1_UP
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P1_FL1);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P1_FL1, value);
            }
        }

        public bool Light_P1_DOWN
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P1_FL2);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P1_FL2, value);
            }
        }

        public bool Light_P1_LEFT
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P1_FL3);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P1_FL3, value);
            }
        }

        public bool Light_P1_RIGHT
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P1_FL4);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P1_FL4, value);
            }
        }

        public bool Light_P2_UP
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P2_FL1);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P2_FL1, value);
            }
        }

        public bool Light_P2_DOWN
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P2_FL2);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P2_FL2, value);
            }
        }

        public bool Light_P2_LEFT
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P2_FL3);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P2_FL3, value);
            }
        }

        public bool Light_P2_RIGHT
        {
            get
            {
                return GetLightIndex(LOC_OUT_INDEX_P2_FL4);
            }
            set
            {
                SetLightIndex(LOC_OUT_INDEX_P2_FL4, value);
            }
        }

        /// <summary>
        /// byte_index must be 0–3 and pos 0–7; the result is true if the bit is set in any sensor's
        /// block.
        /// </summary>
        private bool IsAnyBitSet(int byte_index, int pos)
        {
            return IsBitSet(CurrentSensorState[SENSOR_INDEX_UP][byte_index], pos) ||
                IsBitSet(CurrentSensorState[SENSOR_INDEX_DOWN][byte_index], pos) ||
                IsBitSet(CurrentSensorState[SENSOR_INDEX_LEFT][byte_index], pos) ||
                IsBitSet(CurrentSensorState[SENSOR_INDEX_RIGHT][byte_index], pos);
        }

        private bool GetLightIndex(int index)
        {
            return CurrentLightState[index] > 0;
        }

        /// <summary>
        /// Skips the write when the byte already holds the target value, so only a real change sets
        /// NewLightState and raises the event. Example: setting true on a byte holding 255 does
        /// nothing, while setting false then writes 0 and sets the flag.
        /// </summary>
        private void SetLightIndex(int index, bool value)
        {
            var current_value = CurrentLightState[index];
            var new_value = value ? (byte)255 : (byte)0;
            if (new_value != current_value)
            {
                CurrentLightState[index] = new_value;
                NewLightState = true;
                OnPropertyChanged("SetLightIndex");
            }
        }

        /// <summary>
        /// Returns the live array itself, not a copy. Later light changes show up in it, and a
        /// caller that modifies it alters this state. Calling it clears NewLightState, so any later
        /// change sets the flag again for the next poll.
        /// </summary>
        public byte[] GetLightState()
        {
            NewLightState = false;
            return CurrentLightState;
        }

        /// <summary>
        /// Example: b = 0x24 with pos = 2 gives 0x24 &amp; 0x04 = 0x04, so true; with pos = 3 it
        /// gives 0, so false.
        /// </summary>
        private bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }

        /// <summary>
        /// sensorNum is 1-based (1 to 4); 0 or any value above 4 throws IndexOutOfRangeException.
        /// The response must hold at least six bytes, because bytes 2–5 are copied, and a shorter
        /// one makes Array.Copy throw. A null response is ignored and leaves the stored state
        /// unchanged.
        /// </summary>
        public void SetSensorState(byte sensorNum, byte[] response)
        {
            if (response != null)
            {
                Array.Copy(response, 2, CurrentSensorState[sensorNum - 1], 0, SENSOR_ARRAY_SIZE);
                // Only sensor 1's update raises the button events. Data for sensors 2–4 is stored
                // silently and reaches views the next time sensor 1 is set.
                if (sensorNum == 1)
                {
                    UpdateAllChanged();
                }
            }
        }

        /// <summary>
        /// Each assignment goes through SetLightIndex, so only lights whose state differs from
        /// their button mark the buffer dirty and raise an event.
        /// </summary>
        public void SyncLightsToButton()
        {
            Light_P1_UP = Button_P1Up;
            Light_P1_DOWN = Button_P1Down;
            Light_P1_LEFT = Button_P1Left;
            Light_P1_RIGHT = Button_P1Right;
            Light_P2_UP = Button_P2Up;
            Light_P2_DOWN = Button_P2Down;
            Light_P2_LEFT = Button_P2Left;
            Light_P2_RIGHT = Button_P2Right;
            Light_P1_BTN = Button_P1Start;
            Light_P2_BTN = Button_P2Start;
        }

        /// <summary>
        /// Reflection selects every public property whose name contains "Button", which covers both
        /// the per-sensor and the combined readings. The light properties use "BTN" rather than
        /// "Button", so they are left out. Each name gets its own posted event.
        /// </summary>
        private void UpdateAllChanged()
        {
            PropertyInfo[] properties = typeof(CabinetState).GetProperties();
            foreach (PropertyInfo p in properties)
            {
                if (p.Name.Contains("Button"))
                {
                    OnPropertyChanged(p.Name);
                }
            }
        }

        /// <summary>
        /// Events are queued with AsyncInvoke rather than raised directly, so handlers run later on
        /// the Eto UI thread and may read newer state than existed when the event was queued. The
        /// constructor reaches this method through ResetState, so constructing the class needs
        /// Eto.Forms.Application.Instance to be available.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string memberName = null)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            });
        }
    }
}
