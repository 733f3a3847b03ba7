/*
 * Tests priming on the shared unit through PrimeMgr.Get. Each job (Start, Wash, PreInj, Waste)
 * runs in the background and moves the stage and the syringe pump, while GetPrimeStatus goes from
 * Stop to Running and back. A Trace thread samples stage position, plunger, valve, pump busy flag
 * and status. The tests then search those samples for the order of events: aspirate through valve
 * 'i', visit points, dispense through 'o', and draw 50 ul back. Jobs report failures by posting
 * them to the caller's SynchronizationContext, so Reported installs a CallerContext, runs the job,
 * and returns what the posted work throws. The constructor and Dispose wait for the manager to
 * stop and the pump to go idle, so no test overlaps a running job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;
using BelteVik.Imager;
using BelteVik.Instrument;
using BelteVik.Instrument.Helper;
using Leadshine;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// Priming on the connected unit: PrimeMgr as Connect initialises it, driving the Cavro pump
    /// stand-in, the ACS stage stand-in and the [LIQUID] pins of the IO card stand-in.
    /// </summary>
    [Collection("Instrument")]
    public class PrimeTests : IDisposable
    {
        /// <summary>
        /// A sample counts as being at a point when every axis is within 0.1 of it.
        /// </summary>
        private const double Tolerance_mm = 0.1;
        /// <summary>
        /// Expected plunger counts are microlitres times 6, so the 50 ul draw-back is 300 steps.
        /// </summary>
        private const int StepsPerUl = 6;  // [SP] MaxStep 6000 over PumpVolume 1000
        private readonly OmicsDevice _unit;
        private readonly PrimeMgr _prime;

        public PrimeTests()
        {
            _unit = Instrument.Unit;
            _prime = PrimeMgr.Get;
            // Waits for any job from an earlier test to end before this one starts.
            WaitIdle();
        }

        public void Dispose()
        {
            WaitIdle();
            _prime.SwitchPrimeTemplate("S6");  // the default template
            // the jobs set their own XY speeds; give the stage back its configured ones
            _unit.ACS.Get<IAxisMotionProfile>().SetVelocity(new[] { LogicAxis.X, LogicAxis.Y }, new[] { AcsVel("X"), AcsVel("Y") });
        }

        private static double AcsVel(string axis)
        {
            // The lookup's return value is ignored here, unlike in Liquid, which fails the test
            // when a key is missing.
            IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "ACS", "Vel_" + axis, out double vel);
            return vel;
        }

        private static double Liquid(string key)
        {
            Assert.True(IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "LIQUID", key, out double value));
            return value;
        }

        private void WaitIdle()
        {
            // Idle means status Stop and a pump that is not busy. Both are needed because a
            // dispense can still run after Stop, as StopEndsARunningPrimeBeforeItsNextPoint shows.
            Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Stop && !Instrument.Pump.Busy, 15000));
        }

        private struct Sample
        {
            public double X, Y, Z;
            public int Plunger;
            public char Valve;
            public bool PumpBusy;
            public PrimeStatus Status;

            /// <summary>
            /// Z counts too, so a sample with the right XY at the wrong height does not match.
            /// </summary>
            public bool At(double x, double y, double z) =>
                Math.Abs(X - x) < Tolerance_mm && Math.Abs(Y - y) < Tolerance_mm && Math.Abs(Z - z) < Tolerance_mm;
        }

        /// <summary>Samples the stage, the pump and the prime status about every millisecond.</summary>
        private sealed class Trace : IDisposable
        {
            private readonly List<Sample> _samples = new List<Sample>();
            private readonly Thread _thread;
            private volatile bool _stop;

            public Trace(OmicsDevice unit, PrimeMgr prime)
            {
                // Each Sample collects one pass of separate reads. They are close together but not
                // taken atomically.
                _thread = new Thread(() =>
                {
                    while (!_stop)
                    {
                        double[] p = unit.GetACSPositon();
                        var s = new Sample { X = p[0], Y = p[1], Z = p[2], Plunger = Instrument.Pump.Plunger, Valve = Instrument.Pump.Valve, PumpBusy = Instrument.Pump.Busy, Status = prime.GetPrimeStatus };
                        // Adding happens under the lock because the Samples getter copies the list
                        // from the test thread.
                        lock (_samples)
                            _samples.Add(s);
                        Thread.Sleep(1);
                    }
                }) { IsBackground = true };
                // The thread is a background thread, so it cannot keep the process alive if
                // Dispose is skipped.
                _thread.Start();
            }

            public List<Sample> Samples
            {
                // Returns a copy, so the test can search it while sampling continues.
                get { lock (_samples) return new List<Sample>(_samples); }
            }

            public void Dispose()
            {
                // _stop is volatile so the loop sees the change. Join waits for the last sample
                // before the caller reads Samples.
                _stop = true;
                _thread.Join();
            }
        }

        /// <summary>
        /// The caller's message loop: an async void job posts what it throws to the caller's
        /// context; Run runs what was posted.
        /// </summary>
        private sealed class CallerContext : SynchronizationContext
        {
            private readonly List<Action> _posted = new List<Action>();

            /// <summary>
            /// Posts are queued, not run, so an exception a job posts is held until Run executes it
            /// on the test thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (_posted)
                    _posted.Add(() => d(state));
            }

            /// <summary>
            /// Returning this instance means a copy of the context still queues into the same list.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;

            public bool Any
            {
                get { lock (_posted) return _posted.Count > 0; }
            }

            /// <summary>Runs what was posted, and what that posts, until nothing is left.</summary>
            public void Run()
            {
                while (true)
                {
                    Action a;
                    lock (_posted)
                    {
                        if (_posted.Count == 0)
                            return;
                        // Taking the first item each time keeps posts in order. The action runs
                        // after the lock is released, and an exception from it ends Run.
                        a = _posted[0];
                        _posted.RemoveAt(0);
                    }
                    a();
                }
            }
        }

        /// <summary>
        /// Calls an async void job from a caller with a message loop; returns what the loop got
        /// thrown, once the job posted its refusal or the end of its worker.
        /// </summary>
        private static Exception Reported(Action job)
        {
            var ctx = new CallerContext();
            SynchronizationContext old = SynchronizationContext.Current;
            // An async void method captures the current context when it is called, so the context
            // is installed only around the call. The old context is restored even if the job
            // throws synchronously.
            SynchronizationContext.SetSynchronizationContext(ctx);
            try
            {
                job();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(old);
            }
            // Waits up to 20 s for anything to be posted. Record.Exception returns null if the
            // posted work runs without throwing.
            Assert.True(Setup.WaitFor(() => ctx.Any, 20000));
            return Record.Exception(() => ctx.Run());
        }

        /// <summary>A PrimeMgr as the program creates it at start (it reads the template file).</summary>
        private static PrimeMgr NewPrimeMgr() => (PrimeMgr)Activator.CreateInstance(typeof(PrimeMgr), true);

        private void RunToEnd(Action job)
        {
            // The status must reach Running within 3 s and Stop within 20 s. Waiting for Running
            // first avoids taking the Stop from before the job began as its end.
            job();
            Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Running, 3000));
            Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Stop, 20000));
        }

        [Fact]
        public void StartAspiratesAtTheFirstPointThenDispensesWhileTheStageVisitsEachPoint()
        {
            // S13 is selected so the template's points and ready block are known before the run.
            Assert.True(_prime.SwitchPrimeTemplate("S13"));
            List<LiquidPos> points = _prime._CurPrimePos.ToList();
            LiquidReadyBlock block = _prime.PrimeReadyBlock;
            double approachZ = Liquid("DEFAULTPRIMEZPOS");
            int before = Instrument.Pump.Plunger;
            List<Sample> s;
            using (var trace = new Trace(_unit, _prime))
            {
                RunToEnd(_prime.Start);
                s = trace.Samples;
            }

            // aspirates through the input at the first point's XY, at the priming height
            int asp = s.FindIndex(x => x.Valve == 'i' && x.Plunger > before);
            Assert.True(asp >= 0, "no aspirate");
            Assert.True(s[asp].At(points[0].x, points[0].y, approachZ));
            // The peak plunger is the start plus volume times StepsPerUl. For example, a 100 ul
            // block starting from 0 peaks at 600.
            Assert.Equal(before + (int)(block.Volume * StepsPerUl), s.Max(x => x.Plunger));
            // then each point in turn while the pump empties through the output
            int empty = s.FindIndex(asp, x => x.Plunger == 0);
            Assert.True(empty > asp, "no dispense");
            int k = asp;
            foreach (LiquidPos p in points)
            {
                // Each search starts at the previous match, so the points must be visited in
                // template order.
                k = s.FindIndex(k, x => x.At(p.x, p.y, p.z) && x.Valve == 'o' && x.PumpBusy);
                Assert.True(k >= 0 && k < empty, $"point {p.No} not visited while dispensing");
            }
            // and draws 50 ul back
            Assert.Equal(50 * StepsPerUl, Instrument.Pump.Plunger);
        }

        [Fact]
        public void PauseHoldsARunningPrimeAtItsNextPointAndContinueFinishesIt()
        {
            Assert.True(_prime.SwitchPrimeTemplate("S13"));
            LiquidPos first = _prime._CurPrimePos.First(), last = _prime._CurPrimePos.Last();
            double approachZ = Liquid("DEFAULTPRIMEZPOS");
            _prime.Start();
            Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Running, 3000));
            // Pause sets the status as soon as the call returns.
            _prime.Pause();
            Assert.Equal(PrimeStatus.PrimeStatus_Pause, _prime.GetPrimeStatus);
            // A Start while paused is refused with the same message as during a run.
            Assert.Equal("PrimeStatus Error!", Reported(_prime.Start)?.Message);  // no second run

            // the sweep holds before its first point while the dispense already runs
            Assert.True(Setup.WaitFor(() => Instrument.Pump.Valve == 'o' && Instrument.Pump.Busy, 10000));
            // The stage is given 300 ms to settle before the held position is read, and positions
            // are rounded to 3 decimals before comparing.
            Thread.Sleep(300);
            double[] held = _unit.GetACSPositon();
            Assert.Equal(new[] { first.x, first.y, approachZ }, held.Select(v => Math.Round(v, 3)));
            Assert.Equal(PrimeStatus.PrimeStatus_Pause, _prime.GetPrimeStatus);

            _prime.Continue();
            // Continue sets Running at once. The run then ends at the template's last point, with
            // the draw-back.
            Assert.Equal(PrimeStatus.PrimeStatus_Running, _prime.GetPrimeStatus);
            Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Stop, 20000));
            double[] end = _unit.GetACSPositon();
            Assert.Equal(new[] { last.x, last.y, last.z }, end.Select(v => Math.Round(v, 3)));
            Assert.Equal(50 * StepsPerUl, Instrument.Pump.Plunger);
        }

        [Fact]
        public void StopEndsARunningPrimeBeforeItsNextPoint()
        {
            Assert.True(_prime.SwitchPrimeTemplate("S13"));
            LiquidPos first = _prime._CurPrimePos.First();
            double approachZ = Liquid("DEFAULTPRIMEZPOS");
            using (var trace = new Trace(_unit, _prime))
            {
                _prime.Start();
                Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Running, 3000));
                // Stop sets the status at once. The test then waits for the started dispense to
                // finish at plunger 0 and watches for 700 ms more.
                _prime.Stop();
                Assert.Equal(PrimeStatus.PrimeStatus_Stop, _prime.GetPrimeStatus);

                // the dispense already started runs out; the sweep and the draw-back do not come
                Assert.True(Setup.WaitFor(() => Instrument.Pump.Valve == 'o' && Instrument.Pump.Plunger == 0 && !Instrument.Pump.Busy, 10000));
                Thread.Sleep(700);
                List<Sample> s = trace.Samples;
                int dispensing = s.FindIndex(x => x.Valve == 'o' && x.PumpBusy);
                Assert.True(dispensing >= 0);
                // From the first dispensing sample on, the stage stays at the first point at
                // priming height, so no template point is visited after Stop.
                Assert.All(s.Skip(dispensing), x => Assert.True(x.At(first.x, first.y, approachZ)));
                // The plunger stays at 0 because the draw-back does not run after Stop.
                Assert.Equal(0, Instrument.Pump.Plunger);
            }
        }

        /// <summary>Wash and PreInj: move to their position, aspirate, dispense all, draw 50 ul back.</summary>
        private void CheckMoveAndPump(Action job, LiquidPos pos, LiquidReadyBlock block)
        {
            // These are the same checks as for Start, except that the aspirate and the last sample
            // must be at the job's own position, including its Z.
            int before = Instrument.Pump.Plunger;
            List<Sample> s;
            using (var trace = new Trace(_unit, _prime))
            {
                RunToEnd(job);
                s = trace.Samples;
            }
            int asp = s.FindIndex(x => x.Valve == 'i' && x.Plunger > before);
            Assert.True(asp >= 0, "no aspirate");
            Assert.True(s[asp].At(pos.x, pos.y, pos.z));
            Assert.Equal(before + (int)(block.Volume * StepsPerUl), s.Max(x => x.Plunger));
            // A dispense is valve 'o' with the plunger at 0, found after the aspirate.
            Assert.True(s.FindIndex(asp, x => x.Valve == 'o' && x.Plunger == 0) > asp, "no dispense");
            Assert.Equal(50 * StepsPerUl, Instrument.Pump.Plunger);
            Assert.True(s.Last().At(pos.x, pos.y, pos.z));
        }

        [Fact]
        public void WashMovesToTheWashPositionAndPumpsWithTheSourceValveOpen()
        {
            // The source valve starts closed, so the level 1 afterwards shows that Wash opened it.
            DIOMgr.Get.SetPinOutput("SyringSourceValve", false);
            try
            {
                CheckMoveAndPump(_prime.Wash, _prime.WashLiquidPos, _prime.WashReadyBlock);
                Assert.Equal(1, LTSMC.OutputLevel(0, 4));  // SyringSourceValve
            }
            finally
            {
                DIOMgr.Get.SetPinOutput("SyringSourceValve", false);
            }
        }

        [Fact]
        public void PreInjMovesToItsPositionAndPumpsWithTheSourceValveClosed()
        {
            // The valve starts open here, so the level 0 afterwards shows that PreInj closed it.
            DIOMgr.Get.SetPinOutput("SyringSourceValve", true);
            try
            {
                CheckMoveAndPump(_prime.PreInj, _prime.PreInjLiquidPos, _prime.PreInjReadyBlock);
                Assert.Equal(0, LTSMC.OutputLevel(0, 4));
            }
            finally
            {
                DIOMgr.Get.SetPinOutput("SyringSourceValve", false);
            }
        }

        [Fact]
        public void WasteRunsTheTrayDrainPumpFiveSecondsAndOtherJobsWaitForIt()
        {
            // The level is saved so finally can restore it, with 1 mapped back to true.
            ushort level = LTSMC.OutputLevel(0, 6);  // TrayDrainPump
            DIOMgr.Get.SetPinOutput("TrayDrainPump", false);
            try
            {
                double[] at = _unit.GetACSPositon();
                var sw = Stopwatch.StartNew();
                _prime.Waste();
                Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Running, 3000));
                // The drain pump pin must go high within 1 s of Running.
                Assert.True(Setup.WaitFor(() => LTSMC.OutputLevel(0, 6) == 1, 1000));

                // a job started while another runs is refused, to the caller
                Exception refused = Reported(_prime.Wash);
                // Wash returns normally. Its refusal comes back only through the caller's context.
                Assert.Equal("PrimeStatus Error!", refused?.Message);

                Assert.True(Setup.WaitFor(() => _prime.GetPrimeStatus == PrimeStatus.PrimeStatus_Stop, 8000));
                // Five seconds of pumping, with a window of 4.9 to 7 s that allows for start-up
                // and polling delays.
                Assert.InRange(sw.ElapsedMilliseconds, 4900, 7000);
                Assert.Equal(0, LTSMC.OutputLevel(0, 6));
                // Waste does not move the stage, so the position arrays must match exactly.
                Assert.Equal(at, _unit.GetACSPositon());  // the stage stays
            }
            finally
            {
                DIOMgr.Get.SetPinOutput("TrayDrainPump", level == 1);
            }
        }

        [Fact]
        public void AdsorptionNeedsTheChipsVacuumSensorsAtTheirThresholds()
        {
            try
            {
                // S13 chip: both sensors (thresholds 2 and 2 in [LIQUID]); the sign does not matter
                LTSMC.SetAnalogInput(0, 0, 2.5);   // S6VacuumAnalogInput
                // The S13 sensor at 1.5 is below its threshold of 2, so adsorption fails even
                // though the S6 sensor reads 2.5.
                LTSMC.SetAnalogInput(0, 1, 1.5);   // S13VacuumAnalogInput
                Assert.False(_prime.IsAdsorption());
                LTSMC.SetAnalogInput(0, 1, -2.5);
                Assert.True(_prime.IsAdsorption());

                // S6 chip: the S6 sensor alone
                GlobalStatusMgr.Get.GlobalChipSizeType = ChipSizeType.ChipSizeType_S6;
                // With an S6 chip the S13 sensor may read 0 and adsorption still holds. Dropping
                // the S6 sensor to 1.5 makes it fail.
                LTSMC.SetAnalogInput(0, 1, 0);
                Assert.True(_prime.IsAdsorption());
                LTSMC.SetAnalogInput(0, 0, 1.5);
                Assert.False(_prime.IsAdsorption());
            }
            finally
            {
                // The chip type and both inputs are restored so later tests see S13 and no vacuum.
                GlobalStatusMgr.Get.GlobalChipSizeType = ChipSizeType.ChipSizeType_S13;
                LTSMC.SetAnalogInput(0, 0, 0);
                LTSMC.SetAnalogInput(0, 1, 0);
            }
        }

        [Fact]
        public void BlockageCheckOpensBothVacuumValvesAndFindsABlockageWhenEitherSensorStaysLow()
        {
            try
            {
                LTSMC.SetAnalogInput(0, 0, 0.5);
                LTSMC.SetAnalogInput(0, 1, 0.5);
                // The check runs on another task so the valve outputs can be watched while it is
                // in progress.
                Task<bool> check = Task.Run(() => _prime.IsBlockageDetection());
                // S13VacummValve (1) and S6VacummValve (3) open for the reading
                Assert.True(Setup.WaitFor(() => LTSMC.OutputLevel(0, 1) == 1 && LTSMC.OutputLevel(0, 3) == 1, 1000));
                // Result blocks until the check ends. It returns false, meaning blocked, with both
                // sensors at 0.5, and both valves are closed again afterwards.
                Assert.False(check.Result);  // blocked
                Assert.Equal(0, LTSMC.OutputLevel(0, 1));
                Assert.Equal(0, LTSMC.OutputLevel(0, 3));

                LTSMC.SetAnalogInput(0, 1, 1.5);  // threshold 1
                Assert.False(_prime.IsBlockageDetection());  // the S6 needle is still blocked
                LTSMC.SetAnalogInput(0, 0, -1.5);
                // -1.5 counts as 1.5 against the threshold of 1, so with both sensors above it no
                // blockage is found.
                Assert.True(_prime.IsBlockageDetection());
            }
            finally
            {
                LTSMC.SetAnalogInput(0, 0, 0);
                LTSMC.SetAnalogInput(0, 1, 0);
            }
        }

        [Fact]
        public void AJobWhoseSyringeMoveFailsStopsAndReportsItToTheCaller()
        {
            // The three blocks are saved for finally, and S6 is selected as the template Start
            // uses.
            LiquidReadyBlock wash = _prime.WashReadyBlock, preInj = _prime.PreInjReadyBlock, prime = _prime.PrimeReadyBlock;
            Assert.True(_prime.SwitchPrimeTemplate("S6"));
            try
            {
                // 2000 ul is more than the 1000 ul syringe takes
                _prime.WashReadyBlock = new LiquidReadyBlock { Volume = 2000, AspRate = 200, DispenseRate = 200 };
                _prime.PreInjReadyBlock = _prime.WashReadyBlock;
                _prime.PrimeReadyBlock = _prime.WashReadyBlock;
                // Every job must post the pump's invalid-volume error to the caller and leave the
                // status at Stop.
                foreach (Action job in new Action[] { _prime.Wash, _prime.PreInj, _prime.Start })
                {
                    Assert.Contains("Invalid volume 2000 greater than 1000", Reported(job)?.Message);
                    Assert.Equal(PrimeStatus.PrimeStatus_Stop, _prime.GetPrimeStatus);
                }
            }
            finally
            {
                _prime.WashReadyBlock = wash;
                _prime.PreInjReadyBlock = preInj;
                _prime.PrimeReadyBlock = prime;
            }
        }

        [Fact]
        public void PositionsAndVolumesKeepTheirFractionsUnderACommaDecimalCulture()
        {
            LiquidPos pos = _prime.WashLiquidPos;
            LiquidReadyBlock block = _prime.WashReadyBlock;
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 20.5 as 20,5. The read-backs check that values round-trip with their
            // fractions under that culture.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                _prime.WashLiquidPos = new LiquidPos { x = 20.5, y = 2.25, z = -1.5 };
                _prime.WashReadyBlock = new LiquidReadyBlock { Volume = 100.5, AspRate = 200, DispenseRate = 150.5 };
                // No stays 0 because the position was set without a number.
                Assert.Equal(new[] { 0, 20.5, 2.25, -1.5 }, Pos(_prime.WashLiquidPos));
                LiquidReadyBlock read = _prime.WashReadyBlock;
                Assert.Equal(new[] { 100.5, 200, 150.5 }, new[] { read.Volume, read.AspRate, read.DispenseRate });
            }
            finally
            {
                // The culture is restored before the original values are written back.
                Thread.CurrentThread.CurrentCulture = culture;
                _prime.WashLiquidPos = pos;
                _prime.WashReadyBlock = block;
            }
        }

        [Fact]
        public void TemplateEditsAreSavedToTheFileAndReadBackAtStart()
        {
            // The template file's text is saved so finally can write it back unchanged.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrimeTempalte", "PrimeTemplate.json");
            string shipped = File.ReadAllText(file);
            Assert.True(_prime.SwitchPrimeTemplate("S13"));
            // Each point is copied into a new LiquidPos, so later edits to the template leave the
            // saved values alone.
            List<LiquidPos> kept = _prime.CurPrimePos.Select(p => new LiquidPos { No = p.No, x = p.x, y = p.y, z = p.z }).ToList();
            int n = kept.Count;
            try
            {
                // There is no S9 template, so the switch fails and S13 stays current for the edits
                // below.
                Assert.False(_prime.SwitchPrimeTemplate("S9"));
                _prime.AddPrimePos(new LiquidPos { x = 14, y = 1, z = -2 });
                // The added point gets No n + 1 even though it was given none.
                Assert.Equal(n + 1, _prime.CurPrimePos[n].No);  // numbered in list order
                _prime.SavePrimeTemplate();
                // A new PrimeMgr reads the file again, so what it sees is what was saved.
                PrimeMgr read = NewPrimeMgr();
                Assert.True(read.SwitchPrimeTemplate("S13"));
                Assert.Equal(new[] { n + 1, 14, 1, -2.0 }, Pos(read.CurPrimePos[n]));
                Assert.Equal(kept.Select(Pos), read.CurPrimePos.Take(n).Select(Pos));

                // an update is saved at once
                _prime.UdpatePrimePos(n, new LiquidPos { No = n + 1, x = 15, y = 2, z = -2.5 });
                read = NewPrimeMgr();
                read.SwitchPrimeTemplate("S13");
                Assert.Equal(new[] { n + 1, 15, 2, -2.5 }, Pos(read.CurPrimePos[n]));

                // so is a deletion, renumbering the rest
                _prime.DelPrimePos(0);
                read = NewPrimeMgr();
                read.SwitchPrimeTemplate("S13");
                Assert.Equal(Enumerable.Range(1, n).Select(i => (double)i), read.CurPrimePos.Select(p => p.No));
                Assert.Equal(new[] { kept[1].x, kept[1].y }, new[] { read.CurPrimePos[0].x, read.CurPrimePos[0].y });
                Assert.Equal(15, read.CurPrimePos[n - 1].x);
                // the other template is kept as it was
                read.SwitchPrimeTemplate("S6");
                // _PrimePoss holds each template by name. S6 as read from the file must equal S6
                // in memory.
                Assert.Equal(_prime._PrimePoss["S6"].Select(Pos), read.CurPrimePos.Select(Pos));
            }
            finally
            {
                // S13 is rebuilt point by point in memory, and then the file text is rewritten.
                _prime.SwitchPrimeTemplate("S13");
                _prime.ClearPrimePos();
                foreach (LiquidPos p in kept)
                    _prime.AddPrimePos(p);
                File.WriteAllText(file, shipped);
            }
        }

        /// <summary>
        /// Flattens a point into No, x, y, z so that points compare as arrays.
        /// </summary>
        private static double[] Pos(LiquidPos p) => new[] { p.No, p.x, p.y, p.z };

        [Fact]
        public void StartFailsToTheCallerUntilInitAndReadyThenPrimesAlongTheTemplateLoadedAtStart()
        {
            // A manager without Init posts "Prime not ready!" from Start and throws "not init"
            // from Ready.
            PrimeMgr fresh = NewPrimeMgr();
            Exception ex = Reported(fresh.Start);
            Assert.Equal("Prime not ready!", ex?.Message);
            Assert.Equal("not init", Assert.Throws<Exception>(() => fresh.Ready()).Message);

            // initialised as Connect does it but not yet ready
            fresh.Init(_unit.ACS.Get<IAxisMotion>(), _unit.ACS.Get<IAxisMotionProfile>(), _unit.SP.Get<ISyringePump>());
            // Init with the unit's axis, profile and pump interfaces is not enough. Start still
            // posts the same error and the status stays Stop.
            Assert.Equal("Prime not ready!", Reported(fresh.Start)?.Message);
            Assert.Equal(PrimeStatus.PrimeStatus_Stop, fresh.GetPrimeStatus);

            // ready, it primes along the default template as read from the file
            fresh.Ready();
            // This is the last S6 point, where the run must end.
            LiquidPos last = fresh._PrimePoss["S6"].Last();
            fresh.Start();
            Assert.True(Setup.WaitFor(() => fresh.GetPrimeStatus == PrimeStatus.PrimeStatus_Running, 3000));
            Assert.True(Setup.WaitFor(() => fresh.GetPrimeStatus == PrimeStatus.PrimeStatus_Stop, 20000));
            Assert.Equal(new[] { last.x, last.y, last.z }, _unit.GetACSPositon().Select(v => Math.Round(v, 3)));
            Assert.Equal(50 * StepsPerUl, Instrument.Pump.Plunger);
        }
    }
}
