/*
 * Shared device enums: board revisions, CNI command channels, command types, errors and status,
 * general device status, pump, SBC and valve error codes, signal polarity, and the LED and unit
 * states parsed by the serial LED driver.
 */
namespace BelteVik.Control.Interface
{
    /// <summary>
    /// The values follow declaration order, not the revision names, so V2 is 2 and V01_1 is 3.
    /// </summary>
    public enum BoardTypeEnum : int
    {
        V1 = 0,
        V01 = 1,
        V2 = 2,
        V01_1 = 3,
    }

    /// <summary>
    /// Nine channels, numbered 0 to 8, in three groups of three (SetPower, Switch, Status), each
    /// group covering 488, 532 and 638. Unkown is -1, which lies outside that range.
    /// </summary>
    public enum CNICmdChannel : int
    {
        CCNICmdChannel_SetPower488 = 0,
        CNICmdChannel_SetPower532 = 1,
        CNICmdChannel_SetPower638 = 2,
        CNICmdChannel_Switch488 = 3,
        CNICmdChannel_Switch532 = 4,
        CNICmdChannel_Switch638 = 5,
        CNICmdChannel_Status488 = 6,
        CNICmdChannel_Status532 = 7,
        CNICmdChannel_Status638 = 8,
        CNICmdChannel_Unkown = -1,
    }

    public enum CNICmdType : int
    {
        CNICmdType_Read = 0,
        CNICmdType_Write = 1,
    }

    public enum CNIErrType : int
    {
        CNIErrType_OK = 0,
        CNIErrType_CheckErr = 1,
        CNIErrType_MissData = 2,
        CNIErrType_FrameHeadOrTailErr = 3,
        CNIErrType_DataSizeErr = 4,
        CNIErrType_Other = 5,
    }

    public enum CNILaserColorChannel : int
    {
        CNILaserColorChannel_Blue = 0,
        CNILaserColorChannel_Green = 1,
        CNILaserColorChannel_Red = 2,
    }

    /// <summary>
    /// Opened is 0 and Closed is 1, so a nonzero value does not mean open.
    /// </summary>
    public enum CNILaserStatus : int
    {
        CNILaserStatus_Opened = 0,
        CNILaserStatus_Closed = 1,
        CNILaserStatus_Unkown = -1,
    }

    public enum DeviceStatusEnum : int
    {
        Unknown = 0,
        Normal = 1,
        Suspect = 2,
        Failed = 3,
    }

    /// <summary>
    /// No member has the value 1.
    /// </summary>
    public enum DeviceType : int
    {
        SelectionVavle = 0,
        SyringPump = 2,
    }

    public enum EncoderType : int
    {
        EncoderType_L = 0,
        EncoderType_R = 1,
    }

    public enum IlluminationColor : int
    {
        None = 0,
        Green = 1,
        Red = 2,
        All = 3,
    }

    /// <summary>
    /// NoError is 0, then come the odd codes 1 to 19, then consecutive codes 20 to 26, and
    /// OtherError is 99.
    /// </summary>
    public enum PumpErrCodeEnum : int
    {
        NoError = 0,
        InitError = 1,
        ParaError = 3,
        SwitchError = 5,
        AspirateError = 7,
        DispenseError = 9,
        MatchError = 11,
        TargetError = 13,
        PosError = 15,
        Timeout = 17,
        UnkownDevice = 19,
        DisconnectError = 20,
        HomeError = 21,
        GetPlungerPosError = 22,
        GetVersionError = 23,
        AbortError = 24,
        SetPlungerPosError = 25,
        SetSpeedError = 26,
        OtherError = 99,
    }

    /// <summary>
    /// There is no member with the value 0, so default(SBCErrorEnum) has no name.
    /// </summary>
    public enum SBCErrorEnum : int
    {
        ConnectError = 1,
        DisconnectError = 2,
        RetreiveBoardInfoError = 3,
        RetreiveBoardIDError = 4,
        GetInputPinError = 5,
        SetInputPinError = 6,
        Other = 99,
    }

    public enum SelectorValveTypeEnum : int
    {
        Idex = 0,
        Vici = 1,
        Tecan = 2,
    }

    public enum SignalPolarity : int
    {
        ActiveLow = 0,
        ActiveHigh = 1,
    }

    /// <summary>
    /// On is 0 and Off is 1. The LED driver returns Unkown for any other reply and for any
    /// exception.
    /// </summary>
    public enum USHIOStatusLed : int
    {
        USHIOStatusLed_On = 0,
        USHIOStatusLed_Off = 1,
        USHIOStatusLed_Unkown = -1,
    }

    /// <summary>
    /// Each value equals the digit reply that the LED driver maps to it, so reply "5" gives
    /// QuadWhite. -1 covers every other reply.
    /// </summary>
    public enum USHIOStatusUnit : int
    {
        USHIOStatus_White = 1,
        USHIOStatus_Red = 2,
        USHIOStatus_Green = 3,
        USHIOStatus_Blue = 4,
        USHIOStatus_QuadWhite = 5,
        USHIOStatus_LensedWhite = 6,
        USHIOStatus_Ultra = 7,
        USHIOStatus_Unkown = -1,
    }

    /// <summary>
    /// Odd codes run from 1 to 9, then consecutive codes from 10 to 12, and Other is 99.
    /// </summary>
    public enum ValveErrorCodeEnum : int
    {
        NoError = 0,
        InitError = 1,
        ParaError = 3,
        GetPosError = 5,
        GoPosError = 7,
        UnkownDevice = 9,
        DisconnectError = 10,
        GetVersionError = 11,
        HomeError = 12,
        Other = 99,
    }

    public enum ValveIndexEnum : int
    {
        ValveChipA = 0,
        ValveChipB = 1,
    }
}
