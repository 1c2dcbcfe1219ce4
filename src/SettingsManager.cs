/*
 * Holds the fixed catalog of device settings shown in the settings panel. Each SingleSetting pairs
 * an EEPROM address with a name, a description and a map from stored byte values to option labels.
 * SettingsManager builds seven of these in its constructor and exposes them in AllSettings, and
 * that list order is the order of the panel rows and of the load and save loops. The byte keys are
 * what get written to and read from the device; the strings are only display text.
 */
using System;
using System.Collections.Generic;

namespace SnekCharmerEto
{
    /// <summary>
    /// One device setting. The form uses EepromAddress to pair the setting with its dropdown and to
    /// address the device when loading and saving.
    /// </summary>
    public class SingleSetting
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public SettingType Type { get; set; }
        public byte EepromAddress { get; set; }
        public byte CurrentSelection { get; set; }
        /// <summary>
        /// Maps each byte value to its option label. The form turns each byte into a decimal-string
        /// dropdown key. The private setter means entries can only be added through AddSetting, not
        /// replaced wholesale.
        /// </summary>
        public Dictionary<byte, string> AllSettings { get; private set; }
        public enum SettingType
        {
            Number,
            Boolean,
            Selection
        }
        public SingleSetting()
        {
            AllSettings = new Dictionary<byte, string>();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same byte is added twice to one setting.
        /// </summary>
        public void AddSetting(byte b, string n)
        {
            AllSettings.Add(b, n);
        }
    }
    public class SettingsManager
    {
        /// <summary>
        /// A public mutable list, filled once by the constructor. The form iterates it to create,
        /// load and save dropdowns.
        /// </summary>
        public List<SingleSetting> AllSettings = new List<SingleSetting>();
        public SettingsManager()
        {
            LoadStaticSettings();
        }

