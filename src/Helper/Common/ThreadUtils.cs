using System;
using System.Threading;

namespace BelteVik.Helper.Common {
  /// <summary>
  /// A collection of utility methods that work with threads.
  /// </summary>
  public static class ThreadUtils {
    public delegate bool QuitCondition();

    public static void Delay() {
      Delay(1);
    }

    public static void Delay(TimeSpan timeSpan) {
      // Fractions are rounded to whole milliseconds, for example 2.5 ms becomes 2 ms under
      // banker's rounding.
      Delay((int)Math.Round(timeSpan.TotalMilliseconds));
    }

    /// <summary>
    /// Passes the specified amount of time. 
    /// Useful to avoid frozen user interfaces.
    /// </summary>
    public static void Delay(int delayTime_ms) {
      // Longer waits sleep in 10 ms steps to cut wake-ups; short waits use 1 ms steps for finer
      // resolution.
      int sleepIncr_ms = ((delayTime_ms >= 50) ? (10) : (1));
      DateTime minTimeToResumeExecution = DateTime.UtcNow.AddMilliseconds(delayTime_ms);
      try {
        // A do-while, so it always sleeps at least once even when delayTime_ms is zero or
        // negative.
        do {
          Thread.Sleep(sleepIncr_ms);
        } while (DateTime.UtcNow < minTimeToResumeExecution);
      } catch {
      }
    }

    public static void Wait(int pauseTimeInMilliSeconds) {
      DateTime until = DateTime.UtcNow.AddMilliseconds(pauseTimeInMilliSeconds);
      while (DateTime.Compare(DateTime.UtcNow, until) < 0) {
        Delay();
      }
    }

    public static void Wait(int pauseTimeInMilliSeconds, QuitCondition condition) {
      DateTime until = DateTime.UtcNow.AddMilliseconds(pauseTimeInMilliSeconds);
      while (DateTime.Compare(DateTime.UtcNow, until) < 0) {
        // The condition is checked only after each 100 ms step, so a return can lag the condition
        // by up to about 100 ms and may overshoot the timeout.
        Delay(100);
        if (condition != null) {
          if (condition())
            return;
        }
      }
    }

    /// <summary>
    /// Waits for a encounter of condition(), or a max time
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="timeout_ms"></param>
    /// <returns></returns>
    public static bool WaitUntil(QuitCondition condition, int timeout_ms) {
      DateTime? stopWaiting = null;
      // A timeout of zero or less means wait forever.
      if (timeout_ms > 0) {
        stopWaiting = DateTime.UtcNow.AddMilliseconds(timeout_ms);
      }
      // The condition is tested before the first delay, so a condition that is already true
      // returns immediately; a null condition throws.
      while (!condition()) {
        if ((stopWaiting.HasValue) && (stopWaiting.GetValueOrDefault() < DateTime.UtcNow))
          return false;
        Delay(100);
      }
      return true;
    }
  }
}
