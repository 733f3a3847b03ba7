/*
 * Sorts scripts into engineer scripts and all other kinds.
 */
namespace BelteVik.Helper.Script
{
    public enum ScriptTypeEnum
    {
        ENGINEER,
        OTHER,
    }
}
