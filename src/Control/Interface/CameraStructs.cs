/*
 * Plain data holders with public fields and no behavior. CameraInfo identifies a camera by index,
 * type, name and serial number. CameraSetting groups image and exposure values and links to a
 * CameraInfo. InvalidTriggerEventArgs derives from EventArgs without adding data.
 */
using System;

namespace BelteVik.Control.Interface
{
    public class CameraInfo
    {
        public int cameraIndex;
        public CameraMode cameraMode;
        public CameraType cameraType;
        public DataModels.CameraTypeEnum TypeName;
        public string Name { get; set; }
        public int OutputImgSizeBytePP;
        public string serialNo;
    }
    public class CameraSetting
    {

        /// <summary>
        /// The array length is not fixed by this class.
        /// </summary>
        public float[] RGBGain;
        /// <summary>
        /// A reference that stays null until assigned.
        /// </summary>
        public CameraInfo cameraInfo;
        public int bitsPerPixel;
        public float pixelSize;
        public int xResolution;
        public int yResolution;
        public int xOffset;
        public int yOffset;
        public int exposureTime;
        public float gain;
        public float gamma;
        public int exposureNum;
        public bool horizFlip;
        public bool vertFlip;
        public float blackLevel;
        public bool useTDI;
        public ScanDir scanDirection;
        public float triggerRescalerRate;
        public UserSet userSet;
        public int sensorLineNum;
        public int lineRate;
        public float digitalGain;
    }
    public class InvalidTriggerEventArgs : EventArgs
    {

    }
}
