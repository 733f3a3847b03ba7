/*
 * Workflow exception for engineer script run failures. It supplies its own description and an
 * ErrorNo that defaults to ENGINEER_SCRIPT_ERROR, and each constructor passes its message, inner
 * exception and error code to the matching WorkflowException constructor.
 */
using System;

namespace BelteVik.Helper.Exceptions
{
    public class EngineerScriptException : WorkflowException
    {
        protected override string Descript { get; } = "Instrument encountered engineer script run error";
        public override int ErrorNo { get; protected set; } = (int) WorkflowStepError.ENGINEER_SCRIPT_ERROR;
        public EngineerScriptException() { }
        public EngineerScriptException(int error) : base(error) { }
        public EngineerScriptException(string message) : base(message) { }
        public EngineerScriptException(string message, int error) : base(message, error) { }
        public EngineerScriptException(string message, Exception inner) : base(message, inner) { }
        public EngineerScriptException(string message, Exception inner, int error) : base(message, inner, error) { }
    }
}
