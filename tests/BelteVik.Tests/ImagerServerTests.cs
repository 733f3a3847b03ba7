/*
 * Drives the instrument's cameras through ImagerServer and checks the frames that reach an
 * observer. Observe first reads Instrument.Unit, which brings the unit up when it is down, and
 * then registers a new Frames observer. Each test then switches a channel, starts acquisition and
 * blocks in Frames.Next until enough frames arrive. Frames clones every frame under a lock and
 * wakes waiters with Monitor.PulseAll, so the test thread can wait on the camera threads. Each
 * test puts gains, trigger mode, observers or connection back in finally, and the "Instrument"
 * collection fixture shuts the instrument down after the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;
using BelteVik.Helper.Common.Utils;
using BelteVik.Imager;
using BelteVik.Instrument;
using BelteVik.Instrument.Channel;
using DataModels;
using DataModels.Enums;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>The cameras as ImagerServer opens them from CAMERA.CFG when the unit connects.</summary>
    [Collection("Instrument")]
    public class ImagerServerTests
    {
        /// <summary>An observer of the cameras' frames, as ImagerServer.AddObserver takes one.</summary>
        private sealed class Frames : IImagerObserver
        {
            /// <summary>
            /// The camera threads add to this list and the test thread waits on it; every access
            /// locks it, and it is also the monitor for Wait and PulseAll.
            /// </summary>
            private readonly List<ImageEventData> _got = new List<ImageEventData>();

            public string GetNotifyName() => "ImagerServerTests";

            public void ImageNotifyEvent(ImageEventData d)
            {
                lock (_got)
                {
                    // The bytes are cloned so a stored frame does not share the array that was
                    // handed to the observer.
                    _got.Add(new ImageEventData { data = (byte[])d.data.Clone(), imageInfo = d.imageInfo, imgType = d.imgType });
                    // Wakes any Next call that is waiting for its count.
                    Monitor.PulseAll(_got);
                }
            }

            public int Count { get { lock (_got) return _got.Count; } }

            /// <summary>Drops what came so far and waits for count new frames.</summary>
            public List<ImageEventData> Next(int count)
            {
                // Clearing first means only frames that arrive after this call count; Next(0)
                // therefore just empties the list and returns at once, because 0 < 0 is false.
                lock (_got)
                {
                    _got.Clear();
                    DateTime end = DateTime.UtcNow.AddSeconds(10);
                    // Monitor.Wait releases the lock for up to 100 ms so ImageNotifyEvent can add
                    // frames; after 10 seconds the loop gives up and the assert reports how many
                    // frames came.
                    while (_got.Count < count && DateTime.UtcNow < end)
                        Monitor.Wait(_got, 100);
                    Assert.True(_got.Count >= count, $"{_got.Count} of {count} frames arrived");
                    return _got.ToList();
                }
            }
        }

        private static Frames Observe()
        {
            // Reading Unit brings the instrument up first when it is down or has lost a serial
            // device.
            OmicsDevice unit = Instrument.Unit;
            var frames = new Frames();
            ImagerServer.Get.DelObserver(frames);
            ImagerServer.Get.AddObserver(frames);
            return frames;
        }

        [Fact]
        public void ColourCameraGrabsFreezesAndTakesItsWhiteBalance()
        {
            Frames frames = Observe();
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_BrightField);
            // 0 means the cameras were connected and configured.
            Assert.Equal(0, ImagerServer.Get.ConnectAndSetCfg());
            // Kept so its gains can be restored in finally.
            CameraSetting colour = ImagerServer.Get.CameraSettings.Single(s => s.cameraInfo.TypeName == CameraTypeEnum.CAM_WHITE);
            try
            {
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_WHITE);
                // Row frames are one byte per pixel, so each one is 8192 x 64 = 524,288 bytes.
                Assert.All(frames.Next(2), f => Assert.Equal((8192, 64, 8192 * 64, ImageTypeName.IMAGE_ROW), (f.imageInfo.Width, f.imageInfo.Height, f.data.Length, f.imgType)));

                // white balance: red of each G B / R G tile off, the rest kept
                colour.RGBGain = new float[] { 0, 1, 1 };
                // The gains are red, green and blue, so this zeroes red only, and acquisition is
                // started again with the new setting.
                ImagerServer.Get.SetColorCameraConfig(new[] { colour });
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_WHITE);
                byte[] wb = frames.Next(2).Last().data;
                // Pixel i lies at row i / 8192 and column i % 8192, and in the G B over R G tile
                // red sits on odd rows and even columns: i = 8192 (row 1, column 0) is red, and
                // 8193 is green.
                bool red(int i) => (i / 8192) % 2 == 1 && i % 2 == 0;
                Assert.True(wb.Where((b, i) => red(i)).All(b => b == 0));
                // More than a full row of the other pixels must still be lit, which shows the gain
                // did not blank the whole image.
                Assert.True(wb.Where((b, i) => !red(i)).Count(b => b > 0) > 8192);

                // After the stop, 100 ms lets frames still in flight arrive, Next(0) discards
                // them, and the count must then stay 0 for 300 ms.
                ImagerServer.Get.StopAcquire(CameraTypeEnum.CAM_WHITE);
                Thread.Sleep(100);
                frames.Next(0);
                Thread.Sleep(300);
                Assert.Equal(0, frames.Count);
            }
            finally
            {
                // Restores equal gains even when an assert failed, so later grabs are not
                // colour-shifted.
                colour.RGBGain = new float[] { 1, 1, 1 };
                ImagerServer.Get.SetColorCameraConfig(new[] { colour });
                ImagerServer.Get.DelObserver(frames);
            }
        }

        [Fact]
        public void DisConnectClosesTheCamerasAndReConnectOpensThemAgain()
        {
            Frames frames = Observe();
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_BrightField);
            try
            {
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_WHITE);
                frames.Next(1);
                // DisConnect must end the stream, which is checked by the same drain-and-wait
                // steps used after StopAcquire.
                ImagerServer.Get.DisConnect();
                Thread.Sleep(100);
                frames.Next(0);
                Thread.Sleep(300);
                Assert.Equal(0, frames.Count);

                ImagerServer.Get.ReConnect();
                // A new observer is registered after ReConnect, and the grab must again give full
                // 8192-wide frames.
                frames = Observe();
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_WHITE);
                Assert.Equal(8192, frames.Next(2).Last().imageInfo.Width);
                ImagerServer.Get.StopAcquire(CameraTypeEnum.CAM_WHITE);

                // a colour camera that fails to open leaves the gray camera connected
                CameraSetting gray = ImagerServer.Get.CameraSettings.Single(s => s.cameraInfo.TypeName == CameraTypeEnum.CAM_BLACK);
                // After DisConnect, each Set...Config call opens its camera on its own.
                ImagerServer.Get.DisConnect();
                Assert.True(ImagerServer.Get.SetGrayCameraConfig(new[] { gray }));
                // This setting cannot be opened, so the call returns false while the gray camera
                // opened above stays usable.
                Assert.False(ImagerServer.Get.SetColorCameraConfig(new[] { new CameraSetting { cameraInfo = new CameraInfo { cameraType = (CameraType)99 } } }));
                frames = Observe();
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_BLACK);
                // In TDI mode the gray camera builds one line per trigger pulse, so 128 pulses
                // complete one 128-line frame.
                for (int line = 0; line < 128; line++)
                    StandIns.TriggerCable.Fire();
                frames.Next(1);
                ImagerServer.Get.StopAcquire(CameraTypeEnum.CAM_BLACK);
            }
            finally
            {
                ImagerServer.Get.DelObserver(frames);
                // ReConnect in finally brings both cameras back with their configured settings,
                // whichever step failed, for the tests that follow.
                ImagerServer.Get.ReConnect();
            }
        }

        [Fact]
        public void SoftTriggerGivesTheGrayCameraAFrameACall()
        {
            Frames frames = Observe();
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_FITC);
            string cfg = DevHelper.Get.CameraCfgName;
            // Soft triggering is tested with the hardware trigger off in the camera config;
            // finally writes 1 back.
            IniMgr.Get.SetIntToConfig(cfg, "Camera", "IsHardwareTrigger", 0);
            try
            {
                // With the hardware trigger off the server reports a simulated camera, and once 1
                // is written back it reports false.
                Assert.True(ImagerServer.Get.IsCameraSimulated);
                // area mode: the camera gives 10 frames a second of its own
                Assert.True(ImagerServer.Get.SwitchGrayCamMode(true));
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_BLACK);
                frames.Next(1);
                // Twenty soft triggers 25 ms apart take about half a second; each adds a frame on
                // top of the camera's own 10 a second, and Count also includes the frame from
                // Next(1). That is about 20 + 5 + 1, and the range 16 to 30 leaves room for
                // timing.
                for (int i = 0; i < 20; i++)
                {
                    Assert.True(ImagerServer.Get.SoftTrigger(CameraTypeEnum.CAM_BLACK));
                    Thread.Sleep(25);
                }
                Assert.InRange(frames.Count, 16, 30);
                ImagerServer.Get.StopAcquire(CameraTypeEnum.CAM_BLACK);
            }
            finally
            {
                IniMgr.Get.SetIntToConfig(cfg, "Camera", "IsHardwareTrigger", 1);
                Assert.False(ImagerServer.Get.IsCameraSimulated);
                // Without an argument the gray camera returns to TDI mode, as the last test shows.
                ImagerServer.Get.SwitchGrayCamMode();
                ImagerServer.Get.DelObserver(frames);
            }
        }

        [Fact]
        public void GrayCameraCalibratesAndSwitchesBetweenAreaAndTdi()
        {
            Frames frames = Observe();
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_FITC);
            try
            {
                // The dark frame, PRNU frame and DSNU load run first, and both modes must still
                // work after them.
                ImagerServer.Get.DoDarkFrame();
                ImagerServer.Get.DoPRNUFrame();
                ImagerServer.Get.LoadDSNU();

                // area mode: 2320 x 256 at 8 bits, timed by the camera
                Assert.True(ImagerServer.Get.SwitchGrayCamMode(true));
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_BLACK);
                ImageEventData area = frames.Next(1)[0];
                // Area frames are one byte per pixel, so the length is 2320 x 256 = 593,920.
                Assert.Equal((2320, 256, 2320 * 256, ImageTypeName.TDI_Use), (area.imageInfo.Width, area.imageInfo.Height, area.data.Length, area.imgType));
                ImagerServer.Get.StopAcquire(CameraTypeEnum.CAM_BLACK);

                // TDI mode: the configured 4064 x 128 at 12 bits, one line a trigger pulse
                Assert.True(ImagerServer.Get.SwitchGrayCamMode());
                ImagerServer.Get.StartAcquire(CameraTypeEnum.CAM_BLACK);
                // One pulse per line, so 128 pulses fill one frame.
                for (int line = 0; line < 128; line++)
                    StandIns.TriggerCable.Fire();
                ImageEventData tdi = frames.Next(1)[0];
                // 12-bit pixels take two bytes each, so the length is 4064 x 128 x 2 = 1,040,384
                // bytes.
                Assert.Equal((4064, 128, 4064 * 128 * 2, ImageTypeName.TDI_And12), (tdi.imageInfo.Width, tdi.imageInfo.Height, tdi.data.Length, tdi.imgType));
                ImagerServer.Get.StopAcquire(CameraTypeEnum.CAM_BLACK);
            }
            finally
            {
                ImagerServer.Get.DelObserver(frames);
            }
        }
    }
}
