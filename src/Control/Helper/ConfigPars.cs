/*
 * An empty class with only a parameterless constructor and no state.
 */
namespace BelteVik.Control.Helper
{
    public class ConfigPars
    {
        public ConfigPars()
        { }
    }
}
