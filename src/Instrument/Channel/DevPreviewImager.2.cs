using DataModels;
using BelteVik.Control.Channel;
using BelteVik.Control.Device;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Control.Impl.Device.Camera;

namespace BelteVik.Instrument.Channel
{
    /// <summary>
    /// Preview channel: its own slider positions but the bright-field light and camera.
    /// </summary>
    class DevPreviewImager : ChannelOperatorBase
    {
        public DevPreviewImager()
        {
        }

        override public IChannelStatusOper StatusOper { get { return new PreViewStatusChannel(); } }
        override public IChannelLightOper LightOper { get { return new LightDevBrightField(); } } // *这里用明场光源
        override public IChannelCameraOper CameraOper { get { return new CameraDevBrightField(); } } //*这里预览用的明场
    }
}
