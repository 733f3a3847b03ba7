/*
 * Wraps one NLog logger and turns each call into an NLog event that carries the caller's member,
 * file and line plus a barcode, which LogMgr's layouts print as columns. Each write takes a
 * per-instance lock, returns early when the level is not enabled, fills the event properties and
 * then passes the event to NLog. The delegate-returning Log() and LogBC() capture caller
 * information where they are called and format the arguments later. Calls with a property
 * dictionary also append those keys to the KVP layout, and level changes go to LogMgr under this
 * logger's name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;

namespace BelteVik.Helper.Loggers
{

    public class Logger : IDisposable
    {
            #region Private Properties


        /// <summary>
        /// This lock serialises writes and layout rewrites for this instance only; separate Logger
        /// instances each have their own lock.
        /// </summary>
        private object LockObj = new object();
        private readonly string _LogName = LogMgr.LOG_DEFAULT_NAME;
        private readonly NLog.Logger _NLogger = null;

        #endregion Private Properties

        #region Constructors
        private Logger()
        {
        }

        /// <summary>
        /// LogMgr calls this after adding rules for the name, so the NLog logger fetched here
        /// already routes to the three file targets.
        /// </summary>
        internal Logger(string logNameIn)
        {
            _LogName = logNameIn;
            _NLogger = NLog.LogManager.GetLogger(logNameIn);
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// Adds machine, process and thread details as event properties; an unnamed thread is
        /// recorded as "-".
        /// </summary>
        internal void AddLoggerProperties(ref LogEventInfo myEventInfo)
        {
            myEventInfo.Properties["MachineName"] = Environment.MachineName;
            myEventInfo.Properties["ProcessName"] = AppDomain.CurrentDomain.FriendlyName;
            var threadName = Thread.CurrentThread.Name;
            if (threadName == null)
                threadName = "-";
            myEventInfo.Properties["ThreadName"] = threadName;
            myEventInfo.Properties["ThreadId"] = Thread.CurrentThread.ManagedThreadId.ToString();
        }

        public void LogUserAudit(string myMessage)
        {
        }

        #endregion Private Methods

        #region Public Properties

        public void Dispose()
        {
        }


        #endregion Public Properties

        #region public Methods

        /// <summary>
        /// Asks the wrapped NLog logger whether that level is enabled. Never and any unlisted value
        /// return false, so calls at those levels write nothing.
        /// </summary>
        public bool IsLogEnabled(LogSeverityEnum callingLevel)
        {
            switch (callingLevel)
            {
                case LogSeverityEnum.Trace:
                    return _NLogger.IsTraceEnabled;
                case LogSeverityEnum.Info:
                    return _NLogger.IsInfoEnabled;
                case LogSeverityEnum.Debug:
                    return _NLogger.IsDebugEnabled;
                case LogSeverityEnum.Warning:
                    return _NLogger.IsWarnEnabled;
                case LogSeverityEnum.Error:
                    return _NLogger.IsErrorEnabled;
                case LogSeverityEnum.Fatal:
                    return _NLogger.IsFatalEnabled;
                default:
                    return false;
            }
        }

        public delegate void LogDelegate(LogSeverityEnum mySeverity, String msgFormat, params object[] args);
    
        public delegate void LogDelegateBC(LogSeverityEnum mySeverity, string barcode, String msgFormat, params object[] args);


        /// <summary>
        /// Returns a closure so the caller attributes are filled in where Log() is called. Example:
        /// logger.Log()(LogSeverityEnum.Info, "Speed {0}", 5) records the calling method and writes
        /// "Speed 5".
        /// </summary>
        public LogDelegate Log(
                                [CallerMemberName]string memberName = "",
                                [CallerFilePath]string sourceFilePath = "",
                                [CallerLineNumber]int sourceLineNumber = 0)
        {
            return new LogDelegate(
                (mySeverity, msgFormat, args) =>
                {
                    this.Log(
                        mySeverity,
                        SafeFormat(msgFormat, args),
                        memberName,
                        sourceFilePath,
                        sourceLineNumber);
                }
            );

        }

        /// <summary>
        /// Plain calls set barcode to an empty string; LogBC is the path that fills it.
        /// </summary>
        public void Log(LogSeverityEnum mySeverity, string myMessage,
                        [CallerMemberName]string memberName = "",
                        [CallerFilePath]string sourceFilePath = "",
                        [CallerLineNumber]int sourceLineNumber = 0)
        {
            lock (LockObj)
            {
                if (!IsLogEnabled(mySeverity))
                    return;

                var eventLevel = LogMgr.GetNLogLevel(mySeverity);
                var eventInfo = new LogEventInfo(eventLevel, _LogName, myMessage);

                eventInfo.Properties["memberName"] = memberName;
                eventInfo.Properties["sourceFilePath"] = sourceFilePath;
                eventInfo.Properties["sourceLineNumber"] = sourceLineNumber;
                eventInfo.Properties["barcode"] = "";

                AddLoggerProperties(ref eventInfo);

                _NLogger.Log(eventInfo);
            }
        }

        public void Log(LogSeverityEnum mySeverity, string myMessage, Dictionary<string, object> myProperties,
                        [CallerMemberName]string memberName = "",
                        [CallerFilePath]string sourceFilePath = "",
                        [CallerLineNumber]int sourceLineNumber = 0)
        {
            lock (LockObj)
            {
                if (!IsLogEnabled(mySeverity))
                    return;

                var eventLevel = LogMgr.GetNLogLevel(mySeverity);
                var eventInfo = new LogEventInfo(eventLevel, _LogName, myMessage);

                eventInfo.Properties["memberName"] = memberName;
                eventInfo.Properties["sourceFilePath"] = sourceFilePath;
                eventInfo.Properties["sourceLineNumber"] = sourceLineNumber;
                eventInfo.Properties["barcode"] = "";

                AddLoggerProperties(ref eventInfo);

                // Extra properties are copied after the standard ones, so a key such as barcode or
                // memberName replaces the value set above. A null dictionary throws at Count.
                if (myProperties.Count > 0)
                {
                    foreach (var mydata in myProperties)
                    {
                        eventInfo.Properties[mydata.Key] = mydata.Value;
                    }
                }

                #region dynamic kvp format
                //This is where we dynamically add in the Key Value pairs in the log file name allKVP.  This code will only update the allCSV target with the 
                //most recent Key Value parings.  If there is a new one added then the format for each target logger will be changed.
                //if multiple instructions are running at the same time with different KVP's then each time we'll be updating the format.
                string newFileMsgFormat = LogMgr.FileMsgFormatBaseCSVLog;
                // Builds the base CSV layout plus one column per key, in dictionary order.
                // Example: keys temp and step give base + ", temp=${event-context:item=temp},
                // step=${event-context:item=step}".
                foreach (var mydata in myProperties)
                {
                    string changeKVP = String.Format("{0} {1}=${{event-context:item={1}}}", LogMgr.SepChar2, mydata.Key);
                    newFileMsgFormat += changeKVP;
                }

                if (LogMgr.FileMsgFormatCSVLog != newFileMsgFormat)
                {
                    bool change = false;
                    foreach (var myTarget in NLog.LogManager.Configuration.AllTargets)
                    {
                        // Targets are found by the KVP suffix, which in LogMgr is AllKVP, and the
                        // cast throws if such a target is not a FileTarget. All loggers writing
                        // there share this layout, so events without these keys print empty values
                        // in those columns.
                        if (myTarget.Name.EndsWith("KVP"))
                        {
                            NLog.Targets.FileTarget kvpTarget = (NLog.Targets.FileTarget)myTarget;

                            //first check whether it needs to be updated or not                       
                            if (!newFileMsgFormat.Equals(kvpTarget.Layout.ToString()))
                            {

                                kvpTarget.Layout = newFileMsgFormat;
                                change = true;
                            }
                        }
                    }
                    if (change)
                    {
                        // Reconfiguring here lets loggers use the new layout before this event is
                        // written.
                        NLog.LogManager.ReconfigExistingLoggers();
                    }

                }
                #endregion dynamic kvp format



                _NLogger.Log(eventInfo);


            }
        }

        /// <summary>
        /// Always logs at Error. With IncludeExceptionStackTrace, ex.ToString(), including the
        /// stack and inner exceptions, follows the message on a new line; otherwise only ex.Message
        /// is appended. ex must not be null.
        /// </summary>
        public void Log(string myMessage, Exception ex,
            [CallerMemberName]string memberName = "",
            [CallerFilePath]string sourceFilePath = "",
            [CallerLineNumber]int sourceLineNumber = 0)
        {
            if (LogMgr.IncludeExceptionStackTrace)
                Log(LogSeverityEnum.Error, String.Format("{0}{1}{2}", myMessage, Environment.NewLine, ex.ToString()),
                    memberName, sourceFilePath, sourceLineNumber);
            else
                Log(LogSeverityEnum.Error, String.Format("{0} Exception: {1}", myMessage, ex.Message),
                    memberName, sourceFilePath, sourceLineNumber);
        }

        #region barcode

        /// <summary>
        /// Works like the delegate form of Log, with an added barcode argument that fills the
        /// event's barcode column.
        /// </summary>
        public LogDelegateBC LogBC(
                        [CallerMemberName]string memberName = "",
                        [CallerFilePath]string sourceFilePath = "",
                        [CallerLineNumber]int sourceLineNumber = 0)
        {
            return new LogDelegateBC(
                (mySeverity, barcode, msgFormat, args) =>
                {
                    this.LogBC(
                        mySeverity,
                        barcode,
                        SafeFormat(msgFormat, args),
                        memberName,
                        sourceFilePath,
                        sourceLineNumber);
                }
            );

        }

        public void LogBC(LogSeverityEnum mySeverity, string barcode, string myMessage,
                        [CallerMemberName]string memberName = "",
                        [CallerFilePath]string sourceFilePath = "",
                        [CallerLineNumber]int sourceLineNumber = 0)
        {
            lock (LockObj)
            {
                if (!IsLogEnabled(mySeverity))
                    return;

                var eventLevel = LogMgr.GetNLogLevel(mySeverity);
                var eventInfo = new LogEventInfo(eventLevel, _LogName, myMessage);

                eventInfo.Properties["memberName"] = memberName;
                eventInfo.Properties["sourceFilePath"] = sourceFilePath;
                eventInfo.Properties["sourceLineNumber"] = sourceLineNumber;
                eventInfo.Properties["barcode"] = barcode;

                AddLoggerProperties(ref eventInfo);

                _NLogger.Log(eventInfo);
            }
        }

        /// <summary>
        /// Mirrors the property overload of Log, but sets the barcode and assigns the rebuilt
        /// layout to every KVP target without first comparing it with that target's layout.
        /// </summary>
        public void LogBC(LogSeverityEnum mySeverity, string barcode, string myMessage, Dictionary<string, object> myProperties,
                        [CallerMemberName]string memberName = "",
                        [CallerFilePath]string sourceFilePath = "",
                        [CallerLineNumber]int sourceLineNumber = 0)
        {
            lock (LockObj)
            {
                if (!IsLogEnabled(mySeverity))
                    return;

                var eventLevel = LogMgr.GetNLogLevel(mySeverity);
                var eventInfo = new LogEventInfo(eventLevel, _LogName, myMessage);

                eventInfo.Properties["memberName"] = memberName;
                eventInfo.Properties["sourceFilePath"] = sourceFilePath;
                eventInfo.Properties["sourceLineNumber"] = sourceLineNumber;
                eventInfo.Properties["barcode"] = barcode;

                AddLoggerProperties(ref eventInfo);

                if (myProperties.Count > 0)
                {
                    foreach (var mydata in myProperties)
                    {
                        eventInfo.Properties[mydata.Key] = mydata.Value;
                    }
                }

                #region dynamic kvp format
                //This is where we dynamically add in the Key Value pairs in the log file name allKVP.  This code will only update the allCSV target with the 
                //most recent Key Value parings.  If there is a new one added then the format for each target logger will be changed.
                //if multiple instructions are running at the same time with different KVP's then each time we'll be updating the format.
                string newFileMsgFormat = LogMgr.FileMsgFormatBaseCSVLog;
                foreach (var mydata in myProperties)
                {
                    string changeKVP = String.Format("{0} {1}=${{event-context:item={1}}}", LogMgr.SepChar2, mydata.Key);
                    newFileMsgFormat += changeKVP;
                }

                if (LogMgr.FileMsgFormatCSVLog != newFileMsgFormat)
                {

                    bool change = false;
                    foreach (var myTarget in NLog.LogManager.Configuration.AllTargets)
                    {
                        if (myTarget.Name.EndsWith("KVP"))
                        {
                            NLog.Targets.FileTarget kvpTarget = (NLog.Targets.FileTarget)myTarget;

                            kvpTarget.Layout = newFileMsgFormat;

                        }
                    }

                    if (change)
                    {
                        NLog.LogManager.ReconfigExistingLoggers();
                    }

                }
                #endregion dynamic kvp format

                _NLogger.Log(eventInfo);


            }
        }

        #endregion barcode

        #region change the minimum logging level

        /// <summary>
        /// Changes the level of every rule matching this logger's name, which includes the All and
        /// AllKVP rules created for it.
        /// </summary>
        public void SetMinLogLevel(LogSeverityEnum newLogLevel)
        {
            LogMgr.SetMinLogLevel(this._LogName, newLogLevel);
        }

        /// <summary>
        /// Throws if LogMgr finds no rule for this name.
        /// </summary>
        public LogSeverityEnum GetMinLogLevel()
        {
            return LogMgr.GetMinLogLevel(this._LogName);
        }

        public LogSeverityEnum MinLogLevel
        {
            get { return GetMinLogLevel(); }
            set
            {
                SetMinLogLevel(value);
            }
        }

        /// <summary>
        /// Example: format "Value {1}" with one argument throws FormatException and yields "Message
        /// format 'Value {1}' failed to parse." followed by the exception text, so a bad
        /// placeholder still produces a log line. Only FormatException is caught.
        /// </summary>
        private string SafeFormat(string format, params object[] args)
        {
            string retVal = null;

            try
            {//The normal execution path
                retVal = string.Format(format, args);
            }
            catch (FormatException e)
            {
                retVal = string.Format("Message format '{0}' failed to parse.  {1}", format ?? "", e.Message);
            }
            return retVal;
        }

        #endregion change the minimum logging level



        #endregion public Methods -----------------------------

    }
}
