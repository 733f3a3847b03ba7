/*
 * Checks the driver reached through OmicsDevice.LT against a LightTriggerBoard attached under the
 * serial number read from the configuration. WithLt attaches that board, sets the version it
 * reports and connects a fresh proxy. It then runs the test body with both the proxy and the
 * board, disconnects, and detaches the board. The board object lets a test inspect the registers
 * the driver wrote, set values the board reports, and hold back replies. Most tests set a value
 * through IIllumination or ICameraControl and read it back. Several check that a getter takes only
 * the reply to its own request, even when a reply comes late or another command's reply is
 * pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Interface;
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Config;
using FTD2XX_NET;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>The LT light/trigger board reached through OmicsDevice.LT, on the FTDI board stand-in.</summary>
    public class LtBoardTests
    {
        /// <summary>
        /// The serial number comes from the SN key of the LT section of the device configuration.
        /// WithLt attaches every board under it.
        /// </summary>
        private readonly string _sn;

        public LtBoardTests()
        {
            Setup.Configs();
            // This read comes after Setup.Configs, so the configuration it reads from is in place.
            IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LT", "SN", out _sn);
        }

        /// <summary>The board as a unit reaches it: OmicsDevice.LT, built from the [LT] SN.</summary>
        private DevProxy NewLt()
        {
            // Each call constructs a new OmicsDevice and returns its LT proxy.
            return new BelteVik.Instrument.OmicsDevice("Omics1", 1, false).LT;
        }

        /// <summary>
        /// boardVersion defaults to 4. Tests of version-dependent behaviour pass a lower one.
        /// </summary>
        private void WithLt(Action<DevProxy, LightTriggerBoard> job, byte boardVersion = 4)
        {
            using (var board = LightTriggerBoard.Attach(_sn))
            {
                // The version is set before Connect so that it is what the board reports during
                // connection, as ConnectReadsBoardAndFirmwareInfo checks.
                board.Version = boardVersion;
                var lt = NewLt();
                // A failed Connect fails the test here, before the body runs.
                Assert.True(lt.Connect());
                try
                {
                    job(lt, board);
                }
                finally
                {
                    // DisConnect runs before the using block disposes of the board, so the driver
                    // closes its side while the board still exists.
                    lt.DisConnect();
                }
            }
        }

        [Fact]
        public void ConnectReadsBoardAndFirmwareInfo()
        {
            // Once WithLt returns, the board is detached, so a new Connect under the same serial
            // number must fail.
            WithLt((lt, board) =>
            {
                var fw = lt.Get<IFirmwareBoard>();
                // GetBoardID and BoardVersion are nullable bytes. The expected values are cast to
                // byte? so that Assert.Equal compares the same types.
                Assert.Equal((byte?)8, fw.GetBoardID);
                Assert.Equal((byte?)4, fw.BoardVersion);
                Assert.Equal(new Version(1, 2, 3), fw.FirmwareVersion);
            });
            // no board under the configured serial number
            Assert.False(NewLt().Connect());
        }

        [Fact]
        public void ArmIsSetAndReadBack()
        {
            WithLt((lt, board) =>
            {
                var ill = lt.Get<IIllumination>();
                ill.Arm = true;
                Assert.True(ill.Arm);
                // board.Armed is read on the board's side, which confirms the value reached the
                // board and not only the getter.
                Assert.True(board.Armed);
                ill.Arm = false;
                Assert.False(ill.Arm);
            });
        }

        [Fact]
        public void CameraParametersAreSetAndReadBack()
        {
            WithLt((lt, board) =>
            {
                var cam = lt.Get<ICameraControl>();
                // There are two setter overloads: a camera number with a polarity, and a polarity
                // with a list of exposures. Each getter returns its matching pair.
                cam.SetCameraParameters(2, SignalPolarity.ActiveHigh);
                cam.GetCameraParameters(out byte camera, out SignalPolarity polarity);
                Assert.Equal(2, camera);
                Assert.Equal(SignalPolarity.ActiveHigh, polarity);

                cam.SetCameraParameters(SignalPolarity.ActiveHigh, new List<double> { 1, 2.5, 3, 4.25 });
                cam.GetCameraParameters(out polarity, out IList<double> exposures);
                Assert.Equal(SignalPolarity.ActiveHigh, polarity);
                // All four exposures are exact in binary floating point, so the list compares
                // exactly.
                Assert.Equal(new[] { 1, 2.5, 3, 4.25 }, exposures);
            });
        }

        [Fact]
        public void LaserParametersAreSetAndReadBack()
        {
            WithLt((lt, board) =>
            {
                var ill = lt.Get<IIllumination>();
                ill.SetIlluminationParameters(IlluminationColor.Green, SignalPolarity.ActiveHigh, new[] { 1.5, 2.5 }, new[] { 40.0, 60.0 });
                ill.GetIlluminationParameters(out IlluminationColor color, out SignalPolarity polarity, out IList<double> exposures, out IList<double> power);
                Assert.Equal(IlluminationColor.Green, color);
                Assert.Equal(SignalPolarity.ActiveHigh, polarity);
                Assert.Equal(new[] { 1.5, 2.5 }, exposures);
                // Power read back is compared to 4 decimal places because the percent goes through
                // a float on its way to the board and back.
                Assert.Equal(40, power[0], 4);
                Assert.Equal(60, power[1], 4);
                // the board gets volts: percent of the configured maximum control signal
                Assert.Equal(40 / 100.0 * lt.Get<VLTBoard>().MaxLaserPower, BitConverter.ToSingle(board.Register(0x22), 10), 4);

                // This overload takes no colour, and the getter used after it returns none either.
                // It is given four exposures and two powers.
                ill.SetIlluminationParameters(SignalPolarity.ActiveLow, new[] { 1.0, 2, 3, 4 }, new[] { 10.0, 20 });
                ill.GetIlluminationParameters(out polarity, out exposures, out power);
                Assert.Equal(SignalPolarity.ActiveLow, polarity);
                Assert.Equal(new[] { 1.0, 2, 3, 4 }, exposures);
                Assert.Equal(20, power[1], 4);

                // SetIlluminationOnOff writes colour, polarity, on state and powers in one call,
                // and GetIlluminationOnOff returns them together.
                ill.SetIlluminationOnOff(IlluminationColor.Red, SignalPolarity.ActiveHigh, true, new[] { 30.0, 50 });
                ill.GetIlluminationOnOff(out color, out polarity, out bool on, out power);
                Assert.Equal(IlluminationColor.Red, color);
                Assert.True(on);
                Assert.Equal(50, power[1], 4);
            });
        }

        [Fact]
        public void DelayTriggerIsSetAndReadBack()
        {
            WithLt((lt, board) =>
            {
                var ill = lt.Get<IIllumination>();
                ill.SetDelayTrigger(0.75);
                ill.GetDelayTrigger(out double? delay);
                Assert.Equal(0.75, delay);

                // the direction change's own reply is not taken by the next getter
                lt.Get<VLTBoard>().ChangeCameraDirection(1, 0, 1, 0);
                // The direction change leaves its own reply pending. Setting 3.5 and reading back
                // 3.5 shows that the getter skipped that reply.
                ill.SetDelayTrigger(3.5);
                ill.GetDelayTrigger(out delay);
                Assert.Equal(3.5, delay);
            });
        }

        [Fact]
        public void EachGetterTakesOnlyItsOwnReply()
        {
            WithLt((lt, board) =>
            {
                var ill = lt.Get<IIllumination>();
                ill.SetDelayTrigger(0.75);
                board.ResultDelay_ms = 3500; // after the getter's 3 s
                ill.GetDelayTrigger(out double? delay);
                // The reply arrives after the getter has stopped waiting, so the result is null
                // rather than a stale value.
                Assert.Null(delay);
                board.ResultDelay_ms = 2;
                // the late delay reply comes while the debounce getter waits
                ill.SetDebounce(12);
                ill.GetDebounce(out byte? debounce, out byte? _);
                // The debounce getter returns 12, not the late delay reply that arrived while it
                // waited, so each reply is matched to its request.
                Assert.Equal((byte?)12, debounce);
                // and it does not stand for the next delay read
                ill.SetDelayTrigger(3.5);
                ill.GetDelayTrigger(out delay);
                Assert.Equal(3.5, delay);
            });
        }

        [Fact]
        public void OpenOnAnotherBoardLeavesOneReader()
        {
            // A second board is attached under LT-SPARE while the configured one is in use.
            using (LightTriggerBoard.Attach("LT-SPARE"))
                WithLt((lt, board) =>
                {
                    // Open moves the connected driver to the spare board. In each of the 100
                    // rounds that follow, delay i is set and must read back as exactly i, so no
                    // reply may be lost or taken out of order over many requests.
                    Assert.True(lt.Get<VLTBoard>().Open("LT-SPARE", 0x08));
                    var ill = lt.Get<IIllumination>();
                    for (int i = 1; i <= 100; i++)
                    {
                        ill.SetDelayTrigger(i);
                        ill.GetDelayTrigger(out double? delay);
                        Assert.Equal(i, delay);
                    }
                });
        }

        [Fact]
        public void DebounceIsSetAndReadBackFromVersion4Boards()
        {
            WithLt((lt, board) =>
            {
                // AutoDebounce is a value the board reports by itself. The getter returns it as
                // the second out value.
                board.AutoDebounce = 7;
                var ill = lt.Get<IIllumination>();
                ill.SetDebounce(12);
                ill.GetDebounce(out byte? debounce, out byte? auto);
                Assert.Equal((byte?)12, debounce);
                Assert.Equal((byte?)7, auto);
            });
            // The second run attaches a version 3 board. On it, SetDebounce writes nothing and
            // GetDebounce returns null for both values.
            WithLt((lt, board) =>
            {
                var ill = lt.Get<IIllumination>();
                ill.SetDebounce(12);
                Assert.Null(board.Register(0x29)); // nothing sent
                ill.GetDebounce(out byte? debounce, out byte? auto);
                Assert.Null(debounce);
                Assert.Null(auto);
            }, boardVersion: 3);
        }

        [Fact]
        public void LaserPwmReachesTheBoard()
        {
            WithLt((lt, board) =>
            {
                // The arguments are green polarity, pwm 30 and interval 100, then red polarity,
                // pwm 70 and interval 0. The register checks below show each colour stored as
                // polarity byte, interval, then pwm, with ActiveHigh as 1 and ActiveLow as 0.
                lt.Get<VLTBoard>().SetLaserPWMAndFrequency(SignalPolarity.ActiveHigh, 30, 100, SignalPolarity.ActiveLow, 70, 0);
                // the next request is answered after the PWM command
                lt.Get<IIllumination>().GetDelayTrigger(out double? _);
                // BinaryReader reads the register's bytes little-endian, in the order checked
                // below.
                using (var r = new BinaryReader(new MemoryStream(board.Register(0x51))))
                {
                    Assert.Equal(1, r.ReadByte());
                    Assert.Equal(100, r.ReadInt32()); // green interval
                    Assert.Equal(30, r.ReadInt32());  // green pwm
                    Assert.Equal(0, r.ReadByte());
                    Assert.Equal(0, r.ReadInt32());
                    Assert.Equal(70, r.ReadInt32());
                }
            });
        }

        [Fact]
        public void TriggerCountsCountPulsesWhileArmed()
        {
            WithLt((lt, board) =>
            {
                var ill = lt.Get<IIllumination>();
                ill.SetIlluminationParameters(IlluminationColor.Green, SignalPolarity.ActiveHigh, new[] { 1.0, 1 }, new[] { 10.0, 10 });
                ill.Arm = true;
                Assert.True(ill.Arm);
                // Two pulses are given while armed and one after disarming. The counters checked
                // stay at 2, so the third pulse is not counted, and red stays 0 with green
                // selected.
                board.Trigger();
                board.Trigger();
                ill.Arm = false;
                Assert.False(ill.Arm);
                board.Trigger();
                // GetTriggerCount returns ten nullable counters through out parameters, and only
                // acs, cam1, grn and red are checked.
                lt.Get<VLTBoard>().GetTriggerCount(out int? sbc, out int? grn, out int? red, out int? cam1, out int? cam2,
                    out int? strobe1, out int? strobe2, out int? acs, out int? acsDone, out int? md);
                Assert.Equal(2, acs);
                Assert.Equal(2, cam1);
                Assert.Equal(2, grn);
                Assert.Equal(0, red);

                board.ResultDelay_ms = 3500; // no reply within the getter's 3 s
                lt.Get<VLTBoard>().GetTriggerCount(out sbc, out grn, out red, out cam1, out cam2,
                    out strobe1, out strobe2, out acs, out acsDone, out md);
                // A reply slower than the getter's wait leaves acs null.
                Assert.Null(acs);
            });
        }
    }
}
