/*
 * Builds the main window for talking to the Snek device: cabinet and pad inputs appear as coloured
 * labels, lights as checkboxes, and device settings as dropdowns. The constructor starts a
 * background thread. While the static running flag is set, that thread reconnects whenever the
 * device is absent. Otherwise it reads input according to the shared static polling mode and
 * pushes any changed light state. Controls bind by property name to the shared CabinetState and
 * SnekConfig objects, which are how the window and the thread exchange data. Connect and
 * disconnect events fill or clear the settings dropdowns. Saving writes each selection to the
 * device and then restarts it.
 */
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ComponentModel;

namespace SnekCharmerEto {
    public class MainForm : Form
    {
        /// <summary>
        /// Device connection object. The polling thread and the status and version labels both use
        /// it.
        /// </summary>
        private SnekConfig scConfig = new SnekConfig();
        /// <summary>
        /// Shared state. The polling thread writes sensor values into it and reads the lights,
        /// while the bound checkboxes and labels read inputs and set lights.
        /// </summary>
        private CabinetState csCurrState = new CabinetState();
        /// <summary>
        /// Settings catalog. Its list drives dropdown creation here and the load and save loops
        /// below.
        /// </summary>
        private SettingsManager smSettings = new SettingsManager();

        /// <summary>
        /// Set by StartPollingThread and waited on by StopPollingThread.
        /// </summary>
        private Thread pollingThread;
        /// <summary>
        /// Static, so the static ThreadProc can read it. Clearing it lets the loop end after its
        /// current pass.
        /// </summary>
        private static bool running = false;

        /// <summary>
        /// Chooses what each pass of the polling loop does while the device is connected.
        /// </summary>
        private enum PollingMode
        {
            None,
            PerSensor,
            Normal
        }

        /// <summary>
        /// Static and read by the loop without locking. The constructor sets None after starting
        /// the thread, the connect handler switches to PerSensor, and saving switches back to None.
        /// </summary>
        private static PollingMode currPollingMode = PollingMode.None;

        /// <summary>
        /// The lambda captures this form's config and state so the static ThreadProc can work on
        /// them. running is set before Start so the loop does not exit on its first check.
        /// </summary>
        private void StartPollingThread()
        {
            //Set up a thread that talks to the snek to query state and update cabinet lights in a fail-safe manner.
            pollingThread = new Thread(() => ThreadProc(scConfig, csCurrState));
            running = true;
            pollingThread.Start();
        }

        private void StopPollingThread()
        {
            // Clearing the flag comes first so the loop can finish its current pass. The join loop
            // then waits in 10 ms steps until the thread has ended, including its final
            // disconnect.
            running = false;
            if (pollingThread != null)
            {
                while (pollingThread.IsAlive)
                {
                    pollingThread.Join(10);
                }
            }
        }

        /// <summary>
        /// Loops until running is cleared. While connected, it reads input per the polling mode and
        /// forwards any light change. While disconnected, it clears input, tries to open the
        /// device, sends the current lights if that worked, and waits 250 ms before the next try.
        /// </summary>
        private static void ThreadProc(SnekConfig config, CabinetState state)
        {
            while (running)
            {
                if (config.Connected)
                {
                    byte[] currInput;
                    switch (currPollingMode)
                    {
                        // PerSensor and Normal both store the bytes they read under
                        // config.CurrentSensor; they differ only in which read call supplies them.
                        case PollingMode.PerSensor:
                            currInput = config.GetNextSensorState();
                            state.SetSensorState(config.CurrentSensor, currInput);
                            break;
                        case PollingMode.Normal:
                            currInput = config.GetInputState();
                            state.SetSensorState(config.CurrentSensor, currInput);
                            break;
                        // No device read happens in this mode, so without the sleep the loop would
                        // spin at full speed.
                        case PollingMode.None:
                        default:
                            //Slow things down a bit.
                            Thread.Sleep(16);
                            break;
                    }
                    //See if the lights udpated. If so, send the new state.
                    if (state.NewLightState)
                    {
                        // This check runs in every mode, including None, so checkbox changes still
                        // reach the device while input reading is paused.
                        config.SendLightState(state.GetLightState());
                    }
                }
                else
                {
                    //Make sure we don't think anything is still pressed and try to connect to the snek.
                    state.ResetState();
                    config.TryOpen();
                    //Send the lighting state just so everyone agrees.
                    if(config.Connected) config.SendLightState(state.GetLightState());
                    Thread.Sleep(250);
                    continue;
                }
            }

            // Reached only after running is cleared, so the device is released as the thread ends.
            if (config.Connected)
                config.GracefulDisconnect();
        }

