using DataModels;
using BelteVik.Control.Channel;
using BelteVik.Control.Device;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Control.Impl.Device.Camera;

namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Bright-field channel: slider positions, LED light and bright-field camera.
    /// </summary>
    class DevBrightFieldImager : ChannelOperatorBase
    {
        public DevBrightFieldImager()
        {
        }

        override public IChannelStatusOper StatusOper { get { return new BrightFieldStatusChannel(); } }
        override public IChannelLightOper LightOper { get { return new LightDevBrightField(); } }
        override public IChannelCameraOper CameraOper { get { return new CameraDevBrightField(); } }
    }
}
