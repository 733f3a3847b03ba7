using System;
using System.Linq;
using BelteVik.Instrument;
using BelteVik.Instrument.Channel;
using DataModels;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one named collection one after another, so these tests never
    /// share the instrument with another class in the collection concurrently.
    /// </summary>
    [Collection("Instrument")]
    public class ChannelTests
    {
        /// <summary>
        /// Positions are rounded to three places so that they compare exactly with the expected
        /// doubles, including ones passed as floats.
        /// </summary>
        private static double[] Sliders() => new[] { "X", "Y", "Z", "T" }.Select(a => Math.Round(Instrument.Mc600.Axes[a].Position, 3)).ToArray();

        /// <summary>Light state as the stand-ins hold it: the LED, then the blue, green and red laser.</summary>
        private static bool[] Lights() => new[] { Instrument.Led.On }.Concat(Instrument.Laser.On).ToArray();

        /// <summary>
        /// The last argument indexes the Lights array: 0 is the LED, and 1 to 3 are the lasers in
        /// order.
        /// </summary>
        [Theory]
        // slider positions of MultiOmicsChannel.cfg (BrightField's fourth slider is fixed at -2), and the light
        [InlineData(ChannelType.ChannelType_BrightField, new[] { 2.0, 3, 4, -2 }, 0)]
        [InlineData(ChannelType.ChannelType_FITC, new[] { 6.0, 7, 1, 8 }, 1)]
        [InlineData(ChannelType.ChannelType_AF488, new[] { 6.0, 9, 1, 5 }, 2)]
        [InlineData(ChannelType.ChannelType_Cy5, new[] { 6.0, 7, 1, 8 }, 3)]
        [InlineData(ChannelType.ChannelType_Preview, new[] { 2.0, 3, 1, 8 }, 0)]
        public void SwitchMovesTheSlidersAndDrivesTheChannelsLight(ChannelType channel, double[] sliders, int light)
        {
            OmicsDevice unit = Instrument.Unit;
            ChannelMgr.Get.SwitchChannel(channel);
            Assert.Equal(sliders, Sliders());

            ChannelMgr.Get.LightOn();
            // Exactly one light must be on. For example, light 2 gives false, false, true, false.
            Assert.Equal(Enumerable.Range(0, 4).Select(i => i == light), Lights());
            ChannelMgr.Get.SetPower(37.8);
            // 37.8 arrives as 37, so the power is cut to a whole number, not rounded to 38.
            Assert.Equal(37, light == 0 ? Instrument.Led.Intensity : Instrument.Laser.Power[light - 1]);
            ChannelMgr.Get.LightOff();
            Assert.Equal(new bool[4], Lights());
        }

        [Fact]
        public void GivenPositionsReplaceTheConfiguredOnes()
        {
            OmicsDevice unit = Instrument.Unit;
            try
            {
                ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_Cy5, new[] { 1.5f, -2.5f, 3f, 4f });
                Assert.Equal(new[] { 1.5, -2.5, 3, 4 }, Sliders());
                // a position list of another length keeps the ones in use
                ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_FITC);
                // The Cy5 sliders return to 1.5, -2.5, 3, 4 even though FITC moved them. The
                // positions given earlier are remembered for Cy5, and a list of one value does not
                // replace them.
                ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_Cy5, new[] { 9f });
                Assert.Equal(new[] { 1.5, -2.5, 3, 4 }, Sliders());
            }
            finally
            {
                // Given positions persist, so Cy5's configured 6, 7, 1, 8 are put back for later
                // tests.
                ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_Cy5, new[] { 6f, 7f, 1f, 8f });
            }
        }

        [Fact]
        public void ChannelsDescribeTheirCamera()
        {
            OmicsDevice unit = Instrument.Unit;
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_BrightField);
            ChannelCameraInfo color = ChannelMgr.Get.GetCamInfo();
            // BrightField uses the colour camera at 8192 by 2 and 8 bits; FITC uses the gray TDI
            // camera at 4064 by 256 and 12 bits.
            Assert.Equal((CameraTypeEnum.CAM_WHITE, 8192, 2, 8), (ChannelMgr.Get.GetCamTypeIndex(), color.SensorWidth, color.SensorHeight, color.PixelBitCount));
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_FITC);
            ChannelCameraInfo tdi = ChannelMgr.Get.GetCamInfo();
            Assert.Equal((CameraTypeEnum.CAM_BLACK, 4064, 256, 12), (ChannelMgr.Get.GetCamTypeIndex(), tdi.SensorWidth, tdi.SensorHeight, tdi.PixelBitCount));
        }

        [Fact]
        public void StatusOperatorsReportReadyButCy5Cannot()
        {
            Assert.Equal(SwitchStatusInfo.SwitchStatus_Ready, new DevFITCImager().StatusOper.WaitSwitchStatusDone());
            Assert.Equal(SwitchStatusInfo.SwitchStatus_Ready, new DevBrightFieldImager().StatusOper.WaitSwitchStatusDone());
            // Only the Cy5 imager's status operator refuses, with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new DevCy5Imager().StatusOper.WaitSwitchStatusDone());
        }

        [Fact]
        public void UnknownChannelClearsTheSelectionAndNoUnitMeansNoMove()
        {
            OmicsDevice unit = Instrument.Unit;
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_FITC);
            // A failed switch also clears the current imager, which is why LightOn then throws.
            var ex = Assert.Throws<Exception>(() => ChannelMgr.Get.SwitchChannel((ChannelType)99));
            Assert.Equal("Invalid DevImagerName:99", ex.Message);
            Assert.Equal("CurDevImager is null", Assert.Throws<Exception>(() => ChannelMgr.Get.LightOn()).Message);

            // with the unit disconnected and dropped, a switch leaves the sliders where they are
            double[] before = Sliders();
            // Once the unit is disconnected, the BrightField switch succeeds without moving any
            // slider.
            OmicsMgr.Get.DisConnect(Instrument.UnitId);
            ChannelMgr.Get.SwitchChannel(ChannelType.ChannelType_BrightField);
            Assert.Equal(before, Sliders());
        }
    }
}
