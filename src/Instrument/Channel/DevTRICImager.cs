namespace BelteVik.Instrument.Channel
{
    ///<summary>
    /// Create the TRIC imager channel
    /// </summary>
    public class DevTRICImager : ChannelOperatorBase
    {
        ///<summary>
        /// Create the TRIC imager channel
        /// </summary>
        public DevTRICImager()
        {
            // TRIC uses the TDI camera.
            SetCameraOper(new CamDevTDI());

            SetLightOper(new LightDevTRIC());

            // A fresh status object is created for each imager.
            SetStatusOper(new TRICStatusChannel());
        }
    }
}
