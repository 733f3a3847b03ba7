using BelteVik.Instrument.Helper;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelteVik.Tests
{
    /// <summary>
    /// Registers the shipped configs once, the way the host does before it uses the library.
    /// </summary>
    public static class Setup
    {
        private static bool _done;

        public static void Configs()
        {
            lock (typeof(Setup))
            {
                if (_done)
                    return;
                OmicsDevHelper.Get.PreCreateConfig();
                _done = true;
            }
        }
    }
}
