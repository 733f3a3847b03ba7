
/*
 * Holds the autofocus modes, the two chip sizes and the fixed names of valves, pumps, switches,
 * analog inputs, thresholds and devices that other code refers to by string.
 */
namespace BelteVik.Instrument.Helper
{
    //AF mode
    public enum OmicsAFMode
    {
        AFMode_Off,
        AFMode_Sample_ExtOfField,
        AFMode_Sample_CurveFit,
        AFMode_Reflection,
    }

    /// <summary>
    /// ChipSizeType_Undefine is 2, after S13 at 0 and S6 at 1.
    /// </summary>
    public enum ChipSizeType
    {
        ChipSizeType_S13,
        ChipSizeType_S6,
        ChipSizeType_Undefine
    }

    /// <summary>
    /// Const values are copied into each place they are used, so changing one alters every name
    /// passed from it while the identifiers stay the same.
    /// </summary>
    public static class ControlNameDefine
    {
        public const string SyringSourceValveName = "SyringSourceValve";
        public const string TrayDrainPumpName = "TrayDrainPump";
        public const string WasteSuctionPumpName = "WasteSuctionPump";
        /// <summary>
        /// The string value, not the constant's identifier, is what callers pass, so its spelling
        /// must stay as it stands.
        /// </summary>
        public const string S6StageVacuumPumpName = "S6VacummPump";
        public const string S6StageVacuumValveName = "S6VacummValve";
        public const string S13StageVacuumPumpName = "S13VacummPump";
        public const string S13StageVacuumValveName = "S13VacummValve";
        public const string WasteSwitchInputName = "WasteSwitch";
        public const string PureWaterSwitchInputName = "PureWaterSwitch";
        public const string ReagentSwitchInputName = "ReagentSwitch";
        public const string S6VacuumValueAnalogInputName = "S6VacuumAnalogInput";
        public const string S13VacuumValueAnalogInputName = "S13VacuumAnalogInput";

        public const string S6BlockageDetectThreshOldName = "S6BlockageDetectThreshOld";
        public const string S13BlockageDetectThreshOldName = "S13BlockageDetectThreshOld";
        public const string S6AdsorptionThreshOldName = "S6AdsorptionThreshOld";
        public const string S13AdsorptionThreshOldName = "S13AdsorptionThreshOld";
        /// <summary>
        /// These two are integer positions, not names: 0 for in and 1 for out.
        /// </summary>
        public const int SyringPumpSwitchInPos = 0;
        public const int SyringPumpSwitchOutPos = 1;

        public const string Stage_1_Name = "STAGE-1";
        public const string AFTargetName = "AFTarget";
        public const string AFMinVoltageName = "AFMinVoltage";

        public const string ACSName = "ACS";
        public const string CNILaserName = "CNILaser";

        public const string MC600Name = "MC600";
        public const string SCLEDName = "SCLED";

        public const string SPName = "SP";


        public const string SMC304Name = "SMC304";
        public const string CameraName = "Camera";
    }
}