        /// <summary>
        /// Clearing first makes a repeated call rebuild the list instead of appending duplicates,
        /// which would otherwise make the form's dropdown dictionary throw on a repeated address.
        /// </summary>
        private void LoadStaticSettings()
        {
            AllSettings.Clear();
            SingleSetting emulationMode = new SingleSetting
            {
                Name = "Emulation Mode",
                Type = SingleSetting.SettingType.Selection,
                Description = "Sets the current operation mode of Snek.",
                EepromAddress = (byte)SnekConfig.SnekEEPROMAddrs.SET_ADDR_IO_MODE_MODE
            };
            // The keys are the device's mode codes; the trailing comments give the matching
            // constant names.
            emulationMode.AddSetting(0x01, "USB Gamepad"); //HID_Gamepad_Emulation
            emulationMode.AddSetting(0x02, "Python 2"); //PYTHON2_EMULATION
            emulationMode.AddSetting(0x03, "Python 3"); //PYTHON3_EMULATION
            emulationMode.AddSetting(0x04, "PIUIO"); //PIUIO_EMULATION
            emulationMode.AddSetting(0x05, "ITGIO"); //ITGIO_EMULATION
            emulationMode.AddSetting(0x06, "Gamecube / Wii"); //GAMECUBE_EMULATION
            emulationMode.AddSetting(0x07, "PlayStation 2"); //PS2_EMULATION
            emulationMode.AddSetting(0x09, "PlayStation 3"); //PS3_EMULATION
            emulationMode.AddSetting(0x08, "Original Xbox"); //HID_MS_EMULATION
            SingleSetting enableEXTIOEmulation = new SingleSetting
            {
                Name = "Enable EXTIO Emulation",
                Type = SingleSetting.SettingType.Selection,
                Description = "Allows Snek to emulate the EXTIO for debugging of individual sensors and for games that support talking directly to the device. This is mainly used for DDR.",
                EepromAddress = (byte)SnekConfig.SnekEEPROMAddrs.SET_ADDR_EN_EXTIO
            };
            // On/off settings use 0x00 and 0xFF, which appear as dropdown keys "0" and "255".
            enableEXTIOEmulation.AddSetting(0x00, "Disabled");
            enableEXTIOEmulation.AddSetting(0xFF, "Enabled");
            SingleSetting idleLightingType = new SingleSetting
            {
                Name = "Idle Lighting Mode",
                Type = SingleSetting.SettingType.Selection,
                Description = "Snek can control lights during a time when the game is not supplying lighting information such as bootup or console play.",
                EepromAddress = (byte)SnekConfig.SnekEEPROMAddrs.SET_ADDR_IDLELIGHTMODE
            };
            // The keys are the device's idle lighting codes; the trailing comments name the
            // matching constants.
            idleLightingType.AddSetting(0x01, "Game Only"); //NOLED
            idleLightingType.AddSetting(0x02, "Marquee Animation"); //CYCLE
            idleLightingType.AddSetting(0x03, "Pad Only"); //PAD_FOLLOW
            idleLightingType.AddSetting(0x04, "Marquee Animation w/ Pad"); //LIGHTSTRIP_0
            SingleSetting idleLightingModeTimeout = new SingleSetting
            {
                Name = "Lighting Timeout",
                Type = SingleSetting.SettingType.Selection,
                Description = "Snek will wait this ammount of time after not receiving game lighting data to revert to the selected Idle Lighting Mode.",
                EepromAddress = (byte)SnekConfig.SnekEEPROMAddrs.SET_ADDR_LIGHTTIMEOUTMINS

            };
            // The keys are minute counts, so 0x0A stores 10 minutes.
            idleLightingModeTimeout.AddSetting(0x01, "1 Min");
            idleLightingModeTimeout.AddSetting(0x05, "5 Min");
            idleLightingModeTimeout.AddSetting(0x0A, "10 Min");
            SingleSetting enableCoinPulse = new SingleSetting
            {
                Name = "Coin Pulse",
                Type = SingleSetting.SettingType.Selection,
                Description = "Snek can increment the coin counter in the cabinet automatically.",
                EepromAddress = (byte)SnekConfig.SnekEEPROMAddrs.SET_ADDR_AUTO_PULSE_COIN
            };
            enableCoinPulse.AddSetting(0x00, "Disabled");
            enableCoinPulse.AddSetting(0xFF, "Enabled");
            SingleSetting enableDualCoinPulse = new SingleSetting
            {
                Name = "Dual Coin Slots Installed",
                Type = SingleSetting.SettingType.Selection,
                Description = "Snek can take care of pulsing the individual coin counters in the JAMMA cabinet if it knows there are one installed for each player.",
                EepromAddress = (byte)SnekConfig.SnekEEPROMAddrs.SET_ADDR_DUAL_COIN_INSTALLED
            };
            enableDualCoinPulse.AddSetting(0x00, "False");
            enableDualCoinPulse.AddSetting(0xFF, "True");
            SingleSetting currCabinetType = new SingleSetting
            {
                Name = "Current Cabinet Type",
                Type = SingleSetting.SettingType.Selection,
                Description = "Snek can be connected to a multitude of JAMMA cabinets and will adjust button and lighting mapping accordingly.",
                EepromAddress = (byte)SnekConfig.SnekEEPROMAddrs.SET_ADDR_CURR_CABTYPE
            };
            // 0x00 stands for an unknown cabinet; the other codes select a cabinet layout.
            currCabinetType.AddSetting(0x00, "Unknown");
            currCabinetType.AddSetting(0x01, "DDR Doubles");
            currCabinetType.AddSetting(0x02, "DDR Solo");
            currCabinetType.AddSetting(0x03, "Pop'n SD");
            currCabinetType.AddSetting(0x04, "Guitar Freaks SD");
            currCabinetType.AddSetting(0x05, "DrummMania SD");
            // This add order sets the panel row order and the order settings are read from and
            // written to the device.
            AllSettings.Add(emulationMode);
            AllSettings.Add(enableEXTIOEmulation);
            AllSettings.Add(idleLightingType);
            AllSettings.Add(idleLightingModeTimeout);
            AllSettings.Add(enableCoinPulse);
            AllSettings.Add(enableDualCoinPulse);
            AllSettings.Add(currCabinetType);
        }
    }
}
