namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Create the previewImager channel
    /// </summary>
    public class DevPreviewImager : ChannelOperatorBase
    {
        /// <summary>
        /// Create the previewImager channel
        /// </summary>
        public DevPreviewImager()
        {
            // Preview pairs the TDI camera with the bright-field light.
            SetCameraOper(new CamDevTDI());

            SetLightOper(new LightDevBrightField());

            // The status object gives preview its own slider positions.
            SetStatusOper(new PreViewStatusChannel());
        }
    }
}
