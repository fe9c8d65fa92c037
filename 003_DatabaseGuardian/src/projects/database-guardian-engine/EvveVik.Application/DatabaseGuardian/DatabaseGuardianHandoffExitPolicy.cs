/*
 * Derives the wait for termination confirmation as one third of the graceful-exit timeout, clamped
 * to 2–10 seconds. For example, 15 s gives 5 s, 3 s gives 2 s, and 60 s gives 10 s. Timeouts of
 * zero or less, or over two minutes, are rejected.
 */
using System;

namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianHandoffExitPolicy
{
    public static TimeSpan GetTerminationConfirmationTimeout(TimeSpan gracefulExitTimeout)
    {
        if (gracefulExitTimeout <= TimeSpan.Zero || gracefulExitTimeout > TimeSpan.FromMinutes(2))
        {
            throw new ArgumentOutOfRangeException(nameof(gracefulExitTimeout));
        }
        var seconds = Math.Clamp(gracefulExitTimeout.TotalSeconds / 3.0, 2.0, 10.0);
        return TimeSpan.FromSeconds(seconds);
    }
}
