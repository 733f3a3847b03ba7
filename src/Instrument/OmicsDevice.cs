/*
 * Drives the whole instrument from a single object. Each hardware unit is wrapped in a DevProxy
 * that is created and Init'ed on first use, and the main proxies are also kept in a name-keyed
 * table for lookup. Connect opens the units in a fixed order, registers the control board's
 * digital and analog pins with DIOMgr and AIOMgr, resets the light path, pump and stage in
 * parallel, and then starts a polling thread that caches stage position, autofocus signals, switch
 * states and vacuum readings. Scanning needs InitializeDevice before Connect and ReadyTask before
 * StartScanAsync. StartScanAsync then walks the queue ReadyTask built, sweeping one row at a time
 * with position-triggered pulses armed on Y, while StopScan only sets a flag that the loop checks
 * between moves.
 */
using DataModels;
using NLog.LayoutRenderers.Wrappers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelteVik.Control.Device;
using BelteVik.Control.Device.Physical;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common;
using BelteVik.Helper.Common.Utils;
using BelteVik.Helper.Config;
using BelteVik.Helper.Loggers;
using BelteVik.Helper.Script;
using BelteVik.Imager;
using BelteVik.Instrument.Channel;
using BelteVik.Instrument.Helper;

namespace BelteVik.Instrument
{
    public partial class OmicsDevice : IDevice, IACSControl, IMapAutoFocus, IEngineerOperations
    {
        #region Field

        /// <summary>
        /// Set by StopScan and cleared when each scan starts. It is checked before and after each
        /// row's move to the start point, but not while a row is sweeping.
        /// </summary>
        private bool breakScan;
        private double _StageSpeedX;
        private double _StageSpeedY;
        /// <summary>
        /// Each DevProxy field stays null until its property is first read. That read builds and
        /// Inits the proxy, and later reads return the same instance.
        /// </summary>
        private DevProxy _CNILaser = null;
        private DevProxy _Dalsa = null;
        private Thread _DetectThread = null;
        private OmicsDevCfg _devCfg = null;
        /// <summary>
        /// Name-keyed table served by GetDevProxy and EnumeratePluginHardware. AddDevProxy fills it
        /// with six entries. GPIO, Dalsa and LT are not in it.
        /// </summary>
        private Dictionary<string, DevProxy> _DevProxys = new Dictionary<string, DevProxy>();
        /// <summary>
        /// Unknown until Connect finishes. After that it is Normal if all units connected and
        /// Failed otherwise.
        /// </summary>
        private DeviceStatusEnum _DevStatus = DeviceStatusEnum.Unknown;
        private DevProxy _GPIO = null;
        /// <summary>
        /// Set by InitializeDevice and cleared by Reset. Connect throws while it is false.
        /// </summary>
        private bool _isInit = false;
        /// <summary>
        /// Loop condition of DetectThread. StartDetectThread sets it and DisConnect clears it.
        /// </summary>
        private bool _isRunningDetectThread = false;
        private float _LaserPowerPercent = 0.1f;
        private DevProxy _LT = null;
        private DevProxy _MC600 = null;
        /// <summary>
        /// Guards the six real-time doubles, so a reader gets X, Y and Z (or the three AF values)
        /// from the same poll pass. The switch and vacuum fields are written outside it.
        /// </summary>
        private object _pollingLock = new object();
        /// <summary>
        /// Stored by ReadyTask. StartScanAsync reads it at its first step, so ReadyTask must have
        /// been given a non-null info before a scan starts.
        /// </summary>
        private OmicsReadyInfo _ReadyInfo = null;
        private double _RealAFDiffSignal = 0;
        private double _RealAFDivSignal = 0;
        private double _RealAFSumSignal = 0;
        private double _RealXPos = 0;
        private double _RealYPos = 0;
        private double _RealZPos = 0;
        private DevProxy _SCLED = null;
        private DevProxy _SMC304 = null;
        private DevProxy _SP = null;
        private long _TimeUsed = 0;
        private double _ZStepDis_mm = 0.01;
        private DevProxy acs = null;
        private bool connected = false;
        private ImagerServer imgServer = null;
        /// <summary>
        /// These five fields hold their initial values until the first poll pass. A poll may set
        /// them to null when a reading comes back null.
        /// </summary>
        private bool? _WasteSwitchState = false;
        private bool? _PureWaterSwitchState = false;
        private bool? _ReagentSwitchState = false;
        private float? _S6VacuumValue = 0f;
        private float? _S13VacuumValue = 0f;

        #endregion Field

        #region IO Pins

        /// <summary>
        /// Each pin property rereads the device config on every get. Connect registers the pins
        /// with whatever value they have at that moment.
        /// </summary>
        private int _S13VacummPumpPin
        {
            get
            {
                int pin = 0;
                // The returned value is whatever GetIntFromConfig assigns to its out parameter.
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S13VacummPump", out pin);
                return pin;
            }
        }

        private int _S13VacummValvePin
        {
            get
            {
                int pin = 0;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S13VacummValve", out pin);
                return pin;
            }
        }

        private int _S6VacummPumpPin
        {
            get
            {
                int pin = 0;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S6VacummPump", out pin);
                return pin;
            }
        }

        private int _S6VacummValvePin
        {
            get
            {
                int pin = 0;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S6VacummValve", out pin);
                return pin;
            }
        }

        private int _SyringSourceValvePin
        {
            get
            {
                int pin = 4;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "SyringSourceValve", out pin);
                return pin;
            }
        }

