using System;
using System.Collections.ObjectModel;
using System.Threading;
using BelteVik.Helper.Common;
using BelteVik.Helper.Exceptions;
using BelteVik.Helper.Loggers;
using BelteVik.Helper.Config;
using BelteVik.Properties;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Specialized;

namespace BelteVik.Helper.Script
{
    /// <summary>
    /// Script Base setup for full process flow
    /// </summary>
    public class ScriptBase : IScript
    {
        #region Protected Fields

        protected Logger _Logger;

        #endregion Protected Fields

        #region Private Fields

        private bool _isFinish = false;

        public int? ScriptRunId { get; set; } = null;

        /// <summary>
        /// Signaled means a stop was requested. It stays signaled until Reset, Run or Abort clears
        /// it, so every later check also sees the stop.
        /// </summary>
        private ManualResetEvent _stopEvent;
        /// <summary>
        /// Signaled means not paused. Pausing resets it so the next WaitUntilResume blocks. It
        /// starts signaled so a fresh script never blocks.
        /// </summary>
        private ManualResetEvent _resumeEvent;
        /// <summary>
        /// Manual reset, so once skipping is switched on, every later wait returns at once until
        /// SkipWait is set to false.
        /// </summary>
        private ManualResetEvent _skipWaitEvent;
        private ScriptState _state;

        protected PythonScriptRunner ScriptRunner { get; set; } = null;
        /// <summary>
        /// Child scripts. Stop, pause, resume, abort and SkipWait are forwarded to each of them
        /// before this script acts on its own state.
        /// </summary>
        protected ObservableCollection<IScript> newScriptRunList = new ObservableCollection<IScript>();
        #endregion Private Fields

        #region Events

        /// <summary>
        /// Script Message Event to every listener
        /// </summary>
        private event EventHandler<StatusEventArgs> OnStatusMessageTraceEvent;

        /// <summary>
        /// Script State Change
        /// </summary>
        private event EventHandler OnScriptStateChangedEvent;

        /// <summary>
        /// Event for Script Message
        /// Implmentation:
        /// public void OnStatusTraceMessageEvent(object sender, StatusEventArgs e)
        /// </summary>
        public event EventHandler<StatusEventArgs> OnStatusMessageTrace
        {
            // objLock only guards subscribing and unsubscribing. Raising the event reads the
            // delegate without the lock.
            add
            {
                lock (objLock)
                {
                    OnStatusMessageTraceEvent += value;
                }
            }
            remove
            {
                lock (objLock)
                {
                    OnStatusMessageTraceEvent -= value;
                }
            }
        }

        /// <summary>
        /// Event for Script State Change
        /// Implmentation:
        /// public void OnScriptStateChanged(object sender, EventArgs e)
        /// </summary>
        public event EventHandler OnScriptStateChanged
        {
            add
            {
                lock (objLock)
                {
                    OnScriptStateChangedEvent += value;
                }
            }
            remove
            {
                lock (objLock)
                {
                    OnScriptStateChangedEvent -= value;
                }
            }
        }

        #endregion Events

        #region Public Constructors
        public ScriptBase(string loggerName = "ScriptRunner")
        {
            _Logger = LogMgr.GetLogger(loggerName);
            _stopEvent = new ManualResetEvent(false);
            _resumeEvent = new ManualResetEvent(true);
            _skipWaitEvent = new ManualResetEvent(false);
            _state = ScriptState.None;

            // A child added later inherits the current skip setting. Removing a child leaves its
            // flag as it was.
            newScriptRunList.CollectionChanged += NewScriptRunList_CollectionChanged;
        }

