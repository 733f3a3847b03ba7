/*
 * Ranks log severities from Trace at 0 to Fatal at 5, with Never set far above at 99.
 */
namespace BelteVik.Helper.Loggers
{
    public enum LogSeverityEnum
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5,
        Never = 99,
    }
}
