/*
 * Decides whether an online trial attempt may go ahead, based on a persisted TrialState, and
 * builds the path of that state's file under the bridge data root. An attempt is refused once
 * Final equals the Bbn() marker, or while fewer than MinMinutesBetweenTries minutes have passed
 * since the last try.
 */
using System;
using System.IO;
using App;

namespace Licensing
{
    internal sealed class TrialState
    {
        public string Final;
        public string LastError;
        public long LastTryUtc;
        public int Attempts;
    }

    internal static partial class TrialPolicy
    {
        public const int MinMinutesBetweenTries = 10;
        public const string FinalUsed = "TRIAL_USED";

        private static string GetStatePath()
        {
            return Path.Combine(BridgeEnvironment.GetDataRoot(), Resources.Messages.IE(), Resources.Messages.BpO());
        }

        /// <summary>
        /// A null state allows an attempt, and LastTryUtc 0 means no earlier try. Example:
        /// LastTryUtc 1000 with now 1500 gives 500, which is below 600 seconds, so the attempt is
        /// refused; now 1600 allows it. A clock set back gives a negative gap and so also refuses.
        /// </summary>
        public static bool CanAttemptTrial(TrialState state, long nowUtc)
        {
            if (state == null)
                return true;
            if (string.Equals(state.Final, Resources.Messages.Bbn(), StringComparison.Ordinal))
                return false;
            if (state.LastTryUtc > 0L && nowUtc - state.LastTryUtc < MinMinutesBetweenTries * 60L)
                return false;
            return true;
        }
    }
}
