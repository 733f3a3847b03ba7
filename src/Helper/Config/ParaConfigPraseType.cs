/*
 * Two config kinds: STD is 0 and DIO is 1.
 */
namespace BelteVik.Helper.Config
{
    public enum ParaConfigPraseType : int
    {
        ParaConfigPraseType_STD = 0,
        ParaConfigPraseType_DIO = 1,
    }
}
