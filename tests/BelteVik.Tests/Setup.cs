using System;
using System.Diagnostics;
using System.Threading;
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

        /// <summary>Polls the condition until it holds or the time is up; returns its last value.</summary>
        public static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
                Thread.Sleep(5);
            return condition();
        }
    }
}
