/*
 * Polls a Brainboxes ED device over TCP and turns its text-command replies into cached pin states
 * and change events. Callers first register pins with the Configure methods, then call
 * InitializeDevice to create the timer and Connect to open the link, configure analog inputs and
 * start polling. Every half second the heartbeat reads digital inputs, digital output lines and
 * analog inputs. It compares them with the cached arrays and raises DigitalIOChanged or
 * AnalogIOChanged for each difference. Digital outputs are written directly by SetPinOutput, and a
 * timed-out request is retried only after ClearWatchDogState succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Brainboxes.IO;

using BelteVik.Control.Device;
using BelteVik.Control.Interface;
using BelteVik.Control.Helper.Common;
using BelteVik.Helper.Common;
using System.CodeDom;

namespace WELDEZO.Control.Device.Physical
{
    public class VBrainBoxesIO : DevBase, IDIO, IAIO
    {
        /// <summary>
        /// These counts size the cache arrays and fix how many values each device reply must
        /// decode. GetAnaPinInputs throws if a reply holds any other number of analog values.
        /// </summary>
        private const int NUM_AI_INPUTS = 8;
        private const int NUM_DI_INPUTS = 16;
        private const int NUM_DO_INPUTS = 16;
        private const int TIMER_INTERVAL_MS = 500;
        public event DigitalIOEventHandle DigitalIOChanged;
        public event AnalogIOValueChangedHandle AnalogIOChanged;
        public string IPAddress { get => "127.0.0.1"; }
        private EDDevice _EDDevice = null;
        /// <summary>
        /// A null entry means the pin has not been read since Connect. GetPinInput reports such a
        /// pin as false, and GetAnaPinInput reports it as null.
        /// </summary>
        private bool?[] _InputPinValues = new bool?[NUM_DI_INPUTS];
        private bool?[] _OutputPinValues = new bool?[NUM_DO_INPUTS];
        private float?[] _InputAnaPinValues = new float?[NUM_AI_INPUTS];
        private List<AIODevicePin> _AnaInputPins = new List<AIODevicePin>();
        private List<AIODevicePin> _AnaOutputPins = new List<AIODevicePin>();
        private List<DIODevicePin> _DigInputPins = new List<DIODevicePin>();
        private List<DIODevicePin> _DigOutputPins = new List<DIODevicePin>();
        /// <summary>
        /// Maps an analog type code, as read back from the device, to "min,max,unit".
        /// IsRawValueInRange uses only the first two fields, as exclusive bounds.
        /// </summary>
        private Dictionary<string, string> _AnalogIOTypeCodeFSR = new Dictionary<string, string> {
            { "05", "-2.5,2.5,V" },
            { "06", "-20,20,mA" },
            { "0D", "-20,20,V"},
            { "07", "4,20,mA" },
            { "08", "-10,10,V" },
            { "09", "-5,5,V" },
            { "04", "-1,1,V" },
            { "0A", "-1,1,V" },
            { "03", "-500,500,mV" },
            { "0B", "-500,500,mV" },
            { "0C", "-150,150,mV" },
            { "1A", "0,20,mA" },
            { "3A", "-75,75,mV" },
            { "3B", "-250,250,mV" },
        };

        /// <summary>
        /// This is a one-shot timer that is rearmed at the end of each callback, so one poll
        /// finishes before the next is scheduled.
        /// </summary>
        private Timer _HeartbeatTimer = null;
        public VBrainBoxesIO(string devName):base(devName)
        {
        }

        /// <summary>
        /// Each Has property becomes true only after the matching Configure method has been called.
        /// Each refresh skips its group while that list is empty, so pins must be configured before
        /// polling finds anything.
        /// </summary>
        public bool HasDI { get => _DigInputPins.Count() > 0; }

        public bool HasDO { get => _DigOutputPins.Count() > 0; }

        public bool HasAI { get => _AnaInputPins.Count() > 0; }

        public bool HasAO { get => _AnaOutputPins.Count() > 0; }

        public override void InitializeDevice()
        {
            base.InitializeDevice();
            // The timer is created stopped, with both times infinite, and Connect arms it.
            // InitializeDevice must therefore run before Connect or DisConnect touch the timer.
            _HeartbeatTimer = new Timer(HeartbeatCallback, null, Timeout.Infinite, Timeout.Infinite);
        }
        public override void Connect()
        {
            // Resetting the caches to null makes the first poll treat every pin as changed,
            // because a read bool or float never equals null. Listeners therefore get an initial
            // event for every pin.
            for(int i = 0; i < _InputPinValues.Length;i++)
                _InputPinValues[i] = null;
            for (int i = 0; i < _OutputPinValues.Length; i++)
                _OutputPinValues[i] = null;
            for (int i = 0; i < _InputAnaPinValues.Length; i++)
                _InputAnaPinValues[i] = null;

            OpenBrainBoxIO();

            // Only pins with a CfgCode are configured. A reply not beginning with "!" aborts
            // Connect with an exception, before the connection is marked connected and before
            // polling starts.
            foreach(AIODevicePin AIpin in _AnaInputPins)
            {
                if (AIpin.CfgCode != null)
                {
                    // For example, pin 3 with code "07" produces the command "$017C3R07".
                    string cmd = String.Format("${0}C{1}R{2}", "017", AIpin.Pin, AIpin.CfgCode); // configure analog input
                    string response = _EDDevice.SendCommand(cmd);
                    if (!response.Substring(0, 1).Equals("!"))
                    {
                        throw new Exception(string.Format("Configure pin {0} to code {1} failed: {2}", AIpin.Pin, AIpin.CfgCode, response));
                    }
                }
            }
            Connected = true;
            _HeartbeatTimer.Change(TIMER_INTERVAL_MS, Timeout.Infinite);
        }
        public override void DisConnect() {
            // Stops further scheduled polls, then closes and drops the device.
            _HeartbeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
            CloseBrainBoxIO();
            Connected = false;
        }
        private void DisableAllPins() {
            // Only SystemException is swallowed here. The plain Exception thrown for a bad reply
            // or a missing device still propagates to the caller.
            try
            {
                // Below command section to disable all
                string cmd = string.Empty;
                int mask = 0;
                if (_EDDevice != null)
                {
                    cmd = String.Format("${0:X3}{1:X2}", "015", mask); // Disable Analog pin (set to digital)
                    string response = _EDDevice.SendCommand(cmd);

                    if (!response.Substring(0, 1).Equals("!"))
                    {
                        throw new Exception(string.Format("EnableAnalogPins failed. Mask used:{0:X2}", mask));
                    }
                }
                else
                {
                    throw new Exception("_EDDevice became null on its own!");
                }
            }
            catch (SystemException) { }
        }
        /// <summary>
        /// Errors from any refresh are swallowed so that one failed poll does not end polling.
        /// Because the refreshes run in order, an exception in an early one skips the later ones
        /// for that tick. The finally block always rearms the timer for 500 ms later.
        /// </summary>
        private void HeartbeatCallback(object state) {
            try
            {
                RefreshInputPins();
                RefreshOutputPins();
                RefreshAnaInputPins();
            }
            catch (Exception) { }
            finally
            {
                _HeartbeatTimer.Change(TIMER_INTERVAL_MS, Timeout.Infinite);
            }
        }

        private void RefreshAnaInputPins()
        {
            // The lock is held while AnalogIOChanged handlers run.
            lock (_InputAnaPinValues)
            {
                if (!Connected || _EDDevice == null || !HasAI)
                    return;
                float[] readValues = GetAnaPinInputs();
                for (int iPin = 0; iPin < _InputAnaPinValues.Length; iPin++)
                {
                    // A read float never equals a null cache entry. A pin whose cached value is
                    // null is therefore treated as changed, and its event is raised again on each
                    // poll.
                    if (readValues[iPin] != _InputAnaPinValues[iPin])
                    {
                        // Each changed pin costs one extra device request, because the range check
                        // reads that pin's type code back from the device.
                        if (IsRawValueInRange(iPin, readValues[iPin]))
                        {
                            _InputAnaPinValues[iPin] = readValues[iPin];
                        }
                        else
                        {
                            // A reading outside the range is stored and reported as null rather
                            // than as the raw value.
                            _InputAnaPinValues[iPin] = null;
                        }
                        if (this.AnalogIOChanged != null)
                        {
                            this.AnalogIOChanged(new AnalogIOValueArgs(iPin, _InputAnaPinValues[iPin]));
                        }
                    }
                }
            }
        }

        private string GetAIPinConfigFromDevice(int pinNum)
        {
            string type = "";
            // Only SystemException is swallowed, in which case the method returns the empty string
            // or the raw reply. The exception thrown for a missing device is not a
            // SystemException, so it propagates.
            try
            {
                if (pinNum < 0 || pinNum > NUM_AI_INPUTS)
                    throw new Exception(string.Format("GetAIPinConfigFromDevice: pinIndex must between 0 and {0}", NUM_AI_INPUTS));
                if (_EDDevice != null)
                {
                    string cmd = String.Format("${0}C{1}", "018", pinNum);
                    type = _EDDevice.SendCommand(cmd);
                    // A reply that contains exactly one 'R' yields the text after it as the type
                    // code. Any other reply is returned whole and then becomes the lookup key in
                    // IsRawValueInRange.
                    string[] arr = type.Split('R');
                    if (arr.Count() == 2)
                    {
                        return arr[1];
                    }
                }
                else
                {
                    throw new Exception("_EDDevice became null on its own!");
                }
            }
            catch (SystemException)
            {
            }
            return type;
        }

        private bool IsRawValueInRange(int pinIndex, float value)
        {
            string type = GetAIPinConfigFromDevice(pinIndex);
            // The dictionary indexer throws for a code that is not in the table. During polling
            // the heartbeat swallows that exception, which skips the rest of that poll.
            string FSR = _AnalogIOTypeCodeFSR[type];
            string[] arr = FSR.Split(',');
            // Both bounds are exclusive. With "4,20,mA", readings of 4 and 20 are out of range and
            // 12.5 is in range. The unit field is ignored.
            if (value <= float.Parse(arr[0]) || value >= float.Parse(arr[1]))
            {
                return false;
            }
            return true;
        }

        //loops through all the digitial input pins.
        private void RefreshInputPins() {
            lock (_InputPinValues)
            {
                if (!Connected || _EDDevice == null || !this.HasDI)
                    return;
                // One request returns all 16 lines. A pin whose bit differs from the cache raises
                // an event, marked RisingEdge if the new value is true and FallingEdge otherwise.
                // The cache is updated before the event, so a handler calling GetPinInput sees the
                // new value.
                bool[] PinStatusIOLine = GetPinStatusIOLine();
                for (int iPin = 0; iPin < _InputPinValues.Length; iPin++)
                {
                    if (PinStatusIOLine[iPin] != _InputPinValues[iPin])
                    {
                        DigitalIOEventArgs eventArgs = new DigitalIOEventArgs();
                        eventArgs.DevName = DeviceName;
                        eventArgs.PinNumber = iPin;
                        eventArgs.PinChange = PinStatusIOLine[iPin] ? PinChangeEnum.RisingEdge : PinChangeEnum.FallingEdge;
                        _InputPinValues[iPin] = PinStatusIOLine[iPin];
                        if (this.DigitalIOChanged != null) this.DigitalIOChanged(eventArgs);
                    }
                }
            }
        }

        private void RefreshOutputPins() {
            lock (_OutputPinValues)
            {
                if (!Connected || _EDDevice == null || !this.HasDO)
                    return;
                // Any failure while reading the overload status throws before the line states are
                // read. The comparison then uses the same line-state request as RefreshInputPins,
                // but checks it against the output cache.
                bool[] DOOverloadStatus = GetDOOverloadStatus();

                bool[] PinStatusIOLine = GetPinStatusIOLine();
                for (int iPin = 0; iPin < _OutputPinValues.Length; iPin++)
                {
                    if (PinStatusIOLine[iPin] != _OutputPinValues[iPin])
                    {
                        DigitalIOEventArgs eventArgs = new DigitalIOEventArgs();
                        eventArgs.DevName = DeviceName;
                        eventArgs.PinNumber = iPin;
                        eventArgs.PinChange = PinStatusIOLine[iPin] ? PinChangeEnum.RisingEdge : PinChangeEnum.FallingEdge;
                        _OutputPinValues[iPin] = PinStatusIOLine[iPin];
                        if (this.DigitalIOChanged != null) this.DigitalIOChanged(eventArgs);
                    }
                }
            }
        }

        public void ConfigureDIPin(DIODevicePin pinInfo)
        {
            // Appends without checking for duplicates. Within this class the list is used only
            // through its count, in HasDI.
            _DigInputPins.Add(pinInfo);
        }

        public void ConfigureDOPin(DIODevicePin pinInfo)
        {
            _DigOutputPins.Add(pinInfo);
        }

        public void ConfigureAIPin(AIODevicePin pinInfo)
        {
            _AnaInputPins.Add(pinInfo);
        }

        public void ConfigureAOPin(AIODevicePin pinInfo)
        {
            _AnaOutputPins.Add(pinInfo);
        }

        private void OpenBrainBoxIO()
        {
            try
            {
                // An existing device is kept, so calling this again does not reconnect.
                if (_EDDevice == null)
                {
                    IConnection cnxn = new TCPConnection(IPAddress, 9500, 2000, 20000);
                    _EDDevice = new Brainboxes.IO.EDDevice(cnxn);
                    _EDDevice.Label = DeviceName;
                    _EDDevice.Connect();
                    // A failed connection throws here; the catch below drops the device, so the
                    // next OpenBrainBoxIO creates a new one.
                    if (!_EDDevice.IsConnected)
                    {
                        throw new Exception(string.Format("BrainBox connect failed to {0}.  Unknown reason.  Does someone else have a connection already?", DeviceName));
                    }
                    Connected = true;
                }
                else { }
            }
            catch (Exception)
            {
                _EDDevice?.Dispose();
                _EDDevice = null;
                throw;
            }
        }
        /// <summary>
        /// Maps the library's change type to PinChangeEnum and raises DigitalIOChanged with the
        /// device label as DevName. An unknown change type throws instead of raising the event.
        /// </summary>
        private void _EDDevice_IOLineChanged(IOLine line, EDDevice device, IOChangeTypes changeType) {
            if (this.DigitalIOChanged != null)
            {
                DigitalIOEventArgs eventArgs = new DigitalIOEventArgs();
                eventArgs.DevName = device.Label;
                eventArgs.PinNumber = line.IONumber;
                switch (changeType)
                {
                    case IOChangeTypes.RisingEdge:
                        eventArgs.PinChange = PinChangeEnum.RisingEdge;
                        break;
                    case IOChangeTypes.FallingEdge:
                        eventArgs.PinChange = PinChangeEnum.FallingEdge;
                        break;
                    case IOChangeTypes.NotSet:
                        eventArgs.PinChange = PinChangeEnum.Undefined;
                        break;
                    default:
                        eventArgs.PinChange = PinChangeEnum.Undefined;
                        throw new Exception("Unsupported BrainBoxes IOChangeTypes enumeration found.");
                }
                this.DigitalIOChanged(eventArgs);
            }
        }
        private void CloseBrainBoxIO()
        {
            try
            {
                // If Disconnect throws, the device is neither disposed nor cleared, and the error
                // is rethrown as a plain Exception that carries only the inner message.
                if (this._EDDevice != null)
                {
                    _EDDevice.Disconnect();
                    _EDDevice.Dispose();
                    _EDDevice = null;
                    Connected = false;
                }
            }
            catch (Exception x)
            {
                throw new Exception(String.Format("Failed to close BrainBox device: {0}", x.Message));
            }
        }

        /// <summary>
        /// Returns one value per analog channel, parsed from a single request.
        /// </summary>
        private float[] GetAnaPinInputs()
        {
            float[] ret = new float[NUM_AI_INPUTS];
            string response = "";
            int retries = 3;

            // Up to three attempts. A reply not starting with ">" uses one attempt. A timeout uses
            // one only if the watchdog is cleared; otherwise it is rethrown, as is a missing device.
            do
            {
                try
                {
                    if (_EDDevice != null)
                    {
                        response = _EDDevice.SendCommand("#01");
                        if (response.Substring(0, 1) == ">")
                        {
                            retries = 0;
                        }
                        else
                        {
                            retries--;
                            continue;
                        }
                    }
                    else
                    {
                        throw new Exception("_EDDevice became null on its own!");
                    }
                }
                catch (TimeoutException)
                {
                    if (ClearWatchDogState())
                        retries--;
                    else
                        throw;
                }
                catch (Exception)
                {
                    throw;
                }
            } while (retries > 0);
            // If the reply still does not start with ">" after the loop, the method returns all
            // zeros instead of throwing.
            if (response.Substring(0, 1) != ">")
                return ret;
            response = response.Substring(1);
            // The split happens before each sign. For example, after the ">" is removed,
            // "+01.000-02.500..." becomes "+01.000", "-02.500" and so on. The Where drops the
            // empty first piece that a lookahead split at the start produces, and exactly eight
            // values must remain.
            string[] valueResponse = Regex.Split(response, "(?=[+-])")
                             .Where(s => s != string.Empty)
                             .ToArray();
            if (valueResponse.Length != NUM_AI_INPUTS)
                throw new Exception("Invalid response. Number of return values are not equal number of channels.");
            float result;
            for(int i = 0;i< NUM_AI_INPUTS;i++)
            {
                if (float.TryParse(valueResponse[i], out result))
                    ret[i] = result;
                else
                {
                    throw new Exception(String.Format("Failed to convert AI value {0}", valueResponse[i]));
                }
            }
            return ret;
        }

        private bool[] GetDOOverloadStatus()
        {
            bool[] ret = new bool[NUM_DO_INPUTS];
            string response = "";
            // Up to three attempts are made. A reply that is not exactly 7 characters uses one
            // attempt. A timeout uses one only after the watchdog is cleared, and any other error
            // propagates.
            int retries = 3;

            do
            {
                try
                {
                    if (_EDDevice == null)
                    {
                        throw new Exception("_EDDevice is null!");
                    }
                    response = _EDDevice.SendCommand("$019");
                    if (response.Length != 7) {
                        retries--;
                        continue;
                    }
                    retries = 0;
                }
                catch (TimeoutException)
                {
                    if (ClearWatchDogState())
                        retries--;
                    else
                        throw;
                }
                catch (Exception)
                {
                    throw;
                }
            } while (retries > 0);

            // Drops the first three characters and decodes the next four hex digits, four pins per
            // digit, lowest bit first. Digit i covers pins (3-i)*4 through (3-i)*4+3.
            response = response.Substring(3);
            for (int i = 0; i <= 3; i++)
            {
                byte val = System.Convert.ToByte(response.Substring(i, 1), 16);
                for (int j = 0; j < 4; j++)
                {
                    ret[(3 - i) * 4 + j] = (val & 1) == 1;
                    val = (byte) (val >> 1);
                }
            }
            return ret;
        }

        private bool[] GetPinStatusIOLine()
        {
            // RefreshInputPins and RefreshOutputPins both use this same decoded line state.
            bool[] ret = new bool[NUM_DI_INPUTS];
            string response = "";
            int retries = 3;
            
            do
            {
                try
                {
                    if (_EDDevice == null)
                    {
                        throw new Exception("_EDDevice is null!");
                    }
                    response = _EDDevice.SendCommand("@01");
                    // A valid reply is 5 characters: one leading character followed by four hex
                    // digits.
                    if (response.Length != 5)
                    {
                        retries--;
                        continue;
                    }
                    retries = 0;
                }
                catch (TimeoutException)
                {
                    if (ClearWatchDogState())
                        retries--;
                    else
                        throw;
                }
                catch (Exception)
                {
                    throw;
                }
            } while (retries > 0) ;

            // For example, if the four digits are "8001", digit '8' at i=0 sets ret[15] and digit
            // '1' at i=3 sets ret[0]. All other pins stay false.
            response = response.Substring(1);
            for (int i = 0; i <= 3; i++)
            {
                byte val = System.Convert.ToByte(response.Substring(i, 1), 16);
                for (int j = 0; j < 4; j++)
                {
                    ret[(3 - i) * 4 + j] = (val & 1) == 1;
                    val = (byte) (val >> 1);
                }
            }
            return ret;
        }

        public bool GetPinInput(int pinIndex)
        {
            if (pinIndex < 0 || pinIndex >= NUM_DI_INPUTS)
                throw new Exception(string.Format("GetPinInput: pinIndex must between 0 and {0}", NUM_DI_INPUTS));
            // A pin that has not been read yet is reported as false.
            return _InputPinValues[pinIndex].GetValueOrDefault();
        }
        public float? GetAnaPinInput(int pinIndex)
        {
            if (pinIndex < 0 || pinIndex >= NUM_AI_INPUTS)
                throw new Exception(string.Format("GetPinInput: pinIndex must between 0 and {0}", NUM_AI_INPUTS));
            // Returns null if the pin has not been read yet or its last reading was out of range.
            return _InputAnaPinValues[pinIndex];
        }

        public void SetPinOutput(int pinIndex, bool isOn)
        {
            // Retries happen only for timeouts, and only after a successful watchdog clear. Any
            // other exception, including a bad index, propagates at once, and the device reply is
            // not checked.
            int retries = 3;
            do
            {
                try
                {
                    string cmd;
                    if (pinIndex < 0 || pinIndex >= NUM_DO_INPUTS)
                        throw new Exception(string.Format("index must between 0 and {0}", NUM_DO_INPUTS));
                    if (_EDDevice != null)
                    {
                        // Pins 0-7 use bank 'A' and pins 8-15 use bank 'B'. The command carries
                        // the position within the bank and the state as two digits, so pin 10 on
                        // gives "#01B201" and pin 3 off gives "#01A300".
                        cmd = String.Format("#01{0}{1}{2:D2}", pinIndex < NUM_DO_INPUTS / 2 ? 'A' : 'B', pinIndex % 8, isOn ? 1 : 0);
                        string response = _EDDevice.SendCommand(cmd);
                        retries = 0;
                    }
                    else
                    {
                        throw new Exception("_EDDevice became null on its own!");
                    }
                }
                catch (TimeoutException)
                {
                    if (ClearWatchDogState())
                        retries--;
                    else
                        throw;
                }
                catch (Exception)
                {
                    throw;
                }
            } while (retries > 0);
        }

        public void GetDIOMaps(Dictionary<string, int> map, string paraName)
        {
            // Only clears the map; this device adds no entries.
            map.Clear();
        }

        /// <summary>
        /// Returns true if the first query reports zero, or if a later second query replies exactly
        /// "!01". Returns false when there is no device, when either phase gets five unsuitable
        /// replies, or on any exception.
        /// </summary>
        private bool ClearWatchDogState()
        {
            bool ret = false;
            if (_EDDevice == null)
                return ret;
            try
            {
                string cmd;
                string response;
                int delay_MaxRetry = 5;
                int delay_Ms = 100;
                int tryCount;
                cmd = "~010"; // Read Watchdog digital pin states
                tryCount = 0;
                do
                {
                    response = _EDDevice.SendCommand(cmd);
                    // For a five-character reply starting "!01", the last two characters are
                    // parsed as a decimal number. Zero returns true at once, while a nonzero value
                    // leaves the loop early for the second query: "!0100" returns true and "!0105"
                    // moves on.
                    if (response.StartsWith("!01") && response.Length == 5)
                    {
                        int low = System.Convert.ToInt16(response.Substring(3, 2));
                        if (low != 0)
                            break;
                        return true;
                    }
                    // Each unsuitable reply waits 100 ms, up to five times, so each phase can take
                    // about half a second before giving up.
                    ThreadUtils.Delay(delay_Ms);
                    tryCount++;
                } while (tryCount < delay_MaxRetry);
                // tryCount reaches 5 only when no reply matched. A break leaves it below 5, which
                // lets the second query run.
                if (tryCount == delay_MaxRetry)
                {
                    return false;
                }
                cmd = "~011"; // Read Watchdog Enable states
                tryCount = 0;
                do
                {
                    response = _EDDevice.SendCommand(cmd);
                    if (response == @"!01")
                        return true;
                    ThreadUtils.Delay(delay_Ms);
                    tryCount++;
                } while (tryCount < delay_MaxRetry);
                return false;
            }
            catch (Exception)
            {
                return ret;
            }
        }

        public void SetAnaPinOutput(int pinIndex, float value)
        {
            // Always throws. HasAO can still be true if ConfigureAOPin was called.
            throw new NotSupportedException("Analog output is not supported by this device.");
        }
    }
}
