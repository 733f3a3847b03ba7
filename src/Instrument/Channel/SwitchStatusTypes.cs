/*
 * Lists the error codes of a status switch and the states a switch can be in while waiting for it:
 * ready, switching or error.
 */
namespace BelteVik.Instrument.Channel
{
    public enum SwitchStatusErrCode
    {
        SwitchStatusErrCode_0,
        SwitchStatusErrCode_1,
        SwitchStatusErrCode_2,
        SwitchStatusErrCode_Unkown,
    }

    public enum SwitchStatusInfo
    {
        SwitchStatus_Ready,
        SwitchStatus_Switching,
        SwitchStatus_Err,
    }
}
