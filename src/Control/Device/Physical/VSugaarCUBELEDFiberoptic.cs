/*
 * Drives an LED light source through short ASCII commands on a serial port. Connect builds the
 * port from config values and takes a connection from SerialConn.GetSerialConn, and every query
 * and command then goes through that connection. Queries write one command, read one reply line
 * and map it to an enum value or a string. Commands are sent up to three times until the reply
 * read back is empty. Each query and command method catches its own exceptions and reports failure
 * only as an Unkown status, false or an empty string, so Connect has to succeed first for any of
 * them to give a real result.
 */
using System;
using System.IO.Ports;
using System.Text;

using BelteVik.Control.Interface;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Tool;
using BelteVik.Helper.Config;

namespace BelteVik.Control.Device.Physical
{
    public class VSugaarCUBELEDFiberoptic : DevBase, ILED
    {
        /// <summary>
        /// Set by Connect and cleared by DisConnect. The device methods use it without a null
        /// check, so a call made before Connect throws inside its try block and returns that
        /// method's failure value.
        /// </summary>
        private SerialConn serialConn;

        private int _DataBit
        {
            get { return 8; }
        }

        private int _StopBit
        {
            get { return 1; }
        }

        private int _BaudRate
        {
            get { return 19200; }
        }

        /// <summary>
        /// Re-read from the device config file on every access, from the section named by
        /// _DeviceName. The value is returned exactly as the config call leaves it, whether or not
        /// the key was found.
        /// </summary>
        private string _PortName
        {
            get
            {
                string portName = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "PortName", out portName);
                return portName;
            }
        }

