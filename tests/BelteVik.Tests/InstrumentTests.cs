/*
 * Checks OmicsMgr and one OmicsDevice against the unit that Instrument.Unit brings up. The tests
 * cover connecting, reconnecting and homing, readouts after DisConnectAll and ConnectAll, and pins
 * set and read through DIOMgr and the LTSMC card. They also cover stage moves, halts, both
 * autofocus modes, a unit that cannot connect, and a unit whose reset or poll fails. The static
 * constructor subscribes once to SystemNotifyMsg: it keeps each note's text in _notes and passes
 * it to _onNote, which lets a test act at a chosen point of a connect. Tests change card inputs,
 * pins, stage position and links, and put them back in finally, parking the stage at 0, 0, -3.4
 * for the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Instrument;
using Leadshine;
using Xunit;

namespace BelteVik.Tests
{
    [Collection("Instrument")]
    public class InstrumentTests
    {
        /// <summary>
        /// Locked on every access, because notes arrive on whichever thread raised them.
        /// </summary>
        private static readonly List<string> _notes = new List<string>();
        /// <summary>Runs on each note, on the thread that raised it.</summary>
        private static Action<string> _onNote;

        static InstrumentTests()
        {
            // The hook runs after the lock is released, so it can call into the unit without
            // holding _notes.
            EventAggregator.Instance.Subscribe<SystemNotifyMsg>(m => { lock (_notes) _notes.Add(m.Msg); _onNote?.Invoke(m.Msg); });
        }

        [Fact]
        public void UnitConnectsHomesAndReconnects()
        {
            OmicsDevice first = Instrument.Unit;
            Assert.True(OmicsMgr.Get.IsConnected(Instrument.UnitId));
            Assert.Same(first, OmicsMgr.Get.GetDevice(Instrument.UnitId));
            // Emptied so the checks below see only the notes raised by the reconnect.
            lock (_notes) _notes.Clear();

            // a second connect of the unit registers its pins again and homes again
            OmicsMgr.Get.ReConnect(Instrument.UnitId);
            OmicsDevice unit = OmicsMgr.Get.GetOmicsDevice(Instrument.UnitId);
            // ReConnect builds a new OmicsDevice instead of reusing the old one.
            Assert.NotSame(first, unit);
            Assert.True(unit.Connected);
            lock (_notes)
            {
                // The notes are matched by their exact text, so changing that wording elsewhere
                // breaks these checks.
                Assert.Contains("MC600连接成功", _notes);
                Assert.Contains("位移台复位完成", _notes);
                Assert.Contains("光路复位完成", _notes);
            }
            double[] xyz = unit.GetACSPositon();
            // GetACSPositon returns X, Y and Z, and Z rests at -3.4 after homing.
            Assert.Equal(-3.4, xyz[2], 3);
            // IsAxisHomed returns one flag per axis given, and index 1 is Y.
            Assert.True(unit.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.X, LogicAxis.Y })[1]);
            Assert.Equal(-5, Instrument.Mc600.Axes["X"].Position, 3);  // the light path's rest position
            // The out-parameter reading is polled too, until it settles within 1e-3 of -3.4.
            Assert.True(Setup.WaitFor(() => { unit.GetACSPosition(out _, out _, out double z); return Math.Abs(z + 3.4) < 1e-3; }));
        }

        [Fact]
        public void ReadoutsFollowStageAndInputsAfterDisConnectAllAndConnectAll()
        {
            OmicsDevice unit = Instrument.Unit;
            // The unit starts disconnected, so the test can check that ConnectAll brings the
            // readouts back.
            OmicsMgr.Get.DisConnectAll();
            // the devices Connect opened are closed, but for the lights
            Assert.DoesNotContain(new[] { unit.ACS, unit.SMC304, unit.SP, unit.MC600 }, p => p.Connected);
            OmicsMgr.Get.ConnectAll();
            Assert.Equal(DeviceStatusEnum.Normal, OmicsMgr.Get.DeviceStatus(Instrument.UnitId));
            try
            {
                unit.MoveTo(3.5, 7.25, -3.1);
                Assert.True(Setup.WaitFor(() =>
                {
                    unit.GetACSPosition(out double x, out double y, out double z);
                    // The sum of absolute errors must be below 1e-3, which keeps each axis within
                    // that.
                    return Math.Abs(x - 3.5) + Math.Abs(y - 7.25) + Math.Abs(z + 3.1) < 1e-3;
                }));
                // Card 0 input 0 at level 0 reads as true for the waste switch; the vacuum check
                // uses exact float equality, which holds because 2.5 converts exactly.
                LTSMC.SetInputLevel(0, 0, 0);  // WasteSwitch, active low
                LTSMC.SetAnalogInput(0, 1, 2.5);  // S13VacuumAnalogInput
                Assert.True(Setup.WaitFor(() => unit.WastgeSwitchState == true && unit.S13VacuumValue == 2.5f));
            }
            finally
            {
                // Inputs and stage are put back for the tests that follow.
                LTSMC.SetInputLevel(0, 0, 1);
                LTSMC.SetAnalogInput(0, 1, 0);
                unit.MoveTo(0, 0, -3.4);
            }
        }

        [Fact]
        public void LiquidPinsAreSetAndReadByNameAndReadoutsFollowThem()
        {
            OmicsDevice unit = Instrument.Unit;
            DigitalOutEventArgs outArgs = null;
            // Keeps the last event so its pin number and state can be checked after the set.
            DigitalOutEventHandle onOut = a => outArgs = a;
            DIOMgr.Get.DigitalOutChanged += onOut;
            try
            {
                // TrayDrainPump is pin 6 of the SMC card; Connect leaves it on
                Assert.Equal(1, LTSMC.OutputLevel(0, 6));
                // Setting by name drives card 0 output 6 to 0 and raises DigitalOutChanged.
                DIOMgr.Get.SetPinOutput("TrayDrainPump", false);
                Assert.Equal(0, LTSMC.OutputLevel(0, 6));
                Assert.Equal((6, false), (outArgs.PinNumber, outArgs.PinStatus));
                Assert.Throws<Exception>(() => DIOMgr.Get.GetPinInput("TrayDrainPump"));  // an output, not an input

                LTSMC.SetInputLevel(0, 0, 0);  // WasteSwitch, active low
                LTSMC.SetAnalogInput(0, 1, 2.5);  // S13VacuumAnalogInput
                Assert.True(Setup.WaitFor(() => unit.WastgeSwitchState == true && unit.S13VacuumValue == 2.5f));
                // The reagent switch does not follow input 0.
                Assert.False(unit.ReagentSwitchState);
                LTSMC.SetInputLevel(0, 0, 1);
                // Setting the input back to 1 clears the waste switch, so the readout follows the
                // input in both directions.
                Assert.True(Setup.WaitFor(() => unit.WastgeSwitchState == false));
            }
            finally
            {
                DIOMgr.Get.DigitalOutChanged -= onOut;
                // Turned back on, as Connect leaves it.
                DIOMgr.Get.SetPinOutput("TrayDrainPump", true);
                LTSMC.SetInputLevel(0, 0, 1);
                LTSMC.SetAnalogInput(0, 1, 0);
            }
        }

        [Fact]
        public void UnitMovesHaltsAndFocusesItsStage()
        {
            OmicsDevice unit = Instrument.Unit;
            try
            {
                unit.MoveTo(1, 2);
                // Positions are rounded to 3 decimals before comparing.
                Assert.Equal(new[] { 1.0, 2.0, -3.4 }, unit.GetACSPositon().Select(p => Math.Round(p, 3)));

                // a halt stops the axis short of where it was sent
                unit.MoveXTo(30);
                // X starts at 1 and is halted 100 ms after being sent to 30; two readings taken
                // 200 ms apart must agree within 1e-6 (stopped) and lie between 1.01 and 29.99
                // (moved but never arrived).
                Thread.Sleep(100);
                unit.Halt(LogicAxis.X);
                Thread.Sleep(500);
                double x = unit.GetACSPositon()[0];
                Thread.Sleep(200);
                Assert.InRange(unit.GetACSPositon()[0], x - 1e-6, x + 1e-6);
                Assert.InRange(x, 1.01, 29.99);

                // reflection autofocus holds Z on the slide, and the poll thread reports its signals
                unit.EnableAF(true);
                // The reflection signal sum turns positive once autofocus runs and the poll thread
                // reads it.
                Assert.True(Setup.WaitFor(() => { unit.GetAFPara(out _, out double sum, out _); return sum > 0; }));
                unit.EnableAF(false);

                // map autofocus: Z follows the map loaded for a Y sweep
                unit.SetMap(2f, 4f, -3.3f, -3.1f, new[] { -3.3f, -3.2f, -3.1f }, 3);
                // Y is still 2 from MoveTo(1, 2), so the target is the map's first value, -3.3;
                // after Y moves to 4 it becomes the last value, -3.1.
                unit.EnableMapAF();
                Assert.True(unit.MapAF);
                Assert.True(Setup.WaitFor(() => Math.Abs(unit.GetTargetPos() + 3.3) < 1e-3));
                unit.MoveTo(y: 4);
                Assert.True(Setup.WaitFor(() => Math.Abs(unit.GetTargetPos() + 3.1) < 1e-3));
            }
            finally
            {
                unit.EnableAF(false);
                unit.EnableMapAF(false);
                unit.MoveTo(0, 0, -3.4);
            }
        }

        [Fact]
        public void UnitThatCannotConnectIsDroppedWithTheCodesError()
        {
            OmicsDevice unit = Instrument.Unit;
            // Link is a file path, so moving the file makes the port vanish for the next connect.
            string port = Instrument.Led.Link;
            // ResetAll replaces the unit, so the fresh object is the one whose status is checked.
            OmicsMgr.Get.ResetAll();
            OmicsDevice fresh = OmicsMgr.Get.GetOmicsDevice(Instrument.UnitId);
            File.Move(port, port + ".unplugged");  // the LED's port is gone
            try
            {
                // ConnectAll throws with the code's own message and drops the unit: GetDevice then
                // gives null and DeviceStatus throws.
                var ex = Assert.Throws<Exception>(() => OmicsMgr.Get.ConnectAll());
                Assert.Equal("连接出错", ex.Message);
                Assert.Equal(DeviceStatusEnum.Failed, fresh.DeviceStatus);
                Assert.Null(OmicsMgr.Get.GetDevice(Instrument.UnitId));
                Assert.False(OmicsMgr.Get.IsConnected(Instrument.UnitId));
                Assert.Throws<Exception>(() => OmicsMgr.Get.DeviceStatus(Instrument.UnitId));
            }
            finally
            {
                // The port is moved back before anything else, so ReConnect and later tests can
                // open it.
                File.Move(port + ".unplugged", port);
            }
            // with the port back, ReConnect brings the unit back from the config and it connects
            OmicsMgr.Get.ReConnect(Instrument.UnitId);
            Assert.True(OmicsMgr.Get.IsConnected(Instrument.UnitId));
        }

        [Fact]
        public void UnitStaysUsableWhenItsResetOrItsPollFails()
        {
            OmicsDevice unit = Instrument.Unit;
            OmicsMgr.Get.DisConnectAll();
            // the stage is still homing Z when the reset homes it: Connect returns, connected
            _onNote = m => { if (m == "位移台连接成功") unit.HomeZ(); };
            try
            {
                // The hook starts HomeZ on the notifying thread when the stage reports its
                // connect, so Z is already homing when the reset homes it; Connect must still
                // return with the unit connected.
                OmicsMgr.Get.ConnectAll();
            }
            finally
            {
                // Cleared so later connects do not home Z.
                _onNote = null;
            }
            Assert.True(unit.Connected);
            // Waits for that homing to end before parking the stage.
            unit.WaitXYZDone();
            unit.MoveTo(0, 0, -3.4);

            // polls that fail (the stage's link closed under the unit) are spaced as good ones: the
            // poll thread's CPU time, in 1/100 s
            Func<long> pollTicks = () => Directory.GetDirectories("/proc/self/task")
                .Where(t => File.ReadAllText(t + "/comm").Trim() == "taskthread")
                .Sum(t => File.ReadAllText(t + "/stat").Split(')')[1].Split(' ').Skip(12).Take(2).Sum(long.Parse));
            // Closing the stage link under the unit makes every poll fail.
            unit.ACS.DisConnect();
            try
            {
                // pollTicks adds user and system CPU time for every thread named taskthread: after
                // the ')' that closes the name, Split(' ') yields an empty string and then field
                // 3, so Skip(12).Take(2) lands on fields 14 and 15.
                long ticks = pollTicks();
                Thread.Sleep(1000);
                // Over one second the poll threads may use at most 10 ticks, so failing polls are
                // not retried in a tight loop.
                Assert.InRange(pollTicks() - ticks, 0, 10);
            }
            finally
            {
                // Reconnected in finally so the unit stays usable for later tests.
                unit.ACS.Connect();
            }
        }
    }
}
