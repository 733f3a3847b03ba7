/*
 * Switches a light on and off and sets its power over a serial port, using fixed binary command
 * frames of six or seven bytes. Connect reads the port name and read timeout from the device
 * config section named by _DeviceName, opens a 115200-baud ASCII port and wraps it in the
 * SerialConn that every command shares. OpenLight, OffLight and SetPower each fill in a trailing
 * checksum byte, write the frame and return true only when the reply has the expected length and
 * its own checksum matches. Any exception inside a command becomes false, so Connect must succeed
 * before the commands can report success.
 */
using System;
using System.IO.Ports;
using System.Text;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Tool;
using BelteVik.Control.Interface;
using BelteVik.Helper.Config;

namespace BelteVik.Control.Device.Physical
{
    public class VCNIForWELDEZOInfrared : DevBase, ILight
    {
        /// <summary>
        /// Set by Connect and cleared by DisConnect; the command methods use it without a null
        /// check, so before Connect the NullReferenceException is caught and they return false.
        /// </summary>
        SerialConn serialConn;
        #region Properties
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
            get { return 115200; }
        }
        /// <summary>
        /// Re-read from the config file on every access; the section is the fixed _DeviceName, not
        /// the devName passed to the constructor.
        /// </summary>
        private string _PortName
        {
            get {
                string portName = "";
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "PortName", out portName);
                return portName;
            }
        }
        /// <summary>
        /// 3000 ms is used only when the lookup reports failure; the same value becomes the port
        /// ReadTimeout and the per-command read timeout.
        /// </summary>
        private int _ReadTimeout_ms
        {
            get {
                int readTimeout_ms;
                if (!IniMgr.Get.GetIntFromConfig(DevHelper.Get.DevCfgName, _DeviceName, "ReadTimeout_ms", out readTimeout_ms))
                    readTimeout_ms = 3000;
                return readTimeout_ms;
            }
        }
        #endregion

        #region Fields
        readonly string _DeviceName = "CNIINFRARED";
        #endregion Fields

        #region Constructors
        public VCNIForWELDEZOInfrared(string devName) : base(devName)
        {
        }
        #endregion Constructors

        #region Implements of base class.
        /// <summary>
        /// base.Connect runs first; if it or the port setup throws, Connected is forced to false
        /// before the exception is rethrown.
        /// </summary>
        public override void Connect()
        {
            try
            {
                base.Connect();
                SerialPort port = new SerialPort(_PortName, _BaudRate);
                port.NewLine = "\r\n";
                port.ReadTimeout = _ReadTimeout_ms;
                port.Encoding = Encoding.ASCII;
                serialConn = SerialConn.GetSerialConn(port);
                Connected = true;
            }
            catch (Exception ex)
            {
                Connected = false;
                throw ex;
            }
        }

        public override void DisConnect()
        {
            try
            {
                // The port is closed only while it is open, and the field is cleared so later
                // commands fail until Connect runs again.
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
        #endregion

        #region Define command contents and read/write serial port interface.
        public bool OpenLight()
        {
            try
            {
                byte[] cmdBytes = new byte[] { 0x55, 0xAA, 0x04, 0x00, 0x01, 0xFF };
                // The checksum is the low byte of the sum of bytes 2 to 4: 0x04 + 0x00 + 0x01 =
                // 0x05, so the last byte becomes 0x05. GetBytes(...)[0] is the lowest byte on a
                // little-endian machine.
                cmdBytes[cmdBytes.Length - 1] = BitConverter.GetBytes((cmdBytes[2] + cmdBytes[3] + cmdBytes[4]) & 0xFF)[0];

                byte[] retBytes = serialConn.WriteAndReadBytes(cmdBytes, 6, _ReadTimeout_ms, 3);
                if (retBytes != null && retBytes.Length == 6)
                {
                    // The reply is accepted on length and on its own checksum over the same
                    // positions; its content is never compared with the command.
                    if (retBytes[retBytes.Length - 1] == BitConverter.GetBytes((retBytes[2] + retBytes[3] + retBytes[4]) & 0xFF)[0])
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool OffLight()
        {
            try
            {
                byte[] cmdBytes = new byte[] { 0x55, 0xAA, 0x04, 0x00, 0x00, 0xFF };
                // Same frame as OpenLight except byte 4; checksum 0x04 + 0x00 + 0x00 = 0x04.
                cmdBytes[cmdBytes.Length - 1] = BitConverter.GetBytes((cmdBytes[2] + cmdBytes[3] + cmdBytes[4]) & 0xFF)[0];

                byte[] retBytes = serialConn.WriteAndReadBytes(cmdBytes, 6, _ReadTimeout_ms, 3);
                if (retBytes != null && retBytes.Length == 6)
                {
                    if (retBytes[retBytes.Length - 1] == BitConverter.GetBytes((retBytes[2] + retBytes[3] + retBytes[4]) & 0xFF)[0])
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetPower(int power)
        {
            try
            {
                byte[] cmdBytes = new byte[] { 0x55, 0xAA, 0x05, 0x03, 0, 0x3C, 0xFF };
                // Only the low 16 bits of power are sent, high byte first: on a little-endian
                // machine 300 (0x012C) puts 0x01 in byte 4 and 0x2C in byte 5.
                byte[] tmpBytes = BitConverter.GetBytes(power);
                cmdBytes[4] = tmpBytes[1];
                cmdBytes[5] = tmpBytes[0];
                // The checksum here covers four bytes; for power 300 it is 0x05 + 0x03 + 0x01 +
                // 0x2C = 0x35.
                cmdBytes[cmdBytes.Length - 1] = BitConverter.GetBytes((cmdBytes[2] + cmdBytes[3] + cmdBytes[4] + cmdBytes[5]) & 0xFF)[0];

                byte[] retBytes = serialConn.WriteAndReadBytes(cmdBytes, 7, _ReadTimeout_ms, 3);
                if (retBytes != null && retBytes.Length == 7)
                {
                    if (retBytes[retBytes.Length - 1] == BitConverter.GetBytes((retBytes[2] + retBytes[3] + retBytes[4] + retBytes[5]) & 0xFF)[0])
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

    }
}
