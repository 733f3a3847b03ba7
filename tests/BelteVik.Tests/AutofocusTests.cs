using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common.Utils;
using BelteVik.Helper.Config;
using BelteVik.Imager;
using DVPCameraType;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// Image autofocus: AFImageMgr on the DVP camera stand-in, with the stage built as the
    /// instrument builds it (the ACS proxy). The shipped [AUTOFOCUS] settings cut the 2592 columns
    /// into 10 strips of 259 from column 1 and give a strip whose centre is column c the Z
    /// -3.4 + (c - 1296) * 0.001 mm.
    /// </summary>
    public class AutofocusTests : IDisposable
    {
        private static readonly LogicAxis Z = LogicAxis.Z;
        private readonly DevProxy _acs;
        private readonly double _z, _targetPos, _gain;
        private AFImageMgr _af;

        public AutofocusTests()
        {
            Setup.Configs();
            _acs = new DevProxy("ACS", typeof(VACSControllerXYZ));
            _acs.Init();
            Assert.True(_acs.Connect());
            Motion.EnableAxis(new[] { Z });
            _z = Motion.GetAxisFeedbackPosition(Z)[0];
            _targetPos = Stage.AFTargetPos;
            _gain = Stage.AFGain;
        }

        public void Dispose()
        {
            if (_af != null)
            {
                _af.StopLive();
                _af.DisableAF();
                _af.DisConnect();
                // the trigger thread ends after its wait for a frame (up to 1 s) and its 50 ms pause
                Thread.Sleep(1200);
            }
            DVPCamera.FocusColumn = 2592 / 2;
            Stage.AFTargetPos = _targetPos;
            Stage.AFGain = _gain;
            _acs.Get<IAutoFocus>().EnableAF(false);
            Motion.MoveAxisTo(new[] { Z }, new[] { _z });
            Motion.WaitForMotionEnd(new[] { Z });
            _acs.DisConnect();
        }

        private IAxisMotion Motion => _acs.Get<IAxisMotion>();

        private VACSControllerXYZ Stage => _acs.Get<VACSControllerXYZ>();

        private static void WaitFor(Func<bool> done, int timeout_ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeout_ms)
                Thread.Sleep(5);
        }

        /// <summary>The next frame GetNewImageData hands out (a copy of its pixels), or null.</summary>
        private byte[] NextFrame(out ImageInfo info)
        {
            ImageEventData got = null;
            WaitFor(() => (got = _af.GetNewImageData()) != null, 5000);
            info = got?.imageInfo;
            return (byte[])got?.data.Clone();
        }

        [Fact]
        public void SharpestStripSetsTheStageAFTarget()
        {
            // column 1900 lies in strip 7 (columns 1814 to 2072), whose centre is column 1943
            DVPCamera.FocusColumn = 1900;
            double expected = -3.4 + (1943 - 1296) * 0.001;
            _af = AFImageMgr.Get;
            _af.Init(_acs);
            _af.Connect();

            _af.EnableAF();
            WaitFor(() => Math.Abs(Motion.GetAxisFeedbackPosition(Z)[0] - expected) < 1e-4, 5000);

            Assert.True(_af.IsEnableAF);
            Assert.True(Stage.IsAFEnabled);
            Assert.Equal(100, Stage.AFGain);
            Assert.Equal(expected, Stage.AFTargetPos, 4);
            Assert.Equal(expected, Motion.GetAxisFeedbackPosition(Z)[0], 3);
        }

        [Fact]
        public void LiveFramesReachGetNewImageDataAndLeaveTheTargetAlone()
        {
            _af = AFImageMgr.Get;
            _af.Init(_acs);
            _af.Connect();

            _af.StartLive();
            byte[] first = NextFrame(out ImageInfo info);
            byte[] second = NextFrame(out _);

            Assert.NotNull(first);
            Assert.NotNull(second);
            Assert.Equal((2592, 128), (info.Width, info.Height));
            // the camera's 8-bit pixels: bars at the focus column (1296), flat far from it
            Assert.True(first.Skip(1280).Take(32).Distinct().Count() > 5);
            Assert.Single(first.Take(32).Distinct());
            Assert.False(_af.IsEnableAF);
            Assert.Equal(_targetPos, Stage.AFTargetPos);
        }

        [Fact]
        public void ZeroStripCountPublishesFramesAndSetsNoTarget()
        {
            string cfg = DevHelper.Get.DevCfgName;
            // the settings are read when the manager is made
            IniMgr.Get.SetIntToConfig(cfg, "AUTOFOCUS", "AUTO_DIV_CNT", 0);
            try
            {
                _af = (AFImageMgr)Activator.CreateInstance(typeof(AFImageMgr), true);
            }
            finally
            {
                IniMgr.Get.SetIntToConfig(cfg, "AUTOFOCUS", "AUTO_DIV_CNT", 10);
            }
            _af.Init(_acs);
            _af.Connect();

            _af.EnableAF();
            // with no strip the focus loop fails on each frame after publishing it, and the
            // trigger waits out its 1 s for the next
            Assert.NotNull(NextFrame(out _));
            Assert.NotNull(NextFrame(out _));

            Assert.True(Stage.IsAFEnabled);
            Assert.Equal(_targetPos, Stage.AFTargetPos);
        }
    }
}
