/*
 * Drives a firmware board over an FTDI USB serial link. Open configures the port, starts a reader
 * thread and a timeout thread, then asks the board for its IDs and firmware version. Outgoing
 * FirmwareMessage frames go through SendMsg, which stamps a fresh frame ID and CRC and records the
 * frame as pending. The reader thread matches RESPONSE (ack) and RESULT frames to pending entries
 * by frame ID and runs the registered callbacks, while the timeout thread resends or abandons
 * frames whose ack is late. Blocking operations such as the boot-load sequence and the info query
 * pass sentMessageAcked as the ack callback, wait on a shared AutoResetEvent, then read
 * lastErrorCode.
 */
#region Imports

using System;
using System.IO;
using FTD2XX_NET;
using BelteVik.Helper.Common;
using BelteVik.Helper.Exceptions;
using BelteVik.Helper.Loggers;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using BelteVik.Control.Interface;
using System.Collections.Generic;
#endregion

namespace BelteVik.Control.Device.Physical
{
    /// <summary>
    /// Holds one FTDI handle per instance; DeviceSN and BoardID record what it is open on, and the
    /// frames this class builds itself carry BoardID as their target.
    /// </summary>
    public class VFirmwareBoard : DevBase, IFirmwareBoard, IDisposable
    {
        #region Private Fields 

        static Logger _StaticLogger = LogMgr.GetLogger("VFirmwareBoard");

        /// <summary>
        /// Serializes SendMsg callers, so that choosing a frame ID, waiting for the previous ack
        /// and writing happen as one step per frame.
        /// </summary>
        private object _SendLock = new object();
        /// <summary>
        /// A late frame is resent while its RetryCount is at most this value. If RetryCount is 0
        /// before the first write, that allows three writes before the frame is abandoned with
        /// TIMEOUT.
        /// </summary>
        private const byte MAX_RETRIES = 2;
        /// <summary>
        /// Last frame ID handed out. As a ushort it wraps from 65535 to 0, and SendMsg skips any ID
        /// that is still in use.
        /// </summary>
        private ushort msgID;
        /// <summary>
        /// Bumped by every Open. Each reader and timeout thread keeps the value it started with and
        /// exits once the two differ, so threads from an earlier open stop even after a quick
        /// reopen.
        /// </summary>
        private volatile int openGeneration;

        /// <summary>
        /// Command codes placed in the frames that the boot-load and info methods below build.
        /// </summary>
        private const byte BOOT_LOAD_INIT = 1;
        private const byte BOOT_LOAD_DATALOOP = 2;
        private const byte BOOT_LOAD_JUMP = 3;
        private const byte GET_BOARD_FW_VERSION = 15;

        /// <summary>
        /// How long a frame may wait after its latest write before the timeout thread resends or
        /// abandons it.
        /// </summary>
        private TimeSpan tsCommandTimeOut = new TimeSpan(0, 0, 15);
        /// <summary>
        /// Pause between the two boot-load init frames sent by BootLoad.
        /// </summary>
        private TimeSpan tsDelayBootLoadFromInit = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Format string for reportError, built in the constructor around the device name; {0}
        /// takes the FTDI call name and {1} its status.
        /// </summary>
        private string errMsg;

        /// <summary>
        /// Shared by every blocking caller that passes sentMessageAcked. Being an AutoResetEvent,
        /// each Set releases one WaitOne, and the released waiter then reads lastErrorCode.
        /// </summary>
        private AutoResetEvent sentMessageAckRecieved;
        /// <summary>
        /// Error code from the latest ack, or the TIMEOUT from an abandoned frame, delivered
        /// through sentMessageAcked.
        /// </summary>
        private FirmwareMessage.ErrorTypes lastErrorCode;

        /// <summary>
        /// Status of the most recent FTDI call on any thread; the timeout thread checks it for
        /// FT_IO_ERROR to decide on a reopen.
        /// </summary>
        private FTDI.FT_STATUS ftdiStatus = FTDI.FT_STATUS.FT_OK;
        private FTDI theFtdiDevice = new FTDI();

        /// <summary>
        /// Status of the last failed GetRxBytesAvailable call, so a failure that repeats is logged
        /// once, and so is its recovery.
        /// </summary>
        private FTDI.FT_STATUS readErrType = FTDI.FT_STATUS.FT_OK;
        /// <summary>
        /// Holds up to three header bytes kept after a failed header match, so readMessage can
        /// resync by one or two bytes without losing data; leftOverBytes says how many of them are
        /// valid.
        /// </summary>
        private byte[] leftOverBuffer = new byte[3];
        private uint leftOverBytes = 0;

        /// <summary>
        /// Frames written but not yet acked OK, keyed by frame ID. The timeout thread resends from
        /// here, and SendMsg waits for it to be empty.
        /// </summary>
        private Dictionary<uint, FirmwareMessage> _responseMessages = new Dictionary<uint, FirmwareMessage>();
        /// <summary>
        /// Ack callbacks keyed by frame ID; each runs once, with the ack's error code or TIMEOUT,
        /// and is then removed.
        /// </summary>
        private Dictionary<uint, Action<FirmwareMessage.ErrorTypes>> _responseCallbacks = new Dictionary<uint, Action<FirmwareMessage.ErrorTypes>>();
        /// <summary>
        /// RESULT callbacks keyed by frame ID; each runs once on the reader thread when a RESULT
        /// frame with that ID arrives.
        /// </summary>
        private Dictionary<uint, Action<FirmwareMessage>> _resultCallbacks = new Dictionary<uint, Action<FirmwareMessage>>();

