/*
 * Gives a channel's camera type and its camera info.
 */
using DataModels;

namespace BelteVik.Instrument.Channel
{
    public interface IChannelCameraOper
    {
        CameraTypeEnum GetCamTypeIndex();

        ChannelCameraInfo GetCamInfo();
    }
}
