/*
 * Process-wide singleton holding one float progress value. Callers set and read it through
 * CurProgress and put it back to 0 with Reset.
 */
namespace BelteVik.Instrument.Helper
{
    public class OmicsProgressHelper
    {
        private static object _objLock = new object();
        private static volatile OmicsProgressHelper _Instance = null;
        private float _CurProgress = 0.0f;

        private OmicsProgressHelper() { }
        public static OmicsProgressHelper Get
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new OmicsProgressHelper();
                        }
                    }
                }
                return _Instance;
            }
        }
        public void Reset()
        {
            _CurProgress = 0.0f;
        }
        /// <summary>
        /// No range is enforced: whatever value is stored is returned unchanged until the next set
        /// or Reset.
        /// </summary>
        public float CurProgress
        {
            get { return _CurProgress; }
            set { _CurProgress = value; }
        }
    }
}
