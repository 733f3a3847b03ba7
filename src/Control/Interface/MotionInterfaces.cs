/*
 * Motion contracts. IAxisMotion and its engineer extension work on arrays of LogicAxis, and
 * IAxisMotionNew on LogicAxisNew, with per-call timeouts and an optional wait. Profile and
 * soft-limit interfaces set per-axis dynamics and limits. IACSControl moves by optional X, Y and Z
 * values and inherits the focus-map members. IStepScan holds step-scan settings.
 */
using System.Collections.Generic;

namespace BelteVik.Control.Interface
{
    public interface IACSControl : IMapAutoFocus
    {
        /// <summary>
        /// Each coordinate defaults to null, so a call such as MoveTo(acsZ: 1.5) leaves X and Y as
        /// null.
        /// </summary>
        void MoveTo(double? acsX = null, double? acsY = null, double? acsZ = null);
        void Halt(LogicAxis axis);
        double[] GetACSPositon();
        void GetACSPosition(out double posX, out double posY, out double posZ);
        /// <summary>
        /// All three flags default to false, so Home() with no arguments passes false for every
        /// axis.
        /// </summary>
        void Home(bool x = false, bool y = false, bool z = false);
        void EnableAF(bool enalbe);
        void GetAFPara(out double AFDiv, out double AFSum, out double AFDiff);
    }

    public interface IAutoFocus
    {
        /// <summary>
        /// IAutoFocusNew repeats this EnableAF signature and IsAFEnabled without the tuning
        /// properties, so one public method can satisfy both interfaces.
        /// </summary>
        void EnableAF(bool enabled, bool useDefaults = false);
        bool IsAFEnabled { get; }
        double AFSignal { get; }
        double AFSum { get; }
        double AFDiff { get; }
        double AFTarget { get; set; }
        double AFDeadband { get; set; }
        double AFGain { get; set; }
        int AFPolarity { get; set; }
        double AFMinVoltage { get; set; }
        double AFGain2 { get; set; }
        double AFLevel2 { get; set; }
    }

    public interface IAutoFocusNew
    {
        void EnableAF(bool enabled, bool useDefaults = false);
        bool IsAFEnabled { get; }
    }

    public interface IMapAutoFocus
    {
        bool MapAF { get; }
        void EnableMapAF(bool enabled = true);
        /// <summary>
        /// scnt defaults to 200 when it is omitted.
        /// </summary>
        void SetMap(float sy0, float syn, float defaultZS0, float defaultZSN, float[] sarr, int scnt = 200);
        double GetTargetPos();
    }

    public interface IAxisMotion
    {
        bool IsHomed(LogicAxis[] axis);
        void Home(LogicAxis[] axis);
        void MoveAxisTo(LogicAxis[] axis, double[] posAbsolute_mm, double speed = 0d);
        void MoveAxisRelative(LogicAxis[] axis, double[] distance_mm);
        void WaitForMotionEnd(LogicAxis[] axis, int timeout_ms);
        void WaitForMotionEnd(LogicAxis[] axis);
        /// <summary>
        /// params lets callers list axes directly, as in GetAxisFeedbackPosition(LogicAxis.X,
        /// LogicAxis.Z). Halt takes its axes the same way.
        /// </summary>
        double[] GetAxisFeedbackPosition(params LogicAxis[] axis);
        void EnableAxis(LogicAxis[] axis);
        bool[] IsAxisEnabled(LogicAxis[] axis);
        bool[] IsAxisHomed(LogicAxis[] axis);
        void DisableAxis(LogicAxis[] axis);
        void Halt(params LogicAxis[] axis);
        void MoveToLoadPosition();
        bool IsAtLoadPosition();
    }

    public interface IAxisMotionEngineer : IAxisMotion
    {
        /// <summary>
        /// The single pulse takes an int width_msec, while ConfigurePEG takes pulseWidth_ms as a
        /// double.
        /// </summary>
        void SinglePEGPulse(int width_msec);
        void ConfigurePEG(LogicAxis axis, double startPoint, double endPoint, double interval, double pulseWidth_ms);
        void EnablePEG(LogicAxis axis);
        void DisablePEG(LogicAxis axis);
        Dictionary<string, double> LoadPosition { get; }
        string[] GetMotorStateStrings(LogicAxis[] axis);
    }

    public interface IAxisMotionNew
    {
        void SetSpeed(LogicAxisNew[] axis, float[] speed);
        void SetAcc(LogicAxisNew[] axis, float[] speed);
        /// <summary>
        /// GoHome and GoHomeEx default to a timeout of 100000, MoveTo and MoveToEx to 60000, and
        /// Halt to 3000. waitDone defaults to true.
        /// </summary>
        void GoHome(LogicAxisNew[] axis, int timeout = 100000, bool waitDone = true);
        void GoHomeEx(LogicAxisNew[] axis, int timeout = 100000, bool waitDone = true);
        /// <summary>
        /// One Dis value is passed for the whole axis array. Direction defaults to Negative and
        /// move type to absolute.
        /// </summary>
        void MoveTo(LogicAxisNew[] axis, double Dis, MCMoveDirection mvDir = MCMoveDirection.MCMoveDirection_Negative, int timeout = 60000, bool waitDone = true, MCMoveType mvType = MCMoveType.MCMoveType_Abs);
        void MoveToEx(LogicAxisNew[] axis, double Dis, MCMoveDirection mvDir = MCMoveDirection.MCMoveDirection_Negative, int timeout = 60000, bool waitDone = true, MCMoveType mvType = MCMoveType.MCMoveType_Abs);
        void Halt(LogicAxisNew[] axis, int timeout = 3000);
        void GetPosition(LogicAxisNew[] axis, out double[] poss);
    }

    public interface IAxisMotionProfile
    {
        void SetVelocity(LogicAxis[] axis, double[] vel_mmPerSec);
        void SetAcceleration(LogicAxis[] axis, double[] accel_mmPerSecSquared);
        void SetJerk(LogicAxis[] axis, double[] jerk_mmPerCubicSec);
        double[] GetVelocity(LogicAxis[] axis);
        double[] GetAcceleration(LogicAxis[] axis);
        double[] GetJerk(LogicAxis[] axis);
    }

    public interface IAxisSoftLimit
    {
        void SetSoftLimit(LogicAxis[] axis, SoftwareLimit[] limit_mm);
        SoftwareLimit[] GetSoftLimit(LogicAxis[] axis);
    }

    public interface IStepScan
    {
        double ScanStepX_mm { get; set; }
        double ScanStepY_mm { get; set; }
        double ScanStepZ_mm { get; set; }
        double ScanStepFocusOffset_v { get; set; }
        List<GlueDotPos> GlueDots { get; set; }
        bool ScanEnabled { get; set; }
        bool ScanStepFocusEnabled { get; set; }
        void WaitForStepDone();
    }
}
