/*
 * Turns a JSON settings tree into bridge settings and renders them as ASCII preset files for the
 * MT4 and MT5 sides. It also installs the matching generated artifact into each available MT4 or
 * MT5 target, and parses and checks preset text. ParseSettings is the only path from JSON: both
 * serializers and InstallArtifacts call it, so a change to which keys are read changes every
 * output. The serializers build text with AppendHeader and FormatBool and finish with
 * ToAsciiBytes. ParseIniBytes reads such bytes back into a key-value map that ValidateInputs
 * compares against a spec array such as Mq4Inputs or Mq5Inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using LayoutAudit;
using Licensing;
using Resources;

namespace App;

public static class BridgeConfig
{
    public const string PresetFileName = "AtasMtBridge.set";

    /// <summary>
    /// Starts from a BridgeSettings with its defaults and overwrites only what the tree supplies,
    /// so a null root, a missing section, a missing key or a value of the wrong type leaves the
    /// default in place. No range checks are made, so a port of 0 or a negative Magic passes
    /// through as read. ConfigFileName, HeartbeatSec, MaxSlippagePoints, Verbose and PollMs are not
    /// read here, so both presets always carry their defaults.
    /// </summary>
    public static BridgeSettings ParseSettings(JsonObject root)
    {
        var settings = new BridgeSettings();
        if (root == null)
        {
            return settings;
        }

        // Sections are fetched with an as cast, so a key holding a string or an array instead of
        // an object is treated like an absent section.
        var peerSection = root[Messages.iW()] as JsonObject;
        if (peerSection != null)
        {
            var peerHost = ReadString(peerSection, Messages.Ir(), null);
            // A blank or whitespace host is ignored rather than stored, so the default peer host
            // survives; a kept value is trimmed.
            if (!string.IsNullOrWhiteSpace(peerHost))
            {
                settings.PeerHost = peerHost.Trim();
            }
        }

        var eaSection = root[Messages.ix()] as JsonObject;
        if (eaSection != null)
        {
            // An integral JSON number is read directly, and a fractional one is truncated by
            // ReadLong, so 42.9 becomes 42.
            settings.Magic = ReadLong(eaSection, Messages.iy(), settings.Magic);
            var clientName = ReadString(eaSection, Messages.iY(), null);
            // The client name is taken only when its trimmed form starts with the same string that
            // SerializeMt5Preset passes to AppendHeader as the platform, compared without case;
            // any other name keeps the default.
            if (!string.IsNullOrWhiteSpace(clientName) && clientName.Trim().StartsWith(Messages.bB(), StringComparison.OrdinalIgnoreCase))
            {
                settings.ClientName = clientName.Trim();
            }
        }

        var tradingSection = root[Messages.iN()] as JsonObject;
        if (tradingSection != null)
        {
            settings.DryRun = ReadBool(tradingSection, Messages.iZ(), settings.DryRun);
        }

        var networkSection = root[Messages.g()] as JsonObject;
        // The downstream and HTTP subsections both sit under the network section and share one
        // port key. If the network section is absent, the null-conditional makes both lookups null
        // and both ports keep their defaults.
        var downstreamSection = networkSection?[Messages.Je()] as JsonObject;
        if (downstreamSection != null)
        {
            settings.DownstreamPort = ReadInt(downstreamSection, Messages.iX(), settings.DownstreamPort);
        }

        var httpSection = networkSection?[Messages.hZ()] as JsonObject;
        if (httpSection != null)
        {
            settings.HttpPort = ReadInt(httpSection, Messages.iX(), settings.HttpPort);
            // The HTTP host uses the same key as the peer host does in its own section; a blank
            // value keeps the default so HttpEndpoint always has a host.
            var httpHost = ReadString(httpSection, Messages.Ir(), null);
            if (!string.IsNullOrWhiteSpace(httpHost))
            {
                settings.HttpHost = httpHost.Trim();
            }
        }

        return settings;
    }

    /// <summary>
    /// Renders the MT4 preset as the shared header, then one line per setting, then two fixed
    /// trailing fragments. Each setting line is a fixed prefix, the value and the Messages.bn()
    /// terminator. Numbers use the invariant culture, so the digits don't depend on the machine's
    /// regional settings.
    /// </summary>
    public static byte[] SerializeMt4Preset(JsonObject root)
    {
        var settings = ParseSettings(root);
        var text = new System.Text.StringBuilder();
        AppendHeader(text, settings, Messages.By());
        text.Append(Messages.ni()).Append(settings.Magic.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());
        text.Append(Messages.nJ()).Append(FormatBool(settings.DryRun)).Append(Messages.bn());
        text.Append(Messages.nj()).Append(settings.MaxSlippagePoints.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());
        text.Append(Messages.nK()).Append(settings.DownstreamPort.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());
        text.Append(Messages.nk()).Append(settings.PeerHost).Append(Messages.bn());
        text.Append(Messages.nL()).Append(settings.ConfigFileName).Append(Messages.bn());
        text.Append(Messages.nl()).Append(FormatBool(settings.Verbose)).Append(Messages.bn());
        text.Append(Messages.nM()).Append(settings.HeartbeatSec.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());
        // These two fragments are appended as they are, with no terminator added here.
        text.Append(Messages.nm());
        text.Append(Messages.nN());
        return ToAsciiBytes(text.ToString());
    }

    /// <summary>
    /// Uses the same header and line layout as the MT4 preset, but starts with two fixed lines and
    /// adds the HTTP endpoint, client name and poll interval. The slippage value is written under a
    /// prefix of its own rather than the MT4 one.
    /// </summary>
    public static byte[] SerializeMt5Preset(JsonObject root)
    {
        var settings = ParseSettings(root);
        var text = new System.Text.StringBuilder();
        AppendHeader(text, settings, Messages.bB());
        text.Append(Messages.nn());
        text.Append(Messages.nO());
        text.Append(Messages.no()).Append(settings.HttpEndpoint).Append(Messages.bn());
        text.Append(Messages.nP()).Append(settings.ClientName).Append(Messages.bn());
        text.Append(Messages.np()).Append(settings.PollMs.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());

        text.Append(Messages.ni()).Append(settings.Magic.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());
        text.Append(Messages.nL()).Append(settings.ConfigFileName).Append(Messages.bn());
        text.Append(Messages.nJ()).Append(FormatBool(settings.DryRun)).Append(Messages.bn());
        text.Append(Messages.nl()).Append(FormatBool(settings.Verbose)).Append(Messages.bn());
        text.Append(Messages.nM()).Append(settings.HeartbeatSec.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());
        text.Append(Messages.nQ()).Append(settings.MaxSlippagePoints.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.bn());
        return ToAsciiBytes(text.ToString());
    }

    /// <summary>
    /// Writes the block that opens both presets. The branch is chosen by exact equality with the
    /// platform string SerializeMt4Preset passes, so any other platform gets the two fixed lines
    /// instead of the downstream port. Every header then carries the platform, Magic, the DryRun
    /// flag and HttpEndpoint.
    /// </summary>
    private static void AppendHeader(System.Text.StringBuilder text, BridgeSettings settings, string platform)
    {
        text.Append(Messages.nq()).Append(Messages.KX()).Append(Messages.nR());
        if (platform == Messages.By())
        {
            text.Append(Messages.nr()).Append(settings.DownstreamPort.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.nS());
        }
        else
        {
            text.Append(Messages.ns());
            text.Append(Messages.nT());
        }

        text.Append(Messages.nt()).Append(platform).Append(Messages.nU());
        text.Append(settings.Magic.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Messages.nu());
        text.Append(FormatBool(settings.DryRun)).Append(Messages.nV());
        text.Append(settings.HttpEndpoint).Append(Messages.bn());
    }

    /// <summary>
    /// These two strings are also the default values of several entries in Mq4Inputs and Mq5Inputs.
    /// </summary>
    private static string FormatBool(bool value)
    {
        return value ? Messages.N() : Messages.i();
    }

    /// <summary>
    /// Maps each UTF-16 unit to one byte: values below 128 are kept and anything else becomes 63,
    /// the ASCII question mark. The output length therefore always equals text.Length; a non-ASCII
    /// letter in ClientName comes out as one question mark, and a character outside the basic plane
    /// as two.
    /// </summary>
    private static byte[] ToAsciiBytes(string text)
    {
        var bytes = new byte[text.Length];
        for (int index = 0; index < text.Length; index++)
        {
            bytes[index] = text[index] < 128 ? (byte)text[index] : (byte)63;
        }

        return bytes;
    }

    /// <summary>
    /// Builds a path rather than an argument list. It joins root, a folder chosen by mt5, a fixed
    /// subfolder and the same artifact file name that InstallArtifacts filters on, using
    /// BridgeEnvironment.CombinePaths.
    /// </summary>
    public static string BuildRunArgs(string root, bool mt5)
    {
        return BridgeEnvironment.CombinePaths(new[] { root, mt5 ? Messages.ie() : Messages.@if(), Messages.nv(), Messages.Km() });
    }

    /// <summary>
    /// Installs artifacts only for targets of kind MT4 or MT5 that are available, and only those
    /// that have a generator and whose file name matches Messages.Km() ignoring case. Each such
    /// artifact raises exactly one counter: Failed when reading or writing fails, Unchanged when
    /// the file on disk already hashes the same, Written otherwise. root is used only to look up
    /// the downstream port for the success message, and a null root gives the default port.
    /// </summary>
    public static InstallReport InstallArtifacts(JsonObject root, IEnumerable<InstallTarget> targets)
    {
        var report = new InstallReport();
        if (targets == null)
        {
            return report;
        }

        foreach (var target in targets)
        {
            if (target == null)
            {
                continue;
            }

            // Targets of other kinds are skipped without a message or a count.
            if (target.Kind != TargetKind.MT4 && target.Kind != TargetKind.MT5)
            {
                continue;
            }

            // An unavailable target gets a message but no counter, so the Summary totals can be
            // lower than the number of targets.
            if (!target.Available)
            {
                report.Messages.Add(Messages.LX() + target.DisplayName + Messages.nW());
                continue;
            }

            foreach (var artifact in target.Artifacts)
            {
                if (artifact == null || !artifact.HasGenerator() || !artifact.FileName.Equals(Messages.Km(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // The generated content is read first; on a read failure the error text is
                    // reported, the failure is counted, and nothing is written for that artifact.
                    if (!ArtifactInstaller.TryReadArtifact(artifact, out var content, out var error))
                    {
                        report.Failed++;
                        report.Messages.Add(Messages.LY() + target.DisplayName + Messages.IJ() + error);
                        continue;
                    }

                    var exists = false;
                    // An exception while probing the destination is swallowed and treated as the
                    // file being absent, which sends the artifact down the write path.
                    try
                    {
                        exists = File.Exists(artifact.Destination);
                    }
                    catch
                    {
                    }

                    // The SHA-256 values of the file and of the new content are compared as text
                    // ignoring case. An identical file is left untouched and gets no new version
                    // marker.
                    if (exists && string.Equals(EmbeddedResources.ComputeFileSha256(artifact.Destination), EmbeddedResources.ComputeSha256(content), StringComparison.OrdinalIgnoreCase))
                    {
                        report.Unchanged++;
                        continue;
                    }

                    // GetDirectoryName gives null or empty for a bare file name, and then no
                    // directory is created.
                    var directory = Path.GetDirectoryName(artifact.Destination);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    if (exists)
                    {
                        report.Messages.Add(Messages.LX() + target.DisplayName + Messages.nw());
                    }

                    // The content is written first and the version marker second, so a marker only
                    // follows a completed content write.
                    ArtifactInstaller.WriteFileAtomically(artifact.Destination, content);
                    ArtifactInstaller.WriteVersionMarker(artifact.Destination);
                    report.Written++;
                    // ParseSettings runs again for each written artifact, only to read
                    // DownstreamPort for this message.
                    report.Messages.Add(Messages.LX() + target.DisplayName + Messages.nX() + artifact.Destination + Messages.If() + BridgeEnvironment.FormatSize(content.Length) + Messages.nx() + ParseSettings(root).DownstreamPort + Messages.bl());
                }
                catch (Exception ex)
                {
                    // Any exception from the steps above, including CreateDirectory and the
                    // writes, counts as Failed. Its message is built by DescribeError for the
                    // destination.
                    report.Failed++;
                    report.Messages.Add(Messages.LY() + BridgeEnvironment.DescribeError(ex, artifact.Destination));
                }
            }
        }

        return report;
    }

    /// <summary>
    /// Splits preset text into trimmed key and value pairs. Messages.bn() is first replaced with
    /// Messages.aJ(), then carriage returns become newlines and the text is split on newlines.
    /// Blank lines, lines starting with ; or #, and lines with no = or with = first are skipped. A
    /// value loses everything from the first Messages.nY() on. Keys are case-sensitive and a
    /// repeated key keeps its last value; a line "  Magic = 42 " gives key Magic and value 42.
    /// </summary>
    public static Dictionary<string, string> ParseIniText(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text))
        {
            return values;
        }

        var lines = text.Replace(Messages.bn(), Messages.aJ()).Replace('\r', '\n').Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
            {
                continue;
            }

            // A separator of -1 means there is no =, and 0 means the key would be empty, so both
            // kinds of line are dropped.
            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var key = line.Substring(0, separator).Trim();
            var value = line.Substring(separator + 1).Trim();
            var commentStart = value.IndexOf(Messages.nY(), StringComparison.Ordinal);
            if (commentStart >= 0)
            {
                value = value.Substring(0, commentStart).Trim();
            }

            if (key.Length != 0)
            {
                values[key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// A null buffer gives an empty map. Otherwise the bytes are decoded as ASCII, where any byte
    /// above 127 becomes a question mark, matching what ToAsciiBytes writes.
    /// </summary>
    public static Dictionary<string, string> ParseIniBytes(byte[]? data)
    {
        return data == null ? new Dictionary<string, string>(StringComparer.Ordinal) : ParseIniText(System.Text.Encoding.ASCII.GetString(data));
    }

    /// <summary>
    /// Returns a list of problem messages, empty when the map fits the specs, and a null map or
    /// spec array yields a single message with no further checks. Otherwise every key absent from
    /// the specs is reported first, in the map's enumeration order, then every required spec
    /// missing from the map, in spec order. Unknown keys are matched case-sensitively; the missing
    /// check uses the map's own comparer, which is ordinal for maps from ParseIniText.
    /// </summary>
    public static List<string> ValidateInputs(Dictionary<string, string> values, InputSpec[] specs)
    {
        var problems = new List<string>();
        if (values == null || specs == null)
        {
            problems.Add(Messages.kw());
            return problems;
        }

        // Duplicate spec names collapse in this set, but a required name that is missing and
        // listed twice is still reported once per spec entry.
        var knownNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in specs)
        {
            knownNames.Add(spec.Name);
        }

        foreach (var pair in values)
        {
            if (!knownNames.Contains(pair.Key))
            {
                problems.Add(Messages.ny() + pair.Key + Messages.nZ());
            }
        }

        foreach (var spec in specs)
        {
            if (spec.Required && !values.ContainsKey(spec.Name))
            {
                problems.Add(Messages.nz() + spec.Name + Messages.OA());
            }
        }

        return problems;
    }

    /// <summary>
    /// Returns a string node's value as is. For a number, boolean or other non-string node it
    /// returns the JSON text with surrounding double quotes trimmed, so 8890 gives the string 8890.
    /// A missing key, or a failure of both reads, returns fallback.
    /// </summary>
    private static string? ReadString(JsonObject section, string key, string? fallback)
    {
        var node = section[key];
        if (node == null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<string>() ?? fallback;
        }
        catch
        {
        }

        try
        {
            return node.ToJsonString().Trim('"');
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Tries an exact int first, then reads a double and truncates toward zero, so 8890.7 becomes
    /// 8890; if both reads fail, fallback is returned.
    /// </summary>
    private static int ReadInt(JsonObject section, string key, int fallback)
    {
        var node = section[key];
        if (node == null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<int>();
        }
        catch
        {
        }

        try
        {
            return (int)node.GetValue<double>();
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Uses the same two-step read as ReadInt, widened to long.
    /// </summary>
    private static long ReadLong(JsonObject section, string key, long fallback)
    {
        var node = section[key];
        if (node == null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<long>();
        }
        catch
        {
        }

        try
        {
            return (long)node.GetValue<double>();
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Anything that is not a JSON boolean returns fallback.
    /// </summary>
    private static bool ReadBool(JsonObject section, string key, bool fallback)
    {
        var node = section[key];
        if (node == null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<bool>();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Ten input specs, each marked required, so ValidateInputs reports every one of them that is
    /// missing from a map.
    /// </summary>
    public static readonly InputSpec[] Mq5Inputs = new[]
    {
        new InputSpec(Messages.Kx(), Messages.Oa(), Messages.OB(), true),
        new InputSpec(Messages.KY(), Messages.i(), Messages.Ob(), true),
        new InputSpec(Messages.OC(), Messages.Oc(), Messages.OD(), true),
        new InputSpec(Messages.ka(), Messages.Od(), Messages.OE(), true),
        new InputSpec(Messages.Oe(), Messages.OF(), Messages.Of(), true),
        new InputSpec(Messages.OG(), Messages.Og(), Messages.OH(), true),
        new InputSpec(Messages.Oh(), Messages.i(), Messages.OI(), true),
        new InputSpec(Messages.Oi(), Messages.OJ(), Messages.Oj(), true),
        new InputSpec(Messages.OK(), Messages.Ok(), Messages.OL(), true),
        new InputSpec(Messages.Ol(), Messages.OM(), Messages.Om(), true),
    };

    /// <summary>
    /// Eleven specs, each required. Six names also appear in Mq5Inputs, and Messages.Oh() defaults
    /// to Messages.N() here but to Messages.i() there.
    /// </summary>
    public static readonly InputSpec[] Mq4Inputs = new[]
    {
        new InputSpec(Messages.ON(), Messages.aO(), Messages.On(), true),
        new InputSpec(Messages.ka(), Messages.OO(), Messages.Oo(), true),
        new InputSpec(Messages.Ky(), Messages.OP(), Messages.Op(), true),
        new InputSpec(Messages.Kz(), Messages.OQ(), Messages.Oq(), true),
        new InputSpec(Messages.OR(), Messages.Or(), Messages.OS(), true),
        new InputSpec(Messages.Kx(), Messages.Oa(), Messages.Os(), true),
        new InputSpec(Messages.OG(), Messages.Og(), Messages.OT(), true),
        new InputSpec(Messages.KY(), Messages.i(), Messages.Ot(), true),
        new InputSpec(Messages.Oh(), Messages.N(), Messages.OU(), true),
        new InputSpec(Messages.Oi(), Messages.OJ(), Messages.Ou(), true),
        new InputSpec(Messages.OV(), Messages.Oc(), Messages.Ov(), true),
    };

    /// <summary>
    /// Holds the settings as public fields with their defaults; ParseSettings fills a fresh
    /// instance, and nothing here checks the values.
    /// </summary>
    public sealed class BridgeSettings
    {
        public string PeerHost = Messages.JE();
        public int DownstreamPort = 8890;
        public long Magic = 20260214L;
        public bool DryRun;
        public string ConfigFileName = Messages.iE();
        public int HeartbeatSec = 5;
        public int MaxSlippagePoints = 20;
        public bool Verbose = true;
        public int HttpPort = 8899;
        public string HttpHost = Messages.JE();
        public string ClientName = Messages.kA();
        public int PollMs = 150;
        /// <summary>
        /// Built on every read from HttpHost and HttpPort. A blank host falls back to the same
        /// default HttpHost starts with, and a kept host is trimmed, so host " x " with port 8899
        /// gives Messages.W(), then x, then Messages.cJ(), then 8899.
        /// </summary>
        public string HttpEndpoint
        {
            get
            {
                var host = string.IsNullOrWhiteSpace(HttpHost) ? Messages.JE() : HttpHost.Trim();
                return Messages.W() + host + Messages.cJ() + HttpPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Counts and messages collected by InstallArtifacts; every matched artifact adds one to
    /// exactly one of the three counters.
    /// </summary>
    public sealed class InstallReport
    {
        public int Written;
        public int Unchanged;
        public int Failed;
        /// <summary>
        /// Inside InstallReport this field hides the Resources.Messages class, which is why Summary
        /// names that class through global::.
        /// </summary>
        public List<string> Messages = new List<string>();
        /// <summary>
        /// The Written part is always included, while the Unchanged and Failed parts appear only
        /// when they are positive. Written 2, Unchanged 0 and Failed 1 yield the written part, the
        /// failed part, then the closing Messages.jB().
        /// </summary>
        public string Summary
        {
            get
            {
                var summary = global::Resources.Messages.BTY() + Written + global::Resources.Messages.Lj();
                if (Unchanged > 0)
                {
                    summary += global::Resources.Messages.BTy() + Unchanged + global::Resources.Messages.Lj();
                }

                if (Failed > 0)
                {
                    summary += global::Resources.Messages.yU() + Failed + global::Resources.Messages.Lj();
                }

                return summary + global::Resources.Messages.jB();
            }
        }
    }
}
