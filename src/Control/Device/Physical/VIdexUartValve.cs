/*
 * Drives a rotary selection valve over a serial port using single-letter ASCII commands that end
 * in a carriage return: M homes, S reads the position, P moves, E reads the last error and R reads
 * the firmware version. Port name, baud rate, timeout and position count are read from the INI
 * configuration, in a section named either "SV1" or the device name. With a negative deviceIndex
 * each command uses line-based exchanges; with a non-negative one it writes raw bytes and decodes
 * the reply as trimmed ASCII. Connect must run first, because it opens the port, loads
 * MaxPositions and homes the valve. GotoPosition sends the move, confirms it through GetPosition,
 * and on failure adds the code from GetLastError to the message.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using BelteVik.Control.Helper.Tool;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;

namespace BelteVik.Control.Device.Physical
{
    public class VIdexUartValve : DevBase, ISelectionValve, IDisposable, IDetectable
    {
        private SerialConn serialConn;
        /// <summary>
        /// Stays -1 unless the two-argument constructor sets it; a negative value selects the
        /// line-based exchange in every command method.
        /// </summary>
        private readonly int deviceIndex = -1;
        private readonly char ENDCHAR = '\r';
        /// <summary>
        /// Used as the INI section for all settings; the one-argument constructor replaces it with
        /// DeviceName.
        /// </summary>
        private readonly string CONFIG_CATEGORY_INDEXUART = "SV1";
        private readonly string DEV_CFG_NAME = BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName;

        /// <summary>
        /// Checked against the parsed status reply in GetPosition. For example, a reply of "2C"
        /// parses to 44 and is reported as a data CRC error.
        /// </summary>
        private Dictionary<int, string> VIdexUartErrorDic = new Dictionary<int, string>()
        { 
            {0x2C,"data CRC error."}, 
            {0x37,"data integrity error."},
            {0x42,"valve positioning error."},
            {0x4D,"valve configuration error or command mode error."},
            {0x58,"non-volatile memory error."},
            {0x63,"valve failure (valve can not be homed)."}, 
        };

        /// <summary>
        /// Stays 0 until Connect loads it from config, so GotoPosition rejects any positive target
        /// before a connect.
        /// </summary>
        private int _MaxPositions = 0;

        public VIdexUartValve(string devName,int deviceIndex)
            :base(devName)
        {
            this.deviceIndex = deviceIndex;
        }

        public VIdexUartValve(string devName)
            :base(devName)
        {
            CONFIG_CATEGORY_INDEXUART = DeviceName;
        }

        public string PortName
        {
            get
            {
                // The variable is passed as an out argument, so the returned value is whatever the
                // config helper assigns, not this initializer; the same holds for BaudRate and
                // ReadTimeout_ms.
                string portName = "";
                IniMgr.Get.GetStringFromConfig(DEV_CFG_NAME, CONFIG_CATEGORY_INDEXUART,
                    nameof(PortName), out portName);
                return portName;
            }
        }

        public int BaudRate
        {
            get
            {
                int baudRate = 19200;
                IniMgr.Get.GetIntFromConfig(DEV_CFG_NAME, CONFIG_CATEGORY_INDEXUART,
                    nameof(BaudRate), out baudRate);
                return baudRate;
            }
        }

        public int ReadTimeout_ms
        {
            get
            {
                int readtimeout = 10000;
                IniMgr.Get.GetIntFromConfig(DEV_CFG_NAME, CONFIG_CATEGORY_INDEXUART,
                    nameof(ReadTimeout_ms), out readtimeout);
                return readtimeout;
            }
        }

        public int MaxPositions
        {
            get { return _MaxPositions; }
        }

        public IDevicePowerOnOff devicePowerControl { get; set; }

        public override void Connect()
        {
            // The port is opened only on the negative-index path; an indexed instance throws here
            // and gets a connection only through Detect.
            if(deviceIndex < 0)
            {
                try
                {
                    // The link is 8 data bits, no parity and one stop bit; BaudRate and PortName
                    // are re-read from config at this point.
                    SerialPort serialPort = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One);
                    int maxPosition = 1;
                    IniMgr.Get.GetIntFromConfig(DEV_CFG_NAME, CONFIG_CATEGORY_INDEXUART,
                        nameof(MaxPositions), out maxPosition);
                    _MaxPositions = maxPosition;

                    // ReadLine stops at '\r', the same terminator appended to every command.
                    serialPort.NewLine = ENDCHAR.ToString();
                    serialPort.ReadTimeout = ReadTimeout_ms;
                    serialConn = SerialConn.GetSerialConn(serialPort);
                    // Homing runs before Connected is set, so a homing failure leaves Connected
                    // false and surfaces as the wrapped exception below.
                    Home();

                    Connected = true;
                }
                catch (Exception ex)
                {
                    // The wrapping message embeds the inner exception's full text.
                    throw new Exception("Open VIdexUart Port Error," + ex);
                }
            }
            else
                throw new Exception("unspport multi VIdexUart Dev");

        }
        /// <summary>
        /// The finally block clears Connected even when Close throws, but serialConn is nulled only
        /// after a successful close.
        /// </summary>
        public override void DisConnect()
        {
            try
            {
                try
                {
                    if (serialConn != null)
                    {
                        serialConn.Close();
                        serialConn = null;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Close VIdexUart Port Error," + ex);
                }
            }
            finally
            {
                Connected = false;
            }
        }

        public string GetFirmwareVersion()
        {
            string deviceVersion = null;

            string cmdtext = "R" + ENDCHAR;  // Request Device Version
            if (deviceIndex > -1)
            {
                var cmdbytes = System.Text.Encoding.ASCII.GetBytes(cmdtext);
                var recieve = serialConn.WriteAndReadBytes(cmdbytes, 3, 5000, 3);
                if (recieve == null)
                {
                    throw new Exception("VIdexUartValve GetFirmwareVersion command returned Null");
                }
                // Trimming strips the trailing carriage return from the raw reply, so both modes
                // yield comparable strings.
                deviceVersion = System.Text.Encoding.ASCII.GetString(recieve).Trim();
            }
            else
                deviceVersion = serialConn.WriteAndReadLine(cmdtext, 5000, 3);  // Request Device Version

            if (deviceVersion == null)
            {
                throw new Exception("Get VIdexUart version error: return value error");
            }
            return deviceVersion;
        }

        public int GetPosition()
        {
            //ret hedaer +片位置（Hex） +id(1byte)[,ERR]
            try
            {
                int position = -1;
                string cmdresp = null;

                if (deviceIndex > -1)
                {

                    var cmdbytes = System.Text.Encoding.ASCII.GetBytes(string.Format("S{0}", ENDCHAR));
                    var resp = serialConn.WriteAndReadBytes(cmdbytes, 3, 5000, 3);
                    if (resp == null)
                    {
                        throw new Exception("Null Result returned");
                    }
                    cmdresp = System.Text.Encoding.ASCII.GetString(resp).Trim();
                }
                else
                    cmdresp = serialConn.WriteAndReadLine("S" + ENDCHAR, 5000, 3);  //读取回转阀Position
                
                
                if (cmdresp == null)
                {
                    throw new Exception($"Get Position Failed,return empty value");
                }
                // The reply is read as hexadecimal: "0A" gives 10. A non-hex reply raises a
                // FormatException, which the catch below rethrows.
                position = Convert.ToInt32(cmdresp, 16);
                if (VIdexUartErrorDic.Keys.Contains(position))
                {
                    throw new Exception($"Get Position Failed ErrorCode={position}-{VIdexUartErrorDic[position]}");
                }
                return position;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 回转阀跳转位置
        /// </summary>
        /// <param name="pos"></param>
        public void GotoPosition(int pos)
        {
            try
            {
                // pos是位置
                //  加判断
                string errMsg = string.Empty;
                // Only the upper bound is checked against MaxPositions; zero and negative targets
                // pass on to the command.
                if (pos > MaxPositions)
                {
                    errMsg = $"Current Pos {pos} Greater than Max={MaxPositions}";
                    throw new Exception(errMsg);
                }

                string retstr = null;
                if (deviceIndex > -1)
                {
                    // The target is sent as uppercase hex padded to at least two digits: 10
                    // becomes "P0A\r" and 255 becomes "PFF\r".
                    string cmdtext = $"P{pos.ToString("X").PadLeft(2, '0')}{ENDCHAR}"; //slot轮询(0-9)
                    var cmdbytes = System.Text.Encoding.ASCII.GetBytes(cmdtext);

                    var recieve = serialConn.WriteAndReadBytes(cmdbytes, 1, 5000, 3);
                    if (recieve == null)
                    {
                        throw new Exception("Null Result returned");
                    }
                    retstr = System.Text.Encoding.ASCII.GetString(recieve).Trim();
                }
                else
                {
                    string cmd = $"P{pos.ToString("X").PadLeft(2, '0')}{ENDCHAR}"; //slot轮询(0-9)
                    retstr = serialConn.WriteAndReadLine(cmd, 5000, 3);
                }


                if (retstr == null)
                {
                    errMsg = $"Set Position to {pos} return empty value";
                    throw new Exception(errMsg);
                }

                // A move is accepted only after reading the position back; a mismatch is raised
                // and handled like any other failure in the catch.
                int newpos = GetPosition();
                if (newpos != pos)
                {
                    throw new Exception($"Current Pos {newpos} <> target {pos}");
                }
            }
            catch (Exception ex)
            {

                // Any failure, including the range check, triggers an E query. GetLastError
                // returns -1 when it fails, and any nonzero code is prefixed, so code 0x42 gives
                // "-E:[66]-..." and a failed query gives "-E:[-1]-...".
                string logtext = ex.Message;
                int errorcode = GetLastError();
                if (errorcode != 0)
                    logtext = $"-E:[{errorcode}]-{logtext}";
                throw new Exception(logtext, ex);
            }
        }

        public void GotoPosition(int pos, bool reverseOrder)
        {
            // The direction prefix replaces the P command: position 3 with reverseOrder gives
            // "-03\r". This overload always uses the line exchange and neither checks MaxPositions
            // nor reads the position back.
            string cmd = $"{(reverseOrder ? "-" : "+")}{pos.ToString("X").PadLeft(2, '0')}{ENDCHAR}"; //slot轮询(0-9)
            string retstr = serialConn.WriteAndReadLine(cmd, 5000, 3);//旋转至指定Slot;
            if (retstr == null)
            {
                throw new Exception("Set VIdexUart position error: return value error");
            }
        }

        public void Home()
        {
            string cmdresp = null;
            if (deviceIndex > -1)
            {
                var cmdbytes = System.Text.Encoding.ASCII.GetBytes($"M{ENDCHAR}");
                var resp = serialConn.WriteAndReadBytes(cmdbytes, 1, 5000, 3);
                if(resp == null)
                {
                    throw new Exception("VIdexUartValve Home command returned Null");
                }
                cmdresp = System.Text.Encoding.ASCII.GetString(resp).Trim();
            }
            else
                cmdresp = serialConn.WriteAndReadLine("M" + ENDCHAR, 5000, 3);
            
            // Only a missing reply counts as failure; the reply's content is not inspected.
            if (cmdresp == null)
            {
                throw new Exception("Home Failed return empty value");
            }
        }

        public void SetNumPositions(int n)
        {
            // The position count comes only from configuration at Connect, so this always throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Releases the connection without clearing Connected or nulling serialConn.
        /// </summary>
        public void Dispose()
        {
            if (serialConn != null)
                serialConn.Dispose();
        }
        /// <summary>
        /// Does nothing when no power controller has been assigned.
        /// </summary>
        private void PowerOnOff(bool isPowerOn)
        {
            if (devicePowerControl != null)
            {
                devicePowerControl.PowerOnOff(DeviceType.SelectionVavle, isPowerOn);
            }
        }
        /// <summary>
        /// Builds the same port and line settings as Connect, but neither loads MaxPositions nor
        /// homes the valve.
        /// </summary>
        private void InitPort()
        {
            string portName = null;
            int baudRate = BaudRate;
            {
                portName = PortName;
            }
            SerialPort serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            serialPort.NewLine = ENDCHAR.ToString();
            serialPort.ReadTimeout = ReadTimeout_ms;

            serialConn = SerialConn.GetSerialConn(serialPort);
        }
        /// <summary>
        /// Returns -1 when the query throws or the reply is null or empty; otherwise the reply
        /// parsed as hex, so "42" gives 66.
        /// </summary>
        private int GetLastError()
        {

            //ret hedaer + 2B-Hex error code
            int errorcode = -1;
            try
            {
                string retstr = null;
                if (deviceIndex > -1)
                {
                    string cmdtext = $"E{ENDCHAR}";//Error, ret hedaer + 2B-Hex error code
                    var cmdbytes = System.Text.Encoding.ASCII.GetBytes(cmdtext);
                    var recieve = serialConn.WriteAndReadBytes(cmdbytes, 3, 5000, 3);
                    if (recieve == null)
                    {
                        throw new Exception("Null Result returned");
                    }
                    retstr = System.Text.Encoding.ASCII.GetString(recieve).Trim();
                }
                else
                    retstr = serialConn.WriteAndReadLine($"E{ENDCHAR}", 5000, 3);

                if (!string.IsNullOrEmpty(retstr))
                {
                    errorcode = Convert.ToInt32(retstr, 16);
                }

            }
            catch (Exception)
            {
            }
            return errorcode;
        }

        /// <summary>
        /// Replaces serialConn with a port on the given settings, using a 100 ms read timeout so a
        /// silent port fails quickly, and leaves it assigned afterwards. Any non-null version reply
        /// counts as a detection.
        /// </summary>
        public bool Detect(string portname, int baudrate)
        {
            SerialPort serialPort = new SerialPort(portname, baudrate, Parity.None, 8, StopBits.One);
            serialPort.NewLine = ENDCHAR.ToString();
            serialPort.ReadTimeout = 100;
            serialConn = SerialConn.GetSerialConn(serialPort);
            try
            {
                GetFirmwareVersion();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