        //From StackOverflow to get strongly typed property generation. 
        //https://stackoverflow.com/questions/1566280/passing-properties-by-lambda-expression

        public static Expression<Func<T, object>> GetPropertySelector<T>(string propertyName)
        {
            // Builds x => (object)x.propertyName at run time so bindings can be made from a
            // string. For example, "Light_NEON" on CabinetState yields x => (object)x.Light_NEON.
            // Expression.Property throws if T has no such property.
            var parameter = Expression.Parameter(typeof(T), "x");
            return Expression.Lambda<Func<T, object>>(
                Expression.Convert(Expression.Property(parameter, propertyName), typeof(object)),
                parameter);
        }

        private CheckBox MakeLightCheck(string propName)
        {
            // The property name doubles as the visible text.
            return MakeLightCheck(propName, propName);
        }

        private CheckBox MakeLightCheck(string humanName, string propName)
        {
            CheckBox retVal = new CheckBox();
            retVal.Text = humanName;
            // Binds Checked to the named property of CabinetState. The DataContext is set on the
            // control itself, so it uses csCurrState wherever it is placed.
            retVal.BindDataContext(c => c.Checked, Binding.Property(GetPropertySelector<CabinetState>(propName)));
            retVal.DataContext = csCurrState;
            return retVal;
        }

        private Label MakeInputLabel(string propName)
        {
            return MakeInputLabel(propName, propName);
        }
        private Label MakeInputLabel(string humanName, string propName)
        {
            Label retVal = new Label();
            // The cast assumes the named property is a bool: true paints the label green, false
            // leaves the normal control colour.
            retVal.BindDataContext(l => l.BackgroundColor, Binding.Property(GetPropertySelector<CabinetState>(propName)).Convert(val => (bool)val ? Colors.Green : SystemColors.Control));
            retVal.Text = humanName;
            retVal.TextAlignment = TextAlignment.Center;
            retVal.DataContext = csCurrState;
            retVal.Width = 10;
            return retVal;
        }

        /// <summary>
        /// Builds a 3x3 grid for one pad panel: up, left, right and down sensor labels around a
        /// light checkbox in the middle. Sensor property names are the prefix plus a suffix, so
        /// "Button_P1Up" gives "Button_P1Up_SensorLeft" and so on.
        /// </summary>
        private TableLayout MakePanelLayout(string inputPrefix, string checkboxName, string lightName)
        {
            CheckBox chkLightEnable = MakeLightCheck(checkboxName, lightName);

            TableLayout layout = new TableLayout();
            // The null cells leave the corners of the grid empty.
            layout.Rows.Add(new TableRow(null, new TableCell(MakeInputLabel("", inputPrefix + "_SensorUp"), true), null));
            layout.Rows.Add(new TableRow(MakeInputLabel("", inputPrefix + "_SensorLeft"), chkLightEnable, MakeInputLabel("", inputPrefix + "_SensorRight")));
            layout.Rows.Add(new TableRow(null, new TableCell(MakeInputLabel("", inputPrefix + "_SensorDown"), true), null));

            return layout;
        }

        /// <summary>
        /// Four marquee light checkboxes arranged as a 2x2 grid matching the corners.
        /// </summary>
        private GroupBox MakeMarqueeGroupBox()
        {
            GroupBox retVal = new GroupBox();
            retVal.Text = "Marquee";
            retVal.Content = new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows = {
                        new TableRow(
                        new TableCell(MakeLightCheck("Upper Left", "Light_Marquee_UL"), true),
                        new TableCell(MakeLightCheck("Upper Right", "Light_Marquee_UR"), true)
                    ),
                    new TableRow(
                        MakeLightCheck("Lower Left", "Light_Marquee_LL"),
                        MakeLightCheck("Lower Right", "Light_Marquee_LR")
                    )
                }
            };
            return retVal;
        }

