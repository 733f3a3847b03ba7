/*
 * Reports fixed sensor data for the line-scan color camera type.
 */
namespace BelteVik.Instrument.Channel
{
    class CamDevLineScanColor : IChannelCameraOper
    {
        public ChannelCameraInfo GetCamInfo()
        {
            // A new value is built on each call: width 4096*2 = 8192 pixels by 2 rows, at 8 bits
            // and pixel size 7.
            return new ChannelCameraInfo()
            {
                PixleSize = 7,
                PixelBitCount = 8,
                SensorWidth = 4096 * 2,
                SensorHeight = 2
            };
        }

        public DataModels.CameraTypeEnum GetCamTypeIndex()
        {
            return DataModels.CameraTypeEnum.CameraType_PhotonMaxLineScanColor;
        }
    }
}