        private int _TrayDrainPumpPin
        {
            get
            {
                int pin = 6;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "TrayDrainPump", out pin);
                return pin;
            }
        }

        private int _WasteSuctionPumpPin
        {
            get
            {
                int pin = 5;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "WasteSuctionPump", out pin);
                return pin;
            }
        }

        /// <summary>
        /// Fixed at 7 and not read from config, unlike the other pins.
        /// </summary>
        private int CameraPin
        {
            get
            {
                int pin = 7;
                return pin;
            }
        }

        private int _WasteSwitchPin
        {
            get
            {
                int pin = 1;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "WasteSwitch", out pin);
                return pin;
            }
        }

        private int _PureWaterSwitchPin
        {
            get
            {
                int pin = 1;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "PureWaterSwitch", out pin);
                return pin;
            }
        }

        private int _ReagentSwitchPin
        {
            get
            {
                int pin = 1;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "ReagentSwitch", out pin);
                return pin;
            }
        }

        /// <summary>
        /// Builds a fresh AnalogConfig on each get from the config string, parsed by PraseStr.
        /// Connect passes its Pin, M and b to AIOMgr when registering the analog input under the
        /// same pin name.
        /// </summary>
        private AnalogConfig _S6AnalogVacuumInf
        {
            get
            {
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S6VacuumAnalogInput", out string ret);
                var tmp = new AnalogConfig();
                tmp.PinName = "S6VacuumAnalogInput";
                tmp.PraseStr(ret);
                return tmp;
            }
        }

        private AnalogConfig _S13AnalogVacuumInf
        {
            get
            {
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LIQUID", "S13VacuumAnalogInput", out string ret);
                var tmp = new AnalogConfig();
                tmp.PinName = "S13VacuumAnalogInput";
                tmp.PraseStr(ret);
                return tmp;
            }
        }

        #endregion IO Pins

        /// <summary>
        /// Builds a minimal config from the arguments. DeviceName is left unset here, unlike in the
        /// other constructor.
        /// </summary>
        public OmicsDevice(string devName, int devId, bool IsSimulated)
        {
            _devCfg = new OmicsDevCfg();
            _devCfg.Id = devId;
            _devCfg.IsSimulated = IsSimulated;
            _devCfg.Name = devName;

            // Reading the proxy properties inside AddDevProxy means six proxies are created and
            // Init'ed during construction, before any Connect.
            AddDevProxy();
        }

        public OmicsDevice(OmicsDevCfg cfg)
        {
            _devCfg = cfg;
            this.DeviceName = cfg.Name;

            AddDevProxy();
        }

        #region Property

        /// <summary>
        /// Rereads the configured X velocity on every get. StartScanAsync applies it at the start
        /// of each scan.
        /// </summary>
        public double StageSpeedX
        {
            get
            {
                double x = 0;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "STAGE-1", "VelX_mmPerSec", out x);

                _StageSpeedX = x;
                return _StageSpeedX;
            }
        }

        public double StageSpeedY
        {
            get
            {
                double y = 0;
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "STAGE-1", "VelY_mmPerSec", out y);
                _StageSpeedY = y;

                return _StageSpeedY;
            }
        }

        /// <summary>
        /// These report the latest values cached by DetectThread. They stay at their initial values
        /// until the thread has completed a pass.
        /// </summary>
        public bool? WastgeSwitchState => _WasteSwitchState;

        public bool? PureWaterSwitchState => _PureWaterSwitchState;

        public bool? ReagentSwitchState => _ReagentSwitchState;

        public float? S6VacuumValue { get => this._S6VacuumValue; }

        public float? S13VacuumValue { get => this._S13VacuumValue; }

        /// <summary>
        /// Created with the VACSControllerXYZ type and Init'ed on first read. All stage, autofocus
        /// and PEG calls in this class go through this proxy.
        /// </summary>
        public DevProxy ACS
        {
            get
            {
                if (acs == null)
                {
                    acs = new DevProxy("ACS", typeof(VACSControllerXYZ));
                    acs.Init();
                }
                return acs;
            }
        }

        public DevProxy CNILaser
        {
            get
            {
                if (_CNILaser == null)
                {
                    _CNILaser = new DevProxy("CNILaser", typeof(VCNIForWELDEZOLaser));
                    _CNILaser.Init();
                }
                return _CNILaser;
            }
        }

        public bool Connected
        {
            get { return connected; }
            // Only Connect, DisConnect and Reset change it. Connect sets it true only when all
            // seven unit connections succeed.
            private set
            {
                connected = value;
            }
        }

        /// <summary>
        /// TDI相机
        /// </summary>
        public DevProxy Dalsa
        {
            get
            {
                if (_Dalsa == null)
                {
                    _Dalsa = new DevProxy("DALSA", typeof(VDaslaTDICamera));
                    _Dalsa.Init();
                }
                return _Dalsa;
            }
        }

        public OmicsDevCfg DeviceCfg
        {
            get
            {
                return _devCfg;
            }
        }

        public string DeviceName
        {
            get;
            set;
        }

        public DeviceStatusEnum DeviceStatus
        {
            get
            {
                return _DevStatus;
            }
        }

        /// <summary>
        /// Reads and writes go straight to the SCANTASK section of the config, so nothing is cached
        /// here.
        /// </summary>
        public double FovDistance_mm
        {
            get
            {
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, "SCANTASK", "StepFov_mm", out var cfgVal);
                return cfgVal;
            }
            set
            {
                IniMgr.Get.SetDoubleToConfig(DevHelper.Get.DevCfgName, "SCANTASK", "StepFov_mm", value);
            }
        }

        public DevProxy GPIO
        {
            get
            {
                if (_GPIO == null)
                {
                    _GPIO = new DevProxy("GPIO", typeof(VAdvantechSUSI4));
                    _GPIO.Init();
                }
                return _GPIO;
            }
        }

        /// <summary>
        /// Caches the shared ImagerServer.Get instance in imgServer. StartScanAsync and SwitchState
        /// use the field directly and rely on Connect having read this property first.
        /// </summary>
        public ImagerServer ImgServer
        {
            get
            {
                if (imgServer == null)
                {
                    imgServer = ImagerServer.Get;
                }
                return imgServer;
            }
        }

        public float LaserPowerPercent
        {
            get
            {
                int percent = 1;
                IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, "SCANTASK", "LaserPowerPercent", out percent);
                // Turns the configured integer into a float, so a config value of 30 gives 30.0f.
                return percent * 1.0f;
            }
        }

        public DevProxy LT
        {
            get
            {
                // The serial number from the LT section is passed into the proxy. This proxy is
                // not added to the lookup table.
                if (_LT == null)
                {
                    string sn = "";
                    IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "LT", "SN", out sn);
                    _LT = new DevProxy("LT", typeof(VLTBoard), null, sn);
                    _LT.Init();
                }
                return _LT;
            }
        }

        /// <summary>
        /// Forwards to the ACS proxy's map-autofocus state and holds no copy of it.
        /// </summary>
        public bool MapAF => this.ACS.Get<IMapAutoFocus>().MapAF;

        public DevProxy MC600
        {
            get
            {
                if (_MC600 == null)
                {
                    _MC600 = new DevProxy("MC600", typeof(VMC600Controller));
                    _MC600.Init();
                }
                return _MC600;
            }
        }

        public DevProxy SCLED
        {
            get
            {
                if (_SCLED == null)
                {
                    _SCLED = new DevProxy("SCLED", typeof(VSugaarCUBELEDFiberoptic));
                    _SCLED.Init();
                }
                return _SCLED;
            }
        }

        public DevProxy SMC304
        {
            get
            {
                if (_SMC304 == null)
                {
                    _SMC304 = new DevProxy("SMC304", typeof(VLTSMC));
                    _SMC304.Init();
                }
                return _SMC304;
            }
        }

        public DevProxy SP
        {
            get
            {
                if (_SP == null)
                {
                    _SP = new DevProxy("SP", typeof(VCavroXMP6KPump));
                    _SP.Init();
                }
                return _SP;
            }
        }

        public long TimeUsed
        {
            get
            {
                return _TimeUsed;
            }
            set
            {
                _TimeUsed = value;
            }
        }

        public RectangleDb Viewport
        {
            get;
            set;
        }

        public double ZStepDis_mm
        {
            get
            {
                return _ZStepDis_mm;
            }
            set
            {
                _ZStepDis_mm = value;
            }
        }

        #endregion Property

        #region Method

        /// <summary>
        /// Each name is removed before it is re-added because Dictionary.Add throws on a duplicate
        /// key. This lets Connect call the method again after construction.
        /// </summary>
        private void AddDevProxy()
        {
            if (_DevProxys.ContainsKey("ACS"))
                _DevProxys.Remove("ACS");
            _DevProxys.Add("ACS", this.ACS);
            if (_DevProxys.ContainsKey("CNILaser"))
                _DevProxys.Remove("CNILaser");
            _DevProxys.Add("CNILaser", CNILaser);
            if (_DevProxys.ContainsKey("MC600"))
                _DevProxys.Remove("MC600");
            _DevProxys.Add("MC600", MC600);
            if (_DevProxys.ContainsKey("SCLED"))
                _DevProxys.Remove("SCLED");
            _DevProxys.Add("SCLED", SCLED);
            if (_DevProxys.ContainsKey("SP"))
                _DevProxys.Remove("SP");
            _DevProxys.Add("SP", SP);
            if (_DevProxys.ContainsKey("SMC304"))
                _DevProxys.Remove("SMC304");
            _DevProxys.Add("SMC304", SMC304);
        }

        /// <summary>
        /// Runs on the background thread until _isRunningDetectThread goes false. An exception
        /// anywhere in a pass skips the rest of that pass, keeps the previous cached values, and
        /// the loop retries after the sleep.
        /// </summary>
        private void DetectThread()
        {
            while (_isRunningDetectThread)
            {
                try
                {
                    double AFDivSig = this.ACS.Get<IAutoFocus>().AFSignal;
                    double AFSumSig = this.ACS.Get<IAutoFocus>().AFSum;
                    double AFDiffSig = this.ACS.Get<IAutoFocus>().AFDiff;
                    // The feedback array follows the axis order of the request, so index 0 is X, 1
                    // is Y and 2 is Z.
                    double[] retPos = this.ACS.Get<IAxisMotion>().GetAxisFeedbackPosition(LogicAxis.X, LogicAxis.Y, LogicAxis.Z);
                    lock (_pollingLock)
                    {
                        // 获取正常的实时坐标
                        this._RealAFDivSignal = AFDivSig;
                        this._RealAFSumSignal = AFSumSig;
                        this._RealAFDiffSignal = AFDiffSig;
                        this._RealXPos = retPos[0];
                        this._RealYPos = retPos[1];
                        this._RealZPos = retPos[2];
                    }

                    // These pin names are the ones Connect registers with DIOMgr. Before that
                    // registration succeeds, these reads belong to the same failing pass.
                    this._WasteSwitchState = DIOMgr.Get.GetPinInput("WasteSwitch");
                    this._PureWaterSwitchState = DIOMgr.Get.GetPinInput("PureWaterSwitch");
                    this._ReagentSwitchState = DIOMgr.Get.GetPinInput("ReagentSwitch");
                    double? aiValue;
                    // When GetAnalogValue returns false, the previous reading is kept. When it
                    // returns true with a null value, the cached value becomes null.
                    if (AIOMgr.Get.GetAnalogValue("S6VacuumAnalogInput", out aiValue))
                    {
                        this._S6VacuumValue = (aiValue == null ? (float?)null : ((float)aiValue));
                    }
                    if (AIOMgr.Get.GetAnalogValue("S13VacuumAnalogInput", out aiValue))
                    {
                        this._S13VacuumValue = (aiValue == null ? (float?)null : ((float)aiValue));
                    }
                }
                catch { }
                // Polls about five times a second, a failed pass too. The 500 ms join in
                // DisConnect covers more than one sleep.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Runs a fixed sequence on MC600 logical axes 1 to 4. It homes each axis, homes all four
        /// with GoHomeEx, moves each to 5 in the positive direction, homes each again, then moves
        /// each to 5 in the negative direction as an absolute move.
        /// </summary>
        public void ResetLightPathStatus()
        {
            try
            {
                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis1 }, 100000, true);
                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis2 }, 100000, true);
                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis3 }, 100000, true);
                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis4 }, 100000, true);
                MC600.Get<IAxisMotionNew>().GoHomeEx(new LogicAxisNew[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3, LogicAxisNew.LogicAxis4 }, 100000, true);
                // These positive moves pass 5000 where the homing calls pass 100000, and the final
                // negative moves pass 2000.
                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis1 }, 5, MCMoveDirection.MCMoveDirection_Postive, 5000, true, MCMoveType.MCMoveType_Abs);
                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis2 }, 5, MCMoveDirection.MCMoveDirection_Postive, 5000, true, MCMoveType.MCMoveType_Abs);
                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis3 }, 5, MCMoveDirection.MCMoveDirection_Postive, 5000, true, MCMoveType.MCMoveType_Abs);
                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis4 }, 5, MCMoveDirection.MCMoveDirection_Postive, 5000, true, MCMoveType.MCMoveType_Abs);

                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis1 }, 100000, true);
                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis2 }, 100000, true);
                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis3 }, 100000, true);
                MC600.Get<IAxisMotionNew>().GoHome(new LogicAxisNew[] { LogicAxisNew.LogicAxis4 }, 100000, true);

                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis1 }, 5, MCMoveDirection.MCMoveDirection_Negative, 2000, true, MCMoveType.MCMoveType_Abs);
                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis2 }, 5, MCMoveDirection.MCMoveDirection_Negative, 2000, true, MCMoveType.MCMoveType_Abs);
                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis3 }, 5, MCMoveDirection.MCMoveDirection_Negative, 2000, true, MCMoveType.MCMoveType_Abs);
                MC600.Get<IAxisMotionNew>().MoveTo(new LogicAxisNew[] { LogicAxisNew.LogicAxis4 }, 5, MCMoveDirection.MCMoveDirection_Negative, 2000, true, MCMoveType.MCMoveType_Abs);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs the action on the calling thread, then waits for the axes on a pool task and stores
        /// the elapsed milliseconds in TimeUsed when that task ends. The method returns before
        /// motion has finished. With null axes, TimeUsed is roughly the action's own duration.
        /// </summary>
        private void SafeCall(Action action, LogicAxis[] axis)
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                action();
                Task t = Task.Run(() =>
                {
                    if (axis != null)
                        this.ACS.Get<IAxisMotion>().WaitForMotionEnd(axis);
                });
                t.ContinueWith((arg) =>
                {
                    sw.Stop();
                    TimeUsed = sw.ElapsedMilliseconds;
                });
            }
            catch (Exception ex)
            {
                // Only an exception from the action itself lands here. A failure inside the
                // waiting task does not reach this catch.
                TimeUsed = 0;
            }
        }

        /// <summary>
        /// Builds a Z map for one row from the interpolated surface and loads it into the stage's
        /// map autofocus. It returns false when the surface has not been calculated or when no
        /// sample point has a Z, and StartScanAsync ends the scan on false.
        /// </summary>
        private bool SetOnePegMap(PegInfo v, int yunit)
        {
            if (!InterpolatUtils.Calculated)
            {
                return false;
            }
            float firstY = 0;
            float lastY = 0;
            List<float> map = new List<float>();
            int sampleCount = 100;
            double absLenY = Math.Abs(v.endYPos - v.startYPos);
            for (var i = 1; i <= sampleCount; ++i)
            {
                // Samples run from i = 1 to 100, so the first one is 1% along the row and not at
                // the start. For example, with startYPos 10, endYPos 20 and yunit 1, s takes the
                // values 10.1, 10.2 and so on up to 20.0.
                double factor = (i * 1.0 / sampleCount);
                // yunit sets the direction: with start 20, end 10 and yunit -1, s runs 19.9 down
                // to 10.0.
                var s = v.startYPos + yunit * absLenY * factor;
                var val = InterpolatUtils.GetZ(v.XPos, s);
                // Points without a Z are dropped, and firstY and lastY are the first and last
                // points with one, so the map spans only the Y its values belong to.
                if (val != null)
                {
                    if (map.Count == 0)
                        firstY = (float)s;
                    lastY = (float)s;
                    map.Add((float)val.Value);
                }
            }
            if (map.Count == 0)
                return false;
            // Passes the first and last Y that had a Z, their Z values, and the whole array with
            // its length. Map autofocus is then switched on, and the scan loop switches it off
            // again after the row.
            acs.Get<VACSControllerXYZ>().SetMap(firstY, lastY, map[0], map.Last(), map.ToArray(), map.Count());
            acs.Get<VACSControllerXYZ>().EnableMapAF(true);
            return true;
        }
        /// <summary>
        /// A thread is started only if none is running, so a connect after DisConnect polls again.
        /// </summary>
        private void StartDetectThread()
        {
            if (_DetectThread == null || !_DetectThread.IsAlive)
            {
                // The flag is set before Start so the new loop does not see a false left by
                // DisConnect and exit at once.
                _isRunningDetectThread = true;
                _DetectThread = new Thread(DetectThread);
                _DetectThread.Name = "taskthread ";
                _DetectThread.Priority = ThreadPriority.Normal;
                _DetectThread.IsBackground = true;
                _DetectThread.Start();
            }
        }

        #endregion Method

        #region IDevice 方法

        public void Connect()
        {
            try
            {
                // InitializeDevice must have run first, otherwise this throws and the catch below
                // marks the device as failed.
                if (!_isInit)
                    throw new Exception("please init system!");

                // A call while already connected returns at once, without reconnecting or
                // resetting anything.
                if (Connected)
                    return;

                // The control board is connected first because its digital output has to open the
                // valve before the pump can be reached further down.
                bool isComSmcConnect = SMC304.Connect();
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("控制板卡连接" + (isComSmcConnect ? "成功" : "失败"), MsgTag.M_SYSTEM));

                if (isComSmcConnect)
                {
                    // The names registered here are the ones used elsewhere in this class with
                    // SetPinOutput, GetPinInput and GetAnalogValue.
                    DIOMgr.Get.AddDevice("SMC", SMC304.Get<IDIO>());
                    DIOMgr.Get.AddDevPin("SMC", "SyringSourceValve", _SyringSourceValvePin);
                    DIOMgr.Get.AddDevPin("SMC", "TrayDrainPump", _TrayDrainPumpPin);
                    DIOMgr.Get.AddDevPin("SMC", "WasteSuctionPump", _WasteSuctionPumpPin);
                    DIOMgr.Get.AddDevPin("SMC", "S6VacummPump", _S6VacummPumpPin);
                    DIOMgr.Get.AddDevPin("SMC", "S6VacummValve", _S6VacummValvePin);
                    DIOMgr.Get.AddDevPin("SMC", "S13VacummPump", _S13VacummPumpPin);
                    DIOMgr.Get.AddDevPin("SMC", "S13VacummValve", _S13VacummValvePin);
                    // The camera and the three switch pins are registered with extra flag
                    // arguments, while the outputs above use the defaults.
                    DIOMgr.Get.AddDevPin("SMC", "Camera", CameraPin, false, true);
                    DIOMgr.Get.AddDevPin("SMC", "WasteSwitch", _WasteSwitchPin, false, false);
                    DIOMgr.Get.AddDevPin("SMC", "PureWaterSwitch", _PureWaterSwitchPin, false, false);
                    DIOMgr.Get.AddDevPin("SMC", "ReagentSwitch", _ReagentSwitchPin, false, false);
                    // Also registers eleven generic names, PIN0 to PIN10. A physical pin can
                    // therefore be reached both by its named entry and by its number.
                    for (int pin = 0; pin <= 10; pin++)
                    {
                        DIOMgr.Get.AddDevPin("SMC", $"PIN{pin}", pin);
                    }
                    AIOMgr.Get.AddDevice("SMC", SMC304.Get<IAIO>());
                    var s6Vacuum = this._S6AnalogVacuumInf;
                    AIOMgr.Get.AddDevPin("SMC", "S6VacuumAnalogInput", s6Vacuum.Pin, s6Vacuum.M, s6Vacuum.b);
                    var s13Vacuum = this._S13AnalogVacuumInf;
                    AIOMgr.Get.AddDevPin("SMC", "S13VacuumAnalogInput", s13Vacuum.Pin, s13Vacuum.M, s13Vacuum.b);
                    // 初始化默认状态
                    DIOMgr.Get.SetPinOutput("SyringSourceValve", false);
                    DIOMgr.Get.SetPinOutput("TrayDrainPump", true);
                    DIOMgr.Get.SetPinOutput("WasteSuctionPump", false);
                    DIOMgr.Get.SetPinOutput("S6VacummPump", true);
                    DIOMgr.Get.SetPinOutput("S6VacummValve", false);
                    DIOMgr.Get.SetPinOutput("S13VacummPump", true);
                    DIOMgr.Get.SetPinOutput("S13VacummValve", false);
                }

                // The pump connection is tried only when the board connected. The valve pin is
                // raised just for the duration of SP.Connect.
                bool isSpConnect = false;
                if (isComSmcConnect)
                {
                    //控制板卡用来做选向阀门（SP对应的阀通过另外一个阀门打开）
                    DIOMgr.Get.SetPinOutput("SyringSourceValve", true);
                    isSpConnect = SP.Connect();
                    DIOMgr.Get.SetPinOutput("SyringSourceValve", false);
                }
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("注射泵连接" + (isSpConnect ? "成功" : "失败"), MsgTag.M_SYSTEM));

                bool isLedConnect = SCLED.Connect();
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("LED连接" + (isLedConnect ? "成功" : "失败"), MsgTag.M_SYSTEM));
                bool isLaserConnected = CNILaser.Connect();
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("激光器连接" + (isLaserConnected ? "成功" : "失败"), MsgTag.M_SYSTEM));
                bool isACSConnected = ACS.Connect();
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("位移台连接" + (isACSConnected ? "成功" : "失败"), MsgTag.M_SYSTEM));
                // ConnectAndSetCfg returning 0 counts as success. Any other value is reported as a
                // failure.
                bool isCamConnected = ImgServer.ConnectAndSetCfg() == 0;
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("相机连接" + (isCamConnected ? "成功" : "失败"), MsgTag.M_SYSTEM));
                bool isMc600Connect = MC600.Connect();
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("MC600连接" + (isMc600Connect ? "成功" : "失败"), MsgTag.M_SYSTEM));
                // All seven results must be true. A single failure leaves Connected false and the
                // status Failed.
                Connected = isLedConnect && isLaserConnected && isACSConnected && isCamConnected && isMc600Connect && isSpConnect && isComSmcConnect;
                _DevStatus = Connected ? DeviceStatusEnum.Normal : DeviceStatusEnum.Failed;
                // Returns without an exception. Units that did connect stay open, and no reset is
                // run and no polling thread is started.
                if (!Connected)
                    return;

                // Re-registers the six proxies, replacing the entries made by the constructor.
                AddDevProxy();

                Thread.Sleep(100);
                PrimeMgr.Get.Init(ACS.Get<IAxisMotion>(), ACS.Get<IAxisMotionProfile>(), SP.Get<ISyringePump>());
                PrimeMgr.Get.Ready();

                // Blocks until all the per-unit resets have signalled completion.
                InitalParams();

                // Polling starts only after the resets, so the cached position first reflects the
                // homed stage.
                if (this.ACS.Connected)
                    StartDetectThread();
            }
            catch (Exception ex)
            {
                // Marks the device as failed and rethrows, so the caller sees the original
                // exception.
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("设备连接异常", MsgTag.M_SYSTEM));
                this.Connected = false;
                _DevStatus = DeviceStatusEnum.Failed;
                throw ex;
            }
        }

        public void DisableLaser()
        {
            try
            {
                // Closes every value of the channel enum in turn. The first exception stops the
                // loop and is rethrown.
                foreach (CNILaserColorChannel color in Enum.GetValues(typeof(CNILaserColorChannel)))
                    this.CNILaser.Get<ILaser>().CloseLaser(color);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void DisConnect()
        {
            try
            {
                // Polling is stopped before the stage is disconnected so the thread does not keep
                // querying a closed controller.
                _isRunningDetectThread = false;
                if (_DetectThread != null)
                    _DetectThread.Join(500);

                Connected = false;
                this.ACS.DisConnect();
                // Reading GPIO here creates and Inits its proxy if nothing has read it yet, even
                // though Connect never opens it.
                this.GPIO.DisConnect();
                // The devices Connect opened are closed as well, so a later Connect can open them
                // again. The LED and the laser stay open: the channels' lights keep the proxies of
                // the first unit for good.
                this.SMC304.DisConnect();
                this.SP.DisConnect();
                this.MC600.DisConnect();
                this.ImgServer.DisConnect();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void EnableAF(bool enalbe)
        {
            this.ACS.Get<IAutoFocus>().EnableAF(enalbe);
        }

        public void EnableLaser()
        {
            try
            {
                // Opens every channel value in enum order. The first exception stops the loop, so
                // later channels stay as they were.
                foreach (CNILaserColorChannel color in Enum.GetValues(typeof(CNILaserColorChannel)))
                    this.CNILaser.Get<ILaser>().OpenLaser(color);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void EnableMapAF(bool enabled = true)
        {
            this.ACS.Get<IMapAutoFocus>().EnableMapAF(enabled);
        }

        public IACSControl GetACSCtl()
        {
            return this;
        }

        /// <summary>
        /// Returns the values cached by DetectThread, which can be up to one poll interval old and
        /// are 0 before the first pass. GetACSPositon reads the controller live instead.
        /// </summary>
        public void GetACSPosition(out double posX, out double posY, out double posZ)
        {
            lock (_pollingLock)
            {
                posX = _RealXPos;
                posY = _RealYPos;
                posZ = _RealZPos;
            }
        }

        public double[] GetACSPositon()
        {
            // Returns null instead of throwing when the stage proxy is not connected.
            if (this.ACS.Connected)
                return this.ACS.Get<IAxisMotion>().GetAxisFeedbackPosition(LogicAxis.X, LogicAxis.Y, LogicAxis.Z);
            else
                return null;
        }

        /// <summary>
        /// Cached values from the same poll pass, in the same order as DetectThread reads them.
        /// </summary>
        public void GetAFPara(out double AFDiv, out double AFSum, out double AFDiff)
        {
            lock (_pollingLock)
            {
                AFDiv = _RealAFDivSignal;
                AFSum = _RealAFSumSignal;
                AFDiff = _RealAFDiffSignal;
            }
        }

        /// <summary>
        /// Explicit interface member, so it is reachable only through IDevice, as GetDeviceObject
        /// does. Unknown names, including GPIO, LT and Dalsa, give null.
        /// </summary>
        DevProxy IDevice.GetDevProxy(string Name)
        {
            if (_DevProxys.Keys.Contains(Name))
                return _DevProxys[Name];
            else
                return null;
        }

        /// <summary>
        /// The devices a script may use, by the names GetDevProxy knows.
        /// </summary>
        public IReadOnlyDictionary<string, object> EnumeratePluginHardware()
        {
            // Copies the table into a new dictionary, so a later AddDevProxy does not change a
            // result already handed out.
            return _DevProxys.ToDictionary(p => p.Key, p => (object)p.Value);
        }

        public object GetDeviceObject(string objName)
        {
            return ((IDevice)this).GetDevProxy(objName);
        }

        public double GetTargetPos()
        {
            return this.ACS.Get<IMapAutoFocus>().GetTargetPos();
        }

        public void Halt(LogicAxis axis)
        {
            IAxisMotion acsMotion = this.ACS.Get<IAxisMotion>();
            acsMotion.Halt(axis);
        }

        /// <summary>
        /// With no axis selected it returns without touching the controller. Otherwise it blocks
        /// until homing motion ends on the selected axes.
        /// </summary>
        public void Home(bool x = false, bool y = false, bool z = false)
        {
            List<LogicAxis> axis = new List<LogicAxis>();
            if (x)
                axis.Add(LogicAxis.X);
            if (y)
                axis.Add(LogicAxis.Y);
            if (z)
                axis.Add(LogicAxis.Z);
            if (axis.Count == 0)
                return;
            IAxisMotion acsMotion = this.ACS.Get<IAxisMotion>();
            acsMotion.Home(axis.ToArray());
            acsMotion.WaitForMotionEnd(axis.ToArray());
        }

        /// <summary>
        /// Queues one pool worker each for the light path, the pump and the stage, but only for
        /// units whose proxy reports connected, and waits for all of them. A failure inside a
        /// worker is logged by that worker, so one bad reset does not stop the others.
        /// </summary>
        public void InitalParams()
        {
            try
            {
                EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("复位中...", MsgTag.M_SYSTEM));
                List<ManualResetEvent> mres = new List<ManualResetEvent>();
                if (MC600.Connected)
                {
                    ManualResetEvent mre = new ManualResetEvent(false);
                    mres.Add(mre);
                    System.Threading.ThreadPool.QueueUserWorkItem((object p) =>
                    {
                        this.ResetLightPathStatus();
                        EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("光路复位完成", MsgTag.M_SYSTEM));
                        // A 100 ms pause comes after the completion message and before the event
                        // is signalled.
                        System.Threading.Thread.Sleep(100);
                        ((ManualResetEvent)p).Set();
                    }, mre);
                }
                if (SP.Connected)
                {
                    ManualResetEvent mre = new ManualResetEvent(false);
                    mres.Add(mre);
                    System.Threading.ThreadPool.QueueUserWorkItem((object p) =>
                    {
                        // A failed reset is logged like one of this method, and the event is set
                        // all the same.
                        try
                        {
                            SP.Get<ISyringePump>().SwitchValve(0);
                            SP.Get<ISyringePump>().Home();
                            EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("注射泵复位完成", MsgTag.M_SYSTEM));
                        }
                        catch (Exception ex)
                        {
                            LogMgr.GetLogger(LogSeverityEnum.Error).Log("初始化错误", ex);
                        }
                        ((ManualResetEvent)p).Set();
                    }, mre);
                }
                if (this.ACS.Connected)
                {
                    ManualResetEvent mre = new ManualResetEvent(false);
                    mres.Add(mre);
                    System.Threading.ThreadPool.QueueUserWorkItem((object p) =>
                    {
                        // All three stage axes are homed together, and Z then moves to -3.4 before
                        // the event is signalled. A failure is logged as in the pump's worker.
                        try
                        {
                            Home(true, true, true);
                            MoveTo(z: -3.4);
                            EventAggregator.Instance.Raise<SystemNotifyMsg>(new SystemNotifyMsg("位移台复位完成", MsgTag.M_SYSTEM));
                        }
                        catch (Exception ex)
                        {
                            LogMgr.GetLogger(LogSeverityEnum.Error).Log("初始化错误", ex);
                        }
                        ((ManualResetEvent)p).Set();
                    }, mre);
                }
                // With no connected unit there is nothing to wait on and the method returns at
                // once. The wait has no timeout, so a reset that never returns holds Connect here.
                if (mres.Count > 0)
                {
                    WaitHandle.WaitAll(mres.ToArray());
                }
            }
            catch (Exception ex)
            {
                LogMgr.GetLogger(LogSeverityEnum.Error).Log("初始化错误", ex);
            }
        }

        /// <summary>
        /// A repeat call returns without change. The only effect is setting _isInit so that Connect
        /// is allowed.
        /// </summary>
        public void InitializeDevice()
        {
            try
            {
                if (_isInit)
                    return;
                _isInit = false;

                _isInit = true;
            }
            catch (Exception ex)
            {
                _isInit = false;
                throw ex;
            }
        }

        /// <summary>
        /// Builds parallel axis and position lists in X, Y, Z order, skipping null arguments.
        /// MoveTo(z: -3.4) gives axes [Z] and positions [-3.4]. The axes are halted, moved, waited
        /// on and halted again, so the call blocks and any motion already running on them is
        /// stopped first.
        /// </summary>
        public void MoveTo(double? x = null, double? y = null, double? z = null)
        {
            List<LogicAxis> axis = new List<LogicAxis>();
            List<double> pos = new List<double>();
            if (x != null)
            {
                axis.Add(LogicAxis.X);
                pos.Add(x.Value);
            }
            if (y != null)
            {
                axis.Add(LogicAxis.Y);
                pos.Add(y.Value);
            }
            if (z != null)
            {
                axis.Add(LogicAxis.Z);
                pos.Add(z.Value);
            }
            if (axis.Count == 0)
                return;
            IAxisMotion acsMotion = this.ACS.Get<IAxisMotion>();
            acsMotion.Halt(axis.ToArray());
            acsMotion.MoveAxisTo(axis.ToArray(), pos.ToArray(), 0);
            acsMotion.WaitForMotionEnd(axis.ToArray());
            acsMotion.Halt(axis.ToArray());
        }

        public void ReadyTask(OmicsReadyInfo inf)
        {
            // A null argument is ignored, and the previous ready info and scan queue stay in
            // place.
            if (inf != null)
            {
                _ReadyInfo = inf;
                PegCalSystemInfo systemInfo = new PegCalSystemInfo()
                {
                    CornerX = inf.ViewportX_mm,
                    CornerY = inf.ViewportY_mm,
                    defaultZ = inf.DefaultAFZPosition_mm,
                    stepFOV = inf.stepFov_mm,
                    ZSliceNumber = inf.SliceNumber,
                    ZStepDis = inf.StepDis
                };
                ImagerHelper.Get.SetSystemInfo(systemInfo);
                // Builds ImagerHelper.Get.PegQueue for the given row and column range and
                // direction. That queue is what StartScanAsync walks.
                ImagerHelper.Get.GenerateScanInfo(inf.StartRowIndex, inf.EndRowIndex, inf.StartColIndex, inf.EndColIndex, inf.YUnit, false);
            }
        }

        /// <summary>
        /// Only clears the two flags. No unit is disconnected and the polling thread keeps running.
        /// Connect then throws until InitializeDevice runs again.
        /// </summary>
        public void Reset()
        {
            try
            {
                Connected = false;
                _isInit = false;
            }
            catch (Exception ex)
            {
                Connected = false;
                _isInit = false;
                throw ex;
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance. All writes to the shared progress value in
        /// this class take it.
        /// </summary>
        public static object OmicsProgressLocker = new object();//OmicsDevice

        /// <summary>
        /// Progress is reset on the caller's thread before the scan runs on a pool thread. The
        /// returned task yields false when StopScan or a failed map ends the scan early. An
        /// exception faults the task instead of returning false.
        /// </summary>
        public async Task<bool> StartScanAsync(ScanTaskInfo runInfo)
        {
            OmicsProgressHelper.Get.Reset();
            bool ret = await Task.Run<bool>(() =>
            {
                Trace.WriteLine("开始扫描");
                bool isSuccess = true;
                breakScan = false;
                int sliceNumber = runInfo.sliceNumber;

                LogicAxis[] yAxis = new LogicAxis[] { LogicAxis.Y };
                LogicAxis[] zAxis = new LogicAxis[] { LogicAxis.Z };
                try
                {
                    // A chip setting switches the travel height to the default autofocus Z. The
                    // finally block still returns to SafeZPosition_mm after a 3D scan.
                    float safeZPosition = _ReadyInfo.SafeZPosition_mm;
                    if (_ReadyInfo.HaveChilp)
                    {
                        safeZPosition = _ReadyInfo.DefaultAFZPosition_mm;
                    }
                    // The velocity is reread from config on every scan, so a config change applies
                    // to the next scan.
                    ACS.Get<IAxisMotionProfile>().SetVelocity(new LogicAxis[] { LogicAxis.X, LogicAxis.Y }, new double[] { StageSpeedX, StageSpeedY });
                    //*********************************扫描过程*****************************
                    ACS.Get<IAxisMotion>().MoveAxisTo(zAxis, new double[] { safeZPosition }, 0.0);
                    ACS.Get<IAxisMotion>().WaitForMotionEnd(zAxis);

                    // One StartTask per scan is paired with the CompleteTask in finally. Each row
                    // gets its own StartOneScan and CompleteOneScan.
                    imgServer.StartTask(runInfo);

                    int index = 0;
                    OmicsAFMode afMode = _ReadyInfo.AFMode;
                    #region
                    foreach (var v in ImagerHelper.Get.PegQueue)
                    {
                        if (breakScan)
                        {
                            isSuccess = false;
                            break;
                        }

                        // For a 3D scan with curve-fit autofocus, Z is left null so MoveTo keeps
                        // the Z axis still and the loaded map drives Z during the sweep.
                        // Reflection mode switches autofocus on for the row instead. Other scan
                        // types move to PegZPos.
                        float? zPos = v.PegZPos;// 使用默认AF POINT
                        if (runInfo.scanType == ScanTypeEnum.ST_SLICE3D)
                        {
                            if (OmicsAFMode.AFMode_Sample_CurveFit == afMode)
                            {
                                zPos = null;
                                if (!SetOnePegMap(v, runInfo.yunit))
                                {
                                    isSuccess = false;
                                    break;
                                }
                            }
                            else if (OmicsAFMode.AFMode_Reflection == afMode)
                            {
                                this.ACS.Get<IAutoFocus>().EnableAF(true);
                            }
                        }

                        // MoveTo blocks until the row start is reached, so a StopScan issued
                        // during the move is seen by the next check.
                        MoveTo(v.XPos, v.startYPos, zPos);
                        if (breakScan)
                        {
                            isSuccess = false;
                            break;
                        }
                        SwitchState(runInfo.CameraType, true);
                        ImagerTaskOneScanInfo img = new ImagerTaskOneScanInfo()
                        {
                            ImagerScanBlockList = v.imgPosList,
                            sliceIndex = (index % sliceNumber),
                            index = index++,
                            ScanType = runInfo.scanType,
                            ChipNum = runInfo.ChipNum,
                            savePath = runInfo.SavePath
                        };
                        imgServer.StartOneScan(img);

                        // The pulse interval takes the sign of the pulse range. For example, an
                        // interval of 0.005 with startPeg 30 and endPeg 10 is passed as -0.005.
                        int interval = v.startPeg < v.endPeg ? 1 : -1;
                        ACS.Get<IAxisMotionEngineer>().ConfigurePEG(LogicAxis.Y, v.startPeg, v.endPeg, _ReadyInfo.PegInterval_mm * interval, _ReadyInfo.PulseWidth_ms);
                        // Pulses are enabled before the sweep and disabled only after the Y motion
                        // ends, so the whole row from startYPos to endYPos is covered.
                        ACS.Get<IAxisMotionEngineer>().EnablePEG(LogicAxis.Y);
                        ACS.Get<IAxisMotion>().MoveAxisTo(yAxis, new double[] { v.endYPos }, 0);
                        ACS.Get<IAxisMotion>().WaitForMotionEnd(yAxis);
                        ACS.Get<IAxisMotionEngineer>().DisablePEG(LogicAxis.Y);
                        imgServer.CompleteOneScan();
                        SwitchState(runInfo.CameraType, false);

                        // Map autofocus set up for this row is switched off so the next row starts
                        // without the previous row's map.
                        if (acs.Get<VACSControllerXYZ>().MapAF)
                            acs.Get<VACSControllerXYZ>().EnableMapAF(false);
                        if(OmicsAFMode.AFMode_Reflection == afMode)
                        {
                            this.ACS.Get<IAutoFocus>().EnableAF(false);
                        }

                        lock (OmicsProgressLocker)
                        {


                            int oneRowCnt = runInfo.rowCnt;
                            // Each row adds 100 / (rowCnt * sliceNumber) percent. With rowCnt 10
                            // and sliceNumber 2 that is 5% per row. The value is capped at 99.9 so
                            // only the finally block reports 100.
                            float oneSliceProgress = 100.0f / (oneRowCnt * sliceNumber);

                            if (OmicsProgressHelper.Get.CurProgress + oneSliceProgress >= 100)
                                OmicsProgressHelper.Get.CurProgress = 99.9f;
                            else
                                OmicsProgressHelper.Get.CurProgress += oneSliceProgress;
                        }
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // Rethrowing after cleanup means awaiting the task throws this exception. The
                    // finally block still runs before it leaves.
                    isSuccess = false;
                    Trace.WriteLine(e.Message);
                    // A row that failed during its sweep is switched off as its end would do it.
                    ACS.Get<IAxisMotionEngineer>().DisablePEG(LogicAxis.Y);
                    SwitchState(runInfo.CameraType, false);
                    if (acs.Get<VACSControllerXYZ>().MapAF)
                        acs.Get<VACSControllerXYZ>().EnableMapAF(false);
                    if (OmicsAFMode.AFMode_Reflection == _ReadyInfo.AFMode)
                        this.ACS.Get<IAutoFocus>().EnableAF(false);
                    throw e;
                }
                finally
                {
                    lock (OmicsProgressLocker)
                    {
                        // Progress is set to 100 whether the scan finished, was stopped or failed.
                        OmicsProgressHelper.Get.CurProgress = 100;
                    }
                    imgServer.CompleteTask(runInfo.CameraType);
                    // Only 3D scans raise Z back to the safe height at the end.
                    if (runInfo.scanType == ScanTypeEnum.ST_SLICE3D)
                    {
                        this.ACS.Get<IAxisMotion>().MoveAxisTo(zAxis, new double[] { this._ReadyInfo.SafeZPosition_mm }, 0.0);
                        this.ACS.Get<IAxisMotion>().WaitForMotionEnd(zAxis);
                    }

                    Trace.WriteLine("结束扫描");
                }
                // False when StopScan or a failed map ended the loop early.
                return isSuccess;
            });
            return ret;
        }

        /// <summary>
        /// Starts camera acquisition before switching the channel lights on, and stops acquisition
        /// before switching them off.
        /// </summary>
        private void SwitchState(CameraTypeEnum cameraType, bool isStart)
        {
            if (isStart)
            {
                imgServer.StartAcquire(cameraType);
                ChannelMgr.Get.LightOn();
            }
            else
            {
                imgServer.StopAcquire(cameraType);
                ChannelMgr.Get.LightOff();
            }
        }

        #region IMapAutoFocus
        /// <summary>
        /// Passes the map straight to the stage controller. scnt defaults to 200 points when not
        /// given.
        /// </summary>
        public void SetMap(float sy0, float syn, float defaultZS0, float defaultZSN, float[] sarr, int scnt = 200)
        {
            this.ACS.Get<IMapAutoFocus>().SetMap(sy0, syn, defaultZS0, defaultZSN, sarr, scnt);
        }
        #endregion


        public void StopScan()
        {
            // Only sets the flag. A row already sweeping runs to its end, and because each scan
            // clears the flag when it starts, a call made before StartScanAsync has no effect.
            breakScan = true;
        }

        #endregion IDevice 方法
    }
}
