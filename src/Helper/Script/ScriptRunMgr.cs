using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using BelteVik.Helper.Exceptions;
using BelteVik.Helper.Loggers;
using NLog;

namespace BelteVik.Helper.Script
{
    /// <summary>
    /// Providing functionality of Managing scripts execution
    /// including access the script execution context via ScriptRunId.
    /// </summary>
    public class ScriptRunMgr
    {
        #region Private Fields
        private static ScriptRunMgr _Instance;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// The counter is pre-incremented, so the first id issued is 1 and 0 never names a run.
        /// </summary>
        public int PrevScriptRunId { get; private set; } = 0;
        public List<ScriptRun> ListRuns { get; set; } = new List<ScriptRun>();

        #endregion Public Properties

        #region Public Methods

        private ScriptRunMgr()
        {

        }

        /// <summary>
        /// Get Singleton 
        /// </summary>
        /// <returns></returns>
        public static ScriptRunMgr Get()
        {
            // Created on first use and kept for the whole process. Runs are never removed from
            // ListRuns.
            if (_Instance == null)
            {
                _Instance = new ScriptRunMgr();
            }
            return _Instance;
        }

        /// <summary>
        /// Initialize a run of script
        /// </summary>
        /// <param name="scriptFilename"></param>
        /// <param name="parentRunId"></param>
        /// <returns></returns>
        public int AddScriptRun(string scriptFilename , int? parentRunId = null)
        {
            // FileInfo throws for a null or empty name but does not require the file to exist.
            var fileInfo = new FileInfo(scriptFilename);
            // Ids run 1, 2, 3 and so on across both file and string runs.
            var run = new ScriptRun
            {
                ScriptFileInfo = fileInfo
            };
            // Without a parent the run is top level and has a null ParentScriptRunId.
            if (parentRunId.HasValue)
            {
                run.ParentScriptRunId = parentRunId.Value;
            }
            lock (ListRuns)
            {
                run.ScriptRunId = ++PrevScriptRunId;
                ListRuns.Add(run);
            }

            return run.ScriptRunId;
        }

        /// <summary>
        /// Initialize a string script to runScript
        /// return scriptId 
        /// </summary>
        /// <param name="scriptContent"></param>
        /// <param name="parentRunId"></param>
        /// <returns></returns>
        public int AddScriptRunByStr(string scriptContent, int? parentRunId = null)
        {
            // String runs have no ScriptFileInfo, so GetScriptFileInfo returns null for them.
            var run = new ScriptRun
            {
            };
            if (parentRunId.HasValue)
            {
                run.ParentScriptRunId = parentRunId.Value;
            }
            lock (ListRuns)
            {
                run.ScriptRunId = ++PrevScriptRunId;
                ListRuns.Add(run);
            }

            return run.ScriptRunId;
        }

        /// <summary>
        /// Find scripRun instance
        /// </summary>
        /// <param name="scriptRunId"></param>
        /// <returns></returns>
        /// <exception cref="XException"></exception>
        public ScriptRun FindScriptRun(int scriptRunId)
        {
            lock (ListRuns)
            {
                foreach (var aRun in ListRuns)
                {
                    if (aRun.ScriptRunId == scriptRunId)
                    {
                        return aRun;
                    }
                }
                // An unknown id always throws, so every lookup method below throws rather than
                // returning null.
                throw new XException("Cannot find ScriptRunId {0} in ListRuns", scriptRunId);
            }
        }

        /// <summary>
        /// Start running a script - set start date
        /// </summary>
        /// <param name="scriptRunId"></param>
        /// <exception cref="XException"></exception>
        public void StartRun(int scriptRunId)
        {
            var run = FindScriptRun(scriptRunId);
            // Each run may be started once. A second call throws instead of moving the start time.
            if (run.StartDate.HasValue)
            {
                throw new XException("ScriptRunMgr.StartRun called twice for same ScriptRunId ({0})" , scriptRunId);
            }
            // Times are stored in UTC.
            run.StartDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Set run status string
        /// </summary>
        /// <param name="scriptRunId"></param>
        /// <param name="status"></param>
        public void SetRunStatusStr(int scriptRunId, string status)
        {
            var run = FindScriptRun(scriptRunId);
            run.StatusStr = status;
        }

        /// <summary>
        /// End running a script - set end date
        /// </summary>
        /// <param name="scriptRunId"></param>
        /// <exception cref="XException"></exception>
        public void EndRun(int scriptRunId)
        {
            var run = FindScriptRun(scriptRunId);
            // Each run may be ended once. A run counts as running for AreAnyChildScriptsRunning
            // until this is set.
            if (run.EndDate.HasValue)
            {
                throw new XException("ScriptRunMgr.EndRun called twice for same ScriptRunId ({0})", scriptRunId);
            }
            run.EndDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Set run success
        /// </summary>
        /// <param name="scriptRunId"></param>
        public void SetRunSuccess(int scriptRunId)
        {
            var run = FindScriptRun(scriptRunId);
            run.IsSuccess = true;
        }

        /// <summary>
        /// Get script run execution status
        /// </summary>
        /// <param name="scriptRunId"></param>
        /// <returns></returns>
        public string GetStatusStr(int scriptRunId)
        {
            var run = FindScriptRun(scriptRunId);
            return run.StatusStr;
        }

        /// <summary>
        /// Get script file info instance
        /// </summary>
        /// <param name="scriptRunId"></param>
        /// <returns></returns>
        public FileInfo GetScriptFileInfo(int scriptRunId)
        {
            var run = FindScriptRun(scriptRunId);
            return run.ScriptFileInfo;
        }

        /// <summary>
        /// check if scriptId has child script in background
        /// </summary>
        /// <param name="scriptRunId"></param>
        /// <returns></returns>
        public bool AreAnyChildScriptsRunning(int scriptRunId)
        {
            // Checks all descendants, not just direct children. Example: if run 1 has child 2 that
            // has ended, and 2 has child 3 that has not, this returns true for 1. The recursive
            // call takes the same lock again on the same thread, which Monitor allows.
            lock (ListRuns)
            {
                foreach (var scriptRun in ListRuns)
                {
                    if (scriptRun.ParentScriptRunId == scriptRunId)
                    {
                        // A child that was registered but never started still counts as running
                        // here.
                        if (!scriptRun.EndDate.HasValue)
                        {
                            return true;
                        }
                        if (AreAnyChildScriptsRunning(scriptRun.ScriptRunId))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion Public Methods

        #region Public Classes

        public class ScriptRun
        {
            #region Public Properties

            public FileInfo ScriptFileInfo { get; set; }

            public int ScriptRunId { get; set; } = 0;

            /// <summary>
            /// Null for a top level run.
            /// </summary>
            public int? ParentScriptRunId { get; set; }

            /// <summary>
            /// Holds whatever the script last set through SetScriptStatusStr. It stays null until
            /// then.
            /// </summary>
            public string StatusStr { get; set; } = null;

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public bool IsSuccess { get; set; } = false;

            #endregion Public Properties
        }

        #endregion Public Classes
    }
}
