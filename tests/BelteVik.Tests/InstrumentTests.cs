using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
        private static readonly List<string> _notes = new List<string>();

        static InstrumentTests()
        {
            EventAggregator.Instance.Subscribe<SystemNotifyMsg>(m => { lock (_notes) _notes.Add(m.Msg); });
        }

        private static bool WaitFor(Func<bool> condition, int ms = 3000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void UnitConnectsHomesAndReconnects()
        {
            OmicsDevice first = Instrument.Unit;
            Assert.True(OmicsMgr.Get.IsConnected(Instrument.UnitId));
            Assert.Same(first, OmicsMgr.Get.GetDevice(Instrument.UnitId));
            lock (_notes) _notes.Clear();

            // a second connect of the unit registers its pins again and homes again
            OmicsMgr.Get.ReConnect(Instrument.UnitId);
            OmicsDevice unit = OmicsMgr.Get.GetOmicsDevice(Instrument.UnitId);
            Assert.NotSame(first, unit);
            Assert.True(unit.Connected);
            lock (_notes)
            {
                Assert.Contains("MC600连接成功", _notes);
                Assert.Contains("位移台复位完成", _notes);
                Assert.Contains("光路复位完成", _notes);
            }
            double[] xyz = unit.GetACSPositon();
            Assert.Equal(-3.4, xyz[2], 3);
            Assert.True(unit.ACS.Get<IAxisMotion>().IsAxisHomed(new[] { LogicAxis.X, LogicAxis.Y })[1]);
            Assert.Equal(-5, Instrument.Mc600.Axes["X"].Position, 3);  // the light path's rest position
            Assert.True(WaitFor(() => { unit.GetACSPosition(out _, out _, out double z); return Math.Abs(z + 3.4) < 1e-3; }));
        }

        [Fact]
        public void LiquidPinsAreSetAndReadByNameAndReadoutsFollowThem()
        {
            OmicsDevice unit = Instrument.Unit;
            DigitalOutEventArgs outArgs = null;
            DigitalOutEventHandle onOut = a => outArgs = a;
            DIOMgr.Get.DigitalOutChanged += onOut;
            try
            {
                // TrayDrainPump is pin 6 of the SMC card; Connect leaves it on
                Assert.Equal(1, LTSMC.OutputLevel(0, 6));
                DIOMgr.Get.SetPinOutput("TrayDrainPump", false);
                Assert.Equal(0, LTSMC.OutputLevel(0, 6));
                Assert.Equal((6, false), (outArgs.PinNumber, outArgs.PinStatus));
                Assert.Throws<Exception>(() => DIOMgr.Get.GetPinInput("TrayDrainPump"));  // an output, not an input

                LTSMC.SetInputLevel(0, 0, 0);  // WasteSwitch, active low
                LTSMC.SetAnalogInput(0, 1, 2.5);  // S13VacuumAnalogInput
                Assert.True(WaitFor(() => unit.WastgeSwitchState == true && unit.S13VacuumValue == 2.5f));
                Assert.False(unit.ReagentSwitchState);
                LTSMC.SetInputLevel(0, 0, 1);
                Assert.True(WaitFor(() => unit.WastgeSwitchState == false));
            }
            finally
            {
                DIOMgr.Get.DigitalOutChanged -= onOut;
                DIOMgr.Get.SetPinOutput("TrayDrainPump", true);
                LTSMC.SetInputLevel(0, 0, 1);
                LTSMC.SetAnalogInput(0, 1, 0);
            }
        }

        [Fact]
        public void UnitThatCannotConnectIsDroppedWithTheCodesError()
        {
            OmicsDevice unit = Instrument.Unit;
            string port = Instrument.Led.Link;
            OmicsMgr.Get.ResetAll();
            File.Move(port, port + ".unplugged");  // the LED's port is gone
            try
            {
                var ex = Assert.Throws<Exception>(() => OmicsMgr.Get.ConnectAll());
                Assert.Equal("连接出错", ex.Message);
                Assert.Null(OmicsMgr.Get.GetDevice(Instrument.UnitId));
                Assert.False(OmicsMgr.Get.IsConnected(Instrument.UnitId));
                Assert.Throws<Exception>(() => OmicsMgr.Get.DeviceStatus(Instrument.UnitId));
            }
            finally
            {
                File.Move(port + ".unplugged", port);
            }
            // with the port back, Init brings the unit back from the config and it connects
            Assert.True(Instrument.Unit.Connected);
        }
    }
}
