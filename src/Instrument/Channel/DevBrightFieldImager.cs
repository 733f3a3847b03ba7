using BelteVik.Helper.Config;

namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Create the DevBrightField channel
    /// </summary>
    public class DevBrightFieldImager : ChannelOperatorBase
    {
        /// <summary>
        /// Create imager of bright field channel
        /// </summary>
        public DevBrightFieldImager()
        {
            // Bright field uses the colour line-scan camera rather than the TDI camera.
            SetCameraOper(new CamDevLineScanColor());

            SetLightOper(new LightDevBrightField());

            // Reading the slider positions from configuration happens when this imager is built.
            SetStatusOper(new BrightFieldStatusChannel());
        }
    }
}
