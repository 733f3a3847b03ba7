/*
 * Camera enums for channel, error code, trigger mode, camera selection, hardware kind and user
 * set, each with explicit int values.
 */
namespace BelteVik.Control.Interface
{
    public enum CameraChannels : int
    {
        Channel0 = 0,
        Channel1 = 1,
    }

    /// <summary>
    /// NoError is 0, the failure codes are the odd numbers 1 to 9, and OtherError is 99.
    /// </summary>
    public enum CameraErrorCodeEnum : int
    {
        NoError = 0,
        InitError = 1,
        ParaError = 3,
        HardError = 5,
        Disconnect = 7,
        UnhandleError = 9,
        OtherError = 99,
    }

    public enum CameraMode : int
    {
        FreeRunCamera = 0,
        HardwareTriggerCamera = 1,
        SoftwareTriggerCamera = 2,
    }

    /// <summary>
    /// Both is 3, the sum of Cam1 and Cam2.
    /// </summary>
    public enum CameraOption : int
    {
        None = 0,
        Cam1 = 1,
        Cam2 = 2,
        Both = 3,
    }

    /// <summary>
    /// The values are powers of two rather than consecutive numbers.
    /// </summary>
    public enum CameraType : int
    {
        PcoEdge = 2,
        CoaxlinkGrabber = 4,
        CoaxEuresysViewworks = 8,
        DalsaViewWorks = 16,
    }

    public enum UserSet : int
    {
        Default = 0,
        UserSet1 = 1,
        UserSet2 = 2,
        UserSet3 = 3,
        UserSet4 = 4,
    }
}
