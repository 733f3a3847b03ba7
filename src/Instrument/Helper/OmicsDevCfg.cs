/*
 * One device entry read from a DEV_n section of the system config.
 */
namespace BelteVik.Instrument.Helper
{
    public class OmicsDevCfg
    {
        public int Id;
        public string Name;
        public bool IsSimulated;
    }
}
