/*
 * Drives a syringe pump and its valve over a serial port using a text protocol. Each request is a
 * header character, a numeric address, a command and a carriage return. Each reply is found by a
 * two-character header, followed by a status byte and optional data. Connect opens the port,
 * queries the firmware and homes the pump. Motion methods convert volumes to plunger steps using
 * the configured capacity and step count, and send action commands through SendCommand and queries
 * through GetData, both decoded by CheckData. Between steps, methods poll IsBusy through
 * WaitUntilPumpReady, and every setting is reread from configuration section SP each time it is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BelteVik.Control.Interface;
using BelteVik.Control.Helper.Tool;
using BelteVik.Helper.Common;
using BelteVik.Helper.Config;
using BelteVik.Control.Helper.Common;
using System.IO.Ports;


namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// Command methods dereference serialConn, so Connect must have run before any of them is
    /// called.
    /// </summary>
    public class VCavroXLP6KPump : DevBase, ISyringePumpEngineer, ISyringePump
    {
        #region fields

        /// <summary>
        /// First character of every outgoing command; the address digits from GetAddress follow it.
        /// </summary>
        private const char HEAD = (char)47;

        /// <summary>
        /// Terminates each outgoing command string.
        /// </summary>
        private const char CR = (char)13;

        /// <summary>
        /// ETX, CR and LF together form the serial port's NewLine, so a line read ends at that
        /// three-character sequence.
        /// </summary>
        private const char ETX = (char)3;

        private const char LF = (char)10;

        /// <summary>
        /// Second character of the reply header that CheckData searches for; it is fixed and does
        /// not follow the Address used in outgoing commands.
        /// </summary>
        private const char MASTERADDRESS = (char)48;

        /// <summary>
        /// Status value that means success once the busy bit (32) is masked out; see IsErrorCode.
        /// </summary>
        private const int GOOD_STATUS_CODE = 64;

        /// <summary>
        /// Timeout and retry count passed to SerialConn.WriteAndReadLine on every exchange; how
        /// they are applied is up to SerialConn.
        /// </summary>
        private const int COMMAND_TIMEOUT_MS = 1000;

        private const int COMMAND_RETRIES = 3;

        /// <summary>
        /// Set by Connect; closed and set to null by DisConnect.
        /// </summary>
        private SerialConn serialConn;

        /// <summary>
        /// xml配置文件内的设备名称
        /// </summary>
        private string DEV_CONIFG_NAME = DevHelper.Get.DevCfgName;

        //ETX,'\r' '\n'
        string newLineStr = Str.SafeFmt("{0}{1}{2}", ETX ,CR, LF);

        /// <summary>
        /// Reply header; CheckData discards everything before its first occurrence.
        /// </summary>
        string headerStr = string.Concat(HEAD.ToString(), MASTERADDRESS.ToString());

        /// <summary>
        /// Stays -1 with the name-only constructor, which makes Home send the init-command
        /// sequence; any other value makes Home send the Z command instead.
        /// </summary>
        private int deviceIndex = -1;

        /// <summary>
        /// Measures how long the last WaitUntilPumpReady call saw the pump busy; it is reset at the
        /// start of every call.
        /// </summary>
        private StopwatchStats swStats = new StopwatchStats();

        /// <summary>
        /// Keys are status values with the busy bit removed, so a raw status of 98 (66 plus bit 32)
        /// maps to Invalid command.
        /// </summary>
        private Dictionary<int, string> errorCodeD = new Dictionary<int, string>(){
                {64, "No Error."},
                {65, "Initialization error."},
                {66, "Invalid command."},
                {67, "Invalid operand."},
                {70, "EEPROM failure."},
                {71, "Device not initialized."},
                {73, "Plunger overload."},
                {74, "Valve overload."},
                {75, "Plunger move not allowed."},
                {76, "Internal failure."},
                {78, "A/D converter failure."},
                {79, "Command overflow."}
        };

        #endregion

        /// <summary>
        /// 如果为homed 则不需要进行home操作
        /// </summary>
        public bool Homed { get; protected set; } = false;


        #region construction
        public VCavroXLP6KPump(string name)
        : base(name)
        {

        }

        public VCavroXLP6KPump(string name, int deviceIndex)
        : base(name)
        {
            this.deviceIndex = deviceIndex;
        }
        #endregion
        #region Implement Interface ISyringePumpEngineer
        public void BuildByEngineerConfig(int index) { }

        string PortName_;
        /// <summary>
        /// Like the other configuration properties, this reads section SP on every access, so
        /// nothing is cached between calls.
        /// </summary>
        public string PortName
        {
            get
            {
                IniMgr.Get.GetStringFromConfig(DEV_CONIFG_NAME, "SP", "PortName", out this.PortName_);
                return PortName_;
            }
        }
        public int BaudRate
        {
            get
            {
                int val = 9600;
                // Because val is passed as out, the 9600 above is replaced by whatever
                // GetIntFromConfig assigns. The same holds for the other getters that pre-set a
                // value; ReadTimeout_ms instead falls back when the lookup returns false.
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "BaudRate", out val);
                return val;
            }
        }

        public int Address
        {
            get
            {
                // Fixed address placed into every command string through GetAddress.
                return 1;
            }
        }

        public int AdditionalTimeout_ms
        {
            get
            {
                int val = 10000;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "AdditionalTimeout_ms", out val);
                return val;
            }
        }

        public int PulsesPerStep
        {
            get
            {
                int val = 1;
                // The key read is PulsePerStep, which is spelled differently from the property
                // name.
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "PulsePerStep", out val);
                return val;
            }
        }

        public int MinStep
        {
            get
            {
                int val = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "MinStep", out val);
                return val;
            }
        }

        public int ReadTimeout_ms
        {
            get
            {
                int val;
                // Falls back to 10000 ms only when the lookup reports failure.
                if (!IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "ReadTimeout_ms", out val))
                    val = 10000;
                return val;
            }
        }

        public int PollingTimeout_ms
        {
            get
            {
                // Used as the sleep between busy polls in WaitUntilPumpReady, so it also sets how
                // late a timeout can be noticed.
                int val = 10000;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "PollingTimeout_ms", out val);
                return val;
            }
        }

        public int PumpVolume
        {
            get
            {
                int val = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "PumpVolume", out val);
                return val;
            }
        }

        public int MaxSpeed
        {
            get
            {
                int val = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "MaxSpeed", out val);
                return val;
            }
        }

        /// <summary>
        /// Plunger steps for a full stroke; MoveSyringeVolumeRate uses it as the upper limit for
        /// target positions.
        /// </summary>
        public int MaxStep
        {
            get
            {
                int val = 1;
                IniMgr.Get.GetIntFromConfig(DEV_CONIFG_NAME, "SP", "MaxStep", out val);
                return val;
            }
        }

        /// <summary>
        /// Steps per unit of volume; for example, MaxStep 6000 and PumpVolume 1000 give 6.
        /// </summary>
        public double VolumeFactor => (double)MaxStep / (double)PumpVolume;

        /// <summary>
        /// VolumeFactor divided by 60 and then doubled; a VolumeFactor of 6 gives 0.2.
        /// </summary>
        public double SpeedFactor => VolumeFactor / 60 * 2;

        /// <summary>
        /// 记录阀的位置
        /// </summary>
        public VCavroXLP6KPump.ValvePositionEnum CurrentValvePos { get;set;}

        /// <summary>
        /// The order of steps matters: the port is configured and wrapped before any command, the
        /// firmware query checks that the pump answers, and Home must succeed before Connected is
        /// set. Any failure is reported to callers as one generic message.
        /// </summary>
        public override void Connect()
        {
            try
            {
                var PortName = GetPortName();
                SerialPort serialPort = new SerialPort(PortName, this.BaudRate);

                // With NewLine set to ETX CR LF, a line read returns one complete reply.
                serialPort.NewLine = this.newLineStr;
                serialPort.ReadTimeout = this.ReadTimeout_ms;
                serialPort.Encoding = System.Text.Encoding.ASCII;

                this.serialConn = SerialConn.GetSerialConn(serialPort);

                string firwareVersion = GetFirmwareVersion();

                Home();

                Connected = true;
            }
            catch (Exception ex)
            {
                throw new Exception("Connect syring pump error");
            }
        }

        /// <summary>
        /// Closes the port only when a connection exists, then clears Connected in either case.
        /// </summary>
        public override void DisConnect()
        {
            try
            {
                if (this.serialConn != null)
                {
                    serialConn.Close();
                    this.serialConn = null;
                }
                Connected = false;
            }
            catch (Exception ex)
            {
                throw new Exception("Disconnect SyringePumpe error!");
            }
        }

        public override void InitializeDevice()
        {
            base.InitializeDevice();
        }

        /// <summary>
        /// Waits up to 60 s for the pump to be idle, initializes the drive, switches to command
        /// mode N0, and refreshes the cached valve position. Each failing step throws.
        /// </summary>
        public void Home()
        {
            WaitUntilPumpReady(60000);

            int statusCode;

            // Name-only construction: sends w1,0, O, W and w1,0 in that order, each checked for
            // errors and followed by a wait of up to 10 s.
            if (deviceIndex == -1)
            {
                SendInitCommand("w1,0");
                SendInitCommand("O");
                SendInitCommand("W");
                SendInitCommand("w1,0");
            }
            else
            {
                int motorNum = 1;
                string cmdChar = "Z";
                // Produces the command Z1,3,3.
                string command = string.Format("{0}{1},{2},{3}",
                    cmdChar, motorNum, 3, 3);

                SendCommand(command, out statusCode);
                if (IsErrorCode(statusCode))
                {
                    string errorString = string.Format("Failed to Home: {0}", ErrorStringFromCode(statusCode));
                    throw new Exception(errorString);
                }

                WaitUntilPumpReady(60000);
            }

            //homed之后 设置为已经能运行
            Homed = true;

            //Set up the command mode.
            SendCommand("N0", out statusCode);
            // Homed is already true at this point, so a failure to set N0 mode still leaves the
            // pump marked as homed.
            if (IsErrorCode(statusCode))
            {
                string errorString = string.Format("Failed to set mode: {0}", ErrorStringFromCode(statusCode));
                throw new Exception(errorString);
            }

            int plungerpos = GetPlungerPos();
            // Caches the valve position; SwitchValve does not update this property.
            this.CurrentValvePos = GetValvePos();
        }

        /// <summary>
        /// Sends one command, throws on an error status, then waits up to 10 s for the pump to go
        /// idle so the next init command finds it ready.
        /// </summary>
        private void SendInitCommand(string cmd)
        {
            int statusCode;
            SendCommand(cmd, out statusCode);
            if (IsErrorCode(statusCode))
            {
                string errorString = string.Format("Failed to send command '{0}': {1}", cmd, ErrorStringFromCode(statusCode));
                throw new Exception(errorString);
            }
            WaitUntilPumpReady(10000);
        }

        public void SwitchValve(int position)
        {
            WaitUntilPumpReady(60000);

            // The cast accepts any integer; values other than 0 and 1 fall into the default case
            // below and throw.
            ValvePositionEnum newPos = (ValvePositionEnum)position;

            ValvePositionEnum currPos = GetValvePos();

            if (currPos == newPos)
            {
                return; // already where we want to go.
            }

            int statusCode;
            string cmd;
            switch (newPos)
            {
                case ValvePositionEnum.Input:
                    cmd = "I";
                    break;
                case ValvePositionEnum.Output:
                    cmd = "O";
                    break;
                default:
                    throw new Exception("Unsuported new position.");
            }

            SendCommand(cmd, out statusCode);
            if (IsErrorCode(statusCode))
            {
                string errorString = string.Format("Error returned from SwitchValve = {0}: {1}",
                    position, ErrorStringFromCode(statusCode));
                throw new Exception(errorString);
            }

            WaitUntilPumpReady(60000);

            currPos = GetValvePos();
            if (currPos != newPos)
            {
                string errorString = string.Format("Switch valve error, current {0}<>{1}", currPos,
                    newPos);
                throw new Exception(errorString);
            }
        }

        /// <summary>
        /// Math.Abs makes this always a dispense: a positive volume lowers the plunger position.
        /// </summary>
        public void Dispense(double volume, double rate)
        {
            MoveSyringeVolumeRate(Math.Abs(volume), rate, true);
        }

        /// <summary>
        /// Empties whatever is left by moving the plunger to step 0.
        /// </summary>
        public void Dispense(double rate)
        {
            MoveSyringeZeroRate(rate, true);
        }

        public void Aspirate(double volume, double rate)
        {
            // The negated volume makes MoveSyringeVolumeRate raise the plunger position.
            MoveSyringeVolumeRate(-Math.Abs(volume), rate, true);
        }

        /// <summary>
        /// A call with only two arguments binds to the overload without the flag, so only calls
        /// that pass the flag switch the valve. True selects Output (1) and false selects Input
        /// (0).
        /// </summary>
        public void Dispense(double volume, double rate, bool fromByPass = false)
        {
            SwitchValve(fromByPass ? 1 : 0);
            Dispense(volume, rate);
        }

        public void Aspirate(double volume, double rate, bool fromBypass = false)
        {
            SwitchValve(fromBypass ? 1 : 0);
            Aspirate(volume, rate);
        }

        /// <summary>
        /// Sends the ? query until the reply is non-empty or 10 attempts are used. An error status
        /// makes GetData throw at once, without a retry.
        /// </summary>
        public int GetPlungerPos()
        {
            int plungerPos = -1;

            int statusCode = 0;
            int numRetries = 0;
            string posStr = "";
            while (posStr.Equals("") && numRetries < 10)
            {
                numRetries++;
                posStr = GetData("?", out statusCode);
            }
            if (posStr.Equals(""))
            {
                string errorString = string.Format("Failed to get plunger position after {0} retries",
                    numRetries);
                throw new Exception(errorString);
            }

            // Data that is not numeric throws instead of returning the initial -1.
            if (int.TryParse(posStr, out plungerPos))
                return plungerPos;
            else
                throw new Exception("Could not parse Plunger Position from returned string.");
        }

        /// <summary>
        /// Sends the Q query directly, without the R suffix and without checking the error bits, so
        /// an error status still produces a busy flag. Returns true while bit 32 of the status is
        /// clear.
        /// </summary>
        public bool IsBusy()
        {
            int statusCode;
            int nAddress = GetAddress();
            string cmd = Str.SafeFmt("{0}{1}{2}{3}", HEAD, nAddress, "Q", CR);
            string str = serialConn.WriteAndReadLine(cmd, COMMAND_TIMEOUT_MS, COMMAND_RETRIES);

            bool CommandBuffersBusy;
            CheckData(ref str, out statusCode, out CommandBuffersBusy);
            return CommandBuffersBusy;
        }

        /// <summary>
        /// H goes through SendCommand, so it gets the same status check and overflow retry as other
        /// commands.
        /// </summary>
        public void Abort()
        {
            int statusCode;
            SendCommand("H", out statusCode);
            if (IsErrorCode(statusCode))
            {
                string errorString = string.Format("Error caught aborting command: {0}",
                    ErrorStringFromCode(statusCode));
                throw new Exception(errorString);
            }

        }

        /// <summary>
        /// Any failure, including a reply with no header, is rethrown with the original exception
        /// text included.
        /// </summary>
        public string GetFirmwareVersion()
        {
            try
            {
                int statusCode = 0;
                return GetData("&", out statusCode);
            }
            catch (Exception ex)
            {
                string error = $"Get version error:{ex}";
                throw new Exception(error);
            }

        }
        
        /// <summary>
        /// Converts steps back to volume: position 2400 with PumpVolume 1000 and MaxStep 6000 gives
        /// 400.
        /// </summary>
        public double GetCurVolume()
        {
            double volToStep = (double)GetPumpVolume() / (double)MaxStep;
            double retVol = GetPlungerPos() * volToStep;

            return retVol;
        }

        /// <summary>
        /// Comands the pump to move such that it dispenses 'volume' microliters of fluid 
        /// at 'rate' microliters/second.
        /// <param name="volume">volume in microlitres to dispense (if negative, will aspirate)</param>
        /// <param name="rate">rate in microlitres per second.</param>
        /// </summary> 
        public void MoveSyringeVolumeRate(double volume, double rate, bool waitTillDone = true)
        {
            try
            {
                double curStep;
                int pumpVolume = GetPumpVolume();
                // Only positive volumes larger than capacity are rejected here. Aspirate requests
                // are negative and are checked below through the target position.
                if (volume > pumpVolume)
                {
                    string errorString = string.Format("Invalid volume {0} greater than {1}",
                    volume, pumpVolume);
                    throw new Exception(errorString);
                }

                // Expected move time in seconds: 100 at rate 50 gives 2, so the waits below allow
                // 2000 ms plus AdditionalTimeout_ms.
                float maxTime = (float)(Math.Abs(volume) / rate);
                double volToStep = (double)MaxStep / (double)pumpVolume;
                // Truncated toward zero; at 6 steps per unit, dispensing 100 gives 600 steps and
                // aspirating 100 gives -600.
                int steps = (int)(volume * volToStep);
                int desiredPlungerPos = GetPlungerPos();


                // Dispensing subtracts steps: from 3000, a 600-step dispense targets 2400 and a
                // 600-step aspirate targets 3600.
                desiredPlungerPos = desiredPlungerPos - steps;

                // Check to see if the move is valid / within bounds.
                int workingVolume = (int)(pumpVolume * volToStep);
                // workingVolume equals MaxStep apart from rounding, so a target beyond a full
                // stroke is refused before anything is sent.
                if (desiredPlungerPos > workingVolume)
                {
                    throw new Exception("Attempted to exceed syringe pump volume.");
                }

                // The pump must be idle before the speed and position commands go out;
                // SetSyringeSpeed and SetPlungerPos also wait on their own.
                WaitUntilPumpReady((int)(maxTime * 1000) + AdditionalTimeout_ms);

                SetSyringeSpeed(rate);
                WaitUntilPumpReady(AdditionalTimeout_ms);                

                SetPlungerPos(desiredPlungerPos);

                if (waitTillDone)
                {
                    // The exact step is checked only when waiting; without waiting, the method
                    // returns as soon as the A command is accepted.
                    WaitUntilPumpReady((int)(maxTime * 1000) + AdditionalTimeout_ms);

                    curStep = GetPlungerPos();

                    // Make sure it made it there.
                    if (curStep != desiredPlungerPos)
                    {
                        string errorString = string.Format("Syringe move didn't match expected ({0} <> {1})",
                            curStep, desiredPlungerPos);
                        throw new Exception(errorString);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Comands the pump to move such that it dispenses at 'rate' microliters/second
        /// until zero volume.
        /// <param name="rate">rate in microlitres per second.</param>
        /// </summary> 
        public void MoveSyringeZeroRate(double rate, bool waitTillDone = true)
        {
            int pumpVolume = GetPumpVolume();
            double volToStep = (double)MaxStep / (double)pumpVolume;

            try
            {
                WaitUntilPumpReady(60000);

                int curStep = GetPlungerPos();
                // Volume left to dispense, derived from the current step: 2400 steps at 6 per unit
                // is 400, which takes 8 s at rate 50.
                double vol = curStep / volToStep;
                float maxTime = (float)(Math.Abs(vol) / rate);

                SetSyringeSpeed(rate);
                // Absolute move to step 0.
                SetPlungerPos(0);
                if (waitTillDone)
                {
                    WaitUntilPumpReady((int)(maxTime * 1000) + AdditionalTimeout_ms);

                    curStep = GetPlungerPos();

                    // Make sure it made it there.
                    if (curStep != 0)
                    {
                        string errorString = string.Format("Syringe move didn't match expected ({0} <> {1})",
                            curStep, 0);
                        throw new Exception(errorString);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Method that commands the syringe to move to new position relative to the home (top) position.
        /// </summary>
        public void SetPlungerPos(int newPos)
        {
            // Waits for idle before sending the absolute move A but returns as soon as the command
            // is accepted, so callers must wait for completion themselves.
            WaitUntilPumpReady(60000);

            int statusCode;
            SendCommand(string.Format("A{0}", newPos), out statusCode);
            if (IsErrorCode(statusCode))
            {
                string errorString = string.Format("Error returned from SetPlungerPos = {0}: {1}",
                    newPos, ErrorStringFromCode(statusCode));
                throw new Exception(errorString);
            }
        }

        /// <summary>
        /// Method that sets the syringe speed in ticks / second.  
        /// </summary> 
        public void SetSyringeSpeed(double Ul_Sec)
        {
            WaitUntilPumpReady(60000);

            int pumpVolume = GetPumpVolume();
            double volToStep = (double)MaxStep / (double)pumpVolume;
            // Converts volume per second to steps per second: 50 at 6 steps per unit sends V300,
            // reduced to MaxSpeed when larger.
            float setting = (int)(Ul_Sec * volToStep);
            if (setting > MaxSpeed)
            {
                setting = MaxSpeed;
            }

            int statusCode;
            SendCommand(string.Format("V{0}", (int)setting), out statusCode);
            if (IsErrorCode(statusCode))
            {
                string errorString = string.Format("Error returned from setSyringeSpeed = {0}: {1}",
                    Ul_Sec, ErrorStringFromCode(statusCode));
                throw new Exception(errorString);
            }
        }

        public string GetValvePosStr(out int statusCode)
        {
            // Query ?6; its data part is expected to be a single valve letter.
            return GetData("?6", out statusCode);
        }

        public VCavroXLP6KPump.ValvePositionEnum GetValvePos()
        {
            int statusCode;
            string valveStr = GetValvePosStr(out statusCode);
            // Accepts i or o in either case; anything else throws with the raw text and the
            // status.
            if (valveStr.Equals("i", StringComparison.InvariantCultureIgnoreCase))
            {
                return ValvePositionEnum.Input;
            }
            else if (valveStr.Equals("o", StringComparison.InvariantCultureIgnoreCase))
            {
                return ValvePositionEnum.Output;
            }
            else
            {
                string errorString = string.Format("Unsupported valve position '{0}' returned, and status={1}",
                    valveStr, statusCode);
                throw new Exception(errorString);
            }         
        }

        // delayTime < 0表示不等待
        public void WaitUntilPumpReady(int delayTime)
        {
            bool swStarted = false;
            // A negative budget skips polling entirely.
            if (delayTime < 0)
                return;
            this.swStats.Reset();
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(delayTime);
            // The deadline is checked only after a busy poll and before sleeping, so a timeout is
            // noticed up to one PollingTimeout_ms late. With a 1000 ms budget and 10000 ms
            // polling, the throw comes on the second busy poll, about 10 s in.
            while (this.IsBusy())
            {
                // The stopwatch starts only once the pump is first seen busy, so an idle pump
                // records no time.
                if (!swStarted)
                    this.swStats.Start();
                swStarted = true;
                if (DateTime.Compare(DateTime.UtcNow, deadline) > 0)
                {
                    this.swStats.Stop();
                    throw new Exception("pump wait for ready error: over time");
                }
                Thread.Sleep(this.PollingTimeout_ms);
            }
            this.swStats.Stop();
        }


        #endregion

        #region private
        /// <summary>
        /// Query path: header, address, command and CR with no R, then a status check, then the
        /// text after the header and status byte is returned.
        /// </summary>
        private string GetData(string cmd, out int statusCode)
        {
            int nAddress = GetAddress();
            string cmdStr = Str.SafeFmt("{0}{1}{2}{3}", HEAD, nAddress, cmd, CR);
            string str = serialConn.WriteAndReadLine(cmdStr, COMMAND_TIMEOUT_MS, COMMAND_RETRIES);
            bool CommandBuffersBusy;
            CheckData(ref str, out statusCode, out CommandBuffersBusy);
            if (IsErrorCode(statusCode))
            {
                string errorString = string.Format("GetData '{0}' returned error status {1}", 
                    cmd, ErrorStringFromCode(statusCode));
                throw new Exception(errorString);
            }
            return GetDataFromReply(str);
        }

        private void SendCommand(string cmd, out int statusCode)
        {
            int tryCount = 0;
            bool succeed = false;
            int nAddress = GetAddress();
            do
            {
                tryCount++;
                // The R suffix comes after the command; queries sent by GetData and IsBusy leave
                // it out.
                string cmdStr = Str.SafeFmt("{0}{1}{2}R{3}", HEAD, nAddress, cmd, CR);
                string str = serialConn.WriteAndReadLine(cmdStr, COMMAND_TIMEOUT_MS, COMMAND_RETRIES);
                bool CommandBuffersBusy = false;
                CheckData(ref str, out statusCode, out CommandBuffersBusy);
                if (IsErrorCode(statusCode))
                {
                    int status = ErrorCodeFromStatusCode(statusCode);
                    string statusStr = ErrorStringFromCode(statusCode);
                    string errorString = string.Format("SendCommand '{0}' returned error status {1} = {2}",
                        cmd, status , statusStr);
                    // Status 79 (Command overflow) is the only case that is retried: sleep 10 s
                    // and resend. Every other error throws at once.
                    if (status == 79)
                    {
                        Thread.Sleep(10000); // wait 10 seconds and try it agian
                    }
                    else
                    {
                        throw new Exception(errorString);
                    }
                }
                else
                {
                    succeed = true;
                }
            } while (!succeed && tryCount <= 5);

            // The loop runs until tryCount reaches 6, so the pump gets up to six attempts, with
            // about a minute of overflow waits, before this throw.
            if (!succeed)
            {
                throw new Exception("Failed to send pump command after retries.  See log for details.");
            }
        }

        /// <summary>
        /// Checks the status code of reponse
        /// </summary>
        /// <param name="strValue">string to interpret</param>
        /// <returns>The status code</returns>
        private int StatusCodeFromReply(string strValue)
        {
            bool BufferBusy;
            int statusCode;
            // Same parsing as CheckData, returning only the status value.
            CheckData(ref strValue, out statusCode, out BufferBusy);
            return statusCode;
        }

        /// <summary>
        /// Bit 32 clear means busy, so 64 is busy and 96 is ready; this matches the rule inside
        /// CheckData.
        /// </summary>
        private bool IsBusyFromStatusCode(int statusCode)
        {
            int status = 32;
            return ((statusCode & status) == 0);
        }

        /// <summary>
        /// CheckData trims anything before the header, then Substring(3) drops the two header
        /// characters and the status byte, so a reply of header, status and 3000 returns 3000.
        /// </summary>
        private string GetDataFromReply(string strValue)
        {
            bool BufferBusy;
            int statusCode;
            CheckData(ref strValue, out statusCode, out BufferBusy);

            // remove the command echo and status code as we return just the data portion here.
            strValue = strValue.Substring(3);

            return strValue;
        }

        /// <summary>
        /// Throws on a null reply, a missing header or a reply shorter than header plus status. On
        /// success, strValue starts at the header.
        /// </summary>
        private void CheckData(ref string strValue, out int statusCode, out bool isBusy)
        {
            isBusy = false;
            statusCode = 0;

            if (strValue != null)
            {
                // Leading characters, such as an echo, are discarded up to the first header.
                int offset = strValue.IndexOf(headerStr);
                if (offset < 0)
                {
                    string errorString = string.Format("Invalid message recived; " +
                        "cannot find Header {0} in {1}", headerStr, strValue);
                    throw new Exception(errorString);
                }

                strValue = strValue.Substring(offset);
                if (strValue.Length < 3)
                {
                    string errorString = string.Format("Message back invalid format: {0}", strValue);
                    throw new Exception(errorString);
                }

                // The code of the third character is the status value; bit 32 clear means busy,
                // and the remaining bits are the error code checked by IsErrorCode.
                statusCode = Convert.ToInt32(strValue[2]);
                int status = 32;
                isBusy = ((statusCode & status) == 0);
            }
            else
            {
                string errorString = string.Format("Null message.");
                throw new Exception(errorString);
            }
        }

        /// <summary>
        /// Removes the Syringe pump's status bits and returns the error code.
        /// </summary>
        /// <param name="statusCode">status code to interpret</param>
        /// <returns>The error code</returns>
        private int ErrorCodeFromStatusCode(int statusCode)
        {
            int errorCode = 0;
            int status = 32;
            // 96 becomes 64 and 111 becomes 79; a value without bit 32 is left unchanged.
            errorCode = statusCode & ~status; // Remove the busy status bit.
            return errorCode;
        }

        /// <summary>
        /// Checks whether the status code indicates a net error.
        /// </summary>
        /// <param name="statusCode">The syringe returned status code</param>
        /// <returns>True if pump error, false if no error.</returns>
        private bool IsErrorCode(int statusCode)
        {
            int status = 32;
            statusCode &= ~status; // Remove the busy status bit.
            // Any value other than 64 after masking counts as an error, including values missing
            // from errorCodeD.
            return statusCode != GOOD_STATUS_CODE;
        }

        /// <summary>
        /// Builds a human readable string of the returned error code.
        /// </summary>
        /// <param name="statusCode">The syringe returned status code</param>
        /// <returns>Human readable string of what statusCode refers to.</returns>
        private string ErrorStringFromCode(int statusCode)
        {
            string errorStr = "";

            int errorCode = ErrorCodeFromStatusCode(statusCode);
            // An unknown code produces a message that quotes the raw status, busy bit included.
            if (errorCodeD.Keys.Contains(errorCode))
            {
                errorStr = errorCodeD[errorCode];
            }
            else
            {
                errorStr = string.Format("Message Status code ({0}) not in list of supported codes.",
                    statusCode);
            }

            return errorStr;
        }

        private int GetAddress()
        {
            return this.Address;
        }

        private int GetPumpVolume()
        {
            return this.PumpVolume;
        }

        private string GetPortName()
        {
            return this.PortName;
        }

        #endregion



        public void Init() { }
        /// <summary>
        /// Declaration order gives Input the value 0 and Output the value 1, which are the integers
        /// SwitchValve accepts.
        /// </summary>
        public enum ValvePositionEnum
        {
            Input,
            Output,
        }

    }
}
