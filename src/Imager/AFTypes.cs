/*
 * Holds the imager connection states, the peg types, the image-processing functions and the
 * autofocus result callback type.
 */
namespace BelteVik.Imager
{
    ///status for imager
    internal enum RunningStatus
    {
        RunningStatus_Disconnect,
        RunningStatus_Connected,
        RunningStatus_Work,
        RunningStatus_Exception
    }

    public enum PegType
    {
        PegType_P,
        RegType_R,
        RegType_TW
    }

    public enum ImageProcessFunc
    {
        ImageProcessFunc_Unuse,
        /// <summary>
        /// Unuse takes 0 by default and Sobel is set to 0 as well, so both names share one value
        /// and Lap becomes 1.
        /// </summary>
        ImageProcessFunc_Sobel = 0,
        ImageProcessFunc_Lap,
    }

    public delegate void AFImagerResultHandler(AFImagerResult result); //AF工作结果回调函数
}
