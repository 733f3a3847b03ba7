
/*
 * Process-wide singleton with no state or behavior besides its Get accessor, which creates the
 * instance on first use.
 */
namespace BelteVik.Instrument.Helper
{
    public class OmicsCalHelper 
    {
        private static object _objLock = new object();
        private static volatile OmicsCalHelper _Instance = null;

        private OmicsCalHelper() { }
       
        public static OmicsCalHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        // The second null check inside the lock means only one of several racing
                        // first callers constructs the instance.
                        if (_Instance == null)
                        {
                            _Instance = new OmicsCalHelper();
                        }
                    }
                }
                return _Instance;
            }
        }
    }
}
