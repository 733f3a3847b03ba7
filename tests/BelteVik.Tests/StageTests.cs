/*
 * Exercises the ACS stage through a DevProxy of VACSControllerXYZ against the simulated SPiiPlus
 * controller at 127.0.0.1. Each test gets a proxy that the constructor has just connected, with X,
 * Y and Z enabled. Dispose switches reflection and map autofocus off before disconnecting, so one
 * test's autofocus does not carry into the next. Positions are read back with
 * GetAxisFeedbackPosition. Where the controller keeps acting after a call returns, the tests poll
 * with the local WaitFor and leave the verdict to the assertions that follow.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ACS.SPiiPlusNET;
using ACS.SPiiPlusNET.Simulation;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// The stage jobs through the ACS proxy as OmicsDevice builds it, on the simulated controller
    /// at 127.0.0.1 (the ACS section of MULTIOMICS.CFG).
    /// </summary>
    public class StageTests : IDisposable
    {
        private static readonly LogicAxis X = LogicAxis.X, Y = LogicAxis.Y, Z = LogicAxis.Z;
        private static readonly LogicAxis[] XYZ = { X, Y, Z };
        /// <summary>
        /// A new proxy per test; Motion and the other interfaces are fetched from it on each use.
        /// </summary>
        private readonly DevProxy _acs;

        public StageTests()
        {
            Setup.Configs();
            _acs = new DevProxy("ACS", typeof(VACSControllerXYZ));
            _acs.Init();
            Assert.True(_acs.Connect());
            Motion.EnableAxis(XYZ);
        }

        public void Dispose()
        {
            // Autofocus can only be switched off over a live connection, so it is skipped if
            // Connect failed.
            if (_acs.Connected)
            {
                _acs.Get<IAutoFocus>().EnableAF(false);
                _acs.Get<IMapAutoFocus>().EnableMapAF(false);
            }
            _acs.DisConnect();
        }

        private IAxisMotion Motion => _acs.Get<IAxisMotion>();

        private void MoveAndWait(LogicAxis[] axis, params double[] pos)
        {
            Motion.MoveAxisTo(axis, pos);
            // MoveAxisTo returns before the axes arrive; waiting here makes the move complete
            // before the next step.
            Motion.WaitForMotionEnd(axis);
        }

        /// <summary>
        /// Unlike Setup.WaitFor it returns nothing; a timeout surfaces only through the assertions
        /// that follow.
        /// </summary>
        private static void WaitFor(Func<bool> done, int timeout_ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeout_ms)
                Thread.Sleep(5);
        }

        [Fact]
        public void HomeBringsXYZToTheirHomeOffset()
        {
            // Moving away first gives homing some distance to travel.
            MoveAndWait(XYZ, 1.5, 2.5, -1.5);

            Motion.Home(XYZ);
            Motion.WaitForMotionEnd(XYZ);

            Assert.True(Motion.IsHomed(XYZ));
            Assert.Equal(new[] { 0.0, 0.0, 0.0 }, Motion.GetAxisFeedbackPosition(X, Y, Z));
        }

        [Fact]
        public void HaltedHomingIsReportedAndLeavesTheAxisUnhomed()
        {
            MoveAndWait(new[] { X }, 10);
            Motion.Home(new[] { X });
            // The 50 ms pause lets homing start before the halt interrupts it.
            Thread.Sleep(50);
            Motion.Halt(X);

            var ex = Assert.Throws<Exception>(() => Motion.WaitForMotionEnd(new[] { X }));
            Assert.Contains("homing of axis X did not finish", ex.Message);
            Assert.False(Motion.IsAxisHomed(new[] { X })[0]);
        }

        [Fact]
        public void MoveLandsOnItsTargetAfterTravelling()
        {
            MoveAndWait(XYZ, 0, 0, 0);

            Motion.MoveAxisTo(XYZ, new[] { 4.25, 6.5, -2.75 });
            // Read right after the command, while the axes are still travelling, so X and Y lie
            // short of their targets.
            double[] underway = Motion.GetAxisFeedbackPosition(X, Y, Z);
            Motion.WaitForMotionEnd(XYZ);

            Assert.True(underway[0] < 4.25 && underway[1] < 6.5);
            Assert.Equal(new[] { 4.25, 6.5, -2.75 }, Motion.GetAxisFeedbackPosition(X, Y, Z));
        }

        [Fact]
        public void RelativeMovesAddUpFromWhereTheAxisStands()
        {
            MoveAndWait(new[] { X }, 3);

            // the second is given while the first runs and goes on from its end
            Motion.MoveAxisRelative(new[] { X }, new[] { 1.5 });
            // 3 + 1.5 - 0.25 = 4.25, since each relative move is taken from the previous move's
            // end.
            Motion.MoveAxisRelative(new[] { X }, new[] { -0.25 });
            Motion.WaitForMotionEnd(new[] { X });

            Assert.Equal(4.25, Motion.GetAxisFeedbackPosition(X)[0], 9);
        }

        [Fact]
        public void HaltStopsAMoveShortOfItsTarget()
        {
            MoveAndWait(new[] { X }, 0);
            Motion.MoveAxisTo(new[] { X }, new[] { 40.0 });
            // The 150 ms pause lets the 40 mm move get under way before the halt.
            Thread.Sleep(150);

            Motion.Halt(X);
            Motion.WaitForMotionEnd(new[] { X });
            double stopped = Motion.GetAxisFeedbackPosition(X)[0];
            // A second reading 50 ms later must equal the first, showing the axis stays where it
            // stopped.
            Thread.Sleep(50);

            Assert.InRange(stopped, 1, 39);
            Assert.Equal(stopped, Motion.GetAxisFeedbackPosition(X)[0]);
        }

        [Fact]
        public void DisabledAxisReportsItAndDoesNotMove()
        {
            Motion.DisableAxis(new[] { X });

            Assert.Equal(new[] { false, true }, Motion.IsAxisEnabled(new[] { X, Y }));
            Assert.DoesNotContain("ENABLE", _acs.Get<IAxisMotionEngineer>().GetMotorStateStrings(new[] { X })[0]);
            // The disabled axis is refused by the controller, which raises ACSException, not the
            // driver.
            Assert.Throws<ACSException>(() => Motion.MoveAxisTo(new[] { X }, new[] { 1.0 }));

            Motion.EnableAxis(new[] { X });
            Assert.True(Motion.IsAxisEnabled(new[] { X })[0]);
        }

        [Fact]
        public void MoveToLoadPositionReachesTheConfiguredPosition()
        {
            MoveAndWait(XYZ, 0, 0, 0);
            var engineer = _acs.Get<IAxisMotionEngineer>();

            engineer.MoveToLoadPosition();
            // MoveToLoadPosition returns while the axes travel, so it is not there yet.
            Assert.False(engineer.IsAtLoadPosition());
            Motion.WaitForMotionEnd(XYZ);

            Assert.True(engineer.IsAtLoadPosition());
            Assert.Equal(new[] { 2.0, 8.0, -1.0 }, Motion.GetAxisFeedbackPosition(X, Y, Z));
            Assert.Equal(8.0, engineer.LoadPosition["Y"]);
        }

        [Fact]
        public void ProfileIsSetReadBackAndPacesTheMove()
        {
            var profile = _acs.Get<IAxisMotionProfile>();
            profile.SetVelocity(XYZ, new[] { 10.0, 25.0, 15.0 });
            profile.SetAcceleration(XYZ, new[] { 800.0, 900.0, 400.0 });
            profile.SetJerk(XYZ, new[] { 16000.0, 18000.0, 8000.0 });

            Assert.Equal(new[] { 10.0, 25.0, 15.0 }, profile.GetVelocity(XYZ));
            Assert.Equal(new[] { 800.0, 900.0, 400.0 }, profile.GetAcceleration(XYZ));
            Assert.Equal(new[] { 16000.0, 18000.0, 8000.0 }, profile.GetJerk(XYZ));

            // 2 mm at 10 mm/s take at least 200 ms
            Stopwatch sw = Stopwatch.StartNew();
            Motion.MoveAxisRelative(new[] { X }, new[] { 2.0 });
            Motion.WaitForMotionEnd(new[] { X });
            // The elapsed time is the assertion's message, shown on failure.
            Assert.True(sw.ElapsedMilliseconds >= 200, sw.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void PegPulsesAlongTheYSweepUntilDisabled()
        {
            var engineer = _acs.Get<IAxisMotionEngineer>();
            // The simulated controller is reached directly to read the pulses it recorded.
            var controller = Controller.At("127.0.0.1");
            MoveAndWait(new[] { Y }, 0);

            // From 0.5 to 1.5 every 0.25 on output 1 gives pulses at 0.5, 0.75, 1.0, 1.25 and 1.5.
            engineer.ConfigurePEG(Y, 0.5, 1.5, 0.25, 1);
            engineer.EnablePEG(Y);
            MoveAndWait(new[] { Y }, 2);
            engineer.DisablePEG(Y);

            Assert.Equal(new[] { 0.5, 0.75, 1.0, 1.25, 1.5 }, controller.PegPulses(1));
            MoveAndWait(new[] { Y }, 0);
            // After DisablePEG the return sweep adds no pulses; the count stays at 5.
            Assert.Equal(5, controller.PegPulses(1).Count);
        }

        [Fact]
        public void ReflectionAutofocusBringsTheSignalToItsTarget()
        {
            var af = _acs.Get<IAutoFocus>();
            Motion.Home(new[] { Z });
            Motion.WaitForMotionEnd(new[] { Z });
            MoveAndWait(XYZ, 1, 1, -3.0);
            // At Z -3.0 the signal starts more than 0.5 from its target, so any correction is
            // visible.
            Assert.True(Math.Abs(af.AFSignal - af.AFTarget) > 0.5);

            af.EnableAF(true);
            // Waits up to 3 s for the signal to come within the deadband plus a 0.005 margin.
            WaitFor(() => Math.Abs(af.AFSignal - af.AFTarget) <= af.AFDeadband + 0.005, 3000);

            Assert.True(af.IsAFEnabled);
            Assert.InRange(af.AFSignal - af.AFTarget, -0.015, 0.015);
            Assert.True(af.AFSum >= af.AFMinVoltage);
            // the slide lies near Z -3.4
            Assert.InRange(Motion.GetAxisFeedbackPosition(Z)[0], -3.45, -3.35);
        }

        [Fact]
        public void ImageAutofocusTargetPositionDrivesZ()
        {
            // AFImageMgr's calls
            var acs = _acs.Get<VACSControllerXYZ>();
            MoveAndWait(new[] { Z }, -3.0);

            // Setting AFTargetPos after enabling autofocus moves Z to that position.
            acs.AFGain = 100;
            _acs.Get<IAutoFocus>().EnableAF(true, false);
            acs.AFTargetPos = -3.25;
            WaitFor(() => Math.Abs(Motion.GetAxisFeedbackPosition(Z)[0] + 3.25) < 1e-4, 2000);

            Assert.Equal(-3.25, Motion.GetAxisFeedbackPosition(Z)[0], 3);
        }

        [Fact]
        public void MapAutofocusMakesZFollowTheMapAlongY()
        {
            var map = _acs.Get<IMapAutoFocus>();
            MoveAndWait(new[] { Y, Z }, 0, -3.4);

            // Five values span Y 0.5..1.5 in steps of 0.25, so Y 1.0 picks the third value, -3.2.
            map.SetMap(0.5f, 1.5f, -3.4f, -3.0f, new[] { -3.4f, -3.3f, -3.2f, -3.1f, -3.0f }, 5);
            map.EnableMapAF(true);
            Assert.True(map.MapAF);
            MoveAndWait(new[] { Y }, 1.0);
            WaitFor(() => Math.Abs(Motion.GetAxisFeedbackPosition(Z)[0] + 3.2) < 1e-4, 1000);

            Assert.Equal(-3.2, map.GetTargetPos(), 4);
            Assert.Equal(-3.2, Motion.GetAxisFeedbackPosition(Z)[0], 3);
            // past the end of the map Z holds defaultZSN
            MoveAndWait(new[] { Y }, 2.0);
            WaitFor(() => Math.Abs(Motion.GetAxisFeedbackPosition(Z)[0] + 3.0) < 1e-4, 1000);
            Assert.Equal(-3.0, Motion.GetAxisFeedbackPosition(Z)[0], 3);

            map.EnableMapAF(false);
            Assert.False(map.MapAF);
        }

        [Fact]
        public void StageMgrCreatesAndConnectsTheAcsStage()
        {
            StageMgr.Get.Init();
            IDevice stage = StageMgr.Get.GetDevice(1);

            Assert.IsType<VACSControllerXYZ>(stage);
            Assert.True(StageMgr.Get.Connect(1));
            Assert.True(StageMgr.Get.IsConnected(1));
            Assert.Single(((IAxisMotion)stage).GetAxisFeedbackPosition(X));
            StageMgr.Get.DisConnect(1);
            Assert.False(StageMgr.Get.IsConnected(1));
        }

        [Fact]
        public void OutOfOrderCallsAreRefused()
        {
            var idle = new DevProxy("ACS", typeof(VACSControllerXYZ));
            idle.Init();
            // An initialised but unconnected proxy refuses motion.
            Assert.Throws<InvalidOperationException>(() => idle.Get<IAxisMotion>().MoveAxisTo(new[] { X }, new[] { 1.0 }));

            // EnablePEG without ConfigurePEG on this connection is refused.
            Assert.Throws<InvalidOperationException>(() => _acs.Get<IAxisMotionEngineer>().EnablePEG(Y));
            // EnableMapAF without SetMap is refused and leaves MapAF off.
            Assert.Throws<InvalidOperationException>(() => _acs.Get<IMapAutoFocus>().EnableMapAF(true));
            Assert.False(_acs.Get<IMapAutoFocus>().MapAF);
        }
    }
}