        /// <summary>
        /// Stacks three layouts: both players' menu and start buttons, then the test, service and
        /// coin buttons, then the button and neon lights.
        /// </summary>
        private GroupBox MakeCabinetGroupBox()
        {
            GroupBox retVal = new GroupBox();
            retVal.Text = "Cabinet";
            TableLayout menuButtonLayout = new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows = {
                    new TableRow(
                        new TableCell(MakeInputLabel("<", "Button_P1MenuLeft"), true),
                        new TableCell(MakeInputLabel("Start", "Button_P1Start"), true),
                        new TableCell(MakeInputLabel(">", "Button_P1MenuRight"), true),
                        new TableCell(MakeInputLabel("<", "Button_P2MenuLeft"), true),
                        new TableCell(MakeInputLabel("Start", "Button_P2Start"), true),
                        new TableCell(MakeInputLabel(">", "Button_P2MenuRight"), true)
                    )
                }
            };
            //Add the helper buttons in their own row here.
            TableLayout helperButtonLayout = new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows = {
                    new TableRow(
                            new TableCell(MakeInputLabel("Test", "Button_Test"), true),
                            new TableCell(MakeInputLabel("Service", "Button_Service"), true),
                            new TableCell(MakeInputLabel("Coin 1", "Button_Coin1"), true),
                            new TableCell(MakeInputLabel("Coin 2", "Button_Coin2"), true)
                            )
                }
            };
            //Add the cabinet lighting here.
            TableLayout cabinetLightLayout = new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows = {
                    new TableRow(
                new TableCell(MakeLightCheck("P1 Light", "Light_P1_BTN"), true),
                new TableCell(MakeLightCheck("P2 Light", "Light_P2_BTN"), true),
                new TableCell(MakeLightCheck("Neon", "Light_NEON"), true))
                }
            };
            retVal.Content = new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows = {
                    menuButtonLayout,
                    helperButtonLayout,
                    cabinetLightLayout
                }
            };
            return retVal;
        }

        /// <summary>
        /// Places each player's four panels in a cross. P1 fills columns 0 to 2 and P2 fills
        /// columns 3 to 5, with the up and down panels in each block's middle column and null cells
        /// elsewhere. Every checkbox text is empty, so pad lights show no label.
        /// </summary>
        private GroupBox MakePadGroupBox()
        {
            GroupBox retVal = new GroupBox();
            retVal.Text = "Pads";
            retVal.Content = new TableLayout
            {
                Rows = {
                    new TableRow(
                        null,
                        MakePanelLayout("Button_P1Up", "", "Light_P1_UP"),
                        null,
                        null,
                        MakePanelLayout("Button_P2Up", "", "Light_P2_UP")
                    ),
                    new TableRow(
                        MakePanelLayout("Button_P1Left", "", "Light_P1_LEFT"),
                        null,
                        MakePanelLayout("Button_P1Right", "", "Light_P1_RIGHT"),
                        MakePanelLayout("Button_P2Left", "", "Light_P2_LEFT"),
                        null,
                        MakePanelLayout("Button_P2Right", "", "Light_P2_RIGHT")
                    ),
                    new TableRow(
                        null,
                        MakePanelLayout("Button_P1Down", "", "Light_P1_DOWN"),
                        null,
                        null,
                        MakePanelLayout("Button_P2Down", "", "Light_P2_DOWN")
                    )
                }
            };
            return retVal;
        }

        /// <summary>
        /// The text is the prefix plus " Version: " plus the named SnekConfig property's value. For
        /// example, ("Version", "Main") shows "Main Version: " followed by the value. The text is
        /// greyed out while the device is disconnected.
        /// </summary>
        private Label MakeVersionLabel(string property, string prefix)
        {
            Label retVal = new Label();
            retVal.BindDataContext(l => l.Text, Binding.Property(GetPropertySelector<SnekConfig>(property)).Convert(val => prefix + " Version: " + val));
            retVal.BindDataContext(l => l.TextColor, Binding.Property((SnekConfig s) => s.Connected).Convert(val => val ? SystemColors.ControlText : SystemColors.DisabledText));
            retVal.TextAlignment = TextAlignment.Center;
            retVal.DataContext = scConfig;
            return retVal;
        }

        private GroupBox MakeStatusGroupBox()
        {
            GroupBox retVal = new GroupBox();
            retVal.Text = "Status";
            Label statusLabel = new Label();
            // Both the text and the colour come from Connected, so the label follows connection
            // changes without code here.
            statusLabel.BindDataContext(l => l.Text, Binding.Property((SnekConfig s) => s.Connected).Convert(val => val ? "Snek Connected" : "Snek Disconnected"));
            statusLabel.BindDataContext(l => l.TextColor, Binding.Property((SnekConfig s) => s.Connected).Convert(val => val ? Colors.Green : SystemColors.DisabledText));
            statusLabel.TextAlignment = TextAlignment.Center;
            statusLabel.DataContext = scConfig;
            Label versionLabel = MakeVersionLabel("Version", "Main");
            retVal.Content = new TableLayout
            {
                Rows = {
                    new TableRow(statusLabel),
                    new TableRow(versionLabel)
                }
            };

            return retVal;
        }

        /// <summary>
        /// The trailing null cell takes the leftover width of the row.
        /// </summary>
        private TableLayout MakeSettingsButtonLayout()
        {
            Button resetDeviceBtn = new Button();
            resetDeviceBtn.Text = "Restart Device";
            resetDeviceBtn.Click += ResetDeviceBtn_Click;
            Button saveSettingsBtn = new Button();
            saveSettingsBtn.Text = "Save Settings";
            saveSettingsBtn.Click += SaveSettingsBtn_Click;
            TableLayout retVal = new TableLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(5, 5, 5, 5),
                Rows = {
                    new TableRow(resetDeviceBtn, saveSettingsBtn, null)
                },
            };
            return retVal;
        }

        /// <summary>
        /// Dropdowns keyed by EEPROM address. AddSettingToPanel fills the map, and the load, save
        /// and disconnect code read it. A duplicate address would make Dictionary.Add throw.
        /// </summary>
        private Dictionary<byte, DropDown> dUserSettingsDropdown = new Dictionary<byte, DropDown>();

        private void AddSettingToPanel(TableLayout layout, SingleSetting setting)
        {
            Label dropdownLabel = new Label();
            dropdownLabel.Text = setting.Name;
            dropdownLabel.ToolTip = setting.Description;
            DropDown dropdownSettings = new DropDown();
            foreach (var settingOp in setting.AllSettings)
            {
                // The option label is the visible text and the byte's decimal string is the key.
                // For example, 0x0A "10 Min" gets the key "10", which is what load and save match
                // against.
                dropdownSettings.Items.Add(settingOp.Value, settingOp.Key.ToString());
            }
            layout.Rows.Add(new TableRow(new TableCell(dropdownLabel, true), new TableCell(dropdownSettings, true)));
            dUserSettingsDropdown.Add(setting.EepromAddress, dropdownSettings);
        }

        public void LoadSettingFromDevice(SingleSetting setting)
        {
            // A null result means nothing was read, so the dropdown is left alone. AsyncInvoke
            // queues the selection change onto the UI thread, so this method can be called from
            // any thread.
            var currentVal = scConfig.LoadSetting(setting.EepromAddress);
            if (currentVal != null && dUserSettingsDropdown.ContainsKey(setting.EepromAddress))
            {
                Application.Instance.AsyncInvoke(() => dUserSettingsDropdown[setting.EepromAddress].SelectedKey = currentVal.ToString());
            }
        }

        public void LoadAllSettingsFromDevice()
        {
            foreach (var setting in smSettings.AllSettings)
            {
                LoadSettingFromDevice(setting);
            }
        }

        public void LoadAllSettingsIntoLayout(TableLayout layout)
        {
            foreach (var settings in smSettings.AllSettings)
            {
                AddSettingToPanel(layout, settings);
            }
        }

        /// <summary>
        /// Polling is switched to None, followed by a 20 ms pause, so the polling thread stops
        /// using the device before settings are written. A dropdown with no selection fails
        /// TryParse and is skipped. A key of "255" parses to 0xFF and is written as is. The restart
        /// runs once, after all writes.
        /// </summary>
        private void SaveSettingsBtn_Click(object sender, EventArgs e)
        {
            //Get out of PollingMode.Normal so we don't have two threads writing to the Snek.
            currPollingMode = PollingMode.None;
            //Sleep for a bit to make sure the thread made it out.
            Thread.Sleep(20);
            foreach (var setting in smSettings.AllSettings)
            {
                //Get the ID and value out of the current settings UI.
                byte newVal = 0;
                if (byte.TryParse(dUserSettingsDropdown[setting.EepromAddress].SelectedKey, out newVal))
                {
                    //Set the setting on the snek.
                    scConfig.SetSetting((SnekConfig.SnekEEPROMAddrs)setting.EepromAddress, newVal);
                }

            }
            //After every setting is committed, restart the Snek to make sure they've all taken.
            scConfig.RestartDevice();
        }

        /// <summary>
        /// Restarts the device without touching settings or polling mode.
        /// </summary>
        private void ResetDeviceBtn_Click(object sender, EventArgs e)
        {
            scConfig.RestartDevice();
        }

        /// <summary>
        /// Stopping the thread here lets it disconnect from the device before the window goes away.
        /// </summary>
        private void MainForm_Closing(object sender, CancelEventArgs e)
        {
            System.Console.WriteLine("Closing event.");
            StopPollingThread();
        }

        /// <summary>
        /// Connected is checked again before acting. When it is true, device values are copied into
        /// the dropdowns and per-sensor polling starts.
        /// </summary>
        private void ScConfig_DeviceConnected(object sender, EventArgs e)
        {
            if (scConfig.Connected)
            {
                LoadAllSettingsFromDevice();
                currPollingMode = PollingMode.PerSensor;
            }
        }

        private void ScConfig_DeviceDisconnected(object sender, EventArgs e)
        {
            // Clears every selection so stale values aren't shown. Each queued lambda captures its
            // own kvp, because a foreach variable is per iteration.
            foreach (KeyValuePair<byte, DropDown> kvp in dUserSettingsDropdown)
            {
                Application.Instance.AsyncInvoke(() => kvp.Value.SelectedIndex = -1);
            }
        }

        /// <summary>
        /// Handlers are attached before the polling thread starts so the first connection is not
        /// missed. The left column holds the marquee, cabinet and pad groups. The right column
        /// scrolls and holds status, settings and buttons. Each column gets half the client width.
        /// </summary>
        public MainForm()
        {
            scConfig.DeviceConnected += ScConfig_DeviceConnected;
            scConfig.DeviceDisconnected += ScConfig_DeviceDisconnected;
            
            Title = "SnekCharmer";
            ClientSize = new Size(640, 480);
            DataContext = csCurrState;

            TableLayout innerMainLayout = new TableLayout();

            // The null rows are empty spacer rows between the groups.
            innerMainLayout.Rows.Add(null);

            innerMainLayout.Rows.Add(MakeMarqueeGroupBox());

            innerMainLayout.Rows.Add(null);

            innerMainLayout.Rows.Add(MakeCabinetGroupBox());

            innerMainLayout.Rows.Add(null);

            innerMainLayout.Rows.Add(MakePadGroupBox());

            innerMainLayout.Rows.Add(null);

            GroupBox settingsGroupbox = new GroupBox();
            settingsGroupbox.Text = "Settings";
            TableLayout settingsLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(10, 10, 10, 10)
            };
            // The dropdowns are created here, before the thread starts, so the connect and
            // disconnect handlers find them in the dictionary.
            LoadAllSettingsIntoLayout(settingsLayout);

            settingsGroupbox.Content = settingsLayout;

            innerMainLayout.Width = ClientSize.Width / 2;
            settingsGroupbox.Width = ClientSize.Width / 2;

            TableLayout mainLayout = new TableLayout();
            mainLayout.Rows.Add(new TableRow(MakeStatusGroupBox()));
            mainLayout.Rows.Add(new TableRow(new TableCell(settingsGroupbox, true)));
            mainLayout.Rows.Add(new TableRow(new TableCell(MakeSettingsButtonLayout(), true)));
            mainLayout.Rows.Add(null);

            Scrollable scrollableMain = new Scrollable() { 
                Content = mainLayout,
                Border = BorderType.None
            };

            TableLayout windowLayout = new TableLayout();
            windowLayout.Rows.Add(new TableRow(innerMainLayout, scrollableMain));
            Content = windowLayout;

            var quitCommand = new Command { MenuText = "Quit", Shortcut = Application.Instance.CommonModifier | Keys.Q };
            quitCommand.Executed += (sender, e) => ExitApp();
            var aboutCommand = new Command { MenuText = "About..." };
            aboutCommand.Executed += (sender, e) => new AboutDialog().ShowDialog(this);
            Closing += MainForm_Closing;            
            
            Menu = new MenuBar
            {
                Items =
                {
                    // File submenu
                    new ButtonMenuItem { Text = "&File" },
                },
                ApplicationItems =
                {
                    // application (OS X) or file menu (others)
                    new ButtonMenuItem { Text = "&Preferences..." },
                },
                QuitItem = quitCommand,
                AboutItem = aboutCommand
            };

            StartPollingThread();
            
            // The mode stays None until the connect handler switches it to PerSensor.
            currPollingMode = PollingMode.None;
        }


        /// <summary>
        /// Close raises Closing, which stops the polling thread. Environment.Exit then ends the
        /// process.
        /// </summary>
        private void ExitApp()
        {
            Close();
            Environment.Exit(1);
        }
    }
}
