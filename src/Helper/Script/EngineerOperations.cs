using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BelteVik.Helper.Common;
using BelteVik.Helper.Exceptions;
using BelteVik.Helper.Loggers;
using BelteVik.Properties;

using IronPython.Runtime;

namespace BelteVik.Helper.Script
{
    /// <summary>
    /// Class, which invokes python scripts from belteVik HMI environment. 
    /// </summary>
    public class EngineerOperations : ScriptBase
    {
        private static Exception lastException = null;
        private static Task lastTask = null;
        private static Dictionary<string, Task> lastTaskDic = new Dictionary<string, Task>();
        public static new Exception LastException => lastException;
        public static new Dictionary<string, Task> LastTaskDic => lastTaskDic;
        /// <summary>
        /// Reference to the engineer operations interface.
        /// </summary>
        public IEngineerOperations EngineerOperationsInt { get; private set; }
        private object alockScriptAsync = new object();
        /// <summary>
        /// Default constructor for the class EngineerOperations.
        /// Uses a dedicated logger when a logger name is given.
        /// </summary>
        /// <param name="iEngOps">Reference to an EngOps interface </param>
        /// <param name="loggerName"></param>
        public EngineerOperations(IEngineerOperations iEngOps, string loggerName = "") : base("ScriptRunner" + loggerName)
        {
            EngineerOperationsInt = iEngOps;
            if (!string.IsNullOrEmpty(loggerName))
            {
                _Logger = Loggers.LogMgr.GetLogger("ScriptRunner" + loggerName);
            }
            
        }

        /// <summary>
        /// Runs the current script.
        /// </summary>
        public override void Run()
        {
            // A file name takes precedence over script content when both are set.
            if (String.IsNullOrEmpty(ScriptFileName) && String.IsNullOrEmpty(ScriptFileContent))
            {
                throw new EngineerScriptException(Resources.Str_ScriptFileNotProvided);
            }
            // A run starts only from Idle (script assigned) or Paused; in any other state the call
            // returns without doing anything.
            if (State == ScriptState.Idle || State == ScriptState.Paused)
            {
                base.Run();

                ScriptRunner = new PythonScriptRunner(ScriptRunId);
                var locName = $"{GetType().Name}Class";
                // The script can reach this object under the name "EngineerOperationsClass" and
                // use it to start nested scripts or background functions.
                ScriptRunner.ShareVariableToScript(locName, this);
                // Share all the hardware interfaces with the scripting engine.
                foreach (var item in EngineerOperationsInt.EnumeratePluginHardware())
                {
                    ScriptRunner.ShareVariableToScript(item.Key, item.Value);
                }
                try
                {
                    if (!string.IsNullOrEmpty(ScriptFileName))
                        ScriptRunner.RunScript(ScriptFileName);
                    else if (!string.IsNullOrEmpty(ScriptFileContent))
                        ScriptRunner.RunScriptFromStr(ScriptFileContent);
                }
                catch (Exception ex)
                {
                    _Logger.Log("RunScript", ex);
                    SendStatusMessageError("Script Run {0} returned exception: {1}", ScriptRunId, ex.Message);
                    // The original exception is logged and reported above; callers only receive
                    // its message wrapped in a ScriptReturnException.
                    throw new ScriptReturnException("EngineerOperations: Error happens during script run ({0}).", ex.Message);
                }
                finally
                {
                    // This runs on success and on failure, so the final status and the clean-up of
                    // nested scripts happen even when the script threw.
                    SendStatusMessageInfo("Script Run {0} Ended with StatusStr: {1}", ScriptRunId, ScriptRunMgr.Get().GetStatusStr(ScriptRunId.Value));
                    if (ScriptRunMgr.Get().AreAnyChildScriptsRunning(ScriptRunId.Value))
                    {
                        _Logger.Log()(LogSeverityEnum.Warning, "Parent script ended with subscripts still running.  Sending RequestStop to them.");
                        RequestStop();

                        // Wait up to 60 seconds for nested scripts to honour the stop request,
                        // checking once per second; the one-second sleep comes before the first
                        // check, so the wait always lasts at least one second.
                        DateTime timeout = DateTime.UtcNow.AddMilliseconds(60000);
                        bool subscriptStoped = false;

                        do
                        {
                            Thread.Sleep(1000);
                            if(timeout < DateTime.UtcNow)
                            {
                                break;
                            }
                            subscriptStoped = !ScriptRunMgr.Get().AreAnyChildScriptsRunning(ScriptRunId.Value);
                        } while (!subscriptStoped);

                        // Abort is sent only if nested scripts are still running after the
                        // timeout, because one may have ended between the last poll and this
                        // point.
                        if (!subscriptStoped)
                        {
                            _Logger.Log()(LogSeverityEnum.Error, "Gave up waiting for subscripts to stop.  Sending abort.");
                            if (ScriptRunMgr.Get().AreAnyChildScriptsRunning(ScriptRunId.Value))
                            {
                                Abort();
                            }
                        }

                    }
                    // Clearing the run identifier after the nested scripts have been handled lets
                    // this instance accept a new run; the status lookups above still need the
                    // identifier.
                    ScriptRunId = null;
                }
            }
        }

