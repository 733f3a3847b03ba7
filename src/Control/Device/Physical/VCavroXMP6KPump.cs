/*
 * Drives a syringe pump over a serial line with ASCII commands of the form "/", address, command,
 * an optional "R", then CR. Replies are parsed from a "/0" header whose next character is a status
 * byte carrying a busy bit and an error code. Connect caches timeouts and the speed, step and
 * volume limits from the "SP" config section, opens the port and homes the pump. Volumes and rates
 * are turned into plunger steps through MaxStep / PumpVolume. Every move follows one pattern:
 * check limits, wait for ready, set speed, send an absolute position, wait an estimated time, then
 * re-read the position and throw on mismatch. SendCommand and GetData are the only code that
 * writes to the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Helper.Tool;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common;
using BelteVik.Helper.Config;
using BelteVik.Helper.Loggers;

namespace BelteVik.Control.Device.Physical
{
    public class VCavroXMP6KPump : DevBase, ISyringePump, IDisposable, IDetectable
    {
        //Current pos
        private int CurrentPos = 0;

        private SerialConn serialConn;
        private byte FFCharAscii = Encoding.ASCII.GetBytes(new char[] { (char)255 })[0];
        /// <summary>
        /// Set as the port NewLine in Connect and Detect, so line reads end at this three-character
        /// sequence.
        /// </summary>
        private string newLineStr = Str.SafeFmt("{0}{1}{2}", (char)ControlChar.ETX, (char)ControlChar.CR, (char)ControlChar.LF);
        private int deviceIndex = -1;
        /// <summary>
        /// Replies are located by this "/0" prefix (HEAD plus MASTERADDRESS), even though commands
        /// are sent to address 1.
        /// </summary>
        private string headerStr = Str.SafeFmt("{0}{1}", HEAD, MASTERADDRESS);
        private const char HEAD = '/';
        private const char CR = '\r';
        private const char ETX = (char)3;
        private const char LF = (char)10;
        private string DEV_CONIFG_NAME = DevHelper.Get.DevCfgName;
        private const char STAT_READY = (char)0x60;
        /// <summary>
        /// 64 is 0x40, the "No error." key; a status byte with bit 0x20 cleared that equals this
        /// value counts as success.
        /// </summary>
        private const int GOOD_STATUS_CODE = 64;
        /// <summary>
        /// IsErrorCode resets this to 64 and ErrorStringFromCode sets it to the masked error code;
        /// the two-argument Dispense and Aspirate put it in their exception text.
        /// </summary>
        private int _LastError = GOOD_STATUS_CODE;
        private const char MASTERADDRESS = '0';
        private const int NORMAL_CODE = 0x40;
        /// <summary>
        /// Both delays start at 0 and change only through SetSyringeDelayTime.
        /// </summary>
        private int _SwitchDealyTime_ms = 0;
        private int _MoveSyringVolumeDelayTime_ms = 0;
        /// <summary>
        /// ErrorStringFromCode looks up the status with bit 0x20 cleared; codes missing from the
        /// table get a generic message.
        /// </summary>
        private Dictionary<int, string> errorCode = new Dictionary<int, string>()
        {
            { 0x40, "No error." },
            { 0x41, "Initialization error." },
            { 0x42, "Invalid command." },
            { 0x43, "Invalid operand." },
            { 0x46, "EEPROM failure." },
            { 0x47, "Device not initialized." },
            { 0x49, "Plunger overload." },
            { 0x4a, "Valve error." },
            { 0x4b, "Plunger move not allowed." },
            { 0x4c, "Internal failure." },
            { 0x4e, "A/D converter failure." },
            { 0x4f, "Command overflow."},
        };

        public VCavroXMP6KPump(string devName) : base(devName)
        {
            _Logger = LogMgr.GetLogger("VCavroXMP6KPump");
        }
        /// <summary>
        /// A deviceIndex other than the default -1 makes SwitchValve skip its ready waits before
        /// and after the valve command.
        /// </summary>
        public VCavroXMP6KPump(string devName, int deviceIndex) : base(devName)
        {
            _Logger = LogMgr.GetLogger("VCavroXMP6KPump");
            this.deviceIndex = deviceIndex;
        }

        public void Dispose()
        {
            if (serialConn != null)
            {
                serialConn.Dispose();
            }
        }
        /// <summary>
        /// Passed to WriteAndReadLine on every command and query, in addition to the retry loop in
        /// SendCommand.
        /// </summary>
        private const int COMMAND_TIMEOUT_MS = 3000;
        private const int COMMAND_RETRIES = 3;
        /// <summary>
        /// Zero until Connect fills it; WaitUntilPumpReady sleeps this long between busy polls, and
        /// GetPlungerPos sleeps it after each read.
        /// </summary>
        private int PollingTimeoutCache;
        public int PollingTimeout_ms
        {
            get
            {
                return PollingTimeoutCache;
            }
        }

        private int AdditionalTimeoutCache;
        public int AdditionalTimeout_ms
        {
            get
            {
                return AdditionalTimeoutCache;
            }
        }

        private int MaxSpeedCache = 0;
        public int MaxSpeed
        {
            get
            {
                return MaxSpeedCache;
            }
        }

        /// <summary>
        /// MaxStep and PumpVolume stay 0 until Connect, and VolumeFactor is then 0.0 / 0.0 = NaN,
        /// so every volume conversion depends on Connect having run.
        /// </summary>
        private int MaxStepCache = 0;
        public int MaxStep
        {
            get
            {
                return MaxStepCache;
            }
        }

        private int PumpVolumeCache = 0;
        public int PumpVolume
        {
            get
            {
                return PumpVolumeCache;
            }
        }

        private string portName;
        /// <summary>
        /// The getter re-reads the config on each access, so a value stored through the setter is
        /// replaced on the next read.
        /// </summary>
        public string PortName
        {
            get
            {
                IniMgr.Get.GetStringFromConfig(DEV_CONIFG_NAME, "SP", "PortName", out portName);
                return portName;
            }
            set
            {
                portName = value;
            }
        }

        public int BaudRate
        {
            get { return 9600; }
        }

        public int Address
        {
            get { return 1; } 
        }

        public int PulsesPerStep
        {
            get
            {
                int retValue = 1;
                // An out argument is always assigned by the callee, so the initial 1 is
                // overwritten by whatever GetIntFromConfig writes; MinStep behaves the same way.
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "PulsePerStep", out retValue);
                return retValue;
            }
        }

        public int MinStep
        {
            get
            {
                int retValue = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "MinStep", out retValue);
                return retValue;
            }
        }

        public int ReadTimeout_ms
        {
            get
            {
                int retValue;
                // Unlike the other settings, this one checks the returned flag and falls back to
                // 10000 ms when the key cannot be read.
                if (!IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "ReadTimeout_ms", out retValue))
                    retValue = 10000;
                return retValue;
            }
        }

        private const int OVERFLOW_CODE = 0x4f;

        /// <summary>
        /// Steps per unit of volume: MaxStep 6000 and PumpVolume 1000 give 6, so a volume of 100
        /// becomes 600 steps.
        /// </summary>
        public double VolumeFactor
        {
            get { return (double)MaxStep / (double)PumpVolume; }
        }
        public double SpeedFactor
        {
            get
            {
                return this.VolumeFactor / 60;
            }
        }
        /// <summary>
        /// Sent through SendCommand with isThrow true, so an error status in the reply throws.
        /// </summary>
        public void Abort()
        {
            int statusCode;
            SendCommand("H", out statusCode, true);
        }
        /// <summary>
        /// Any exception, including a missing header or a read failure, becomes null; Detect treats
        /// null as "no pump found".
        /// </summary>
        public string GetFirmwareVersion()
        {
            try
            {
                int statusCode;
                return GetData("&", out statusCode, true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Limits are cached before the port opens because Home and every later move read them.
        /// Connected becomes true only after Home returns, and any failure is rethrown with the
        /// full exception text as its message.
        /// </summary>
        public override void Connect()
        {
            try
            {
                int pollingTimeout = 10000;
                // The out argument replaces the 10000 default, so these caches hold whatever the
                // config call writes, also when a key is missing.
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "PollingTimeout_ms", out pollingTimeout);
                PollingTimeoutCache = pollingTimeout;

                int additionalTimeout = 10000;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "AdditionalTimeout_ms", out additionalTimeout);
                AdditionalTimeoutCache = additionalTimeout;

                int max_speed = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "MaxSpeed", out max_speed);
                MaxSpeedCache = max_speed;

                int max_step = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "MaxStep", out max_step);
                MaxStepCache = max_step;

                int volume = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "PumpVolume", out volume);
                PumpVolumeCache = volume;

                SerialPort port = new SerialPort(this.PortName, this.BaudRate);
                port.NewLine = newLineStr;
                port.ReadTimeout = ReadTimeout_ms;
                port.Encoding = Encoding.ASCII;
                serialConn = SerialConn.GetSerialConn(port);
                Home();
                Connected = true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public override void Connect(int deviceIndex)
        {
        }

        /// <summary>
        /// Errors from closing are only logged, and the finally block clears Connected even when
        /// closing fails.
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
                    _Logger.Log("Close VCavroXMP6K Port Error:{0}",ex);
                }
            }
            finally
            {
                Connected = false;
            }
        }

        public bool IsBusy()
        {
            int statusCode;
            // isThrow is false, so an error status does not throw; a null reply or one without the
            // header still throws from CheckData.
            string strValue = GetData("Q", out statusCode, false);
            return IsBusyFromStatusCode(statusCode);
        }

        /// <summary>
        /// The pump is busy while bit 0x20 is clear: status 0x40 means busy and 0x60 means ready.
        /// </summary>
        private bool IsBusyFromStatusCode(int statusCode)
        {
            int mask = 0x20; //ready status bit
            return ((statusCode & mask) == 0);
        }

        /// <summary>
        /// Position 0 sends "I" and 1 sends "O"; any other value throws before anything is sent.
        /// Each wait is capped at 60 s.
        /// </summary>
        public void SwitchValve(int newPos)
        {
            try
            {
                //检查上一个指令是否执行
                if (deviceIndex == -1)
                    WaitUntilPumpReady(60000);

                int statusCode;
                string command;
                // check for valid position
                if (newPos == 0)
                {
                    command = "I"; // Input
                }
                else if (1 == newPos)
                {
                    command = "O"; // output;
                }
                else
                {
                    throw new Exception("Unsupported valve position found.  Code error.");
                }
                SendCommand(command, out statusCode, true);

                //检查是否执行完毕
                if (deviceIndex == -1)
                    WaitUntilPumpReady(60000);

                if (_SwitchDealyTime_ms > 0) ThreadUtils.Delay(_SwitchDealyTime_ms); 
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 出液
        /// </summary>
        /// <param name="volume">出液量</param>
        /// <param name="rate"></param>
        /// <param name="fromByPass"></param>
        public void Dispense(double volume, double rate, bool fromByPass = false)
        {
            try
            {
                // The valve always goes to position 0 in this overload before the volume check.
                SwitchValve(0);//通路的时候还是都走A端比较好
                if (volume > this.PumpVolume)
                {
                    string msg = string.Format("Invalid volume {0} greater than {1}", volume, this.PumpVolume);
                    throw new Exception(msg);
                }
                WaitUntilPumpReady(this.AdditionalTimeout_ms);

                // Expected move time in ms plus a margin: volume 100 at rate 50 gives 2000 ms,
                // plus an AdditionalTimeout_ms of 10000, for 12000 ms in total.
                int estimatedTime = (int)(1000 * (volume / rate)) + this.AdditionalTimeout_ms;
                // The step count is truncated toward zero. With a factor of 6, volume 100 gives
                // 600, so a plunger at 1000 moves to 400; a plunger at 500 would give -100 and
                // throw.
                int dispenseValue = (int)(volume * VolumeFactor);
                int curPos = this.GetPlungerPos();
                int newPos = curPos - dispenseValue;
                if (newPos < 0)
                {
                    throw new Exception(string.Format("Dispense pos[{0}] is greater than current pos[{1}]", curPos, dispenseValue));
                }

                SetSyringeSpeed(rate);

                SetPlungerPos(newPos);
                WaitUntilPumpReady(estimatedTime);

                // The move counts as done only when the read-back position equals the target
                // exactly.
                curPos = this.GetPlungerPos();
                if (curPos != newPos)
                {
                    throw new Exception(string.Format("Syringe move didn't match expected ({0} <> {1})", curPos, newPos));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 吸液
        /// </summary>
        /// <param name="volume">吸液量</param>
        /// <param name="rate"></param>
        /// <param name="FromBypass"></param>
        public void Aspirate(double volume, double rate, bool FromBypass = false)
        {
            try
            {
                // FromBypass selects valve position 1; otherwise the valve goes to position 0.
                if (FromBypass)
                    this.SwitchValve(1);
                else
                    this.SwitchValve(0);//通路的时候还是都走A端比较好

                if (volume > this.PumpVolume)
                {
                    string msg = string.Format("Invalid volume {0} greater than {1}", volume, this.PumpVolume);
                    throw new Exception(msg);
                }

                WaitUntilPumpReady(this.AdditionalTimeout_ms);

                int estimatedTime = (int)(1000 * (volume / rate)) + this.AdditionalTimeout_ms;
                int aspirateValue = (int)(volume * VolumeFactor);
                int curPos = this.GetPlungerPos();
                // Aspirating raises the position. At 5500 with 600 steps to add and MaxStep 6000,
                // the target 6100 is rejected before anything moves.
                int newPos = curPos + aspirateValue;
                if (newPos > this.MaxStep)
                {
                    string msg = string.Format("Aspirate pos is greater than pump max step,curPos={0},aspiratePos={1},maxStep={2}", curPos, newPos, MaxStep);
                    throw new Exception(msg);
                }

                SetSyringeSpeed(rate);

                SetPlungerPos(newPos);
                WaitUntilPumpReady(estimatedTime);

                curPos = this.GetPlungerPos();
                if (curPos != newPos)
                {
                    throw new Exception(string.Format("Syringe move didn't match expected ({0} <> {1})", curPos, newPos));
                }
            }
            catch (Exception ex)
            {
                // The exception is rewrapped with the inner exception text as its message, unlike
                // the Dispense overload above, which rethrows as is.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// 将注射器的针筒数值位置设置为0
        /// </summary>
        public void Dispense()
        {
            try
            {
                // Uses a fixed rate of 300 volume units per second and waits for completion.
                MoveSyringeZeroRate(300, true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A negative delayTime returns at once without polling. Otherwise the loop returns at the
        /// first ready poll and throws once a busy poll comes after the deadline, so with 0 a busy
        /// pump throws on the first check.
        /// </summary>
        public void WaitUntilPumpReady(int delayTime)
        {
            if (delayTime < 0)
            {
            }
            else
            {
                DateTime waitTo = DateTime.UtcNow.AddMilliseconds(delayTime);
                while (IsBusy())
                {
                    if (DateTime.Compare(DateTime.UtcNow, waitTo) > 0)
                    {
                        throw new Exception("pump wait for ready error: over time");
                    }
                    Thread.Sleep(PollingTimeout_ms);
                }
            }
        }

        /// <summary>
        /// 复位
        /// </summary>
        public void Home()
        {
            // Waits up to 60 s for ready, sends "Y" with the run suffix, then waits up to 60 s
            // again; Connect calls this before setting Connected.
            WaitUntilPumpReady(60000);

            int statusCode;
            SendCommand("Y", out statusCode, true);

            WaitUntilPumpReady(60000);
        }

        /// <summary>
        /// 获取针筒当前位置
        /// </summary>
        /// <returns></returns>
        public int GetPlungerPos()
        {
            // ret is replaced by TryParse, so -1 is never returned; a reply that is not an integer
            // throws.
            int ret = -1;
            int statusCode;
            //The syringe will sometimes return an empty string, This could be caused by a user trying to run commands while
            //the pump is busy, but it could also be the actual cause.  By looping, my assumption is that we remove the ones
            //cause by busy pump.
            int loopCnt = 0;
            string strValue = "";
            while (strValue.Equals("") && loopCnt < 10)
            {
                try
                {
                    loopCnt++;
                    // A throwing read leaves strValue empty and still uses up one of the 10 tries;
                    // a good read also costs one PollingTimeout_ms sleep.
                    strValue = GetData("?", out statusCode, false);
                    Thread.Sleep(PollingTimeout_ms);
                }
                catch
                {
                }
            }
            if (strValue.Equals(""))
            {
                throw new Exception(string.Format("Failed to get plunger position after {0} retries", loopCnt));
            }
            if (int.TryParse(strValue, out ret))
            {
                return ret;
            }
            else throw new Exception("Could not parse Plunger Position from returned string.");
        }

        /// <summary>
        /// 获取泵地址
        /// </summary>
        /// <returns></returns>
        private int GetAddress()
        {
            // Always 1, so every command starts with "/1".
            return Address;
        }

        /// <summary>
        /// 检查指定端口号上是否联通我们的泵
        /// </summary>
        /// <param name="portname"></param>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public bool Detect(string portname, int baudrate)
        {
            // The probe connection replaces serialConn and stays there, so later commands go to
            // this port. The 50 ms read timeout keeps each probe short.
            SerialPort port = new SerialPort(portname, baudrate, Parity.None, 8, StopBits.One);
            port.NewLine = newLineStr;
            port.ReadTimeout = 50;
            serialConn = SerialConn.GetSerialConn(port);
            try
            {
                return this.GetFirmwareVersion() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 发送指令，并获取状态码
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="statusCode"></param>
        /// <param name="isThrow"></param>
        private void SendCommand(string cmd, out int statusCode, bool isThrow = true)
        {
            // Frames look like "/1A600R\r". With isThrow true, the first non-overflow error throws
            // at once. With isThrow false, up to 5 attempts run and the last status comes back
            // through statusCode.
            int address = GetAddress();
            bool isOk = false;
            int retryCnt = 0;
            string failReason = string.Empty;
            do
            {
                retryCnt++;
                string fullCmd = Str.SafeFmt("{0}{1}{2}R{3}", HEAD, address, cmd, CR);
                string readValue = serialConn.WriteAndReadLine(fullCmd, COMMAND_TIMEOUT_MS, COMMAND_RETRIES);
                bool isBusy;
                CheckData(ref readValue, out statusCode, out isBusy);
                if (IsErrorCode(statusCode))
                {
                    isOk = false;
                    //如果读到overflow，先等待，然后取出当前位置. 读到0x4f: 缓存溢出，所以暂停命令 ,此时指令被忽略，
                    //待溢出缓存清空后继续执行指令
                    if (statusCode == OVERFLOW_CODE)
                    {
                        // After an overflow, the method waits up to 5 minutes for ready, then
                        // reads the position and waits up to 10 s more. The attempt counts as done
                        // only when the position equals CurrentPos, which only the two-argument
                        // Dispense and Aspirate set. In a do-while loop, continue jumps to the
                        // retry check.
                        this.WaitUntilPumpReady(5 * 60 * 1000);
                        int pos = GetPlungerPos();
                        this.WaitUntilPumpReady(10000);
                        if (pos == CurrentPos)
                        {
                            isOk = true;
                        }
                        continue;
                    }
                    failReason = string.Format("SendCommand {0} with Error {1}", fullCmd.Trim(), ErrorStringFromCode(statusCode));
                    if (isThrow)
                        throw new Exception(failReason);
                }
                else
                    isOk = true;
            } while (!isOk && retryCnt < 5);

            if (!isOk)
            {
                if (isThrow)
                    throw new Exception(failReason ?? "");
            }
        }

        /// <summary>
        /// 发送指令并获取状态码和解析的数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="statusCode"></param>
        /// <param name="isThrow"></param>
        /// <returns></returns>
        private string GetData(string cmd, out int statusCode, bool isThrow = true)
        {
            // Queries omit the "R" suffix: "?" becomes "/1?\r". With isThrow false, the data part
            // is returned even when the status shows an error.
            int address = GetAddress();

            string fullCmd = Str.SafeFmt("{0}{1}{2}{3}", HEAD, address, cmd, CR);
            string readValue = serialConn.WriteAndReadLine(fullCmd, COMMAND_TIMEOUT_MS, COMMAND_RETRIES);

            bool isBusy = false;
            CheckData(ref readValue, out statusCode, out isBusy);
            if (IsErrorCode(statusCode))
            {
                string failReason = string.Format("GetData Use Command {0} with Error {1}", fullCmd.Trim(), ErrorStringFromCode(statusCode));
                if (isThrow)
                    throw new Exception(failReason);
            }
            return GetDataFromReply(readValue);
        }

        /// <summary>
        /// GetData 方法的时候，使用此方法获取泵返回的数据
        /// </summary>
        /// <param name="strValue"></param>
        /// <returns></returns>
        private string GetDataFromReply(string strValue)
        {
            bool isBusy;
            int statusCode;
            // CheckData runs a second time to trim anything before the "/0" header; Substring(3)
            // then drops the header and the status character, so "/0" + status + "1200" yields
            // "1200".
            CheckData(ref strValue, out statusCode, out isBusy);

            //remove head
            strValue = strValue.Substring(3);

            return strValue;
        }

        /// <summary>
        /// A null reply, a reply without "/0" or one shorter than 3 characters throws. Otherwise
        /// strValue is trimmed to start at the first header, and statusCode is the numeric value of
        /// the third character.
        /// </summary>
        private void CheckData(ref string strValue, out int statusCode, out bool isBusy)
        {
            isBusy = false;
            statusCode = 0;
            if (strValue != null)
            {
                int headerIndex = strValue.IndexOf(headerStr);
                if (headerIndex < 0)
                {
                    string msg = string.Format("Invalid message recived; cannot find Header {0} in {1}", headerStr, strValue);
                    throw new Exception(msg);
                }

                //check length;
                strValue = strValue.Substring(headerIndex);
                if (strValue.Length >= 3)
                {
                    statusCode = Convert.ToInt32(strValue[2]);

                    int busyMask = 0x20; //ready status bit
                    isBusy = ((statusCode & busyMask) == 0);
                }
                else
                {
                    string msg = string.Format("Message back invalid format: {0}", strValue);
                    throw new Exception(msg);
                }
            }
            else
            {
                string msg = string.Format("Null message.");
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// 将注射器的针筒数值位置设置为0
        /// </summary>
        /// <param name="rate">*/1000  得到实际体积出液量</param>
        /// <param name="waitTillDone"></param>
        public void MoveSyringeZeroRate(double rate, bool waitTillDone = true)
        {
            // Rate is volume per second. With curPos 600 and a factor of 6, the volume is 100; at
            // rate 300 that is about 0.33 s, so the wait is 333 ms plus AdditionalTimeout_ms.
            int pumpVolume = GetPumpVolume();
            double volumeFactor = (double)MaxStep / (double)pumpVolume; // In steps per ul
            try
            {
                this.WaitUntilPumpReady(60000);

                int curPos = GetPlungerPos();
                double newVolume = (double)curPos / volumeFactor; // volume to move
                float moveTime = (float)(Math.Abs(newVolume) / rate);


                int estimatedTime = 0;
                SetSyringeSpeed(rate);
                SetPlungerPos(0);
                // When waitTillDone is false, the method returns right after sending the move,
                // without waiting or checking the position.
                if (waitTillDone)
                {
                    estimatedTime = (int)(moveTime * 1000) + AdditionalTimeout_ms; // in ms
                    this.WaitUntilPumpReady(estimatedTime);
                    curPos = GetPlungerPos();
                    if (curPos != 0)
                    {
                        throw new Exception(string.Format("Syringe move didn't match expected ({0} <> {1})", curPos, 0));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取泵内体积
        /// </summary>
        /// <returns></returns>
        private int GetPumpVolume()
        {
            return PumpVolume;
        }

        public void SetPlungerPos(int newPos)
        {
            int statusCode;
            // "A" plus an absolute step position; the value is sent without range checks here.
            SendCommand(string.Format("A{0}", newPos), out statusCode, true);
        }

        public void SetSyringeSpeed(double rate/*rate每秒出液量 */)
        {
            double factor = (double)MaxStep / (double)PumpVolume;
            // Rate times steps per volume: rate 50 with a factor of 6 gives 300. Only an upper
            // clamp applies, so MaxSpeed 200 turns it into 200; zero or negative values are sent
            // as they are.
            int pumpCmdRate = (int)(rate * factor);
            if (pumpCmdRate > MaxSpeed)
            {
                pumpCmdRate = MaxSpeed;
            }
            int statusCode;
            SendCommand(string.Format("V{0}", pumpCmdRate), out statusCode);
        }

        /// <summary>
        /// Bit 0x20 is masked off before comparing, so 0x60 and 0x40 both count as success, while
        /// 0x63 becomes 0x43 and counts as an error.
        /// </summary>
        private bool IsErrorCode(int statusCode)
        {
            _LastError = GOOD_STATUS_CODE;
            int busyMask = 0x20; //ready status bit
            statusCode &= ~busyMask;
            if (statusCode == GOOD_STATUS_CODE) return false;
            return true;
        }

        private string ErrorStringFromCode(int statusCode)
        {
            statusCode &= ~0x20; //ready status bit, as in IsErrorCode
            _LastError = statusCode;
            string retValue = "";
            if (errorCode.Keys.Contains(statusCode))
            {
                retValue = errorCode[statusCode];
            }
            else
            {
                retValue = string.Format("Message Status code ({0}) not in list of supported codes.", statusCode);
            }
            return retValue;
        }

        /// <summary>
        /// A call with two arguments binds to this overload rather than the one with optional
        /// fromByPass, so no valve switch happens. It also waits again after setting the speed.
        /// </summary>
        public void Dispense(double volume, double rate)
        {
            try
            {
                if (volume > this.PumpVolume)
                {
                    string msg = string.Format("Invalid volume {0} greater than {1}", volume, this.PumpVolume);
                    throw new Exception(msg);
                }
                WaitUntilPumpReady(this.AdditionalTimeout_ms);

                int estimatedTime = (int)(1000 * (volume / rate)) + this.AdditionalTimeout_ms;
                int dispenseValue = (int)(volume * VolumeFactor);
                int curPos = this.GetPlungerPos();
                int newPos = curPos - dispenseValue;
                if (newPos < 0)
                {
                    throw new Exception(string.Format("Dispense pos[{0}] is greater than current pos[{1}]", curPos, dispenseValue));
                }

                SetSyringeSpeed(rate);
                WaitUntilPumpReady(this.AdditionalTimeout_ms);
                // Stored before the move so the overflow check in SendCommand can compare the
                // read-back position with this target.
                this.CurrentPos = newPos;
                SetPlungerPos(newPos);
                WaitUntilPumpReady(estimatedTime);

                curPos = this.GetPlungerPos();
                if (curPos != newPos)
                {
                    throw new Exception(string.Format("Syringe move didn't match expected ({0} <> {1})", curPos, newPos));
                }
            }
            catch (Exception ex)
            {
                // If SetPlungerPos fails with status 0x49, the message starts "-E:[73]-". If the
                // read-back check fails instead, the last status query has reset _LastError, so
                // the prefix shows 64.
                throw new Exception(string.Format("-E:[{0}]-{1}", _LastError, ex.Message));
            }
        }

        /// <summary>
        /// MoveSyringeVolumeRate  的参数检查后，写的重载版本
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="rate"></param>
        /// <param name="waitTillDone"></param>
        public void MoveSyringeVolumeRate(double volume, double rate, bool waitTillDone = true)
        {
            try
            {
                // Whole seconds, truncated: volume 30 at rate 50 gives 0, so the waits reduce to
                // AdditionalTimeout_ms. A positive volume lowers the position and a negative one
                // raises it, with no limit checks.
                int estimatedTime = (int)(Math.Abs(volume) / rate); // in seconds
                double factor = (double)MaxStep / (double)PumpVolume;
                int newPos = (int)(volume * factor);
                // The position is read before the ready wait that follows.
                int curPos = GetPlungerPos();
                newPos = curPos - newPos;
                WaitUntilPumpReady(estimatedTime * 1000 + AdditionalTimeout_ms);
                SetSyringeSpeed(rate);
                SetPlungerPos(newPos);
                if (waitTillDone)
                {
                    WaitUntilPumpReady(estimatedTime * 1000 + AdditionalTimeout_ms);
                    curPos = GetPlungerPos();
                    if (curPos != newPos)
                    {
                        throw new Exception(string.Format("Syringe move didn't match expected ({0} <> {1})", curPos, newPos));
                    }
                }

                if (_MoveSyringVolumeDelayTime_ms > 0) ThreadUtils.Delay(_MoveSyringVolumeDelayTime_ms);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 吸液
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="rate"></param>
        public void Aspirate(double volume, double rate)
        {
            try
            {
                // Two-argument calls bind here, so the valve is not switched. CurrentPos records
                // the target before the move, and failures carry the "-E:[code]-" prefix built
                // from _LastError.
                if (volume > this.PumpVolume)
                {
                    string msg = string.Format("Invalid volume {0} greater than {1}", volume, this.PumpVolume);
                    throw new Exception(msg);
                }

                WaitUntilPumpReady(this.AdditionalTimeout_ms);

                int estimatedTime = (int)(1000 * (volume / rate)) + this.AdditionalTimeout_ms;
                int aspirateValue = (int)(volume * VolumeFactor);
                int curPos = this.GetPlungerPos();
                int newPos = curPos + aspirateValue;

                if (newPos > this.MaxStep)
                {
                    string msg = string.Format("Aspirate pos is greater than pump max step,curPos={0},aspiratePos={1},maxStep={2}", curPos, newPos, MaxStep);
                    throw new Exception(msg);
                }

                SetSyringeSpeed(rate);
                WaitUntilPumpReady(this.AdditionalTimeout_ms);
                this.CurrentPos = newPos;
                SetPlungerPos(newPos);
                WaitUntilPumpReady(estimatedTime);

                curPos = this.GetPlungerPos();
                if (curPos != newPos)
                {
                    throw new Exception(string.Format("Syringe move didn't match expected ({0} <> {1})", curPos, newPos));
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("-E:[{0}]-{1}", _LastError, ex.Message));
            }
        }

        /// <summary>
        /// 将注射器的针筒数值位置设置为0
        /// </summary>
        public void Dispense(double rate)
        {
            try
            {
                // Same as the parameterless Dispense, but the caller supplies the rate.
                MoveSyringeZeroRate(rate, true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void SetSyringeDelayTime(int Switchms, int sVolumms)
        {
            // Zero or negative values store 0, which turns off the extra sleep in SwitchValve and
            // MoveSyringeVolumeRate.
            this._SwitchDealyTime_ms = (Switchms > 0) ? Switchms : 0;
            this._MoveSyringVolumeDelayTime_ms = (sVolumms > 0) ? sVolumms : 0;
        }

        public void Init()
        {
            throw new NotImplementedException();
        }
    }
}
