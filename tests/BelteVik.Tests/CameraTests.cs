using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Helper;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common.Utils;
using BelteVik.Helper.Config;
using BelteVik.Imager;
using DataModels;
using DataModels.Enums;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// The camera drivers on the Euresys, Sapera and DVP stand-ins, built and called the way
    /// ImagerServer and AFImageMgr build and call them.
    /// </summary>
    public class CameraTests
    {
        /// <summary>
        /// Name of the camera config file that every IniMgr read in this class passes as its first
        /// argument.
        /// </summary>
        private static string Cam => DevHelper.Get.CameraCfgName;

        public CameraTests()
        {
            Setup.Configs();
            // Setting calls ConfigProxy.ReadCameraCfgs, so this assignment must happen before any
            // test builds a setting.
            ConfigProxy.ReadCameraCfgs = Example.Program.ReadCameraCfgs;
        }

        /// <summary>The setting of the first camera of a type, filled as ImagerServer.GetConfigSettings fills it.</summary>
        private static CameraSetting Setting(CameraTypeEnum camType)
        {
            // Takes the first enumerated device of the asked type; LINQ First throws if the
            // enumeration holds no such camera.
            var dev = CAMHelper.Get.EnumDevice().Values.First(c => c.CamType == camType);
            // The config model is matched on its Name equal to the device's CamType, not on the
            // device tag.
            CameraCfgModel t = ConfigProxy.ReadCameraCfgs().First(p => p.Name == dev.CamType);
            var s = new CameraSetting { cameraInfo = new CameraInfo() };
            // Read for both camera types; the value is stored into bitsPerPixel after the branch.
            IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "BitsPerPixel", out int bits);
            // Only the gray (CAM_BLACK) camera gets the full set of INI values and the
            // hardware-triggered Coaxlink camera info; the colour camera gets only the fields
            // shared after the branch.
            if (camType == CameraTypeEnum.CAM_BLACK)
            {
                IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "YOffset", out int yOffset);
                IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "BlackLevel", out int blackLevel);
                IniMgr.Get.GetDoubleFromConfig(Cam, dev.cfgTag, "PixelSize", out double pixSz);
                IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "LineRate", out int lineRate);
                IniMgr.Get.GetDoubleFromConfig(Cam, dev.cfgTag, "Gain", out double gain);
                IniMgr.Get.GetDoubleFromConfig(Cam, dev.cfgTag, "Gama", out double gamma);
                IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "UserSet", out int userSet);
                IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "ScanDirection", out int sd);
                IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "HorizFlip", out int horizFlip);
                IniMgr.Get.GetIntFromConfig(Cam, dev.cfgTag, "VertFlip", out int vertFlip);
                IniMgr.Get.GetStringFromConfig(Cam, dev.cfgTag, "SN", out string sn);
                // exposureNum, digitalGain, sensorLineNum and triggerRescalerRate are fixed here
                // rather than read from the INI file.
                s.exposureNum = 1;
                s.blackLevel = blackLevel;
                s.digitalGain = 1;
                // Comes from the config model in milliseconds; the area-mode test expects the
                // camera to report it times 1000.
                s.exposureTime = t.ExposureTime;
                s.gain = (float)gain;
                s.gamma = (float)gamma;
                s.horizFlip = horizFlip != 0;
                s.lineRate = lineRate;
                s.pixelSize = (float)pixSz;
                // The raw INI integers are cast to ScanDir and UserSet without a range check.
                s.scanDirection = (ScanDir)sd;
                s.sensorLineNum = 256;
                s.triggerRescalerRate = 1f;
                s.userSet = (UserSet)userSet;
                s.vertFlip = vertFlip != 0;
                s.yOffset = yOffset;
                s.cameraInfo.cameraMode = CameraMode.HardwareTriggerCamera;
                s.cameraInfo.cameraType = CameraType.CoaxEuresysViewworks;
                s.cameraInfo.OutputImgSizeBytePP = 1;
                s.cameraInfo.serialNo = sn;
            }
            else
            {
                // The colour camera is described as a DalsaViewWorks camera with TDI on, and keeps
                // the default mode and offsets.
                s.cameraInfo.cameraType = CameraType.DalsaViewWorks;
                s.useTDI = true;
            }
            // Offsets, resolutions and RGB gain come from the config model for both camera types.
            s.xOffset = t.XOffset;
            s.cameraInfo.cameraIndex = dev.Id;
            s.bitsPerPixel = bits;
            s.xResolution = t.XResolution;
            s.yResolution = t.YResolution;
            s.cameraInfo.TypeName = camType;
            s.RGBGain = t.RGBGain;
            return s;
        }

        /// <summary>The gray camera's setting for a mode, as ImagerServer.SwitchGrayCamMode builds it.</summary>
        private static CameraSetting GrayMode(bool isArea)
        {
            CameraSetting s = Setting(CameraTypeEnum.CAM_BLACK);
            // Area mode runs without TDI on software triggers with 256 sensor lines; line mode
            // uses TDI on hardware triggers with one line.
            s.useTDI = !isArea;
            s.cameraInfo.cameraMode = isArea ? CameraMode.SoftwareTriggerCamera : CameraMode.HardwareTriggerCamera;
            s.sensorLineNum = isArea ? 256 : 1;
            // Only area mode overrides the region: a 2320 by 256 window at offset 0 with 8 bits.
            // Line mode keeps the configured window and bit depth.
            if (isArea)
            {
                s.yResolution = 256;
                s.xOffset = 0;
                s.yOffset = 0;
                s.xResolution = 2320;
                s.bitsPerPixel = 8;
            }
            return s;
        }

        private static DevProxy OpenGray(CameraSetting setting)
        {
            // The setting and its cameraInfo are both handed to the proxy; callers still have to
            // call Connect after this Init.
            var proxy = new DevProxy("VCoaxlinkCamera", typeof(VCoaxlinkGrabber), null, setting, setting.cameraInfo);
            proxy.Init();
            return proxy;
        }

        /// <summary>Copies of the frames a camera raises, each with its width, height and type.</summary>
        private sealed class Frames
        {
            /// <summary>
            /// The list also serves as the monitor for Take and Wait.
            /// </summary>
            private readonly List<ImageEventData> _got = new List<ImageEventData>();

            public void Take(ImageEventData d)
            {
                lock (_got)
                {
                    // The pixels are cloned so the stored frame keeps the bytes it had when it was
                    // raised. The image info and type are stored as given.
                    _got.Add(new ImageEventData { data = (byte[])d.data.Clone(), imageInfo = d.imageInfo, imgType = d.imgType });
                    // Wakes a Wait that is blocked on the monitor, so it can recount at once
                    // instead of after its 100 ms slice.
                    Monitor.PulseAll(_got);
                }
            }

            /// <summary>
            /// Waits at most 10 s in all, re-checking on each pulse or every 100 ms. It then
            /// asserts the count and returns and clears everything collected. So Wait(2) followed
            /// by Wait(2) needs two more frames after the first batch.
            /// </summary>
            public List<ImageEventData> Wait(int count)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(10);
                lock (_got)
                {
                    while (_got.Count < count && DateTime.UtcNow < end)
                        Monitor.Wait(_got, 100);
                    // On failure the message reads, for example, "1 of 2 frames arrived".
                    Assert.True(_got.Count >= count, $"{_got.Count} of {count} frames arrived");
                    var got = _got.ToList();
                    _got.Clear();
                    return got;
                }
            }
        }

        [Fact]
        public void ColourCameraClosesAsShutDownClosesIt()
        {
            CameraSetting colour = Setting(CameraTypeEnum.CAM_WHITE);
            var proxy = new DevProxy("DalsaCamera", typeof(VDaslaTDICamera), null, colour);
            proxy.Init();
            Assert.True(proxy.Connect());
            Assert.True(proxy.Connected);
            // Closing through the ICamera interface alone must be enough to drop the proxy's
            // Connected flag.
            proxy.Get<ICamera>().CloseCamera();
            Assert.False(proxy.Connected);
        }

        [Fact]
        public void GrayCameraRejectsSettingsItCannotTake()
        {
            CameraSetting flipped = Setting(CameraTypeEnum.CAM_BLACK);
            // A vertical flip is the setting that makes Connect fail here; the grabber is still
            // reachable afterwards to try further settings directly.
            flipped.vertFlip = true;
            DevProxy proxy = OpenGray(flipped);
            try
            {
                // Connect opens the camera, the setting throws, the proxy reports the failure
                Assert.False(proxy.Connect());
                var grabber = proxy.Get<VCoaxlinkGrabber>();

                // Line mode at 16 bits and a line rate of 250001 are both rejected with messages
                // naming the problem. The last assert checks that the rejected rate was not
                // written to the camera's remote module.
                CameraSetting bits = GrayMode(false);
                bits.bitsPerPixel = 16;
                Assert.Contains("CameraBitsPerPixel = 16", Assert.ThrowsAny<Exception>(() => grabber.SetGrabberConfig(bits)).Message);

                CameraSetting fast = GrayMode(false);
                fast.lineRate = 250001;
                Assert.Contains("Invalid Line Rate", Assert.ThrowsAny<Exception>(() => grabber.SetGrabberConfig(fast)).Message);
                Assert.NotEqual(250001, grabber.Grabber.getIntegerRemoteModule("AcquisitionLineRate"));
            }
            finally
            {
                proxy.DisConnect();
            }
        }

        [Fact]
        public void GrayCameraLoadsItsUserSetAndGrabsInAreaMode()
        {
            CameraSetting area = GrayMode(true);
            // UserSet2 instead of the configured value shows that the setting, not the INI file,
            // picks the user set loaded at connect.
            area.userSet = UserSet.UserSet2;
            DevProxy proxy = OpenGray(area);
            try
            {
                Assert.True(proxy.Connect());
                var grabber = proxy.Get<VCoaxlinkGrabber>();
                Assert.Equal("UserSet2", grabber.Grabber.getStringRemoteModule("UserSetSelector"));
                // the configured milliseconds reach the camera in microseconds
                Assert.Equal(area.exposureTime * 1000f, grabber.GetExposureTime());

                // a listener may keep the frames it is handed
                var frames = new Frames();
                var kept = new List<byte[]>();
                grabber.ImageReceived += frames.Take;
                // This listener keeps the driver's own buffer rather than a copy; it must still
                // equal the first cloned frame.
                grabber.ImageReceived += d => { lock (kept) kept.Add(d.data); };
                grabber.StartRecord();
                List<ImageEventData> got = frames.Wait(2);
                lock (kept)
                    Assert.Equal(got[0].data, kept[0]);

                // another grabber on the shared GenTL closing leaves this one grabbing
                var other = new VCoaxlinkGrabber("VCoaxlinkCamera2", GrayMode(true), area.cameraInfo);
                other.Connect(1);
                other.DisConnect();
                frames.Wait(2);
                grabber.StopRecord();
            }
            finally
            {
                proxy.DisConnect();
            }
        }

        [Fact]
        public void AutofocusCoaxlinkCameraOpensGrabsAndCloses()
        {
            // The autofocus camera's size, bit depth and exposure in milliseconds come from its
            // own "AFCamera" section, not from a device tag.
            IniMgr.Get.GetIntFromConfig(Cam, "AFCamera", "xResolution", out int w);
            IniMgr.Get.GetIntFromConfig(Cam, "AFCamera", "yResolution", out int h);
            IniMgr.Get.GetIntFromConfig(Cam, "AFCamera", "CameraBitsPerPixel", out int bits);
            IniMgr.Get.GetIntFromConfig(Cam, "AFCamera", "ExposureTime", out int ms);
            var setting = new CameraSetting
            {
                cameraInfo = new CameraInfo { cameraType = CameraType.CoaxlinkGrabber, cameraMode = CameraMode.FreeRunCamera },
                xResolution = w,
                yResolution = h,
                bitsPerPixel = bits,
                exposureTime = ms,
                gain = 1,
                userSet = UserSet.UserSet1,
            };
            var proxy = new DevProxy("AFCamera", typeof(VAFCoaxlinkGrabber), null, setting, setting.cameraInfo);
            proxy.Init();
            try
            {
                Assert.True(proxy.Connect());
                ICamera cam = proxy.Get<ICamera>();
                Assert.Equal((w, h, ms * 1000f), (cam.XResolution, cam.YResolution, cam.GetExposureTime()));
                // A separate grabber opened on the shared GenTL at index 0 reads the remote
                // UserSetSelector. The using block disposes it before grabbing starts.
                using (var look = new Euresys.EGrabberCallbackMultiThread(VAFCoaxlinkGrabber.ShareGenTL, 0))
                    Assert.Equal("UserSet1", look.getStringRemoteModule("UserSetSelector"));
                var frames = new Frames();
                var kept = new List<byte[]>();
                cam.ImageReceived += frames.Take;
                cam.ImageReceived += d => { lock (kept) kept.Add(d.data); };
                cam.StartRecord();
                List<ImageEventData> got = frames.Wait(2);
                // Each frame is w times h bytes, so the autofocus grabber hands out one byte per
                // pixel.
                Assert.All(got, f => Assert.Equal(w * h, f.data.Length));
                lock (kept)
                    Assert.Equal(got[0].data, kept[0]);

                // a second autofocus grabber closing leaves this one grabbing
                var other = new VAFCoaxlinkGrabber("AFCamera2", setting, setting.cameraInfo);
                other.Connect(1);
                other.DisConnect();
                frames.Wait(2);
                cam.StopRecord();
            }
            finally
            {
                proxy.DisConnect();
            }
            // Checked after DisConnect in finally, so the flag drops even when the grabbing
            // asserts pass.
            Assert.False(proxy.Connected);
        }

        [Fact]
        public void AutofocusDvpCameraOpensByUserIdAndFillsItsCycleBuffer()
        {
            // as AFImageMgr.Init, Connect and its focus and trigger threads use it
            var cam = new CameraDVP2();
            // Init comes before Connect, which opens the camera by its user id string.
            cam.Init();
            cam.Connect("UD00300000018");
            try
            {
                // The window offsets and size come from AFInfoMgrHelper, and the result checks
                // below compare against the same FovW and FovH.
                cam.SetCameraSetting(new AFCameraSetting
                {
                    userId = "UD00300000018",
                    SoftTrigger = true,
                    rOffset = AFInfoMgrHelper.Get.ROffset,
                    cOffset = AFInfoMgrHelper.Get.COffset,
                    rows = AFInfoMgrHelper.Get.FovH,
                    cols = AFInfoMgrHelper.Get.FovW,
                    exposureTime = 12000.0f,
                    gain = 1,
                });
                // Clears the cycle buffer so that only frames from the triggers below are read.
                cam.CheckCycle.Reset();
                var got = new List<byte[]>();
                DateTime end = DateTime.UtcNow.AddSeconds(10);
                // Each pass triggers once, checks the busy refusal, then polls the cycle buffer
                // every 5 ms. The loop runs until two frames arrive or the shared 10 s deadline
                // passes.
                while (got.Count < 2 && DateTime.UtcNow < end)
                {
                    cam.SoftTrigger(new AFImageInfo());
                    // a second trigger while the frame is exposing finds the camera busy
                    Assert.Equal("相机忙碌...", Assert.ThrowsAny<Exception>(() => cam.SoftTrigger(new AFImageInfo())).Message);
                    AFImagerResult res = null;
                    while (res == null && DateTime.UtcNow < end)
                    {
                        Thread.Sleep(5);
                        cam.CheckCycle.TryGet(out res);
                    }
                    Assert.NotNull(res);
                    Assert.Equal((AFInfoMgrHelper.Get.FovW, AFInfoMgrHelper.Get.FovH), (res.imageInfo.w, res.imageInfo.h));
                    got.Add((byte[])res.pDat.Clone());
                }
                Assert.Equal(AFInfoMgrHelper.Get.FovW * AFInfoMgrHelper.Get.FovH, got[0].Length);
                // More than ten distinct byte values and two unequal frames show the camera
                // returns patterned images that change between triggers.
                Assert.True(got[0].Distinct().Count() > 10);
                Assert.NotEqual(got[0], got[1]);
            }
            finally
            {
                cam.DisConnect();
            }

            // a camera that is not attached does not open
            Assert.Equal("Open the device failed!", Assert.ThrowsAny<Exception>(() => cam.Connect("UD00000000000")).Message);
        }
    }
}
