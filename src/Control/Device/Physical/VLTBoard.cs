/*
 * Drives a light and trigger board over the firmware message link of its VFirmwareBoard base. Each
 * setter packs its arguments with a BinaryWriter into a Command frame addressed with LT_BOARD and
 * sends it without waiting for an answer. Each getter sends a ReadRequest frame with a reply
 * callback, then blocks on that callback's AutoResetEvent for the default timeout plus 10 ms. The
 * callbacks decode the reply payload into the lastRetrieved and last-count fields before setting
 * the event, and the getter then copies those fields into its out parameters, or writes defaults
 * first when the wait timed out. Laser power is a percentage of MaxLaserPower on the caller side
 * and a scaled float on the wire. Connect opens the link through base.Open and subscribes to
 * unsolicited cryout frames, one of which raises InvalidTrigger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BelteVik.Control.Helper.Common;
using BelteVik.Control.Interface;
using BelteVik.Helper.Common;
using BelteVik.Helper.Config;
using BelteVik.Helper.Loggers;

namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// One VLTBoard instance acts as both the illumination device and the camera-control device, so
    /// laser, camera, trigger, delay and debounce commands all travel over the same opened link and
    /// share the cached reply fields below.
    /// </summary>
    public class VLTBoard : VFirmwareBoard, IIllumination, ICameraControl
    {


        #region Private Variables

        /// <summary>
        /// Board identifier passed to base.Open in Connect and written into every FirmwareMessage
        /// built in this class, so changing it changes which board every command and read request
        /// is addressed to.
        /// </summary>
        const byte LT_BOARD = 0x08;
        const int MAX_NR_PID_STGAES = 5;
        /// <summary>
        /// The cryout handler has a case for this code, but the case does nothing beyond the Info
        /// log entry that every cryout gets.
        /// </summary>
        const byte CRYOUT_REACHED_TEMP = 0x15;        /* Cryout message when target temperature was achived */
        const byte CRYOUT_TEMP_OUTBOUNDS = 0x16;      /* [NOT USED] Cryout message when temperatures has moved out of expected range */
        /// <summary>
        /// The only cryout code that leads to action: the handler logs a Warning and raises
        /// InvalidTrigger.
        /// </summary>
        const byte CRYOUT_CAMLIGHT_INVALIDTRIGGER = 0x28;

        /* Trigger- / Arm-Related */
        AutoResetEvent ctrGetTriggerCountEvent;
        const byte START_TRIGGER = 0x24;        // -- Start external signal trigger
        const byte STOP_TRIGGER = 0x25;        // -- Stop external signal trigger
        const byte GET_TRIGGER_STATE = 0x27;        // -- Get boths state flags of both trigger mechanisms
        const byte GET_TRIGGER_COUNT = 0x50;        // -- Get number of successful triggering events
        const byte START_PWM_AND_FREQUENCY = 0x51;   //--Laser power and trigger frequency

        /* Camera and Light Source Related */
        const byte SET_CAMERA = 0x20; // -- Select the camera connected to the trigger line
        const byte GET_CAMERA = 0x21; // -- Get information about the trigger-connected camera

        const byte SET_LASER = 0x22; // -- Set up laser parameters
        const byte GET_LASER = 0x23; // -- Get laser parameters

        /// <summary>
        /// Both debounce opcodes are only used when BoardVersion is above 3. The read reply carries
        /// two bytes, first the set value and then the auto-tuned value.
        /// </summary>
        const byte SET_DEBOUNCE = 0x29; // -- Debounce Set
        const byte GET_DEBOUNCE = 0x2A; // -- Debounce Get

        /// <summary>
        /// The _4 camera and laser opcodes serve the overloads without a camera or color argument;
        /// their frames start with one polarity byte followed by exposure floats, four of them in
        /// the replies.
        /// </summary>
        const byte SET_CAMERA_4 = 0x40; // -- Select the camera connected to the trigger line
        const byte GET_CAMERA_4 = 0x41; // -- Get information about the trigger-connected camera

        const byte SET_LASER_4 = 0x42; // -- Set up laser parameters
        const byte GET_LASER_4 = 0x43; // -- Get camera and laser parameters

        /// <summary>
        /// The delay travels as one 4-byte little-endian float in both directions, so precision is
        /// limited to what a float holds.
        /// </summary>
        const byte SET_DELAY = 0x48; // -- Set Delay Trigger
        const byte GET_DELAY = 0x49; // -- Get Delay Trigger

        /// <summary>
        /// The on/off frame carries color, polarity and on/off bytes followed by the scaled power
        /// floats, 11 bytes with two powers.
        /// </summary>
        const byte SET_LASER_ONOFF = 0x44; // -- Set Laser OnOff
        const byte GET_LASER_ONOFF = 0x45; // -- Get Laser OnOff

        /// <summary>
        /// Sent as a ReadRequest with four direction bytes, one per camera; its reply is handled by
        /// the trigger-count callback.
        /// </summary>
        const byte CHANGE_CAMERA_DIR = 0x53; //Change camera params

        /// <summary>
        /// Each of these events is set only by the reply handler with the matching name, and only
        /// after that handler has written its lastRetrieved fields, so a getter woken by it reads
        /// values decoded from the reply it asked for.
        /// </summary>
        AutoResetEvent crtGetCameraParametersRecieved;
        AutoResetEvent crtGetIlluminationParametersRecieved;
        AutoResetEvent crtGetIlluminationOnOffRecieved;
        AutoResetEvent crtGetArmStateRecieved;
        AutoResetEvent crtGetCamera4ColorParametersRecieved;
        AutoResetEvent crtGetIllumination4ColorParametersRecieved;

        AutoResetEvent crtGetDelayTrigger;
        AutoResetEvent crtGetDebounce;

        /// <summary>
        /// Identifier of the physical board, taken from the constructor's devId and handed to
        /// base.Open in Connect together with LT_BOARD.
        /// </summary>
        private string _DevID = "";
        /// <summary>
        /// Nullable so a failed read can be told apart from a decoded camera inside the class;
        /// GetCameraParameters turns null into camera 0 for its caller.
        /// </summary>
        byte? lastCamera;
        /// <summary>
        /// Written by both camera reply handlers and read by both camera getters after their wait;
        /// a timeout resets it to ActiveLow before it is read.
        /// </summary>
        SignalPolarity lastRetrievedCameraPolarity;
        /// <summary>
        /// Source color and illumination polarity are shared by both GetIlluminationParameters
        /// overloads, GetIlluminationOnOff and their three handlers, so each getter returns
        /// whatever its own reply or its own timeout path left here.
        /// </summary>
        IlluminationColor lastRetrievedSourceColor;
        SignalPolarity lastRetrievedIlluminationPolarity;
        /// <summary>
        /// The exposure and power lists are replaced with new List objects on each decoded reply
        /// and set to null on a timeout, so callers can receive null rather than an empty list when
        /// nothing was read.
        /// </summary>
        List<double> lastRetrievedCameraExposureTimes;
        List<double> lastRetrievedLaserExposureTimes;
        /// <summary>
        /// Holds percentages of MaxLaserPower, converted back from the wire floats by the handlers,
        /// not the raw values the board sent.
        /// </summary>
        List<double> lastRetrievedLaserPower;
        /// <summary>
        /// Set to false by a reply with no payload byte; the Arm getter itself returns false on
        /// timeout without touching this field.
        /// </summary>
        bool lastRetrievedArmState;
        /// <summary>
        /// Null after a timeout or after a reply shorter than four bytes, otherwise the float the
        /// board returned.
        /// </summary>
        double? lastRetrievedDelayTrigger;
        bool lastRetrievedLaserOnOff;
        byte? lastRetrievedDebounce;
        byte? lastRetrievedAutoDebounce;
        /// <summary>
        /// Config section name used by MaxLaserPower; the constructor replaces the initial value
        /// with the device name.
        /// </summary>
        string CONFIG_CATEGORY = "LT";

        private int? sbcTrigCount = null;
        private int? grnLaserTrigCount = null;
        private int? redLaserTrigCount = null;
        private int? cam1TrigCount = null;
        private int? cam2TrigCount = null;
        private int? cam1StrobeCount = null;
        private int? cam2StrobeCount = null;
        private int? acsTrigCount = null;
        private int? acsCompltCount = null;
        private int? sbcMDCount = null;

        /// <summary>
        /// Counters decoded by ReceiveTriggerCountHandle in this order from ten little-endian Int32
        /// values. They stay null until the first reply of exactly 40 bytes and keep their values
        /// through replies of any other length.
        /// </summary>
        private int? lastSbcTrigCount = null;
        private int? lastGrnLaserTrigCount = null;
        private int? lastRedLaserTrigCount = null;
        private int? lastCam1TrigCount = null;
        private int? lastCam2TrigCount = null;
        private int? lastCam1StrobeCount = null;
        private int? lastCam2StrobeCount = null;
        private int? lastAcsTrigCount = null;
        private int? lastAcsCompltCount = null;
        private int? lastSbcMDCount = null;
        #endregion

        #region Public Variables

        /// <summary>
        /// On a event occuring when an invalid trigger is passed.
        /// </summary>
        public event InvalidTriggerEventHanle InvalidTrigger;

        /// <summary>
        /// The maximum configured laser power
        /// </summary>
        public float MaxLaserPower
        {
            // Reads the config on every access, so a changed value takes effect on the next set or
            // get call; the double from the config is narrowed to float before it is returned.
            get
            {
                double result = 0;
                // Looks up LaserMaxPowerControlSignal_V in the device config file named by
                // DevHelper, under the section held in CONFIG_CATEGORY.
                IniMgr.Get.GetDoubleFromConfig(DevHelper.Get.DevCfgName, CONFIG_CATEGORY, "LaserMaxPowerControlSignal_V", out result);
                return (float)result;
            }
        }


        #endregion





        /// <summary>
        /// Initializes a new instance of the <see cref="VLTBoard"/> class.
        /// </summary>
        /// <param name="devName">Name of the device.</param>
        /// <param name="devId">The device identifier.</param>
        public VLTBoard(string devName, string devId) : base(devName)
        {
            // The config section becomes the device name, so two boards created with different
            // names read separate max-power values.
            this.CONFIG_CATEGORY = devName;
            // Stored for Connect, which passes it to base.Open along with the board address.
            this._DevID = devId;
            // Each getter waits on its own event, so a reply releases only the getter of its kind;
            // each getter clears its event before it sends, so a reply that came after an earlier
            // call gave up does not release it.
            crtGetArmStateRecieved = new AutoResetEvent(false); crtGetDebounce = new AutoResetEvent(false); crtGetDelayTrigger = new AutoResetEvent(false); crtGetIllumination4ColorParametersRecieved = new AutoResetEvent(false); crtGetCamera4ColorParametersRecieved = new AutoResetEvent(false); crtGetIlluminationOnOffRecieved = new AutoResetEvent(false); crtGetIlluminationParametersRecieved = new AutoResetEvent(false); crtGetCameraParametersRecieved = new AutoResetEvent(false); ctrGetTriggerCountEvent = new AutoResetEvent(false);
        }
        /// <summary>
        /// Getters wait this many milliseconds plus 10 on their reply event; with the default of
        /// 3000 a getter blocks for at most 3010 ms.
        /// </summary>
        int defaultGetCommandTimeout_ms = 3000;


        /// <inheritdoc />
        public override void Connect()
        {
            try
            {
                // Returns early when already connected, so a second Connect neither reopens the
                // link nor adds a second cryout subscription.
                if (Connected)
                    return;

                // Open gets the device id and the board address; a false result is turned into an
                // exception, which the catch below logs and wraps like any other failure.
                if (!base.Open(_DevID, LT_BOARD))
                {
                    throw new Exception("Could not open the Light&Temp Board");
                }

                // Subscribed only after a successful Open, so a board that failed to open never
                // delivers cryouts to this handler.
                CryoutRecieved += VLightTempBoard_CryoutRecieved;

                // Set last, so Connected stays false if Open fails or the subscription throws.
                this.Connected = true;
            }
            catch (Exception ex)
            {
                // Every failure in Connect is logged at Error level and rethrown as a new
                // Exception whose message embeds the original exception text; the original is not
                // attached as InnerException.
                _Logger.Log()(LogSeverityEnum.Error, "Connect LT board error:{0}", ex);
                throw new Exception(Str.SafeFmt("Connect LT board error:{0}", ex));
            }
        }

        /// <summary>
        /// Handles unsolicited cryout frames from the board. Every frame is logged at Info level
        /// with its text, and the operation code then decides whether anything else happens.
        /// </summary>
        void VLightTempBoard_CryoutRecieved(CryoutEventArgs args)
        {
            _Logger.Log()(LogSeverityEnum.Info, "Cryout: {0}", args.fwMsg.ToString());


            // Codes without a case here, like codes with an empty case, end after the log line
            // with no further effect.
            switch (args.fwMsg.OperationCode)
            {
                // Reaching the target temperature is only logged; nothing in this class waits for
                // or records it.
                case CRYOUT_REACHED_TEMP:

                    break;
                case CRYOUT_TEMP_OUTBOUNDS:

                    break;
                case CRYOUT_CAMLIGHT_INVALIDTRIGGER:
                    _Logger.Log(LogSeverityEnum.Warning, "Inavlid Trigger for Camera/Light; Prior snap has not been completed!");
                    // The null check skips the raise when no handler is subscribed. The event args
                    // carry no data, so subscribers learn only that a trigger arrived before the
                    // prior snap had completed.
                    if (InvalidTrigger != null)
                    {
                        InvalidTrigger(new InvalidTriggerEventArgs());
                    }
                    break;
            }
        }


        /// <summary>
        /// Any exception from the disarm, Close or flag update is logged and rethrown wrapped, as
        /// in Connect, and Connected then keeps its old value.
        /// </summary>
        public override void DisConnect()
        {
            try
            {
                // Sends STOP_TRIGGER while the link is still open, before Close; the Arm setter
                // sends without waiting for any reply.
                this.Arm = false;
                Close();
                this.Connected = false;
            }
            catch (Exception ex)
            {
                _Logger.Log()(LogSeverityEnum.Error, "Disconnect LT board error:{0}", ex);
                throw new Exception(Str.SafeFmt("Disconnect LT board error:{0}", ex));
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="VLTBoard"/> is armed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if armed; otherwise, <c>false</c>.
        /// </value>
        public bool Arm
        {
            // Reads the trigger state with a ReadRequest and blocks until getArmStateRecieved sets
            // its event. A timeout returns false, so false means either disarmed or no answer
            // within 3010 ms.
            get
            {
                byte opCode = GET_TRIGGER_STATE;
                var timeoutms = defaultGetCommandTimeout_ms; //3000
                byte[] content;
                using (MemoryStream stream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(timeoutms);
                    content = stream.ToArray();
                }
                FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

                crtGetArmStateRecieved.Reset();
                // The handler writes lastRetrievedArmState before it sets the event, so the value
                // returned below comes from this reply when the wait succeeds.
                base.SendMsg(msg, null, getArmStateRecieved);

                // WaitOne returns false when the event is not set within timeout plus 10 ms; the
                // warning logs the frame ID for matching with link traces.
                if (!crtGetArmStateRecieved.WaitOne(timeoutms + 10))
                {

                    _Logger.Log()(LogSeverityEnum.Warning, "Get Arm State(message ID: {0}) timeout after {1} ms", msg.FrameID, timeoutms);
                    return false;
                }

                return lastRetrievedArmState;

            }
            set
            {
                // true sends START_TRIGGER and false sends STOP_TRIGGER, both as Command frames
                // without payload; nothing is waited for, so reading Arm is the way to confirm the
                // board's state.
                byte opCode = (value == true) ? START_TRIGGER : STOP_TRIGGER;
                FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode);
                _Logger.Log()(LogSeverityEnum.Trace, "Calling Arm : {0} ", value);
                base.SendMsg(msg);
            }
        }


        /// <summary>
        /// Sets the camera parameters.
        /// </summary>
        /// <param name="camera">The camera.</param>
        /// <param name="cameraPolarity">The camera polarity.</param>
        public void SetCameraParameters(byte camera, SignalPolarity cameraPolarity)
        {
            byte opCode = SET_CAMERA;
            byte cameraPol = 0;
            // Polarity maps ActiveLow to 0 and ActiveHigh to 1; any other enum value keeps the
            // initial 0.
            switch (cameraPolarity)
            {
                case SignalPolarity.ActiveLow:
                    cameraPol = 0;
                    break;
                case SignalPolarity.ActiveHigh:
                    cameraPol = 1;
                    break;
            }
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Payload is two bytes, camera index then polarity: camera 2 with ActiveHigh gives
                // the bytes 02 01.
                writer.Write(camera);
                writer.Write(cameraPol);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            // The camera byte is cast to CameraOption only to make the trace log readable.
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetCameraParameters : Camera: {0}; Ploarity: {1}", (CameraOption)camera, cameraPolarity);
            base.SendMsg(msg);
        }


        /// <summary>
        /// Gets the camera parameters.
        /// </summary>
        /// <param name="camera">The camera.</param>
        /// <param name="cameraPolarity">The camera polarity.</param>
        public void GetCameraParameters(out byte camera, out SignalPolarity cameraPolarity)
        {
            byte opCode = GET_CAMERA;
            int timeout = defaultGetCommandTimeout_ms;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(timeout);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

            crtGetCameraParametersRecieved.Reset();
            // getCameraParametersRecieved decodes the two reply bytes into lastCamera and
            // lastRetrievedCameraPolarity before it signals.
            base.SendMsg(msg, null, getCameraParametersRecieved);

            if (!crtGetCameraParametersRecieved.WaitOne(timeout + 10))
            {

                _Logger.Log()(LogSeverityEnum.Warning, "GetCameraParameters(message ID: {0}) timeout after {1} ms", msg.FrameID, timeout);

                // On timeout the cached camera is cleared and the polarity reset, so the caller
                // receives camera 0 and ActiveLow.
                lastCamera = null;
                lastRetrievedCameraPolarity = SignalPolarity.ActiveLow;
            }
            // A null cached camera, from a timeout or a reply under two bytes, is reported as
            // camera 0, so a result of 0 cannot be told apart from a real camera 0.
            camera = lastCamera.HasValue ? lastCamera.Value : (byte)0;
            cameraPolarity = lastRetrievedCameraPolarity;
        }

        /// <summary>
        /// Sets the illumination parameters.
        /// </summary>
        /// <param name="sourceColor">Color of the source.</param>
        /// <param name="polarity">The polarity.</param>
        /// <param name="exposureTimes">The exposure times.</param>
        /// <param name="laserPowerVoltage">The laser power voltage.</param>
        public void SetIlluminationParameters(IlluminationColor sourceColor, SignalPolarity polarity, IList<double> exposureTimes, IList<double> laserPowerVoltage)
        {

            byte opCode = SET_LASER;
            byte sourceColorByte = 0;
            // Color mapping is Green 1, Red 2, All 3; None and any other color send 0. The
            // illumination reply handlers decode the same table back.
            switch (sourceColor)
            {
                case IlluminationColor.Green:
                    sourceColorByte = 1;
                    break;
                case IlluminationColor.Red:
                    sourceColorByte = 2;
                    break;
                case IlluminationColor.All:
                    sourceColorByte = 3;
                    break;
                default:
                    sourceColorByte = 0;
                    break;
            }
            byte polByte = 0;
            switch (polarity)
            {
                case SignalPolarity.ActiveLow:
                    polByte = 0;
                    break;
                case SignalPolarity.ActiveHigh:
                    polByte = 1;
                    break;
            }
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Payload is the color byte, the polarity byte, one float per exposure time and
                // then one float per power value. No element counts are written, so the list
                // lengths alone fix the size: two exposures and two powers give 2 + 8 + 8 = 18
                // bytes.
                writer.Write(sourceColorByte);
                writer.Write(polByte);
                // A null exposure or power list throws NullReferenceException in its foreach,
                // before any frame is sent.
                foreach (double power in exposureTimes)
                    writer.Write(Convert.ToSingle(power));
                // Read once before the loop, since each MaxLaserPower access goes to the config.
                var maxLaserPower = this.MaxLaserPower;
                // Each power value is taken as a percentage of MaxLaserPower: 50 with a maximum of
                // 5.0 is sent as 50 / 100 * 5.0 = 2.5.
                foreach (double exposure in laserPowerVoltage)
                    writer.Write(Convert.ToSingle(exposure / 100.0 * maxLaserPower));

                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetIlluminationParameters : Color: {0}; Polarity: {1}; Exposure: {2}; Power :{3}", sourceColor, polarity.ToString(), this.list2Str(exposureTimes), this.list2Str(laserPowerVoltage));
            base.SendMsg(msg);
        }


        /// <summary>
        /// Gets the illumination parameters.
        /// </summary>
        /// <param name="sourceColor">Color of the source.</param>
        /// <param name="polarity">The polarity.</param>
        /// <param name="exposureTimes">The exposure times.</param>
        /// <param name="laserPowerVoltage">The laser power voltage.</param>
        public void GetIlluminationParameters(out IlluminationColor sourceColor, out SignalPolarity polarity, out IList<double> exposureTimes, out IList<double> laserPowerVoltage)
        {

            byte opCode = GET_LASER;
            int timeout = defaultGetCommandTimeout_ms;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(timeout);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

            crtGetIlluminationParametersRecieved.Reset();
            // getIlluminationParametersRecieved fills color, polarity, two exposures and, when the
            // frame is long enough, two powers before it signals.
            base.SendMsg(msg, null, getIlluminationParametersRecieved);

            if (!crtGetIlluminationParametersRecieved.WaitOne(timeout + 10))
            {

                _Logger.Log()(LogSeverityEnum.Warning, "GetIlluminationParameters (message ID: {0}) timeout after {1} ms", msg.FrameID, timeout);


                // A timeout writes None, ActiveLow and null lists, which the out parameters below
                // then return.
                lastRetrievedSourceColor = IlluminationColor.None;
                lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                lastRetrievedLaserExposureTimes = null;
                lastRetrievedLaserPower = null;

            }

            sourceColor = lastRetrievedSourceColor;
            polarity = lastRetrievedIlluminationPolarity;
            exposureTimes = lastRetrievedLaserExposureTimes;
            laserPowerVoltage = lastRetrievedLaserPower;

        }


        /// <summary>
        /// Sets the debounce.
        /// </summary>
        /// <param name="debounceTime">The debounce time.</param>
        public void SetDebounce(byte debounceTime)
        {

            // Boards reporting BoardVersion 3 or lower only get a warning; no frame is sent.
            if (BoardVersion <= 3)
            {
                _Logger.Log()(LogSeverityEnum.Warning, "Set Debounce is not implemented for the detected Board [Version {0}]", this.BoardVersion);
                return;
            }

            byte opCode = SET_DEBOUNCE;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {

                // Payload is the single debounce byte, sent as given.
                writer.Write(debounceTime);

                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetDebounceTime : Debounce: {0}", debounceTime);
            base.SendMsg(msg);
        }


        /// <summary>
        /// Gets the debounce.
        /// </summary>
        /// <param name="debounce">The debounce.</param>
        /// <param name="debounceAutoTuned">The debounce automatic tuned.</param>
        public void GetDebounce(out byte? debounce, out byte? debounceAutoTuned)
        {
            if (BoardVersion <= 3)
            {
                _Logger.Log()(LogSeverityEnum.Warning, "Get Debounce is not implemented for the detected Board [Version {0}]", this.BoardVersion);
                // On those boards both outputs are null and no request is sent.
                debounce = debounceAutoTuned = null;
                return;
            }

            byte opCode = GET_DEBOUNCE;
            var timeoutms = defaultGetCommandTimeout_ms; //3000
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(timeoutms);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

            crtGetDebounce.Reset();
            // getDebounce stores both reply bytes before it signals.
            base.SendMsg(msg, null, getDebounce);

            if (!crtGetDebounce.WaitOne(timeoutms + 10))
            {

                _Logger.Log()(LogSeverityEnum.Warning, "GetDebounceTime (message ID: {0}) timeout after {1} ms", msg.FrameID, timeoutms);

                this.lastRetrievedDebounce = null;

            }
            debounce = this.lastRetrievedDebounce;
            // Only the set value is cleared on timeout, so debounceAutoTuned can still hold the
            // value from an earlier successful reply.
            debounceAutoTuned = this.lastRetrievedAutoDebounce;

        }



        /// <summary>
        /// Sets the camera parameters.
        /// </summary>
        /// <param name="cameraPolarity">The camera polarity.</param>
        /// <param name="exposureTimes">The exposure times.</param>
        public void SetCameraParameters(SignalPolarity cameraPolarity, IList<double> exposureTimes)
        {
            const byte opCode = SET_CAMERA_4;
            byte cameraPol = 0;
            switch (cameraPolarity)
            {
                case SignalPolarity.ActiveLow:
                    cameraPol = 0;
                    break;
                case SignalPolarity.ActiveHigh:
                    cameraPol = 1;
                    break;
            }
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Payload is the polarity byte followed by each exposure time as a float; four
                // exposures give 1 + 16 = 17 bytes.
                writer.Write(cameraPol);
                foreach (double timeInMs in exposureTimes)
                {
                    // The cast narrows each double to the nearest float, so values that need more
                    // precision than a float arrive rounded.
                    writer.Write((float)timeInMs);
                }
                content = stream.ToArray();
            }

            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetCameraParameters : Polarity: {0}; Exposure: {1}", cameraPolarity.ToString(), this.list2Str(exposureTimes));
            base.SendMsg(msg);
        }


        /// <summary>
        /// Gets the camera parameters.
        /// </summary>
        /// <param name="cameraPolarity">The camera polarity.</param>
        /// <param name="exposureTimes">The exposure times.</param>
        public void GetCameraParameters(out SignalPolarity cameraPolarity, out IList<double> exposureTimes)
        {
            const byte opCode = GET_CAMERA_4;
            int timeout = defaultGetCommandTimeout_ms;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(timeout);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

            crtGetCamera4ColorParametersRecieved.Reset();
            // getCamera4ColorParametersRecieved decodes the polarity byte and four exposure floats
            // before it signals.
            base.SendMsg(msg, null, getCamera4ColorParametersRecieved);

            if (!crtGetCamera4ColorParametersRecieved.WaitOne(timeout + 10))
            {

                _Logger.Log()(LogSeverityEnum.Warning, "GetCameraParameters (message ID: {0}) timeout after {1} ms", msg.FrameID, timeout);

                // A timeout resets the polarity and nulls the exposure list; this reply has no
                // camera index, so lastCamera is not touched.
                lastRetrievedCameraPolarity = SignalPolarity.ActiveLow;
                lastRetrievedCameraExposureTimes = null;
            }

            cameraPolarity = lastRetrievedCameraPolarity;
            exposureTimes = lastRetrievedCameraExposureTimes;
        }

        /// <summary>
        /// Sets the illumination parameters.
        /// </summary>
        /// <param name="polarity">The polarity.</param>
        /// <param name="exposureTimes">The exposure times.</param>
        /// <param name="laserPowerVoltage">The laser power voltage.</param>
        public void SetIlluminationParameters(SignalPolarity polarity, IList<double> exposureTimes, IList<double> laserPowerVoltage)
        {

            const byte opCode = SET_LASER_4;
            byte polByte = 0;
            switch (polarity)
            {
                case SignalPolarity.ActiveLow:
                    polByte = 0;
                    break;
                case SignalPolarity.ActiveHigh:
                    polByte = 1;
                    break;
            }
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Payload is the polarity byte, each exposure as a float, then each power scaled
                // to MaxLaserPower; four exposures and two powers give 1 + 16 + 8 = 25 bytes.
                writer.Write(polByte);
                foreach (double exposure in exposureTimes)
                    writer.Write((float)exposure);
                var maxLaserPower = MaxLaserPower;
                foreach (double voltage in laserPowerVoltage)
                    writer.Write(Convert.ToSingle(voltage / 100.0 * maxLaserPower));

                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetIlluminationParameters : Polarity: {0}; Exposure: {1}; Power: {2}", polarity.ToString(), this.list2Str(exposureTimes), this.list2Str(laserPowerVoltage));
            base.SendMsg(msg);
        }

        /// <summary>
        /// Gets the illumination parameters.
        /// </summary>
        /// <param name="polarity">The polarity.</param>
        /// <param name="exposureTimes">The exposure times.</param>
        /// <param name="laserPowerVoltage">The laser power voltage.</param>
        public void GetIlluminationParameters(out SignalPolarity polarity, out IList<double> exposureTimes, out IList<double> laserPowerVoltage)
        {

            const byte opCode = GET_LASER_4;
            int timeout = defaultGetCommandTimeout_ms;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(timeout);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

            crtGetIllumination4ColorParametersRecieved.Reset();
            // getIllumination4ColorParametersRecieved reads the polarity, four exposures and, when
            // the frame is long enough, two powers.
            base.SendMsg(msg, null, getIllumination4ColorParametersRecieved);

            if (!crtGetIllumination4ColorParametersRecieved.WaitOne(timeout + 10))
            {

                _Logger.Log()(LogSeverityEnum.Warning, "GetIlluminationParameters (message ID: {0}) timeout after {1} ms", msg.FrameID, timeout);

                // A timeout resets polarity and both lists; lastRetrievedSourceColor is left as it
                // was, since this overload returns no color.
                lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                lastRetrievedLaserExposureTimes = null;
                lastRetrievedLaserPower = null;
            }

            polarity = lastRetrievedIlluminationPolarity;
            exposureTimes = lastRetrievedLaserExposureTimes;
            laserPowerVoltage = lastRetrievedLaserPower;

        }

        /// <summary>
        /// Sets the delay trigger.
        /// </summary>
        /// <param name="delayTrigger">The delay trigger.</param>
        public void SetDelayTrigger(double delayTrigger)
        {
            const byte opCode = SET_DELAY;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The double is narrowed to a single 4-byte float with no scaling, so the value
                // reaches the board as given.
                writer.Write((float)delayTrigger);
                content = stream.ToArray();
            }

            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetDelayTrigger : Delay: {0}", delayTrigger);
            base.SendMsg(msg);
        }

        /// <summary>
        /// Gets the delay trigger.
        /// </summary>
        /// <param name="delayTrigger">The delay trigger.</param>
        public void GetDelayTrigger(out double? delayTrigger)
        {
            const byte opCode = GET_DELAY;
            int timeout = defaultGetCommandTimeout_ms;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(timeout);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

            crtGetDelayTrigger.Reset();
            // getDelayTrigger stores the returned float, widened to a nullable double, before it
            // signals.
            base.SendMsg(msg, null, getDelayTrigger);

            if (!crtGetDelayTrigger.WaitOne(timeout + 10))
            {

                _Logger.Log()(LogSeverityEnum.Warning, "GetDelayTrigger (message ID: {0}) timeout after {1} ms", msg.FrameID, timeout);

                lastRetrievedDelayTrigger = null;
            }
            // Null tells the caller that the wait timed out or the reply had fewer than four
            // bytes.
            delayTrigger = lastRetrievedDelayTrigger;
        }

        /// <summary>
        /// Sets the illumination on off.
        /// </summary>
        /// <param name="sourceColor">Color of the source.</param>
        /// <param name="polarity">The polarity.</param>
        /// <param name="lightOnOff">if set to <c>true</c> [light on off].</param>
        /// <param name="laserPowerVoltage">The laser power voltage.</param>
        public void SetIlluminationOnOff(IlluminationColor sourceColor, SignalPolarity polarity, bool lightOnOff, IList<double> laserPowerVoltage)
        {

            const byte opCode = SET_LASER_ONOFF;
            byte sourceColorByte = 0;
            // Same color table as SetIlluminationParameters: Green 1, Red 2, All 3, anything else
            // 0.
            switch (sourceColor)
            {
                case IlluminationColor.Green:
                    sourceColorByte = 1;
                    break;
                case IlluminationColor.Red:
                    sourceColorByte = 2;
                    break;
                case IlluminationColor.All:
                    sourceColorByte = 3;
                    break;
                default:
                    sourceColorByte = 0;
                    break;
            }


            byte polByte = 0;
            switch (polarity)
            {
                case SignalPolarity.ActiveLow:
                    polByte = 0;
                    break;
                case SignalPolarity.ActiveHigh:
                    polByte = 1;
                    break;
            }

            // true becomes 1 and false becomes 0 in the on/off byte.
            byte onOffByte = (byte)((lightOnOff == true) ? 1 : 0);

            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Payload is the color, polarity and on/off bytes, then the scaled power floats;
                // two powers give 3 + 8 = 11 bytes, the minimum the on/off reply handler accepts
                // when it reads the state back.
                writer.Write(sourceColorByte);
                writer.Write(polByte);
                writer.Write(onOffByte);
                var maxLaserPower = MaxLaserPower;
                foreach (double voltage in laserPowerVoltage)
                    writer.Write(Convert.ToSingle(voltage / 100.0 * maxLaserPower));

                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetIlluminationOnOff : Color: {0}; State: {1}; Power :{2}", sourceColor, lightOnOff, this.list2Str(laserPowerVoltage));
            base.SendMsg(msg);
        }


        /// <summary>
        /// Gets the illumination on off.
        /// </summary>
        /// <param name="sourceColor">Color of the source.</param>
        /// <param name="polarity">The polarity.</param>
        /// <param name="lightOnOff">if set to <c>true</c> [light on off].</param>
        /// <param name="laserPowerVoltage">The laser power voltage.</param>
        public void GetIlluminationOnOff(out IlluminationColor sourceColor, out SignalPolarity polarity, out bool lightOnOff, out IList<double> laserPowerVoltage)
        {

            const byte opCode = GET_LASER_ONOFF;
            int timeout = defaultGetCommandTimeout_ms;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(timeout);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode);

            crtGetIlluminationOnOffRecieved.Reset();
            // getIlluminationOnOffRecieved decodes color, polarity, the on/off flag and two powers
            // before it signals.
            base.SendMsg(msg, null, getIlluminationOnOffRecieved);

            if (!crtGetIlluminationOnOffRecieved.WaitOne(timeout + 10))
            {

                _Logger.Log()(LogSeverityEnum.Warning, "GetIlluminationOnOff (message ID: {0}) timeout after {1} ms", msg.FrameID, timeout);


                // A timeout yields None, ActiveLow, off and a null power list for the caller.
                lastRetrievedSourceColor = IlluminationColor.None;
                lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                lastRetrievedLaserOnOff = false;
                lastRetrievedLaserPower = null;
            }
            sourceColor = lastRetrievedSourceColor;
            polarity = lastRetrievedIlluminationPolarity;
            lightOnOff = lastRetrievedLaserOnOff;
            laserPowerVoltage = lastRetrievedLaserPower;

        }

        #region Handle Recieves


        /// <summary>
        /// Reply callback for GET_CAMERA: byte 0 is the camera and byte 1 the polarity, where 1
        /// means ActiveHigh and any other value ActiveLow. The event is set on the short path too,
        /// so the getter stops waiting as soon as any reply arrives.
        /// </summary>
        void getCameraParametersRecieved(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 2)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastCamera = null;
                lastRetrievedCameraPolarity = SignalPolarity.ActiveLow;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    lastCamera = reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 1:
                            lastRetrievedCameraPolarity = SignalPolarity.ActiveHigh;
                            break;
                        case 0:
                        default:
                            lastRetrievedCameraPolarity = SignalPolarity.ActiveLow;
                            break;
                    }
                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getCameraParametersRecieved (Message ID: {0}) : Camera: {1}; Camera Polarity: {2}", msg.FrameID, (CameraOption)lastCamera.Value, lastRetrievedCameraPolarity);
            }
            crtGetCameraParametersRecieved.Set();
        }


        /// <summary>
        /// Reply callback for GET_LASER. It needs at least 10 bytes: color byte, polarity byte and
        /// two exposure floats, 1 + 1 + 4 + 4; a shorter reply resets every field to its default
        /// and still signals.
        /// </summary>
        void getIlluminationParametersRecieved(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 10)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastRetrievedSourceColor = IlluminationColor.None;
                lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                lastRetrievedLaserExposureTimes = null;
                lastRetrievedLaserPower = null;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    switch (reader.ReadByte())
                    {
                        case 1:
                            lastRetrievedSourceColor = IlluminationColor.Green;
                            break;
                        case 2:
                            lastRetrievedSourceColor = IlluminationColor.Red;
                            break;
                        case 3:
                            lastRetrievedSourceColor = IlluminationColor.All;
                            break;
                        case 0:
                        default:
                            lastRetrievedSourceColor = IlluminationColor.None;
                            break;
                    }
                    switch (reader.ReadByte())
                    {
                        case 1:
                            lastRetrievedIlluminationPolarity = SignalPolarity.ActiveHigh;
                            break;
                        case 0:
                        default:
                            lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                            break;
                    }


                    // Exactly two exposure floats are decoded here, widened from float to double.
                    lastRetrievedLaserExposureTimes = new List<double>();
                    lastRetrievedLaserExposureTimes.Add(Convert.ToDouble(reader.ReadSingle()));
                    lastRetrievedLaserExposureTimes.Add(Convert.ToDouble(reader.ReadSingle()));

                    //extrcat the PWMs
                    //pwm are optional i.e. in older boards it is not send and hence would show default values
                    if (!(msg.FrameLength < (FirmwareMessage.LEN_OPCODE + FirmwareMessage.LEN_OPTIONALPARS_DCNTER_DCODE + 4 + 4 + 1 + 1)))
                    {
                        lastRetrievedLaserPower = new List<double>();
                        var maxLaserPower = MaxLaserPower;
                        // Each wire value becomes a percentage again, the inverse of the setter:
                        // 2.5 with a maximum of 5.0 gives 2.5 * 100 / 5.0 = 50. If MaxLaserPower
                        // is 0, the double division yields infinity or NaN rather than throwing.
                        lastRetrievedLaserPower.Add(reader.ReadSingle() * 100.0 / maxLaserPower);
                        lastRetrievedLaserPower.Add(reader.ReadSingle() * 100.0 / maxLaserPower);
                    }
                    else
                        lastRetrievedLaserPower = null;

                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getIlluminationParametersRecieved (Message ID: {0}) : Color: {0}; Polarity: {1}; Exposure: {2}; Power :{3}", msg.FrameID, lastRetrievedSourceColor, lastRetrievedIlluminationPolarity, this.list2Str(lastRetrievedLaserExposureTimes), this.list2Str(lastRetrievedLaserPower));
            }
            crtGetIlluminationParametersRecieved.Set();
        }

        /// <summary>
        /// Reply callback for GET_TRIGGER_STATE: one byte read as a boolean, where any nonzero
        /// value means armed.
        /// </summary>
        void getArmStateRecieved(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 1)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastRetrievedArmState = false;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    lastRetrievedArmState = reader.ReadBoolean();
                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getArmStateRecieved (Message ID: {0}) : Arm: {0}", msg.FrameID, lastRetrievedArmState);
            }
            crtGetArmStateRecieved.Set();
        }

        /// <summary>
        /// Reply callback for GET_CAMERA_4: a polarity byte followed by four exposure floats, 1 +
        /// 16 = 17 bytes when complete.
        /// </summary>
        void getCamera4ColorParametersRecieved(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 2)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    switch (reader.ReadByte())
                    {
                        case 1:
                            lastRetrievedCameraPolarity = SignalPolarity.ActiveHigh;
                            break;
                        case 0:
                        default:
                            lastRetrievedCameraPolarity = SignalPolarity.ActiveLow;
                            break;
                    }
                    lastRetrievedCameraExposureTimes = new List<double>();
                    // The four exposures are stored in the order the board sends them.
                    lastRetrievedCameraExposureTimes.Add(reader.ReadSingle());
                    lastRetrievedCameraExposureTimes.Add(reader.ReadSingle());
                    lastRetrievedCameraExposureTimes.Add(reader.ReadSingle());
                    lastRetrievedCameraExposureTimes.Add(reader.ReadSingle());
                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getCamera4ColorParametersRecieved (Message ID: {0}) : Polarity: {1}; Exposure: {2}", msg.FrameID, lastRetrievedCameraPolarity, this.list2Str(lastRetrievedCameraExposureTimes));
            }
            crtGetCamera4ColorParametersRecieved.Set();
        }

        /// <summary>
        /// Reply callback for GET_LASER_4. It needs 17 bytes, the polarity byte plus four exposure
        /// floats (1 + 4 * 4); a shorter reply resets color, polarity and both lists.
        /// </summary>
        void getIllumination4ColorParametersRecieved(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 17)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastRetrievedSourceColor = IlluminationColor.None;
                lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                lastRetrievedLaserExposureTimes = null;
                lastRetrievedLaserPower = null;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    switch (reader.ReadByte())
                    {
                        case 1:
                            lastRetrievedIlluminationPolarity = SignalPolarity.ActiveHigh;
                            break;
                        case 0:
                        default:
                            lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                            break;
                    }

                    lastRetrievedLaserExposureTimes = new List<double>();
                    lastRetrievedLaserExposureTimes.Add(reader.ReadSingle());
                    lastRetrievedLaserExposureTimes.Add(reader.ReadSingle());
                    lastRetrievedLaserExposureTimes.Add(reader.ReadSingle());
                    lastRetrievedLaserExposureTimes.Add(reader.ReadSingle());

                    //extrcat the PWMs
                    //pwm are optional i.e. in older boards it is not send and hence would show default values
                    if (!(msg.FrameLength < (FirmwareMessage.LEN_OPCODE + FirmwareMessage.LEN_OPTIONALPARS_DCNTER_DCODE + 4 + 4 + 4 + 4 + 1)))
                    {
                        lastRetrievedLaserPower = new List<double>();
                        var maxLaserPower = MaxLaserPower;
                        lastRetrievedLaserPower.Add(reader.ReadSingle() * 100.0 / maxLaserPower);
                        lastRetrievedLaserPower.Add(reader.ReadSingle() * 100.0 / maxLaserPower);
                    }
                    else
                        lastRetrievedLaserPower = null;

                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getIllumination4ColorParametersRecieved (Message ID: {0}) : Polarity: {1}; Exposure: {2}; Power: {3}", msg.FrameID, lastRetrievedIlluminationPolarity, this.list2Str(lastRetrievedLaserExposureTimes), this.list2Str(lastRetrievedLaserPower));
            }
            crtGetIllumination4ColorParametersRecieved.Set();
        }

        /// <summary>
        /// Reply callback for GET_LASER_ONOFF. It needs 11 bytes: color, polarity, the on/off flag
        /// and two power floats, 1 + 1 + 1 + 4 + 4.
        /// </summary>
        void getIlluminationOnOffRecieved(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 11)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastRetrievedSourceColor = IlluminationColor.None;
                lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                lastRetrievedLaserOnOff = false;
                lastRetrievedLaserPower = null;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    switch (reader.ReadByte())
                    {
                        case 1:
                            lastRetrievedSourceColor = IlluminationColor.Green;
                            break;
                        case 2:
                            lastRetrievedSourceColor = IlluminationColor.Red;
                            break;
                        case 3:
                            lastRetrievedSourceColor = IlluminationColor.All;
                            break;
                        case 0:
                        default:
                            lastRetrievedSourceColor = IlluminationColor.None;
                            break;
                    }
                    switch (reader.ReadByte())
                    {
                        case 1:
                            lastRetrievedIlluminationPolarity = SignalPolarity.ActiveHigh;
                            break;
                        case 0:
                        default:
                            lastRetrievedIlluminationPolarity = SignalPolarity.ActiveLow;
                            break;
                    }
                    // Any nonzero byte counts as on.
                    lastRetrievedLaserOnOff = reader.ReadBoolean();
                    lastRetrievedLaserPower = new List<double>();
                    var maxLaserPower = MaxLaserPower;
                    // Power values are turned back into percentages of MaxLaserPower, the inverse
                    // of the scaling in SetIlluminationOnOff; here the two floats are always read,
                    // with no FrameLength check.
                    lastRetrievedLaserPower.Add(reader.ReadSingle() * 100.0 / maxLaserPower);
                    lastRetrievedLaserPower.Add(reader.ReadSingle() * 100.0 / maxLaserPower);
                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getIlluminationOnOffRecieved (Message ID: {0}) : Color: {0}; On State: {1}; Power :{2}", msg.FrameID, lastRetrievedSourceColor, lastRetrievedLaserOnOff, this.list2Str(lastRetrievedLaserPower));
            }
            crtGetIlluminationOnOffRecieved.Set();
        }


        /// <summary>
        /// Reply callback for GET_DELAY: one little-endian float, stored as a nullable double for
        /// GetDelayTrigger.
        /// </summary>
        void getDelayTrigger(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 4)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastRetrievedDelayTrigger = null;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    lastRetrievedDelayTrigger = reader.ReadSingle();
                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getDelayTrigger (Message ID: {0}) : Delay: {1}", msg.FrameID, lastRetrievedDelayTrigger);
            }
            crtGetDelayTrigger.Set();
        }


        /// <summary>
        /// Reply callback for GET_DEBOUNCE: the first byte is the set debounce and the second the
        /// auto-tuned one; both must be present or only the set value is cleared.
        /// </summary>
        void getDebounce(FirmwareMessage msg)
        {

            if (msg.OptionalParameters.Length < 2)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Result did not have enough bytes in Optional Parameters Array");
                lastRetrievedDebounce = null;
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    lastRetrievedDebounce = reader.ReadByte();
                    lastRetrievedAutoDebounce = reader.ReadByte();
                }
                _Logger.Log()(LogSeverityEnum.Trace, "Call getDebounce (Message ID: {0}) : DebounceTime: {1}", msg.FrameID, lastRetrievedDebounce);
            }
            crtGetDebounce.Set();
        }

        #endregion

        #region Not Implemented methofs

        /// <summary>
        /// Sets the exposure time.
        /// </summary>
        /// <param name="sourceColor">Color of the source.</param>
        /// <param name="exposureTime">The exposure time.</param>
        public void SetExposureTime(IlluminationColor sourceColor, ushort exposureTime)
        {
            // Throws on every call; its message names the board type as fixed text, while the
            // members below name the instance through DeviceName.
            throw new NotImplementedException("This method is not implemented for L&T Board");
        }

        /// <summary>
        /// Sets the exposure time.
        /// </summary>
        /// <param name="sourceColor">not used.</param>
        /// <param name="exposureTimes">The exposure times.</param>
        public void SetExposureTime(IlluminationColor sourceColor, List<float> exposureTimes)
        {
            // Throws on every call, so callers of these illumination and capture members get
            // NotImplementedException and no frame is sent.
            throw new NotImplementedException("This method is not implemented for " + DeviceName);
        }

        /// <summary>
        /// Opens the specified source color.
        /// </summary>
        /// <param name="sourceColor">not used.</param>
        /// <param name="level">The level.</param>
        public void Open(IlluminationColor sourceColor, byte level)
        {
            throw new NotImplementedException("This method is not implemented for " + DeviceName);
        }

        /// <summary>
        /// Captures the green red.
        /// </summary>
        public void CaptureGreenRed()
        {
            throw new NotImplementedException("This method is not implemented for " + DeviceName);
        }

        /// <summary>
        /// Captures the red green.
        /// </summary>
        public void CaptureRedGreen()
        {
            throw new NotImplementedException("This method is not implemented for " + DeviceName);
        }

        /// <summary>
        /// Captures the red.
        /// </summary>
        public void CaptureRed()
        {
            throw new NotImplementedException("This method is not implemented for " + DeviceName);
        }

        /// <summary>
        /// Captures the green.
        /// </summary>
        public void CaptureGreen()
        {
            throw new NotImplementedException("This method is not implemented for " + DeviceName);
        }

        /// <summary>
        /// Sets the camera exposure and readout time.
        /// </summary>
        /// <param name="exportTime">The export time.</param>
        /// <param name="readoutTime">The readout time.</param>
        public void SetCameraExposureAndReadoutTime(short exportTime, short readoutTime)
        {
            throw new NotImplementedException("This method is not implemented for " + DeviceName);
        }

        #endregion
        /// <summary>
        /// Formats a list for log lines: null or empty gives an empty string, otherwise the items
        /// joined by commas in the current culture's number format, so 1.5 and 2 print as 1.5,2
        /// under an invariant-style culture.
        /// </summary>
        private string list2Str<T>(IList<T> ourlist)
        {
            return ourlist == null || ourlist.Count == 0 ? "" : String.Join(",", ourlist);
        }


        /// <summary>
        /// Reply callback shared by GetTriggerCount and ChangeCameraDirection. Only a payload of
        /// exactly 40 bytes, ten little-endian Int32 counters, updates the cached counts; any other
        /// length leaves them as they were but still sets the event.
        /// </summary>
        private void ReceiveTriggerCountHandle(FirmwareMessage msg)
        {
            if (msg.OptionalParameters.Length == 40)
            {
                using (MemoryStream stream = new MemoryStream(msg.OptionalParameters))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    lastSbcTrigCount = reader.ReadInt32();
                    lastGrnLaserTrigCount = reader.ReadInt32();
                    lastRedLaserTrigCount = reader.ReadInt32();
                    lastCam1TrigCount = reader.ReadInt32();
                    lastCam2TrigCount = reader.ReadInt32();
                    lastCam1StrobeCount = reader.ReadInt32();
                    lastCam2StrobeCount = reader.ReadInt32();
                    lastAcsTrigCount = reader.ReadInt32();
                    lastAcsCompltCount = reader.ReadInt32();
                    lastSbcMDCount = reader.ReadInt32();

                }
                _Logger.Log()(LogSeverityEnum.Trace, "Get trigger count (Message ID: {0}) : sbcTriggerCount: {1} lastGrnLaserTrigCount:{2} lastRedLaserTrigCount:{3}lastCam1TrigCount:{4} lastCam2TrigCount::{5} lastCam1StrobeCount:{6} lastCam2StrobeCount:{7} lastAcsTrigCount:{8} lastAcsCompltCount:{9} lastSbcMDCount:{10}", msg.FrameID, lastSbcTrigCount, lastGrnLaserTrigCount, lastRedLaserTrigCount, lastCam1TrigCount, lastCam2TrigCount, lastCam1StrobeCount, lastCam2StrobeCount, lastAcsTrigCount, lastAcsCompltCount, lastSbcMDCount);
            }

            ctrGetTriggerCountEvent.Set();
        }


        /// <summary>
        /// Returns the ten board counters. Each one is null after a timeout, or until a reply of the
        /// full 40 bytes has been received at least once.
        /// </summary>
        public void GetTriggerCount(out int? sbcTrigCount, out int? grnLaserTrigCount, out int? redLaserTrigCount, out int? cam1TrigCount, out int? cam2TrigCount, out int? cam1StrobeCount, out int? cam2StrobeCount, out int? acsTrigCount, out int? acsCompltCount, out int? sbcMDCount)
        {
            byte opCode = GET_TRIGGER_COUNT;
            var timeoutms = defaultGetCommandTimeout_ms; //3000
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The request payload is the timeout as a 4-byte little-endian Int32, 3000 by
                // default.
                writer.Write(timeoutms);
                content = stream.ToArray();
            }
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode, content);

            ctrGetTriggerCountEvent.Reset();
            // ReceiveTriggerCountHandle decodes the counters into the last-count fields before it
            // signals.
            base.SendMsg(msg, null, ReceiveTriggerCountHandle);

            // On timeout every output is null; a reply of the wrong length instead ends the wait
            // normally, and the outputs then carry the values from the last full reply, or null if
            // none came yet.
            if (!ctrGetTriggerCountEvent.WaitOne(timeoutms + 10))
            {
                _Logger.Log()(LogSeverityEnum.Warning, "GetTriggerCount (message ID: {0}) timeout after {1} ms", msg.FrameID, timeoutms);
                sbcTrigCount = null;
                grnLaserTrigCount = null;
                redLaserTrigCount = null;
                cam1TrigCount = null;
                cam2TrigCount = null;
                cam1StrobeCount = null;
                cam2StrobeCount = null;
                acsTrigCount = null;
                acsCompltCount = null;
                sbcMDCount = null;
                return;
            }

            sbcTrigCount = lastSbcTrigCount;
            sbcTrigCount = lastSbcTrigCount;
            grnLaserTrigCount = lastGrnLaserTrigCount;
            redLaserTrigCount = lastRedLaserTrigCount;
            cam1TrigCount = lastCam1TrigCount;
            cam2TrigCount = lastCam2TrigCount;
            cam1StrobeCount = lastCam1StrobeCount;
            cam2StrobeCount = lastCam2StrobeCount;
            acsTrigCount = lastAcsTrigCount;
            acsCompltCount = lastAcsCompltCount;
            sbcMDCount = lastSbcMDCount;
        }


        /// <summary>
        /// SignalPolarity转bytes
        /// </summary>
        /// <param name="signalPolarity"></param>
        /// <returns></returns>
        private byte GetSignalPolarityByte(SignalPolarity signalPolarity)
        {
            // Same mapping as the inline polarity switches in the setters: ActiveLow 0, ActiveHigh
            // 1, any other value 0.
            byte polByte = 0;
            switch (signalPolarity)
            {
                case SignalPolarity.ActiveLow:
                    polByte = 0;
                    break;
                case SignalPolarity.ActiveHigh:
                    polByte = 1;
                    break;
            }
            return polByte;
        }


        /// <summary>
        /// Set the PWM and frequency of the laser.
        /// To disable the laser: pwm = 0.
        /// To set frequency to a constant value: frequency = 0 and pwm = [desired]
        /// </summary>
        /// <param name="greenPolarity">Polarity of the Green pwm.</param>
        /// <param name="greemPwmint">PWM of green laser voltage control.</param>
        /// <param name="greenFrequencyTimeMS">Time interval of the TTL signal for green laser voltage control (once every interval milliseconds).</param>
        /// <param name="redPolarity">Polarity of the red pwm.</param>
        /// <param name="redPwmint">PWM of red laser voltage control.</param>
        /// <param name="redFrequencyTimeMS">Time interval of the TTL signal for red laser voltage control.</param>
        public void SetLaserPWMAndFrequency(SignalPolarity greenPolarity, int greemPwmint, int greenFrequencyTimeMS, SignalPolarity redPolarity, int redPwmint, int redFrequencyTimeMS)
        {
            byte opCode = START_PWM_AND_FREQUENCY;
            byte greenPolByte = GetSignalPolarityByte(greenPolarity);
            byte redPolByte = GetSignalPolarityByte(redPolarity);
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Payload per laser is polarity byte, interval Int32, then PWM Int32, green first
                // and red second, 2 * (1 + 4 + 4) = 18 bytes. The interval is written before the
                // PWM, the reverse of the parameter order, so argument order must not be inferred
                // from the frame.
                writer.Write(greenPolByte);
                writer.Write(greenFrequencyTimeMS);
                writer.Write(greemPwmint);
                writer.Write(redPolByte);
                writer.Write(redFrequencyTimeMS);
                writer.Write(redPwmint);
                content = stream.ToArray();
            }
            // Sent as a Command; nothing is waited for, so a rejected setting is not reported back
            // to the caller.
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.Command, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Trace, "Calling SetLaserPWMAndFrequency:greenPolarity={0}, greemPwmint={1}, greenFrequencyTimeMS={2},redPolarity={3}, redPwmint={4}, redFrequencyTimeMS={5}", greenPolarity, greemPwmint, greenFrequencyTimeMS, redPolarity, redPwmint, redFrequencyTimeMS);
            base.SendMsg(msg);
        }


        /// <summary>
        /// Sends one direction byte per camera in camera order, four bytes in all, each passed
        /// through as given.
        /// </summary>
        public void ChangeCameraDirection(byte cam1Direction, byte cam2Direction, byte cam3Direction, byte cam4Direction)
        {
            const byte opCode = CHANGE_CAMERA_DIR;
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(cam1Direction);
                writer.Write(cam2Direction);
                writer.Write(cam3Direction);
                writer.Write(cam4Direction);

                content = stream.ToArray();
            }
            // Built as a ReadRequest so a reply is expected; it goes to the trigger-count
            // callback, which updates the cached counters only when the reply is exactly 40 bytes.
            FirmwareMessage msg = new FirmwareMessage(FirmwareMessage.FrameTypes.ReadRequest, LT_BOARD, opCode, content);
            _Logger.Log()(LogSeverityEnum.Debug, "Call ChangeCameraDirection cam1Direction={0},cam2Direction={1},cam3Direction={2},cam4Direction={3}", cam1Direction, cam2Direction, cam3Direction, cam4Direction);
            ctrGetTriggerCountEvent.Reset();
            base.SendMsg(msg, null, ReceiveTriggerCountHandle);
            // Its reply sets the trigger-count event, so it is waited for here and not taken by a later read.
            ctrGetTriggerCountEvent.WaitOne(defaultGetCommandTimeout_ms + 10);
        }



    }
}
