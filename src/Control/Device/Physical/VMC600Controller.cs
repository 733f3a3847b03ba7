/*
 * Drives a four-axis motion controller over a serial line using a text protocol. Each command is
 * an ASCII string ending in a carriage return, and each reply line is parsed by CheckRepMsg into a
 * status. Logical axes 1 to 4 become the letters X, Y, Z and T, and most per-axis methods look
 * their axis up in the address map that InitializeDevice builds from configuration, so
 * InitializeDevice must run before Connect. Connect opens the port, checks the link with Hello and
 * then pushes a fixed set of units, speeds, homing mode and stage values. Motion commands expect
 * an acknowledgement followed by completion lines; GoHomeEx and MoveToEx collect completions for
 * several axes moving together.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Tool;
using BelteVik.Control.Interface;

namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// Holds one serial connection and three axis tables. The constructor fills the fixed
    /// index-to-axis and axis-to-letter tables, InitializeDevice fills the address map from
    /// configuration, and Connect creates the connection. Every command method writes through
    /// serialConn, so Connect must have succeeded first; apart from Hello, which checks for null
    /// itself, a call before that fails with a null reference.
    /// </summary>
    public class VMC600Controller : DevBase, IAxisMotionNew
    {
        //engines
        SerialConn serialConn;

        #region attributes
        /// <summary>
        /// Fixed serial framing used by Connect: 8 data bits here, with one stop bit and 19200 baud
        /// in the next two properties; only the port name and read timeout come from configuration.
        /// </summary>
        int _DataBit
        {
            get
            {
                return 8;
            }
        }
        int _StopBit
        {
            get { return 1; }
        }
        int _BaudRate
        {
            get { return 19200; }
        }
        /// <summary>
        /// Looked up in the device configuration, under the section named by _DeviceName, each time
        /// it is read, so a changed port name takes effect on the next Connect.
        /// </summary>
        string _PortName
        {
            get
            {
                string value = "";
                BelteVik.Helper.Config.IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "PortName", out value);
                return value;
            }
        }

        int _ReadTimeout_ms
        {
            get
            {
                // The config value is used on every read; 3000 when the key is missing.
                int value;
                if (!BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "ReadTimeout_ms", out value))
                    value = 3000;
                return value;
            }
        }
        #endregion

        #region internal
        /// <summary>
        /// Configuration section used by the port, timeout and speed lookups; InitializeDevice
        /// reads its address map from the literal section "MC600", which has the same value.
        /// </summary>
        string _DeviceName = "MC600";
        /// <summary>
        /// Default text of the index:address list; InitializeDevice always overwrites it with the
        /// configured AddrMap before parsing, so this default is never the parsed value.
        /// </summary>
        string _AxisIndexMaps = "0:0,1:1,2:2,3:3";
        /// <summary>
        /// Filled by InitializeDevice. Per-axis methods look their axis up here, and that lookup
        /// throws KeyNotFoundException for an axis the configured map leaves out.
        /// </summary>
        Dictionary<LogicAxisNew, int> _AxisMap = new Dictionary<LogicAxisNew, int>();
        /// <summary>
        /// Fixed table from a configured index (0 to 3) to a logical axis; any other index in the
        /// configured map makes InitializeDevice throw.
        /// </summary>
        Dictionary<int, LogicAxisNew> _IndexMapAxis = new Dictionary<int, LogicAxisNew>();
        /// <summary>
        /// Axis letter placed as the first argument of every per-axis command; it covers all four
        /// axes from construction and does not depend on InitializeDevice.
        /// </summary>
        Dictionary<LogicAxisNew, string> _AxisStringMap = new Dictionary<LogicAxisNew, string>();
        bool _isInit = false;
        /// <summary>
        /// Last values read through the InitSpeed, HomeSpeed and MoveSpeed properties; Connect
        /// reads each property once and reuses these fields for the remaining three axes.
        /// </summary>
        float _InitSpeed = 1.0f;
        float _HomeSpeed = 1.0f;
        float _MoveSpeed = 1.0f;
        #endregion

        #region constructor and destructor
        /// <summary>
        /// Only fills the two fixed tables; no configuration is read and no port is opened here.
        /// </summary>
        public VMC600Controller(string devName) : base(devName)
        {
            _IndexMapAxis.Add(0, LogicAxisNew.LogicAxis1);
            _IndexMapAxis.Add(1, LogicAxisNew.LogicAxis2);
            _IndexMapAxis.Add(2, LogicAxisNew.LogicAxis3);
            _IndexMapAxis.Add(3, LogicAxisNew.LogicAxis4);

            _AxisStringMap.Add(LogicAxisNew.LogicAxis1, "X");
            _AxisStringMap.Add(LogicAxisNew.LogicAxis2, "Y");
            _AxisStringMap.Add(LogicAxisNew.LogicAxis3, "Z");
            _AxisStringMap.Add(LogicAxisNew.LogicAxis4, "T");
        }

        #endregion

        #region abstract
        /// <summary>
        /// // 和设备初始化
        /// </summary>
        public override void InitializeDevice()
        {
            // Cleared first so that a second call rebuilds the map instead of failing in
            // Dictionary.Add on keys already present.
            _AxisMap.Clear();
            string value = "";
            // The map text is a comma-separated list of index:address pairs. For example
            // "0:0,1:1,2:2,3:3" maps LogicAxis1 to address 0 and so on up to LogicAxis4 at address
            // 3.
            BelteVik.Helper.Config.IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, "MC600", "AddrMap", out value);
            _AxisIndexMaps = value;
            string[] strTemp = _AxisIndexMaps.Split(',');
            foreach (var item in strTemp)
            {
                // A piece without exactly one colon is skipped, so an empty setting leaves the map
                // empty and later per-axis calls throw on lookup. A non-numeric part makes
                // Convert.ToInt32 throw FormatException, and a repeated index makes Add throw
                // ArgumentException.
                string[] strTemp1 = item.Split(':');
                if (2 == strTemp1.Length)
                {
                    _AxisMap.Add(_IndexMapAxis[Convert.ToInt32(strTemp1[0])], Convert.ToInt32(strTemp1[1]));
                }
            }
            _isInit = true;
        }

        #region usr
        /// <summary>
        /// Reads InitSpeed from the device section on every access and also stores the result in
        /// _InitSpeed as a side effect of the read.
        /// </summary>
        public float InitSpeed {
            get
            {
                double value = 10;
                BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "InitSpeed", out value);
                return _InitSpeed = (float)value;
            }
        }
        /// <summary>
        /// Reads HomeSpeed from configuration on every access and stores it in _HomeSpeed; Connect
        /// depends on that store.
        /// </summary>
        public float HomeSpeed
        {
            get
            {
                double value = 10;
                BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "HomeSpeed", out value);
                return _HomeSpeed = (float)value;
            }
        }

        /// <summary>
        /// Reads MoveSpeed from configuration on every access and stores it in _MoveSpeed; Connect
        /// depends on that store.
        /// </summary>
        public float MoveSpeed
        {
            get
            {
                double value = 10;
                BelteVik.Helper.Config.IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "MoveSpeed", out value);
                return _MoveSpeed = (float)value;
            }
          
        }

        public override void Connect()
        {
            try
            {
                // Port settings come from the properties above. Creating a SerialPort object does
                // not open the port by itself.
                SerialPort sp = new SerialPort(_PortName, _BaudRate, Parity.None, _DataBit, StopBits.One);

                // Writes the port name to trace output before any setup, so the trace shows which
                // port was tried even when the setup then fails.
                System.Diagnostics.Trace.WriteLine("MC600: " + _PortName);

                // Sets the port's line terminator to a carriage return, matching the "\r" that
                // ends every command string built in this class.
                sp.NewLine = "\r";
                // The configured read timeout is copied to the port once here, and the command
                // methods also pass _ReadTimeout_ms on each call.
                sp.ReadTimeout = _ReadTimeout_ms;
                sp.Encoding = System.Text.Encoding.ASCII;
                // After the connection is created, Hello and the setup commands below run in
                // order, and the first failure jumps to the catch. SetUnit and the other setters
                // look axes up in _AxisMap, so InitializeDevice must have run before Connect.
                serialConn = SerialConn.GetSerialConn(sp);

                //连接后 设置默认参数
                //1:握手
                Hello();
                //单位
                SetUnit(LogicAxisNew.LogicAxis1, MCAxisUnit.MCAxisUnit_mm);
                SetUnit(LogicAxisNew.LogicAxis2, MCAxisUnit.MCAxisUnit_mm);
                SetUnit(LogicAxisNew.LogicAxis3, MCAxisUnit.MCAxisUnit_mm);
                SetUnit(LogicAxisNew.LogicAxis4, MCAxisUnit.MCAxisUnit_mm);
                // MoveSpeed is read first in the array initializer, and its getter stores the
                // configured value in _MoveSpeed. Because elements are evaluated left to right,
                // the three _MoveSpeed entries after it hold that same value. Starting the array
                // with _MoveSpeed instead would send the field's earlier value, 1.0 on a first
                // connect.
                SetSpeed(new LogicAxisNew[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3, LogicAxisNew.LogicAxis4 }, new float[] { MoveSpeed,_MoveSpeed,_MoveSpeed,_MoveSpeed });
                // Same pattern as the speed line: the HomeSpeed getter refreshes _HomeSpeed before
                // the other three elements read it.
                SetHomeSpeed(new LogicAxisNew[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3, LogicAxisNew.LogicAxis4 }, new float[] { HomeSpeed,_HomeSpeed,_HomeSpeed,_HomeSpeed });
                // The InitSpeed getter refreshes _InitSpeed before the remaining three elements
                // read it.
                SetInitSpeed(new LogicAxisNew[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3, LogicAxisNew.LogicAxis4 }, new float[] { InitSpeed,_InitSpeed,_InitSpeed,_InitSpeed });
                // Every axis gets MCHomeMode_SW, which Setsechhomemode sends as the digit 2.
                Setsechhomemode(new LogicAxisNew[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3, LogicAxisNew.LogicAxis4 }, new MCHomeMode[] { MCHomeMode.MCHomeMode_SW,MCHomeMode.MCHomeMode_SW,MCHomeMode.MCHomeMode_SW,MCHomeMode.MCHomeMode_SW });
                // MCStageType_T is sent as the letter T for each of the four axes.
                SetStageStyle(LogicAxisNew.LogicAxis1, MCStageType.MCStageType_T);
                SetStageStyle(LogicAxisNew.LogicAxis2, MCStageType.MCStageType_T);
                SetStageStyle(LogicAxisNew.LogicAxis3, MCStageType.MCStageType_T);
                SetStageStyle(LogicAxisNew.LogicAxis4, MCStageType.MCStageType_T);
                // The pitch of 2 here and the SetStageStepsRev value of 1600 on the next line are
                // fixed values sent to every axis; they are not read from configuration.
                SetStagePitch(new LogicAxisNew[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3, LogicAxisNew.LogicAxis4 }, new float[] { 2f,  2f,  2f,  2f});
                SetStageStepsRev(new LogicAxisNew[] { LogicAxisNew.LogicAxis1, LogicAxisNew.LogicAxis2, LogicAxisNew.LogicAxis3, LogicAxisNew.LogicAxis4 }, new float[] { 1600, 1600, 1600, 1600 });

                // Set only after every setup command has been accepted.
                Connected = true;
            }
            catch (Exception ex)
            {
                // Marks the device as disconnected before rethrowing, but serialConn keeps any
                // connection created above.
                Connected = false;
                throw ex;
            }
        }
        public override void DisConnect()
        {
            try
            {
                // The connection is closed and dropped only when it reports open; a connection
                // that is not open stays referenced.
                if (serialConn != null)
                {
                    if (serialConn.IsOpen)
                    {
                        serialConn.Close();
                        serialConn = null;
                    }
                }

                // If Close throws, the exception is swallowed and this line is skipped, so
                // Connected keeps its earlier value and DisConnect itself does not throw.
                Connected = false;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 恢复初始状态
        /// </summary>
        public override void Reset()
        {
        }
        #endregion

        #endregion

        /// <summary>
        /// Converts an axis letter taken from a reply back to a logical axis, ignoring case; any
        /// text other than X, Y, Z or T falls back to LogicAxis1.
        /// </summary>
        LogicAxisNew AxisNameToLogicAxis(string axsName)
        {
            LogicAxisNew axsType = LogicAxisNew.LogicAxis1;
            if (axsName.ToUpper() == "X")
            {
                axsType = LogicAxisNew.LogicAxis1;
            }
            else if (axsName.ToUpper() == "Y")
            {
                axsType = LogicAxisNew.LogicAxis2;
            }
            else if (axsName.ToUpper() == "Z")
            {
                axsType = LogicAxisNew.LogicAxis3;
            }
            else if (axsName.ToUpper() == "T")
            {
                axsType = LogicAxisNew.LogicAxis4;
            }
            return axsType;
        }
        #region IAxisMotion 接口实现

        /// <summary>
        /// Turns one reply line into an MCResponseMsg. The plain replies OK and READY mean success,
        /// E01 and E02 map to command and parameter errors, and any other text is OthErr unless the
        /// frame type lets it be parsed as an axis frame. A null line gives OthErr and leaves
        /// repMsg and type unset.
        /// </summary>
        MCResponseMsg CheckRepMsg(string str, RespFrameType type = RespFrameType.RespFrameType_OK)
        {
            MCResponseMsg msg = new MCResponseMsg();
            if (str == null)
            {
                msg.repStatus = McStatus.McStatus_OthErr;
                return msg;
            }
            msg.repMsg = str;
            // Every non-null line gets type OK, so callers that test type == OK together with the
            // status are in effect testing only the status for any non-null line.
            msg.type = MCRespMsgType.MCRespMsgType_OK;
            if (("OK" == str) || ("READY" == str))
            {
                msg.repStatus = McStatus.McStatus_OK;
            }
            else if ("E01" == str)
            {
                msg.repStatus = McStatus.McStatus_ErrCmd;
            }
            else if ("E02" == str)
            {
                msg.repStatus = McStatus.McStatus_ErrPara;
            }
            else
            {
                msg.repStatus = McStatus.McStatus_OthErr;
                // A move frame is split on spaces into exactly two parts, and the second part is
                // split on a comma. The status becomes OK only when the text after the comma is
                // OK. For example, "Y 3,OK" gives LogicAxis2 and OK, while a line with an extra
                // space fails the two-part check and stays OthErr.
                if (RespFrameType.RespFrameType_Move == type)
                {
                    //message form: X OK,n
                    string[] strtemps = str.Split(' ');
                    if (2 == strtemps.Length)
                    {
                        // The letter goes through AxisNameToLogicAxis, so an unrecognised letter
                        // is reported as LogicAxis1.
                        msg.axisType = AxisNameToLogicAxis(strtemps[0].Trim());

                        string[] strtemps1 = strtemps[1].Split(',');

                        if (2 == strtemps1.Length)
                        {
                            if ("OK" == strtemps1[1].Trim().ToUpper())
                            {
                                msg.repStatus = McStatus.McStatus_OK;
                            }
                        }
                    }

                }
                else if (RespFrameType.RespFrameType_Get == type)
                {
                    //message form: X xx mm,n
                    string[] strtemps = str.Split(' ');
                    // A get frame needs exactly one space, followed by three comma-separated
                    // fields of which the last is OK; the middle field becomes ReserveVal. For
                    // example, "X 1,12.5,OK" yields LogicAxis1 and ReserveVal "12.5", and the text
                    // is left unparsed here.
                    if (2 == strtemps.Length)
                    {
                        msg.axisType = AxisNameToLogicAxis(strtemps[0].Trim());

                        string[] strtemps1 = strtemps[1].Split(',');
                        if ((3 == strtemps1.Length) && (strtemps1[2].Trim().ToUpper() == "OK"))
                        {
                            msg.ReserveVal = strtemps1[1];
                            msg.repStatus = McStatus.McStatus_OK;
                        }
                    }
                }
            }
            return msg;
        }
        /// <summary>
        /// Copies the command into a new array one element longer and puts a carriage return in the
        /// last slot, so "Hello" becomes six characters ending in \r. The input string is not
        /// changed, and a null cmd throws when its Length is read.
        /// </summary>
        public char[] GenerateCmd(string cmd)
        {
            int len = cmd.Length;
            char[] strs = cmd.ToCharArray();
            char[] strs1 = new char[len + 1];
            for (int i = 0; i < len; ++i)
            {
                strs1[i] = strs[i];
            }
            strs1[len] = '\r';
            return strs1;
        }

        public void Hello()
        {
            try
            {
                // The command already ends in \r, like every command string in this class.
                string cmd = "Hello\r";
                // Checked here so that a Hello before Connect fails with an exception naming the
                // command rather than a null reference.
                if (serialConn == null)
                {
                    throw new Exception(cmd + " Err");
                }
                // One write and one reply line. Only OK or READY counts as success; anything else,
                // including E01, E02 or a reply that does not arrive, throws.
                string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                if (rep.repStatus != McStatus.McStatus_OK)
                {
                    throw new Exception(cmd + " Err");
                }
            }
            catch (Exception ex)
            {
                // Rethrows the caught exception to the caller; this try/catch, like the ones in
                // the other command methods, adds no handling of its own.
                throw ex;
            }
        }

        /// <summary>
        /// Sends one SetStageDistance command per axis, pairing axis[i] with diss[i], and stops at
        /// the first refused reply, so earlier axes are already changed. It does not look the axis
        /// up in _AxisMap, so InitializeDevice is not needed for it.
        /// </summary>
        public void SetStageDistance(LogicAxisNew[] axis, float[] diss)
        {
            try
            {
                // Null arrays or arrays of different lengths are rejected before anything is sent;
                // two empty arrays pass and send nothing.
                if ((null == axis) || (null == diss)
                    || (axis.Length != diss.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    float dis = diss[i];

                    // The float is formatted by string.Format's default formatting. For example,
                    // 2.5 for LogicAxis2 gives "SetStageDistance Y,2.5\r".
                    string cmd = string.Format("SetStageDistance {0},{1}\r", _AxisStringMap[axs], dis);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sets the stage style of one axis: MCStageType_R is sent as R and every other value as T.
        /// </summary>
        public void SetStageStyle(LogicAxisNew axis, MCStageType type)
        {
            try
            {
                // The looked-up address is not placed in the command. The lookup does throw
                // KeyNotFoundException when the axis is missing from _AxisMap, before any command
                // goes out; the same applies in the methods below.
                int addr = _AxisMap[axis];
                char t = 'T';
                if (MCStageType.MCStageType_R == type)
                {
                    t = 'R';
                }
                else
                {
                    t = 'T';
                }

                string cmd = string.Format("SetStageStyle {0},{1}\r", _AxisStringMap[axis], t);
                string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                if (rep.repStatus != McStatus.McStatus_OK)
                {
                    throw new Exception(cmd + " Err");
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same loop as SetStageDistance, but it sends SetStagePitch with pitch[i] for axis[i].
        /// Each axis must be in _AxisMap, and the loop stops at the first refused reply.
        /// </summary>
        public void SetStagePitch(LogicAxisNew[] axis, float[] pitch)
        {
            try
            {
                if ((null == axis) || (null == pitch)
                    || (axis.Length != pitch.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];
                    float p = pitch[i];

                    string cmd = string.Format("SetStagePitch {0},{1}\r", _AxisStringMap[axs], p);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends SetStageStepsRev with steps[i]. Although the values are floats, 1600 formats as
        /// "1600", so Connect's call sends "SetStageStepsRev X,1600\r" for the first axis.
        /// </summary>
        public void SetStageStepsRev(LogicAxisNew[] axis, float[] steps)
        {
            try
            {
                if ((null == axis) || (null == steps)
                    || (axis.Length != steps.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];
                    float p = steps[i];

                    string cmd = string.Format("SetStageStepsRev {0},{1}\r", _AxisStringMap[axs], p);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends SetStageDriveRat for each axis with the matching rats value. An axis missing from
        /// _AxisMap throws before its own command, after earlier axes have already been set.
        /// </summary>
        public void SetStageDriveRat(LogicAxisNew[] axis, float[] rats)
        {
            try
            {
                if ((null == axis) || (null == rats)
                    || (axis.Length != rats.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];
                    float rt = rats[i];

                    string cmd = string.Format("SetStageDriveRat {0},{1}\r", _AxisStringMap[axs], rt);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends SetStageRadius for each axis with the matching radius value, and throws on the
        /// first reply that is not OK or READY.
        /// </summary>
        public void SetStageRadius(LogicAxisNew[] axis, float[] radius)
        {
            try
            {
                if ((null == axis) || (null == radius)
                    || (axis.Length != radius.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];
                    float rd = radius[i];

                    string cmd = string.Format("SetStageRadius {0},{1}\r", _AxisStringMap[axs], rd);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends the work state as one letter: MCWorkState_O becomes O and any other state becomes
        /// C.
        /// </summary>
        public void SetStageWorkState(LogicAxisNew[] axis, MCWorkState[] state)
        {
            try
            {
                if ((null == axis) || (null == state)
                    || (axis.Length != state.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    char st = 'O';
                    if (state[i] == MCWorkState.MCWorkState_O)
                    {
                        st = 'O';
                    }
                    else
                    {
                        st = 'C';
                    }
                    string cmd = string.Format("SetStageWorkState {0},{1}\r", _AxisStringMap[axs], st);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 设置某运动轴单位
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="unit"></param>
        public void SetUnit(LogicAxisNew axis, MCAxisUnit unit)
        {
            try
            {
                // Unit letters sent: mm as m, um as u, PP as s and deg as d. Any other enum value
                // throws before a command is written. Connect uses this with mm for all four axes.
                int addr = _AxisMap[axis];
                char u = 'm';
                if (unit == MCAxisUnit.MCAxisUnit_mm)
                {
                    u = 'm';
                }
                else if (MCAxisUnit.MCAxisUnit_um == unit)
                {
                    u = 'u';
                }
                else if (MCAxisUnit.MCAxisUnit_PP == unit)
                {
                    u = 's';
                }
                else if (MCAxisUnit.MCAxisUnit_deg == unit)
                {
                    u = 'd';
                }
                else
                {
                    throw new Exception("Invalid MCAXISUNIT");
                }
                string cmd = string.Format("SetUnit {0},{1}\r", _AxisStringMap[axis], u);
                string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                if (rep.repStatus != McStatus.McStatus_OK)
                {
                    throw new Exception(cmd + " Err");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends the origin mode for each axis: MCOriginMode_N as N and MCOriginMode_P as P; any
        /// other value keeps the initial P.
        /// </summary>
        public void Setorigin(LogicAxisNew[] axis, MCOriginMode[] modes)
        {
            try
            {
                if ((null == axis) || (null == modes)
                    || (axis.Length != modes.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    char md = 'P';
                    if (MCOriginMode.MCOriginMode_N == modes[i])
                    {
                        md = 'N';
                    }
                    else if (modes[i] == MCOriginMode.MCOriginMode_P)
                    {
                        md = 'P';
                    }
                    string cmd = string.Format("Setorigin {0},{1}\r", _AxisStringMap[axs], md);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends a numeric homing mode for each axis: MCHomeMode_ML as 1 and MCHomeMode_SW as 2;
        /// any other value keeps the initial 1.
        /// </summary>
        public void Setsechhomemode(LogicAxisNew[] axis, MCHomeMode[] modes)
        {
            try
            {
                if ((null == axis) || (null == modes)
                    || (axis.Length != modes.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    int md = 1;
                    if (MCHomeMode.MCHomeMode_ML == modes[i])
                    {
                        md = 1;
                    }
                    else if (modes[i] == MCHomeMode.MCHomeMode_SW)
                    {
                        md = 2;
                    }

                    string cmd = string.Format("Setsechhomemode {0},{1}\r", _AxisStringMap[axs], md);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends SetUserOrigin with a fixed second field of 0 for each axis. There is no value
        /// array, so only the axis array is checked for null.
        /// </summary>
        public void SetUserOrigin(LogicAxisNew[] axis)
        {
            try
            {
                if (null == axis)
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    string cmd = string.Format("SetUserOrigin {0},{1}\r", _AxisStringMap[axs], 0);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// string.Format formats the bool as True or False, so the command reads, for example,
        /// "SetUserLimitAble X,True\r".
        /// </summary>
        public void SetUserLimitAble(LogicAxisNew[] axis, bool[] limits)
        {
            try
            {
                if ((null == axis) || (null == limits)
                    || (axis.Length != limits.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    bool lmt = limits[i];
                    string cmd = string.Format("SetUserLimitAble {0},{1}\r", _AxisStringMap[axs], lmt);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends the encoder style letter for each axis: EncoderType_R as R, and EncoderType_L or
        /// any other value as L.
        /// </summary>
        public void SetEncoserStyle(LogicAxisNew[] axis, EncoderType[] types)
        {
            try
            {
                if ((null == axis) || (null == types)
                    || (axis.Length != types.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    char tp = 'L';
                    if (types[i] == EncoderType.EncoderType_L)
                    {
                        tp = 'L';
                    }
                    else if (EncoderType.EncoderType_R == types[i])
                    {
                        tp = 'R';
                    }

                    string cmd = string.Format("SetEncoserStyle {0},{1}\r", _AxisStringMap[axs], tp);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends resolutions[i] for axis[i] in a SetEncoderResolution command, and stops at the
        /// first reply that is not OK or READY.
        /// </summary>
        public void SetEncoderResolution(LogicAxisNew[] axis, float[] resolutions)
        {
            try
            {
                if ((null == axis) || (null == resolutions)
                    || (axis.Length != resolutions.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    string cmd = string.Format("SetEncoderResolution {0},{1}\r", _AxisStringMap[axs], resolutions[i]);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Sends SetInitSpeed for each axis; Connect calls it with the configured InitSpeed for all
        /// four axes.
        /// </summary>
        public void SetInitSpeed(LogicAxisNew[] axis, float[] speed)
        {
            try
            {
                if ((null == axis) || (null == speed)
                    || (axis.Length != speed.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    float sp = speed[i];
                    string cmd = string.Format("SetInitSpeed {0},{1}\r", _AxisStringMap[axs], sp);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if ((null == rep) || (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends SetHomeSpeed for each axis. The reply returned by WriteAndReadLine is not passed
        /// to CheckRepMsg, so a reply of E01 or E02 does not raise an exception here; only a
        /// failing write or read does.
        /// </summary>
        public void SetHomeSpeed(LogicAxisNew[] axis, float[] speed)
        {
            try
            {
                if ((null == axis) || (null == speed)
                    || (axis.Length != speed.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    float sp = speed[i];
                    string cmd = string.Format("SetHomeSpeed {0},{1}\r", _AxisStringMap[axs], sp);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);

                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The soft upper limit is sent under the device command name SetUserPositiveLimit, with
        /// one command and one checked reply per axis.
        /// </summary>
        public void SetSoftUpLimit(LogicAxisNew[] axis, float[] limit)
        {
            try
            {
                if ((null == axis) || (null == limit)
                    || (axis.Length != limit.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    float lt = limit[i];

                    string cmd = string.Format("SetUserPositiveLimit {0},{1}\r", _AxisStringMap[axs], lt);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Sends the single command loaddefault, which names no axis, so it needs no address map;
        /// only OK or READY is accepted.
        /// </summary>
        public void ResetToFactoryDefault()
        {
            try
            {
                string cmd = "loaddefault\r";
                string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                if (rep.repStatus != McStatus.McStatus_OK)
                {
                    throw new Exception(cmd + " Err");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The soft lower limit is sent as SetUserNegativeLimit and follows the same pattern as
        /// SetSoftUpLimit.
        /// </summary>
        public void SetSoftLowLimit(LogicAxisNew[] axis, float[] limit)
        {
            try
            {
                if ((null == axis) || (null == limit)
                    || (axis.Length != limit.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    float lt = limit[i];

                    string cmd = string.Format("SetUserNegativeLimit {0},{1}\r", _AxisStringMap[axs], lt);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends SetSpeed for each axis. Connect uses it with the configured MoveSpeed, and later
        /// calls overwrite the device value only for the axes passed.
        /// </summary>
        public void SetSpeed(LogicAxisNew[] axis, float[] speed)
        {
            try
            {
                if ((null == axis) || (null == speed)
                    || (axis.Length != speed.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    float sp = speed[i];

                    string cmd = string.Format("SetSpeed {0},{1}\r", _AxisStringMap[axs], sp);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Queries each axis with Position? and fills poss in the same order as axis. An empty
        /// array gives an empty result without any serial traffic.
        /// </summary>
        public void GetPosition(LogicAxisNew[] axis, out double[] poss)
        {
            try
            {
                if ((null == axis)
                    )
                {
                    throw new Exception("Invalid Parameter");
                }

                poss = new double[axis.Length];
                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];


                    string cmd = string.Format("Position? {0}\r", _AxisStringMap[axs]);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    // The reply is checked as a get frame, so it needs the three comma fields
                    // handled in CheckRepMsg; a non-matching reply throws before any parsing.
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_Get);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    double tempPos = -1;
                    // double.TryParse uses the current culture, so ReserveVal must be in that
                    // culture's number format. A value that does not parse throws instead of
                    // leaving -1 in the result.
                    if (double.TryParse(rep.ReserveVal, out tempPos))
                    {
                        poss[i] = tempPos;
                    }
                    else
                    {
                        throw new Exception("prase getpositon err!");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Acceleration is sent under the device command name SetAccSpeed, with one command and one
        /// checked reply per axis.
        /// </summary>
        public void SetAcc(LogicAxisNew[] axis, float[] acc)
        {
            try
            {
                if ((null == axis) || (null == acc)
                    || (axis.Length != acc.Length))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    float ac = acc[i];

                    string cmd = string.Format("SetAccSpeed {0},{1}\r", _AxisStringMap[axs], ac);
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    MCResponseMsg rep = CheckRepMsg(ret, RespFrameType.RespFrameType_OK);
                    if (rep.repStatus != McStatus.McStatus_OK)
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 回原点 阻塞操作
        /// </summary>
        /// <param name="axis"></param>
        public void GoOrign(LogicAxisNew[] axis, int timeout = 30000, bool waitDone = true)
        {
            try
            {
                if ((null == axis) )
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    // Axes are commanded one at a time, and each waits for its own two reply lines
                    // before the next axis starts; timeout limits the wait for the second line
                    // through WriteReadResp.
                    string cmd = string.Format("GoOrigion {0}\r", _AxisStringMap[axs]);
                    #region 包含两条返回信息的指令
                    // The first line is the acknowledgement, checked as a plain reply, and the
                    // second is the completion frame, checked as a move frame. If either fails,
                    // the method throws and later axes are not sent.
                    string[] strTemps = WriteReadResp(cmd, timeout);
                    MCResponseMsg rep = CheckRepMsg(strTemps[0], RespFrameType.RespFrameType_OK);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    rep = CheckRepMsg(strTemps[1], RespFrameType.RespFrameType_Move);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    #endregion
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes cmd, reads the acknowledgement within _ReadTimeout_ms and then a second line
        /// within timeout, and retries the whole exchange up to trycnt times when either read
        /// throws. With trycnt 3, success on the first try leaves i at 1 and success on the third
        /// leaves i at 3, and both return. Three failures leave i at 4, which is above 3, and the
        /// method throws.
        /// </summary>
        string[] WriteReadResp(string cmd, int timeout = 30000, int trycnt = 3)
        {
            string[] strRes = new string[2];
            int i = 0;
            while (i++ < trycnt)
            {
                try
                {
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    string resp = serialConn.ReadLineOnly(timeout);

                    strRes[0] = ret;
                    strRes[1] = resp;
                }
                catch
                {
                    // A retry writes the command again, so a device that acted on an earlier write
                    // receives the command a second time.
                    continue;
                }
                break;
            }
            if (i > trycnt)
            {
                throw new Exception("write read resp timeout!");
            }
            return strRes;
        }

        /// <summary>
        /// Works like WriteReadResp but reads RespCnt - 1 further lines after the acknowledgement,
        /// for commands that report once per axis. The array always has at least one slot, and for
        /// a RespCnt of 1 or less only the acknowledgement is read.
        /// </summary>
        string[] WriteReadRespn(string cmd, int timeout = 30000, int RespCnt = 5, int trycnt = 3)
        {
            string[] strRes = new string[Math.Max(RespCnt, 1)];
            int i = 0;
            while (i++ < trycnt)
            {
                try
                {
                    string ret = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 0);
                    strRes[0] = ret;
                    // A fixed 20 ms pause comes between the acknowledgement and the first of the
                    // further reads.
                    Thread.Sleep(20);
                    // With RespCnt 3, two more lines are read into slots 1 and 2. Each read has
                    // its own timeout, so the total wait can reach twice timeout.
                    for (int j = 0; j < RespCnt - 1; j++)
                    {
                        string resp = serialConn.ReadLineOnly(timeout);
                        strRes[j + 1] = resp;
                    }

                }
                catch
                {
                    continue;
                }
                break;
            }
            // Same retry accounting as WriteReadResp: i ends above trycnt only when every attempt
            // threw.
            if (i > trycnt)
            {
                throw new Exception("write read resp timeout!");
            }
            return strRes;
        }

        /// <summary>
        /// 回零操作
        /// </summary>
        /// <param name="axis"></param>
        public void GoHome(LogicAxisNew[] axis, int timeout = 30000, bool waitDone = true)
        {
            try
            {
                if ((null == axis))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {

                    // current position
                    double[] tempose;
                    // Each axis is queried first, and one whose reported position is within 1e-6
                    // of zero is skipped without sending GoHome. A failed query throws from
                    // GetPosition and stops the loop.
                    GetPosition(new LogicAxisNew[] { axs }, out tempose);
                    double curPos = tempose[0];
                    if (Math.Abs(curPos) < 0.000001)
                    {
                        continue;
                    }

                    int addr = _AxisMap[axs];

                    // GoHome then uses the same two-line exchange as GoOrign, one axis after
                    // another.
                    string cmd = string.Format("GoHome {0}\r", _AxisStringMap[axs]);
                    #region 包含两条返回信息的指令
                    string[] strTemps = WriteReadResp(cmd, timeout);
                    MCResponseMsg rep = CheckRepMsg(strTemps[0], RespFrameType.RespFrameType_OK);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    rep = CheckRepMsg(strTemps[1], RespFrameType.RespFrameType_Move);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    #endregion
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 回零操作
        /// </summary>
        /// <param name="axis"></param>
        public void GoHomeEx(LogicAxisNew[] axis, int timeout = 30000, bool waitDone = true)
        {
            try
            {
                if ((null == axis))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                // Builds one command that flags the four axes with Y or N in the fixed order X, Y,
                // Z, T, and counts one reply for the acknowledgement plus one per flagged axis.
                // For {LogicAxis1, LogicAxis3} this gives "GonAxisHome Y,N,Y,N\r" with respCnt 3.
                // A repeated entry counts once because Contains is used, and an empty array gives
                // all N with respCnt 1.
                string cmd = "GonAxisHome";
                int respCnt = 1;
                if (axis.Contains(LogicAxisNew.LogicAxis1))
                {
                    cmd += " Y,";
                    respCnt++;
                }
                else
                    cmd += " N,";
                if (axis.Contains(LogicAxisNew.LogicAxis2))
                {
                    cmd += "Y,";
                    respCnt++;
                }
                else
                    cmd += "N,";
                if (axis.Contains(LogicAxisNew.LogicAxis3))
                {
                    cmd += "Y,";
                    respCnt++;
                }
                else
                    cmd += "N,";
                if (axis.Contains(LogicAxisNew.LogicAxis4))
                {
                    cmd += "Y";
                    respCnt++;
                }
                else
                    cmd += "N";

                cmd += "\r";

                // Each per-axis read uses a fixed 15000 ms limit here rather than the timeout
                // argument.
                string[] strTemps = WriteReadRespn(cmd, 15000, respCnt);
                if (strTemps.Length != respCnt)
                {
                    throw new Exception("Read Resp Error!");
                }
                MCResponseMsg rep = CheckRepMsg(strTemps[0], RespFrameType.RespFrameType_OK);
                if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                {
                    throw new Exception(cmd + " Err");
                }
                // The remaining lines are checked as move frames in arrival order and are not
                // matched to a particular axis, so any one failure throws for the whole command.
                for (int j = 1; j < respCnt; j++)
                {
                    rep = CheckRepMsg(strTemps[j], RespFrameType.RespFrameType_Move);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 相对极限或绝对定位
        /// </summary>
        /// <param name="axis"></param>
        public void MoveTo(LogicAxisNew[] axis, double Dis, MCMoveDirection mvDir = MCMoveDirection.MCMoveDirection_Negative, int timeout = 60000, bool waitDone = true, MCMoveType mvType = MCMoveType.MCMoveType_Abs)
        {
            try
            {
                MCWorkState workSt = MCWorkState.MCWorkState_O;
                if ((null == axis))
                {
                    throw new Exception("Invalid Parameter");
                }


                int i = 0;
                foreach (var axs in axis)
                {

                    // current position
                    double[] tempose;
                    // Each axis costs one position query before its move command, and a failed
                    // query throws and stops the remaining axes.
                    GetPosition(new LogicAxisNew[] { axs }, out tempose);
                    if (tempose != null)
                    {
                        double curPos = tempose[0];
                        int curDir = mvDir == MCMoveDirection.MCMoveDirection_Postive ? 1 : -1;
                        // Same skip rule as MoveToEx. On an absolute move, an axis within 1e-6 of
                        // the signed target (Dis multiplied by +1 or -1) is not commanded.
                        if (mvType == MCMoveType.MCMoveType_Abs && Math.Abs(curPos - Dis * curDir) < 0.000001)
                        {
                            continue;
                        }
                    }

                    int addr = _AxisMap[axs];
                    char dir = mvDir == MCMoveDirection.MCMoveDirection_Postive ? 'P' : 'N';
                    char type = mvType == MCMoveType.MCMoveType_Abs ? 'A' : 'R';
                    char state = workSt == MCWorkState.MCWOrkState_C ? 'C' : 'O';
                    // The distance is sent as a magnitude, with the direction as a separate
                    // letter. For an absolute move on LogicAxis2 with Negative, both Dis 3.5 and
                    // Dis -3.5 send A, N and 3.5, because only the direction argument sets the
                    // sign.
                    string cmd = string.Format("GoPosition {0},{1},{2},{3},{4}\r", _AxisStringMap[axs], state, type, dir, Math.Abs(Dis));

                    System.Diagnostics.Trace.WriteLine("MC600 " + cmd);

                    #region 包含两条返回信息的指令
                    // Unlike MoveToEx, each axis waits for its acknowledgement and completion
                    // before the next axis is commanded, so the axes move one after another.
                    string[] strTemps = WriteReadResp(cmd, timeout);
                    MCResponseMsg rep = CheckRepMsg(strTemps[0], RespFrameType.RespFrameType_OK);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    rep = CheckRepMsg(strTemps[1], RespFrameType.RespFrameType_Move);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    #endregion
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void MoveToEx(LogicAxisNew[] axis, double Dis, MCMoveDirection mvDir = MCMoveDirection.MCMoveDirection_Negative, int timeout = 10000, bool waitDone = true, MCMoveType mvType = MCMoveType.MCMoveType_Abs)
        {
            try
            {
                // workSt stays MCWorkState_O, so the state letter in every command here is O. For
                // example, Dis 3.5, Negative and an absolute move on LogicAxis2 give "GoPosition
                // Y,O,A,N,3.5\r".
                MCWorkState workSt = MCWorkState.MCWorkState_O;
                if ((null == axis))
                {
                    throw new Exception("Invalid Parameter");
                }
                // cmdDic holds one prepared command per axis letter, so passing the same axis
                // twice, unless it is already at its target, makes Add throw ArgumentException
                // before anything is written. finishList collects the completion lines taken by
                // the reader task.
                Dictionary<string, string> cmdDic = new Dictionary<string, string>();
                List<string> finishList = new List<string>();

                int i = 0;
                foreach (var axs in axis)
                {

                    // current position
                    double[] tempose;
                    GetPosition(new LogicAxisNew[] { axs }, out tempose);
                    double curPos = tempose[0];
                    int curDir = mvDir == MCMoveDirection.MCMoveDirection_Postive ? 1 : -1;
                    // The target is compared as a signed value: Dis combined with direction. For
                    // example, Dis 5 with Negative gives -5, and an axis at -5 is skipped. This
                    // comparison holds only for absolute moves, so only they are skipped.
                    if (mvType == MCMoveType.MCMoveType_Abs && Math.Abs(curPos - Dis * curDir) < 0.000001)
                    {
                        continue;
                    }

                    int addr = _AxisMap[axs];
                    char dir = mvDir == MCMoveDirection.MCMoveDirection_Postive ? 'P' : 'N';
                    char type = mvType == MCMoveType.MCMoveType_Abs ? 'A' : 'R';
                    char state = workSt == MCWorkState.MCWorkState_O ? 'O' : 'C';
                    string cmd = string.Format("GoPosition {0},{1},{2},{3},{4}\r", _AxisStringMap[axs], state, type, dir, Math.Abs(Dis));

                    System.Diagnostics.Trace.WriteLine("MC600 " + cmd);

                    cmdDic.Add(_AxisStringMap[axs], cmd);
                    i++;
                }
                // When every axis is already at its absolute target, nothing is written and no
                // reader task is started.
                if (cmdDic.Count == 0)
                {
                    return;
                }
                bool isExcept = false;
                DateTime stTime = DateTime.UtcNow;
                // The reader task starts before any command is written so that an early "X OK,n"
                // completion line is not lost. It polls in 499 ms slices, keeping the input that
                // arrives between its polls, and ends on the first failing frame, when every sent
                // axis has reported, or once the timeout has elapsed.
                var readTask = Task.Run(() =>
                {
                    while (true)
                    {
                        string resp = "";
                        try
                        {
                            // The short 499 ms limit lets the loop check the overall deadline
                            // after each poll; a read that throws leaves resp empty.
                            resp = serialConn.ReadLineOnly(499, true);
                        }
                        catch { }
                        // Lines of four characters or fewer, such as OK or E01, are ignored, and
                        // so is the empty result of a poll that threw. A longer line whose status
                        // is not OK ends the task as a failure, and any other longer line counts
                        // as one completion.
                        if (resp.Length > 4)
                        {
                            MCResponseMsg rep = CheckRepMsg(resp, RespFrameType.RespFrameType_Move);
                            if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                            {
                                isExcept = true;
                                return;
                            }
                            // Counting is by number of lines, not by axis letter, so the task ends
                            // once as many successful lines have arrived as commands were sent.
                            finishList.Add(rep.repMsg);
                            if (finishList.Count == cmdDic.Count)
                                return;
                        }
                        // Checked after each poll, so the reader can run up to about one 499 ms
                        // poll past timeout.
                        if ((DateTime.UtcNow - stTime).TotalMilliseconds > timeout)
                        {
                            isExcept = true;
                            return;
                        }
                    }

                });

                // The commands go out one after another without waiting for replies, so the axes
                // move concurrently while the reader task collects their completions.
                foreach (var item in cmdDic)
                {
                    serialConn.WriteLineOnly(item.Value, 499);
                }

                // The extra 700 ms covers the reader's last poll past timeout. If the task is
                // still running after that, this throws without stopping the task.
                if (!readTask.Wait(timeout + 700))
                {
                    throw new Exception("Wait MoveTo timeout!");
                }

                // A reader that ended on its own deadline leaves fewer completions than commands.
                // Either a short count or the reader's failure flag raises the same MoveTo
                // exception.
                if (cmdDic.Count != finishList.Count)
                {
                    isExcept = true;
                }
                if (isExcept)
                {
                    throw new Exception("MoveTo Exception!");
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 停止轴运动
        /// </summary>
        /// <param name="axis"></param>
        public void Halt(LogicAxisNew[] axis, int timeout = 3000)
        {
            try
            {
                if ((null == axis))
                {
                    throw new Exception("Invalid Parameter");
                }

                int i = 0;
                foreach (var axs in axis)
                {
                    int addr = _AxisMap[axs];

                    // Each STOP waits for an acknowledgement and then a second line through
                    // WriteReadResp, using its default 30000 ms limit for the second line. A
                    // failure in either throws before later axes are stopped.
                    string cmd = string.Format("STOP {0}\r", _AxisStringMap[axs]);
                    string[] strTemps = WriteReadResp(cmd);
                    MCResponseMsg rep = CheckRepMsg(strTemps[0], RespFrameType.RespFrameType_OK);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    rep = CheckRepMsg(strTemps[1], RespFrameType.RespFrameType_Move);
                    if ((rep.type == MCRespMsgType.MCRespMsgType_OK) && (rep.repStatus != McStatus.McStatus_OK))
                    {
                        throw new Exception(cmd + " Err");
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