        /// <summary>
        /// Runs a subscript synchronously.
        /// </summary>
        /// <param name="scriptFile">File path to the script, which will be run.</param>
        public void RunSubScript(string scriptFile)
        {
            EngineerOperations subscript = new EngineerOperations(EngineerOperationsInt);
            // The nested script starts with the parent's run identifier; InitScriptFile below then
            // replaces it with the identifier of its own run.
            subscript.ScriptRunId = this.ScriptRunId;
            var script = subscript as IScript;
            newScriptRunList.Add(script);

            try
            {
                script.ScriptFileName = GetSubscriptPath(scriptFile);
                // Removing the handler before adding it keeps the handler from being attached
                // twice, so each trace message is forwarded to the parent only once.
                subscript.OnStatusMessageTrace -= Script_OnStatusMessageTrace;
                subscript.OnStatusMessageTrace += Script_OnStatusMessageTrace;
                script.ScriptRunId = subscript.InitScriptFile(script.ScriptFileName);
                script.Run();
            }
            catch (Exception ex)
            {
                _Logger.Log("RunSubScript", ex);
                throw;
            }
            finally
            {
                // Detaching, removing from the run list and resetting happen even if the nested
                // script failed, so a failed nested script is not left registered.
                script.OnStatusMessageTrace -= Script_OnStatusMessageTrace;
                newScriptRunList.Remove(script);
                script.Reset();
                script = null;
            }
        }

        [Obsolete("Async scripts will be remoted soon.", false)]
        /// <summary>
        /// Runs a subscript asynchronously.
        /// </summary>
        /// <param name="scriptFile">File path to the script, which will be run.</param>
        public void RunSubScript_async(string scriptFile)
        {
            // The event stays reset until the nested script ends normally; after a stop, abort or
            // error it is never set, and WaitForSubscriptDone then runs until its timeout.
            SubscriptDoneEvent.Reset();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (x, y) =>
            {
                Thread.CurrentThread.Name = "SubscriptRun";
                try
                {
                    RunSubScript(scriptFile);
                    SubscriptDoneEvent.Set();
                    _Logger.Log()(LogSeverityEnum.Info, "Subscript ended normally.");
                }
                catch (ScriptReturnException ex)
                {
                    _Logger.Log()(LogSeverityEnum.Info, "Exception returned from .NET ({0}).", ex.Message);
                }
                catch (ScriptStopException)
                {
                    _Logger.Log()(LogSeverityEnum.Info, "Subscript stopped by user command.");
                }
                catch (ScriptAbortException)
                {
                    _Logger.Log()(LogSeverityEnum.Info, "Subscript aborted by user command.");
                }
                catch (Exception ex)
                {
                    _Logger.Log("Subscript Exception", ex);
                    return;
                }
            };
            bw.RunWorkerAsync();
        }

        public bool WaitForSubscriptDone(int timeout)
        {
            // Throws on timeout rather than returning false, so a true result always means the
            // nested script completed normally.
            if (!SubscriptDoneEvent.WaitOne(timeout))
            {
                _Logger.Log()(LogSeverityEnum.Info, "Subscript timeout.");
                throw new XException("Timeout.");
            }
            return true;
        }

        private void Script_OnStatusMessageTrace(object sender, StatusEventArgs e)
        {
            SendStatus(e);
        }

        /// <summary>
        /// If input argument is relative path -> sets the current file to be the same directory as the script from
        /// which it was called.
        /// If input argument is absolute path -> no changes to input argument.
        /// </summary>
        /// <param name="scriptFileIn">The path to the script: no restriction on being rooted or not.</param>
        private string GetSubscriptPath(string scriptFileIn)
        {
            // Relative paths are resolved against the folder of the calling script, so this
            // instance must have been run from a rooted file path rather than from script content.
            if (System.IO.Path.IsPathRooted(scriptFileIn))
            {
                return scriptFileIn;
            }
            else if(System.IO.Path.IsPathRooted(this.ScriptFileName))
            {
                System.IO.FileInfo finfo = new System.IO.FileInfo(this.ScriptFileName);
                string argScriptFile = System.IO.Path.Combine(finfo.Directory.FullName, scriptFileIn);
                return argScriptFile;
            }
            else
            {
                throw new XException("Code logic error.  Cannot get relative path from a non rooted path.");
            }
        }


        public object GetDeviceObject(string objName)
        {
            return EngineerOperationsInt.GetDeviceObject(objName);
        }

