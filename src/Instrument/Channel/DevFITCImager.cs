namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Create the FITC imager channel
    /// </summary>
    public class DevFITCImager : ChannelOperatorBase
    {
        /// <summary>
        /// Create the FITC imager channel
        /// </summary>
        public DevFITCImager()
        {
            // FITC uses the TDI camera like the other fluorescence channels.
            SetCameraOper(new CamDevTDI());

            SetLightOper(new LightDevFITC());

            // Each imager gets its own status object holding its own positions.
            SetStatusOper(new FITCStatusChannel());
        }
    }
}
