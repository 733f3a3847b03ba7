using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ACS.SPiiPlusNET;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;

namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// The X, Y, Z and T stage axes on the ACS SPiiPlus controller. Its settings are read from the
    /// device-config section named after the device: controller address and port, the controller
    /// axis of each logic axis (AxisX...), the profile set on connect (Vel_X, Acc_X, Jerk_X...),
    /// the homing buffer of each axis and its HomeParam (HomeBuffer_X, HomeVel_X, HomeOffset_X,
    /// HomeCommut_X, HomeStepOverIndex_X, HomeToIndex_X...), the load position, the PEG output and
    /// the autofocus defaults set on connect. Homing runs the axis's homing buffer; autofocus and
    /// map focus run in the controller and are driven through its variables.
    /// </summary>
    public class VACSControllerXYZ : DevBase, IAxisMotionEngineer, IAxisMotionProfile, IAutoFocus, IMapAutoFocus
    {
        private static readonly LogicAxis[] _StageAxes = { LogicAxis.X, LogicAxis.Y, LogicAxis.Z, LogicAxis.T };
        private static readonly string[] _AFParams = { "AFTarget", "AFDeadband", "AFGain", "AFPolarity", "AFMinVoltage", "AFGain2", "AFLevel2" };
        private const double _LoadTolerance_mm = 0.005;

        private Api _Api = null;
        private readonly Dictionary<LogicAxis, Axis> _Axes = new Dictionary<LogicAxis, Axis>();
        private readonly Dictionary<LogicAxis, HomeParam> _HomeParams = new Dictionary<LogicAxis, HomeParam>();
        /// <summary>Axes whose homing was started and not yet waited for.</summary>
        private readonly HashSet<LogicAxis> _Homing = new HashSet<LogicAxis>();
        private readonly HashSet<LogicAxis> _PegConfigured = new HashSet<LogicAxis>();
        private bool _MapSet = false;
        private int _MotionTimeout_ms = 60000;
        private Dictionary<string, double> _LoadPosition = new Dictionary<string, double>();

        public VACSControllerXYZ(string devName) : base(devName)
        {
        }

        private Api Ctl
        {
            get
            {
                if (_Api == null)
                    throw new InvalidOperationException(DeviceName + " is not connected");
                return _Api;
            }
        }

        private double CfgDouble(string key)
        {
            double value;
            IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, DeviceName, key, out value);
            return value;
        }

        private int CfgInt(string key)
        {
            int value;
            IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, DeviceName, key, out value);
            return value;
        }

        private Axis ControllerAxis(LogicAxis axis)
        {
            Axis a;
            if (!_Axes.TryGetValue(axis, out a))
                throw new ArgumentException(string.Format("{0} has no axis {1}", DeviceName, axis));
            return a;
        }

        private double Var(string name) => Convert.ToDouble(Ctl.ReadVariable(name, ProgramBuffer.ACSC_NONE));

        private void SetVar(string name, double value) => Ctl.WriteVariable(value, name, ProgramBuffer.ACSC_NONE);

        #region IDevice

        public override void InitializeDevice()
        {
            base.InitializeDevice();
            foreach (LogicAxis a in _StageAxes)
            {
                _Axes[a] = (Axis)CfgInt("Axis" + a);
                _HomeParams[a] = new HomeParam
                {
                    bufNum = (ProgramBuffer)CfgInt("HomeBuffer_" + a),
                    vel = CfgDouble("HomeVel_" + a),
                    offset = CfgDouble("HomeOffset_" + a),
                    cummut = CfgInt("HomeCommut_" + a) != 0,
                    stepOverIndex = CfgInt("HomeStepOverIndex_" + a) != 0,
                    homeToIndex = CfgInt("HomeToIndex_" + a) != 0,
                };
            }
            _MotionTimeout_ms = CfgInt("MotionTimeout_ms");
            _LoadPosition = new Dictionary<string, double>
            {
                { "X", CfgDouble("LoadPosX") },
                { "Y", CfgDouble("LoadPosY") },
                { "Z", CfgDouble("LoadPosZ") },
            };
        }

        /// <summary>
        /// Opens the controller at IPAddress:Port (closing an open connection first) and sets the
        /// configured profile and autofocus parameters.
        /// </summary>
        public override void Connect()
        {
            if (_Api != null)
                _Api.CloseComm();
            string address;
            IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, DeviceName, "IPAddress", out address);
            Api api = new Api();
            api.OpenCommEthernetTCP(address, CfgInt("Port"));
            _Api = api;
            foreach (LogicAxis a in _StageAxes)
            {
                LogicAxis[] one = { a };
                SetVelocity(one, new[] { CfgDouble("Vel_" + a) });
                SetAcceleration(one, new[] { CfgDouble("Acc_" + a) });
                SetJerk(one, new[] { CfgDouble("Jerk_" + a) });
            }
            foreach (string p in _AFParams)
                SetVar(p, CfgDouble(p));
            Connected = true;
        }

        public override void DisConnect()
        {
            if (_Api != null)
                _Api.CloseComm();
            _Api = null;
            base.DisConnect();
        }

        #endregion

        #region IAxisMotion

        public bool IsHomed(LogicAxis[] axis) => IsAxisHomed(axis).All(h => h);

        /// <summary>Starts the homing buffer of each axis; WaitForMotionEnd waits for it to end.</summary>
        public void Home(LogicAxis[] axis)
        {
            foreach (LogicAxis a in axis)
            {
                Axis acsAxis = ControllerAxis(a);
                HomeParam hp = _HomeParams[a];
                Ctl.WriteVariable((int)acsAxis, "HomeAxis", hp.bufNum);
                Ctl.WriteVariable(hp.vel, "HomeVel", hp.bufNum);
                Ctl.WriteVariable(hp.offset, "HomeOffset", hp.bufNum);
                Ctl.WriteVariable(hp.cummut ? 1 : 0, "HomeCommut", hp.bufNum);
                Ctl.WriteVariable(hp.stepOverIndex ? 1 : 0, "HomeStepOverIndex", hp.bufNum);
                Ctl.WriteVariable(hp.homeToIndex ? 1 : 0, "HomeToIndex", hp.bufNum);
                Ctl.RunBuffer(hp.bufNum, null);
                lock (_Homing)
                    _Homing.Add(a);
            }
        }

        public void MoveAxisTo(LogicAxis[] axis, double[] posAbsolute_mm, double speed = 0d)
        {
            // A speed of 0 moves at the axis velocity.
            for (int i = 0; i < axis.Length; i++)
            {
                if (speed > 0)
                    Ctl.ExtToPoint(MotionFlags.ACSC_AMF_VELOCITY, ControllerAxis(axis[i]), posAbsolute_mm[i], speed, 0);
                else
                    Ctl.ToPoint(MotionFlags.ACSC_NONE, ControllerAxis(axis[i]), posAbsolute_mm[i]);
            }
        }

        public void MoveAxisRelative(LogicAxis[] axis, double[] distance_mm)
        {
            for (int i = 0; i < axis.Length; i++)
                Ctl.ToPoint(MotionFlags.ACSC_AMF_RELATIVE, ControllerAxis(axis[i]), distance_mm[i]);
        }

        /// <summary>
        /// Waits for the homing of the axes started by Home, then for their motion; a homing that
        /// ended without homing its axis (halted, disabled) throws.
        /// </summary>
        public void WaitForMotionEnd(LogicAxis[] axis, int timeout_ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            foreach (LogicAxis a in axis)
            {
                bool homing;
                lock (_Homing)
                    homing = _Homing.Contains(a);
                if (homing)
                {
                    Ctl.WaitProgramEnd(_HomeParams[a].bufNum, Math.Max(0, timeout_ms - (int)sw.ElapsedMilliseconds));
                    lock (_Homing)
                        _Homing.Remove(a);
                    if (!IsAxisHomed(new[] { a })[0])
                        throw new Exception(string.Format("{0}: homing of axis {1} did not finish", DeviceName, a));
                }
                Ctl.WaitMotionEnd(ControllerAxis(a), Math.Max(0, timeout_ms - (int)sw.ElapsedMilliseconds));
            }
        }

        public void WaitForMotionEnd(LogicAxis[] axis)
        {
            WaitForMotionEnd(axis, _MotionTimeout_ms);
        }

        public double[] GetAxisFeedbackPosition(params LogicAxis[] axis) => axis.Select(a => Ctl.GetFPosition(ControllerAxis(a))).ToArray();

        public void EnableAxis(LogicAxis[] axis)
        {
            foreach (LogicAxis a in axis)
                Ctl.Enable(ControllerAxis(a));
        }

        public bool[] IsAxisEnabled(LogicAxis[] axis) =>
            axis.Select(a => (Ctl.GetMotorState(ControllerAxis(a)) & MotorStates.ACSC_MST_ENABLE) != 0).ToArray();

        public bool[] IsAxisHomed(LogicAxis[] axis) =>
            axis.Select(a => Convert.ToInt32(Ctl.ReadVariable("HomeDone", _HomeParams[a].bufNum)) == 1).ToArray();

        public void DisableAxis(LogicAxis[] axis)
        {
            foreach (LogicAxis a in axis)
                Ctl.Disable(ControllerAxis(a));
        }

        public void Halt(params LogicAxis[] axis)
        {
            foreach (LogicAxis a in axis)
                Ctl.Halt(ControllerAxis(a));
        }

        /// <summary>Starts X, Y and Z towards the load position; IsAtLoadPosition tells when they are there.</summary>
        public void MoveToLoadPosition()
        {
            MoveAxisTo(new[] { LogicAxis.X, LogicAxis.Y, LogicAxis.Z }, new[] { _LoadPosition["X"], _LoadPosition["Y"], _LoadPosition["Z"] });
        }

        public bool IsAtLoadPosition()
        {
            LogicAxis[] xyz = { LogicAxis.X, LogicAxis.Y, LogicAxis.Z };
            double[] pos = GetAxisFeedbackPosition(xyz);
            return xyz.All(a => (Ctl.GetMotorState(ControllerAxis(a)) & MotorStates.ACSC_MST_MOVE) == 0)
                && Math.Abs(pos[0] - _LoadPosition["X"]) <= _LoadTolerance_mm
                && Math.Abs(pos[1] - _LoadPosition["Y"]) <= _LoadTolerance_mm
                && Math.Abs(pos[2] - _LoadPosition["Z"]) <= _LoadTolerance_mm;
        }

        #endregion

        #region IAxisMotionEngineer

        public Dictionary<string, double> LoadPosition => _LoadPosition;

        /// <summary>One pulse of width_msec on the PEG output line (PegOutPort, PegOutBit).</summary>
        public void SinglePEGPulse(int width_msec)
        {
            Ctl.SetOutput(CfgInt("PegOutPort"), CfgInt("PegOutBit"), 1);
            Thread.Sleep(width_msec);
            Ctl.SetOutput(CfgInt("PegOutPort"), CfgInt("PegOutBit"), 0);
        }

        /// <summary>
        /// Position events on the axis at startPoint, then every interval (its sign is the travel
        /// direction) up to endPoint, each pulseWidth_ms long.
        /// </summary>
        public void ConfigurePEG(LogicAxis axis, double startPoint, double endPoint, double interval, double pulseWidth_ms)
        {
            Ctl.PegInc(MotionFlags.ACSC_NONE, ControllerAxis(axis), pulseWidth_ms, startPoint, interval, endPoint);
            lock (_PegConfigured)
                _PegConfigured.Add(axis);
        }

        public void EnablePEG(LogicAxis axis)
        {
            lock (_PegConfigured)
                if (!_PegConfigured.Contains(axis))
                    throw new InvalidOperationException(string.Format("{0}: ConfigurePEG must set the PEG of axis {1} before it is enabled", DeviceName, axis));
            Ctl.StartPegNT(ControllerAxis(axis));
        }

        public void DisablePEG(LogicAxis axis)
        {
            Ctl.StopPegNT(ControllerAxis(axis));
        }

        public string[] GetMotorStateStrings(LogicAxis[] axis) => axis.Select(a => Ctl.GetMotorState(ControllerAxis(a)).ToString()).ToArray();

        #endregion

        #region IAxisMotionProfile

        public void SetVelocity(LogicAxis[] axis, double[] vel_mmPerSec)
        {
            for (int i = 0; i < axis.Length; i++)
                Ctl.SetVelocity(ControllerAxis(axis[i]), vel_mmPerSec[i]);
        }

        /// <summary>Sets the acceleration and the deceleration.</summary>
        public void SetAcceleration(LogicAxis[] axis, double[] accel_mmPerSecSquared)
        {
            for (int i = 0; i < axis.Length; i++)
            {
                Ctl.SetAcceleration(ControllerAxis(axis[i]), accel_mmPerSecSquared[i]);
                Ctl.SetDeceleration(ControllerAxis(axis[i]), accel_mmPerSecSquared[i]);
            }
        }

        public void SetJerk(LogicAxis[] axis, double[] jerk_mmPerCubicSec)
        {
            for (int i = 0; i < axis.Length; i++)
                Ctl.SetJerk(ControllerAxis(axis[i]), jerk_mmPerCubicSec[i]);
        }

        public double[] GetVelocity(LogicAxis[] axis) => axis.Select(a => Ctl.GetVelocity(ControllerAxis(a))).ToArray();

        public double[] GetAcceleration(LogicAxis[] axis) => axis.Select(a => Ctl.GetAcceleration(ControllerAxis(a))).ToArray();

        public double[] GetJerk(LogicAxis[] axis) => axis.Select(a => Ctl.GetJerk(ControllerAxis(a))).ToArray();

        #endregion

        #region IAutoFocus

        /// <summary>
        /// Switches the controller's Z servo on the reflection signal: it brings AFSignal to
        /// AFTarget. useDefaults first sets the configured parameters again.
        /// </summary>
        public void EnableAF(bool enabled, bool useDefaults = false)
        {
            if (useDefaults)
                foreach (string p in _AFParams)
                    SetVar(p, CfgDouble(p));
            SetVar("AFMode", 0);
            SetVar("AFEnable", enabled ? 1 : 0);
        }

        public bool IsAFEnabled => Var("AFEnable") != 0;

        /// <summary>The reflection signal, AFDiff / AFSum.</summary>
        public double AFSignal => Var("AFSignal");

        public double AFSum => Var("AFSum");

        public double AFDiff => Var("AFDiff");

        public double AFTarget { get => Var("AFTarget"); set => SetVar("AFTarget", value); }

        public double AFDeadband { get => Var("AFDeadband"); set => SetVar("AFDeadband", value); }

        public double AFGain { get => Var("AFGain"); set => SetVar("AFGain", value); }

        public int AFPolarity { get => (int)Var("AFPolarity"); set => SetVar("AFPolarity", value); }

        public double AFMinVoltage { get => Var("AFMinVoltage"); set => SetVar("AFMinVoltage", value); }

        public double AFGain2 { get => Var("AFGain2"); set => SetVar("AFGain2", value); }

        public double AFLevel2 { get => Var("AFLevel2"); set => SetVar("AFLevel2", value); }

        /// <summary>
        /// The Z position (mm) the image autofocus found; while autofocus is on, the servo then
        /// brings Z there at AFGain instead of following the reflection signal.
        /// </summary>
        public double AFTargetPos
        {
            get => Var("AFTargetPos");
            set
            {
                SetVar("AFTargetPos", value);
                SetVar("AFMode", 1);
            }
        }

        #endregion

        #region IMapAutoFocus

        public bool MapAF => Var("MapEnable") != 0;

        public void EnableMapAF(bool enabled = true)
        {
            if (enabled && !_MapSet)
                throw new InvalidOperationException(DeviceName + ": SetMap must load a map before map AF is enabled");
            SetVar("MapEnable", enabled ? 1 : 0);
        }

        /// <summary>
        /// Loads the focus map of a Y sweep: the first scnt values of sarr, spread evenly from Y
        /// sy0 to syn; Z holds defaultZS0 before sy0 and defaultZSN past syn.
        /// </summary>
        public void SetMap(float sy0, float syn, float defaultZS0, float defaultZSN, float[] sarr, int scnt = 200)
        {
            int cnt = Math.Min(scnt, sarr.Length);
            SetVar("MapY0", sy0);
            SetVar("MapYN", syn);
            SetVar("MapZ0", defaultZS0);
            SetVar("MapZN", defaultZSN);
            Ctl.WriteVariable(sarr.Take(cnt).Select(v => (double)v).ToArray(), "MapZ", ProgramBuffer.ACSC_NONE);
            SetVar("MapCnt", cnt);
            _MapSet = true;
        }

        /// <summary>The Z the map gives at the present Y.</summary>
        public double GetTargetPos() => Var("MapTarget");

        #endregion
    }
}
