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
            Setup.Configs();
        }

        // the terminals of the SUSI board stand-in
        [DllImport("Susi4")] private static extern void SusiStubSetInput(uint pin, uint level);
        [DllImport("Susi4")] private static extern uint SusiStubSetValue(uint id, uint value);

        private static int LiquidPin(string key)
        {
            Assert.True(IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", key, out int pin));
            return pin;
        }

        private static AnalogConfig LiquidAnalog(string key)
        {
            IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", key, out string text);
            var cfg = new AnalogConfig { PinName = key };
            cfg.PraseStr(text);
            return cfg;
        }

        /// <summary>The pin registration of OmicsDevice.Connect.</summary>
        private static void RegisterLiquidPins(DevProxy smc)
        {
            DIOMgr.Get.AddDevice("SMC", smc.Get<IDIO>());
            foreach (string name in new[] { "SyringSourceValve", "TrayDrainPump", "WasteSuctionPump", "S6VacummPump", "S6VacummValve", "S13VacummPump", "S13VacummValve" })
                DIOMgr.Get.AddDevPin("SMC", name, LiquidPin(name));
            DIOMgr.Get.AddDevPin("SMC", "Camera", 7, false, true);
            foreach (string name in new[] { "WasteSwitch", "PureWaterSwitch", "ReagentSwitch" })
                DIOMgr.Get.AddDevPin("SMC", name, LiquidPin(name), false, false);
            for (int pin = 0; pin <= 10; pin++)
                DIOMgr.Get.AddDevPin("SMC", $"PIN{pin}", pin);
            AIOMgr.Get.AddDevice("SMC", smc.Get<IAIO>());
            foreach (string name in new[] { "S6VacuumAnalogInput", "S13VacuumAnalogInput" })
            {
                var para = LiquidAnalog(name);
                AIOMgr.Get.AddDevPin("SMC", name, para.Pin, para.M, para.b);
            }
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        [Fact]
        public void Smc304PinsAndAnalogInputsThroughTheConfiguredAddress()
        {
            var smc = new DevProxy("SMC304", typeof(VLTSMC));
            smc.Init();
            Assert.True(smc.Connect());
            try
            {
                var dio = smc.Get<IDIO>();
                dio.SetPinOutput(3, true);
                Assert.Equal(1, LTSMC.OutputLevel(0, 3));
                dio.SetPinOutput(3, false);
                Assert.Equal(0, LTSMC.OutputLevel(0, 3));

                // inputs are active low on the card
                LTSMC.SetInputLevel(0, 9, 0);
                Assert.True(dio.GetPinInput(9));
                LTSMC.SetInputLevel(0, 9, 1);
                Assert.False(dio.GetPinInput(9));

                LTSMC.SetAnalogInput(0, 2, 3.25);
                Assert.Equal(3.25f, smc.Get<IAIO>().GetAnaPinInput(2));
            }
            finally
            {
                smc.DisConnect();
            }
        }

        [Fact]
        public void LiquidPinsRegisteredAsConnectDoesAreSetAndReadByName()
        {
            var smc = new DevProxy("SMC304", typeof(VLTSMC));
            smc.Init();
            Assert.True(smc.Connect());
            DigitalOutEventArgs outArgs = null;
            DigitalOutEventHandle onOut = a => outArgs = a;
            DIOMgr.Get.DigitalOutChanged += onOut;
            try
            {
                RegisterLiquidPins(smc);
                RegisterLiquidPins(smc); // a second Connect (ReConnect, ResetAll) registers them again

                int drain = LiquidPin("TrayDrainPump");
                DIOMgr.Get.SetPinOutput("TrayDrainPump", true);
                Assert.Equal(1, LTSMC.OutputLevel(0, (ushort)drain));
                Assert.Equal(drain, outArgs.PinNumber);
                Assert.True(outArgs.PinStatus);
                DIOMgr.Get.SetPinOutput("TrayDrainPump", false);
                Assert.Equal(0, LTSMC.OutputLevel(0, (ushort)drain));

                ushort waste = (ushort)LiquidPin("WasteSwitch");
                LTSMC.SetInputLevel(0, waste, 0);
                Assert.True(DIOMgr.Get.GetPinInput("WasteSwitch"));
                LTSMC.SetInputLevel(0, waste, 1);
                Assert.False(DIOMgr.Get.GetPinInput("WasteSwitch"));
                Assert.Throws<Exception>(() => DIOMgr.Get.GetPinInput("TrayDrainPump")); // an output, not an input

                var s6 = LiquidAnalog("S6VacuumAnalogInput");
                LTSMC.SetAnalogInput(0, (ushort)s6.Pin, 1.5);
                Assert.True(AIOMgr.Get.GetAnalogValue("S6VacuumAnalogInput", out double? value));
                Assert.Equal(s6.M * 1.5 + s6.b, value.Value, 5);
                Assert.False(AIOMgr.Get.GetAnalogValue("NoSuchInput", out value));
            }
            finally
            {
                DIOMgr.Get.DigitalOutChanged -= onOut;
                smc.DisConnect();
            }
        }

        [Fact]
        public void GpioPinsAndInputEventsOfTheSusiBoard()
        {
            var gpio = new DevProxy("GPIO", typeof(VAdvantechSUSI4));
            gpio.Init();
            var board = gpio.Get<VAdvantechSUSI4>();
            board.ConfigureDOPin(new DIODevPin { Pin = 6, SafeState = true });
            board.ConfigureDIPin(new DIODevPin { Pin = 2 });
            SusiStubSetInput(2, 0);
            var rising = new ManualResetEventSlim();
            var forwarded = new ManualResetEventSlim();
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
                Assert.Throws<Exception>(() => dio.SetPinOutput(3, true)); // pin 3 is an input

                SusiStubSetInput(2, 1);
                Assert.True(rising.Wait(5000));
                Assert.True(forwarded.Wait(5000));
                Assert.True(dio.GetPinInput(2));
            }
            finally
            {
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
            using (var module = new SimulatedEDModule())
            {
                var bb = new DevProxy("BrainBoxes", typeof(VBrainBoxesIO));
                bb.Init();
                var dev = bb.Get<VBrainBoxesIO>();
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
                    Assert.True(module.GetLine(10));
                    dio.SetPinOutput(10, false);
                    Assert.False(module.GetLine(10));

                    module.SetLine(2, true);
                    module.SetAnalog(3, 1.25f);
                    module.SetAnalog(4, 12f); // beyond the -10..10 V of an unconfigured channel
                    Assert.True(rising.Wait(5000));
                    Assert.True(dio.GetPinInput(2));
                    WaitUntil(() => aio.GetAnaPinInput(3) == 1.25f);
                    Assert.Null(aio.GetAnaPinInput(4));
                }
                finally
                {
                    dev.DigitalIOChanged -= onPin;
                    bb.DisConnect();
                }
            }
        }
    }
}
