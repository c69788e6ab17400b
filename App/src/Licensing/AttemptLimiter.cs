using System;
using System.Collections.Generic;

namespace Licensing
{
    /// <summary>
    /// Bounds the relay's automatic restarts: at most MaxAttempts within Window. The caller keeps
    /// the list and records an attempt itself after TryAcquire allows it.
    /// </summary>
    internal static class AttemptLimiter
    {
        public const int MaxAttempts = 3;
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Drops the attempts older than Window, then allows one more while fewer than MaxAttempts
        /// remain.
        /// </summary>
        public static bool TryAcquire(List<DateTime> attemptsUtc, DateTime now)
        {
            attemptsUtc.RemoveAll(t => now - t >= Window);
            return attemptsUtc.Count < MaxAttempts;
        }

        public static int CountRecent(List<DateTime> attemptsUtc, DateTime now)
        {
            return attemptsUtc.Count(t => now - t < Window);
        }
    }
}
