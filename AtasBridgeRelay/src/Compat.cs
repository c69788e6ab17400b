using System.Diagnostics;

namespace AtasBridgeRelay;

/// <summary>
/// net48 lacks <c>Environment.TickCount64</c> and no package supplies it (Polyfill covers the other
/// net48 gaps), so this C# 14 extension member lets the relay's calls stand as written. It counts
/// milliseconds from the monotonic Stopwatch clock, which does not wrap after 24.9 days as
/// <c>Environment.TickCount</c> does.
/// </summary>
internal static class Compat
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
