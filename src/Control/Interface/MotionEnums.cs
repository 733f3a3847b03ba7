/*
 * Motion enums: logical axes in two numberings, axis units, homing, move, origin and work modes,
 * reply and status codes, and scan directions.
 */
namespace BelteVik.Control.Interface
{
    public enum LogicAxis : int
    {
        X = 0,
        Y = 1,
        Z = 2,
        T = 3,
        XC = 4,
    }

    /// <summary>
    /// LogicAxis1 is 0, so the number in each name is one more than its value.
    /// </summary>
    public enum LogicAxisNew : int
    {
        LogicAxis1 = 0,
        LogicAxis2 = 1,
        LogicAxis3 = 2,
        LogicAxis4 = 3,
    }

    public enum MCAxisUnit : int
    {
        MCAxisUnit_mm = 0,
        MCAxisUnit_um = 1,
        MCAxisUnit_PP = 2,
        MCAxisUnit_deg = 3,
    }

    public enum MCHomeMode : int
    {
        MCHomeMode_ML = 1,
        MCHomeMode_SW = 2,
    }

    /// <summary>
    /// Postive is 0, so it is the enum's default value, although IAxisMotionNew's move methods
    /// default to Negative.
    /// </summary>
    public enum MCMoveDirection : int
    {
        MCMoveDirection_Postive = 0,
        MCMoveDirection_Negative = 1,
    }

    public enum MCMoveType : int
    {
        MCMoveType_Abs = 0,
        MCMoveType_Rel = 1,
    }

    public enum MCOriginMode : int
    {
        MCOriginMode_P = 0,
        MCOriginMode_N = 1,
    }

    public enum MCRespMsgType : int
    {
        MCRespMsgType_OK = 0,
        MCRespMsgType_Resp = 1,
    }

    public enum MCStageType : int
    {
        MCStageType_T = 0,
        MCStageType_R = 1,
    }

    public enum MCWorkState : int
    {
        MCWorkState_O = 0,
        MCWOrkState_C = 1,
    }

    public enum McStatus : int
    {
        McStatus_OK = 0,
        McStatus_ErrPara = 1,
        McStatus_ErrCmd = 2,
        McStatus_OthErr = 3,
    }

    public enum ScanDir : int
    {
        Forward = 0,
        Reverse = 1,
        LineIn = 2,
    }
}