        private void NewScriptRunList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (IScript script in e.NewItems)
                   script.SkipWait = SkipWait;
            }
        }

        #endregion Public Constructors

        #region Write Log
        public void WriteInfoLog(string format, params object[] args)
        {
            _Logger.Log()(LogSeverityEnum.Info, format, args);
        }

        public void WriteWarningLog(string format, params object[] args)
        {
            _Logger.Log()(LogSeverityEnum.Warning, format, args);
        }

        public void WriteErrorLog(string format, params object[] args)
        {
            _Logger.Log()(LogSeverityEnum.Error, format, args);
        }

        public void WriteExceptionLog(string message, Exception ex)
        {
            _Logger.Log(message, ex);
        }
        #endregion Write Log

        #region Config Target Method
        public float GetConfigValueFloat(string cfgName, string category, string paraName)
        {
            double val = 0;
            IniMgr.Get.GetDoubleFromConfig(cfgName, category, paraName, out val);
            return (float)val;
        }
        public string GetConfigValueStr(string cfgName, string category, string paraName)
        {
            string strVal = "";
            IniMgr.Get.GetStringFromConfig(cfgName, category, paraName, out strVal);
            return strVal;
        }
        public int GetConfigValueInt(string cfgName, string category, string paraName)
        {
            int intVal = 0;
            IniMgr.Get.GetIntFromConfig(cfgName, category, paraName, out intVal);
            return intVal;
        }
        /// <summary>
        /// Any nonzero stored integer counts as true, so 2 reads as true just like 1.
        /// </summary>
        public bool GetConfigValueBool(string cfgName, string category, string paraName)
        {
            int intVal = 0;
            IniMgr.Get.GetIntFromConfig(cfgName, category, paraName, out intVal);
            return Convert.ToBoolean(intVal);
        }

        public void SetConfigValueFloat(string cfgName, string category, string paraName, float val, bool isSaveToDB = false, string comments = "")
        {
            IniMgr.Get.SetDoubleToConfig(cfgName, category, paraName, val);
        }
        public void SetConfigValueStr(string cfgName, string category, string paraName, string val, bool isSaveToDB = false, string comments = "")
        {
            IniMgr.Get.SetStringToConfig(cfgName, category, paraName, val);
        }
        public void SetConfigValueInt(string cfgName, string category, string paraName, int val, bool isSaveToDB = false, string comments = "")
        {
            IniMgr.Get.SetIntToConfig(cfgName, category, paraName, val);
        }
        /// <summary>
        /// Stored as 1 for true and 0 for false, matching what GetConfigValueBool reads back.
        /// </summary>
        public void SetConfigValueBool(string cfgName, string category, string paraName, bool val, bool isSaveToDB = false, string comments = "")
        {
            IniMgr.Get.SetIntToConfig(cfgName, category, paraName, Convert.ToInt32(val));
        }

        #endregion Config Target Method

        #region Sript Run control

        /// <summary>
        /// Returning to None also clears ScriptFileName through the State setter.
        /// </summary>
        public void Reset()
        {
            if (_stopEvent != null)
            {
                _stopEvent.Reset();
            }
            if (_resumeEvent != null)
            {
                _resumeEvent.Set();
            }
            if (_skipWaitEvent != null)
            {
                _skipWaitEvent.Reset();
            }
            State = ScriptState.None;
        }

        public virtual void Run()
        {
            // Only None, Idle (script assigned) and Paused are accepted. Any other state throws
            // with error 11011000.
            if (State == ScriptState.None || State == ScriptState.Idle || State == ScriptState.Paused)
            {
                _stopEvent.Reset();
                _resumeEvent.Set();
                State = ScriptState.Running; //doing this after resume event is signaled, so RequestStop can be called before this starts.
            }
            else
            {
                throw new ScriptRunException(string.Format("Attempted to Run script from wrong state ({0}). Logic error.", State), (int)XExceptionCodeEnum.SCIRPT_LOGIC_FAIL);
            }
        }

        /// <summary>
        /// Request a script be stopped at next opportunity
        /// </summary>
        public virtual void RequestStop()
        {
            // Children are stopped first, even when this script itself is in a state that ignores
            // the request.
            foreach (var script in newScriptRunList)
            {
                if (script != null)
                    script.RequestStop();
            }

            if (State == ScriptState.None)
            {
                //no script running.  do nothing.
            }
            else if (State == ScriptState.Running || State == ScriptState.Paused || State == ScriptState.Pausing)
            {
                _Logger.Log()(LogSeverityEnum.Warning, "Script was requested to stop: {0}", _ScriptFileName);
                SendStatusMessage(StatusMessageType.Info, Resources.Str_ScriptStoppingRequested, _ScriptFileName);

                // Stop must be signaled before resume. A script blocked in WaitUntilResume then
                // wakes, finds the stop already set and does not switch back to Running.
                _stopEvent.Set();
                _resumeEvent.Set();
                State = ScriptState.Stopping;
                //script should back out its stuff and
                //throw exception of type ScriptStop. which will set State.
            }
            else
            {
                _Logger.Log()(LogSeverityEnum.Warning, "Attempted to Stop script from wrong state ({0}).  Child script probably ended.  Not important.", State);
            }
        }

        /// <summary>
        /// Request a script be PAUSED at next opportunity
        /// </summary>
        public virtual void RequestPause()
        {
            foreach (var script in newScriptRunList)
            {
                if (script != null)
                    script.RequestPause();
            }

            if (State == ScriptState.None)
            {
                //no script running.  do nothing.
            }
            else if (State == ScriptState.Running) //pause only from running state.
            {
                _Logger.Log()(LogSeverityEnum.Info, Resources.Str_ScriptPausingRequested);
                SendStatusMessage(StatusMessageType.Info, Resources.Str_ScriptPausingRequested);

                // Nothing blocks here. The script only halts when its own code next reaches
                // WaitUntilResume or HandlePauseOrStop.
                _resumeEvent.Reset();
                State = ScriptState.Pausing;
                //script should wait until resume and then resume.
            }
            else
            {
                _Logger.Log()(LogSeverityEnum.Warning, "Attempted to Pause script from wrong state ({0}).  Child script probably ended.  Not important.", State);
            }
        }

        /// <summary>
        /// Resume the script that was paused.  Script cannot be resumed if stopped.
        /// </summary>
        public virtual void Resume()
        {
            // Children are resumed before this script's state is checked, so they are already
            // resumed even if the throw below happens.
            foreach (var script in newScriptRunList)
            {
                if (script != null)
                    script.Resume();
            }

            if (State == ScriptState.None)
            {
                //no script running.  do nothing.
            }
            //attempt to resume when still running...put out warning, then ignore.
            else if (State == ScriptState.Running)
            {
                _Logger.Log(LogSeverityEnum.Info, Resources.Str_ScriptPauseCanceled);
            }
            //if we are pausing or paused, then we can resume.
            else if (State == ScriptState.Pausing || State == ScriptState.Paused)
            {
                // Resuming from Pausing is allowed, so a pause that was requested but not yet
                // reached is simply cancelled.
                _resumeEvent.Set();
                State = ScriptState.Running;
            }
            else
            {
                // Idle, Stopping and any other state land here and throw.
                _Logger.Log()(LogSeverityEnum.Error, "Attempted to Resume script from wrong state ({0}).  Logic error (maybe).", State);
                throw new ScriptRunException(string.Format("Attempted to Resume from wrong state ({0}). Logic error.", State), (int)XExceptionCodeEnum.SCIRPT_LOGIC_FAIL);
            }
        }
        #endregion Sript Run control

        #region Script File/content Management
        private string _ScriptFileName = null;
        public string ScriptFileName
        {
            get { return _ScriptFileName; }
            set
            {
                _ScriptFileName = value;
                // Null or empty leaves State as it is. The State setter relies on this when it
                // clears the name on entering None, so it does not bounce back to Idle.
                if (!string.IsNullOrEmpty(_ScriptFileName))
                {
                    State = ScriptState.Idle;
                }
            }
        }

        private string _scriptFileContent = null;
        public string ScriptFileContent
        {
            get { return _scriptFileContent; }
            set
            {
                _scriptFileContent = value;
                if (!string.IsNullOrEmpty(_scriptFileContent))
                {
                    State = ScriptState.Idle;
                }
            }
        }

        #endregion Script File Management

        #region Script Run Management
        /// <summary>
        /// Register a run of a script file, return run Id
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public int InitScriptFile(string fileName)
        {
            ScriptFileName = fileName;
            // The current ScriptRunId is passed as the parent. A second call on the same instance
            // registers a new run as a child of the previous one, and the first call, with null,
            // registers a top level run.
            ScriptRunId = ScriptRunMgr.Get().AddScriptRun(ScriptFileName, ScriptRunId);
            return ScriptRunId.Value;
        }

        /// <summary>
        /// Register a run of a script string, return run Id
        /// </summary>
        /// <param name="scriptStr"></param>
        /// <returns></returns>
        public int InitScriptString(string scriptStr)
        {
            ScriptFileContent = scriptStr;
            ScriptRunId = ScriptRunMgr.Get().AddScriptRunByStr("", ScriptRunId);
            return ScriptRunId.Value;
        }

        /// <summary>
        /// Set running status to run manager
        /// </summary>
        /// <param name="statusStr"></param>
        public void SetScriptStatusStr(string statusStr)
        {
            // Does nothing until InitScriptFile or InitScriptString has assigned a run id.
            if (ScriptRunId.HasValue)
                ScriptRunMgr.Get().SetRunStatusStr(ScriptRunId.Value, statusStr);
        }

        #endregion

        #region Script Thead Management
        //ManualResetEvent is a thread synchronization class introduced in the .Net 2.0 Framework. 
        //The ManualResetEvent is used for "lock-less" communication between threads, 
        //allowing one thread to signal an event that causes another thread to react or continue.

        /// <summary>
        /// set x skip status
        /// </summary>
        public bool SkipWait
        {
            get
            {
                // A zero timeout polls the event without blocking.
                return _skipWaitEvent.WaitOne(0);
            }
            set
            {
                // The flag is forwarded to every child, so skipping applies to the whole tree
                // below this script.
                if (value)
                {
                    _skipWaitEvent.Set();
                    foreach (var script in newScriptRunList)
                        script.SkipWait = value;
                }
                else
                {
                    _skipWaitEvent.Reset();
                    foreach (var script in newScriptRunList)
                        script.SkipWait = value;
                }
            }
        }

        /// <summary>
        /// OBSOLETE. ONLY HERE TO MAINTAIN COMPATIBILITY WITH OLD SCRIPTS. WILL BE REMOVED SOON!
        /// </summary>
        [Obsolete("Use Device Manager method instead.")]
        public void SetActionName(string actionName)
        {
            // Has no effect beyond reporting the call as an error in the log and in the status
            // output.
            _Logger.Log()(LogSeverityEnum.Error, "ScriptBase.SetActionName() called for '{0}'.  Use DeviceManager SetActionName instead.  Ignoring.", actionName);
            SendStatusMessage(StatusMessageType.Error, "Invalid SetActionName({0}) method called.  Use Device Manager version.", actionName);
        }

        /// <summary>
        /// Delay; If stop request signaled, throw script exception
        /// </summary>
        public void WaitUntilStop(TimeSpan timeout)
        {
            // Example: a 90 000 ms timeout shows as 0:01:30.000. The "h" specifier shows only the
            // hours part, so a 25 hour wait prints as 1:00:00.000.
            DateTime expectEndTime = DateTime.Now + timeout;
            SendStatusMessage(StatusMessageType.Info, "Waiting for {0} (h:m:s).  Expect end time {1}", timeout.ToString(@"h\:mm\:ss\.fff"), expectEndTime.ToString("hh\\:mm\\:ss tt"));
            // WaitAny returns the lowest index among signaled handles, so a stop wins over a skip
            // when both are set. A timeout of -1 ms waits forever, and other negative values
            // throw.
            int index = WaitHandle.WaitAny(new WaitHandle[] { _stopEvent, _skipWaitEvent }, timeout);

            //continue if timeout happened, or wait was skipped.  Otherwise, exit.
            if (index == 0)                               //Stop me now!
            {
                _Logger.Log(LogSeverityEnum.Info, Resources.Str_ScriptStopped);
                SendStatusMessage(StatusMessageType.Info, Resources.Str_ScriptStopped);
                // Leaves State at Stopping. The caller of the script turns this exception into the
                // final state.
                throw new ScriptStopException(); //allows Script processor to set the Script State properly.
            }
            if (index == 1)                              //User has clicked skip, go on with the script
            {        
                _Logger.Log(LogSeverityEnum.Info, "Wait skipped");
                SendStatusMessage(StatusMessageType.Info, "Wait skipped.  Continue operation.");
            }
            else if (index == WaitHandle.WaitTimeout)
            {
                _Logger.Log(LogSeverityEnum.Debug, "Wait completed without signaled event occuring.  Normal operation.");
            }
        }

        /// <summary>
        /// Delay script for indicated miliseconds total.
        /// </summary>
        /// <param name="miliSecondsTimeout"></param>
        public void WaitUntilStop(int miliSecondsTimeout)
        {
            WaitUntilStop(TimeSpan.FromMilliseconds(miliSecondsTimeout));
        }

        /// <summary>
        /// Delay script for indicated miliseconds total.
        /// </summary>
        /// <param name="miliSecondsTimeout"></param>
        public void Wait(int miliSecondsTimeout)
        {
            // Watches only the skip event, so a stop request made during this wait is noticed only
            // after the full delay.
            var timeout = TimeSpan.FromMilliseconds(miliSecondsTimeout);
            DateTime expectEndTime = DateTime.Now + timeout;
            int index = WaitHandle.WaitAny(new WaitHandle[] { _skipWaitEvent }, miliSecondsTimeout);

            if (index == 0)                              //User has clicked skip, go on with the script
            {
                _Logger.Log(LogSeverityEnum.Info, "Wait skipped");
                SendStatusMessage(StatusMessageType.Info, "Wait skipped.  Continue operation.");
            }
            else if (index == WaitHandle.WaitTimeout)
            {
                _Logger.Log(LogSeverityEnum.Debug, "Wait completed without signaled event occuring.  Normal operation.");
            }
        }

        public void WaitUntilResume()
        {
            // Polling first means an unpaused call never touches State and raises no state change
            // event.
            if (!_resumeEvent.WaitOne(0))
            {
                //signal we are paused...
                State = ScriptState.Paused;
                // Blocks with no timeout until Resume, RequestStop or Abort sets the event.
                _resumeEvent.WaitOne();
                //signal we are running again...
                if (!IsStopRequested(false))
                {
                    State = ScriptState.Running;
                }
            }
        }

        public bool IsPauseRequested()
        {
            // True while in Pausing or Paused, and also after Abort or Reset until Run sets the
            // event again.
            return !_resumeEvent.WaitOne(0);
        }

        /// <summary>
        /// Check x script stop flag
        /// </summary>
        /// <param name="exitIfStopped"></param>
        /// <returns></returns>
        public bool IsStopRequested(bool exitIfStopped = false)
        {
            //check to see if stop has been requested.
            if (_stopEvent.WaitOne(0))
            {
                // The message is sent on every call that sees the stop, so polling in a loop
                // repeats it.
                SendStatusMessage("Script stopped by user");
                if (exitIfStopped)
                    throw new ScriptStopException();
                return true;
            }
            return false;
        }

        public virtual void Abort()
        {
            foreach (var script in newScriptRunList)
            {
                if (script != null)
                    script.Abort();
            }
            // ScriptRunner starts null and must be assigned before Abort is called.
            ScriptRunner.AbortScript();
            // Clearing stop and releasing pause leaves the events ready for a later Run. State
            // itself is not changed here.
            _stopEvent.Reset();
            _resumeEvent.Set();
        }

        #endregion Script Thead Management

        #region Property
        /// <summary>
        /// Set or Get the state of the Script
        /// </summary>
        public ScriptState State
        {
            get
            {
                return _state;
            }
            private set
            {
                // Subscribers are told only about real changes. The handler runs on the thread
                // that changed the state, after ScriptFileName has been cleared for None.
                if (_state != value)
                {
                    _state = value;

                    if (_state == ScriptState.None)
                    {
                        ScriptFileName = null;
                    }

                    if (OnScriptStateChangedEvent != null)
                        OnScriptStateChangedEvent(this, EventArgs.Empty);
                }
            }
        }
        #endregion Property

        #region Message queuing

        /// <summary>
        /// Called by Script code to allow for program intervention when needed.  
        /// If not called, program will never allow intervention and cannot call script.RequestPause or script.RequestStop.
        /// </summary>
        public void HandlePauseOrStop()
        {
            // The pause wait comes before the stop check. A stop issued while paused wakes the
            // script and throws ScriptStopException right away instead of running on.
            WaitUntilResume();
            IsStopRequested(true);
        }

        /// <summary>
        /// NO TYPE SPECIFIED, defaults to INFO TYPE.  Send a status message to the window registered with the script.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void SendStatusMessage(string format, params object[] args)
        {
            SendStatusMessage(StatusMessageType.Info, format, args);
        }
        public void SendStatusMessageHeader(string format, params object[] args)
        {
            SendStatusMessage(StatusMessageType.Header, format, args);
        }
        public void SendStatusMessageVerbose(string format, params object[] args)
        {
            SendStatusMessage(StatusMessageType.Verbose, format, args);
        }
        public void SendStatusMessageInfo(string format, params object[] args)
        {
            SendStatusMessage(StatusMessageType.Info, format, args);
        }
        public void SendStatusMessageWarning(string format, params object[] args)
        {
            SendStatusMessage(StatusMessageType.Warning, format, args);
        }
        public void SendStatusMessageError(string format, params object[] args)
        {
            SendStatusMessage(StatusMessageType.Error, format, args);
        }
        /// <summary>
        /// SPECIFIED MSG TYPE. Send a specific type of status message to the window registered with the script.
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void SendStatusMessage(StatusMessageType msgType, string format, params object[] args)
        {
            string statusMessage = "";
            // Errors from formatting or from a subscriber's handler are turned into one Error
            // message without a run id. If sending that message also throws, the exception escapes
            // this method.
            try
            {
                // format message
                statusMessage = Str.SafeFmt(format, args);
                // send to recipients!
                var seArgs = new StatusEventArgs(msgType, statusMessage, ScriptRunId);
                SendStatus(seArgs);
                // Compiled only into debug builds.
                System.Diagnostics.Debug.WriteLine(statusMessage);
            }
            catch (Exception ex)
            {
                try
                {
                    // send to recipients!
                    var seArgs = new StatusEventArgs(StatusMessageType.Error, Str.SafeFmt("Misformed Output Message: '{0}' - {1}", format, ex.Message));
                    SendStatus(seArgs);
                }
                finally
                {
                }
            }
        }

        private void SendStatus(StatusMessageType eventType, string format, params object[] args)
        {
            string statusMessage = Str.SafeFmt(format, args);
            // send Event
            var seArgs = new StatusEventArgs(eventType, statusMessage, this.ScriptRunId);

            // LOG thae Message
            if (eventType > StatusMessageType.Status)
                _Logger.Log()(LogSeverityEnum.Error, "Script Message: {0}", seArgs);
            else
                _Logger.Log()(LogSeverityEnum.Info, "Script Message: {0}", seArgs);

            //Send message to clients that have subscribed to our Event
            if (OnStatusMessageTraceEvent != null)
            {
                OnStatusMessageTraceEvent(this, seArgs);
            }
            else
                _Logger.Log()(LogSeverityEnum.Info, "No listeners.  Message '{0}' not sent.", seArgs);
        }

        protected void SendStatus(StatusEventArgs seArgs)
        {
            _Logger.Log()(LogSeverityEnum.Debug, "Trying to send status message '{0}'", seArgs);

            //Send message to clients that have subscribed to our Event
            if (OnStatusMessageTraceEvent != null)
            {
                OnStatusMessageTraceEvent(this, seArgs);
            }
            else
                _Logger.Log()(LogSeverityEnum.Info, "No listeners.  Message '{0}' not sent.", seArgs);
        }
        #endregion Message queuing
        public bool IsAvailable
        {
            // Only None counts as available. A script that has a file or content assigned (Idle)
            // is busy even before it runs.
            get { return State == ScriptState.None; }
        }

        private object objLock = new object();
    }
    /// <summary>
    /// SCRIPT ABORTED BY THE SOFTWARE.
    /// </summary>
    public class ScriptAbortException : XException
    {
        #region Public Constructors

        public ScriptAbortException()
            : base("Script aborted by user!")
        {

        }

        #endregion Public Constructors

    }
    /// <summary>
    /// SCRIPT STOPPED BY OPERATOR.
    /// </summary>
    public class ScriptStopException : WorkflowException
    {
        #region Public Constructors

        public ScriptStopException()
            : base("Script stopped by user!")
        {

        }
        public ScriptStopException(string message)
            : base(message)
        {

        }
        public ScriptStopException(int error)
            : base(error)
        {

        }
        public ScriptStopException(string message, Exception inner)
            : base(message, inner)
        {

        }
        public ScriptStopException(string message, int error)
            : base(message, error)
        {

        }
        public ScriptStopException(string message, Exception inner, int error)
            : base(message, inner, error)
        {

        }
        #endregion Public Constructors

        #region Public Properties

        protected override string Descript { get; } = "Instrument Script stopped by user!";

        /// <summary>
        /// One above the 11011000 that ScriptBase uses for run and resume state errors.
        /// </summary>
        public override int ErrorNo { get; protected set; } = (int)XExceptionCodeEnum.SCRIPT_STOPPED_BYUSER;

        #endregion Public Properties
    }

    /// <summary>
    /// SCRIPT RETURNED AN ERROR STRING.
    /// </summary>
    public class ScriptReturnException : XException
    {
        #region Public Constructors

        public ScriptReturnException()
            : base("Script returned exception!")
        {

        }
        public ScriptReturnException(string fmtMsg, params object[] args)
            : base(fmtMsg, args)
        {

        }
        public ScriptReturnException(AbortActions abortActions, string fmtMsg, params object[] args)
            : base(abortActions, fmtMsg, args)
        {

        }
        public ScriptReturnException(AbortActions abortActions, string message, Exception innerException)
            : base(abortActions, message, innerException)
        {

        }

        #endregion Public Constructors

    }
}
