using System.Collections.Generic;

namespace DataModels
{
    /// <summary>
    /// Camera kinds. The names that stand for one camera share a value: CAM_BLACK is the gray TDI
    /// camera on the Coaxlink grabber (CAMERA.CFG CamType 1), CAM_WHITE the colour camera.
    /// </summary>
    public enum CameraTypeEnum : int
    {
        LineScan = 0,
        CAM_BLACK = 1,
        Gaf = CAM_BLACK,
        CameraType_BaslerTDI = CAM_BLACK,
        CAM_WHITE = 2,
        Ruber = CAM_WHITE,
        CameraType_PhotonMaxLineScanColor = CAM_WHITE,
    }

    public enum ScanTypeEnum : int
    {
        ContinueScan = 0,
        ST_SLICE3D = 1,
    }

    public enum ChannelType : int
    {
        ChannelType_BrightField = 0,
        ChannelType_FITC = 1,
        ChannelType_AF488 = 2,
        ChannelType_Cy5 = 3,
        ChannelType_Preview = 4,
    }

    /// <summary>
    /// One scan task: its rows, slices and Y direction, the camera, and where its images go.
    /// </summary>
    public class ScanTaskInfo
    {
        public string TaskId { get; set; }
        public int CycleNum { get; set; }
        public int sliceNumber { get; set; } = 1;
        public int rowCnt { get; set; }
        public int yunit { get; set; } = 1;
        public ScanTypeEnum scanType { get; set; }
        public CameraTypeEnum CameraType { get; set; }
        public string ChipNum { get; set; }
        public string SavePath { get; set; }
    }

    /// <summary>
    /// Image format of one camera type, handed in by the host through ConfigProxy.ReadCameraCfgs.
    /// </summary>
    public class CameraCfgModel
    {
        public CameraTypeEnum Name { get; set; }
        public int XResolution { get; set; }
        public int YResolution { get; set; }
        public int XOffset { get; set; }
        public int ExposureTime { get; set; }
        public float[] RGBGain { get; set; } = new float[] { 1, 1, 1 };
    }

    public class ACSPoint
    {
        public ACSPoint() { }

        public ACSPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class RectangleDb
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace DataModels.Enums
{
    public enum ImageTypeName : int
    {
        IMAGE_ROW = 0,
        TDI_Use = 1,
        TDI_And12 = 2,
    }
}
