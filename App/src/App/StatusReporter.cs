/*
 * Builds a plain-text self-check report from a deploy planner, with one section each for relay
 * liveness, connected senders, ML bridge hops and heartbeat, bundled files against installed
 * copies, shared-file copies across targets, and ML log processing rate. The relay status is
 * fetched once at the start, and the sender and ML sections run only when that status was obtained
 * and shows the relay running. Each section appends its own lines to one StringBuilder and adds
 * its problems to a running findings count. The final line shows either the all-OK message or that
 * count. The helpers catch their own exceptions, so a failing check becomes a finding or is
 * silently skipped rather than aborting the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AtasBridgeRelay;
using AtasMtBridge.Diagnostics;
using Licensing;
using Resources;

namespace App;

internal static class StatusReporter
{
    private const string Ok = "✅";
    private const string Warn = "⚠️";

    /// <summary>
    /// Sections are appended in a fixed order, and each adds to findings only for a real problem;
    /// informational lines such as the port-failed notice add nothing.
    /// </summary>
    public static string BuildStatusReport(DeployPlanner p)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Messages.SelfCheckTitle1);
        sb.AppendLine(Messages.SelfCheckTitle2);
        sb.AppendLine();

        int findings = 0;

        // ===== 前置: Relay が実際に動作しているか =====
        var status = GetRelay(p);
        // A null status counts as not running until the TCP probe below decides otherwise.
        bool relayRunning = status != null && status.Running;
        // RelayStatus が取れない場合は、loopback への TCP 接続試行で実際の listen を確認する。
        bool relayPortFailed = false;
        if (status == null)
        {
            int upP = 0, dnP = 0;
            // If reading the ports throws, they stay 0, and TryConnectLoopback rejects 0 without
            // attempting a connection.
            try { upP = p.Conn.UpstreamPort; dnP = p.Conn.DownstreamPort; } catch { }
            bool liveUp = TryConnectLoopback(upP);
            bool liveDn = TryConnectLoopback(dnP);
            relayRunning = liveUp || liveDn;
            // The port-failed flag is set only when status could not be read but a port still
            // accepts connections, so the report shows the relay as listening without endpoint
            // details.
            relayPortFailed = relayRunning;
        }
        if (!relayRunning)
        {
            sb.AppendLine(Messages.SelfCheckRelayOffline1);
            sb.AppendLine(Messages.SelfCheckRelayOffline2);
            sb.AppendLine(Messages.SelfCheckRelayOffline3);
            findings++;
        }
        else if (relayPortFailed)
        {
            sb.AppendLine(Messages.SelfCheckRelayPortFailed);
        }
        else
        {
            sb.AppendLine(Messages.SelfCheckRelayRunningPrefix);
            sb.AppendLine(Messages.SelfCheckRelayEndpointsPrefix + (status.UpstreamEndpoint ?? Messages.NotRunningShort));
            sb.AppendLine(Messages.SelfCheckRelayDownstreamPrefix + (status.DownstreamEndpoint ?? Messages.SelfCheckRelayDownstreamOffline));
            if (!string.IsNullOrEmpty(status.FileEndpoint))
                sb.AppendLine(Messages.SelfCheckRelayFileEndpointPrefix + status.FileEndpoint);
        }
        sb.AppendLine();

        // Sender（loopback 接続してくる送信元 EA の識別確認）
        if (relayRunning && status != null && status.SenderCount == 0)
        {
            sb.AppendLine(Messages.SelfCheckNoSenders);
            sb.AppendLine(Messages.SelfCheckNoSendersHint);
            findings++;
        }
        else if (relayRunning && status != null)
        {
            var senders = status.Senders ?? new List<string>();
            sb.AppendLine(Messages.SelfCheckSendersHeader + status.SenderCount.ToString() + Messages.SelfCheckSendersMid
                              + string.Join(Messages.SelfCheckSendersSeparator, senders.ToArray()));
            // Counts non-empty sender names that contain neither '-' nor the empty marker. For
            // example, senders ["A-1","B"] give blankCount 1 with Count 2, so a mixed warning and
            // a finding are produced; a single sender never triggers it.
            int blankCount = 0;
            foreach (var s in senders)
                if (!string.IsNullOrEmpty(s) && s.IndexOf('-') < 0 && s.IndexOf(Messages.SelfCheckSenderEmptyMarker) < 0)
                    blankCount++;
            if (blankCount > 0 && senders.Count > 1)
            {
                sb.AppendLine(Messages.SelfCheckSendersMixedPrefix + blankCount.ToString() + Messages.SelfCheckSendersMixedMid);
                sb.AppendLine(Messages.SelfCheckSendersMixedHint);
                sb.AppendLine(Messages.SelfCheckSendersMixedLink);
                findings++;
            }
        }
        sb.AppendLine();

        // ===== ML ブリッジ =====
        if (relayRunning && status != null)
        {
            // A null Targets list is treated as zero targets.
            int targetsCount = status.Targets == null ? 0 : status.Targets.Count;
            bool fileEaHasMl = status.FileEaAlive;

            if (targetsCount == 0 && !fileEaHasMl)
            {
                sb.AppendLine(Messages.SelfCheckNoMl);
                sb.AppendLine(Messages.SelfCheckNoMlFix);
                sb.AppendLine(Messages.SelfCheckNoMlReconnect);
                findings++;
            }
            else
            {
                // Concatenates the file-EA hop and the target-count hop; when only one applies,
                // the other contributes EmptyText.
                string mlHops = (fileEaHasMl ? Messages.SelfCheckMlHopFileEa : Messages.EmptyText())
                              + (targetsCount > 0 ? Messages.SelfCheckMlHopTargetPrefix + targetsCount.ToString() + Messages.SelfCheckMlHopTargetSuffix : Messages.EmptyText());
                sb.AppendLine(Messages.SelfCheckMlHops + mlHops);
                // 複数ターゲットは重複の可能性があるため警告
                if (targetsCount > 1)
                {
                    sb.AppendLine(Messages.SelfCheckMlDuplicatePrefix + targetsCount.ToString() + Messages.SelfCheckMlDuplicateSuffix);
                    sb.AppendLine(Messages.SelfCheckMlDuplicateHint);
                    sb.AppendLine(Messages.SelfCheckMlDuplicateLink);
                    findings++;
                }
            }

            // A null result means no heartbeat files or an error; in that case no line is written
            // and no finding is counted.
            var hb = GetMlHeartbeatState();
            if (hb != null)
            {
                sb.AppendLine(hb.Item1
                    ? Messages.SelfCheckMlHeartbeatOk
                    : Messages.SelfCheckMlHeartbeatStaleBefore + hb.Item2.ToString() + Messages.SelfCheckMlHeartbeatStaleAfter);
                if (!hb.Item1) findings++;
            }
        }
        sb.AppendLine();

        // 設定ファイルと各 EA の同梱版とインストール先の一致
        findings += CheckBundledEas(p, sb);
        sb.AppendLine();

        // 共有ファイルの各インストール先への配布状況
        findings += CheckDeployedCopies(p, sb);
        sb.AppendLine();

        // ML ログの処理状況
        findings += CheckLogBackpressure(p, sb);
        sb.AppendLine();

        sb.AppendLine(findings == 0 ? Messages.SelfCheckAllOk : Messages.SelfCheckSummaryHeaderPrefix + findings.ToString() + Messages.SelfCheckSummaryHeaderSuffix);
        return sb.ToString();
    }

    /// <summary>
    /// Returns null when there is no owner or when GetRelayStatus throws, which sends
    /// BuildStatusReport into the loopback-probe path.
    /// </summary>
    private static RelayStatus GetRelay(DeployPlanner p)
    {
        try { return p.Owner == null ? null : p.Owner.GetRelayStatus(); }
        catch { return null; }
    }

    /// <summary>指定ポートへの loopback TCP 接続を試す。</summary>
    private static bool TryConnectLoopback(int port)
    {
        // Ports outside 1–65535 fail immediately.
        if (port <= 0 || port > 65535) return false;
        try
        {
            using (var c = new TcpClient())
            {
                // Uses the Begin/End pattern so the wait can be bounded.
                var ar = c.BeginConnect(Messages.LoopbackHost, port, null, null);
                // Waits at most 300 ms; on timeout it returns false, and disposing the client
                // abandons the pending attempt.
                if (!ar.AsyncWaitHandle.WaitOne(300)) return false;
                c.EndConnect(ar);
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>C#側ブリッジ・ハートビート最終更新からの経過秒。fresh なら Item1=true。</summary>
    private static Tuple<bool, int> GetMlHeartbeatState()
    {
        try
        {
            string diag = FileSpoolConfig.DefaultDir();
            if (!Directory.Exists(diag)) return null;
            bool anyFile = false;
            // Tracks the youngest file so that one fresh log is enough to count the bridge as
            // alive.
            int minAge = int.MaxValue;
            foreach (var f in Directory.GetFiles(diag, Messages.MlBridgeLogPattern))
            {
                anyFile = true;
                // Age is truncated to whole seconds. For example, a file last written 29.9 s ago
                // gives 29 and counts as fresh, while 30.0 s gives 30 and counts as stale.
                int age = (int)(DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalSeconds;
                if (age < minAge) minAge = age;
            }
            // A missing directory or a directory with no matching files yields null, not stale, so
            // no finding is raised.
            if (!anyFile) return null;
            return Tuple.Create(minAge < 30, minAge);
        }
        catch { return null; }
    }

    /// <summary>設定ファイルと各 EA (MT5 / MT4) の同梱版 SHA256 と
    /// 各インストール先 SHA256 の一致を確認する。</summary>
    private static int CheckBundledEas(DeployPlanner p, StringBuilder sb)
    {
        int findings = 0;
        try
        {
            // The config file is required (true), so a missing installed copy counts as a finding,
            // whereas missing EA copies below do not.
            findings += CompareWithBundled(sb, Messages.SelfCheckConfigLabel, Messages.BridgeConfigFileName,
                BridgeEnvironment.CombinePaths(new[] { BridgeEnvironment.GetConfigDir(), Messages.BridgeConfigFileName }),
                Messages.SelfCheckConfigFixHint, true);

            bool anyMt4 = false;
            foreach (var kind in new[] { TargetKind.MT5, TargetKind.MT4 })
            {
                string eaName = kind == TargetKind.MT5 ? Messages.Mt5EaFileName : Messages.Mt4EaFileName;
                foreach (var t in p.FilterTargetsByKind(kind))
                {
                    // Unavailable targets are skipped entirely and do not set the MT4 compile-hint
                    // flag.
                    if (!t.Available) continue;
                    if (kind == TargetKind.MT4) anyMt4 = true;
                    string destPath = null;
                    // If several artifacts match the EA name, the last one's destination wins.
                    foreach (var a in t.Artifacts)
                        if (string.Equals(a.FileName, eaName, StringComparison.OrdinalIgnoreCase))
                            destPath = a.Destination;
                    // Targets with no matching artifact are silently skipped.
                    if (!string.IsNullOrEmpty(destPath))
                    {
                        string fixHint = Messages.SelfCheckEaRedeployHint;
                        findings += CompareWithBundled(sb, t.DisplayName + Messages.SelfCheckEaLabelSuffix, eaName, destPath, fixHint, false);
                    }
                }
            }
            // The MT4 hint is appended once, after all targets, if any available MT4 target was
            // seen.
            if (anyMt4)
                sb.AppendLine(Messages.SelfCheckMt4CompileHint);
        }
        catch (Exception ex)
        {
            // Any exception aborts the remaining targets; findings counted so far are kept plus
            // one for the error.
            sb.AppendLine(Messages.SelfCheckBundledEaErrorPrefix + ex.Message);
            findings++;
        }
        return findings;
    }

    /// <summary>1 ファイル分の同梱版⇔インストール先のバイト一致を確認する。</summary>
    private static int CompareWithBundled(
        StringBuilder sb, string label, string resourceName, string installedPath, string fixHint, bool required)
    {
        // Returns 1 for a finding and 0 otherwise, so callers can add the result straight into
        // their count.
        try
        {
            byte[] bundled = EmbeddedResources.GetBytes(resourceName);
            // An empty embedded resource is treated the same as a missing one, because there would
            // be nothing meaningful to compare.
            if (bundled == null || bundled.Length == 0)
            {
                sb.AppendLine(Messages.WarnMark + label + Messages.SelfCheckBundledMissingMid + resourceName + Messages.SelfCheckBundledMissingSuffix);
                return 1;
            }

            if (!File.Exists(installedPath))
            {
                sb.AppendLine((required ? Messages.SelfCheckInstalledMissingRequired : Messages.SelfCheckInstalledMissingOptional)
                    + Messages.LabelSeparator + label + Messages.SelfCheckInstalledMissingMid + installedPath);
                if (required)
                    sb.AppendLine(Messages.SelfCheckInstalledMissingHint);
                // A missing optional file is still reported but returns 0.
                return required ? 1 : 0;
            }

            string bundledSha = EmbeddedResources.ComputeSha256(bundled);
            string installedSha = EmbeddedResources.ComputeFileSha256(installedPath);
            // Hash strings are compared case-insensitively, so hex case differences do not cause a
            // mismatch.
            if (string.Equals(bundledSha, installedSha, StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine(Messages.OkMark + label + Messages.SelfCheckMatchMid + installedPath + Messages.SelfCheckMatchSuffix);
                return 0;
            }

            var info = new FileInfo(installedPath);
            sb.AppendLine(Messages.WarnMark + label + Messages.SelfCheckMismatchSuffix);
            sb.AppendLine(Messages.SelfCheckInstalledPathPrefix + installedPath);
            // Only the first 8 characters of each hash are shown.
            sb.AppendLine(Messages.SelfCheckInstalledSizePrefix + info.Length.ToString() + Messages.SelfCheckModifiedPrefix
                + info.LastWriteTime.ToString(Messages.DateTimeFormat) + Messages.SelfCheckShaPrefix + installedSha.Substring(0, 8));
            sb.AppendLine(Messages.SelfCheckBundledSizePrefix + bundled.Length.ToString() + Messages.SelfCheckBundledShaPrefix
                + bundledSha.Substring(0, 8) + Messages.SelfCheckBundledShaSuffix);
            sb.AppendLine(Messages.SelfCheckFixPrefix + fixHint + Messages.SelfCheckFixSuffix);
            // The compile hint applies only when the resource name ends with the EA source
            // extension.
            if (resourceName.EndsWith(Messages.EaSourceExtension, StringComparison.OrdinalIgnoreCase))
                sb.AppendLine(Messages.SelfCheckCompileHint);
            return 1;
        }
        catch (Exception ex)
        {
            sb.AppendLine(Messages.WarnMark + label + Messages.SelfCheckCompareErrorMid + ex.Message);
            return 1;
        }
    }

    /// <summary>キャッシュ上の共有ファイルと各インストール先 (MT5 / MT4) のコピーの一致を確認する。</summary>
    private static int CheckDeployedCopies(DeployPlanner p, StringBuilder sb)
    {
        int findings = 0;
        try
        {
            string cachedPath = BridgeEnvironment.CombinePaths(new[] { BridgeEnvironment.GetCacheDir(), Messages.SharedArtifactFileName });
            // Without the cached file there is no reference hash, so the check stops with one
            // finding.
            if (!File.Exists(cachedPath))
            {
                sb.AppendLine(Messages.SelfCheckBundledMissingPrefix + cachedPath);
                sb.AppendLine(Messages.SelfCheckBundledMissingHint);
                return 1;
            }
            string bundledSha = FileSha256(cachedPath);

            var targets = p.FilterTargetsByKind(TargetKind.MT5);
            // AddRange modifies the list returned for MT5 so that both kinds end up in one list.
            targets.AddRange(p.FilterTargetsByKind(TargetKind.MT4));
            // The zero check runs before availability filtering, so a list containing only
            // unavailable targets passes here and reaches the all-OK branch with ok=0.
            if (targets.Count == 0)
            {
                sb.AppendLine(Messages.SelfCheckBundledNoInstance);
                return 1;
            }

            int ok = 0, mismatch = 0, missing = 0;
            var mismatched = new List<string>();
            foreach (var t in targets)
            {
                if (!t.Available) continue;
                string destPath = null;
                foreach (var a in t.Artifacts)
                    if (string.Equals(a.FileName, Messages.SharedArtifactFileName, StringComparison.OrdinalIgnoreCase))
                        destPath = a.Destination;
                // A missing artifact entry and a missing file on disk are both counted as missing.
                if (string.IsNullOrEmpty(destPath) || !File.Exists(destPath)) { missing++; continue; }
                // Both hashes come from FileSha256 and are compared with ordinal equality.
                if (FileSha256(destPath) == bundledSha)
                {
                    ok++;
                }
                else
                {
                    mismatch++;
                    mismatched.Add(t.DisplayName);
                }
            }

            // However many targets mismatch or are missing, this whole check adds at most one
            // finding.
            if (mismatch > 0 || missing > 0)
            {
                sb.AppendLine(Messages.SelfCheckBundledOkPrefix + ok.ToString() + Messages.SelfCheckBundledOkMid1 + mismatch.ToString() + Messages.SelfCheckBundledOkMid2 + missing.ToString() + Messages.SelfCheckBundledOkSuffix);
                if (mismatch > 0) sb.AppendLine(Messages.SelfCheckBundledMismatchNames + string.Join(Messages.SelfCheckSendersSeparator, mismatched.ToArray()));
                sb.AppendLine(Messages.SelfCheckBundledMlRedeployPrefix + bundledSha + Messages.SelfCheckBundledMlRedeploySuffix);
                sb.AppendLine(Messages.SelfCheckBundledReinstallHint);
                findings++;
            }
            else
            {
                sb.AppendLine(Messages.SelfCheckBundledOkAll1 + ok.ToString() + Messages.SelfCheckBundledOkAllMid + bundledSha);
                sb.AppendLine(Messages.SelfCheckBundledOkAll2);
                sb.AppendLine(Messages.SelfCheckBundledOkAll3);
                sb.AppendLine(Messages.SelfCheckBundledOkAll4);
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine(Messages.SelfCheckBundledErrorPrefix + ex.Message);
            findings++;
        }
        return findings;
    }

    /// <summary>ML ログの最新 summary 行から処理状況を読む。</summary>
    private static int CheckLogBackpressure(DeployPlanner p, StringBuilder sb)
    {
        // Every early exit here and every exception returns 0, so log problems never count as
        // findings.
        try
        {
            string mlLog = BridgeEnvironment.CombinePaths(new[] { FileSpoolConfig.DefaultDir(), Messages.MlLogFileName });
            if (!File.Exists(mlLog))
                return 0;

            string summary = ReadLastSummaryLine(mlLog);
            if (string.IsNullOrEmpty(summary)) return 0;

            using (var doc = JsonDocument.Parse(summary))
            {
                // Only the interval object of the summary is read; without it nothing is printed.
                if (!doc.RootElement.TryGetProperty(Messages.SummaryIntervalKey, out var iv))
                    return 0;

                // Missing or non-numeric fields come back as 0 from GetNum, so a missing rate
                // falls into the no-rate branch below.
                double rate = GetNum(iv, Messages.SummaryRateKey);
                double minRate = GetNum(iv, Messages.SummaryMinRateKey);
                double p50 = GetNum(iv, Messages.SummaryP50Key);
                double p95 = GetNum(iv, Messages.SummaryP95Key);
                double maxLag = GetNum(iv, Messages.SummaryMaxLagKey);
                int samples = (int)GetNum(iv, Messages.SummarySamplesKey);
                string tfs = GetStr(iv, Messages.SummaryTimeframesKey);

                sb.AppendLine(
                    Messages.SelfCheckLogsSummaryPrefix + p50.ToString(Messages.LatencyFormat) + Messages.LabelSeparator +
                    tfs + Messages.SelfCheckLogsP95Prefix + p95.ToString(Messages.LatencyFormat) +
                    Messages.SelfCheckLogsMaxPrefix + maxLag.ToString(Messages.LatencyFormat) +
                    Messages.SelfCheckLogsSamplesPrefix + samples.ToString() + Messages.SelfCheckLogsSamplesSuffix);

                // Zero samples or a non-positive rate are reported for information only, without a
                // finding.
                if (samples == 0)
                {
                    sb.AppendLine(Messages.SelfCheckLogsNoSamples);
                    return 0;
                }
                if (rate <= 0d)
                {
                    sb.AppendLine(Messages.SelfCheckLogsNoRate);
                    return 0;
                }

                string rateText = Messages.SelfCheckLogsRatePrefix + rate.ToString(Messages.RateFormat) + Messages.SelfCheckLogsRateSuffix;
                // Thresholds: below 60 is low, 60 up to but not including 150 is marginal, and 150
                // or more is OK. For example, a rate of 120 prints the marginal warning and
                // returns 1.
                if (rate < 60d)
                {
                    sb.AppendLine(Messages.WarnMark + rateText + Messages.SelfCheckLogsRateLow);
                    sb.AppendLine(Messages.SelfCheckLogsRateLowHint1);
                    sb.AppendLine(Messages.SelfCheckLogsRateLowHint2);
                    return 1;
                }
                if (rate < 150d)
                {
                    sb.AppendLine(Messages.WarnMark + rateText + Messages.SelfCheckLogsRateMarginal);
                    // The minimum rate is shown only when it is positive, since 0 also stands for
                    // an absent field.
                    if (minRate > 0d)
                        sb.AppendLine(Messages.SelfCheckLogsMinRatePrefix + minRate.ToString(Messages.RateFormat) + Messages.SelfCheckLogsMinRateSuffix);
                    sb.AppendLine(Messages.SelfCheckLogsRateMarginalHint);
                    return 1;
                }
                sb.AppendLine(Messages.OkMark + rateText + Messages.SelfCheckLogsRateOk);
            }
        }
        catch
        {
            /* ログ確認は失敗時も無視 */
        }
        return 0;
    }

    /// <summary>
    /// Returns the newest line that contains the summary marker and starts with the JSON prefix, or
    /// null if none is found in the tail.
    /// </summary>
    private static string ReadLastSummaryLine(string logPath)
    {
        // 末尾 256KB だけ読む
        using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Reads at most the last 256 KiB (262144 bytes). For example, a 1,000,000-byte file
            // starts at offset 737856; a file smaller than that is read whole from offset 0.
            long start = Math.Max(0, fs.Length - 256 * 1024);
            // FileShare.ReadWrite lets the log be opened while another process is still writing to
            // it.
            fs.Seek(start, SeekOrigin.Begin);
            var buf = new byte[fs.Length - start];
            // Decodes only the n bytes actually read. The first fragment may start mid-line, but
            // the scan runs from the end and the prefix check rejects a cut-off line.
            int n = fs.Read(buf, 0, buf.Length);
            string text = Encoding.UTF8.GetString(buf, 0, n);
            var lines = text.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                // Trim also removes a trailing '\r' left by CRLF line endings, after splitting on
                // '\n'.
                string ln = lines[i].Trim();
                if (ln.Length == 0) continue;
                if (ln.IndexOf(Messages.SummaryMarker, StringComparison.Ordinal) < 0) continue;
                if (!ln.StartsWith(Messages.JsonLinePrefix, StringComparison.Ordinal)) continue;
                return ln;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns 0 when the key is missing or its value is not a JSON number, so callers cannot tell
    /// 0 apart from an absent field.
    /// </summary>
    private static double GetNum(JsonElement obj, string key)
    {
        try
        {
            if (obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
                return v.GetDouble();
        }
        catch { /* ignore */ }
        return 0;
    }

    /// <summary>
    /// Returns EmptyText when the key is missing or its value is not a JSON string.
    /// </summary>
    private static string GetStr(JsonElement obj, string key)
    {
        try
        {
            if (obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? Messages.EmptyText();
        }
        catch { /* ignore */ }
        return Messages.EmptyText();
    }

    /// <summary>
    /// Used for both the cached file and each deployed copy, so the two hashes are computed the
    /// same way and are comparable.
    /// </summary>
    private static string FileSha256(string path) => ConfigFingerprint.Of(path);
}
