/*
 * Drives the motion and laser calls of IOmicDev on the shared Instrument.Unit. Results are checked
 * against positions from GetACSPositon and the laser state in Instrument.Laser. Tests in the
 * Instrument collection do not run in parallel with each other, since they share one unit. Each
 * test records the state it changes and restores it in a finally block. Moves return at once, and
 * the matching Wait call blocks until the axes finish.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ACS.SPiiPlusNET.Simulation;
using BelteVik.Control.Interface;
using BelteVik.Instrument;
using BelteVik.Instrument.Interface;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// IOmicDev on the connected unit: the stage calls on the ACS stand-in, the laser calls on the
    /// CNI laser stand-in.
    /// </summary>
    [Collection("Instrument")]
    public class OmicDevTests
    {
        public OmicDevTests()
        {
            Setup.Configs();
        }

        [Fact]
        public void AxesHomeMoveHaltAndReportTheirState()
        {
            OmicsDevice unit = Instrument.Unit;
            IOmicDev dev = unit;
            // The start position is kept so the finally block can move back to it.
            double[] start = unit.GetACSPositon();
            try
            {
                // Homing is awaited with WaitXYZDone before the home flags and positions are
                // checked.
                dev.HomeXYZ();
                dev.WaitXYZDone();
                Assert.Equal(new[] { true, true, true }, dev.IsXYZHome());
                Assert.Equal(new[] { 0.0, 0.0, 0.0 }, unit.GetACSPositon());

                // moves return at once; the Wait call waits
                dev.MoveXYZTo(1.5f, 2.5f, -1.5f);
                // Right after MoveXYZTo, X is still short of 1.5, which shows the call did not
                // wait for the move.
                Assert.True(unit.GetACSPositon()[0] < 1.5);
                dev.WaitXYZDone();
                Assert.Equal(new[] { 1.5, 2.5, -1.5 }, unit.GetACSPositon());
                // A relative move adds to the current position: (1.5, 2.5) plus (0.5, -0.5) gives
                // (2.0, 2.0), and Z stays at -1.5.
                dev.RelMoveXY(0.5f, -0.5f);
                dev.WaitXYDone();
                Assert.Equal(new[] { 2.0, 2.0, -1.5 }, unit.GetACSPositon());

                // X is sent toward 40 and halted after 100 ms, so it must stop past its start of
                // 2.0 but well short of 40.
                dev.MoveXTo(40f);
                Thread.Sleep(100);
                dev.HaltX();
                dev.WaitXDone();
                Assert.InRange(unit.GetACSPositon()[0], 2.001, 30);

                // Disabling X shows in IsXEnable and in IsXYEnable, whose first element is X and
                // second is Y.
                dev.DisableX();
                Assert.False(dev.IsXEnable());
                Assert.Equal(new[] { false, true }, dev.IsXYEnable());
                dev.EnableX();
                Assert.True(dev.IsXEnable());

                // IsAtLoadPosition is false while the move runs and true once WaitXYZDone returns.
                dev.MoveToLoadPosition();
                Assert.False(dev.IsAtLoadPosition());
                dev.WaitXYZDone();
                Assert.True(dev.IsAtLoadPosition());
            }
            finally
            {
                // X is enabled again first, so a failure after DisableX does not leave it disabled
                // for the move back.
                dev.EnableX();
                dev.MoveXYZTo((float)start[0], (float)start[1], (float)start[2]);
                dev.WaitXYZDone();
            }
        }

        [Fact]
        public void YPegPulsesAlongTheSweepItWasSetUpFor()
        {
            IOmicDev dev = Instrument.Unit;
            Controller controller = Controller.At("127.0.0.1");
            double y = Instrument.Unit.GetACSPositon()[1];
            try
            {
                dev.MoveYTo(0f);
                dev.WaitYDone();
                // Start 0.5, end 1.5 and step 0.25 give five pulse positions, 0.5 to 1.5, on the
                // sweep from 0 to 2.
                dev.EnableYPeg(0.5, 1.5, 0.25, 1);
                dev.MoveYTo(2f);
                dev.WaitYDone();
                dev.DisableYPeg();
                Assert.Equal(new[] { 0.5, 0.75, 1.0, 1.25, 1.5 }, controller.PegPulses(1));

                // PegYConfig only sets up; the sweep back pulses once PEG is enabled
                dev.PegYConfig(1.5, 0.5, -0.5, 1);
                // The list is empty right after PegYConfig, so the earlier sweep's pulses no
                // longer show.
                Assert.Empty(controller.PegPulses(1));
                Instrument.Unit.ACS.Get<IAxisMotionEngineer>().EnablePEG(LogicAxis.Y);
                dev.MoveYTo(0f);
                dev.WaitYDone();
                // Start 1.5, end 0.5 and step -0.5 give the descending pulses 1.5, 1.0 and 0.5 on
                // the way back to 0.
                Assert.Equal(new[] { 1.5, 1.0, 0.5 }, controller.PegPulses(1));
            }
            finally
            {
                // DisableYPeg is repeated here, so a failure partway through does not leave PEG
                // enabled.
                dev.DisableYPeg();
                dev.MoveYTo((float)y);
                dev.WaitYDone();
            }
        }

        [Fact]
        public void ProfileIsSetPerAxisReadBackAndPacesTheMove()
        {
            IOmicDev dev = Instrument.Unit;
            // The current profiles are saved for the finally block. Each array holds X, Y, Z and T
            // in that order.
            double[] vel = dev.GetXYZTVel(), acc = dev.GetXYZTAcc(), jerk = dev.GetXYZTJerk();
            try
            {
                dev.SetXYZTVel(10, 25, 15, 5);
                dev.SetXYZTAcc(800, 900, 400, 300);
                dev.SetXYZTJerk(16000, 18000, 8000, 6000);
                // The single-axis setters after the four-axis ones overwrite one entry each: T
                // acceleration becomes 200 and Y jerk becomes 17000, as the arrays read back show.
                dev.SetTAcc(200);
                dev.SetYJerk(17000);

                Assert.Equal(new[] { 10.0, 25, 15, 5 }, dev.GetXYZTVel());
                Assert.Equal(new[] { 800.0, 900, 400, 200 }, dev.GetXYZTAcc());
                Assert.Equal(new[] { 16000.0, 17000, 8000, 6000 }, dev.GetXYZTJerk());
                Assert.Equal(10, dev.GetXVel());

                // 2 mm at 10 mm/s take at least 200 ms
                Stopwatch sw = Stopwatch.StartNew();
                dev.RelMoveX(2f);
                dev.WaitXDone();
                Assert.True(sw.ElapsedMilliseconds >= 200, sw.ElapsedMilliseconds + " ms");
                // Moving back leaves X where the timed move started.
                dev.RelMoveX(-2f);
                dev.WaitXDone();
            }
            finally
            {
                dev.SetXYZTVel(vel[0], vel[1], vel[2], vel[3]);
                dev.SetXYZTAcc(acc[0], acc[1], acc[2], acc[3]);
                dev.SetXYZTJerk(jerk[0], jerk[1], jerk[2], jerk[3]);
            }
        }

        [Fact]
        public void RedAndGreenLasersSwitchAndTakeTheirPower()
        {
            IOmicDev dev = Instrument.Unit;
            var laser = Instrument.Laser;
            // Power and on state are arrays indexed blue, green, red, as the assertions below use
            // them. Blue's state is kept because this test does not touch it.
            int[] power = laser.Power.ToArray();
            bool blue = laser.On[0];
            try
            {
                dev.EnableRedLaser();
                dev.SetRedLaserPower(40.7);
                dev.EnableGreenLaser();
                dev.SetGreenLaserPower(25);
                Assert.Equal(new[] { blue, true, true }, laser.On);
                // Red power 40.7 reads back as 40, so the fraction is dropped, not rounded.
                Assert.Equal(new[] { power[0], 25, 40 }, laser.Power);

                dev.DisableRedLaser();
                Assert.Equal(new[] { blue, true, false }, laser.On);
                dev.DisableGreenLaser();
                Assert.False(laser.On[1]);
            }
            finally
            {
                // Both lasers are switched off and their powers restored from the saved array,
                // with index 2 for red and 1 for green.
                dev.DisableRedLaser();
                dev.DisableGreenLaser();
                dev.SetRedLaserPower(power[2]);
                dev.SetGreenLaserPower(power[1]);
            }
        }

        [Fact]
        public void EnableAndDisableLaserSwitchEveryColour()
        {
            OmicsDevice unit = Instrument.Unit;
            try
            {
                // EnableLaser switches all three entries of Laser.On. DisableLaser runs in finally
                // even if this check fails, and the check after it confirms all three are off.
                unit.EnableLaser();
                Assert.Equal(new[] { true, true, true }, Instrument.Laser.On);
            }
            finally
            {
                unit.DisableLaser();
            }
            Assert.Equal(new[] { false, false, false }, Instrument.Laser.On);
        }
    }
}
