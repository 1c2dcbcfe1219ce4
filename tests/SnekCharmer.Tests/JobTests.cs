/*
 * End-to-end tests that open the real MainForm through the Window helper and drive it the way a
 * user and a cabinet would. Each test builds a SnekBoard, or none, and changes its sensors, EEPROM
 * or plug state directly. It then pumps the message loop with WaitFor until the form shows the
 * expected result. Disposing the Window closes the form and unplugs the board, so each test starts
 * from a closed form.
 */
using System.Drawing;
using System.Linq;
using SnekCharmerEto;
using SnekStandIn;
using Xunit;
using WinForms = System.Windows.Forms;

namespace SnekCharmer.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartShowsTheWindowWithItsSettingsAndNoBoard()
        {
            using (var window = new Window())
            {
                Assert.Equal("SnekCharmer", window.Form.Title);
                foreach (var setting in new SettingsManager().AllSettings)
                {
                    // Combo items are objects, so they are compared as strings, in order, against
                    // the setting's AllSettings values.
                    var options = window.Setting(setting.Name).Items.Cast<object>().Select(o => o.ToString());
                    Assert.Equal(setting.AllSettings.Values, options);
                }
                foreach (var group in new[] { "Marquee", "Cabinet", "Pads", "Status", "Settings" })
                    Assert.NotNull(window.Find<WinForms.GroupBox>(group));
                // The Eto form's ControlObject is the WinForms form, and its MainMenuStrip top
                // items are expected to be exactly File and Help.
                var menus = ((WinForms.Form)window.Form.ControlObject).MainMenuStrip.Items.Cast<WinForms.ToolStripMenuItem>();
                Assert.Equal(new[] { "&File", "&Help" }, menus.Select(m => m.Text));
                // Single fails the test if the File menu has no Quit item or more than one.
                Assert.Equal(WinForms.Keys.Control | WinForms.Keys.Q, menus.First().DropDownItems.OfType<WinForms.ToolStripMenuItem>().Single(i => i.Text == "Quit").ShortcutKeys);
                Assert.Equal("About...", menus.Last().DropDownItems[0].Text);
                Assert.NotNull(window.Find<WinForms.Label>("Snek Disconnected"));
            }
        }

        [Fact]
        public void ConnectShowsTheBoardsVersion()
        {
            using (var window = new Window(new SnekBoard()))
            {
                // The connection only shows after the message loop has run, so the loop is pumped
                // until the Connected label appears.
                window.WaitFor(() => window.Connected);
                Assert.Equal(Color.Green, window.Find<WinForms.Label>("Snek Connected").ForeColor);
                Assert.NotNull(window.Find<WinForms.Label>("Main Version: 1.0.0"));
            }
        }

        [Fact]
        public void SensorBytesPressAndReleaseAnInput()
        {
            using (var window = new Window(new SnekBoard()))
            {
                var test = window.Find<WinForms.Label>("Test");
                // Sensors[2] is the third sensor, and bit 0x04 of its byte 1 is expected to press
                // Test, which turns the label green. No wait for Connected is needed, because the
                // colour is itself waited for.
                window.Board.Sensors[2][1] = 0x04;
                window.WaitFor(() => test.BackColor == Color.Green);
                window.Board.Sensors[2][1] = 0;
                window.WaitFor(() => test.BackColor != Color.Green);
            }
        }

        [Fact]
        public void TickedLightReachesTheBoardAtItsIndex()
        {
            using (var window = new Window(new SnekBoard()))
            {
                window.WaitFor(() => window.Connected);
                // Ticking Neon must set light 8 to 255 and leave every other light at zero.
                // Unticking must bring light 8 back to zero.
                window.Find<WinForms.CheckBox>("Neon").Checked = true;
                window.WaitFor(() => window.Board.Lights[8] == 255);
                Assert.Equal(1, window.Board.Lights.Count(l => l != 0));
                window.Find<WinForms.CheckBox>("Neon").Checked = false;
                window.WaitFor(() => window.Board.Lights[8] == 0);
            }
        }

        [Fact]
        public void SettingsLoadFromTheBoardsEeprom()
        {
            var board = new SnekBoard();
            // The bytes are set before the Window exists, so the settings read on connect already
            // see them.
            board.Eeprom[1] = 0x04;
            board.Eeprom[7] = 0x03;
            using (var window = new Window(board))
            {
                window.WaitFor(() => window.Setting("Emulation Mode").Text == "PIUIO");
                window.WaitFor(() => window.Setting("Current Cabinet Type").Text == "Pop'n SD");
            }
        }

        [Fact]
        public void SaveSettingsWritesTheChosenValuesSkipsEmptyOnesAndRestarts()
        {
            var board = new SnekBoard();
            board.Eeprom[5] = 0xFF;
            using (var window = new Window(board))
            {
                var emulationMode = window.Setting("Emulation Mode");
                // The load must finish before the edits below, or it could overwrite them.
                window.WaitFor(() => emulationMode.Text == "USB Gamepad");
                emulationMode.Text = "PIUIO";
                window.Setting("Coin Pulse").SelectedIndex = -1;
                // Byte 5 is changed behind the form's back while Coin Pulse has no selection. The
                // check after the click expects Save to leave that byte alone.
                board.Eeprom[5] = 0x42;
                // PerformClick runs the handler synchronously, so the EEPROM can be checked at
                // once. The board is then expected to drop the connection and reconnect, loading
                // the saved PIUIO back.
                window.Find<WinForms.Button>("Save Settings").PerformClick();
                Assert.Equal(0x04, board.Eeprom[1]);
                Assert.Equal(0x42, board.Eeprom[5]);
                Assert.Contains("reset", window.Log);
                window.WaitFor(() => !window.Connected);
                window.WaitFor(() => window.Connected && emulationMode.Text == "PIUIO");
            }
        }

        [Fact]
        public void RestartDeviceDisconnectsClearsTheSettingsAndReconnects()
        {
            using (var window = new Window(new SnekBoard()))
            {
                var emulationMode = window.Setting("Emulation Mode");
                // A selection shows that the settings have loaded. After the restart, the
                // dropdowns must clear to -1 while disconnected and fill again on reconnect.
                window.WaitFor(() => emulationMode.SelectedIndex >= 0);
                window.Find<WinForms.Button>("Restart Device").PerformClick();
                window.WaitFor(() => !window.Connected && emulationMode.SelectedIndex == -1);
                window.WaitFor(() => window.Connected && emulationMode.SelectedIndex >= 0);
            }
        }

        [Fact]
        public void UnplugShowsDisconnectedWithNothingPressedAndReconnects()
        {
            using (var window = new Window(new SnekBoard()))
            {
                var coin = window.Find<WinForms.Label>("Coin 1");
                // The sensor bytes stay set through the unplug, so the coin must show pressed
                // again after reconnecting. While unplugged, the coin must be released and the
                // settings cleared.
                window.Board.Sensors[0][1] = 0x01;
                window.WaitFor(() => coin.BackColor == Color.Green);
                window.Board.Plugged = false;
                window.WaitFor(() => window.Find<WinForms.Label>("Snek Disconnected") != null);
                window.WaitFor(() => coin.BackColor != Color.Green && window.Setting("Coin Pulse").SelectedIndex == -1);
                window.Board.Plugged = true;
                window.WaitFor(() => window.Connected && coin.BackColor == Color.Green);
            }
        }

        [Fact]
        public void QuitSendsTheDisconnectEvent()
        {
            // There is no using block here because closing the form is the step under test. The
            // board is unplugged afterwards, as Dispose would do.
            var window = new Window(new SnekBoard());
            window.WaitFor(() => window.Connected);
            window.Form.Close();
            Assert.Contains("disconnect event", window.Log);
            window.Board.Plugged = false;
        }
    }
}
