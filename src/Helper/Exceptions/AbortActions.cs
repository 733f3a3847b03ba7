/*
 * Abort handling options. Each value is its own bit, so options combine; for example,
 * HardwareError | UserActionNeeded is 128 + 2 = 130.
 */
using System;

namespace BelteVik.Helper.Exceptions
{
    [Flags]
    public enum AbortActions : int
    {
        None = 0,
        Unrecoverable = 1,
        UserActionNeeded = 2,
        NoStackTrace = 4,
        ConfigFileError = 8,
        ParameterError = 16,
        AbortedByUser = 32,
        SoftwareBug = 64,
        HardwareError = 128,
        NonCriticalSubsystem = 256,
        ContinueIfNoUserAction = 512,
        ApplicationShutdown = 1024,
        RetryOperation = 2048,
        StopRunTask = 4096,
    }
}
