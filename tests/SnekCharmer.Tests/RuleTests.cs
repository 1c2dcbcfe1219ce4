/*
 * Tests CabinetState's sensor and light rules and SnekConfig's reading of the board, without
 * showing a window. xUnit builds a new class instance per test, so each test first constructs an
 * Eto Application.
 */
using SnekCharmerEto;
using SnekStandIn;
using Xunit;

namespace SnekCharmer.Tests
{
    public class RuleTests
    {
        public RuleTests()
        {
            new Eto.Forms.Application();
        }

        [Fact]
        public void SensorBitsPressTheirSensorAndTheWholePanel()
        {
            var state = new CabinetState();
            // These six bytes for sensor 3 are expected to press only the left sensor of P1 Up,
            // and with it the whole P1 Up panel.
            state.SetSensorState(3, new byte[] { 0x78, 0x08, 0x00, 0x80, 0x00, 0x00 });
            Assert.True(state.Button_P1Up_SensorLeft);
            Assert.False(state.Button_P1Up_SensorUp);
            Assert.True(state.Button_P1Up);
            Assert.False(state.Button_P2Up);
            // A null state leaves the previous presses in place, and only ResetState clears them.
            state.SetSensorState(3, null);
            Assert.True(state.Button_P1Up);
            state.ResetState();
            Assert.False(state.Button_P1Up);
        }

        [Fact]
        public void LightChangesAreSentOnce()
        {
            var state = new CabinetState();
            // Reading the lights first clears NewLightState, so setting P2 RIGHT to false is not a
            // change, but setting it to true is. Reading then gives 255 at index 27 and clears the
            // flag again.
            state.GetLightState();
            state.Light_P2_RIGHT = false;
            Assert.False(state.NewLightState);
            state.Light_P2_RIGHT = true;
            Assert.True(state.NewLightState);
            Assert.Equal(255, state.GetLightState()[27]);
            Assert.False(state.NewLightState);
        }

        [Fact]
        public void SensorsAreReadInTurnAndAGoneBoardAnswersNothing()
        {
            var board = new SnekBoard();
            SnekBoardList.Install(board);
            var config = new SnekConfig();
            Assert.True(config.TryOpen());
            board.Sensors[3][0] = 0x80;
            // Only the fourth read carries 0x80 at byte 2. After five reads CurrentSensor is back
            // at 1.
            for (int sensor = 1; sensor <= 5; sensor++)
                Assert.Equal(sensor == 4 ? 0x80 : 0, config.GetNextSensorState()[2]);
            Assert.Equal(1, config.CurrentSensor);
            // Once unplugged, LoadSetting returns null and Connected becomes false.
            board.Plugged = false;
            Assert.Null(config.LoadSetting(1));
            Assert.False(config.Connected);
        }
    }
}
