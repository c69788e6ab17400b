using System.Collections.Generic;

namespace Licensing
{
    /// <summary>
    /// The self-check's report: one CheckResult per check, extra lines for the header, and the
    /// time of the whole run.
    /// </summary>
    public sealed class CheckReport
    {
        public List<CheckResult> Checks { get; } = new List<CheckResult>();
        public List<string> Info { get; } = new List<string>();
        public long TotalMs { get; set; }

        public int CountFailures()
        {
            int failures = 0;
            foreach (CheckResult check in Checks)
            {
                if (!check.Pass)
                    failures++;
            }
            return failures;
        }

        public bool IsPassing()
        {
            return CountFailures() == 0;
        }
    }
}
