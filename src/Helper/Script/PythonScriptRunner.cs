/*
 * Compiles Python source from a file or a string with an IronPython engine and runs it on a worker
 * thread. It reports each phase to ScriptRunMgr when a run id is set. The constructor takes an
 * engine from a static pool or creates one, and resets its search paths. A ScriptScope is created
 * lazily and is shared by ShareVariableToScript and the compile methods, so variables shared
 * before a run are visible to the script. RunScript and RunScriptFromStr call a compile method,
 * then RunCompiledScript, which joins the worker thread, maps its exception to a status string and
 * returns the engine to the pool.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.Scripting.Hosting;
using IronPython.Compiler;
using IronPython.Runtime;
using IronPython.Runtime.Exceptions;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting.Providers;
using System.Threading;

using IronPython.Hosting;

using BelteVik.Helper.Exceptions;
using BelteVik.Helper.Loggers;
using BelteVik.Helper.Config;
using BelteVik.Control.Helper.Common;

namespace BelteVik.Helper.Script
{
    public class PythonScriptRunner
    {
        /// <summary>
        /// Engine taken from the shared pool or newly created in Initialize; after a run it is put
        /// back in the pool but this runner keeps its reference.
        /// </summary>
        private ScriptEngine engine;
        /// <summary>
        /// Pool shared by every runner in the process; all access locks on the queue itself.
        /// </summary>
        private static Queue<ScriptEngine> _FreeEnginesQ = new Queue<ScriptEngine>();
        /// <summary>
        /// When null, no run status is reported to ScriptRunMgr.
        /// </summary>
        public int? ScriptRunId { get; set; }

        private Logger _Logger = LogMgr.GetLogger("ScriptRunner");

        /// <summary>
        /// Created on first need and kept across runs, so variables set by one script or by
        /// ShareVariableToScript remain for the next run of this runner.
        /// </summary>
        internal ScriptScope scope = null;
        /// <summary>
        /// Stays 0 unless a script ends through sys.exit.
        /// </summary>
        private int _ScriptExitCode = 0;

        /// <summary>
        /// Set by a compile method and cleared both at the start of compilation and after every
        /// run, so each run needs a fresh compile.
        /// </summary>
        private CompiledCode _CCode = null;

        /// <summary>
        /// Kept so AbortScript can reach the worker thread while RunCompiledScript is blocked in
        /// Join.
        /// </summary>
        private Thread _ScriptRunThread = null;

        #region Public Method

        public PythonScriptRunner(int ?scriptRunId = null)
        {
            this.ScriptRunId = scriptRunId;

            // The engine is acquired here, so a runner holds one from construction onward.
            this.Initialize();
        }

        /// <summary>
        /// Exit code when a script is finished by calling sys.exit()
        /// </summary>
        public int ScriptExitCode
        {
            get { return this._ScriptExitCode; }
        }

        /// <summary>
        /// just compile the script file
        /// </summary>
        /// <param name="fullFilePath"></param>
        private void CompileScript(string fullFilePath)
        {
            _CCode = null;
            try
            {
                // Adds the script's own folder first, so modules beside the script can be
                // imported.
                this.AddSearchPaths(fullFilePath);

                _Logger.Log()(LogSeverityEnum.Info, "About to compile script {0}", fullFilePath);

                ScriptSource source = engine.CreateScriptSourceFromFile(fullFilePath);
                if (scope == null)
                {
                    scope = engine.CreateScope();
                }
                // The options are derived from the scope. ModuleName "__main__" makes an `if
                // __name__ == "__main__"` block in the script run.
                PythonCompilerOptions PCO = engine.GetCompilerOptions(scope) as PythonCompilerOptions;
                PCO.ModuleName = "__main__";

                // Or-assignment keeps any module flags already set in the options.
                PCO.Module |= ModuleOptions.Initialize;

                _CCode = source.Compile(PCO);
            }

            catch (Exception e)
            {
                // set scriptrun status string
                {
                    // The status is set before the exception is rethrown as a ScriptRunException
                    // carrying the engine-formatted message and the compile-fail code.
                    if (this.ScriptRunId != null)
                        ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "CompileFailed");
                }

                string es = engine.GetService<ExceptionOperations>().FormatException(e);
                _Logger.Log($"Compile failed: {es}", e);
                throw new ScriptRunException($"Fail to compile script {es}", (int)XExceptionCodeEnum.SCRIPT_COMPILE_FAIL);
            }
        }

        /// <summary>
        /// just compile the script file
        /// </summary>
        /// <param name="pythonCodeStr"></param>
        private void CompileScriptFromStr(string pythonCodeStr)
        {
            _CCode = null;
            try
            {
                // The whole script text is written to the log at Info level.
                _Logger.Log()(LogSeverityEnum.Info, "About to compile script {0}", pythonCodeStr);
                ScriptSource source = engine.CreateScriptSourceFromString(pythonCodeStr);
                if (scope == null)
                {
                    scope = engine.CreateScope();
                }

                PythonCompilerOptions PCO = engine.GetCompilerOptions(scope) as PythonCompilerOptions;
                PCO.ModuleName = "__main__";

                PCO.Module |= ModuleOptions.Initialize;

                _CCode = source.Compile(PCO);
            }

            catch (Exception e)
            {
                // set scriptrun status string
                {
                    if (this.ScriptRunId != null)
                        ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "CompileFailed");
                }

                string es = engine.GetService<ExceptionOperations>().FormatException(e);
                _Logger.Log($"Compile failed: {es}", e);
                throw new ScriptRunException($"Fail to compile script {es}", (int)XExceptionCodeEnum.SCRIPT_COMPILE_FAIL);
            }
        }


        /// <summary>
        /// Called from executional script UI which has script file path param.
        /// Compile the script and run it.
        /// </summary>
 
        public void RunScript(string fullFilePath)
        {
            // A compile failure throws here, so RunCompiledScript never starts and the engine is
            // not returned to the pool by this call.
            this.CompileScript(fullFilePath);
            this.RunCompiledScript();
        }

        /// <summary>
        /// Called from Scriptable Operation UI which passes the script as a string param.
        /// Compile the script and run it.
        /// </summary>
        /// <param name="scriptStr"></param>
        public void RunScriptFromStr(string scriptStr)
        {
            this.CompileScriptFromStr(scriptStr);
            this.RunCompiledScript();    
        }

        /// <summary>
        /// run the script already compiled
        /// </summary>
        private void RunCompiledCode()
        {
            // StartRun is reported on the worker thread just before execution, not when the caller
            // began.
            if (this.ScriptRunId != null)
                ScriptRunMgr.Get().StartRun(this.ScriptRunId.Value);

            // Running in the scope lets the script read variables shared through
            // ShareVariableToScript.
            if (scope != null)
            {
                _Logger.Log()(LogSeverityEnum.Info, "About to run script within scope.");
                _CCode.Execute(scope);
            }
            else
            {
                _Logger.Log()(LogSeverityEnum.Info, "About to run script.");
                _CCode.Execute();
            }
        }

        /// <summary>
        /// Wraps the action so that any exception raised on the worker thread is captured instead
        /// of ending the thread unhandled.
        /// </summary>
        private void SafeExecute(Action action, out Exception exception)
        {
            exception = null;

            try
            {
                action();
            }
            catch (Exception e)
            {
                exception = e;
            }
        }

        /// <summary>
        /// Called from RunScript() or RunScriptFromStr()
        /// </summary>
        private void RunCompiledScript()
        {
            try
            {
                {
                    Exception ex = null;
                    // The lambda assigns the local ex from the worker thread. Join makes the value
                    // visible here before it is read.
                    _ScriptRunThread = new Thread(() => SafeExecute(() => RunCompiledCode(), out ex));
                    _ScriptRunThread.Start();
                    _ScriptRunThread.Join();

                    // EndRun is reported for both success and failure, but before the exception is
                    // examined.
                    if (this.ScriptRunId != null)
                        ScriptRunMgr.Get().EndRun(this.ScriptRunId.Value);

                    if (ex != null)
                    {
                        // Rethrowing on the calling thread lets the catch blocks below classify
                        // what the script raised, including SystemExit from sys.exit.
                        throw ex;
                    }
                    // Reached only when the script ran to completion with no exception.
                    if (this.ScriptRunId != null)
                        ScriptRunMgr.Get().SetRunSuccess(this.ScriptRunId.Value);
                }
            }
            catch (ScriptReturnException ie)
            {
                if (this.ScriptRunId != null)
                    ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "Exception");

                // Status, notification and log are set, then the same exception goes on to the
                // caller.
                this.SendNotification("Script Exception", ie.Message);

                _Logger.Log()(LogSeverityEnum.Info, "Exception returned from .NET ({0}).", ie.Message);
                throw;
            }
            catch (ScriptStopException se)
            {
                // This is the only outcome that is logged and not passed on: the caller returns
                // normally.
                if (this.ScriptRunId != null)
                    ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "Stopped");

                this.SendNotification("Script Stopped", se.Message);

                _Logger.Log()(LogSeverityEnum.Info, "Script stopped by user ({0}).", se.Message);
            }

            // script exited with return value.
            catch (SystemExitException es)
            {
                object arg;
                // The exit code is read from the SystemExit the script raised. For example,
                // sys.exit(3) gives 3, sets status "ErrorCode" and throws. sys.exit() or
                // sys.exit(0) counts as success.
                this._ScriptExitCode = es.GetExitCode(out arg);

                _Logger.Log()(LogSeverityEnum.Info, "Script exited with code {0}.", this._ScriptExitCode);

                if (this._ScriptExitCode != 0)
                {
                    if (this.ScriptRunId != null)
                        ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "ErrorCode");

                    this.SendNotification("Script Error", $"Script exited with non-Zero code {this._ScriptExitCode}");
                    _Logger.Log()(LogSeverityEnum.Error, "Script exited with code {0}.  This indicates an error.  Throwing ScriptRunException.", this._ScriptExitCode);
                    // An exception thrown inside a catch block is not handled by the sibling catch
                    // blocks below it; it leaves the method after the finally block runs.
                    throw new ScriptRunException(
                        $"Script returned error code {this._ScriptExitCode} from sys.exit().");
                }
                else
                {
                    if (this.ScriptRunId != null)
                        ScriptRunMgr.Get().SetRunSuccess(this.ScriptRunId.Value);
                }
            }
            catch (ThreadAbortException at)
            {
                if (this.ScriptRunId != null)
                    ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "Aborted");

                this.SendNotification("Script Aborted", at.Message);

                _Logger.Log()(LogSeverityEnum.Warning, "Script aborted by user ({0}).", at.Message);
                throw;
            }
            catch (Exception e) when (!(e is XException))
            {
                if (this.ScriptRunId != null)
                    ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "Exception");

                string es = engine.GetService<ExceptionOperations>().FormatException(e);

                this.SendNotification("Script Exception", es);

                _Logger.Log($"Executing Script: {es}", e);
                throw new ScriptRunException($"Exception from Script: {es}");
            }
            catch (XException e)
            {
                if (this.ScriptRunId != null)
                    ScriptRunMgr.Get().SetRunStatusStr(this.ScriptRunId.Value, "Exception");

                this.SendNotification("Script Exception", e.Message);

                _Logger.Log($"Executing Script", e);
                throw;
            }

            finally
            {
                // Runs on every outcome of execution, so the engine goes back to the pool even
                // when the script fails.
                lock(_FreeEnginesQ)
                {
                    // python engine can be reused, put it in queue for faster code; a second run
                    // of this runner must not queue it again.
                    if (!_FreeEnginesQ.Contains(this.engine))
                        _FreeEnginesQ.Enqueue(this.engine);

                    // The logged count is the size after the check, whether or not this call added
                    // the engine.
                    _Logger.Log()(LogSeverityEnum.Debug, "Adding a python engine to free queue. Size of queue = {0} after added.",
                        _FreeEnginesQ.Count);
                }

                _CCode = null;
            }
        }

        private void SendNotification(string topic, string message)
        {
        }

        /// <summary>
        /// Abort the running of script
        /// </summary>
        public void AbortScript()
        {
           // Does nothing when no run has started on this runner.
           if (_ScriptRunThread!=null)
           {
               _ScriptRunThread.Abort();
               _ScriptRunThread = null;
           }
        }

        /// <summary>
        /// Used for pass parameters from dotNet to a script.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="obj"></param>
        public void ShareVariableToScript(string name, object obj)
        {
            try
            {
                // The scope is created here when a variable is shared before compilation, and the
                // compile methods reuse it.
                if (scope == null)
                {
                    scope = engine.CreateScope();
                    
                }
                // pyre not support checking if an attribut name in scope.  Workaround here to check:
                bool variableExists = false;
                IEnumerable<string> varNames = scope.GetVariableNames();
                foreach (string varName in varNames)
                {
                    // The match ignores case, so an existing "Count" also blocks sharing "count".
                    if (string.Compare(varName, name, true) == 0)
                    {
                        variableExists = true;
                    }
                }
                // A name that already exists keeps its old value. The new object is silently
                // ignored, not replaced.
                if (variableExists == false)
                {
                    scope.SetVariable(name, obj);
                }
            }
            catch(Exception ex)
            {
                _Logger.Log("Sharing variable to script.", ex);
                // Any failure, including scope creation, is wrapped in a ScriptRunException that
                // keeps the original exception as inner.
                throw new ScriptRunException("Fail to create script scope variable: "+ex.Message, ex);
            }
        }
        #endregion Public Method
        #region Private Method

        private void Initialize()
        {
            try
            {
                _Logger.Log()(LogSeverityEnum.Debug, "Initializing PythonScriptRunner.");

                // The lock keeps two runners constructed at the same time from dequeuing the same
                // engine.
                lock (_FreeEnginesQ)
                {
                    if (_FreeEnginesQ.Count > 0)
                    {
                        _Logger.Log()(LogSeverityEnum.Debug, "Reusing a python engine from queue of size {0}", _FreeEnginesQ.Count);
                        // Get an engine from the queue
                        engine = _FreeEnginesQ.Dequeue();
                    }
                    else
                    {
                        Dictionary<string, object> options = new Dictionary<string, object>();
                        // These options are only used when a new engine is created. A pooled
                        // engine keeps the options it was created with.
                        options["LightweightScopes"] = true; 
                        _Logger.Log(LogSeverityEnum.Debug, "Creating a new python engine because none available in Queue");

                        // Make a new one 
                        engine = IronPython.Hosting.Python.CreateEngine(options);
                    }
                }

                // The list is built again on every construction, so a reused engine loses any
                // script folder added by an earlier AddSearchPaths.
                StringCollection paths = new StringCollection();
                paths.Add(System.Environment.CurrentDirectory);
                paths.Add(AppDomain.CurrentDomain.BaseDirectory);

                // The relative path is resolved against the current directory and added only when
                // the folder exists.
                DirectoryInfo di = new DirectoryInfo(@"../../../../Common/3rdParty/IronPython/Version 2.7/Lib");
                if (di.Exists)
                {
                    paths.Add(@"../../../../Common/3rdParty/IronPython/Version 2.7/Lib");
                }
                DirectoryInfo di2 = new DirectoryInfo(@"C:/Program Files (x86)/IronPython 2.7/Lib");
                if(di2.Exists)
                {
                    paths.Add(@"C:/Program Files (x86)/IronPython 2.7/Lib");
                }

                // Add on the User's specifed path
                string ScriptHomePath;
                IniMgr.Get.GetStringFromConfig(DevHelper.Get.SysCfgName, "SYSTEM", "ScriptHomePath", out ScriptHomePath);
                // The configured value is added without an existence check.
                paths.Add(ScriptHomePath);

                foreach (var search in paths)
                {
                    _Logger.Log()(LogSeverityEnum.Debug, "Adding the following search path to Python Engine: {0}", search);
                }

                string[] searchPaths = new string[paths.Count];
                paths.CopyTo(searchPaths, 0);

                // SetSearchPaths replaces the engine's whole search path list rather than
                // appending to it.
                engine.SetSearchPaths(searchPaths);
            }
            catch(Exception e)
            {
                _Logger.Log("Initialize.", e);
                // Pool, path or config failures all surface as an XException with the original
                // message.
                throw new XException($"Fail to setup Script Engine:: {e.Message}");
            }
        }


        /// <summary>
        /// Add search paths on special case if needed.
        /// </summary>
        /// <param name="fullFilePath"></param>
        private void AddSearchPaths(string fullFilePath)
        {
            ICollection<string> paths = engine.GetSearchPaths();
            string scriptDir = Path.GetDirectoryName(fullFilePath);

            // Adds the folder only once. For example, a script at C:\s\a.py adds C:\s unless C:\s
            // is already in the list.
            if(!paths.Contains(scriptDir))
            {
                paths.Add(scriptDir);
                engine.SetSearchPaths(paths);
            }
        }


        #endregion Private Method

    }

}