        /// <summary>
        /// Also re-read on every access. When the ReadTimeout_ms key cannot be read as an int, the
        /// timeout falls back to 3000.
        /// </summary>
        private int _ReadTimeout_ms
        {
            get
            {
                int timeout;
                if (!IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "ReadTimeout_ms", out timeout))
                    timeout = 3000;
                return timeout;
            }
        }

        /// <summary>
        /// The config section name is this fixed "CUBE", not the devName given to the constructor,
        /// so every instance reads the same port and timeout settings.
        /// </summary>
        private string _DeviceName = "CUBE";

        public VSugaarCUBELEDFiberoptic(string devName) : base(devName)
        {
        }

        public override void Connect()
        {
            try
            {
                // The port is configured before it is handed to GetSerialConn. NewLine "\r\n" ends
                // line reads at CR LF, and ReadTimeout bounds each blocking read. Connected
                // mirrors the connection GetSerialConn returns, which is an open one when the
                // port was opened before.
                SerialPort port = new SerialPort(_PortName, _BaudRate);
                port.NewLine = "\r\n";
                port.ReadTimeout = _ReadTimeout_ms;
                port.Encoding = Encoding.ASCII;
                serialConn = SerialConn.GetSerialConn(port);
                Connected = serialConn.IsOpen;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The connection is closed and dropped only when it is open. When it is null or already
        /// closed, the field keeps its value, and base.DisConnect still runs.
        /// </summary>
        public override void DisConnect()
        {
            try
            {
                if (serialConn != null && serialConn.IsOpen)
                {
                    serialConn.Close();
                    serialConn = null;
                }
                base.DisConnect();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public override void Reset()
        {
            throw new NotImplementedException();
        }

        public USHIOStatusUnit GetUnitStatus()
        {
            try
            {
                // Replies are matched exactly. "1" through "7" give the unit kinds in the enum's
                // order, so "3" gives Green. Any other reply, or any exception, gives Unkown.
                string cmd = "###z";
                string resp = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 3);
                if ("1" == resp) return USHIOStatusUnit.USHIOStatus_White;
                if ("2" == resp) return USHIOStatusUnit.USHIOStatus_Red;
                if ("3" == resp) return USHIOStatusUnit.USHIOStatus_Green;
                if ("4" == resp) return USHIOStatusUnit.USHIOStatus_Blue;
                if ("5" == resp) return USHIOStatusUnit.USHIOStatus_QuadWhite;
                if ("6" == resp) return USHIOStatusUnit.USHIOStatus_LensedWhite;
                if ("7" == resp) return USHIOStatusUnit.USHIOStatus_Ultra;
                return USHIOStatusUnit.USHIOStatus_Unkown;
            }
            catch (Exception)
            {
                return USHIOStatusUnit.USHIOStatus_Unkown;
            }
        }

        public USHIOStatusLed GetLedStatus()
        {
            try
            {
                string cmd = "###x";
                string resp = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 3);
                // "+" means on and a lowercase "l" means off. Any other reply, or any exception,
                // gives Unkown.
                if ("+" == resp) return USHIOStatusLed.USHIOStatusLed_On;
                if ("l" == resp) return USHIOStatusLed.USHIOStatusLed_Off;
                return USHIOStatusLed.USHIOStatusLed_Unkown;
            }
            catch (Exception)
            {
                return USHIOStatusLed.USHIOStatusLed_Unkown;
            }
        }

        public bool LightOn()
        {
            try
            {
                // The command counts as accepted only when the reply read back is empty. A
                // non-empty reply causes a resend, for up to three sends in all, after which the
                // method returns false. LightOff, IncreaseIntensity, DecreaseIntensity and
                // SetIntensity use the same loop.
                string cmd = "+";
                int maxRetries = 3;
                bool done = false;
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    string resp = serialConn.WriteAndReadLineIfExsit(cmd, 100);
                    if ("" == resp)
                    {
                        done = true;
                        break;
                    }
                }
                return done;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LightOff()
        {
            try
            {
                string cmd = "-";
                int maxRetries = 3;
                bool done = false;
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    string resp = serialConn.WriteAndReadLineIfExsit(cmd, 100);
                    if ("" == resp)
                    {
                        done = true;
                        break;
                    }
                }
                return done;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetFirmwareVirsion()
        {
            try
            {
                string cmd = "?";
                string resp = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 3);
                // Accepts a reply of two or more characters whose first character is V in either
                // case, and returns the rest, so "v12" gives "12". A bare "V" or any other reply
                // gives an empty string.
                if (resp.Length >= 2 && 'V' == resp.ToUpper()[0])
                {
                    return resp.Substring(1);
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public string GetSerailNumber()
        {
            try
            {
                // Unlike the other commands, this one carries an explicit CR after "#". Only a
                // reply of exactly ten characters is returned; anything else yields an empty
                // string.
                string cmd = "#\r";
                string resp = serialConn.WriteAndReadLine(cmd, _ReadTimeout_ms, 3);
                if (resp.Length == 10)
                {
                    return resp;
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public bool IncreaseIntensity()
        {
            try
            {
                string cmd = string.Format("{0}", "^");
                int maxRetries = 3;
                bool done = false;
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    string resp = serialConn.WriteAndReadLineIfExsit(cmd, 100);
                    if ("" == resp)
                    {
                        done = true;
                        break;
                    }
                }
                return done;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool DecreaseIntensity()
        {
            try
            {
                string cmd = string.Format("{0}", "v");
                int maxRetries = 3;
                bool done = false;
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    string resp = serialConn.WriteAndReadLineIfExsit(cmd, 100);
                    if ("" == resp)
                    {
                        done = true;
                        break;
                    }
                }
                return done;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsValidTensity(int tensity)
        {
            // The valid range is 10 to 100 inclusive: 9 and 101 fail, while 10 and 100 pass.
            if (tensity > 100 || tensity < 10)
            {
                return false;
            }
            else return true;
        }

        public bool SetIntensity(int tensity = 50)
        {
            try
            {
                // An out-of-range value returns false before anything is sent. The value goes out
                // as decimal text ended by CR, so 75 becomes "75\r".
                if (!IsValidTensity(tensity)) return false;
                string cmd = string.Format("{0}\r", tensity);
                int maxRetries = 3;
                bool done = false;
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    string resp = serialConn.WriteAndReadLineIfExsit(cmd, 100);
                    if ("" == resp)
                    {
                        done = true;
                        break;
                    }
                }
                return done;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