        /// <summary>
        /// Excecute a Python function asynchronously.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public Task RunFunctionAsync(object method, params object[] args)
        {
            // The last exception and the last task are static, so they are shared by every
            // instance; a later call overwrites the values from an earlier one.
            lastException = null;
            return lastTask = Task.Run(() =>
            {
                try
                {
                    ScriptRunner.scope.Engine.Operations.Invoke(method, args);
                }
                catch (Exception e)
                {
                    // Errors are stored and reported here, not rethrown, so the returned task
                    // always completes without a fault.
                    lastException = e;
                    SendStatusMessageError("run {0} error:{1}", method, e);
                }
            });
        }
        /// <summary>
        /// Excecute a Python function with two set of argument asynchronously.
        /// Argument 1: handled as a dictionary data type with "key name" and its value.
        /// Argument 2: a list, which only includes its value.
        /// </summary>
        /// <param name="method">Execute method name</param>
        /// <param name="args1">Argument 1: handled as a dictionary data type with "key name" and its value.</param>
        /// <param name="args">Argument 2: a list, which only includes its value.</param>
        /// <returns></returns>
        public Task RunPythonFunctionAsync(object method, IDictionary<string, object> args1, string taskId = "", params object[] args)
        {
            lastException = null;
            lastTask = Task.Run(() =>
            {
                try
                {
                    // Positional arguments come first and dictionary values follow; the keys are
                    // ignored and only the dictionary's enumeration order decides where each value
                    // goes.
                    List<Object> allargs = new List<Object>();
                    if (args != null)
                        allargs.AddRange(args);
                    if (args1 != null)
                        allargs.AddRange(args1.Values);

                    Object[] objargs = allargs.ToArray();
                    ScriptRunner.scope.Engine.Operations.Invoke(method, objargs);
                }
                catch (Exception e)
                {
                    lastException = e;
                    SendStatusMessageError("run {0} error:{1}", method, e);
                }
            });
            // Only calls that supply an identifier can be waited on later by
            // WaitForAsyncScriptDoneByTaskId.
            if(!string.IsNullOrEmpty(taskId))
                UpdateTaskDic(taskId);
            return lastTask;
        }

        /// <summary>
        /// Wait until the async function exited.
        /// </summary>
        /// <param name="timeOut">Waiting time out in ms.</param>
        public void WaitForAsyncScriptDone(int timeOut)
        {
            if (lastTask == null)
                return;
            // This waits only for the most recently started function; the wait ends silently at
            // the timeout, even if the task has not finished.
            lastTask.Wait(timeOut);
        }
        /// <summary>
        /// Excecute a Python function with multiple functions asynchronously.
        /// The function list type is a normal list or multidimensional array list;
        /// its element is PythonTuple type data which includes a function and list or multidimensional array.
        /// </summary>
        /// <param name="functionList"> A list in list variable PythonTuple（method, （arg1, arg2..））) </param>
        /// <returns></returns>
        public Task RunMultiplePythonFunctionAsync(IList<PythonTuple> functionList, string taskId = "")
        {
            lastException = null;
            lastTask = Task.Run(() =>
            {
                // The functions run one after another on a single background task; an error in one
                // is recorded and the next one still runs.
                for (int i = 0; i < functionList.Count; i++)
                {
                    PythonTuple ele = functionList[i];
                    dynamic method = ele[0];
                    object[] objargs = null;
                    // If the second tuple item is not a list, the function is called with no
                    // arguments.
                    IList<object> ll = ele[1] as IList<object>;
                    if (ll != null)
                    {
                        objargs = new object[ll.Count];
                        ll.CopyTo(objargs, 0);
                    }

                    try
                    {
                        ScriptRunner.scope.Engine.Operations.Invoke(method, objargs);
                    }
                    catch (Exception e)
                    {
                        lastException = e;
                        SendStatusMessageError("run {0} error:{1}", method, e);
                    }
                }
            });
            if (!string.IsNullOrEmpty(taskId))
                UpdateTaskDic(taskId);
            return lastTask;
        }


        public void WaitForAsyncScriptDoneByTaskId(string taskId, int timeOut = 0)
        {
            // An unknown identifier returns at once; a timeout of zero or less waits with no
            // limit.
            if (LastTaskDic.ContainsKey(taskId))
            {
                if (timeOut > 0)
                    LastTaskDic[taskId].Wait(timeOut);
                else
                    LastTaskDic[taskId].Wait();
            }
        }

        private void UpdateTaskDic(string taskId)
        {
            // Reusing an identifier replaces the earlier task, so only the newest task with that
            // identifier can be waited on.
            if (LastTaskDic.ContainsKey(taskId))
                LastTaskDic[taskId] = lastTask;
            else
                LastTaskDic.Add(taskId, lastTask);
        }

        /// <summary>
        /// Starts signalled so the first Lock call passes; each later Lock blocks until UnLock is
        /// called, and one UnLock releases only one waiter.
        /// </summary>
        AutoResetEvent autoEvent = new AutoResetEvent(true);
        /// <summary>
        /// Starts signalled so a wait made before any nested script has been started returns at
        /// once.
        /// </summary>
        ManualResetEvent SubscriptDoneEvent = new ManualResetEvent(true);
        public  void Lock()
        {
            // Wait for notification 
            autoEvent.WaitOne();
        }

        public void UnLock()
        {
            // Indicate the modification is complete
            autoEvent.Set();
        }


    }
}
