/*
 * Builds and hands out named loggers on top of NLog, adding each new name to one shared NLog
 * configuration. GetLogger creates the Default logger first, then, under a lock, calls
 * InitializeLogger for an uncached name. InitializeLogger installs an empty NLog configuration on
 * first use, makes sure the shared All and AllKVP file targets exist, adds a file target for the
 * name, and adds one rule per target for that name. Loggers are cached in _loggerDict, so a name
 * is set up once. SetMinLogLevel and GetMinLogLevel later find that name's rules by wildcard match
 * and change or read their levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BelteVik.Helper.Common;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace BelteVik.Helper.Loggers
{

    public static class LogMgr
    {

        #region Private variables

        /// <summary>
        /// This is the name used when a caller passes a null, empty or all-space name.
        /// GetLoggerDetail creates this logger before any other name.
        /// </summary>
        public const string LOG_DEFAULT_NAME = "Default";
        public const string LOG_ALL_NAME = "All";
        /// <summary>
        /// These target names also form the file names, e.g. &lt;exe&gt;-All.log. Logger finds the
        /// target whose layout it rewrites by the "KVP" ending of this name.
        /// </summary>
        public const string LOG_KVPALL_NAME = "AllKVP";
        /// <summary>
        /// The static constructor uses the preferred path only when that directory already exists.
        /// The default path is the fallback on Windows.
        /// </summary>
        public const string LOG_DEFAULT_BASE_PATH = @"C:\WELDEZO\Logs";
        public const string LOG_PREFERRED_BASE_PATH = @"D:\WELDEZO\Logs";

        /// <summary>
        /// This lock guards _loggerDict and changes to the NLog configuration. Monitor locks are
        /// reentrant, so SetMinLogLevel can call GetLogger while already holding it.
        /// </summary>
        private static object LockObj = new object();
        private static String _LogPath = LOG_DEFAULT_BASE_PATH;

        /// <summary>
        /// This is set once InitializeLogMgr has replaced NLog's configuration and is never reset,
        /// so every later logger adds to that same configuration.
        /// </summary>
        private static bool initialized = false;
        
        /// <summary>
        /// The cache is keyed by the space-stripped name. Entries are added only under LockObj in
        /// the shown code and are never removed.
        /// </summary>
        public static Dictionary<string, Logger> _loggerDict = new Dictionary<string, Logger>();

        private static readonly String _SepChar1 = "|";
        private static readonly String _SepChar2 = ",";
        /// <summary>
        /// Logger.Log(message, exception) reads this: true means the whole ex.ToString(), stack
        /// trace included, is written.
        /// </summary>
        private static readonly bool _IncludeExceptionStackTrace = true;
        #endregion Private variables

        #region Default log file formats

        /// <summary>
        /// This is the layout for the All file. Negative padding left-aligns each field in a column
        /// of that width, and fixedLength truncates longer values, so the message column is exactly
        /// 500 characters. The barcode, memberName and source items are event properties that
        /// Logger sets on each event.
        /// </summary>
        private const String fileMsgFormatDelimited =
             "${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff} | " +
             "${pad:padding=-24:fixedLength=true:inner=${logger}} | " +
             "${pad:padding=-8:fixedLength=true:inner=${level:uppercase=true}} | " +
             "${pad:padding=-3:fixedLength=true:inner=${threadid}} | " +
             "${pad:padding=-15:fixedLength=true:inner=${threadname}} | " +
             "${pad:padding=-500:fixedLength=true:inner=${message}} | " +
             "${pad:padding=-15:fixedLength=true:${event-context:item=barcode}} |  " +
             "${pad:padding=-30:${event-context:item=memberName}} | " +
             "${event-context:item=sourceFilePath}:${event-context:item=sourceLineNumber}";

        /// <summary>
        /// These are the same columns without the logger name, used for each logger's own file,
        /// where the name already appears in the file name.
        /// </summary>
        private const String fileMsgFormatDelimitedNoLogger =
             "${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff} | " +
             "${pad:padding=-8:fixedLength=true:inner=${level:uppercase=true}} | " +
             "${pad:padding=-3:fixedLength=true:inner=${threadid}} | " +
             "${pad:padding=-15:fixedLength=true:inner=${threadname}} | " +
             "${pad:padding=-500:fixedLength=true:inner=${message}} | " +
             "${pad:padding=-15:fixedLength=true:${event-context:item=barcode}} |  " +
             "${pad:padding=-30:${event-context:item=memberName}} | " +
             "${event-context:item=sourceFilePath}:${event-context:item=sourceLineNumber}";


        /// <summary>
        /// This key=value layout with a UTC ISO-8601 timestamp is used for AllKVP. Logger appends
        /// ", key=${event-context:item=key}" to it for each extra property when it rewrites the
        /// AllKVP layout.
        /// </summary>
        private const String fileMsgFormatBaseCSV =
             "timestamp=${date:universalTime=true:format=yyyy-MM-ddTHH\\:mm\\:ss.fffZ}, " +
             "loggername=${pad:padding=0:fixedLength=false:inner=${logger}}, " +
             "loglevel=${pad:padding=0:fixedLength=false:inner=${level:uppercase=true}}, " +
             "machinename=${pad:padding=0:fixedLength=false:inner=${machinename}}, " +
             "threadid=${pad:padding=0:fixedLength=false:inner=${threadid}}, " +
             "threadname=${pad:padding=0:fixedLength=false:inner=${threadname}}, " +
             "message='${message}', " +
             "barcode=${event-context:item=barcode}, " +
             "processname=${processname}, " +
             "membername=${event-context:item=memberName}, " +
             "logsource=${event-context:item=sourceFilePath}:${event-context:item=sourceLineNumber}";

        /// <summary>
        /// AllKVP gets this layout when that target is first created. It starts as the base format
        /// and can be replaced through FileMsgFormatCSVLog.
        /// </summary>
        private static string fileMsgFormatCSV = fileMsgFormatBaseCSV;


        #endregion Default log file formats

        #region Initialization

        /// <summary>
        /// This runs before the first use of LogMgr, so LogPath is set before any target is built.
        /// Example: on Windows without D:\WELDEZO\Logs, logs go to C:\WELDEZO\Logs; on a system
        /// using '/' separators, they go to a Logs folder under the application base directory.
        /// </summary>
        static LogMgr()
        {           
            var logPathUnified = new DirectoryInfo(LOG_PREFERRED_BASE_PATH);
            if (logPathUnified.Exists)
            {
                LogPath = logPathUnified.FullName;
            }
            else if (Path.DirectorySeparatorChar == '\\')
            {
                LogPath = LOG_DEFAULT_BASE_PATH;
            }
            else
            {
                // Drive letters exist only on Windows; elsewhere the logs sit beside the program.
                LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            }
        }

        #endregion Initialization

        #region Public Properties and Accessors

        /// <summary>
        /// File targets capture this path when they are created, and the NLog internal log file is
        /// set only once. Changing the path therefore affects only targets created afterwards.
        /// </summary>
        public static String LogPath
        {
            get
            {
                return _LogPath;
            }
            set
            {
                // The value is assigned only when it differs; existing targets are not rebuilt
                // either way.
                if (!_LogPath.Equals(value))
                {
                    _LogPath = value;
                }
            }
        }

        public static String SepChar1
        {
            get
            {
                return _SepChar1;
            }
        }

        public static String SepChar2
        {
            get
            {
                return _SepChar2;
            }
        }

        public static bool IncludeExceptionStackTrace
        {
            get
            {
                return _IncludeExceptionStackTrace;
            }
        }

        public static String FileMsgFormatBaseCSVLog
        {
            get
            {
                return fileMsgFormatBaseCSV;
            }
        }

        /// <summary>
        /// Setting this changes only the layout used when AllKVP is first created. An existing
        /// target keeps its layout until Logger rewrites it.
        /// </summary>
        public static String FileMsgFormatCSVLog
        {
            get { return fileMsgFormatCSV; }
            set
            {
                fileMsgFormatCSV = value;
            }
        }

        #endregion Public Properties and Accessors

        #region Public Methods -- Get Logger

        /// <summary>
        /// Returns the Default logger. defaultSeverity matters only if that logger is created by
        /// this call; an existing logger keeps its rule levels.
        /// </summary>
        public static Logger GetLogger(LogSeverityEnum defaultSeverity = LogSeverityEnum.Info)
        {
            return GetLoggerDetail(LOG_DEFAULT_NAME, defaultSeverity);
        }

        public static Logger GetLogger(String logName)
        {
            return GetLoggerDetail(logName, LogSeverityEnum.Info);
        }

        /// <summary>
        /// Like the other overloads, the severity sets the rule level only when this call creates
        /// the logger.
        /// </summary>
        public static Logger GetLogger(String logName, LogSeverityEnum defaultSeverity)
        {
            return GetLoggerDetail(logName, defaultSeverity);
        }

        /// <summary>
        /// For any other name, the Default logger is created first, with the same defaultSeverity,
        /// and then the requested one. Example: a first call with "Motion" creates Default and then
        /// Motion, adding three rules for each.
        /// </summary>
        private static Logger GetLoggerDetail(String logName, LogSeverityEnum defaultSeverity = LogSeverityEnum.Info)
        {
            lock (LockObj)
            {
                //We must have a default logger, again we want quick logging.
                if (!logName.Equals(LOG_DEFAULT_NAME))
                {
                    if (!_loggerDict.ContainsKey(LOG_DEFAULT_NAME))
                    {
                        InitializeLogger(LOG_DEFAULT_NAME, defaultSeverity);
                    }
                }

                // Spaces are stripped only after the Default check, so "Def ault" still maps to
                // the Default logger, and so does a name of spaces only, as InitializeLogger names
                // it. logName must not be null: Equals is called on it before any check.
                logName = logName.Replace(" ", "");
                if (logName.Length == 0)
                {
                    logName = LOG_DEFAULT_NAME;
                }

                if (!_loggerDict.ContainsKey(logName))
                {
                    InitializeLogger(logName, defaultSeverity);
                }

                // The key is present here: either it was already cached or InitializeLogger just
                // added it under this same lock.
                return _loggerDict[logName];
            }
        }

        #endregion Public Methods -----------------------------

        #region Private methods  

        /// <summary>
        /// Replaces NLog's configuration with an empty one and sends NLog's internal diagnostics to
        /// NLog.log in LogPath. It is called on every InitializeLogger but acts only the first
        /// time.
        /// </summary>
        private static void InitializeLogMgr()
        {

            if (!initialized)
            {
                LoggingConfiguration nlogConfiguration = new LoggingConfiguration();
                NLog.Common.InternalLogger.LogFile = Path.Combine(LogPath, "NLog.log");
                NLog.Common.InternalLogger.LogLevel = LogLevel.Info;
                LogManager.Configuration = nlogConfiguration;
                initialized = true;
            }

        }

        /// <summary>
        /// For this exact name, adds a rule to each of three file targets in the shared
        /// configuration: All, AllKVP and a target named after the logger. The two shared targets
        /// are created on first use and reused afterwards, so each logger created here writes to
        /// All, to AllKVP and to its own file. The caller must hold LockObj and pass an uncached
        /// name, because _loggerDict.Add throws on a duplicate key.
        /// </summary>
        private static void InitializeLogger(String myLoggerName, LogSeverityEnum defaultSeverity)
        {
            var logNameOut = String.IsNullOrEmpty(myLoggerName) ? LogMgr.LOG_DEFAULT_NAME : myLoggerName;

            InitializeLogMgr();
            // This is the size limit above which a file is archived: 1024 * 1024 * 500 =
            // 524,288,000 bytes.
            long fileSizeLimitInBytes = 1024L * 1024 * 500;

            LoggingConfiguration config = NLog.LogManager.Configuration;

            NLog.Targets.FileTarget _fileTargetCurr = null;
            String filePathName = null;


            // The rule pattern is the logger name itself; loggingRulesFromName later finds these
            // rules by matching a name against it.
            String loggingRuleRegx = String.Format("{0}", logNameOut);
            NLog.Config.LoggingRule _fileRule = null;

            #region AddTargetLoggerAll

            Target _allTarget = config.FindTargetByName(LOG_ALL_NAME);
            if (_allTarget == null)
            {
                filePathName = String.Format(@"{0}\{1}-{2}.log", LogPath, AssemblyUtils.AppExeName, LOG_ALL_NAME);
                _fileTargetCurr = new NLog.Targets.FileTarget();
                _fileTargetCurr.Name = LOG_ALL_NAME;
                _fileTargetCurr.FileName = filePathName;
                _fileTargetCurr.Layout = fileMsgFormatDelimited;
                _fileTargetCurr.KeepFileOpen = false;
                _fileTargetCurr.ConcurrentWrites = false;
                // The All file rolls daily and when it grows past the size limit, with rolling
                // numbering into <exe>-All.{#}.log and at most seven archives kept. The final
                // KeepFileOpen value is the later true.
                _fileTargetCurr.ArchiveFileName = String.Format(@"{0}\{1}-{2}.{{#}}.log", LogPath, AssemblyUtils.AppExeName, LOG_ALL_NAME);
                _fileTargetCurr.ArchiveEvery = NLog.Targets.FileArchivePeriod.Day;
                _fileTargetCurr.ArchiveAboveSize = fileSizeLimitInBytes;
                _fileTargetCurr.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Rolling;           
                _fileTargetCurr.KeepFileOpen = true;
                _fileTargetCurr.OpenFileCacheTimeout = 1;
                _fileTargetCurr.MaxArchiveFiles = 7;
                config.AddTarget(LOG_ALL_NAME, _fileTargetCurr);
            }
            else
            {
                _fileTargetCurr = _allTarget as NLog.Targets.FileTarget;
            }

            // The rule's minimum level comes from defaultSeverity, mapped through GetNLogLevel.
            _fileRule = new NLog.Config.LoggingRule(loggingRuleRegx, GetNLogLevel(defaultSeverity), _fileTargetCurr);
            config.LoggingRules.Add(_fileRule);

            #endregion

            #region AddTargetLoggerAllKVP

            //allkvp log file
            Target _allKVPTarget = config.FindTargetByName(LOG_KVPALL_NAME);
            if (_allKVPTarget == null)
            {
                filePathName = String.Format(@"{0}\{1}-{2}.log", LogPath, AssemblyUtils.AppExeName, LOG_KVPALL_NAME);
                _fileTargetCurr = new NLog.Targets.FileTarget();
                _fileTargetCurr.Name = LOG_KVPALL_NAME;
                _fileTargetCurr.FileName = filePathName;
                // Uses the current FileMsgFormatCSVLog. Later Logger calls that pass extra
                // properties may rewrite this layout in place.
                _fileTargetCurr.Layout = FileMsgFormatCSVLog;
                _fileTargetCurr.KeepFileOpen = false;
                _fileTargetCurr.ConcurrentWrites = false;
                _fileTargetCurr.ArchiveFileName = String.Format(@"{0}\{1}-{2}.{{#}}.log", LogPath, AssemblyUtils.AppExeName, LOG_KVPALL_NAME);
                _fileTargetCurr.ArchiveEvery = NLog.Targets.FileArchivePeriod.Day;
                _fileTargetCurr.ArchiveAboveSize = fileSizeLimitInBytes;
                _fileTargetCurr.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Rolling;           
                _fileTargetCurr.KeepFileOpen = true;
                _fileTargetCurr.OpenFileCacheTimeout = 10;
                _fileTargetCurr.MaxArchiveFiles = 7;
                config.AddTarget(LOG_KVPALL_NAME, _fileTargetCurr);
            }
            else
            {
                _fileTargetCurr = _allKVPTarget as NLog.Targets.FileTarget;
            }

            _fileRule = new NLog.Config.LoggingRule(loggingRuleRegx, GetNLogLevel(defaultSeverity), _fileTargetCurr);
            config.LoggingRules.Add(_fileRule);

            #endregion

            #region AddTargetLoggerName

            Target _logTarget = config.FindTargetByName(logNameOut);
            if (_logTarget == null)
            {
                // The file name contains an NLog date layout: for name Motion it is
                // <LogPath>\<exe>-Motion-${date:format=yyyyMMdd}.log, so each day opens a new
                // file. Within a day, a file is archived when it grows past the size limit, with
                // sequence numbering and at most nine archives kept.
                filePathName = String.Format(@"{0}\{1}-{2}{3}{4}.log", LogPath, AssemblyUtils.AppExeName, logNameOut, logNameOut.Length == 0 ? "" : "-", "${date:format=yyyyMMdd}");
                _fileTargetCurr = new NLog.Targets.FileTarget();
                _fileTargetCurr.Name = logNameOut;
                _fileTargetCurr.FileName = filePathName;
                _fileTargetCurr.Layout = fileMsgFormatDelimitedNoLogger;               
                _fileTargetCurr.ArchiveAboveSize = fileSizeLimitInBytes;
                _fileTargetCurr.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Sequence;
                _fileTargetCurr.MaxArchiveFiles = 9;
                _fileTargetCurr.KeepFileOpen = true;
                _fileTargetCurr.OpenFileCacheTimeout = 1;
                _fileTargetCurr.ConcurrentWrites = false;
                config.AddTarget(logNameOut, _fileTargetCurr);
                _fileRule = new NLog.Config.LoggingRule(loggingRuleRegx, GetNLogLevel(defaultSeverity), _fileTargetCurr);
            }
            else
            {
                _fileTargetCurr = _logTarget as NLog.Targets.FileTarget;
            }

            _fileRule = new NLog.Config.LoggingRule(loggingRuleRegx, GetNLogLevel(defaultSeverity), _fileTargetCurr);
            config.LoggingRules.Add(_fileRule);

            #endregion

            // Assigning the configuration again makes NLog apply the rules and targets just added.
            LogManager.Configuration = config;
            Logger newLogger = new Logger(logNameOut);

            // The logger is cached before its creation line is written, so the name stays
            // registered even if writing that line throws.
            _loggerDict.Add(logNameOut, newLogger);
            // The delegate form of Log records this method as the caller and formats the three
            // arguments into the creation line.
            newLogger.Log()(LogSeverityEnum.Info, "Log name '{0}' created for Application: '{1}' Version: {2}", logNameOut, AssemblyUtils.AppExeName, AssemblyUtils.ApplicationVersion);

        


        return;
        }

        
    
    /// <summary>
    /// Maps LogSeverityEnum to NLog levels: Never becomes Off, and any value not listed yields
    /// null.
    /// </summary>
    public static LogLevel GetNLogLevel(LogSeverityEnum osiLevel)
        {
            switch (osiLevel)
            {
                case LogSeverityEnum.Trace:
                    return LogLevel.Trace;
                case LogSeverityEnum.Debug:
                    return LogLevel.Debug;
                case LogSeverityEnum.Error:
                    return LogLevel.Error;
                case LogSeverityEnum.Fatal:
                    return LogLevel.Fatal;
                case LogSeverityEnum.Info:
                    return LogLevel.Info;
                case LogSeverityEnum.Never:
                    return LogLevel.Off;
                case LogSeverityEnum.Warning:
                    return LogLevel.Warn;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The ref call turns a null name into Default, which is then used for GetLogger. A name
        /// not yet created matches no rules, so nothing happens. Once any rule has changed, NLog
        /// loggers are reconfigured and an Info line naming the rule pattern is written through
        /// that logger. This re-enters LockObj, repeats for each later rule in the loop, and is
        /// written only if Info is still enabled.
        /// </summary>
        public static void SetMinLogLevel(String logName, LogSeverityEnum newLogLevel)
        {
            var rules = loggingRulesFromName(ref logName);

            lock (LockObj)
            {
                int rulesChanged = 0;
                foreach (var rule in rules)
                {
                    if (SetMinLogLevel(rule, newLogLevel))
                    {
                        rulesChanged++;
                    }
                    if (rulesChanged > 0)
                    {
                        LogManager.ReconfigExistingLoggers();
                        var logger = GetLogger(logName);
                        logger.Log(LogSeverityEnum.Info, String.Format("Changed log level for log pattern '{0}' to {1}.", rule.LoggerNamePattern, newLogLevel));
                    }
                }
            }

        }

        /// <summary>
        /// Enables each level whose enum value is at or above newLogLevel, disables the rest, and
        /// returns whether anything changed; this relies on LogSeverityEnum values rising with
        /// severity. Example: with Warning, Warning, Error and Fatal end up enabled and the lower
        /// levels disabled. Never is skipped because it maps to Off rather than to a level that can
        /// be switched.
        /// </summary>
        private static bool SetMinLogLevel(NLog.Config.LoggingRule rule, LogSeverityEnum newLogLevel)
        {
            bool changed = false;

            foreach (LogSeverityEnum logLevel in Enum.GetValues(typeof(LogSeverityEnum)))
            {
                NLog.LogLevel nLogLevel = GetNLogLevel(logLevel);
                if (logLevel == LogSeverityEnum.Never)
                {
                    continue;
                }
                if (logLevel >= newLogLevel)
                {
                    if (!rule.IsLoggingEnabledForLevel(nLogLevel))
                    {
                        rule.EnableLoggingForLevel(nLogLevel);
                        changed = true;
                    }
                }
                else
                {
                    if (rule.IsLoggingEnabledForLevel(nLogLevel))
                    {
                        rule.DisableLoggingForLevel(nLogLevel);
                        changed = true;
                    }
                }

            }

            return changed;
        }

        /// <summary>
        /// Returns the lowest enum value enabled in any matching rule, starting from Never, so
        /// rules with no level enabled yield Never. Throws when no rule matches, which includes
        /// names never created. The break leaves only the inner loop, once Trace is found for that
        /// rule.
        /// </summary>
        public static LogSeverityEnum GetMinLogLevel(String logName)
        {
            LogSeverityEnum result = LogSeverityEnum.Never;
            var rules = loggingRulesFromName(ref logName);
            if (rules.Count == 0)
            {
                throw new Exception(String.Format("Cannot GetMinLogLevel for log '{0}.'  No matching logging rule found.", logName));
            }
            foreach (var rule in rules)
            {

                foreach (LogSeverityEnum logLevel in Enum.GetValues(typeof(LogSeverityEnum)))
                {
                    if (logLevel == LogSeverityEnum.Never)
                    {
                        continue;
                    }
                    NLog.LogLevel nLogLevel = GetNLogLevel(logLevel);
                    if (rule.IsLoggingEnabledForLevel(nLogLevel))
                    {
                        if (logLevel < result)
                        {
                            result = logLevel;
                            if (result == LogSeverityEnum.Trace)
                            {
                                break;
                            }
                        }
                    }


                }
            }

            return result;
        }

        /// <summary>
        /// The ref parameter lets callers see a null name replaced by Default. Rules are collected
        /// only for names already in _loggerDict, taking every configured rule whose pattern
        /// wildcard-matches the name. For a created logger this includes at least its three rules.
        /// </summary>
        private static List<NLog.Config.LoggingRule> loggingRulesFromName(ref String logName)
        {
            List<NLog.Config.LoggingRule> rules = new List<NLog.Config.LoggingRule>();

            if (logName == null)
                logName = LogMgr.LOG_DEFAULT_NAME;

            lock (LockObj)
            {
                var logNameIn = String.IsNullOrEmpty(logName) ? LogMgr.LOG_DEFAULT_NAME : logName;
                var logNameOut = String.IsNullOrEmpty(logName) ? LogMgr.LOG_DEFAULT_NAME : logName;
                if (_loggerDict.ContainsKey(logNameIn))
                {
                    //find all the rules
                    foreach (var rule in LogManager.Configuration.LoggingRules)
                    {
                        if (IsWildcardMatch(logNameOut, rule.LoggerNamePattern))
                        {
                            rules.Add(rule);
                        }
                    }
                }
            }
            return rules;
        }


        /// <summary>
        /// Example: pattern "Motion" becomes ^Motion$ and matches only that name, while "Mo*"
        /// becomes ^Mo.*$ and also matches "Motion".
        /// </summary>
        public static bool IsWildcardMatch(string text, string pattern)
        {
            Regex mask = new Regex(WildcardToRegex(pattern));

            return IsWildcardMatch(text, mask);
        }


        public static bool IsWildcardMatch(string text, Regex pattern)
        {
            return pattern.IsMatch(text);
        }

        /// <summary>
        /// Converts shell pattern to equivalent regex pattern
        /// </summary>
        /// <param name="pattern">Trimmed shell pattern </param>
        /// <returns>Equivalent regex pattern</returns>

        public static string WildcardToRegex(String pattern)
        {
            // Escaping first makes every other regex character match literally. The escaped * and
            // ? are then turned back into .* and ., and both ends are anchored so the whole name
            // must match.
            return "^" + Regex
                    .Escape(pattern).Replace("\\*", ".*")
                    .Replace("\\?", ".") + "$";
        }


        #endregion Private methods


    }
}
