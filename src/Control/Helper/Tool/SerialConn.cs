/*
 * Wraps a System.IO.Ports.SerialPort and shares one wrapper per port name through the static
 * _PortDict. GetSerialConn fills that registry by configuring, opening and registering an instance
 * on first request. Replies arrive in two ways. Synchronous calls write and then read under
 * _InstanceLockObj. On the callback path, SetCallbackInfo stores a delegate and a deadline,
 * SendCommand marks the port busy, and the DataReceived handler gathers chunks until the length or
 * deadline is reached, then invokes the delegate and calls Reset. Close and Dispose remove the
 * wrapper from the registry, so a later GetSerialConn builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
namespace BelteVik.Control.Helper.Tool
{
    public class SerialConn : IDisposable
    {
        #region Disposable
        protected virtual void Dispose(bool disposing)
        {

            // disposedValue makes a second Dispose call do nothing.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // The instance leaves the shared dictionary, so the next GetSerialConn for this
                    // name creates a new one. The port is only closed and released when it is open;
                    // a closed port keeps its reference.
                    if (_SerialPort != null)
                    {
                        _PortDict.Remove(_SerialPort.PortName);
                        if (_SerialPort.IsOpen)
                        {
                            _SerialPort.Close();
                            _SerialPort = null;
                        }
                    }
                }
                this.disposedValue = true;
            }

        }
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion

        #region Public the properties of SerialPort 
        /// <summary>
        /// These properties return defaults (empty string, 0, None) once Close has set _SerialPort
        /// to null, instead of throwing.
        /// </summary>
        public string PortName { get { return _SerialPort == null ? string.Empty : _SerialPort.PortName; } }
        public int BaudRate { get { return _SerialPort == null ? 0 : _SerialPort.BaudRate; } }
        public Parity Parity { get { return _SerialPort == null ? Parity.None : _SerialPort.Parity; } }
        public int DataBits { get { return _SerialPort == null ? 0 : _SerialPort.DataBits; } }
        public StopBits StopBits { get { return _SerialPort == null ? StopBits.None : _SerialPort.StopBits; } }
        public string NewLine { get { return _SerialPort == null ? string.Empty : _SerialPort.NewLine; } }
        #endregion

        #region Public accessor properties available to users of SerialCommChannels.
        /// <summary>
        /// Indicates whether the serial port is open.
        /// </summary>
        ///
        public virtual Boolean IsOpen { get { return _SerialPort != null && _SerialPort.IsOpen; } }

        /// <summary>
        /// The expected number of characters for the reply for the current outstanding call.
        /// </summary>
        ///
        public int ExpectedNumBytes { get; protected set; }

        /// <summary>
        /// The expected ExpirationDT for the reply for the current outstanding call.
        /// </summary>
        ///
        public DateTime ExpectedReplyExpirationDT { get; protected set; }

        /// <summary>
        /// Indicates whether the port is available (not busy) to the next command.
        /// </summary>
        ///
        public bool IsBusy { get; protected set; }
        #endregion

        #region Public method to get-and-create or return reference to already existing instance corresponding to the input port
        /// <summary>
        /// Validates the name, then returns the registered wrapper or creates one with default
        /// settings: 9600 baud, 8N1 and "\r" as the line end. The whole check-and-add runs under
        /// _StaticLockObj, so two callers asking for the same new port get one instance. Throws if
        /// the name is neither a listed port nor an existing file.
        /// </summary>
        public static SerialConn GetSerialConn(string portNameIn)
        {
            lock (_StaticLockObj)
            {
                if (!checkPortName(portNameIn))
                {
                    var msg = String.Format("Serial Port {0} does not exist on your computer", portNameIn);
                    throw new Exception(msg);
                }
                else
                {
                    if (!_PortDict.ContainsKey(portNameIn))
                    {
                        SerialConn theSerialConn = new SerialConn();
                        // configure runs before initialize because the port must exist and carry
                        // its settings before Open. Registration follows Open, so a port that
                        // fails to open leaves no entry.
                        theSerialConn.configure(portNameIn);
                        theSerialConn.initialize();
                        _PortDict.Add(portNameIn, theSerialConn);
                    }
                    return _PortDict[portNameIn];
                }
            }
        }
        /// <summary>
        /// If a wrapper for spIn.PortName is already registered, it is returned as is. spIn's baud
        /// rate and other settings are then ignored, and spIn itself is never opened.
        /// </summary>
        public static SerialConn GetSerialConn(SerialPort spIn)
        {
            lock (_StaticLockObj)
            {
                Trace.WriteLine(string.Format("开始连接串口：{0}:{1}", spIn.PortName, spIn.BaudRate));
                if (!checkPortName(spIn.PortName))
                {
                    var msg = String.Format("Serial Port {0} does not exist on your computer", spIn.PortName);
                    throw new Exception(msg);
                }
                else
                {
                    if (!_PortDict.ContainsKey(spIn.PortName))
                    {
                        SerialConn theSerialConn = new SerialConn();
                        // The caller's SerialPort object is adopted as is and opened by
                        // initialize; Close later disposes it.
                        theSerialConn.configure(spIn);
                        theSerialConn.initialize();
                        _PortDict.Add(spIn.PortName, theSerialConn);
                    }
                    return _PortDict[spIn.PortName];
                }
            }
        }
        #endregion

        #region Public instance methods
        /// <summary>
        /// Arms the callback path and must come before SendCommand: without a delegate, SendCommand
        /// leaves IsBusy false and DataReceived ignores the reply. Reset clears the delegate after
        /// each reply, so it has to be set again for every command.
        /// </summary>
        public void SetCallbackInfo(DataReplyDelegate del, Int32 expectedNumBytes = 0, int? timeoutMS = null)
        {
            this.CallbackDataReplyDelegate = del;
            // The NewLine length is added because the gathered reply includes its terminator.
            // Example: expectedNumBytes 5 with NewLine "\r" gives 6. With the default of 0 the
            // target is 1, so the first chunk already satisfies the length test.
            this.ExpectedNumBytes = expectedNumBytes + this.NewLine.Length;
            var theTimeoutDT = DateTime.UtcNow;
            // With timeoutMS null the deadline is the current time, so it has passed by the first
            // DataReceived and the first chunk completes the reply. With 500, the deadline is now
            // plus 500 ms.
            if (timeoutMS != null)
            {
                theTimeoutDT = theTimeoutDT.AddMilliseconds((double)timeoutMS);
            }
            this.ExpectedReplyExpirationDT = theTimeoutDT;
        }

        public void SendCommand(string cmd)
        {
            lock (_InstanceLockObj)
            {
                // A carriage return is appended whatever NewLine is set to, and Write adds no
                // further terminator.
                cmd = cmd + "\r";
                if (this.IsBusy)
                {
                    var msg = String.Format("Attempted to send command to busy port {0}", this.PortName);
                    throw new Exception(msg);
                }
                else
                {
                    // only set IsBusy when we know there is a reply.
                    if (this.CallbackDataReplyDelegate != null)
                        this.IsBusy = true;
                    // IsBusy is set before Write. If Write throws, the port stays busy and every
                    // later send throws until Reset is called.
                    _SerialPort.Write(cmd);
                }
            }
        }

        /// <summary>
        /// Sends the bytes unchanged, with no terminator.
        /// </summary>
        public void SendCommand(byte[] cmd)
        {
            lock (_InstanceLockObj)
            {
                if (this.IsBusy)
                {
                    var msg = String.Format("Attempted to send command to busy port {0}", this.PortName);
                    throw new Exception(msg);
                }
                else
                {
                    // only set IsBusy when we know there is a reply.
                    if (this.CallbackDataReplyDelegate != null)
                        this.IsBusy = true;
                    _SerialPort.Write(cmd, 0, cmd.Length);
                }
            }
        }

        /// <summary>
        /// Appends "\r" like SendCommand, then blocks in ReadLine until NewLine arrives or
        /// ReadTimeout expires, and returns the line without its terminator.
        /// </summary>
        public string SendCommandGetLine(string cmd)
        {
            lock (_InstanceLockObj)
            {
                cmd = cmd + "\r";
                if (this.IsBusy)
                {
                    var msg = String.Format("Attempted to send command to busy port {0}", this.PortName);
                    throw new Exception(msg);
                }
                else
                {
                    // only set IsBusy when we know there is a reply.
                    if (this.CallbackDataReplyDelegate != null)
                        this.IsBusy = true;
                    _SerialPort.Write(cmd);
                    return _SerialPort.ReadLine();
                }
            }
        }

        /// <summary>
        /// Clears both buffers, the gathered reply and the callback so the port accepts the next
        /// command.
        /// </summary>
        public void Reset()
        {
            _SerialPort.DiscardInBuffer();
            _SerialPort.DiscardOutBuffer();
            _CurrentReply.Clear();
            this.CallbackDataReplyDelegate = null;
            this.IsBusy = false;

        }

        /// <summary>
        /// Tries every port at each of the listed baud rates. Each try closes the port's shared
        /// instance (the one left by the previous rate's probe), so dev.Detect opens the port anew
        /// at this rate with its own settings.
        /// </summary>
        public static bool AutoDetect(BelteVik.Control.Interface.IDetectable dev, out string portname, out int baudrate)
        {
            portname = string.Empty;
            baudrate = 0;
            string[] PortsArr = SerialPort.GetPortNames();
            // Rates are tried in this order for each port. The first port and rate for which
            // dev.Detect returns true are returned; a false result leaves portname empty and
            // baudrate 0.
            int[] BaudRateArr = new int[] { 9600, 19200, 56000, 115200 };
            foreach (string port in PortsArr)
            {
                foreach (int baud in BaudRateArr)
                {
                    SerialPort serial = new SerialPort(port, baud, Parity.None, 8, StopBits.One);
                    // An exception from opening a busy or missing port passes out of AutoDetect
                    // and ends the search.
                    SerialConn sc = SerialConn.GetSerialConn(serial);
                    sc.Close();
                    if (dev.Detect(port, baud))
                    {
                        portname = port;
                        baudrate = baud;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Acts only when this wrapper's port is registered. It then unsubscribes the handler,
        /// disposes the port and sets _SerialPort to null. After that IsOpen is false, and methods
        /// that touch _SerialPort throw NullReferenceException.
        /// </summary>
        public void Close()
        {
            if (_PortDict != null && _SerialPort!= null && _PortDict.Keys.Contains(_SerialPort.PortName))
            {
                _PortDict.Remove(_SerialPort.PortName);
                _SerialPort.DiscardInBuffer();
                _SerialPort.DiscardOutBuffer();
                _SerialPort.DataReceived -= _SerialPort_DataReceived;
                _SerialPort.Dispose();
                _SerialPort = null;
            }
        }
        #endregion


        #region Private instance methods

        /// <summary>
        /// Clears both buffers so a stale reply is not read, sends the text plus NewLine, and
        /// blocks for one line. If ReadTimeout expires, SerialPort raises TimeoutException.
        /// </summary>
        private string writeAndReadLine(string contentIn)
        {
            lock (_InstanceLockObj)
            {
                _SerialPort.DiscardOutBuffer();
                _SerialPort.DiscardInBuffer();
                _SerialPort.WriteLine(contentIn);
                return _SerialPort.ReadLine();
            }
        }
        /// <summary>
        /// Same as writeAndReadLine, but reads two lines and joins them with nothing between.
        /// </summary>
        private string writeAndRead2Line(string contentIn)
        {
            lock (_InstanceLockObj)
            {
                _SerialPort.DiscardOutBuffer();
                _SerialPort.DiscardInBuffer();
                _SerialPort.WriteLine(contentIn);
                string rev1 = _SerialPort.ReadLine();
                string rev2 = _SerialPort.ReadLine();
                return rev1 + rev2;
            }
        }

        /// <summary>
        /// Sends contentIn without adding a terminator and joins two reply lines with "-", so "OK"
        /// and "12" give "OK-12". The loop runs while numAttempts &lt;= numRetries, so numRetries 2
        /// allows 3 attempts. Any exception waits 100 ms and retries, and null is returned when all
        /// attempts fail.
        /// </summary>
        public string WriteAndRead2Line(string contentIn, int timeOut, int numRetries)
        {
            string result = null;
            var numAttempts = 0;
            do
            {
                try
                {
                    lock (_InstanceLockObj)
                    {
                        numAttempts++;
                        _SerialPort.DiscardInBuffer();
                        _SerialPort.DiscardOutBuffer();
                        // These timeouts stay set on the port after the call and apply to later
                        // reads that do not set their own.
                        _SerialPort.ReadTimeout = timeOut;
                        _SerialPort.WriteTimeout = timeOut;
                        _SerialPort.Write(contentIn);
                        result = _SerialPort.ReadLine();
                        result += "-";
                        result += _SerialPort.ReadLine();
                    }
                }
                catch (Exception e)
                {
                    System.Threading.Thread.Sleep(100);
                    result = null;
                    continue;
                }
                break;
            } while (numAttempts <= numRetries);
            return result;
        }

        /// <summary>
        /// Takes no lock and does not wait. ReadExisting returns only what is already buffered,
        /// which can be empty right after the write.
        /// </summary>
        private string writeAndReadAll(byte[] contentIn, int len)
        {
            _SerialPort.Write(contentIn, 0, len);
            return _SerialPort.ReadExisting();
        }
        private string writeAndReadAll(byte[] contentIn, int len, int timeout_ms)
        {

            lock (_InstanceLockObj)
            {
                _SerialPort.DiscardOutBuffer();
                _SerialPort.DiscardInBuffer();
                _SerialPort.Write(contentIn, 0, len);
                // Polls every 1 ms until at least one byte is buffered, then returns everything
                // present at that moment, which may be only part of the reply. If no byte arrives
                // by the deadline, TimeoutException is thrown.
                var timeout = DateTime.UtcNow.AddMilliseconds(timeout_ms);
                while (true)
                {
                    if (DateTime.UtcNow > timeout)
                        throw new TimeoutException("Get ReadExisting Timeout");
                    System.Threading.Thread.Sleep(1);
                    if (_SerialPort.BytesToRead > 0)
                        break;
                }
                return _SerialPort.ReadExisting();
            }

        }
        /// <summary>
        /// Makes up to attempts tries and retries only on TimeoutException; other exceptions pass
        /// straight out. When every try times out, attempts greater than 1 gives a plain Exception
        /// and otherwise the last TimeoutException is thrown. With attempts 0, the TimeoutException
        /// created at the start is thrown.
        /// </summary>
        public string WriteAndReadLine(string contentIn,int attempts =1)
        {
            TimeoutException exResult = new TimeoutException();
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    return writeAndReadLine(contentIn);
                }
                catch (TimeoutException ex)
                {
                    exResult = ex;
                    continue;
                }
            }
            if (attempts > 1) throw new Exception("too many Exception");
            throw exResult;
        }

        /// <summary>
        /// Same retry rule as WriteAndReadLine, using the read that does not wait.
        /// </summary>
        public string WriteAndReadAll(byte[] content, int len, int attempts =1)
        {
            TimeoutException exResult = new TimeoutException();
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    return writeAndReadAll(content, len);
                }
                catch (TimeoutException ex)
                {
                    exResult = ex;
                    continue;
                }
            }
            if (attempts > 1) throw new Exception("too many attemps");
            throw exResult;
        }
        public string WriteAndReadAll(byte[] content, int len,int timeout_ms,int attempts=1)
        {
            TimeoutException exResult = new TimeoutException();
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    return writeAndReadAll(content, len,timeout_ms);
                }
                catch (TimeoutException ex)
                {
                    exResult = ex;
                    continue;
                }
            }
            if (attempts > 1) throw new Exception("too many attemps");
            throw exResult;
        }
        /// <summary>
        /// Attempt 0 sends contentIn, and each later attempt sends Rewriter(contentIn). The rewrite
        /// is always built from the original array and sent with the same len.
        /// </summary>
        public string WriteAndReadAll(byte[] contentIn,int len ,Func<byte[], byte[]> Rewriter, int attempts =1)
        {
            TimeoutException exResult = new TimeoutException();
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    if (i==0)
                        return writeAndReadAll(contentIn,len);
                    else
                        return writeAndReadAll(Rewriter(contentIn),len);
                }
                catch (TimeoutException ex)
                {
                    exResult = ex;
                    continue;
                }
            }
            if (attempts > 1) throw new Exception("too many attemps");
            throw exResult;
        }

        /// <summary>
        /// Single attempt with no retry; the wrapper rethrows whatever the private read throws.
        /// </summary>
        public byte[] WriteAndReadBytes(byte[] contentIn, int expectLen)
        {
            try
            {
                return writeAndReadBytes(contentIn, expectLen);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Spins without sleeping until expectLen bytes are buffered. The deadline comes from
        /// ReadTimeout, or is 1000 ms when ReadTimeout is not positive, as with SerialPort's
        /// infinite value -1. Bytes beyond expectLen stay in the input buffer.
        /// </summary>
        private byte[] writeAndReadBytes(byte[] contentIn, int expectLen)
        {

            lock (_InstanceLockObj)
            {
                _SerialPort.DiscardInBuffer();
                _SerialPort.DiscardOutBuffer();
                _SerialPort.Write(contentIn, 0, contentIn.Length);
                var Rev = new byte[expectLen];
                var time = _SerialPort.ReadTimeout;
                if (!(time > 0))
                {
                    time = 1000;
                }
                var exitTime = DateTime.UtcNow.AddMilliseconds(time);
                while (_SerialPort.BytesToRead < expectLen)
                    if (DateTime.UtcNow.CompareTo(exitTime) > 0)
                    {
                        throw new Exception("Serial Communication timeout.");
                    }
                _SerialPort.Read(Rev, 0, expectLen);
                return Rev;
            }
        }
        /// <summary>
        /// Unlike the other retry loops, this one runs exactly retryCount tries. It swallows every
        /// exception and returns null when all tries fail, or at once when retryCount is 0 or less.
        /// </summary>
        public byte[] WriteAndReadBytes(byte[] contentIn, int expectLen, int timeOut, int retryCount)
        {
            var numAttempts = 0;
            while (numAttempts < retryCount)
            {
                try
                {
                    return WriteAndReadBytes(contentIn, expectLen, timeOut);
                }
                catch (Exception e)
                {
                }
                numAttempts++;
            }
            return null;
        }
        /// <summary>
        /// Unlike the other reads, this one does not clear the buffers first, so bytes left from an
        /// earlier exchange are read as the start of this reply. It waits for the first byte, then
        /// reads until expectLen bytes arrive or the deadline passes. The deadline is checked only
        /// between reads, and each Read can block for up to ReadTimeout. A short total throws.
        /// </summary>
        private byte[] WriteAndReadBytes(byte[] contentIn, int expectLen,int timeOut)
        {

            lock (_InstanceLockObj)
            {
                int result;
                int currentRev = 0;
                int needRev = expectLen; byte[] Rev = new byte[expectLen];
                var exitTime = DateTime.UtcNow.AddMilliseconds(timeOut);
                _SerialPort.Write(contentIn, 0, contentIn.Length);
                while (_SerialPort.BytesToRead == 0)
                {
                    if (DateTime.UtcNow.CompareTo(exitTime) > 0)
                    {
                        throw new Exception("Serial Communication timeout.");
                    }
                }
                do
                {
                    result = _SerialPort.Read(Rev, currentRev, needRev);
                    currentRev += result;
                    needRev -= result;
                }
                while (needRev > 0 && (DateTime.UtcNow.CompareTo(exitTime) < 0));
                if (currentRev == expectLen)
                {
                    return Rev;
                }
                throw new Exception("Read data error,not all data reply in expected time.");
            }

        }

        /// <summary>
        /// Sends the text plus NewLine, then collects ReadExisting output until a "\r" appears or
        /// txDely_ms has elapsed. With the default txDely_ms of 0 the loop never runs and null is
        /// returned. Attempts total intretryCount + 1.
        /// </summary>
        public string WriteLineAndRead(string contentIn, int timeOut, int intretryCount, int txDely_ms = 0)
        {
            string result = null;
            int numAttemps = 0;
            do
            {
                try
                {
                    lock (_InstanceLockObj)
                    {
                        numAttemps++;
                        _SerialPort.DiscardInBuffer();
                        _SerialPort.DiscardOutBuffer();
                        _SerialPort.ReadTimeout = timeOut;
                        _SerialPort.WriteTimeout = timeOut;
                        _SerialPort.WriteLine(contentIn);
                        var endDelay = DateTime.Now.AddMilliseconds(txDely_ms);
                        while (endDelay > DateTime.Now)
                        {
                            result += _SerialPort.ReadExisting();
                            if (result.Contains("\r") || result.Contains("\r\n"))
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Threading.Thread.Sleep(100);
                    result = null;
                    continue;
                }
                break;
            } while (numAttemps <= intretryCount);
            return result;
        }
        /// <summary>
        /// Sends contentIn without a terminator and reads one line ending in NewLine. It makes
        /// numRetries + 1 attempts, waits 100 ms after each failure, and returns null after the
        /// last.
        /// </summary>
        public string WriteAndReadLine(string contentIn, int timeOut, int numRetries)
        {
            string result = null;
            var numAttempts = 0;
            do
            {
                try
                {
                    lock (_InstanceLockObj)
                    {
                        numAttempts++;
                        _SerialPort.DiscardInBuffer();
                        _SerialPort.DiscardOutBuffer();
                        _SerialPort.ReadTimeout = timeOut;
                        _SerialPort.WriteTimeout = timeOut;
                        _SerialPort.Write(contentIn);
                        result = _SerialPort.ReadLine();
                    }
                }
                catch (Exception e)
                {
                    System.Threading.Thread.Sleep(100);
                    result = null;
                    continue;
                }
                break;
            } while (numAttempts <= numRetries);
            return result;
        }

        /// <summary>
        /// Reads a first line at once and, when isWaitResp is set, a second line after
        /// minRetDelayms, returning them as elements 0 and 1. Element 1 stays null when not
        /// waiting. On failure, result becomes null rather than an array, so callers get null when
        /// every attempt fails.
        /// </summary>
        public string[] WriteAndReadLineResp(string contentIn, int timeOut, int numRetries = 1,bool isWaitResp=true,int timeoutResp = 30000, int minRetDelayms = 60)
        {
            string[] result = new string[2] { null, null };
            var numAttempts = 0;
            do
            {
                try
                {
                    lock (_InstanceLockObj)
                    {
                        numAttempts++;
                        _SerialPort.DiscardInBuffer();
                        _SerialPort.DiscardOutBuffer();
                        _SerialPort.ReadTimeout = timeOut;
                        _SerialPort.WriteTimeout = timeOut;
                        _SerialPort.Write(contentIn);
                        result = new string[2] { _SerialPort.ReadLine(), null };
                        if (isWaitResp)
                        {
                            System.Threading.Thread.Sleep(minRetDelayms);
                            result[1] = _SerialPort.ReadLine();

                        }
                    }
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(100);
                    result = null;
                    continue;
                }
                break;
            } while (numAttempts <= numRetries);
            return result;
        }

        /// <summary>
        /// Sends contentIn without a terminator after clearing both buffers. Any exception, a write
        /// timeout included, is reported as false instead of thrown.
        /// </summary>
        public bool WriteLineOnly(string contentIn, int timeOut)
        {
            try
            {
                lock (_InstanceLockObj)
                {
                    _SerialPort.DiscardInBuffer();
                    _SerialPort.DiscardOutBuffer();
                    _SerialPort.WriteTimeout = timeOut;
                    _SerialPort.Write(contentIn);
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Discards any pending input before reading, so only a line that arrives after the call is
        /// returned; with keepPending the pending input is kept and read first. Errors are logged
        /// and rethrown.
        /// </summary>
        public string ReadLineOnly(int timeOut, bool keepPending = false)
        {
            string result = "";
            try
            {
                lock (_InstanceLockObj)
                {
                    if (!keepPending)
                    {
                        _SerialPort.DiscardInBuffer();
                        _SerialPort.DiscardOutBuffer();
                    }
                    _SerialPort.ReadTimeout = timeOut;
                    result = _SerialPort.ReadLine();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ReadLineOnly Error：" + e.Message);
                System.Threading.Thread.Sleep(99);
                result = "";
                throw e;
            }
            return result;
        }

        /// <summary>
        /// Single attempt that sleeps for the full time after writing, then returns whatever
        /// arrived, which may be empty. Any exception gives "" instead.
        /// </summary>
        public string WriteAndReadLineIfExsit(string contentIn,int time)
        {
            string result = null;
            var numAttempts = 0;
            try
            {
                lock (_InstanceLockObj)
                {
                    numAttempts++;
                    _SerialPort.DiscardInBuffer();
                    _SerialPort.DiscardOutBuffer();
                    _SerialPort.ReadTimeout = time;
                    _SerialPort.WriteTimeout = time;
                    _SerialPort.Write(contentIn);
                    System.Threading.Thread.Sleep(time);
                    result = _SerialPort.ReadExisting();
                }
            }
            catch (Exception)
            {
                result = "";
            }
            return result;
        }
        #endregion

        #region Construction and initialization members
        /// <summary>
        /// NewLine defaults to "\r", and ReadLine and WriteLine use it for every text exchange on
        /// this port.
        /// </summary>
        private void configure(string portNameIn, string eolCharIn = "\r")
        {
            _SerialPort = new System.IO.Ports.SerialPort();
            _SerialPort.PortName = portNameIn;
            _SerialPort.BaudRate = 9600;
            _SerialPort.DataBits = 8; //8 bit transfers
            _SerialPort.Parity = System.IO.Ports.Parity.None; //No parity used
            _SerialPort.StopBits = System.IO.Ports.StopBits.One; //1 stop bit
            _SerialPort.ReadTimeout = 10000; //10 seconds
            _SerialPort.WriteTimeout = 10000; //10 seconds
            _SerialPort.NewLine = eolCharIn;
        }

        private void configure(SerialPort spIn)
        {
            _SerialPort = spIn;
        }

        /// <summary>
        /// Opens the port before subscribing, so the handler is attached only to an open port; Open
        /// throws if the port cannot be opened.
        /// </summary>
        private void initialize()
        {
            _SerialPort.Open();
            _SerialPort.DataReceived += _SerialPort_DataReceived;
        }

        // Subscribed to the DataReceived event of SerialPort
        private void _SerialPort_DataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            // do nothing if we are not expecting a reply
            if (!this.IsBusy)
            {
            }
            else
            {
                // read the data. dump to to current and check if we are done.
                var strMsg = _SerialPort.ReadExisting();
                // _CurrentReply gathers the chunks of one reply; Reset clears it.
                _CurrentReply.Append(strMsg);
                // Example: ExpectedNumBytes 6 with chunks "AB" then "CDE\r". After the first chunk
                // the length is 2; if the deadline is still ahead, nothing happens. After the
                // second chunk the length is 6, so the delegate gets "ABCDE\r" and Reset clears
                // IsBusy.
                var theCurrentDT = DateTime.UtcNow;
                // An unrecognized input might not end with the expected newline,
                // so the reply length is checked as well to make sure it is not more than what is expected.
                if ((theCurrentDT > this.ExpectedReplyExpirationDT) ||
                    (!(_CurrentReply.Length < this.ExpectedNumBytes)))
                {
                    // we're done...
                    if (this.CallbackDataReplyDelegate != null)
                    {
                        // The delegate runs on the thread that raises DataReceived, and the
                        // handler takes no lock.
                        this.CallbackDataReplyDelegate(_CurrentReply.ToString());
                    }

                    // Reset also discards buffered input, so bytes that arrive after the
                    // completing chunk but before Reset are lost.
                    this.Reset();
                }
            }
        }

        /// <summary>
        /// The uppercased name is matched against GetPortNames, so "com3" passes when "COM3" is
        /// listed, but the registry key stays "com3".
        /// </summary>
        private static bool checkPortName(string portName)
        {
            var list = System.IO.Ports.SerialPort.GetPortNames();
            // Under Mono the list holds /dev/tty* names; a port such as COM3 is a path there.
            return list.Contains(portName.ToUpper()) || System.IO.File.Exists(portName);
        }
        #endregion

        #region Class property members
        /// <summary>
        /// Serializes the synchronous write-and-read methods on this instance. The DataReceived
        /// handler, Reset, Close and the two-argument writeAndReadAll do not take it.
        /// </summary>
        private readonly object _InstanceLockObj = new object();
        int mc600Sleep = 100;
        #endregion

        #region Class property members
        System.IO.Ports.SerialPort _SerialPort = null;
        System.Text.StringBuilder _CurrentReply = new StringBuilder();
        #endregion

        #region Delegates
        /// <summary>
        /// Receives the gathered reply text, terminator included.
        /// </summary>
        public delegate void DataReplyDelegate(string replyStr);
        #endregion

        private bool disposedValue = false;
        /// <summary>
        /// An instance created here has no port until configure and initialize run, and only
        /// GetSerialConn calls them; until then every property returns its default.
        /// </summary>
        public SerialConn()
        {

        }
        private static readonly object _StaticLockObj = new object();
        #region Class variables
        /// <summary>
        /// Public and keyed by the exact port name. Close and Dispose remove entries without taking
        /// _StaticLockObj.
        /// </summary>
        public static Dictionary<string, SerialConn> _PortDict = new Dictionary<string, SerialConn>();

        /// <summary>
        /// Because this is a public field, callers may set it directly; Reset sets it to null after
        /// each completed reply.
        /// </summary>
        public SerialConn.DataReplyDelegate CallbackDataReplyDelegate;
        /// <summary>
        /// Exposes the wrapped port itself, which is null after Close.
        /// </summary>
        public SerialPort InnerSP { get { return _SerialPort; } }
        #endregion
    }
}
