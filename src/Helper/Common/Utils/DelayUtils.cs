using System.Diagnostics;
using System.Threading;

namespace BelteVik.Helper.Common.Utils
{
    public static class DelayUtils
    {
        /// <summary>
        /// Waits the given number of microseconds: whole milliseconds sleep, the rest spins.
        /// </summary>
        public static void UsDelay(int microseconds)
        {
            if (microseconds <= 0)
                return;
            Stopwatch sw = Stopwatch.StartNew();
            long ticks = microseconds * Stopwatch.Frequency / 1000000L;
            if (microseconds >= 2000)
                Thread.Sleep(microseconds / 1000 - 1);
            while (sw.ElapsedTicks < ticks)
                Thread.SpinWait(10);
        }
    }
}
