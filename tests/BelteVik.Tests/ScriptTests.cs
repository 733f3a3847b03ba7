/*
 * Runs EngineerOperations scripts against the shared instrument and checks what ScriptRunMgr
 * records for each run. Most tests create an EngineerOperations on Instrument.Unit, register a
 * script with InitScriptFile or InitScriptString to get a run id, and then call Run. The id is
 * then used to read the run's status string and success flag from the ScriptRunMgr singleton.
 * Script files come from the Scripts folder under the test's base directory. Because the MC600
 * axis position is shared, the move test puts it back in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelteVik.Control.Interface;
using BelteVik.Helper.Exceptions;
using BelteVik.Helper.Script;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// xUnit runs tests in the same named collection one after another, so tests sharing
    /// Instrument.Unit do not overlap.
    /// </summary>
    [Collection("Instrument")]
    public class ScriptTests
    {
        private static string ScriptFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", name);

        [Fact]
        public void ScriptReadsAndMovesASharedDevice()
        {
            var unit = Instrument.Unit;
            // The script moves relative to wherever X stands, so the start position is captured to
            // check the move and to restore it afterwards.
            double before = Instrument.Mc600.Axes["X"].Position;
            var script = new EngineerOperations(unit);
            int runId = script.InitScriptFile(ScriptFile("MoveSlider.py"));
            try
            {
                script.Run();
                Assert.Equal(before + 1, Instrument.Mc600.Axes["X"].Position, 3);
                // The script writes its own status string; both positions are formatted to three
                // decimals, matching F3 here.
                Assert.Equal($"X {before:F3} -> {before + 1:F3} at 20", ScriptRunMgr.Get().GetStatusStr(runId));
                Assert.True(ScriptRunMgr.Get().FindScriptRun(runId).IsSuccess);
            }
            finally
            {
                // MoveTo takes a magnitude and a direction instead of a signed target, so a start
                // of -1.5 is sent as 1.5 with the negative direction.
                unit.MC600.Get<IAxisMotionNew>().MoveTo(new[] { LogicAxisNew.LogicAxis1 }, Math.Abs(before),
                    before < 0 ? MCMoveDirection.MCMoveDirection_Negative : MCMoveDirection.MCMoveDirection_Postive);
            }
        }

        [Fact]
        public void SubScriptBesideTheParentAndAsyncFunctionAreWaitedFor()
        {
            var script = new EngineerOperations(Instrument.Unit);
            int runId = script.InitScriptFile(ScriptFile("Parent.py"));
            script.Run();
            Assert.Equal("function", ScriptRunMgr.Get().GetStatusStr(runId));
            // Single also checks that exactly one run names this run as its parent.
            var child = ScriptRunMgr.Get().ListRuns.Single(r => r.ParentScriptRunId == runId);
            Assert.Equal("Child.py", child.ScriptFileInfo.Name);
            Assert.Equal("child done", child.StatusStr);
            Assert.True(child.IsSuccess);

            // a function started with RunFunctionAsync is the one WaitForAsyncScriptDone waits for
            script = new EngineerOperations(Instrument.Unit);
            // note sleeps 200 ms before appending, so the status is "later" only if
            // WaitForAsyncScriptDone really waited; otherwise the join gives an empty string.
            runId = script.InitScriptString("done = []\ndef note(name):\n    EngineerOperationsClass.Wait(200)\n    done.append(name)\n"
                + "EngineerOperationsClass.RunFunctionAsync(note, 'later')\nEngineerOperationsClass.WaitForAsyncScriptDone(5000)\n"
                + "EngineerOperationsClass.SetScriptStatusStr(','.join(done))");
            script.Run();
            Assert.Equal("later", ScriptRunMgr.Get().GetStatusStr(runId));
        }

        [Fact]
        public async Task PauseResumeAndStopReachARunningScript()
        {
            var script = new EngineerOperations(Instrument.Unit);
            int runId = script.InitScriptFile(ScriptFile("Loop.py"));
            // Run blocks until the script ends, so it runs on the thread pool while this thread
            // pauses and stops it.
            Task run = Task.Run(() => script.Run());
            try
            {
                Assert.True(Setup.WaitFor(() => ScriptRunMgr.Get().GetStatusStr(runId) == "running", 20000));
                script.RequestPause();
                Assert.True(Setup.WaitFor(() => script.State == ScriptState.Paused));
                script.Resume();
                Assert.Equal(ScriptState.Running, script.State);
                // a stop reaches a paused script too
                script.RequestPause();
                Assert.True(Setup.WaitFor(() => script.State == ScriptState.Paused));
                script.RequestStop();
                // WhenAny returns the run task only if the script ended within 5 s of the stop.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
                // Awaiting rethrows anything Run threw after the stop.
                await run;
                Assert.Equal("Stopped", ScriptRunMgr.Get().GetStatusStr(runId));
            }
            finally
            {
                // Stops the looping script even when an assertion failed, so it does not outlive
                // the test.
                script.RequestStop();
                await Task.WhenAny(run, Task.Delay(5000));
            }
        }

        [Fact]
        public void ScriptErrorsComeBackAsTheCodeReportsThem()
        {
            var script = new EngineerOperations(Instrument.Unit);
            // Run before any Init call fails at once, without registering a run.
            var none = Assert.Throws<EngineerScriptException>(() => script.Run());
            Assert.EndsWith("Script file was not provided.", none.Message);

            int runId = script.InitScriptString("import sys\nsys.exit(2)");
            var ex = Assert.Throws<ScriptReturnException>(() => script.Run());
            Assert.Contains("error code 2 from sys.exit()", ex.Message);
            // Each kind of failure leaves its own status string: ErrorCode for sys.exit, Exception
            // for a runtime error, CompileFailed for a syntax error.
            Assert.Equal("ErrorCode", ScriptRunMgr.Get().GetStatusStr(runId));

            runId = script.InitScriptString("MC600.Get().NoSuchCall()");
            ex = Assert.Throws<ScriptReturnException>(() => script.Run());
            Assert.Contains("AttributeError", ex.Message);
            Assert.Equal("Exception", ScriptRunMgr.Get().GetStatusStr(runId));

            runId = script.InitScriptString("def (");
            ex = Assert.Throws<ScriptReturnException>(() => script.Run());
            Assert.Contains("Error code : 11011003.", ex.Message);
            Assert.Equal("CompileFailed", ScriptRunMgr.Get().GetStatusStr(runId));

            // a sub-script's path is taken relative to its parent's file only
            runId = script.InitScriptString("EngineerOperationsClass.RunSubScript('Child.py')");
            ex = Assert.Throws<ScriptReturnException>(() => script.Run());
            Assert.Contains("Cannot get relative path from a non rooted path", ex.Message);
            Assert.Equal("Exception", ScriptRunMgr.Get().GetStatusStr(runId));
        }

        [Fact]
        public void RunnersGetTheirOwnEngineAndRunsTheirOwnId()
        {
            Setup.Configs();
            var runner = new PythonScriptRunner();
            // Two runs on one runner must both succeed, so an engine can be reused.
            runner.RunScriptFromStr("1");
            runner.RunScriptFromStr("1");
            var others = Enumerable.Range(0, 4).Select(n => new PythonScriptRunner()).ToList();
            var modules = new System.Collections.Generic.List<object>();
            foreach (var other in others)
            {
                other.ShareVariableToScript("modules", modules);
                // Each runner imports sys in its own engine; four distinct module objects show
                // that no engine is shared.
                other.RunScriptFromStr("import sys\nmodules.Add(sys)");
            }
            Assert.Equal(4, modules.Distinct().Count());

            // ids of runs registered at the same time
            var ids = new System.Collections.Concurrent.ConcurrentBag<int>();
            // 100000 registrations from parallel threads must yield 100000 distinct ids.
            Parallel.For(0, 100000, n => ids.Add(ScriptRunMgr.Get().AddScriptRunByStr("")));
            Assert.Equal(100000, ids.Distinct().Count());
        }
    }
}
