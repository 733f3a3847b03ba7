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
        Warning = 3,
        Error = 4,
    }
}
