/*
 * Drives a multi-channel laser control module over a serial port by exchanging fixed binary
 * frames. Connect builds the port from configuration and must run before any laser call, because
 * every laser call uses the shared serialConn it creates. Each public laser method builds an
 * 8-byte command with ConcstructCmd, sends it, waits for a reply of the length it expects (9 bytes
 * for writes, 12 for reads), and classifies that reply with DeCmd. The methods report success only
 * when DeCmd returns OK, and any exception becomes false rather than reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelteVik.Control.Helper.Tool;
using BelteVik.Control.Interface;
namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    ///  该设备类，是CNI-SPCAC-01-A 多通道激光器控制模块 与 上位机通信的虚拟设备
    /// </summary>
    public class VCNIForWELDEZOLaser:DevBase,ILaser
    {
        /// <summary>
        /// Section name used in the device configuration file for this device's keys.
        /// </summary>
        private string _DeviceName = "CNILASER";

        private SerialConn serialConn;

        private int _DataBit { get { return 8; } }
        private int _StopBit { get { return 1; } }
        private int _BaudRate { get { return 115200; } }
        /// <summary>
        /// Read from the configuration on every access, so an edited PortName takes effect at the
        /// next Connect.
        /// </summary>
        private string _PortName 
        {
            get 
            {
                string retData = "";
                BelteVik.Helper.Config.IniMgr.Get.GetStringFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName, this._DeviceName, "PortName", out retData);
                return retData;
            }
        }

        /// <summary>
        /// Read from the configuration on each access; if the key cannot be read as an integer,
        /// 3000 ms is used.
        /// </summary>
        private int _ReadTimeout_ms 
        {
            get
            {
                int retData;
                if (!BelteVik.Helper.Config.IniMgr.Get.GetIntFromConfig(BelteVik.Control.Helper.Common.DevHelper.Get.DevCfgName, this._DeviceName, "ReadTimeout_ms", out retData))
                    retData = 3000;
                return retData;
            }
        }

        /// <summary>
        /// Channel byte sent on the wire, indexed by the CNICmdChannel value. Indices 0–2 are used
        /// for power commands and 3 onward for on/off commands.
        /// </summary>
        private byte[] _CmdChannel = new byte[] { 0x01, 0x02, 0x03, 0x11, 0x12, 0x13, 0x21, 0x22, 0x23 };
        /// <summary>
        /// Reverse lookup from a reply's channel byte to the CNICmdChannel value, used by DeCmd.
        /// </summary>
        private Dictionary<byte, CNICmdChannel> _CmdChannelMap = new Dictionary<byte, CNICmdChannel>();
                
        public VCNIForWELDEZOLaser(string devName)
            : base(devName)
        {

            // Only the first eight channel bytes are mapped, to enum values 0–7. A reply carrying
            // any other channel byte decodes with channel CNICmdChannel_Unkown.
            for (int i = 0; i < 8; i++)
            {
                this._CmdChannelMap.Add(this._CmdChannel[i], (CNICmdChannel)i);
            }
        }

        /// <summary>
        /// The base connect runs first, and Connected is set to true only after the port wrapper is
        /// obtained. On any failure Connected is set to false and the exception is rethrown.
        /// </summary>
        public override void Connect()
        {
            try
            {
                base.Connect();

                // Only the port name and baud rate are passed to the port; the other port settings
                // keep the SerialPort defaults.
                System.IO.Ports.SerialPort _serialPort = new System.IO.Ports.SerialPort(this._PortName, this._BaudRate);

                _serialPort.NewLine = "\r\n";

                _serialPort.ReadTimeout = this._ReadTimeout_ms;
                _serialPort.Encoding = System.Text.Encoding.ASCII;
                
                serialConn = SerialConn.GetSerialConn(_serialPort);
                this.Connected = true;
            }
            catch (Exception ex)
            {
                this.Connected = false;
                throw ex;
            }
        }

        /// <summary>
        /// The connection is closed and released only if it is currently open. The base disconnect
        /// still runs either way.
        /// </summary>
        public override void DisConnect()
        {
            try
            {
                if (this.serialConn != null && this.serialConn.IsOpen)
                {
                    this.serialConn.Close();
                    this.serialConn = null;
                }
                base.DisConnect();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///  命令帧 byte[8]{
        ///         0 帧头
        ///         1 帧长度
        ///         2 数据通道
        ///         3 读写控制
        ///         4 参数字节1
        ///         5 参数字节2
        ///         6 校验和
        ///         7 帧尾
        ///  }
        /// </summary>
        private byte[] ConcstructCmd(CNICmdChannel channel, CNICmdType type, byte data1, byte data2)
        {
            // The checksum is the low byte of the sum of bytes 0–5. For example, if those bytes
            // sum to 0x123, byte 6 becomes 0x23.
            byte[] retCmd = null;
            retCmd = new byte[8];
            retCmd[0] = 0x53;
            retCmd[1] = 0x08;
            // The enum value indexes _CmdChannel directly, so a value outside 0–8 throws
            // IndexOutOfRangeException. The public callers catch it and return false.
            retCmd[2] = this._CmdChannel[(int)channel];
            retCmd[3] = (byte)type;
            retCmd[4] = data1;
            retCmd[5] = data2;
            retCmd[6] = (byte)((retCmd[0] + retCmd[1] + retCmd[2] + retCmd[3] + retCmd[4] + retCmd[5]) & 0xff);
            retCmd[7] = 0x0d;
            
            return retCmd;
        }

        /// <summary>
        /// 解析激光器返回的数据帧（9字节或12字节）
        /// </summary>
        private CNIRetData DeCmd(byte[] cmd)
        {
            // The result starts as CNIErrType_Other, so a null reply or one shorter than 9 bytes
            // returns Other with no fields set.
            CNIRetData retData = new CNIRetData();
            retData.errType = CNIErrType.CNIErrType_Other;

            if (cmd != null && cmd.Length >= 9)
            {
                #region  读取激光器返回的寄存器数据
                // A reply with 0x01 in byte 3 must be exactly the 9-byte form that write commands
                // expect. Any other length is reported as CNIErrType_MissData.
                if (0x01 == cmd[3])
                {
                    if (9 == cmd.Length)
                    {
                        if (0x41 == cmd[0] && 0x0d == cmd[8])
                        {
                            // Bytes 4–6 must match the fixed acknowledgement pattern before the
                            // checksum is even tested. The second fixed pattern below maps to
                            // CNIErrType_DataSizeErr without any checksum check.
                            if (0x4f == cmd[4] && 0x4B == cmd[5] && 0x21 == cmd[6])
                            {
                                // The checksum covers bytes 0–6 and is compared with byte 7 using
                                // only the low 8 bits of the sum.
                                int checksum = 0;
                                for (int i = 0; i < 7; i++)
                                {
                                    checksum = checksum + cmd[i];
                                }
                                if (cmd[7] == ((byte)(checksum & 0xff)))
                                {
                                    if (this._CmdChannelMap.Keys.Contains(cmd[2]))
                                        retData.cmChannel = this._CmdChannelMap[cmd[2]];
                                    else
                                        retData.cmChannel = CNICmdChannel.CNICmdChannel_Unkown;

                                    retData.data1 = cmd[4];
                                    retData.data2 = cmd[5];
                                    retData.data3 = cmd[6];
                                    retData.errType = CNIErrType.CNIErrType_OK;
                                }
                                else
                                {
                                    retData.errType = CNIErrType.CNIErrType_CheckErr;
                                }
                            }
                            else if (0x45 == cmd[4] && 0x52 == cmd[5] && 0x52 == cmd[6])
                            {
                                retData.errType = CNIErrType.CNIErrType_DataSizeErr;
                            }
                            else
                            {
                                retData.errType = CNIErrType.CNIErrType_Other;
                            }
                        }
                        else
                        {
                            retData.errType = CNIErrType.CNIErrType_FrameHeadOrTailErr;
                        }
                    }
                    else
                    {
                        retData.errType = CNIErrType.CNIErrType_MissData;
                    }
                }
                #endregion
                #region  读取激光器
                else if (0x00 == cmd[3])
                {
                    if (12 == cmd.Length)
                    {
                        if (0x41 == cmd[0] && 0x0d == cmd[11])
                        {
                            int checksum = 0;
                            for (int i = 0; i < 10; i++)
                            {
                                checksum = checksum + cmd[i];
                            }
                            if (cmd[10] == ((byte)(checksum & 0xff)))
                            {
                                if (this._CmdChannelMap.Keys.Contains(cmd[2]))
                                    retData.cmChannel = this._CmdChannelMap[cmd[2]];
                                else
                                    retData.cmChannel = CNICmdChannel.CNICmdChannel_Unkown;

                                // The six payload bytes 4–9 are copied in order to data1 through
                                // data6. The callers combine data3–data6 into one value.
                                retData.data1 = cmd[4];
                                retData.data2 = cmd[5];
                                retData.data3 = cmd[6];

                                retData.data4 = cmd[7];
                                retData.data5 = cmd[8];
                                retData.data6 = cmd[9];
                                retData.errType = CNIErrType.CNIErrType_OK;
                            }
                            else
                            {
                                retData.errType = CNIErrType.CNIErrType_CheckErr;
                            }
                        }
                        else
                        {
                            retData.errType = CNIErrType.CNIErrType_FrameHeadOrTailErr;
                        }
                    }
                    else
                    {
                        retData.errType = CNIErrType.CNIErrType_MissData;
                    }
                }
                #endregion
                #region  其它无法识别的寄存器回应
                else
                {
                    retData.errType = CNIErrType.CNIErrType_Other;
                }
                #endregion
            }
            return retData;
        }

        public bool OpenLaser(CNILaserColorChannel channel)
        {

            try
            {
                // An on/off command addresses the command channel three places after the colour
                // channel's own value. For example, colour value 1 selects index 4, which sends
                // channel byte 0x12. The two parameter bytes 0x00 0x01 set the value to 1.
                byte[] sendCMD = this.ConcstructCmd((CNICmdChannel)(3 + (int)channel), CNICmdType.CNICmdType_Write, 0x00, 0x01);

                // The call expects a 9-byte reply. If Connect has not run, serialConn is null, the
                // call throws, and the catch returns false.
                byte[] retBuffer = this.serialConn.WriteAndReadBytes(sendCMD, 9, this._ReadTimeout_ms, 3);

                CNIRetData ret = this.DeCmd(retBuffer);

                return (ret.errType == CNIErrType.CNIErrType_OK);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool CloseLaser(CNILaserColorChannel channel)
        {
            try
            {
                // This is the same channel mapping as OpenLaser, with the parameter value 0
                // instead of 1.
                byte[] sendCMD = this.ConcstructCmd((CNICmdChannel)(3 + (int)channel), CNICmdType.CNICmdType_Write, 0x00, 0x00);

                byte[] retBuffer = this.serialConn.WriteAndReadBytes(sendCMD, 9, this._ReadTimeout_ms, 3);
                CNIRetData ret = this.DeCmd(retBuffer);
                return (ret.errType == CNIErrType.CNIErrType_OK);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool IsOpenLaser(CNILaserColorChannel channel, out bool state)
        {
            state = false;
            try
            {

                byte[] sendCMD = this.ConcstructCmd((CNICmdChannel)(3 + (int)channel), CNICmdType.CNICmdType_Read, 0x00, 0x00);
                byte[] retBuffer = this.serialConn.WriteAndReadBytes(sendCMD, 12, this._ReadTimeout_ms, 3);
                CNIRetData ret = this.DeCmd(retBuffer);

                // Bytes data3–data6 are combined big-endian, with data3 as the most significant
                // byte. For example, 00 00 00 01 gives 1, so state becomes true.
                int val = (ret.data6 + (ret.data5 << 8) + (ret.data4 << 16) + (ret.data3 << 24));

                // state is set from the data fields even when decoding failed, so the caller
                // should trust it only when the method returns true.
                state = val > 0;
                return (ret.errType == CNIErrType.CNIErrType_OK);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool SetPower(CNILaserColorChannel channel, int power)
        {
            try
            {
                // Power commands use the colour channel's value directly as the command channel
                // index. Only the low 16 bits of power are sent, high byte first. For example,
                // 1000 (0x03E8) is sent as 0x03 then 0xE8.
                byte[] sendCMD = this.ConcstructCmd((CNICmdChannel)(channel), CNICmdType.CNICmdType_Write, (byte)((power >> 8) & 0xff), (byte)(power & 0xff));
                byte[] retBuffer = this.serialConn.WriteAndReadBytes(sendCMD, 9, this._ReadTimeout_ms, 3);
                CNIRetData ret = this.DeCmd(retBuffer);
                return (ret.errType == CNIErrType.CNIErrType_OK);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool GetPower(CNILaserColorChannel channel, out int power)
        {
            power = 0;
            try
            {
                byte[] sendCMD = this.ConcstructCmd((CNICmdChannel)(channel), CNICmdType.CNICmdType_Read, 0x00, 0x00);
                // Reads expect the 12-byte reply form.
                byte[] retBuffer = this.serialConn.WriteAndReadBytes(sendCMD, 12, this._ReadTimeout_ms, 3);
                CNIRetData ret = this.DeCmd(retBuffer);

                // The value is assembled big-endian from data3–data6, as in IsOpenLaser. It is
                // assigned even when the reply did not decode as OK.
                power = (ret.data6 + (ret.data5 << 8) + (ret.data4 << 16) + (ret.data3 << 24));

                return (ret.errType == CNIErrType.CNIErrType_OK);
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
