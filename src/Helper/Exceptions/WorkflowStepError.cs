namespace BelteVik.Helper.Exceptions
{
    /// <summary>
    /// Error numbers of the workflow steps, taken from the XExceptionCodeEnum blocks.
    /// </summary>
    public enum WorkflowStepError : int
    {
        ENGINEER_SCRIPT_ERROR = XExceptionCodeEnum.SCRIPT_ENGINEER_FAIL,
    }
}