        #endregion

        #region Ctor (s)

        public VFirmwareBoard(string devName) : base(devName)
        {
            _Logger = LogMgr.GetLogger("FirmwareBoard");

            errMsg = devName + " Board command {0} returned error code: '{1}'";
        }

        #endregion

        #region Public Fields

        /// <summary>
        /// Serial number from the last successful OpenBySerialNumber; Close sets it to an empty
        /// string.
        /// </summary>
        public string DeviceSN { get; private set; }

        public bool IsOpen
        {
            get { return theFtdiDevice.IsOpen; }
        }

        public byte BoardID { get; set; }
        /// <summary>
        /// Board ID and version as reported in GetBoardandFWInfo. They stay null until a reply is
        /// parsed, and Open fails if either is still null.
        /// </summary>
        public byte? GetBoardID { get; private set; }
        public byte? BoardVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }

        #endregion

        #region Device Enumeration

        /// <summary>
        /// Lists the serial numbers of attached FTDI devices in driver order. It returns null
        /// rather than an empty array when there are none or a driver call fails.
        /// </summary>
        public static string[] GetFTDIIDs()
        {
            FTDI ftdiDevice = new FTDI();
            uint devicesCount = 0;

            FTDI.FT_STATUS status = ftdiDevice.GetNumberOfDevices(ref devicesCount);

            if (status != FTDI.FT_STATUS.FT_OK)
                return null;

            if (devicesCount == 0)
                return null;

            FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[devicesCount];

            status = ftdiDevice.GetDeviceList(deviceList);

            if (status != FTDI.FT_STATUS.FT_OK)
                return null;

            string[] serialNumbers = new string[devicesCount];

            for (int i = 0; i < devicesCount; i++)
                serialNumbers[i] = deviceList[i].SerialNumber;

            return serialNumbers;
        }

        #endregion

        #region Device Lifetime Methods

        /// <summary>
        /// Disposing only calls Close, so the FTDI object is kept and Open can be called again
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        public void Init()
        {
            InitializeDevice();
            _Logger.Log(LogSeverityEnum.Info, "Initialize");
        }

        /// <summary>
        /// Returns false as soon as any FTDI setup step fails or the board does not answer the info
        /// query. Reopening while open with the same serial number and board ID returns true
        /// without touching the link; any other pair closes the link first.
        /// </summary>
        public bool Open(string sn, byte boardID)
        {
            if (IsOpen)
            {
                if (sn == DeviceSN && boardID == BoardID)
                {
                    _Logger.Log()(LogSeverityEnum.Info, "Device with SN {0} already opened.", DeviceSN);
                    return true;
                }

                Close();
            }

            ftdiStatus = theFtdiDevice.OpenBySerialNumber(sn);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("OpenBySerialNumber");
                return false;
            }

            DeviceSN = sn;
            BoardID = boardID;

