using DataModels;
using BelteVik.Control.Channel;
using BelteVik.Control.Device;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Control.Impl.Device.Camera;

namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// FITC channel: slider positions, the blue channel of the laser and the FITC camera.
    /// </summary>
    class DevFITCImager : ChannelOperatorBase
    {
        public DevFITCImager()
        {
        }

        override public IChannelStatusOper StatusOper { get { return new FITCStatusChannel(); } }
        override public IChannelLightOper LightOper { get { return new LightDevFITC(); } }
        override public IChannelCameraOper CameraOper { get { return new CameraDevFITC(); } }
    }
}
