/*
 * Defines a controllable script that is loaded from a file or a string, then run, paused, resumed,
 * stopped, reset or aborted. State and the two events report progress and state changes.
 */
using BelteVik.Helper.Common;

namespace BelteVik.Helper.Script
{
    public enum ScriptState
    {
        Idle,

        Running,

        Pausing,

        Paused,

        Stopping,

        Finished,

		/// <summary>
		/// None comes after Finished, so it takes the value 6, because member order sets these
		/// values.
		/// </summary>
		None,
	}


    public interface IScript
    {
        int? ScriptRunId { get; set; }

        //新脚本设计
        int InitScriptFile(string fileName);

        int InitScriptString(string scriptStr);

        string ScriptFileName { get; set; }

        string ScriptFileContent { get; set; }
        //结束

        void Run();

        void RequestStop();

        void RequestPause();

        void Resume();

        void Reset();

        void Abort();

        ScriptState State { get; }

        void SetScriptStatusStr(string statusStr);

        bool SkipWait { get; set; }

        event System.EventHandler<StatusEventArgs> OnStatusMessageTrace;

        event System.EventHandler OnScriptStateChanged;
    }
}
