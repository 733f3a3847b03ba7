namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Create the DevCy5 channel
    /// </summary>
    public class DevCy5Imager : ChannelOperatorBase
    {
        /// <summary>
        /// Create the DevCy5 channel
        /// </summary>
        public DevCy5Imager()
        {
            // Cy5 shares the TDI camera with the other fluorescence channels.
            SetCameraOper(new CamDevTDI());

            SetLightOper(new LightDevCy5());

            // Slider positions are read from configuration here.
            SetStatusOper(new Cy5StatusChannel());
        }
    }
}