            // Port settings: 921600 baud, 8 data bits, 1 stop bit, no parity, and RTS/CTS hardware
            // flow control.
            ftdiStatus = theFtdiDevice.SetBaudRate(921600);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("SetBaudRate");
                return false;
            }

            ftdiStatus = theFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("SetDataCharacteristics");
                return false;
            }

            ftdiStatus = theFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0, 0);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("SetFlowControl");
                return false;
            }

            byte latency = 0;

            ftdiStatus = theFtdiDevice.GetLatency(ref latency);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("SetLatency");
                return false;
            }

            // Passes 1000 ms as the read timeout and 0 as the write timeout to the driver;
            // readMessage's body read is a blocking Read under these settings.
            ftdiStatus = theFtdiDevice.SetTimeouts(1000, 0);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("SetTimeouts");
                return false;
            }

            _Logger.Log()(LogSeverityEnum.Info, "Device with SN {0} opened.", DeviceSN);

            // The read loop must be running before GetBoardandFWInfo below, because that call
            // waits for the board's reply. Both loops end once IsOpen turns false or a later Open
            // starts their successors.
            // Own threads: naming a reused pool thread a second time throws.
            int generation = ++openGeneration;
            new Thread(() => readMessageLoop(generation)) { Name = "ReadMessages", IsBackground = true }.Start();
            new Thread(() => checkMgTimeoutLoop(generation)) { Name = "CheckMessagesTimeout", IsBackground = true }.Start();

            // The event is created once, before the first command, because sentMessageAcked sets
            // it; a reopen keeps it, as a boot-load block may still be waiting on it.
            sentMessageAckRecieved = sentMessageAckRecieved ?? new AutoResetEvent(false);
            // Cleared so that an error code from an earlier session does not carry into the first
            // wait inside GetBoardandFWInfo.
            lastErrorCode = FirmwareMessage.ErrorTypes.OK;

            // Blocks until the board answers or the waits inside GetBoardandFWInfo expire; the
            // properties it fills decide the return value.
            GetBoardandFWInfo();
            if (!GetBoardID.HasValue || !BoardVersion.HasValue) return false;

            _Logger.Log()(LogSeverityEnum.Info, "Board ID: {0}; Board Version: {1}", GetBoardID, BoardVersion);
            _Logger.Log()(LogSeverityEnum.Info, "Firmware version: {0}", FirmwareVersion.ToString());

            return true;
        }

        /// <summary>
        /// Closing the handle makes IsOpen false, so both worker loops end at their next check.
        /// Pending frames and result callbacks are logged but left in their dictionaries. Returns
        /// true when the link was already closed.
        /// </summary>
        public bool Close()
        {
            if (IsOpen)
            {
                ftdiStatus = theFtdiDevice.Close();

                _Logger.Log()(LogSeverityEnum.Info, "Device with SN {0} closed.", DeviceSN);

                lock (_responseMessages)
                {
                    if (_responseMessages.Count != 0)
                    {
                        var msgsString = string.Join(",", _responseMessages.Select(x => $"{x.Key}"));

                        _Logger.Log()(LogSeverityEnum.Warning,
                            "The following messages IDs did not recieve a response from Firmware board before closing it: {0}",
                            msgsString);
                    }
                }

                lock (_resultCallbacks)
                {
                    if (_resultCallbacks.Count != 0)
                    {
                        var msgsString = string.Join(",", _resultCallbacks.Select(x => $"{x.Key}"));

                        _Logger.Log()(LogSeverityEnum.Warning,
                            "The following messages IDs did not recieve a reply from Firmware board before closing it: {0}",
                            msgsString);
                    }
                }

                DeviceSN = string.Empty;

                if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                {
                    reportError("Close");
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Writes one frame and registers it as pending. responseCallback gets the ack's error
        /// code, or TIMEOUT once retries run out; resultCallback gets the matching RESULT frame. It
        /// returns quietly when the link is closed or the frame is null; other exceptions are
        /// logged and rethrown.
        /// </summary>
        public void SendMsg(FirmwareMessage sendMsg, Action<FirmwareMessage.ErrorTypes> responseCallback = null, Action<FirmwareMessage> resultCallback = null)
        {
            try
            {
                if (!IsOpen)
                {
                    _Logger.Log(LogSeverityEnum.Error, "Firmware board is not open!");
                    return;
                }

                if (sendMsg == null)
                {
                    _Logger.Log(LogSeverityEnum.Error, "There is no message to send!");
                    return;
                }

                lock (_SendLock)
                {
                    lock (_responseMessages)
                    {
                        lock (_resultCallbacks)
                        {
                            bool exists;
                            // Moves to the next ID held by neither a pending frame nor an open
                            // result callback. For example, with msgID at 65535 and ID 0 still
                            // pending, it wraps to 0, finds it taken, and settles on 1.
                            do
                            {
                                msgID++;
                                exists = _responseMessages.ContainsKey((uint)msgID) || _resultCallbacks.ContainsKey((uint)msgID);
                            } while (exists);
                        }
                    }


                    // The ID is set before ToByteArry runs, so the CRC computed over those bytes
                    // includes the new ID.
                    sendMsg.FrameID = msgID;
                    sendMsg.CRCValue = sendMsg.ComputeFrameCRC(sendMsg.ToByteArry());

                    //Timeout: If the last message was not responded in time, throw exception;
                    if (!SpinWait.SpinUntil(() => _responseMessages.Count == 0, new TimeSpan(0, 1, 0)))
                    {
                        throw new Exception("Cannot send the current message until the last one has responded(ack-ed)");
                    }

                    lock (_responseMessages)
                    {
                        // An ack that came after its waiter gave up is dropped, so it cannot
                        // release the wait for this message (sentMessageAcked is the only
                        // response callback).
                        if (responseCallback != null)
                            sentMessageAckRecieved.Reset();
                        // Writing and registering under the same lock keeps the reader thread from
                        // handling this frame's ack before the frame is in _responseMessages.
                        writeMessage(sendMsg);

                        // writeMessage only logs a failed write, so the frame is still registered
                        // and the timeout thread later resends it.
                        _responseMessages[(uint)sendMsg.FrameID] = sendMsg;

                        if (responseCallback != null)
                        {
                            lock (_responseCallbacks)
                            {
                                _responseCallbacks[(uint)sendMsg.FrameID] = responseCallback;
                            }
                        }
                    }

                    if (resultCallback != null)
                    {
                        lock (_resultCallbacks)
                        {
                            _resultCallbacks[(uint)sendMsg.FrameID] = resultCallback;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _Logger.Log("Firmware Board Exception", e);
                throw;
            }
        }

        /// <summary>
        /// Writes an already numbered frame again, with no new ID, CRC or registration.
        /// writeMessage still refreshes its TimeStamp and RetryCount, which drive the timeout
        /// thread's next decision.
        /// </summary>
        public void ReSendMsg(FirmwareMessage sendMsg)
        {
            try
            {
                if (!IsOpen)
                {
                    _Logger.Log(LogSeverityEnum.Error, "Firmware board is not open!");
                    return;
                }

                if (sendMsg == null)
                {
                    _Logger.Log(LogSeverityEnum.Error, "There is no message to send!");
                    return;
                }

                // Holding _responseMessages keeps this write from interleaving with SendMsg's
                // combined write-and-register step.
                lock (_responseMessages)
                {
                    writeMessage(sendMsg);
                }
            }
            catch (Exception e)
            {
                _Logger.Log("Firmware Board Exception", e);
                throw;
            }
        }

        #endregion

        #region Private Messaging Functions

        /// <summary>
        /// Sends the frame bytes in one FTDI call. TimeStamp and RetryCount are updated before the
        /// write, so a failed write still counts as an attempt.
        /// </summary>
        private void writeMessage(FirmwareMessage fwMsg)
        {
            byte[] msgToSend = fwMsg.ToByteArry();
            uint bytesWritten = 0;

            _Logger.Log()(LogSeverityEnum.Trace, "Message To Send Bytes: {0}", BitConverter.ToString(msgToSend));

            fwMsg.TimeStamp = DateTime.UtcNow;
            fwMsg.RetryCount++;

            ftdiStatus = theFtdiDevice.Write(msgToSend, msgToSend.Length, ref bytesWritten);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("Write");
                return;
            }

            _Logger.Log()(LogSeverityEnum.Debug, "Message Sent succsefully: {0}", fwMsg.ToString());
        }

        /// <summary>
        /// Polls for one frame. It returns null when a full header is not yet available, the start
        /// bytes do not match, a read fails or parsing throws CrcException. Once the header is
        /// good, the body is read with a single blocking Read of the declared length.
        /// </summary>
        private FirmwareMessage readMessage()
        {
            uint rxBytes = 0;

            ftdiStatus = theFtdiDevice.GetRxBytesAvailable(ref rxBytes);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                if (readErrType != ftdiStatus)
                {
                    reportError("GetRxBytesAvailable");
                    readErrType = ftdiStatus;
                }
                
                return null;
            }

            // The first successful poll after a failure logs the recovery and resets readErrType
            // to FT_OK.
            if (readErrType != FTDI.FT_STATUS.FT_OK)
            {
                _Logger.Log()(LogSeverityEnum.Error, "Board command GetRxBytesAvailable recovered. FTDI status code: '{0}'", readErrType.ToString());
                readErrType = ftdiStatus;
            }

            // Goes on only when more bytes are queued than the header still lacks. With 3 bytes
            // left over, one new byte completes the header, so at least two must be available.
            if (rxBytes <= 4 - leftOverBytes)
                return null;

            byte[] rxBuffer = new byte[4];
            uint bytesRead = 0;

            // Reads only the header bytes still missing, into the start of rxBuffer.
            ftdiStatus = theFtdiDevice.Read(rxBuffer, 4 - leftOverBytes, ref bytesRead);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("Read");
                return null;
            }

            _Logger.Log()(LogSeverityEnum.Trace, "Message Received Bytes: {0}", BitConverter.ToString(rxBuffer, 0, 4 - (int)leftOverBytes));

            if (bytesRead + leftOverBytes != 4)
            {
                _Logger.Log()(LogSeverityEnum.Error, "Read only {0} bytes for a Header Info. {1} bytes were declared available!!",
                    bytesRead, 4 - leftOverBytes);
                return null;
            }

            // Puts the leftover bytes in front of the new ones; for example, leftovers A B C plus
            // new byte D give the header A B C D.
            if (leftOverBytes != 0)
            {
                byte[] finalBuffer = new byte[4];

                int i;

                for (i = 0; i < leftOverBytes; i++)
                    finalBuffer[i] = leftOverBuffer[i];

                for (int j = 0; j < (4 - leftOverBytes); j++)
                    finalBuffer[i++] = rxBuffer[j];

                Array.Copy(finalBuffer, rxBuffer, 4);
            }

            // On a bad start sequence, one byte is dropped if the first is wrong, or two if only
            // the second is wrong. The remaining bytes wait in leftOverBuffer and are tried as the
            // start of the next header.
            if (rxBuffer[0] != FirmwareMessage.HEADER_1 || rxBuffer[1] != FirmwareMessage.HEADER_2)
            {
                if (rxBuffer[0] != FirmwareMessage.HEADER_1)
                {
                    _Logger.Log()(LogSeverityEnum.Error, "Message corrupted. Discarding byte: 0x{0:X2}", rxBuffer[0]);
                    Array.Copy(rxBuffer, 1, leftOverBuffer, 0, 3);
                    leftOverBytes = 3;
                }
                else
                {
                    _Logger.Log()(LogSeverityEnum.Error, "Message corrupted. Discarding bytes: 0x{0:X2} 0x{1:X2}", rxBuffer[0], rxBuffer[1]);
                    Array.Copy(rxBuffer, 2, leftOverBuffer, 0, 2);
                    leftOverBytes = 2;
                }

                return null;
            }

            // Header matched, so any leftover bytes have been used up.
            leftOverBytes = 0;

            uint remainingBytes = BitConverter.ToUInt16(rxBuffer, 2) + (uint)2; //since this fw msg doesn't contain the start bytes.

            if (remainingBytes == 0)
            {
                _Logger.Log(LogSeverityEnum.Error, "Zero-length message!!!");
                return null;
            }

            // A length field of 10 gives a 12-byte body read. BitConverter reads that field in the
            // machine's byte order.
            byte[] msgBuffer = new byte[remainingBytes];

            ftdiStatus = theFtdiDevice.Read(msgBuffer, remainingBytes, ref bytesRead);

            _Logger.Log()(LogSeverityEnum.Trace, "Message Received Bytes: {0}", BitConverter.ToString(msgBuffer));

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("Read");
                return null;
            }

            FirmwareMessage rxMsg;

            try
            {
                // Parsing happens in the FirmwareMessage constructor; a CrcException from it is
                // logged and the frame is dropped.
                rxMsg = new FirmwareMessage(msgBuffer);
            }
            catch (CrcException e)
            {
                _Logger.Log(LogSeverityEnum.Error, e.Message);
                return null;
            }

            rxMsg.TimeStamp = DateTime.UtcNow;
            rxMsg.RetryCount = 0;

            _Logger.Log()(LogSeverityEnum.Debug, "Message Recieved successfully: {0}", rxMsg.ToString());

            return rxMsg;
        }

        /// <summary>
        /// Runs on its own thread until the link closes or a newer Open bumps openGeneration. It
        /// pauses through ThreadUtils.Delay only when no frame was read, so frames that arrive back
        /// to back are drained without delay. Callbacks and CryoutRecieved handlers run on this
        /// thread.
        /// </summary>
        private void readMessageLoop(int generation)
        {
            while (IsOpen && generation == openGeneration)
            {
                FirmwareMessage rxMsg = readMessage();

                if (rxMsg == null)
                {
                    ThreadUtils.Delay();
                    continue;
                }

                _Logger.Log()(LogSeverityEnum.Trace, "Message Recieved {0}", rxMsg.ToString());

                switch (rxMsg.FrameType)
                {
                    // Frames the board starts by itself are raised through CryoutRecieved and
                    // logged; pending state is not touched.
                    case FirmwareMessage.FrameTypes.LAUNCH_RESPONSE_RESULT:
                    case FirmwareMessage.FrameTypes.LAUNCH_RESPONSE:

                        CryoutRecieved?.Invoke(new CryoutEventArgs { fwMsg = rxMsg });
                        _Logger.Log()(LogSeverityEnum.Warning, "This is a message initiated from the Firmware Board side. Full Message: {0}", rxMsg.ToString());
                        break;

                    // An OK ack clears the pending frame. An error ack leaves it pending, so the
                    // timeout thread may still resend it, but the ack callback fires once with the
                    // error and is removed either way.
                    case FirmwareMessage.FrameTypes.RESPONSE:

                        lock (_responseMessages)
                        {
                            if (_responseMessages.ContainsKey(rxMsg.FrameID))
                            {
                                if (rxMsg.ErrorCode == FirmwareMessage.ErrorTypes.OK)
                                {
                                    _Logger.Log()(LogSeverityEnum.Debug, "Message with Id: {0} was responded!", rxMsg.FrameID);
                                    _responseMessages.Remove(rxMsg.FrameID);
                                }
                                else
                                    _Logger.Log()(LogSeverityEnum.Warning, "Message with Id: {0} was responded with error {1}! Full Message: {2}",
                                        rxMsg.FrameID, rxMsg.ErrorCode.Value.ToString("G"), rxMsg.ToString());

                                lock (_responseCallbacks)
                                {
                                    if (_responseCallbacks.ContainsKey(rxMsg.FrameID))
                                    {
                                        _responseCallbacks[rxMsg.FrameID](rxMsg.ErrorCode.Value);
                                        _responseCallbacks.Remove(rxMsg.FrameID);
                                    }
                                }
                            }
                            else
                            {
                                _Logger.Log()(LogSeverityEnum.Warning,
                                    "Message with Id: {0} is not in the list of messages sent! Full Message: {1}",
                                    rxMsg.FrameID, rxMsg.ToString());
                            }
                        }

                        break;

                    // RESULT frames are matched only against result callbacks, whether or not the
                    // ack has arrived; a RESULT with no registered callback is dropped without a
                    // log entry.
                    case FirmwareMessage.FrameTypes.RESULT:

                        lock (_resultCallbacks)
                        {
                            if (_resultCallbacks.ContainsKey(rxMsg.FrameID))
                            {
                                _resultCallbacks[rxMsg.FrameID](rxMsg);
                                _resultCallbacks.Remove(rxMsg.FrameID);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Runs on its own thread with the same stop rule as readMessageLoop, scanning the pending
        /// frames and pausing with ThreadUtils.Delay(5) between scans.
        /// </summary>
        private void checkMgTimeoutLoop(int generation)
        {
            while (IsOpen && generation == openGeneration)
            {
                lock (_responseMessages)
                {
                    // Loops over a copy because entries are removed during the loop.
                    foreach (KeyValuePair<uint, FirmwareMessage> kvp in _responseMessages.ToArray())
                    {
                        // A frame is late once more than tsCommandTimeOut has passed since its
                        // latest write, which writeMessage stamps.
                        if (DateTime.UtcNow > kvp.Value.TimeStamp.Add(tsCommandTimeOut))
                        {
                            // Worked case, with RetryCount 0 before the first write: writes leave
                            // it at 1, 2 and 3. Timeouts at 1 and 2 trigger resends, and the
                            // timeout at 3 abandons the frame, about 45 s after the first write.
                            if (kvp.Value.RetryCount <= MAX_RETRIES)
                            {
                                _Logger.Log()(LogSeverityEnum.Warning, "Message with Id: {0} timed-out @ attempt {1}! Re-Send it! Full Message: {2}",
                                    kvp.Value.FrameID, kvp.Value.RetryCount, kvp.Value.ToString());

                                //try to reopen and reinitialize FTDI//Rx Queue if timing out too often.

                                if (ftdiStatus == FTDI.FT_STATUS.FT_IO_ERROR)
                                {
                                    // On an FT_IO_ERROR from the last FTDI call, the link is
                                    // reopened instead of resent. The serial number is copied
                                    // because Close empties DeviceSN. Close, reentering the lock
                                    // this thread holds, makes IsOpen false, so this loop ends and
                                    // Open starts new threads under a new generation.
                                    var tmpDeviceSN = DeviceSN;
                                    var tmpBordID = BoardID;

                                    Close();

                                    Task.Factory.StartNew(() => Open(tmpDeviceSN, tmpBordID));

                                    break;
                                }

                                // ReSendMsg reenters the _responseMessages lock this thread
                                // already holds, rewrites the frame, and bumps its RetryCount and
                                // TimeStamp.
                                ReSendMsg(kvp.Value);
                            }
                            else
                            {
                                _Logger.Log()(LogSeverityEnum.Warning, "Message with Id: {0} timed-out {1} times! (including all retries)",
                                    kvp.Value.FrameID, kvp.Value.RetryCount);

                                // Abandoned: the frame leaves the pending set, and its ack
                                // callback, if still registered, gets TIMEOUT. That callback is
                                // what releases a caller blocked on sentMessageAckRecieved.
                                _responseMessages.Remove(kvp.Key);

                                lock (_responseCallbacks)
                                {
                                    if (_responseCallbacks.ContainsKey(kvp.Key))
                                    {
                                        _responseCallbacks[kvp.Key](FirmwareMessage.ErrorTypes.TIMEOUT);
                                        _responseCallbacks.Remove(kvp.Key);
                                    }
                                }
                            }
                        }
                    }
                }

                ThreadUtils.Delay(5);
            }
        }

        #endregion

        #region Board Callbacks

        /// <summary>
        /// Raised synchronously on the reader thread, so no further frames are read while a handler
        /// runs.
        /// </summary>
        public event CryoutDelegate CryoutRecieved;

        /// <summary>
        /// Ack callback for blocking callers. It stores the code before signalling, so the thread
        /// released by Set reads the matching lastErrorCode.
        /// </summary>
        private void sentMessageAcked(FirmwareMessage.ErrorTypes responseCode)
        {
            lastErrorCode = responseCode;
            sentMessageAckRecieved.Set();
        }

        #endregion

        #region Private Support Methods

        private void reportError(string functionName)
        {
            reportError(functionName, ftdiStatus);
        }

        /// <summary>
        /// The parameter hides the field, so the one-argument overload passes the field's current
        /// value.
        /// </summary>
        private void reportError(string functionName, FTDI.FT_STATUS ftdiStatus)
        {
            _Logger.Log()(LogSeverityEnum.Error, errMsg, functionName, ftdiStatus.ToString());
        }


        private void readEEPROM()
        {
            FTDI.FT_DEVICE theDevice = FTDI.FT_DEVICE.FT_DEVICE_BM;

            theFtdiDevice.GetDeviceType(ref theDevice);

            if (theDevice != FTDI.FT_DEVICE.FT_DEVICE_232H)
                _Logger.Log(LogSeverityEnum.Warning, "The selected device is NOT an 232H type device!");

            FTDI.FT232H_EEPROM_STRUCTURE EE_data = new FTDI.FT232H_EEPROM_STRUCTURE();

            ftdiStatus = theFtdiDevice.ReadFT232HEEPROM(EE_data);

            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                reportError("ReadEEPROM");
            }
        }

        #endregion

        #region Device Programming (BootLoad) Methods

        /// <summary>
        /// Boot loads the firmware
        /// </summary>
        /// <param name="file">firmware file in binary flash image format</param>
        /// <param name="address">address of the firmware</param>
        /// <returns>true if successful</returns>
        public bool BootLoad(string file, ulong address)
        {
            // Sequence: check the image CRC, send two init frames 5 s apart with each ack due
            // within 2010 ms, then send the whole file as 512-byte data frames. Any failure or
            // exception returns false, and a null or empty path skips everything and returns true.
            // Jump is a separate call.
            const int BootLoadLoopTimeoutMs = 2000;

            if (!String.IsNullOrEmpty(file))
            {
                FileInfo fileInfo = new FileInfo(file);

                if (!fileInfo.Exists)
                {
                    _Logger.Log()(LogSeverityEnum.Warning, "File {0} does not exist", file);
                    return false;
                }

                #region BootLoad

                try
                {
                    byte[] firmwareBin = File.ReadAllBytes(fileInfo.FullName);
                    
                    // The last two bytes of the file hold a CRC over all the bytes before them,
                    // read in the machine's byte order.
                    ushort computedCrc = CRC.crcSlow(firmwareBin, firmwareBin.Length - 2);
                    ushort fromFileCrc = BitConverter.ToUInt16(firmwareBin, firmwareBin.Length - 2);

                    if (fromFileCrc != computedCrc)
                        throw new CrcException(
                            Str.SafeFmt("CRC of the file file is: 0x{0:X}, while the computed CRC is: 0x{1}", fromFileCrc, computedCrc));

                    // send init and wait for ack/error              
                    bootLoadInit(address, (ulong) fileInfo.Length);

                    // Released by the init frame's ack through sentMessageAcked. The 2010 ms limit
                    // is far shorter than the timeout thread's 15 s resend interval, so a lost ack
                    // ends the boot load here.
                    if (!sentMessageAckRecieved.WaitOne(BootLoadLoopTimeoutMs + 10))
                    {
                        _Logger.Log()(LogSeverityEnum.Warning, "bootLoadInit timeout after {0} ms",
                            BootLoadLoopTimeoutMs);

                        return false;
                    }

                    if (lastErrorCode != FirmwareMessage.ErrorTypes.OK)
                    {
                        _Logger.Log()(LogSeverityEnum.Warning, "bootLoadInit returned error {0}", lastErrorCode);
                        return false;
                    }

                    // wait for booloader to repond
                    ThreadUtils.Delay(tsDelayBootLoadFromInit);

                    // send 2nd init after load is done
                    bootLoadInit(address, (ulong) fileInfo.Length);

                    if (!sentMessageAckRecieved.WaitOne(BootLoadLoopTimeoutMs + 10))
                    {
                        _Logger.Log()(LogSeverityEnum.Warning, "bootLoadInit timeout after {0} ms",
                            BootLoadLoopTimeoutMs);

                        return false;
                    }

                    if (lastErrorCode != FirmwareMessage.ErrorTypes.OK)
                    {
                        _Logger.Log()(LogSeverityEnum.Warning, "bootLoadInit returned error {0}", lastErrorCode);
                        return false;
                    }

                    // Sends the whole file, CRC trailer included, in 512-byte chunks numbered from
                    // 0. For example, a 1300-byte file goes as chunks 0 and 1 of 512 bytes and
                    // chunk 2 of 276 bytes.
                    byte[] buffer = new byte[512];

                    uint dataloop_index = 0;

                    for (int dataread = 0; dataread < firmwareBin.Length; dataread += 512)
                    {
                        // The final partial chunk gets its own exact-size array, so bytes from the
                        // previous chunk left in the reused buffer are not sent.
                        if (firmwareBin.Length - dataread < 512)
                        {
                            byte[] bufferLeftOver = new ArraySegment<byte>(firmwareBin, dataread,
                                firmwareBin.Length - dataread).ToArray();

                            if (!bootLoadDataLoop(dataloop_index, bufferLeftOver))
                                return false;
                        }
                        else
                        {
                            Array.Copy(firmwareBin, dataread, buffer, 0, 512);

                            if (!bootLoadDataLoop(dataloop_index, buffer))
                                return false;
                        }

                        dataloop_index++;
                    }
                }
                catch (Exception e)
                {
                    _Logger.Log("Boot load encountered an exception: ", e);
                    return false;
                }

                #endregion
            }

            return true;
        }

        /// <summary>
        /// Jump after the bootload is complete
        /// </summary>
        /// <param name="jumpAddr">Address to jump,typically the boot loaded firmware address</param>
        /// <returns></returns>
        public bool Jump(ulong jumpAddr)
        {
            // Sends the jump frame and waits 1010 ms for its ack; a missing ack, an error code or
            // an exception all return false.
            const int attemptTimeoutMs = 1000;

            try
            {
                //for jump, we need to wait for the request to be ack-ed.
                bootLoadJump(jumpAddr);

                if (!sentMessageAckRecieved.WaitOne(attemptTimeoutMs + 10))
                {
                    _Logger.Log()(LogSeverityEnum.Warning, "bootLoadInit timeout after {0} ms",
                        attemptTimeoutMs);

                    return false;
                }

                if (lastErrorCode != FirmwareMessage.ErrorTypes.OK)
                {
                    _Logger.Log()(LogSeverityEnum.Warning, "bootLoadInit returned error {0}", lastErrorCode);
                    return false;
                }
            }
            catch (Exception e)
            {
                _Logger.Log("Boot load encountered an exception: ", e);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Iteration of the bootload initiation
        /// </summary>
        /// <param name="address">address of the firmware to be boot loaded</param>
        /// <param name="dataSize">size of the data file</param>
        private void bootLoadInit(ulong address, ulong dataSize)
        {
            // The payload is 16 bytes: the address, then the data size, each written by
            // BinaryWriter as an 8-byte little-endian value.
            byte[] initData;

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter sw = new BinaryWriter(ms))
                {
                    sw.Write(address);
                    sw.Write(dataSize);

                    initData = ms.ToArray();
                }
            }

            FirmwareMessage fwBootLoadInitMsg = new FirmwareMessage(FirmwareMessage.FrameTypes.SINGLE_ACK, BoardID,
                BOOT_LOAD_INIT, initData);

            // SINGLE_ACK frame whose ack goes to sentMessageAcked; the caller waits on
            // sentMessageAckRecieved.
            SendMsg(fwBootLoadInitMsg, sentMessageAcked, null);
        }

        /// <summary>
        /// Iteration of the data loop during bootloading
        /// </summary>
        /// <param name="index">data point index to be programmed</param>
        /// <param name="dataChunk">collection of data points</param>
        private bool bootLoadDataLoop(uint index, byte[] dataChunk)
        {
            // The payload is the 4-byte little-endian chunk index followed by the raw chunk bytes,
            // with no length prefix.
            byte[] initData;

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter sw = new BinaryWriter(ms))
                {
                    sw.Write(index);
                    sw.Write(dataChunk);

                    initData = ms.ToArray();
                }
            }

            int BootLoadLoopTimeoutMs = 1000;

            // Local event for this chunk's RESULT frame, set by the result callback registered
            // through SendMsg.
            ManualResetEvent waitResult = new ManualResetEvent(false);
            FirmwareMessage resultMsg = null;

            FirmwareMessage fwBootLoadDataMsg = new FirmwareMessage(FirmwareMessage.FrameTypes.SINGLE_ACK, BoardID,
                BOOT_LOAD_DATALOOP, initData);

            SendMsg(fwBootLoadDataMsg, sentMessageAcked, resultCallback: (msg) =>
            {
                resultMsg = msg;
                waitResult.Set();
            });

            // Waits with no time limit for the ack callback. If the ack came back as TIMEOUT from
            // the timeout thread, waitResult is set, so the next wait ends at once with resultMsg
            // still null and the chunk fails.
            if (!sentMessageAckRecieved.WaitOne() || lastErrorCode == FirmwareMessage.ErrorTypes.TIMEOUT)
            {
                _Logger.Log(LogSeverityEnum.Warning, "BootLoad Data Loop - response from board timed-out!");
                waitResult.Set();
            }
            
            // Other ack error codes do not stop the chunk here; it then succeeds or fails on its
            // RESULT frame arriving within 1010 ms.
            if (!waitResult.WaitOne(BootLoadLoopTimeoutMs + 10))
            {
                _Logger.Log(LogSeverityEnum.Warning, "BootLoad Data Loop - result from board timed-out!");

                return false;
            }

            if (resultMsg == null)
                return false;
            
            // The first byte of the RESULT parameters is the board's status; any value other than
            // 0 fails the chunk.
            using (MemoryStream ms = new MemoryStream(resultMsg.OptionalParameters))
            {
                using (BinaryReader sr = new BinaryReader(ms))
                {
                    byte status = sr.ReadByte();

                    if (status != 0)
                    {
                        _Logger.Log()(LogSeverityEnum.Warning, "BootLoad Data Loop - Firmware responded with status: {0}!",
                            status);

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Iteration of jump after the bootload is completed
        /// </summary>
        /// <param name="jumpAddr">Address to jump, typically the boot loaded firmware address</param>
        private void bootLoadJump(ulong jumpAddr)
        {
            // The payload is the 8-byte little-endian jump address.
            byte[] initData;

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter sw = new BinaryWriter(ms))
                {
                    sw.Write(jumpAddr);
                    initData = ms.ToArray();
                }
            }

            FirmwareMessage fwBootLoadJumpMsg = new FirmwareMessage(FirmwareMessage.FrameTypes.SINGLE_ACK, BoardID,
                BOOT_LOAD_JUMP, initData);

            SendMsg(fwBootLoadJumpMsg, sentMessageAcked, null);
        }


        /// <summary>
        /// Send GetBoardandFWInfo message to the board, also update the object properties as well
        /// </summary>
        public void GetBoardandFWInfo()
        {
            // Cleared first, so a failed query leaves GetBoardID and BoardVersion null, which Open
            // treats as failure, and leaves FirmwareVersion as an empty Version.
            GetBoardID = null;
            BoardVersion = null;
            FirmwareVersion = new Version();

            int LoopTimeoutMs = 1000;

            FirmwareMessage resultMsg = null;

            ManualResetEvent waitResult = new ManualResetEvent(false);

            byte[] initData;

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter sw = new BinaryWriter(ms))
                {
                    sw.Write(LoopTimeoutMs);

                    initData = ms.ToArray();
                }
            }

            // MULTI_ACK frame with no payload; its RESULT frame carries the board data parsed
            // below.
            FirmwareMessage fwGetBoardInfoMsg = new FirmwareMessage(FirmwareMessage.FrameTypes.MULTI_ACK, BoardID,
                GET_BOARD_FW_VERSION, null);

            SendMsg(fwGetBoardInfoMsg, sentMessageAcked, resultCallback: (msg) =>
            {
                resultMsg = msg;
                waitResult.Set();
            });

            // As in bootLoadDataLoop, an ack TIMEOUT releases the result wait early with resultMsg
            // null. Otherwise the result may take up to 11010 ms (1000 + 10000 + 10).
            if (!sentMessageAckRecieved.WaitOne() || lastErrorCode == FirmwareMessage.ErrorTypes.TIMEOUT)
            {
                _Logger.Log(LogSeverityEnum.Warning, "Get Board ID and Version - response from board timed-out!");
                waitResult.Set();
            }

            if (!waitResult.WaitOne(LoopTimeoutMs + 10000) )
            {
                _Logger.Log(LogSeverityEnum.Warning, "Get Board ID and Version - result from board timed-out!");

                return;
            }

            if (resultMsg == null)
                return;

            using (MemoryStream ms = new MemoryStream(resultMsg.OptionalParameters))
            {
                using (BinaryReader sr = new BinaryReader(ms))
                {
                    // Result layout: a board ID byte, a board version byte, then three bytes used
                    // as the major, minor and build of FirmwareVersion. With fewer than five
                    // bytes, BinaryReader throws EndOfStreamException out of this method.
                    GetBoardID = sr.ReadByte();
                    BoardVersion = sr.ReadByte();
                    FirmwareVersion = new Version(sr.ReadByte(), sr.ReadByte(), sr.ReadByte());
                }
            }
        }
        #endregion
    }
}
