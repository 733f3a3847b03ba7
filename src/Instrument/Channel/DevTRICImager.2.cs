using DataModels;
using BelteVik.Control.Channel;
using BelteVik.Control.Device;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Control.Impl.Device.Camera;

namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// TRIC channel: slider positions, the green channel of the laser and the TRIC camera.
    /// </summary>
    class DevTRICImager : ChannelOperatorBase
    {
        public DevTRICImager()
        {
        }

        override public IChannelStatusOper StatusOper { get { return new TRICStatusChannel(); } }
        override public IChannelLightOper LightOper { get { return new LightDevTRIC(); } }
        override public IChannelCameraOper CameraOper { get { return new CameraDevTRIC(); } }
    }
}
