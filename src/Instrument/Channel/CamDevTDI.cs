/*
 * Reports fixed sensor data for the BaslerTDI camera type, which the Cy5, FITC, preview and TRIC
 * imagers use.
 */
namespace BelteVik.Instrument.Channel
{
    public class CamDevTDI : IChannelCameraOper
    {
        public ChannelCameraInfo GetCamInfo()
        {
            // A new value is built on each call: 4064 by 256 pixels at 12 bits.
            return new ChannelCameraInfo()
            {
                PixleSize = 5,
                PixelBitCount = 12,
                SensorWidth = 4064,
                SensorHeight = 256
            };
        }

        public DataModels.CameraTypeEnum GetCamTypeIndex()
        {
            return DataModels.CameraTypeEnum.CameraType_BaslerTDI;
        }
    }
}
