/*
 * Exercises the IO device drivers end to end through DevProxy. Each test builds a proxy from a
 * configured device name and driver type and calls Init, then Connect. It reaches the driver
 * through Get<T>, either as an interface or as the concrete type, and calls DisConnect in a
 * finally block. Pin configuration and event handlers are attached between Init and Connect.
 * Levels are checked from both sides: they are driven through the driver and read on the card or
 * module, and they are set there and read back through IDIO, IAIO or ISBC.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;
using BelteVik.Instrument.Helper;
using Brainboxes.IO;
using Leadshine;
using WELDEZO.Control.Device.Physical;
using Xunit;

namespace BelteVik.Tests
{
    public class IoBoardTests
    {
        public IoBoardTests()
        {
            // xUnit builds a new instance for each test, so the configuration is loaded before
            // every one of them.
            Setup.Configs();
        }

        // the terminals of the SUSI board stand-in
        [DllImport("Susi4")] private static extern void SusiStubSetInput(uint pin, uint level);
        /// <summary>
        /// These two calls go into the native Susi4 library. One sets an input pin's level and the
        /// other sets a board item's value from the test side. SusiStubSetValue returns a status,
        /// which the test expects to be 0.
        /// </summary>
        [DllImport("Susi4")] private static extern uint SusiStubSetValue(uint id, uint value);

        [Fact]
        public void Smc304PinsAndAnalogInputsThroughTheConfiguredAddress()
        {
            // The device name and the driver type select what the proxy wraps. Init must come
            // before Connect, and Get<T> hands out the driver as the requested type.
            var smc = new DevProxy("SMC304", typeof(VLTSMC));
            smc.Init();
            Assert.True(smc.Connect());
            try
            {
                var dio = smc.Get<IDIO>();
                dio.SetPinOutput(3, true);
                // LTSMC.OutputLevel reads output 3 of card 0 directly, so this checks the level
                // that reached the card, not the driver's own view of it.
                Assert.Equal(1, LTSMC.OutputLevel(0, 3));
                dio.SetPinOutput(3, false);
                Assert.Equal(0, LTSMC.OutputLevel(0, 3));

                // inputs are active low on the card
                LTSMC.SetInputLevel(0, 9, 0);
                // Card level 0 on input 9 reads as true through IDIO and level 1 reads as false,
                // so GetPinInput reports the inverse of the card level.
                Assert.True(dio.GetPinInput(9));
                LTSMC.SetInputLevel(0, 9, 1);
                Assert.False(dio.GetPinInput(9));

                // The card takes a double and IAIO returns a float. The value 3.25 is exact in
                // both, so an exact comparison holds.
                LTSMC.SetAnalogInput(0, 2, 3.25);
                Assert.Equal(3.25f, smc.Get<IAIO>().GetAnaPinInput(2));
            }
            finally
            {
                // DisConnect is in finally, so a failed assertion still releases the device for
                // the next test.
                smc.DisConnect();
            }
        }

        [Fact]
        public void GpioPinsAndInputEventsOfTheSusiBoard()
        {
            var gpio = new DevProxy("GPIO", typeof(VAdvantechSUSI4));
            gpio.Init();
            var board = gpio.Get<VAdvantechSUSI4>();
            // Pins are configured on the concrete driver before Connect: pin 6 as an output with
            // SafeState true, and pin 2 as an input.
            board.ConfigureDOPin(new DIODevPin { Pin = 6, SafeState = true });
            board.ConfigureDIPin(new DIODevPin { Pin = 2 });
            // Input 2 starts low, so the later change to 1 is a rising edge.
            SusiStubSetInput(2, 0);
            var rising = new ManualResetEventSlim();
            var forwarded = new ManualResetEventSlim();
            // One handler sits on the device and one on the shared DIOMgr.Get. This lets the test
            // tell apart the device raising the edge and the manager forwarding it under the name
            // the device was added with.
            DigitalIOEventHandle onPin = a => { if (a.PinNumber == 2 && a.PinChange == PinChangeEnum.RisingEdge) rising.Set(); };
            DigitalIOEventHandle onMgr = a => { if (a.DevName == "GPIO" && a.PinNumber == 2) forwarded.Set(); };
            var dio = gpio.Get<IDIO>();
            dio.DigitalIOChanged += onPin;
            DIOMgr.Get.AddDevice("GPIO", dio);
            DIOMgr.Get.DigitalIOChanged += onMgr;
            Assert.True(gpio.Connect());
            try
            {
                Assert.True(dio.GetPinInput(6)); // driven to its safe state
                dio.SetPinOutput(6, false);
                Assert.False(dio.GetPinInput(6));
                var pins = new DIOMgr();  // an inverted (commuted) pin is off at its high level
                pins.AddDevice("GPIO", dio);
                // The last argument marks Light as inverted. After SetAllOutputPinSafe, pin 6,
                // which was just set false, reads true again.
                pins.AddDevPin("GPIO", "Light", 6, true);
                pins.SetAllOutputPinSafe();
                Assert.True(dio.GetPinInput(6));
                Assert.Throws<Exception>(() => dio.SetPinOutput(3, true)); // pin 3 is an input

                SusiStubSetInput(2, 1);
                // Both waits are limited to 5 s, so a missing event fails the test instead of
                // hanging it.
                Assert.True(rising.Wait(5000));
                Assert.True(forwarded.Wait(5000));
                Assert.True(dio.GetPinInput(2));
            }
            finally
            {
                // The handlers are removed from the process-wide DIOMgr.Get so that later tests do
                // not fire this test's events.
                DIOMgr.Get.DigitalIOChanged -= onMgr;
                dio.DigitalIOChanged -= onPin;
                gpio.DisConnect();
            }
        }

        [Fact]
        public void SusiBoardValuesAreRead()
        {
            var gpio = new DevProxy("GPIO", typeof(VAdvantechSUSI4));
            gpio.Init();
            Assert.True(gpio.Connect());
            try
            {
                var sbc = gpio.Get<ISBC>();
                // The raw value written for the CPU temperature item comes back through
                // ISBC.GetBoardValue. The test checks its decoded reading rather than the raw
                // number.
                Assert.Equal(0u, SusiStubSetValue(VAdvantechSUSI4.SusiBoard.SUSI_ID_HWM_TEMP_CPU, 3031));
                uint raw = sbc.GetBoardValue(VAdvantechSUSI4.SusiBoard.SUSI_ID_HWM_TEMP_CPU);
                Assert.Equal(30.0, VAdvantechSUSI4.SusiDecodeCelcius(raw));
                // an item the board does not have reads 0
                Assert.Equal(0u, sbc.GetBoardValue(VAdvantechSUSI4.SusiBoard.SUSI_ID_HWM_FAN_CPU));
            }
            finally
            {
                gpio.DisConnect();
            }
        }

        [Fact]
        public void BrainboxesModulePinsOverLoopback()
        {
            // The using block keeps the module alive through the whole test, including DisConnect,
            // and disposes of it afterwards.
            using (var module = new SimulatedEDModule())
            {
                var bb = new DevProxy("BrainBoxes", typeof(VBrainBoxesIO));
                bb.Init();
                var dev = bb.Get<VBrainBoxesIO>();
                // Input 2 and analog channel 3 are configured before Connect. Channel 4 is left
                // unconfigured for the out-of-range check.
                dev.ConfigureDIPin(new DIODevicePin { Pin = 2 });
                dev.ConfigureAIPin(new AIODevicePin { Pin = 3, CfgCode = "09" }); // -5..5 V
                var rising = new ManualResetEventSlim();
                DigitalIOEventHandle onPin = a => { if (a.PinNumber == 2 && a.PinChange == PinChangeEnum.RisingEdge) rising.Set(); };
                dev.DigitalIOChanged += onPin;
                Assert.True(bb.Connect());
                try
                {
                    var dio = bb.Get<IDIO>();
                    var aio = bb.Get<IAIO>();
                    dio.SetPinOutput(10, true);
                    // module.GetLine reads the line the module holds, so this confirms the output
                    // command reached it.
                    Assert.True(module.GetLine(10));
                    dio.SetPinOutput(10, false);
                    Assert.False(module.GetLine(10));

                    module.SetLine(2, true);
                    module.SetAnalog(3, 1.25f);
                    module.SetAnalog(4, 12f); // beyond the -10..10 V of an unconfigured channel
                    // The edge event is awaited first. The analog value is then polled with
                    // Setup.WaitFor instead of being read once, so the test does not assume it is
                    // already updated when the event fires.
                    Assert.True(rising.Wait(5000));
                    Assert.True(dio.GetPinInput(2));
                    Assert.True(Setup.WaitFor(() => aio.GetAnaPinInput(3) == 1.25f));
                    // A 12 V reading on the unconfigured channel gives null instead of a number.
                    Assert.Null(aio.GetAnaPinInput(4));
                }
                finally
                {
                    dev.DigitalIOChanged -= onPin;
                    bb.DisConnect();
                }
            }
        }

        [Fact]
        public void BrainboxesConnectsOnceTheModuleAnswers()
        {
            // A fresh proxy with no module present fails its first Connect. A second Connect on
            // the same proxy succeeds once a module exists, so a failed Connect leaves the proxy
            // usable for a retry.
            var bb = new DevProxy("BrainBoxes", typeof(VBrainBoxesIO));
            bb.Init();
            bb.Get<VBrainBoxesIO>().ConfigureAIPin(new AIODevicePin { Pin = 3, CfgCode = "09" });
            Assert.False(bb.Connect()); // no module answers yet
            using (new SimulatedEDModule())
            {
                Assert.True(bb.Connect());
                bb.DisConnect();
            }
        }
    }
}
