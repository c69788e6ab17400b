/*
 * Encodes the three-step setup wizard as pure functions over flags and counts, with no UI or I/O,
 * so progress and text can be computed and tested directly. Step indices are 0 to 2, StepCount is
 * the upper bound, and AllDone (-1) means nothing is pending. NextPendingStep and AreStepsDone
 * both apply the order install, mapping, start, while the text methods map a step index to strings
 * and return empty text for unknown indices. CountActiveRules counts the mapping rows that are
 * usable.
 */
using System.Collections.Generic;
using LayoutAudit;

namespace App;

/// <summary>Pure wizard ordering for tests and progress rendering.</summary>
public static class SetupSteps
{
    public const int StepInstall = 0;
    public const int StepMapping = 1;
    public const int StepStart = 2;
    public const int StepCount = 3;
    /// <summary>All steps complete; every step is considered done.</summary>
    public const int AllDone = -1;

    /// <summary>Returns the first incomplete step for the wizard's next action,
    /// or <see cref="AllDone"/>. Pure for tests.</summary>
    public static int NextPendingStep(bool installDeployed, bool installConfirmed,
                               bool mappingConfirmed, bool serverRunning)
    {
        // Install needs both deployment and confirmation. With deployment true, confirmation false
        // and everything else true, the result is still 0.
        if (!installDeployed || !installConfirmed) return StepInstall;
        if (!mappingConfirmed) return StepMapping;
        if (!serverRunning) return StepStart;
        return AllDone;
    }

    /// <summary>Returns whether a specific step is done.</summary>
    public static bool IsStepDone(int step, bool installDeployed, bool installConfirmed, bool mappingConfirmed, bool serverRunning)
    {
        // Unknown indices, including AllDone, count as not done.
        return step switch
        {
            StepInstall => installDeployed && installConfirmed,
            StepMapping => mappingConfirmed,
            StepStart => serverRunning,
            _ => false,
        };
    }

    public static bool AreStepsDone(int step, bool installDeployed, bool installConfirmed, bool mappingConfirmed, bool serverRunning)
    {
        // Out-of-range steps, AllDone included, return false instead of being looped over.
        if (step < StepInstall || step >= StepCount) return false;
        // Checks every step up to and including the given one. For step 1, both install and
        // mapping must be done.
        for (int i = StepInstall; i <= step; i++)
        {
            if (!IsStepDone(i, installDeployed, installConfirmed, mappingConfirmed, serverRunning)) return false;
        }
        return true;
    }

    /// <summary>Returns a step's short title for the wizard body.</summary>
    public static string GetStepTitle(int step)
    {
        // Unknown steps return an empty string, like the other text methods.
        return step switch
        {
            StepInstall => "Verify MT5 installation",
            StepMapping => "Verify instrument mapping",
            StepStart => "Start the bridge server",
            _ => string.Empty,
        };
    }

    /// <summary>Returns the body text describing a step's current state.</summary>
    public static string GetStepStatus(int step, bool installDeployed, int deployedCount, bool installConfirmed,
                                       int mappedCount, bool mappingConfirmed, bool serverRunning)
    {
        // deployedCount appears only in the install text once files are deployed; mappedCount only
        // once mapping is confirmed.
        return step switch
        {
            StepInstall => installDeployed
                ? "Files are detected (" + deployedCount + " file(s)). Confirm install completion, then continue."
                : "Detect MT5 and deploy AtasBridgeRelay.mq5 into MQL5\\Experts before enabling the bridge.",
            StepMapping => mappingConfirmed
                ? mappedCount + " instrument mapping(s) are enabled. Confirm verification, then continue."
                : "Add at least one ATAS -> MT5 instrument mapping and confirm it.",
            StepStart => serverRunning
                ? "All setup steps are complete. The bridge is running."
                : "Restart the ATAS indicator so it listens, then attach the MT5 EA and click Start below.",
            _ => string.Empty,
        };
    }

    /// <summary>Returns a short hint shown under a step.</summary>
    public static string GetStepHint(int step)
    {
        // StepStart and unknown steps have no hint and return an empty string.
        return step switch
        {
            StepInstall => "Click Detect to find your MT5 terminal directory, then Install to copy the EA.",
            StepMapping => "Map the exact ATAS ticker to the matching MT5 symbol (e.g. GC -> XAUUSD).",
            _ => string.Empty,
        };
    }

    /// <summary>Returns the overall bridge status line.</summary>
    public static string GetStatusText(bool serverRunning, bool clientConnected)
    {
        // The order matters: a connected client is reported only while the server runs, and a
        // stopped server hides the client state.
        if (serverRunning && clientConnected) return "server: running, EA connected";
        if (serverRunning) return "server: running, waiting for EA";
        return "server: stopped";
    }

    /// <summary>Returns true when at least one enabled, validly-mapped row exists.</summary>
    public static bool CountActiveRules(List<VolumeRule> mappings, out int enabledCount)
    {
        // Reset before the null check, so a null list reports 0 through the out value.
        enabledCount = 0;
        if (mappings == null) return false;
        foreach (var m in mappings)
        {
            if (m == null) continue;
            // A row counts only if it is enabled and both Atas and Infix are non-blank; null rows
            // are skipped.
            bool valid = m.Enabled && !string.IsNullOrWhiteSpace(m.Atas) && !string.IsNullOrWhiteSpace(m.Infix);
            if (valid) enabledCount++;
        }
        return enabledCount > 0;
    }
}
