/*
 * Drives each serial device driver against a device object (Mc600, CniLaser, CniInfrared, CubeLed,
 * CavroPump, IdexValve) listening on the port that the device config names. Each test checks the
 * driver's results and the state the device object ends in. Most classes derive from
 * ProxyDeviceTest, which opens the device object, optionally presets it, then builds and connects
 * a DevProxy, and closes both in Dispose. The XLP6K pump and valve tests connect through SPMgr and
 * SVMgr instead, and SerialConnTests uses SerialConn directly. Setting PoweredOn to false stops
 * the device object answering, which the tests use to time each driver's timeout and retry path.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Tool;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;
using BelteVik.Stubs.Devices;
using Xunit;

namespace BelteVik.Tests
{
    internal static class StandIn
    {
        /// <summary>The port a device section of the shipped device config names.</summary>
        public static string Port(string section)
        {
            // The config has to be registered before IniMgr can read the device file.
            Setup.Configs();
            IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, section, "PortName", out string port);
            return port;
        }

        /// <summary>Connects a test's driver; if that fails, stops what the test started first.</summary>
        public static void Connect(IDisposable test, Func<bool> connect)
        {
            try
            {
                // xUnit does not call Dispose when a constructor throws, so a failed connect
                // disposes here, before rethrowing, to release the port.
                Assert.True(connect());
            }
            catch
            {
                test.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// A driver built as the instrument builds it (a DevProxy of its name), connected to its device
    /// stand-in on the port its section of the device config names; both are closed after the test.
    /// </summary>
    public abstract class ProxyDeviceTest<TDevice> : IDisposable where TDevice : PtyDevice
    {
        protected readonly TDevice _device;
        protected readonly DevProxy _proxy;

        protected ProxyDeviceTest(string section, Func<string, TDevice> device, string name, Type driver, Action<TDevice> prepare = null)
        {
            // The device object is opened first, so its port is listening when the driver
            // connects.
            _device = device(StandIn.Port(section));
            // prepare runs before Connect, so presets such as a plunger position are what the
            // driver meets while connecting.
            prepare?.Invoke(_device);
            _proxy = new DevProxy(name, driver);
            _proxy.Init();
            StandIn.Connect(this, _proxy.Connect);
        }

        public void Dispose()
        {
            try
            {
                // The finally disposes the device object even if DisConnect throws.
                _proxy.DisConnect();
            }
            finally
            {
                _device.Dispose();
            }
        }
    }

    public class MC600Tests : ProxyDeviceTest<Mc600>
    {
        /// <summary>
        /// LogicAxis1 drives the device's "X" axis; lines below show LogicAxis2 and LogicAxis3
        /// reaching "Y" and "Z".
        /// </summary>
        private static readonly LogicAxisNew[] X = { LogicAxisNew.LogicAxis1 };
        private readonly IAxisMotionNew _axes;

        public MC600Tests() : base("MC600", p => new Mc600(p), "MC600", typeof(VMC600Controller))
        {
            _axes = _proxy.Get<IAxisMotionNew>();
        }

        private double PositionX()
        {
            // GetPosition returns one value per requested axis, in request order.
            _axes.GetPosition(X, out double[] pos);
            return pos[0];
        }

        [Fact]
        public void SpeedAndAccelerationReachTheNamedAxes()
        {
            // Connect has already written MoveSpeed 20 from the config to every axis, T included.
            Assert.Equal("20", _device.Axes["T"].Settings["SetSpeed"]); // MoveSpeed from the config at Connect
            _axes.SetSpeed(new[] { LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3 }, new[] { 12.5f, 8f });
            _axes.SetAcc(X, new[] { 250f });
            Assert.Equal("12.5", _device.Axes["Y"].Settings["SetSpeed"]);
            Assert.Equal("8", _device.Axes["Z"].Settings["SetSpeed"]);
            Assert.Equal("250", _device.Axes["X"].Settings["SetAccSpeed"]);
        }

        [Fact]
        public void MovesAbsoluteAndRelativeInBothDirections()
        {
            // Absolute to +3, then relative: 3 - 1 = 2, 2 + 0.5 = 2.5, 2.5 + 2.5 = 5, and an
            // absolute negative 1.5 ends at -1.5.
            _axes.MoveTo(X, 3, MCMoveDirection.MCMoveDirection_Postive);
            Assert.Equal(3, PositionX(), 3);
            _axes.MoveTo(X, 1, MCMoveDirection.MCMoveDirection_Negative, mvType: MCMoveType.MCMoveType_Rel);
            Assert.Equal(2, PositionX(), 3);
            _axes.MoveTo(X, 0.5, MCMoveDirection.MCMoveDirection_Postive, mvType: MCMoveType.MCMoveType_Rel);
            Assert.Equal(2.5, PositionX(), 3);
            _axes.MoveTo(X, 2.5, MCMoveDirection.MCMoveDirection_Postive, mvType: MCMoveType.MCMoveType_Rel); // by as much as it stands at
            Assert.Equal(5, PositionX(), 3);
            _axes.MoveTo(X, 1.5, MCMoveDirection.MCMoveDirection_Negative);
            Assert.Equal(-1.5, PositionX(), 3);
            Assert.Equal(-1.5, _device.Axes["X"].Position, 3);
        }

        [Fact]
        public void TwoAxisMoveToExReachesBothTargetsEveryTime()
        {
            // Same start, same speed: the axes come to rest in the same instant; the longer moves
            // take over half a second.
            var xy = new[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2 };
            for (int i = 0; i < 10; i++)
            {
                // Targets alternate in sign and grow by 0.35: i = 0 gives 1, i = 1 gives -1.35, i
                // = 2 gives 1.7, up to i = 9 giving -4.15; rounding to two places keeps the
                // comparison exact.
                double target = Math.Round((i % 2 == 0 ? 1 : -1) * (1 + i * 0.35), 2);
                var dir = target > 0 ? MCMoveDirection.MCMoveDirection_Postive : MCMoveDirection.MCMoveDirection_Negative;
                // MoveToEx takes the magnitude and direction; the fourth argument is 3000, and
                // both positions are checked right after it returns.
                _axes.MoveToEx(xy, Math.Abs(target), dir, 3000);
                Assert.Equal((target, target), (Math.Round(_device.Axes["X"].Position, 3), Math.Round(_device.Axes["Y"].Position, 3)));
            }
            _axes.MoveToEx(xy, 4.15, MCMoveDirection.MCMoveDirection_Negative, 3000, mvType: MCMoveType.MCMoveType_Rel); // both stand at -4.15
            Assert.Equal((-8.3, -8.3), (Math.Round(_device.Axes["X"].Position, 3), Math.Round(_device.Axes["Y"].Position, 3)));
        }

        [Fact]
        public void HomeBringsTheAxisBackToZero()
        {
            _axes.MoveTo(new[] { LogicAxisNew.LogicAxis4 }, 2, MCMoveDirection.MCMoveDirection_Postive);
            _axes.GoHome(new[] { LogicAxisNew.LogicAxis4 });
            _axes.GetPosition(new[] { LogicAxisNew.LogicAxis4 }, out double[] pos);
            Assert.Equal(0, pos[0], 3);
        }

        [Fact]
        public void HaltLeavesTheAxisAtRestWhereItIs()
        {
            _axes.MoveTo(X, 1, MCMoveDirection.MCMoveDirection_Postive);
            // Halt after a completed move must leave the position unchanged.
            _axes.Halt(X);
            Assert.False(_device.Axes["X"].Moving);
            Assert.Equal(1, PositionX(), 3);
        }

        [Fact]
        public void ParameterErrorAndSilenceAreReportedAsFailures()
        {
            // A zero speed is refused; the exception starts with the command sent, and the axis
            // keeps its previous speed of 20.
            var ex = Assert.Throws<Exception>(() => _axes.SetSpeed(X, new[] { 0f }));
            Assert.StartsWith("SetSpeed X,0", ex.Message);
            Assert.Equal("20", _device.Axes["X"].Settings["SetSpeed"]);

            // With the device silent, one read timeout of about 1000 ms passes before the
            // exception.
            _device.PoweredOn = false;
            var watch = Stopwatch.StartNew();
            ex = Assert.Throws<Exception>(() => PositionX());
            Assert.StartsWith("Position? X", ex.Message);
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000); // ReadTimeout_ms 1000, one attempt
        }
    }

    public class CNILaserTests : ProxyDeviceTest<CniLaser>
    {
        private readonly ILaser _laser;

        public CNILaserTests() : base("CNILASER", p => new CniLaser(p), "CNILaser", typeof(VCNIForWELDEZOLaser))
        {
            _laser = _proxy.Get<ILaser>();
        }

        [Fact]
        public void EachColourSwitchesOnAndOffAndReportsItsState()
        {
            // The loop covers every enum value, and On is indexed by the value's integer, so the
            // device must have one slot per colour.
            foreach (CNILaserColorChannel colour in Enum.GetValues(typeof(CNILaserColorChannel)))
            {
                Assert.True(_laser.OpenLaser(colour));
                Assert.True(_laser.IsOpenLaser(colour, out bool on));
                Assert.True(on);
                Assert.True(_device.On[(int)colour]);
                Assert.True(_laser.CloseLaser(colour));
                Assert.True(_laser.IsOpenLaser(colour, out on));
                Assert.False(on);
            }
        }

        [Fact]
        public void PowerIsSetAndReadBackPerColour()
        {
            Assert.True(_laser.SetPower(CNILaserColorChannel.CNILaserColorChannel_Blue, 35));
            Assert.True(_laser.SetPower(CNILaserColorChannel.CNILaserColorChannel_Red, 100));
            Assert.True(_laser.GetPower(CNILaserColorChannel.CNILaserColorChannel_Blue, out int blue));
            Assert.True(_laser.GetPower(CNILaserColorChannel.CNILaserColorChannel_Green, out int green));
            Assert.True(_laser.GetPower(CNILaserColorChannel.CNILaserColorChannel_Red, out int red));
            // Green was never set and reads back as 0.
            Assert.Equal(new[] { 35, 0, 100 }, new[] { blue, green, red });
        }

        [Fact]
        public void RejectedPowerAndSilenceReturnFalse()
        {
            Assert.True(_laser.SetPower(CNILaserColorChannel.CNILaserColorChannel_Green, 40));
            Assert.False(_laser.SetPower(CNILaserColorChannel.CNILaserColorChannel_Green, 150)); // the module answers ERR
            // Power is indexed like On; green sits at 1 and still holds the 40 accepted before.
            Assert.Equal(40, _device.Power[1]);

            _device.PoweredOn = false;
            var watch = Stopwatch.StartNew();
            Assert.False(_laser.OpenLaser(CNILaserColorChannel.CNILaserColorChannel_Green));
            Assert.False(_laser.GetPower(CNILaserColorChannel.CNILaserColorChannel_Green, out int power));
            Assert.Equal(0, power);
            // Two calls with three tries of 500 ms each give the 3000 ms lower bound.
            Assert.InRange(watch.ElapsedMilliseconds, 2 * 3 * 500, 10000); // 3 tries of ReadTimeout_ms each
        }
    }

    public class CNIInfraredTests : ProxyDeviceTest<CniInfrared>
    {
        private readonly ILight _light;

        public CNIInfraredTests() : base("CNIINFRARED", p => new CniInfrared(p), "CNIInfrared", typeof(VCNIForWELDEZOInfrared))
        {
            _light = _proxy.Get<ILight>();
        }

        [Fact]
        public void SwitchesOnSetsPowerAndSwitchesOff()
        {
            Assert.True(_light.OpenLight());
            Assert.True(_device.On);
            Assert.True(_light.SetPower(300));
            Assert.Equal(300, _device.Power);
            Assert.True(_light.OffLight());
            Assert.False(_device.On);
        }

        [Fact]
        public void SilenceReturnsFalse()
        {
            _device.PoweredOn = false;
            Assert.False(_light.OpenLight());
            Assert.False(_device.On);
        }

        [Fact]
        public void WithoutAReadTimeoutInTheConfigTheDefaultHolds()
        {
            // The section is changed in memory only; the driver must fall back to its built-in
            // read timeout.
            var section = IniMgr.Get.GetCatlog(DevHelper.Get.DevCfgName, "CNIINFRARED").Parameters;
            section.Remove("ReadTimeout_ms");
            try
            {
                Assert.True(_light.OpenLight());
            }
            finally
            {
                // The key is put back so later tests read the section as before.
                section["ReadTimeout_ms"] = "500";
            }
        }
    }

    public class CubeLEDTests : ProxyDeviceTest<CubeLed>
    {
        private readonly ILED _led;

        public CubeLEDTests() : base("CUBE", p => new CubeLed(p), "SCLED", typeof(VSugaarCUBELEDFiberoptic))
        {
            _led = _proxy.Get<ILED>();
        }

        [Fact]
        public void SwitchesOnAndOffAsItsStatusReports()
        {
            Assert.True(_led.LightOn());
            Assert.Equal(USHIOStatusLed.USHIOStatusLed_On, _led.GetLedStatus());
            Assert.True(_led.LightOff());
            Assert.Equal(USHIOStatusLed.USHIOStatusLed_Off, _led.GetLedStatus());
        }

        [Fact]
        public void IntensityIsSetOnlyWithinTenToHundred()
        {
            Assert.True(_led.SetIntensity(75));
            Assert.Equal(75, _device.Intensity);
            // 5 and 101 fall outside 10..100 and are refused, leaving 75 in place.
            Assert.False(_led.SetIntensity(5));
            Assert.False(_led.SetIntensity(101));
            Assert.Equal(75, _device.Intensity);
        }

        [Fact]
        public void SilenceGivesAnUnknownStatus()
        {
            _device.PoweredOn = false;
            // No answer maps to the Unkown status rather than to On or Off.
            Assert.Equal(USHIOStatusLed.USHIOStatusLed_Unkown, _led.GetLedStatus());
        }
    }

    public class XMP6KPumpTests : ProxyDeviceTest<CavroPump>
    {
        private readonly ISyringePump _pump;

        /// <summary>
        /// The plunger starts at 1200 so the test can see that Connect homes it.
        /// </summary>
        public XMP6KPumpTests() : base("SP", p => new CavroPump(p), "SP", typeof(VCavroXMP6KPump), d => d.Plunger = 1200)
        {
            _pump = _proxy.Get<ISyringePump>();
        }

        [Fact]
        public void DetectFindsThePumpOnlyWhereItAnswers()
        {
            var pump = _proxy.Get<IDetectable>();
            // Detect opens the port at 9600 baud itself and succeeds only if the pump replies.
            Assert.True(pump.Detect(StandIn.Port("SP"), 9600));
            _device.PoweredOn = false;
            Assert.False(pump.Detect(StandIn.Port("SP"), 9600));
        }

        [Fact]
        public void ConnectAndHomeInitialiseThePlungerAtZero()
        {
            Assert.True(_device.Initialized);
            Assert.Equal(0, _pump.GetPlungerPos());
            _device.Plunger = 300;
            _pump.Home();
            Assert.Equal(0, _pump.GetPlungerPos());
        }

        [Fact]
        public void AspirateAndDispenseMoveThePlungerByVolume()
        {
            // 100 units × 6 = 600 steps, and the speed is scaled the same way: 500 × 6 = 3000.
            _pump.Aspirate(100, 500);                  // 6 steps per volume unit (MaxStep 6000 / PumpVolume 1000)
            Assert.Equal(600, _pump.GetPlungerPos());
            Assert.Equal(3000, _device.Speed);
            _pump.Dispense(50, 500);
            Assert.Equal(300, _pump.GetPlungerPos());
            // 500 units exceed the 300 steps left; the plunger is expected to stop at 0.
            _pump.Dispense(500);                       // the rest
            Assert.Equal(0, _pump.GetPlungerPos());
        }

        [Fact]
        public void ValveFollowsTheBypassChoice()
        {
            _pump.SwitchValve(1);
            Assert.Equal('o', _device.Valve);
            // With bypass false the stroke uses valve 'i', with true 'o'; 50 + 50 units make 600
            // steps, which the dispense of 100 units brings back to 0.
            _pump.Aspirate(50, 500, false);
            Assert.Equal('i', _device.Valve);
            _pump.Aspirate(50, 500, true);
            Assert.Equal('o', _device.Valve);
            _pump.Dispense(100, 500, false);
            Assert.Equal('i', _device.Valve);
            Assert.Equal(0, _pump.GetPlungerPos());
            Assert.Throws<Exception>(() => _pump.SwitchValve(2));
        }

        [Fact]
        public void BusyWhileTheStrokeRunsUntilAborted()
        {
            Exception moveError = null;
            // Aspirate blocks until the stroke ends, so it runs on its own thread while the test
            // aborts it.
            var move = new System.Threading.Thread(() =>
            {
                try { _pump.Aspirate(500, 250); } catch (Exception ex) { moveError = ex; }
            });
            move.Start();
            var watch = Stopwatch.StartNew();
            // Polls up to 5 s for the device to start the stroke before Abort is sent.
            while (!_device.Busy && watch.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(10);
            Assert.True(_pump.IsBusy());
            _pump.Abort();
            Assert.False(_pump.IsBusy());
            move.Join();
            int stopped = _pump.GetPlungerPos();
            // A full stroke would be 500 × 6 = 3000 steps; the abort stops it short.
            Assert.InRange(stopped, 0, 2999);
            // The aborted Aspirate fails because the final position does not match the target.
            Assert.Contains("didn't match", moveError.Message);
        }

        [Fact]
        public void DeviceErrorIsReportedWithItsCode()
        {
            // Speed 0.1 becomes V0 in the command, which the pump rejects with code 67.
            var ex = Assert.Throws<Exception>(() => _pump.Aspirate(10, 0.1)); // V0: invalid operand
            Assert.Equal("-E:[67]-SendCommand /1V0R with Error Invalid operand.", ex.Message);
            Assert.Equal(0, _device.Plunger);
        }
    }

    public class XLP6KPumpTests : IDisposable
    {
        /// <summary>
        /// The device object is created as a field initialiser, before the constructor presets it.
        /// </summary>
        private readonly CavroPump _device = new CavroPump(StandIn.Port("SP"));
        private readonly ISyringePumpEngineer _pump;

        public XLP6KPumpTests()
        {
            _device.Plunger = 900;
            StandIn.Connect(this, () =>
            {
                SPMgr.Get.Init();
                // The manager's connect and its connected state must both hold for device 1.
                return SPMgr.Get.Connect(1) && SPMgr.Get.IsConnected(1);
            });
            // SPMgr decides the pump model from config; the cast needs the engineer interface.
            _pump = (ISyringePumpEngineer)SPMgr.Get.GetDevice(1);
        }

        public void Dispose()
        {
            try
            {
                SPMgr.Get.DisConnect(1);
            }
            finally
            {
                _device.Dispose();
            }
        }

        [Fact]
        public void ConnectThroughTheManagerHomesThePump()
        {
            Assert.IsType<VCavroXLP6KPump>(_pump);
            Assert.True(_device.Initialized);
            Assert.Equal('i', _device.Valve);
            Assert.Equal(0, _pump.GetPlungerPos());
            // The version string must come back unchanged from the device's Firmware constant.
            Assert.Equal(CavroPump.Firmware, _pump.GetFirmwareVersion());
        }

        [Fact]
        public void AspirateAndDispenseMoveThePlungerByVolume()
        {
            _pump.Aspirate(100, 500);
            Assert.Equal(600, _pump.GetPlungerPos());
            _pump.Dispense(50, 500);
            Assert.Equal(300, _pump.GetPlungerPos());
            _pump.Dispense(500);
            Assert.Equal(0, _pump.GetPlungerPos());
        }

        [Fact]
        public void ValveFollowsTheBypassChoice()
        {
            _pump.Aspirate(50, 500, true);
            Assert.Equal('o', _device.Valve);
            _pump.Dispense(50, 500, false);
            Assert.Equal('i', _device.Valve);
            Assert.Equal(0, _pump.GetPlungerPos());
            Assert.Throws<Exception>(() => _pump.SwitchValve(2));
        }

        [Fact]
        public void BusyWhileTheStrokeRunsUntilAborted()
        {
            _pump.SetSyringeSpeed(250);
            // SetPlungerPos returns while the stroke runs, so IsBusy is still true on the next
            // line.
            _pump.SetPlungerPos(3000);
            Assert.True(_pump.IsBusy());
            _pump.Abort();
            Assert.False(_pump.IsBusy());
            Assert.InRange(_pump.GetPlungerPos(), 0, 2999);
        }

        [Fact]
        public void DeviceErrorAndSilenceAreReported()
        {
            // FullStroke + 1 is sent as A6001, which the pump rejects with status 67.
            var ex = Assert.Throws<Exception>(() => _pump.SetPlungerPos(CavroPump.FullStroke + 1));
            Assert.Equal("SendCommand 'A6001' returned error status 67 = Invalid operand.", ex.Message);

            _device.PoweredOn = false;
            var watch = Stopwatch.StartNew();
            ex = Assert.Throws<Exception>(() => _pump.GetPlungerPos());
            Assert.Equal("Null message.", ex.Message);
            // One try plus three retries, 1000 ms each, give the 4000 ms lower bound.
            Assert.InRange(watch.ElapsedMilliseconds, 4 * 1000, 10000); // 1 + 3 retries of 1000 ms
        }
    }

    public class IdexValveTests : IDisposable
    {
        private readonly IdexValve _device = new IdexValve(StandIn.Port("SV"));
        private readonly ISelectionValve _valve;

        public IdexValveTests()
        {
            // Preset away from port 1 so Connect's homing can be seen.
            _device.Position = 6;
            StandIn.Connect(this, () =>
            {
                SVMgr.Get.Init();
                return SVMgr.Get.Connect(1);
            });
            _valve = (ISelectionValve)SVMgr.Get.GetDevice(1);
        }

        public void Dispose()
        {
            try
            {
                SVMgr.Get.DisConnect(1);
            }
            finally
            {
                _device.Dispose();
            }
        }

        [Fact]
        public void ConnectHomesToTheFirstPort()
        {
            Assert.Equal(1, _device.Position);
            Assert.Equal(1, _valve.GetPosition());
            // MaxPositions is 10, which the range check at GotoPosition relies on.
            Assert.Equal(10, _valve.MaxPositions);
        }

        [Fact]
        public void GoesToAPortAndReadsItBack()
        {
            _valve.GotoPosition(10);
            Assert.Equal(10, _valve.GetPosition());
            _valve.GotoPosition(3, true);
            Assert.Equal(3, _device.Position);
            _valve.Home();
            Assert.Equal(1, _valve.GetPosition());
        }

        [Fact]
        public void ReportsItsFirmwareVersion()
        {
            Assert.Equal(IdexValve.Firmware, _valve.GetFirmwareVersion());
        }

        [Fact]
        public void PortsOutsideTheValveAreRejectedWithTheErrorCode()
        {
            // A port above MaxPositions is refused before anything is sent, so the device stays at
            // 1.
            var ex = Assert.Throws<Exception>(() => _valve.GotoPosition(11)); // above MaxPositions: not sent
            Assert.Equal("Current Pos 11 Greater than Max=10", ex.Message);
            Assert.Equal(1, _device.Position);

            // Port 0 passes the upper check and reaches the valve, which answers error 66.
            ex = Assert.Throws<Exception>(() => _valve.GotoPosition(0)); // the valve has no port 0
            Assert.Equal("-E:[66]-Get Position Failed ErrorCode=66-valve positioning error.", ex.Message);
            Assert.Equal(1, _device.Position);
        }
    }

    /// <summary>SerialConn itself, on the valve stand-in's line (commands and replies end in CR).</summary>
    public class SerialConnTests : IDisposable
    {
        private readonly IdexValve _device = new IdexValve(StandIn.Port("SV"));

        public void Dispose()
        {
            // Closes the connection shared under the device's link name, so the next test can open
            // the port.
            SerialConn.GetSerialConn(_device.Link).Close();
            _device.Dispose();
        }

        [Fact]
        public void ReadRetriesAndReopeningAfterDispose()
        {
            var conn = SerialConn.GetSerialConn(_device.Link);
            // the first try times out while the valve is off, a retry gets the answer
            _device.PoweredOn = false;
            // The device powers on 150 ms later, inside the first 300 ms wait.
            Task.Delay(150).ContinueWith(t => _device.PoweredOn = true);
            // The null-conditional index makes a null reply fail the Equal instead of throwing.
            Assert.Equal(IdexValve.Firmware, conn.WriteAndReadLineResp("R\r", 300, 2, false)?[0]);

            // a disposed instance leaves the shared dictionary, so the name opens again
            conn.Dispose();
            // After Dispose, GetSerialConn returns a fresh, open connection for the same name.
            Assert.Equal(IdexValve.Firmware, SerialConn.GetSerialConn(_device.Link).WriteAndReadLine("R\r", 1000, 0));
        }
    }
}
