using DataModels;
using BelteVik.Control.Channel;
using BelteVik.Control.Device;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Control.Impl.Device.Camera;

namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Cy5 channel: slider positions, the red channel of the laser and the Cy5 camera.
    /// </summary>
    class DevCy5Imager : ChannelOperatorBase
    {
        public DevCy5Imager()
        {
        }

        override public IChannelStatusOper StatusOper { get { return new Cy5StatusChannel(); } }
        override public IChannelLightOper LightOper { get { return new LightDevCy5(); } }
        override public IChannelCameraOper CameraOper { get { return new CameraDevCy5(); } }
    }
}
