namespace BelteVik.Helper.Common
{
    public enum LangTypeEnum : int
    {
        zhCN = 0,
        enUS = 1,
    }

    /// <summary>
    /// Ordered by severity from Verbose to Error, with Header at 0.
    /// </summary>
    public enum StatusMessageType : int
    {
        Header = 0,
        Verbose = 1,
        Info = 2,
        /// <summary>
        /// A plain status line: anything above it is logged as an error.
        /// </summary>
        Status = Info,
        Warning = 3,
        Error = 4,
    }

    /// <summary>
    /// ASCII control characters that end a pump reply.
    /// </summary>
    public enum ControlChar : int
    {
        ETX = 0x03,
        LF = 0x0A,
        CR = 0x0D,
    }
}
