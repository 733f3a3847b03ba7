/*
 * Carries one status message of a script run: its type, its text and an optional run id.
 */
using System;

namespace BelteVik.Helper.Common
{
    /// <summary>
    /// One status message of a script run, sent to the subscribers of OnStatusMessageTrace.
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(StatusMessageType messageType, string message, int? scriptRunId = null)
        {
            MessageType = messageType;
            Message = message;
            ScriptRunId = scriptRunId;
        }

        public StatusMessageType MessageType { get; }
        public string Message { get; }
        public int? ScriptRunId { get; }

        public override string ToString()
        {
            // With a run id of 3, the text starts with "[3] " before the type and the message;
            // without an id, the brackets are left out.
            return ScriptRunId.HasValue
                ? Str.SafeFmt("[{0}] {1}: {2}", ScriptRunId.Value, MessageType, Message)
                : Str.SafeFmt("{0}: {1}", MessageType, Message);
        }
    }
}
