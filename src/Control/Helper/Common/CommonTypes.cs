/*
 * Shared enums and delegates for analog status, pin edges, run status callbacks and the SP and SV
 * operation kinds.
 */
namespace BelteVik.Control.Helper.Common
{
    public enum AnalogValueStatusEnum : int
    {
        Undefined = 0,
        InRange = 1,
        OutOfRange = 2,
        Error = 3,
    }

    public delegate void DelegateRunStatusStrHandler(string result);

    public enum PinChangeEnum : int
    {
        Undefined = 0,
        RisingEdge = 1,
        FallingEdge = 2,
    }

    public delegate void RunStatusReset();

    /// <summary>
    /// Each value is a separate bit, from 1 up to 32, while SVOperType simply counts 1 and 2.
    /// </summary>
    public enum SPOperType : int
    {
        SPOper_Home = 1,
        SPOper_Switch = 2,
        SPOper_Dispense = 4,
        SPOper_Aspirate = 8,
        SPOper_WaitPump = 16,
        SPOper_DispenseAll = 32,
    }

    public enum SVOperType : int
    {
        SVOper_Home = 1,
        SVOper_Goto = 2,
    }
}
