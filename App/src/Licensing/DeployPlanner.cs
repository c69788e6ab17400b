/*
 * Holds a deployment plan in public fields: install targets, proxy settings, volume rules and the
 * configuration's path, notes and warnings. FilterTargetsByKind reads DeployTargets, so targets
 * must be added first.
 */
using System.Collections.Generic;
using App;
using LayoutAudit;

namespace Licensing;

internal sealed class DeployPlanner
{
    public global::App.MainForm Owner;
    /// <summary>The window that switches pages; PageReceiver is the deploy page, where the receiving terminals are set up.</summary>
    public global::App.MainForm Workspace => Owner;
    public const int PageReceiver = 3;

    /// <summary>
    /// Returns a new list of the targets whose Kind equals kind, in DeployTargets order, or an
    /// empty list if none match.
    /// </summary>
    public System.Collections.Generic.List<global::App.InstallTarget> FilterTargetsByKind(global::App.TargetKind kind)
    {
        var list = new System.Collections.Generic.List<global::App.InstallTarget>();
        foreach (var target in DeployTargets)
        {
            if (target.Kind == kind)
                list.Add(target);
        }

        return list;
    }

    public List<InstallTarget> DeployTargets = new();
    public ProxyConfig Conn = new();
    public List<VolumeRule> Symbols = new();
    public string ConfigSourceNote = Resources.Messages.c();
    public string ConfigFingerprint = Resources.Messages.c();
    public List<string> ConfigWarnings = new();
    /// <summary>
    /// Resolved once, when the planner is constructed.
    /// </summary>
    public string ConfigPath = LayoutAudit.BridgeConfig.ResolveConfigPath();
}
