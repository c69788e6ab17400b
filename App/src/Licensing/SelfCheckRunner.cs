/*
 * Runs an in-process battery of self-checks over the app's settings store, protocol messages,
 * configuration files, logging, relay decisions, update packages, theme, window layout and
 * close-action handling, and collects every outcome in one CheckReport. Run calls the check groups
 * in a fixed order and then hands the report to Finish. Finish stamps the total elapsed time,
 * optionally writes a text summary through the supplied callback, and returns 0 when all checks
 * passed or 1 otherwise. Each group catches its own exceptions and records them as a failed entry,
 * so one broken area does not stop the rest. Several checks change process-wide state, such as
 * logger levels and directory, theme mode, environment variables and the pending-update path, and
 * set it back afterwards. Nested helpers supply loopback TCP and JSON-line clients and a
 * one-request HTTP server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using App;
using AtasBridgeRelay;
using DeployUi;
using LayoutAudit;
using BridgeConfig = LayoutAudit.BridgeConfig;
using ConfigFingerprint = AtasMtBridge.Diagnostics.ConfigFingerprint;
using Msg = Resources.Messages;

namespace Licensing
{
    /// <summary>
    /// Static holder for the check groups and their helpers. Apart from the accept-stamp table,
    /// nothing in it carries state from one run to the next.
    /// </summary>
    public static class SelfCheckRunner
    {
        /// <summary>
        /// Public overall time budget for a self-check run: 60000 ms, one minute.
        /// </summary>
        public const int TotalTimeoutMs = 60000;

        /// <summary>
        /// Win32 call that returns how many GDI objects (flags 0) or USER objects (flags 1) a
        /// process holds. GetGuiResourceCount wraps it for the handle-growth check.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetGuiResources(IntPtr hProcess, uint flags);

        /// <summary>
        /// Last write stamp handed out per path by BumpAcceptStamp. Keys compare ignoring case, so
        /// two spellings of one Windows path share a counter.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _acceptStampBase = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Checks the settings store and protocol message helpers. It covers a format-then-parse
        /// round trip, parsing text over defaults, the default values, validation errors,
        /// command-line building, status and test message round trips and their descriptions, and
        /// the loggable filter. Each part adds one entry. An exception anywhere ends the group with
        /// a single failed entry, and parts after the throw are not recorded.
        /// </summary>
        private static void CheckConnectionSettings(CheckReport report)
        {
            try
            {
                // Every field is filled in, so a field that FormatSettings leaves out or
                // ParseSettings ignores shows up as a mismatch in the comparison below.
                var sample = new ConnectionSettings { Host = Msg.BdH(), Port = 5213, SenderCompId = Msg.Bdh(), TargetCompId = Msg.kk(), SubId = Msg.t(), Username = Msg.BdI(), Password = Msg.Bdi() };
                // Null as the second argument gives ParseSettings no fallback object, so the
                // parsed values can only come from the formatted text.
                ConnectionSettings parsed = SettingsStore.ParseSettings(SettingsStore.FormatSettings(sample), (ConnectionSettings)null);
                bool roundTrip = parsed.Host == sample.Host && parsed.Port == sample.Port && parsed.SenderCompId == sample.SenderCompId
                    && parsed.TargetCompId == sample.TargetCompId && parsed.SubId == sample.SubId && parsed.Username == sample.Username
                    && parsed.Password == sample.Password;
                // On a mismatch the detail lists host, port, sub id, sender id and username. For
                // the password it gives only a matched or not-matched text, never the value
                // itself.
                Check(report, Msg.BdJ(), roundTrip, roundTrip
                    ? string.Concat(Msg.kS(), parsed.Host, Msg.BdK(), parsed.Port.ToString(), Msg.Bdk(), parsed.SubId)
                    : string.Concat(Msg.Bdj(), parsed.Host, Msg.BdK(), parsed.Port.ToString(), Msg.Bdk(), parsed.SubId, Msg.BdL(), parsed.SenderCompId,
                        Msg.Bdl(), parsed.Username, Msg.BdM(), parsed.Password == sample.Password ? Msg.BdN() : Msg.Bdm()));

                // Here the defaults are the base and the text sample is parsed over them. The
                // expected port is the same 5212 that the defaults check below requires.
                ConnectionSettings fromText = SettingsStore.ParseSettings(Msg.Bdn(), SettingsStore.CreateDefaultSettings());
                bool textOk = fromText.Host == Msg.BdO() && fromText.Username == Msg.Bdo() && fromText.Port == 5212;
                Check(report, Msg.BdP(), textOk, textOk
                    ? string.Concat(Msg.BdQ(), fromText.Port.ToString())
                    : string.Concat(Msg.Bdp(), fromText.Host, Msg.BdK(), fromText.Port.ToString(), Msg.Bdl(), fromText.Username));

                ConnectionSettings defaults = SettingsStore.CreateDefaultSettings();
                // Besides the default field values, ProtocolMessages.SubIds must hold exactly two
                // entries, and both checked ids must appear in it.
                bool defaultsOk = defaults.Host == Msg.kK() && defaults.Port == 5212 && defaults.TargetCompId == Msg.kk() && defaults.SubId == Msg.D()
                    && ProtocolMessages.SubIds.Length == 2 && Array.IndexOf(ProtocolMessages.SubIds, Msg.D()) >= 0
                    && Array.IndexOf(ProtocolMessages.SubIds, Msg.t()) >= 0;
                Check(report, Msg.Bdq(), defaultsOk, defaultsOk
                    ? string.Concat(defaults.Host, Msg.cJ(), defaults.Port.ToString(), Msg.Ce(), defaults.TargetCompId)
                    : string.Concat(Msg.BdR(), defaults.Host, Msg.BdK(), defaults.Port.ToString(), Msg.Bdk(), defaults.SubId));

                // Each row pairs a settings object with a text fragment that the validation error
                // must contain. Every object fills password, username and sender id in the same
                // pattern, with one value swapped out. The fourth row sets Port to 0, and the
                // fifth also sets Host.
                object[][] invalidCases = new object[][]
                {
                    new object[] { new ConnectionSettings { Password = Msg.dE(), Username = Msg.aCo(), SenderCompId = Msg.c() }, Msg.Bdr() },
                    new object[] { new ConnectionSettings { Password = Msg.dE(), Username = Msg.c(), SenderCompId = Msg.aPe() }, Msg.aPP() },
                    new object[] { new ConnectionSettings { Password = Msg.c(), Username = Msg.aCo(), SenderCompId = Msg.aPe() }, Msg.aPp() },
                    new object[] { new ConnectionSettings { Password = Msg.dE(), Username = Msg.aCo(), SenderCompId = Msg.aPe(), Port = 0 }, Msg.tq() },
                    new object[] { new ConnectionSettings { Password = Msg.dE(), Username = Msg.aCo(), SenderCompId = Msg.aPe(), Host = Msg.he() }, Msg.ato() },
                };
                var failures = new List<string>();
                foreach (object[] testCase in invalidCases)
                {
                    string error;
                    bool valid = SettingsStore.ValidateSettings((ConnectionSettings)testCase[0], out error);
                    // A row fails in three cases: validation passes, no error text comes back, or
                    // the error lacks the expected fragment. The ordinal search makes the fragment
                    // match case-sensitive.
                    if (valid || error == null || error.IndexOf((string)testCase[1], StringComparison.Ordinal) < 0)
                        failures.Add(string.Concat((string)testCase[1], Msg.um(), valid ? Msg.BdS() : error));
                }
                string sampleError;
                // The fully populated sample must validate too, so a validator that rejects
                // everything cannot pass this check.
                bool sampleValid = SettingsStore.ValidateSettings(sample, out sampleError);
                Check(report, Msg.Bds(), failures.Count == 0 && sampleValid, failures.Count > 0
                    ? string.Concat(Msg.Bdt(), string.Join(Msg.IL(), failures))
                    : sampleValid ? Msg.c() : string.Concat(Msg.BdT(), sampleError));

                // 18990 is simply the port handed to both builders. The argument array must
                // contain the settings-file argument and two fixed flags. The joined command line
                // must carry the settings-file prefix and must not contain the sample password.
                string[] arguments = SettingsStore.BuildArguments(18990);
                string commandLine = SettingsStore.BuildCommandLine(18990);
                bool argumentsOk = Array.IndexOf(arguments, string.Concat(Msg.kz(), SettingsStore.SettingsFilePath())) >= 0
                    && Array.IndexOf(arguments, Msg.BdU()) >= 0 && Array.IndexOf(arguments, Msg.La()) >= 0
                    && commandLine.IndexOf(sample.Password, StringComparison.Ordinal) < 0
                    && commandLine.IndexOf(Msg.kz(), StringComparison.Ordinal) >= 0;
                Check(report, Msg.Bdu(), argumentsOk, argumentsOk ? commandLine : string.Concat(Msg.BdV(), commandLine));

                // A fixed UTC time makes the expected text predictable. The check formats its
                // local-time form the same way the description is expected to.
                var lastSeen = new DateTime(2026, 10, 6, 3, 4, 5, DateTimeKind.Utc);
                // The status message is built and then parsed, so the message format is covered in
                // both directions before DescribeStatus sees it.
                StatusResult okStatus = ProtocolMessages.ParseStatusMessage(ProtocolMessages.BuildStatusMessage(Msg.o(), DateTime.UtcNow, lastSeen, Msg.c(), 2, Msg.Bdv(), true));
                string okText = SettingsStore.DescribeStatus(true, 4242, okStatus);
                bool okDescribed = okStatus != null
                    && okText.IndexOf(Msg.r(), StringComparison.Ordinal) >= 0
                    && okText.IndexOf(Msg.BdW(), StringComparison.Ordinal) >= 0
                    && okText.IndexOf(string.Concat(Msg.Bdw(), lastSeen.ToLocalTime().ToString(Msg.LG())), StringComparison.Ordinal) >= 0
                    && okText.IndexOf(Msg.BdX(), StringComparison.Ordinal) >= 0
                    && SettingsStore.DescribeStatus(false, 0, (StatusResult)null).IndexOf(Msg.sd(), StringComparison.Ordinal) >= 0
                    && SettingsStore.DescribeStatus(true, 4242, (StatusResult)null).IndexOf(Msg.Bdx(), StringComparison.Ordinal) >= 0;
                Check(report, Msg.BdY(), okDescribed, okDescribed ? okText : string.Concat(Msg.Bdy(), okText));

                // A failure-status message with no last-seen time and a count of -1. Its
                // description must contain four fragments. DescribeStatus with a null status must
                // still produce the fixed fragment checked before.
                StatusResult failedStatus = ProtocolMessages.ParseStatusMessage(ProtocolMessages.BuildStatusMessage(Msg.P(), DateTime.UtcNow, (DateTime?)null, Msg.BdZ(), -1, Msg.c(), true));
                string failedText = SettingsStore.DescribeStatus(false, 0, failedStatus);
                bool failedDescribed = failedText.IndexOf(Msg.Bdz(), StringComparison.Ordinal) >= 0
                    && failedText.IndexOf(Msg.BEA(), StringComparison.Ordinal) >= 0
                    && failedText.IndexOf(Msg.BEa(), StringComparison.Ordinal) >= 0
                    && failedText.IndexOf(Msg.BEB(), StringComparison.Ordinal) >= 0
                    && SettingsStore.DescribeStatus(false, 0, (StatusResult)null).IndexOf(Msg.sd(), StringComparison.Ordinal) >= 0;
                Check(report, Msg.BEb(), failedDescribed, failedDescribed ? failedText : string.Concat(Msg.Bdy(), failedText));

                // This is the healthy status rebuilt with the final flag false. RelayOk must come
                // back false. Its description must carry a marker that the healthy status's
                // description lacks, and a third status kind must produce another fragment.
                StatusResult relayDown = ProtocolMessages.ParseStatusMessage(ProtocolMessages.BuildStatusMessage(Msg.o(), DateTime.UtcNow, lastSeen, Msg.c(), 1, Msg.Bdv(), false));
                string relayDownText = SettingsStore.DescribeStatus(true, 7, relayDown);
                bool relayDownOk = relayDown != null && !relayDown.RelayOk
                    && relayDownText.IndexOf(Msg.BEC(), StringComparison.Ordinal) >= 0
                    && SettingsStore.DescribeStatus(true, 7, okStatus).IndexOf(Msg.BEC(), StringComparison.Ordinal) < 0
                    && SettingsStore.DescribeStatus(true, 7, ProtocolMessages.ParseStatusMessage(ProtocolMessages.BuildStatusMessage(Msg.Q(), DateTime.UtcNow, lastSeen, Msg.BEc(), 1, Msg.Bdv(), false)))
                        .IndexOf(Msg.T(), StringComparison.Ordinal) >= 0;
                Check(report, Msg.BED(), relayDownOk, relayDownText);

                // Four test messages are built and parsed: passed with 0 positions, passed with -1
                // positions, failed at a named stage, and passed with two missing-symbol names.
                // The -1 case must describe itself with its own fragment.
                TestResult passed = ProtocolMessages.ParseTestMessage(ProtocolMessages.BuildTestMessage(true, Msg.BEd(), Msg.c(), Msg.BEE(), 611, 0, 2345L, (IEnumerable<string>)null));
                TestResult unknownPositions = ProtocolMessages.ParseTestMessage(ProtocolMessages.BuildTestMessage(true, Msg.BEd(), Msg.c(), Msg.BEE(), 611, -1, 2345L, (IEnumerable<string>)null));
                TestResult failedTest = ProtocolMessages.ParseTestMessage(ProtocolMessages.BuildTestMessage(false, Msg.BEe(), Msg.BEF(), Msg.BEE(), 0, -1, 800L, (IEnumerable<string>)null));
                TestResult missingSymbols = ProtocolMessages.ParseTestMessage(ProtocolMessages.BuildTestMessage(true, Msg.BEd(), Msg.c(), Msg.BEE(), 611, 0, 900L, new string[] { Msg.BEf(), Msg.BEG() }));
                string passedText = SettingsStore.DescribeAccount(passed);
                string unknownText = SettingsStore.DescribeAccount(unknownPositions);
                // Besides the round-trip fields, the missing list must hold exactly two names, and
                // two raw texts must give null from ParseTestMessage.
                bool testOk = passed != null && passed.Ok && passed.Account == Msg.BEE() && passed.Symbols == 611 && passed.Positions == 0 && passed.Ms == 2345L
                    && unknownPositions != null && unknownPositions.Positions == -1
                    && passedText.IndexOf(Msg.BEg(), StringComparison.Ordinal) >= 0
                    && passedText.IndexOf(Msg.BEH(), StringComparison.Ordinal) >= 0
                    && unknownText.IndexOf(Msg.BEh(), StringComparison.Ordinal) >= 0
                    && failedTest != null && !failedTest.Ok && failedTest.Stage == Msg.BEe()
                    && failedTest.Error.IndexOf(Msg.BEI(), StringComparison.Ordinal) >= 0
                    && missingSymbols != null && missingSymbols.Missing.Count == 2
                    && ProtocolMessages.ParseTestMessage(Msg.BEi()) == null && ProtocolMessages.ParseTestMessage(Msg.BEJ()) == null;
                // The detail joins both account descriptions with the failed test's error. If the
                // failed message did not parse, a placeholder is used instead of the error.
                Check(report, Msg.BEj(), testOk, string.Concat(passedText, Msg.BCk(), unknownText, Msg.BCk(), failedTest == null ? Msg.IG() : failedTest.Error));

                // DescribeError must include a fragment for a parsed failure status and must
                // return one fixed text for null.
                string errorText = SettingsStore.DescribeError(ProtocolMessages.ParseStatusMessage(ProtocolMessages.BuildStatusMessage(Msg.P(), DateTime.UtcNow, (DateTime?)null, Msg.BEK(), -1, Msg.c(), true)));
                bool errorOk = errorText.IndexOf(Msg.BEk(), StringComparison.Ordinal) >= 0 && SettingsStore.DescribeError((StatusResult)null) == Msg.LI();
                Check(report, Msg.BEL(), errorOk, errorText);

                // The state text resource must contain two fragments and no digit characters. The
                // loop clears the flag on any digit from 0 to 9.
                bool stateTextOk = Msg.ahh().IndexOf(Msg.ahI(), StringComparison.Ordinal) >= 0 && Msg.ahh().IndexOf(Msg.bc(), StringComparison.Ordinal) >= 0;
                foreach (char ch in Msg.ahh())
                {
                    if (ch >= '0' && ch <= '9')
                        stateTextOk = false;
                }
                Check(report, Msg.BEl(), stateTextOk, Msg.ahh());

                // IsLoggable must refuse two sample lines and accept a third. It must accept a
                // freshly built status message and refuse one more text. The detail reports the
                // raw results for two further samples.
                bool loggableOk = !SettingsStore.IsLoggable(Msg.BEM()) && !SettingsStore.IsLoggable(Msg.BEm()) && SettingsStore.IsLoggable(Msg.BEN())
                    && SettingsStore.IsLoggable(ProtocolMessages.BuildStatusMessage(Msg.o(), DateTime.UtcNow, (DateTime?)null, Msg.c(), 0, Msg.c(), true))
                    && !SettingsStore.IsLoggable(Msg.vv());
                Check(report, Msg.BEn(), loggableOk, string.Concat(Msg.BEO(), SettingsStore.IsLoggable(Msg.BEo()).ToString(), Msg.BEP(), SettingsStore.IsLoggable(Msg.BEp()).ToString()));

                // The located settings path must end with the expected file name. When the store
                // says the file exists, it must really be on disk; when it says it does not, the
                // second condition is skipped.
                bool settingsFileOk = SettingsStore.FindSettingsFile().EndsWith(Msg.kL(), StringComparison.OrdinalIgnoreCase)
                    && (!SettingsStore.SettingsFileExists() || File.Exists(SettingsStore.FindSettingsFile()));
                Check(report, Msg.BEQ(), settingsFileOk, string.Concat(SettingsStore.FindSettingsFile(), Msg.BEq(), SettingsStore.SettingsFileExists() ? Msg.BEr() : Msg.BER(), Msg.bl()));
            }
            catch (Exception ex)
            {
                // The group-level failure entry has its own name, so it can be told apart from the
                // individual sub-checks.
                Check(report, Msg.BES(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
            }
        }

        /// <summary>
        /// Largest check group. It covers config save and preservation, volume ratios, settings
        /// diffs, fingerprints, unique-path copies, rolling logs, logger settings and levels, relay
        /// config, drop and stall decisions, update manifests and installs, inert-value warnings,
        /// theme colours and fonts, GUI handle growth, window layout, close actions, install
        /// targets and log panels. Most areas sit in their own try block, so an exception fails
        /// only that area. The outer catch covers the setup at the top and any code between the
        /// blocks.
        /// </summary>
        private static void CheckConfigurationAndUi(CheckReport report)
        {
            try
            {
                // The embedded config document is the base for the save test. If it is missing or
                // does not parse as a JSON object, the whole group returns after one failed entry.
                byte[] configBytes = EmbeddedResources.GetBytes(Msg.iE());
                if (configBytes == null)
                {
                    Check(report, Msg.BEs(), false, Msg.BET());
                    return;
                }
                JsonObject original = JsonNode.Parse(Encoding.UTF8.GetString(configBytes)) as JsonObject;
                if (original == null)
                {
                    Check(report, Msg.BEs(), false, Msg.BEt());
                    return;
                }
                // Five values are read before saving. After the round trip they must be unchanged,
                // which shows that ApplySettings keeps fields it does not write.
                string originalFirst = GetPath(original, Msg.BEU());
                string originalSecond = GetPath(original, Msg.BEu());
                string originalThird = GetPath(original, Msg.BEV());
                string originalFourth = GetPath(original, Msg.BEv());
                string originalFifth = GetPath(original, Msg.BEW());
                // Number of rules in the embedded document, or 0 when the array is absent. The
                // saved document must hold exactly one more.
                int ruleCount = original[Msg.k()] is JsonArray originalRules ? originalRules.Count : 0;

                // Each field gets a distinct, non-default value so it can be found again in the
                // serialized JSON.
                var proxy = new ProxyConfig { Role = Msg.Jd(), UpstreamPort = 18888, DownstreamPort = 18890, HttpPort = 18899, ClientId = Msg.BEw(), Magic = 123456L, DryRun = true };
                var volumeRules = new List<VolumeRule>();
                // Loads the document's existing rules into volumeRules. If there are none, one
                // rule is created so there is always a first rule to edit.
                BridgeConfig.ApplySettings(original, new ProxyConfig(), volumeRules);
                if (volumeRules.Count == 0)
                    volumeRules.Add(new VolumeRule { Atas = Msg.ea(), Infix = Msg.eL(), Ratio = 1.0m });
                // The first rule gets a new ratio, suffix and note, and a disabled second rule is
                // appended. The save must therefore write the edits and add exactly one array
                // entry.
                volumeRules[0].Ratio = 1.25m;
                volumeRules[0].Suffix = Msg.BEX();
                volumeRules[0].Note = Msg.BEx();
                volumeRules.Add(new VolumeRule { Atas = Msg.BEY(), Infix = Msg.BEy(), Ratio = 0.5m, Enabled = false });

                List<string> saveNotes;
                // Writes proxy and rules back into original in place. The notes it returns are not
                // inspected.
                BridgeConfig.ApplySettings(original, proxy, volumeRules, out saveNotes);
                string serialized = BridgeConfig.SerializeSettings(original);
                string parseError;
                bool isObject = BridgeConfig.IsJsonObject(serialized, out parseError);
                // The serialized text is parsed again, separately from IsJsonObject, so values are
                // read from what a later load would see. All reads guard against a null reparse.
                JsonObject reparsed = JsonNode.Parse(serialized) as JsonObject;
                string role = reparsed == null ? null : GetPath(reparsed, Msg.BEZ());
                string upstream = reparsed == null ? null : GetPath(reparsed, Msg.BEz());
                string dryRun = reparsed == null ? null : GetPath(reparsed, Msg.BeA());
                string clientId = reparsed == null ? null : GetPath(reparsed, Msg.Bea());
                string suffix = reparsed == null ? null : GetPath(reparsed, Msg.BeB());
                string ruleNote = reparsed == null ? null : GetPath(reparsed, Msg.Beb());
                int savedRuleCount = reparsed != null && reparsed[Msg.k()] is JsonArray savedRules ? savedRules.Count : -1;
                // The client id only has to start with the given prefix, so ApplySettings may
                // extend it. Role, port, dry-run flag, suffix and note must match exactly, and the
                // rule count must equal the original count plus one.
                bool savedOk = isObject && role == Msg.Jd() && upstream == Msg.BeC() && dryRun == Msg.N()
                    && clientId != null && clientId.StartsWith(Msg.Bec(), StringComparison.Ordinal)
                    && suffix == Msg.BEX() && ruleNote == Msg.BEx() && savedRuleCount == ruleCount + 1;
                Check(report, Msg.BeD(), savedOk, savedOk
                    ? string.Concat(Msg.BeG(), savedRuleCount.ToString())
                    : string.Concat(Msg.Bed(), role, Msg.BdK(), upstream, Msg.BeE(), dryRun, Msg.CF(), clientId, Msg.Bee(), suffix, Msg.aXF(), ruleNote,
                        Msg.BeF(), savedRuleCount.ToString(), Msg.an(), (ruleCount + 1).ToString(), Msg.Bef(), isObject.ToString(), Msg.bl()));

                // Compares the five saved values and one more path against the original. GetPath
                // returns null for a missing path, so a path absent from both documents still
                // compares equal.
                bool preserved = isObject && GetPath(reparsed, Msg.BEU()) == originalFirst && GetPath(reparsed, Msg.BEu()) == originalSecond
                    && GetPath(reparsed, Msg.BEV()) == originalThird && GetPath(reparsed, Msg.BEv()) == originalFourth
                    && GetPath(reparsed, Msg.BEW()) == originalFifth && GetPath(reparsed, Msg.Beg()) == GetPath(original, Msg.Beg());
                Check(report, Msg.BeH(), preserved, preserved
                    ? string.Concat(Msg.BeI(), originalFirst, Msg.Bei(), originalSecond, Msg.BeJ(), originalThird, Msg.Bej(), originalFourth)
                    : Msg.Beh());
                // The serialized text is separately required to be a JSON object. The detail gives
                // its length on success and the parse error otherwise.
                Check(report, Msg.BeK(), isObject, isObject ? string.Concat(Msg.Bek(), serialized.Length.ToString(), Msg.Bct()) : parseError);

                try
                {
                    var parsedRules = new List<VolumeRule>();
                    // The JSON resource must give exactly two rules, with VolumeMin values 0.01
                    // and 0.1 in that order.
                    BridgeConfig.ApplySettings(JsonNode.Parse(Msg.BeL()) as JsonObject, new ProxyConfig(), parsedRules);
                    bool volumeMinOk = parsedRules.Count == 2 && parsedRules[0].VolumeMin == 0.01m && parsedRules[1].VolumeMin == 0.1m;
                    decimal smallRatio, tenthRatio, rejectedRatio;
                    string smallNote, tenthNote, rejectedNote;
                    // Equal arguments must give a ratio of 1 at both sizes. A zero in either
                    // position must make TryComputeRatio return false.
                    bool smallOk = OrderBridge.TryComputeRatio(0.01m, 0.01m, out smallRatio, out smallNote) && smallRatio == 1m;
                    bool tenthOk = OrderBridge.TryComputeRatio(0.1m, 0.1m, out tenthRatio, out tenthNote) && tenthRatio == 1m;
                    bool zeroRejected = !OrderBridge.TryComputeRatio(0m, 0.01m, out rejectedRatio, out rejectedNote)
                        && !OrderBridge.TryComputeRatio(0.01m, 0m, out rejectedRatio, out rejectedNote);
                    // Coarse bound on the first computed ratio: it must lie strictly between 0 and
                    // 100.
                    bool ratioSane = smallRatio > 0m && smallRatio < 100m;
                    Check(report, Msg.Bel(), volumeMinOk && smallOk && tenthOk && zeroRejected && ratioSane, string.Concat(
                        Msg.axQ(), volumeMinOk.ToString(),
                        Msg.BeM(), parsedRules.Count > 0 ? parsedRules[0].VolumeMin.ToString() : Msg.IG(),
                        Msg.Bem(), parsedRules.Count > 1 ? parsedRules[1].VolumeMin.ToString() : Msg.IG(),
                        Msg.BeN(), smallNote, Msg.Ben(), tenthNote, Msg.BeO(), zeroRejected.ToString(), Msg.Beo(), ratioSane.ToString()));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BeP(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                // baseProxy and sameProxy are identical, so their diff must be empty. Each other
                // variant changes a single aspect, and its diff is checked for the matching
                // fragments.
                var baseProxy = new ProxyConfig { Role = Msg.ic(), UpstreamPort = 8888, DownstreamPort = 8890, HttpPort = 8899 };
                var sameProxy = new ProxyConfig { Role = Msg.ic(), UpstreamPort = 8888, DownstreamPort = 8890, HttpPort = 8899 };
                var roleChanged = new ProxyConfig { Role = Msg.Jd(), UpstreamPort = 8888, DownstreamPort = 8890, HttpPort = 8899 };
                var portChanged = new ProxyConfig { Role = Msg.ic(), UpstreamPort = 18888, DownstreamPort = 8890, HttpPort = 8899 };
                Check(report, Msg.Bep(), BridgeConfig.DescribeSettingsDiff(baseProxy, sameProxy).Length == 0,
                    string.Concat(Msg.BeQ(), BridgeConfig.DescribeSettingsDiff(baseProxy, sameProxy), Msg.abt()));
                string roleDiff = BridgeConfig.DescribeSettingsDiff(baseProxy, roleChanged);
                Check(report, Msg.Beq(), roleDiff.IndexOf(Msg.Jd(), StringComparison.Ordinal) >= 0 && roleDiff.IndexOf(Msg.BeR(), StringComparison.Ordinal) >= 0
                    && roleDiff.IndexOf(Msg.YY(), StringComparison.Ordinal) >= 0, roleDiff);
                string portDiff = BridgeConfig.DescribeSettingsDiff(baseProxy, portChanged);
                // The port diff must name the changed port and show the new value. It must not
                // contain the fragment that the role diff was required to include.
                Check(report, Msg.Ber(), portDiff.IndexOf(Msg.OO(), StringComparison.Ordinal) >= 0 && portDiff.IndexOf(Msg.BeC(), StringComparison.Ordinal) >= 0
                    && portDiff.IndexOf(Msg.BeS(), StringComparison.Ordinal) >= 0 && portDiff.IndexOf(Msg.YY(), StringComparison.Ordinal) < 0, portDiff);
                // Changing ClientId and Magic must produce two named fragments plus the new client
                // id in the diff.
                var identityChanged = new ProxyConfig { Role = Msg.ic(), UpstreamPort = 8888, DownstreamPort = 8890, HttpPort = 8899, ClientId = Msg.Bes(), Magic = 777L };
                string identityDiff = BridgeConfig.DescribeSettingsDiff(baseProxy, identityChanged);
                Check(report, Msg.BeT(), identityDiff.IndexOf(Msg.iY(), StringComparison.Ordinal) >= 0 && identityDiff.IndexOf(Msg.iy(), StringComparison.Ordinal) >= 0
                    && identityDiff.IndexOf(Msg.Bes(), StringComparison.Ordinal) >= 0, identityDiff);

                // Fingerprints of an empty byte array and of two texts are compared with fixed
                // expected strings. A change to the fingerprint algorithm or to its text form
                // fails here.
                string emptyPrint = ConfigFingerprint.OfBytes(new byte[0]);
                string firstTextPrint = ConfigFingerprint.OfText(Msg.Bet());
                string secondTextPrint = ConfigFingerprint.OfText(Msg.BeU());
                Check(report, Msg.Beu(), emptyPrint == Msg.BeV() && firstTextPrint == Msg.Bev() && secondTextPrint == Msg.BeW(),
                    string.Concat(Msg.Bew(), emptyPrint, Msg.BeX(), firstTextPrint, Msg.Bex(), secondTextPrint));
                // Of must return the same value as Msg.c() for both inputs shown. Display must map
                // that value to another text and return a second input unchanged.
                Check(report, Msg.BeY(), ConfigFingerprint.Of(Msg.c()) == Msg.c() && ConfigFingerprint.Of(Msg.Bey()) == Msg.c()
                    && ConfigFingerprint.Display(Msg.c()) == Msg.BeZ() && ConfigFingerprint.Display(Msg.Bez()) == Msg.Bez(),
                    string.Concat(Msg.BFA(), ConfigFingerprint.Of(Msg.c()), Msg.BFa(), ConfigFingerprint.Of(Msg.Bey()), Msg.BFB(), ConfigFingerprint.Display(Msg.c())));

                // The embedded bytes are fingerprinted directly. Below they are fingerprinted
                // again after being written to a temp file, and the two results must agree.
                byte[] embedded = EmbeddedResources.GetBytes(Msg.iE());
                string embeddedPrint = embedded == null ? Msg.c() : ConfigFingerprint.OfBytes(embedded);
                string filePrint = Msg.c();
                // The first eight characters of a new Guid string keep concurrent runs apart. The
                // file is removed in finally even if fingerprinting throws.
                string printPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), string.Concat(Msg.BFb(), Guid.NewGuid().ToString(Msg.gT()).Substring(0, 8), Msg.BFC()));
                try
                {
                    if (embedded != null)
                        File.WriteAllBytes(printPath, embedded);
                    filePrint = ConfigFingerprint.Of(printPath);
                }
                finally
                {
                    // Cleanup errors are swallowed so they cannot replace the fingerprint result
                    // with an exception.
                    try
                    {
                        if (File.Exists(printPath))
                            File.Delete(printPath);
                    }
                    catch
                    {
                    }
                }

                // Scratch directory for the copy test. The source file gets known content so the
                // first copy can be verified by reading it back.
                string copyDir = Path.Combine(BridgeEnvironment.GetTempWorkDir(), string.Concat(Msg.BFc(), Guid.NewGuid().ToString(Msg.gT()).Substring(0, 8)));
                Directory.CreateDirectory(copyDir);
                string copySource = Path.Combine(copyDir, Msg.iE());
                File.WriteAllText(copySource, Msg.BFD());
                // The first copy must succeed and contain the marker text. A second copy of the
                // same source to the same name must return null, and so must a copy of a file that
                // was never created.
                string firstCopy = ArtifactInstaller.CopyFileToUniquePath(copySource, Msg.BFd());
                bool firstCopied = firstCopy != null && File.Exists(firstCopy) && File.ReadAllText(firstCopy).IndexOf(Msg.BFE(), StringComparison.Ordinal) >= 0;
                string secondCopy = ArtifactInstaller.CopyFileToUniquePath(copySource, Msg.BFd());
                string missingCopy = ArtifactInstaller.CopyFileToUniquePath(Path.Combine(copyDir, Msg.BFe()), Msg.dE());
                Check(report, Msg.BFF(), firstCopied && secondCopy == null && missingCopy == null, string.Concat(
                    Msg.BFf(), firstCopy == null ? Msg.xy() : Path.GetFileName(firstCopy),
                    Msg.BFG(), firstCopied.ToString(),
                    Msg.BFg(), secondCopy == null ? Msg.Eq() : Path.GetFileName(secondCopy),
                    Msg.BFH(), missingCopy == null ? Msg.Eq() : Path.GetFileName(missingCopy)));
                try
                {
                    Directory.Delete(copyDir, true);
                }
                catch
                {
                }
                // Requires non-empty embedded bytes, an eight-character fingerprint, and a direct
                // fingerprint equal to the one taken from the temp file.
                Check(report, Msg.BFh(), embedded != null && embedded.Length != 0 && embeddedPrint.Length == 8 && embeddedPrint == filePrint, embedded != null
                    ? string.Concat(Msg.BFI(), embedded.Length.ToString(), Msg.BFi(), embeddedPrint, Msg.BFJ(), filePrint)
                    : Msg.BFj());

                try
                {
                    // Fixed folder name, so any leftover from an earlier run is deleted first to
                    // start from an empty folder.
                    string rollDir = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Msg.BFK());
                    try
                    {
                        if (Directory.Exists(rollDir))
                            Directory.Delete(rollDir, true);
                    }
                    catch
                    {
                    }
                    Directory.CreateDirectory(rollDir);
                    string rollPath = Path.Combine(rollDir, Msg.BFk());
                    // 200 appended lines against a 2000-byte limit are meant to trigger rollover.
                    // The check requires a rolled file to exist and the current file to be
                    // non-empty and under 2000 bytes. KeepFiles 3 caps how many rolled files may
                    // remain.
                    var rolling = new RollingLogFile(rollPath) { MaxBytes = 2000L, KeepFiles = 3, KeepDays = 0 };
                    for (int i = 0; i < 200; i++)
                        rolling.Append(string.Concat(Msg.BFL(), i.ToString(), Environment.NewLine));
                    bool currentExists = File.Exists(rollPath);
                    bool rolledExists = File.Exists(string.Concat(rollPath, Msg.BFl()));
                    long currentSize = currentExists ? new FileInfo(rollPath).Length : -1L;
                    bool rolledOk = rolledExists && currentSize > 0L && currentSize < 2000L;
                    Check(report, Msg.BFM(), rolledOk, rolledOk
                        ? string.Concat(Msg.BFm(), currentSize.ToString(), Msg.BFn())
                        : string.Concat(Msg.BFm(), currentSize.ToString(), Msg.BFN(), rolledExists.ToString()));
                    bool keepRespected = true;
                    // Numbers 4 to 6 lie just past KeepFiles = 3, so any of those files existing
                    // means old rolled files were not pruned.
                    for (int index = 4; index <= 6; index++)
                    {
                        if (File.Exists(string.Concat(rollPath, Msg.jc(), index.ToString())))
                            keepRespected = false;
                    }
                    Check(report, Msg.BFO(), keepRespected, Msg.BFo());
                    try
                    {
                        Directory.Delete(rollDir, true);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BFP(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // AppLogger settings are static and shared by the running app, so the current
                    // values are saved here and put back after the check.
                    int savedMaxFileMb = AppLogger.MaxFileMb;
                    int savedKeepFiles = AppLogger.KeepFiles;
                    int savedKeepDays = AppLogger.KeepDays;
                    // ApplyLoggingSettings reads the nested section. The values 3, 2 and 1 are all
                    // different, so a field read into the wrong setting is caught.
                    BridgeConfig.ApplyLoggingSettings(new JsonObject
                    {
                        [Msg.iG()] = new JsonObject { [Msg.ig()] = 3, [Msg.iH()] = 2, [Msg.ih()] = 1 }
                    });
                    bool applied = AppLogger.MaxFileMb == 3 && AppLogger.KeepFiles == 2 && AppLogger.KeepDays == 1;
                    Check(report, Msg.BFp(), applied, applied
                        ? Msg.BFr()
                        : string.Concat(Msg.BFQ(), AppLogger.MaxFileMb.ToString(), Msg.BFq(), AppLogger.KeepFiles.ToString(), Msg.BFR(), AppLogger.KeepDays.ToString()));
                    AppLogger.MaxFileMb = savedMaxFileMb;
                    AppLogger.KeepFiles = savedKeepFiles;
                    AppLogger.KeepDays = savedKeepDays;
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BFS(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // Each row holds an input text, whether TryParse must succeed, and the
                    // expected level, with -1 for rows that must fail. Levels 0 to 3 each appear
                    // at least twice, and four rows must be rejected.
                    object[][] parseCases = new object[][]
                    {
                        new object[] { Msg.BFs(), true, 0 }, new object[] { Msg.BFT(), true, 0 }, new object[] { Msg.BFt(), true, 0 },
                        new object[] { Msg.BFU(), true, 1 }, new object[] { Msg.BFu(), true, 1 },
                        new object[] { Msg.BFV(), true, 2 }, new object[] { Msg.BFv(), true, 2 },
                        new object[] { Msg.fe(), true, 3 }, new object[] { Msg.BFW(), true, 3 },
                        new object[] { Msg.c(), false, -1 }, new object[] { Msg.vv(), false, -1 },
                        new object[] { Msg.aVD(), false, -1 }, new object[] { Msg.BFw(), false, -1 },
                    };
                    var parseFailures = new List<string>();
                    foreach (object[] testCase in parseCases)
                    {
                        int level;
                        bool parsedLevel = LogLevels.TryParse((string)testCase[0], out level);
                        bool expectParsed = (bool)testCase[1];
                        int expectedLevel = (int)testCase[2];
                        // A row fails when the success flag differs, or when both parsed but the
                        // levels differ. The && binds tighter than ||, so the level is compared
                        // only after a successful parse.
                        if (parsedLevel != expectParsed || parsedLevel && level != expectedLevel)
                            parseFailures.Add(string.Concat(Msg.Io(), testCase[0]?.ToString(), Msg.BFX(), parsedLevel ? LogLevels.Name(level) : Msg.BFx(),
                                Msg.BFY(), expectParsed ? LogLevels.Name(expectedLevel) : Msg.BFx(), Msg.bl()));
                    }
                    Check(report, Msg.BFy(), parseFailures.Count == 0, parseFailures.Count != 0
                        ? string.Concat(Msg.avF(), string.Join(Msg.IL(), parseFailures))
                        : string.Concat(parseCases.Length.ToString(), Msg.BFZ()));

                    // Each row pairs a log line with the level Classify must return when 1 is
                    // passed as the second argument.
                    object[][] classifyCases = new object[][]
                    {
                        new object[] { Msg.BFz(), 1 }, new object[] { Msg.BfA(), 2 }, new object[] { Msg.Bfa(), 3 }, new object[] { Msg.BfB(), 0 },
                        new object[] { Msg.Bfb(), 3 }, new object[] { Msg.BfC(), 0 }, new object[] { Msg.afK(), 1 }, new object[] { Msg.Bfc(), 1 },
                    };
                    var classifyFailures = new List<string>();
                    foreach (object[] testCase in classifyCases)
                    {
                        int level = LogLevels.Classify((string)testCase[0], 1);
                        if (level != (int)testCase[1])
                            classifyFailures.Add(string.Concat(Msg.Io(), testCase[0]?.ToString(), Msg.BFX(), LogLevels.Name(level), Msg.BFY(), LogLevels.Name((int)testCase[1]), Msg.bl()));
                    }
                    Check(report, Msg.BfD(), classifyFailures.Count == 0, classifyFailures.Count != 0
                        ? string.Concat(Msg.avF(), string.Join(Msg.IL(), classifyFailures))
                        : string.Concat(classifyCases.Length.ToString(), Msg.BFZ()));

                    // A line produced by FormatBridgeLine must classify as level 3.
                    string bridgeLine = AppLogger.FormatBridgeLine(Msg.Bfd());
                    bool bridgeClassified = LogLevels.Classify(bridgeLine, 1) == 3;
                    Check(report, Msg.BfE(), bridgeClassified, bridgeClassified
                        ? string.Concat(Msg.Bfe(), bridgeLine, Msg.Io())
                        : string.Concat(Msg.Bfe(), bridgeLine, Msg.BfF()));

                    // Moves the live logger into a scratch folder. Level and directory are
                    // restored in the finally below.
                    string levelDir = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Msg.Bff());
                    try
                    {
                        if (Directory.Exists(levelDir))
                            Directory.Delete(levelDir, true);
                    }
                    catch
                    {
                    }
                    // Saved before any change. If no log path was active, the directory is not
                    // switched back afterwards.
                    string savedLogPath = AppLogger.GetCurrentLogPath();
                    int savedMinLevel = AppLogger.MinLevel;
                    try
                    {
                        string moveError = AppLogger.SetLogDirectory(levelDir);
                        bool moved = moveError == null && AppLogger.GetCurrentLogPath() != null
                            && AppLogger.GetCurrentLogPath().StartsWith(levelDir, StringComparison.OrdinalIgnoreCase);
                        // With MinLevel 2 the warning call must be filtered out while the tagged
                        // and error calls reach the file. With MinLevel 1 a later warning must be
                        // written.
                        AppLogger.MinLevel = 2;
                        AppLogger.LogWarning(Msg.BfG());
                        AppLogger.LogTagged(Msg.Bfg());
                        AppLogger.LogError(Msg.BfH());
                        // The whole log file is read back after each phase. A missing file reads
                        // as the value of Msg.c().
                        string infoLog = File.Exists(AppLogger.GetCurrentLogPath()) ? File.ReadAllText(AppLogger.GetCurrentLogPath()) : Msg.c();
                        AppLogger.MinLevel = 1;
                        AppLogger.LogWarning(Msg.Bfh());
                        string debugLog = File.Exists(AppLogger.GetCurrentLogPath()) ? File.ReadAllText(AppLogger.GetCurrentLogPath()) : Msg.c();
                        bool filtered = infoLog.IndexOf(Msg.BfG(), StringComparison.Ordinal) < 0 && infoLog.IndexOf(Msg.Bfg(), StringComparison.Ordinal) >= 0
                            && infoLog.IndexOf(Msg.BfH(), StringComparison.Ordinal) >= 0;
                        bool debugWritten = debugLog.IndexOf(Msg.Bfh(), StringComparison.Ordinal) >= 0;
                        // If the directory move failed, the detail shows the move error instead of
                        // the filter result.
                        Check(report, Msg.BfI(), moved && filtered, moved
                            ? (!filtered ? string.Concat(Msg.Bfi(), infoLog.Length.ToString(), Msg.BCZ()) : Msg.BfJ())
                            : string.Concat(Msg.Bfj(), moveError));
                        Check(report, Msg.BfK(), debugWritten, debugWritten ? Msg.BfL() : Msg.Bfk());
                    }
                    finally
                    {
                        AppLogger.MinLevel = savedMinLevel;
                        if (!string.IsNullOrEmpty(savedLogPath))
                            AppLogger.SetLogDirectory(Path.GetDirectoryName(savedLogPath));
                        try
                        {
                            if (Directory.Exists(levelDir))
                                Directory.Delete(levelDir, true);
                        }
                        catch
                        {
                        }
                    }

                    // Expected LogPaths.Resolve results: two inputs map to the default log folder
                    // under baseDir, a relative name is joined to baseDir, and another input comes
                    // back unchanged. Comparisons ignore case.
                    string baseDir = AppContext.BaseDirectory;
                    bool resolved = string.Equals(LogPaths.Resolve(Msg.c(), baseDir), Path.Combine(baseDir, Msg.aH()), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(LogPaths.Resolve(Msg.Bfl(), baseDir), Path.Combine(baseDir, Msg.Bfl()), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(LogPaths.Resolve(Msg.BfM(), baseDir), Path.Combine(baseDir, Msg.aH()), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(LogPaths.Resolve(Msg.Bfm(), baseDir), Msg.Bfm(), StringComparison.OrdinalIgnoreCase);
                    Check(report, Msg.BfN(), resolved, resolved
                        ? Msg.Bfp()
                        : string.Concat(Msg.Bfn(), LogPaths.Resolve(Msg.c(), baseDir), Msg.BfO(), LogPaths.Resolve(Msg.Bfl(), baseDir),
                            Msg.Bfo(), LogPaths.Resolve(Msg.BfM(), baseDir), Msg.BfP(), LogPaths.Resolve(Msg.Bfm(), baseDir)));

                    // A plain file stands where a directory is expected. SetLogDirectory on it
                    // must return an error and leave the current log path as it was.
                    string blockerFile = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Msg.BfQ());
                    try
                    {
                        File.WriteAllText(blockerFile, Msg.dE());
                    }
                    catch
                    {
                    }
                    string pathBeforeBlocked = AppLogger.GetCurrentLogPath();
                    string blockedError = AppLogger.SetLogDirectory(blockerFile);
                    // Only the first 40 characters of the error go into the detail, and Math.Min
                    // guards shorter messages.
                    Check(report, Msg.Bfq(), blockedError != null && AppLogger.GetCurrentLogPath() == pathBeforeBlocked, blockedError == null
                        ? string.Concat(Msg.Bfr(), AppLogger.GetCurrentLogPath(), Msg.bl())
                        : string.Concat(Msg.BfR(), blockedError.Substring(0, Math.Min(40, blockedError.Length))));
                    try
                    {
                        File.Delete(blockerFile);
                    }
                    catch
                    {
                    }

                    // Runs a shell command built around deniedDir and then deletes any existing
                    // folder of that name. Failures in this preparation are ignored.
                    string deniedDir = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Msg.BfS());
                    int exitCode;
                    try
                    {
                        RunShellCommand(string.Concat(Msg.Bfs(), deniedDir, Msg.BfT()), out exitCode);
                        if (Directory.Exists(deniedDir))
                            Directory.Delete(deniedDir, true);
                    }
                    catch
                    {
                    }
                    Directory.CreateDirectory(deniedDir);
                    // A second shell command is built from deniedDir and the current user name.
                    // Afterwards a probe file write shows whether the folder still accepts files.
                    RunShellCommand(string.Concat(Msg.Io(), deniedDir, Msg.Bft(), Environment.UserName, Msg.BfU()), out exitCode);
                    bool stillWritable;
                    try
                    {
                        string probe = Path.Combine(deniedDir, Msg.Bfu());
                        File.WriteAllText(probe, Msg.dE());
                        File.Delete(probe);
                        stillWritable = true;
                    }
                    catch
                    {
                        stillWritable = false;
                    }
                    string pathBeforeDenied = AppLogger.GetCurrentLogPath();
                    // The current log path is captured just before the attempt, so the check can
                    // confirm that a refused directory leaves it unchanged.
                    string deniedError = AppLogger.SetLogDirectory(deniedDir);
                    bool deniedKept = deniedError != null && AppLogger.GetCurrentLogPath() == pathBeforeDenied;
                    // Runs the first shell command again, then deletes the folder. This happens
                    // before the result is recorded, so the folder is removed whichever outcome
                    // follows.
                    RunShellCommand(string.Concat(Msg.Bfs(), deniedDir, Msg.BfT()), out exitCode);
                    try
                    {
                        Directory.Delete(deniedDir, true);
                    }
                    catch
                    {
                    }
                    // The SetLogDirectory outcome is judged only when the probe write failed. In
                    // that case it must return an error and keep the old path. When the probe
                    // write succeeded, the check passes with a fixed detail.
                    if (!stillWritable)
                    {
                        Check(report, Msg.BfV(), deniedKept, deniedKept
                            ? string.Concat(Msg.BfR(), deniedError.Substring(0, Math.Min(40, deniedError.Length)))
                            : deniedError ?? string.Concat(Msg.Bfr(), AppLogger.GetCurrentLogPath(), Msg.bl()));
                    }
                    else
                    {
                        Check(report, Msg.BfV(), true, Msg.Bfv());
                    }
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BfW(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // The relay config is written without a byte-order mark (UTF8Encoding(false))
                    // and loaded back. It must give level 2, the expected folder, 3 MB files, keep
                    // 2, and no level warning.
                    string relayConfigPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Msg.Bfw());
                    File.WriteAllText(relayConfigPath, Msg.BfX(), new UTF8Encoding(false));
                    RelayConfig loaded = RelayConfig.Load(relayConfigPath);
                    bool loggingOk = loaded.Logging.Level == 2 && loaded.Logging.Dir == Msg.Bfx() && loaded.Logging.MaxFileMb == 3
                        && loaded.Logging.KeepFiles == 2 && string.IsNullOrEmpty(loaded.Logging.LevelWarning);
                    Check(report, Msg.BfY(), loggingOk, loggingOk
                        ? Msg.BGa()
                        : string.Concat(Msg.Bfy(), LogLevels.Name(loaded.Logging.Level), Msg.BfZ(), loaded.Logging.Dir, Msg.Bfz(),
                            loaded.Logging.MaxFileMb.ToString(), Msg.BGA(), loaded.Logging.KeepFiles.ToString()));
                    // A second document is written over the same file. It must load with level 1
                    // and a level warning containing the expected fragment.
                    File.WriteAllText(relayConfigPath, Msg.BGB(), new UTF8Encoding(false));
                    RelayConfig legacy = RelayConfig.Load(relayConfigPath);
                    bool warned = legacy.Logging.Level == 1 && !string.IsNullOrEmpty(legacy.Logging.LevelWarning)
                        && legacy.Logging.LevelWarning.IndexOf(Msg.BGb(), StringComparison.Ordinal) >= 0;
                    Check(report, Msg.BGC(), warned, warned
                        ? string.Concat(Msg.BGD(), legacy.Logging.LevelWarning)
                        : string.Concat(Msg.BGc(), legacy.Logging.LevelWarning ?? Msg.xy()));
                    try
                    {
                        File.Delete(relayConfigPath);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BGd(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // Each row holds three arguments for ShouldLogDrop and the expected result.
                    // The table expects true whenever the third value is 1. For larger third
                    // values it expects true only when the first exceeds the second by 10000 or
                    // more: 11000 against 1000 logs, 9999 against 1000 does not.
                    object[][] dropCases = new object[][]
                    {
                        new object[] { 1000L, 0L, 1L, true }, new object[] { 1001L, 1000L, 2L, false }, new object[] { 9999L, 1000L, 57L, false },
                        new object[] { 11000L, 1000L, 58L, true }, new object[] { 50000L, 0L, 3L, true }, new object[] { 1000L, 999L, 1L, true },
                    };
                    var dropFailures = new List<string>();
                    foreach (object[] testCase in dropCases)
                    {
                        bool logged = Relay.ShouldLogDrop((long)testCase[0], (long)testCase[1], (long)testCase[2]);
                        if (logged != (bool)testCase[3])
                            dropFailures.Add(string.Concat(Msg.BGE(), testCase[0]?.ToString(), Msg.aPC(), testCase[1]?.ToString(), Msg.axR(), testCase[2]?.ToString(),
                                Msg.um(), logged ? Msg.BGF() : Msg.BGe()));
                    }
                    Check(report, Msg.BGf(), dropFailures.Count == 0, dropFailures.Count != 0
                        ? string.Concat(Msg.avF(), string.Join(Msg.IL(), dropFailures))
                        : string.Concat(dropCases.Length.ToString(), Msg.BFZ()));

                    // Each row holds two values and the expected stall decision, with a limit of
                    // 10000. The table expects a drop only when the first exceeds the second by at
                    // least 10000, as with 100000 against 90000. It expects no drop at 90001, on
                    // equality, or when the second value is 0.
                    object[][] stallCases = new object[][]
                    {
                        new object[] { 100000L, 90000L, true }, new object[] { 100000L, 90001L, false }, new object[] { 100000L, 95000L, false },
                        new object[] { 100000L, 100000L, false }, new object[] { 100000L, 0L, false },
                    };
                    var stallFailures = new List<string>();
                    foreach (object[] testCase in stallCases)
                    {
                        bool dropped = Relay.ShouldDropStalledDownstream((long)testCase[0], (long)testCase[1], 10000L);
                        if (dropped != (bool)testCase[2])
                            stallFailures.Add(string.Concat(Msg.BGE(), testCase[0]?.ToString(), Msg.BGG(), testCase[1]?.ToString(), Msg.um(), dropped ? Msg.BGH() : Msg.BGg()));
                    }
                    Check(report, Msg.BGh(), stallFailures.Count == 0, stallFailures.Count != 0
                        ? string.Concat(Msg.avF(), string.Join(Msg.IL(), stallFailures))
                        : string.Concat(stallCases.Length.ToString(), Msg.BFZ()));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BGI(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // A manifest is assembled around a 64-character hash. Version, Size 1234567
                    // and a 64-character Sha256 must come back from Parse.
                    UpdateManifest manifest = UpdateManifest.Parse(string.Concat(Msg.BGi(), new string('a', 64), Msg.BGJ()));
                    Check(report, Msg.BGj(), manifest != null && manifest.Version == Msg.BGK() && manifest.Size == 1234567L && manifest.Sha256.Length == 64, manifest == null
                        ? Msg.azP()
                        : string.Concat(Msg.BGk(), manifest.Version, Msg.BGL(), manifest.Size.ToString()));
                    // Four inputs, null among them, must all make Parse return null instead of
                    // throwing.
                    Check(report, Msg.BGl(), UpdateManifest.Parse(Msg.BGM()) == null && UpdateManifest.Parse(Msg.aoU()) == null
                        && UpdateManifest.Parse((string)null) == null && UpdateManifest.Parse(Msg.BGm()) == null, Msg.BGN());
                    // IsSha256Hex must accept exactly 64 hex characters in either case. It must
                    // reject 63 or 65 characters, a non-hex letter, and null.
                    Check(report, Msg.BGn(), UpdateManifest.IsSha256Hex(new string('a', 64)) && UpdateManifest.IsSha256Hex(new string('A', 64))
                        && UpdateManifest.IsSha256Hex(Msg.BGO()) && !UpdateManifest.IsSha256Hex(new string('a', 63))
                        && !UpdateManifest.IsSha256Hex(new string('a', 65)) && !UpdateManifest.IsSha256Hex(new string('z', 64))
                        && !UpdateManifest.IsSha256Hex(null), Msg.BGo());

                    // Each row holds two version strings and the expected sign of CompareVersions.
                    // The last three rows, including a null first value, expect 0.
                    object[][] versionCases = new object[][]
                    {
                        new object[] { Msg.BGK(), Msg.BGP(), 1 }, new object[] { Msg.BGp(), Msg.BGQ(), 1 }, new object[] { Msg.BGP(), Msg.BGP(), 0 },
                        new object[] { Msg.BGq(), Msg.BGP(), 0 }, new object[] { Msg.BGP(), Msg.BGK(), -1 }, new object[] { Msg.BGR(), Msg.BGr(), 1 },
                        new object[] { Msg.Bet(), Msg.BGP(), 0 }, new object[] { Msg.c(), Msg.BGP(), 0 }, new object[] { null, Msg.BGP(), 0 },
                    };
                    var versionFailures = new List<string>();
                    foreach (object[] testCase in versionCases)
                    {
                        // Math.Sign turns any magnitude into -1, 0 or 1, so only the ordering is
                        // compared.
                        int sign = Math.Sign(UpdateManifest.CompareVersions((string)testCase[0], (string)testCase[1]));
                        if (sign != (int)testCase[2])
                            versionFailures.Add(string.Concat(testCase[0]?.ToString(), Msg.BGS(), testCase[1]?.ToString(), Msg.um(), sign.ToString(), Msg.BGs(), testCase[2]?.ToString(), Msg.cg()));
                    }
                    Check(report, Msg.BGT(), versionFailures.Count == 0, versionFailures.Count != 0
                        ? string.Concat(Msg.avF(), string.Join(Msg.IL(), versionFailures))
                        : string.Concat(versionCases.Length.ToString(), Msg.BFZ()));
                    // IsNewerVersion must be true only for strictly newer pairs. Equal, older, and
                    // null on either side must give false.
                    Check(report, Msg.BGt(), UpdateManifest.IsNewerVersion(Msg.BGK(), Msg.BGP()) && UpdateManifest.IsNewerVersion(Msg.BGp(), Msg.BGQ())
                        && !UpdateManifest.IsNewerVersion(Msg.BGP(), Msg.BGP()) && !UpdateManifest.IsNewerVersion(Msg.BGU(), Msg.BGP())
                        && !UpdateManifest.IsNewerVersion(Msg.Bet(), Msg.BGP()) && !UpdateManifest.IsNewerVersion(Msg.BGK(), (string)null)
                        && !UpdateManifest.IsNewerVersion((string)null, Msg.BGP()), Msg.BGu());

                    // A fresh P-256 key pair signs the test manifests. publicKey is its
                    // SubjectPublicKeyInfo in Base64, which Triple.LoadPublicKey turns back into a
                    // verifier.
                    using (ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                    {
                        string publicKey = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());
                        UpdateManifest signedManifest = UpdateManifest.Parse(string.Concat(Msg.BGV(), new string('b', 64), Msg.BGv()));
                        bool validAccepted = false;
                        bool tamperedRejected = false;
                        bool foreignRejected = false;
                        // If ToSignedPayload returned null, nothing could be signed. All three
                        // flags then stay false and the check fails.
                        if (signedManifest != null && signedManifest.ToSignedPayload() != null)
                        {
                            // Signs the UTF-8 bytes of the payload with SHA-256 and stores the
                            // Base64 signature in Sig.
                            signedManifest.Sig = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(signedManifest.ToSignedPayload()), HashAlgorithmName.SHA256));
                            using (ECDsa verifyKey = Triple.LoadPublicKey(publicKey))
                                validAccepted = signedManifest.VerifySignature(verifyKey);
                            // A manifest parsed from different text but carrying the same Sig must
                            // fail verification. So must the genuine manifest checked against an
                            // unrelated key.
                            UpdateManifest tampered = UpdateManifest.Parse(string.Concat(Msg.BGW(), new string('b', 64), Msg.BGw(), signedManifest.Sig, Msg.BGX()));
                            using (ECDsa tamperKey = Triple.LoadPublicKey(publicKey))
                                tamperedRejected = tampered != null && !tampered.VerifySignature(tamperKey);
                            using (ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                            using (ECDsa otherKey = Triple.LoadPublicKey(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())))
                                foreignRejected = !signedManifest.VerifySignature(otherKey);
                        }
                        Check(report, Msg.BGx(), validAccepted && tamperedRejected && foreignRejected,
                            string.Concat(Msg.BGY(), validAccepted.ToString(), Msg.BGy(), tamperedRejected.ToString(), Msg.BGZ(), foreignRejected.ToString()));

                        // The same sequence for a manifest that carries delta fields. Altering the
                        // delta part or the base part must break the signature, and a manifest
                        // with delta fields must produce a different payload from one without.
                        UpdateManifest deltaSigned = UpdateManifest.Parse(string.Concat(Msg.BGV(), new string('b', 64), Msg.BGz()));
                        bool deltaValid = false;
                        bool deltaTampered = false;
                        bool baseTampered = false;
                        bool payloadsDiffer = false;
                        if (deltaSigned != null && deltaSigned.ToSignedPayload() != null)
                        {
                            deltaSigned.Sig = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(deltaSigned.ToSignedPayload()), HashAlgorithmName.SHA256));
                            using (ECDsa verifyKey = Triple.LoadPublicKey(publicKey))
                                deltaValid = deltaSigned.VerifySignature(verifyKey);
                            UpdateManifest alteredDelta = UpdateManifest.Parse(string.Concat(Msg.BGV(), new string('b', 64), Msg.BgA(), deltaSigned.Sig, Msg.BGX()));
                            using (ECDsa deltaKey = Triple.LoadPublicKey(publicKey))
                                deltaTampered = alteredDelta != null && !alteredDelta.VerifySignature(deltaKey);
                            UpdateManifest alteredBase = UpdateManifest.Parse(string.Concat(Msg.Bga(), new string('b', 64), Msg.BgB(), deltaSigned.Sig, Msg.BGX()));
                            using (ECDsa baseKey = Triple.LoadPublicKey(publicKey))
                                baseTampered = alteredBase != null && !alteredBase.VerifySignature(baseKey);
                            UpdateManifest plain = UpdateManifest.Parse(string.Concat(Msg.Bgb(), new string('b', 64), Msg.BgC()));
                            UpdateManifest withDelta = UpdateManifest.Parse(string.Concat(Msg.Bgc(), new string('b', 64), Msg.BgD()));
                            payloadsDiffer = plain != null && withDelta != null && plain.ToSignedPayload() != withDelta.ToSignedPayload();
                        }
                        Check(report, Msg.Bgd(), deltaValid && deltaTampered && baseTampered && payloadsDiffer, string.Concat(Msg.BGY(), deltaValid.ToString(),
                            Msg.BgE(), deltaTampered.ToString(), Msg.Bge(), baseTampered.ToString(), Msg.BgF(), payloadsDiffer.ToString()));

                        // For a manifest without delta fields, the payload must equal a fixed
                        // layout built from the full hash and the SHA-256 of a fixed text, so
                        // signatures in that layout stay valid. Adding delta fields must change
                        // the payload and add a further fragment.
                        string fullHash = new string('b', 64);
                        UpdateManifest legacyManifest = UpdateManifest.Parse(string.Concat(Msg.Bgf(), fullHash, Msg.BgC()));
                        string expectedPayload = string.Concat(Msg.BgG(), fullHash, Msg.Bgg(), UpdateManifest.ComputeSha256Hex(Msg.avo()), Msg.BgH());
                        bool legacyStable = legacyManifest != null && legacyManifest.ToSignedPayload() == expectedPayload;
                        UpdateManifest deltaPayloadManifest = UpdateManifest.Parse(string.Concat(Msg.Bgf(), fullHash, Msg.Bgh(), new string('d', 64), Msg.BgI()));
                        bool deltaExtends = deltaPayloadManifest != null && deltaPayloadManifest.ToSignedPayload() != expectedPayload
                            && deltaPayloadManifest.ToSignedPayload().Contains(Msg.Bgi());
                        Check(report, Msg.BgJ(), legacyStable && deltaExtends, string.Concat(Msg.Bgj(), legacyStable.ToString(), Msg.BgK(), deltaExtends.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    Check(report, Msg.Bgk(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // Each update test gets its own uniquely named scratch tree. It is deleted in
                    // the finally at the end of this block.
                    string updateDir = Path.Combine(BridgeEnvironment.GetTempWorkDir(), string.Concat(Msg.BgL(), Guid.NewGuid().ToString(Msg.gT()).Substring(0, 8)));
                    Directory.CreateDirectory(updateDir);
                    // Archive entry names that IsSafeEntryPath must refuse, including Msg.c()'s
                    // value, and a second list of names it must accept.
                    string[] unsafeEntries = new string[] { Msg.Bgl(), Msg.BgM(), Msg.Bgm(), Msg.BgN(), Msg.Bgn(), Msg.BgO(), Msg.Bgo(), Msg.BgP(), Msg.c(), Msg.Bgp() };
                    string[] safeEntries = new string[] { Msg.YY(), Msg.BgQ(), Msg.Bgq(), Msg.MJ() };
                    var acceptedUnsafe = new List<string>();
                    foreach (string entry in unsafeEntries)
                    {
                        if (UpdateManager.IsSafeEntryPath(entry))
                            acceptedUnsafe.Add(entry ?? Msg.xy());
                    }
                    var rejectedSafe = new List<string>();
                    foreach (string entry in safeEntries)
                    {
                        if (!UpdateManager.IsSafeEntryPath(entry))
                            rejectedSafe.Add(entry);
                    }
                    // The detail lists any unsafe names that were accepted. Otherwise it gives
                    // both counts and any safe names that were refused.
                    Check(report, Msg.BgR(), acceptedUnsafe.Count == 0 && rejectedSafe.Count == 0, acceptedUnsafe.Count > 0
                        ? string.Concat(Msg.Bgt(), string.Join(Msg.cl(), acceptedUnsafe))
                        : string.Concat(Msg.Bgr(), unsafeEntries.Length.ToString(), Msg.BgS(), safeEntries.Length.ToString(), Msg.Bgs(),
                            rejectedSafe.Count > 0 ? string.Concat(Msg.BgT(), string.Join(Msg.cl(), rejectedSafe)) : Msg.c()));

                    string packageDir = Path.Combine(updateDir, Msg.BgU());
                    Directory.CreateDirectory(packageDir);
                    // installDir stands in for an existing installation with two files. The
                    // package replaces the first, and the second must never change.
                    string installDir = Path.Combine(updateDir, string.Concat(Msg.Bgu(), Guid.NewGuid().ToString(Msg.gT()).Substring(0, 6)));
                    Directory.CreateDirectory(installDir);
                    File.WriteAllText(Path.Combine(installDir, Msg.BgV()), Msg.Bgv());
                    File.WriteAllText(Path.Combine(installDir, Msg.BgW()), Msg.Bgw());
                    // The update root is created so GetUpdateRoot points at an existing folder
                    // when the live pending path is inspected below.
                    Directory.CreateDirectory(UpdateManager.GetUpdateRoot());
                    string packagePath = Path.Combine(packageDir, Msg.BgX());
                    // The using blocks close the archive before hashing, so the hash covers the
                    // finished zip bytes on disk.
                    using (var packageStream = new FileStream(packagePath, FileMode.Create, FileAccess.Write))
                    using (var archive = new ZipArchive(packageStream, ZipArchiveMode.Create))
                    {
                        // Writes one text entry. Disposing the writer closes the entry stream
                        // before the next entry is created, which ZipArchive in Create mode needs
                        // because only one entry can be open at a time.
                        void AddEntry(string entryName, string content)
                        {
                            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
                                writer.Write(content);
                        }

                        AddEntry(Msg.BgV(), Msg.Bgx());
                        AddEntry(Msg.BgY(), Msg.Bgy());
                        AddEntry(Msg.BgZ(), Msg.Bgz());
                    }
                    string packageHash = Msg.c();
                    // Hex SHA-256 of the package file. BitConverter.ToString yields dash-separated
                    // uppercase pairs, and the Replace and ToLowerInvariant calls turn them into
                    // the form stored in the manifest.
                    using (FileStream hashStream = File.OpenRead(packagePath))
                    using (SHA256 sha = SHA256.Create())
                        packageHash = BitConverter.ToString(sha.ComputeHash(hashStream)).Replace(Msg.Hh(), Msg.c()).ToLowerInvariant();

                    using (ECDsa updateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                    {
                        // The same fresh key signs the manifest and is later passed to
                        // InstallPendingUpdate, so verification runs against the matching key.
                        var packageManifest = new UpdateManifest { FormatVersion = 1, Version = Msg.awh(), Url = Msg.BHA(), Sha256 = packageHash, Size = new FileInfo(packagePath).Length, Sig = Msg.c() };
                        packageManifest.Sig = Convert.ToBase64String(updateKey.SignData(Encoding.UTF8.GetBytes(packageManifest.ToSignedPayload()), HashAlgorithmName.SHA256));
                        // The manifest JSON is assembled by concatenation from the same field
                        // values that were signed, so the stored text and the signature agree.
                        string packageJson = string.Concat(Msg.BHa(), packageManifest.Version, Msg.BHB(), packageManifest.Url, Msg.axO(), packageManifest.Sha256,
                            Msg.BHb(), packageManifest.Size.ToString(), Msg.BHC(), packageManifest.Sig, Msg.BGX());
                        // The real pending file's existence, bytes and write time are recorded. At
                        // the end the run can then show that the test never touched it.
                        string livePendingPath = Path.Combine(UpdateManager.GetUpdateRoot(), Msg.BHc());
                        bool liveExisted = File.Exists(livePendingPath);
                        byte[] liveBytes = liveExisted ? File.ReadAllBytes(livePendingPath) : null;
                        DateTime liveStamp = liveExisted ? File.GetLastWriteTimeUtc(livePendingPath) : DateTime.MinValue;
                        // PendingPathOverride redirects pending-update storage into the scratch
                        // tree. GetManifestPath must return the override and not the live path.
                        // The override is cleared in finally.
                        UpdateManager.PendingPathOverride = Path.Combine(updateDir, string.Concat(Msg.BHD(), Guid.NewGuid().ToString(Msg.gT()).Substring(0, 8), Msg.BFC()));
                        Check(report, Msg.BHd(), string.Equals(UpdateManager.GetManifestPath(), UpdateManager.PendingPathOverride, StringComparison.Ordinal)
                            && !string.Equals(UpdateManager.GetManifestPath(), livePendingPath, StringComparison.OrdinalIgnoreCase),
                            string.Concat(Msg.BHE(), UpdateManager.GetManifestPath()));
                        try
                        {
                            // Save followed by load must return the same version, zip path and
                            // manifest JSON.
                            UpdateManager.SavePendingUpdate(new UpdateManager.PendingUpdate { ManifestJson = packageJson, ZipPath = packagePath, Version = Msg.awh() });
                            UpdateManager.PendingUpdate pending = UpdateManager.LoadPendingUpdate();
                            Check(report, Msg.BHe(), pending != null && pending.Version == Msg.awh() && pending.ZipPath == packagePath && pending.ManifestJson == packageJson,
                                pending == null ? Msg.BHF() : string.Concat(Msg.BGk(), pending.Version));

                            string installError;
                            // Install must replace the first file's content and add the package's
                            // other entries, one of them under a subfolder. It must create a
                            // backup file and leave the second original file untouched.
                            string installResult = UpdateManager.InstallPendingUpdate(installDir, updateKey, out installError);
                            bool installed = installResult != null
                                && File.ReadAllText(Path.Combine(installDir, Msg.BgV())) == Msg.Bgx()
                                && File.Exists(Path.Combine(installDir, Msg.BgY()))
                                && File.Exists(Path.Combine(installDir, Msg.kq(), Msg.BHf()))
                                && File.Exists(Path.Combine(installDir, Msg.BHG()))
                                && File.ReadAllText(Path.Combine(installDir, Msg.BgW())) == Msg.Bgw();
                            Check(report, Msg.BHg(), installed, installed ? Msg.eD() : string.Concat(Msg.BHH(), installResult ?? Msg.xy(), Msg.BHh(), installError));
                            // The untouched file gets a new marker so the rejected install below
                            // can show it was neither rolled back nor overwritten.
                            File.WriteAllText(Path.Combine(installDir, Msg.BgW()), Msg.BHI());

                            // This package is correctly hashed and signed but holds a single entry
                            // with a different name. Installing it must return null, leave both
                            // install files as they were, and create no file at either of the two
                            // checked paths.
                            string badPackagePath = Path.Combine(packageDir, Msg.BHi());
                            using (var badStream = new FileStream(badPackagePath, FileMode.Create, FileAccess.Write))
                            using (var badArchive = new ZipArchive(badStream, ZipArchiveMode.Create))
                            using (var writer = new StreamWriter(badArchive.CreateEntry(Msg.BHJ()).Open()))
                                writer.Write(Msg.aXV());
                            string badHash = Msg.c();
                            using (FileStream hashStream = File.OpenRead(badPackagePath))
                            using (SHA256 sha = SHA256.Create())
                                badHash = BitConverter.ToString(sha.ComputeHash(hashStream)).Replace(Msg.Hh(), Msg.c()).ToLowerInvariant();
                            var badManifest = new UpdateManifest { FormatVersion = 1, Version = Msg.BHj(), Url = Msg.BHK(), Sha256 = badHash, Size = new FileInfo(badPackagePath).Length, Sig = Msg.c() };
                            badManifest.Sig = Convert.ToBase64String(updateKey.SignData(Encoding.UTF8.GetBytes(badManifest.ToSignedPayload()), HashAlgorithmName.SHA256));
                            string badJson = string.Concat(Msg.BHa(), badManifest.Version, Msg.BHB(), badManifest.Url, Msg.axO(), badManifest.Sha256,
                                Msg.BHb(), badManifest.Size.ToString(), Msg.BHC(), badManifest.Sig, Msg.BGX());
                            UpdateManager.SavePendingUpdate(new UpdateManager.PendingUpdate { ManifestJson = badJson, ZipPath = badPackagePath, Version = Msg.BHj() });
                            string badError;
                            string badResult = UpdateManager.InstallPendingUpdate(installDir, updateKey, out badError);
                            bool rejected = badResult == null
                                && File.ReadAllText(Path.Combine(installDir, Msg.BgW())) == Msg.BHI()
                                && File.ReadAllText(Path.Combine(installDir, Msg.BgV())) == Msg.Bgx()
                                && !File.Exists(Path.Combine(updateDir, Msg.aXu()))
                                && !File.Exists(Path.GetFullPath(Path.Combine(installDir, Msg.Dk(), Msg.aXu())));
                            Check(report, Msg.BHk(), rejected, rejected ? Msg.eD() : string.Concat(Msg.BHH(), badResult ?? Msg.xy(), Msg.BHh(), badError));

                            // Writing other text into the pending file must make LoadPendingUpdate
                            // return null.
                            File.WriteAllText(UpdateManager.GetManifestPath(), Msg.BHL());
                            Check(report, Msg.BHl(), UpdateManager.LoadPendingUpdate() == null, Msg.BHM());
                            // PurgeDirectory must report at least one removed item and take away
                            // the backup file created by the install.
                            int purged = UpdateManager.PurgeDirectory(installDir);
                            Check(report, Msg.BHm(), purged >= 1 && !File.Exists(Path.Combine(installDir, Msg.BHG())),
                                string.Concat(Msg.BHN(), purged.ToString(), Msg.Lj()));

                            // Re-queues the good package. The first ApplyUpdate must succeed and
                            // leave a backup. An immediate second call must return null and leave
                            // no backup behind.
                            UpdateManager.SavePendingUpdate(new UpdateManager.PendingUpdate { ManifestJson = packageJson, ZipPath = packagePath, Version = Msg.awh() });
                            string applyError;
                            string applied = UpdateManager.ApplyUpdate(installDir, updateKey, out applyError);
                            bool backupCreated = File.Exists(Path.Combine(installDir, Msg.BHG()));
                            string secondApplyError;
                            string secondApply = UpdateManager.ApplyUpdate(installDir, updateKey, out secondApplyError);
                            bool backupCleared = !File.Exists(Path.Combine(installDir, Msg.BHG()));
                            Check(report, Msg.BHn(), applied != null && backupCreated && secondApply == null && backupCleared, applied == null
                                ? string.Concat(Msg.BHP(), applyError)
                                : string.Concat(Msg.BHO(), backupCreated.ToString(), Msg.BHo(), backupCleared.ToString()));

                            string downloadDir = Path.Combine(updateDir, Msg.BHp());
                            // The download folder comes from an environment variable. The current
                            // value is saved, the variable is pointed into the scratch tree, and
                            // the value is restored in finally.
                            string savedDownloadDir = Environment.GetEnvironmentVariable(Msg.aXs());
                            Environment.SetEnvironmentVariable(Msg.aXs(), downloadDir);
                            try
                            {
                                // The pending update is cleared before each download scenario, so
                                // a leftover entry cannot make LoadPendingUpdate look successful.
                                UpdateManager.ClearPendingUpdate();
                                string downloadError;
                                using (FileStream source = File.OpenRead(packagePath))
                                    UpdateManager.DownloadPackage(source, packageManifest, packageJson, out downloadError);
                                UpdateManager.PendingUpdate downloaded = UpdateManager.LoadPendingUpdate();
                                Check(report, Msg.BHQ(), downloaded != null && downloaded.Version == Msg.awh() && File.Exists(downloaded.ZipPath), downloaded == null
                                    ? string.Concat(Msg.BHR(), downloadError)
                                    : string.Concat(Msg.BHq(), downloaded.ZipPath));

                                UpdateManager.ClearPendingUpdate();
                                // Uses the real package stream with a manifest whose hash differs
                                // from the package's. DownloadPackage must store nothing, leave no
                                // file behind and report an error.
                                var wrongHash = new UpdateManifest { FormatVersion = 1, Version = Msg.BHr(), Url = packageManifest.Url, Sha256 = new string('0', 64), Size = packageManifest.Size, Sig = packageManifest.Sig };
                                string mismatchError;
                                using (FileStream source = File.OpenRead(packagePath))
                                    UpdateManager.DownloadPackage(source, wrongHash, packageJson, out mismatchError);
                                Check(report, Msg.BHS(), UpdateManager.LoadPendingUpdate() == null && !File.Exists(Path.Combine(downloadDir, Msg.BHs()))
                                    && !string.IsNullOrEmpty(mismatchError), string.Concat(Msg.BHT(), mismatchError ?? Msg.aAT()));

                                string deltaPath = Path.Combine(updateDir, Msg.BHt());
                                using (var deltaStream = new FileStream(deltaPath, FileMode.Create, FileAccess.Write))
                                using (var deltaArchive = new ZipArchive(deltaStream, ZipArchiveMode.Create))
                                using (var writer = new StreamWriter(deltaArchive.CreateEntry(Msg.BgV()).Open()))
                                    writer.Write(Msg.BHU());
                                string deltaHash = Msg.c();
                                using (FileStream hashStream = File.OpenRead(deltaPath))
                                using (SHA256 sha = SHA256.Create())
                                    deltaHash = BitConverter.ToString(sha.ComputeHash(hashStream)).Replace(Msg.Hh(), Msg.c()).ToLowerInvariant();
                                // The main hash here is all zero digits, while the delta fields
                                // describe the small archive, its size and a base version.
                                // PlanDownload must choose the delta. StorePackage then stores the
                                // delta stream under the delta hash.
                                var deltaManifest = new UpdateManifest
                                {
                                    FormatVersion = 1, Version = Msg.BHu(), Url = Msg.BHV(), Sha256 = new string('0', 64), Size = new FileInfo(packagePath).Length, Sig = Msg.c(),
                                    DeltaUrl = Msg.BHv(), DeltaSha256 = deltaHash, DeltaSize = new FileInfo(deltaPath).Length, DeltaBaseVersion = Msg.KX(),
                                };
                                deltaManifest.Sig = Convert.ToBase64String(updateKey.SignData(Encoding.UTF8.GetBytes(deltaManifest.ToSignedPayload()), HashAlgorithmName.SHA256));
                                string deltaJson = string.Concat(Msg.BHa(), deltaManifest.Version, Msg.BHB(), deltaManifest.Url, Msg.axO(), deltaManifest.Sha256,
                                    Msg.BHb(), deltaManifest.Size.ToString(), Msg.BHC(), deltaManifest.Sig, Msg.BHW(), deltaManifest.DeltaUrl, Msg.BHw(),
                                    deltaManifest.DeltaSha256, Msg.BHX(), deltaManifest.DeltaSize.ToString(), Msg.BHx(), deltaManifest.DeltaBaseVersion, Msg.BGX());
                                UpdateManager.DownloadPlan plan = UpdateManager.PlanDownload(deltaManifest);
                                UpdateManager.ClearPendingUpdate();
                                string storeError;
                                using (FileStream source = File.OpenRead(deltaPath))
                                    UpdateManager.StorePackage(source, deltaManifest, deltaManifest.DeltaUrl, deltaManifest.DeltaSha256, deltaManifest.DeltaSize, deltaJson, (Action<long, long>)null, out storeError);
                                UpdateManager.PendingUpdate stored = UpdateManager.LoadPendingUpdate();
                                string deltaInstallError;
                                string deltaInstalled = UpdateManager.InstallPendingUpdate(installDir, updateKey, out deltaInstallError);
                                // After installing the delta, the first file must hold the delta
                                // content and the second file must keep its marker. A further file
                                // must exist.
                                bool deltaOk = plan.IsDelta && stored != null && stored.Sha256 == deltaHash && deltaInstalled != null
                                    && File.ReadAllText(Path.Combine(installDir, Msg.BgV())) == Msg.BHU()
                                    && File.ReadAllText(Path.Combine(installDir, Msg.BgW())) == Msg.BHI()
                                    && File.Exists(Path.Combine(installDir, Msg.BHY()));
                                Check(report, Msg.BHy(), deltaOk, deltaOk ? Msg.eD() : string.Concat(
                                    Msg.BHZ(), plan.IsDelta.ToString(),
                                    Msg.BHz(), stored == null ? Msg.xy() : (stored.Sha256 ?? Msg.c()).Substring(0, Math.Min(8, (stored.Sha256 ?? Msg.c()).Length)),
                                    Msg.aUz(), deltaInstalled ?? Msg.xy(), Msg.BHh(), deltaInstallError, Msg.BhA(), storeError ?? Msg.aAT()));

                                // Sets the root variable temporarily. The saved value is written
                                // back even if GetConfiguredRoot throws.
                                string savedRoot = Environment.GetEnvironmentVariable(Msg.Bha());
                                bool rootFromEnvironment;
                                try
                                {
                                    Environment.SetEnvironmentVariable(Msg.Bha(), Msg.wV());
                                    rootFromEnvironment = UpdateManager.GetConfiguredRoot() == Msg.wV();
                                }
                                finally
                                {
                                    Environment.SetEnvironmentVariable(Msg.Bha(), savedRoot);
                                }
                                // The rows expect the earliest argument with an accepted value to
                                // win. Null, Msg.c()'s value and Msg.BhB()'s value are passed
                                // over. When nothing is accepted the result is Msg.wu()'s value.
                                bool rootResolved = UpdateManager.ResolveRoot((string)null, (string)null, (string)null) == Msg.wu()
                                    && UpdateManager.ResolveRoot(Msg.c(), Msg.wV(), Msg.wu()) == Msg.wV()
                                    && UpdateManager.ResolveRoot(Msg.wu(), Msg.wV(), Msg.wV()) == Msg.wu()
                                    && UpdateManager.ResolveRoot((string)null, Msg.wV(), Msg.wu()) == Msg.wV()
                                    && UpdateManager.ResolveRoot((string)null, Msg.wu(), Msg.wV()) == Msg.wu()
                                    && UpdateManager.ResolveRoot((string)null, (string)null, Msg.wV()) == Msg.wV()
                                    && UpdateManager.ResolveRoot((string)null, Msg.BhB(), Msg.wV()) == Msg.wV()
                                    && UpdateManager.ResolveRoot((string)null, Msg.BhB(), Msg.BhB()) == Msg.wu();
                                // NormalizeChannel must map several spellings onto the two channel
                                // values and give null for anything else, including null.
                                // GetChannelSuffix for an unrecognized value must equal the suffix
                                // of Msg.wu()'s value.
                                bool channelsOk = UpdateManager.NormalizeChannel(Msg.wV()) == Msg.wV() && UpdateManager.NormalizeChannel(Msg.BhC()) == Msg.wV()
                                    && UpdateManager.NormalizeChannel(Msg.Bhc()) == Msg.wV() && UpdateManager.NormalizeChannel(Msg.wu()) == Msg.wu()
                                    && UpdateManager.NormalizeChannel(Msg.BhD()) == Msg.wu() && UpdateManager.NormalizeChannel(Msg.Bhd()) == null
                                    && UpdateManager.NormalizeChannel(Msg.c()) == null && UpdateManager.NormalizeChannel((string)null) == null
                                    && UpdateManager.GetChannelSuffix(Msg.wV()) == Msg.BhE() && UpdateManager.GetChannelSuffix(Msg.wu()) == Msg.Bhe()
                                    && UpdateManager.GetChannelSuffix(Msg.BhF()) == Msg.Bhe();
                                Check(report, Msg.Bhb(), channelsOk && rootFromEnvironment && rootResolved, string.Concat(
                                    Msg.Bhf(), UpdateManager.NormalizeChannel(Msg.wV()), Msg.BhG(), UpdateManager.NormalizeChannel(Msg.Bhd()) ?? Msg.xy(),
                                    Msg.Bhg(), UpdateManager.GetChannelSuffix(Msg.wV()), Msg.BhH(), UpdateManager.GetChannelSuffix(Msg.wu()),
                                    Msg.Bhh(), rootFromEnvironment.ToString()));

                                string fetchRaw;
                                string fetchError;
                                // Fetching from this address must fail. The check accepts only a
                                // null manifest together with a non-empty error.
                                UpdateManifest fetched = UpdateManager.FetchManifest(Msg.BhI(), updateKey, out fetchRaw, out fetchError);
                                Check(report, Msg.Bhi(), fetched == null && !string.IsNullOrEmpty(fetchError), string.Concat(Msg.BhJ(), fetchError ?? Msg.aAT()));

                                // 26729263 is exactly half of 53458526, so the three texts cover 0
                                // %, 50 % and 100 % of the same total. A fourth call passes 0 of
                                // 0.
                                string startText = UpdateManager.FormatProgress(Msg.BBg(), 0L, 53458526L);
                                string halfText = UpdateManager.FormatProgress(Msg.BBg(), 26729263L, 53458526L);
                                string doneText = UpdateManager.FormatProgress(Msg.BBg(), 53458526L, 53458526L);
                                string unknownText = UpdateManager.FormatProgress(Msg.BBg(), 0L, 0L);
                                bool progressTextOk = startText.Contains(Msg.Bhj()) && halfText.Contains(Msg.BhK()) && doneText.Contains(Msg.Bhk()) && unknownText.Contains(Msg.BhL());
                                Check(report, Msg.Bhl(), progressTextOk, string.Concat(Msg.BhM(), startText, Msg.Bhm(), halfText, Msg.BhN(), doneText, Msg.abt()));

                                UpdateManager.ClearPendingUpdate();
                                long lastDone = -1L;
                                int reports = 0;
                                bool monotonic = true;
                                string progressError;
                                using (FileStream source = File.OpenRead(packagePath))
                                {
                                    // The callback counts reports and tracks the last done value.
                                    // done must never decrease, there must be at least two
                                    // reports, and the final done must equal the package size.
                                    UpdateManager.DownloadPackageWithProgress(source, packageManifest, packageJson, (done, total) =>
                                    {
                                        reports++;
                                        if (done < lastDone)
                                            monotonic = false;
                                        lastDone = done;
                                    }, out progressError);
                                }
                                Check(report, Msg.Bhn(), reports >= 2 && monotonic && lastDone == packageManifest.Size, string.Concat(Msg.BhO(), reports.ToString(),
                                    Msg.Bho(), lastDone.ToString(), Msg.BhP(), packageManifest.Size.ToString(), Msg.Bhp(), monotonic.ToString()));

                                UpdateManager.ClearPendingUpdate();
                                // IsBenignChain must accept the IOException carrying HResult
                                // -2147023901, both alone and wrapped in an AggregateException. It
                                // must also accept cancellation, object-disposed and socket error
                                // 995. It must reject other errors, an IOException with code 112,
                                // an aggregate mixing benign and non-benign errors, and null.
                                var aborted = new IOException(Msg.BhQ(), -2147023901);
                                bool benignOk = LayoutChecks.IsBenignChain(new AggregateException(aborted))
                                    && LayoutChecks.IsBenignChain(aborted)
                                    && LayoutChecks.IsBenignChain(new OperationCanceledException())
                                    && LayoutChecks.IsBenignChain(new ObjectDisposedException(Msg.aPe()))
                                    && LayoutChecks.IsBenignChain(new SocketException(995))
                                    && !LayoutChecks.IsBenignChain(new InvalidOperationException(Msg.Bhq()))
                                    && !LayoutChecks.IsBenignChain(new IOException(Msg.BhR(), 112))
                                    && !LayoutChecks.IsBenignChain(new AggregateException(aborted, new InvalidOperationException(Msg.Bhr())))
                                    && !LayoutChecks.IsBenignChain((Exception)null);
                                Check(report, Msg.BhS(), benignOk, Msg.Bhs());

                                // Existence must match the snapshot. If the file existed, its
                                // write time and bytes must also be unchanged.
                                bool liveUntouched = File.Exists(livePendingPath) == liveExisted;
                                if (liveUntouched && liveExisted)
                                    liveUntouched = File.GetLastWriteTimeUtc(livePendingPath) == liveStamp && BytesEqual(File.ReadAllBytes(livePendingPath), liveBytes);
                                Check(report, Msg.BhT(), liveUntouched, !liveExisted
                                    ? Msg.Bht()
                                    : string.Concat(Msg.BhU(), (liveBytes == null ? 0 : liveBytes.Length).ToString()));
                                UpdateManager.ClearPendingUpdate();
                            }
                            finally
                            {
                                Environment.SetEnvironmentVariable(Msg.aXs(), savedDownloadDir);
                            }
                        }
                        finally
                        {
                            // Runs even when an install step throws, so the override never stays
                            // pointed at a deleted scratch folder.
                            UpdateManager.PendingPathOverride = null;
                            try
                            {
                                Directory.Delete(updateDir, true);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Check(report, Msg.Bhu(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // Each row pairs a JSON section with the number of inert-value warnings it
                    // must produce. Every section is wrapped under the same key before it is
                    // passed in.
                    object[][] inertCases = new object[][]
                    {
                        new object[] { Msg.BhV(), 0 }, new object[] { Msg.Bhv(), 1 }, new object[] { Msg.BhW(), 1 }, new object[] { Msg.Bhw(), 1 },
                        new object[] { Msg.BhX(), 1 }, new object[] { Msg.Bhx(), 0 }, new object[] { Msg.BhY(), 0 }, new object[] { Msg.aoU(), 0 },
                    };
                    var inertFailures = new List<string>();
                    foreach (object[] testCase in inertCases)
                    {
                        // Parsing valid JSON that is not an object gives null through the as cast.
                        // Invalid JSON throws and fails the whole block.
                        JsonObject section = JsonNode.Parse((string)testCase[0]) as JsonObject;
                        List<string> warnings = BridgeConfig.CollectInertValueWarnings(new JsonObject { [Msg.iN()] = section });
                        if (warnings.Count != (int)testCase[1])
                            inertFailures.Add(string.Concat((string)testCase[0], Msg.um(), warnings.Count.ToString(), Msg.Bhy(), testCase[1]?.ToString(), Msg.bl()));
                    }
                    Check(report, Msg.BhZ(), inertFailures.Count == 0, inertFailures.Count != 0
                        ? string.Concat(Msg.avF(), string.Join(Msg.IL(), inertFailures))
                        : string.Concat(inertCases.Length.ToString(), Msg.BFZ()));

                    var seenLog = new List<string>();
                    // The sink and the read below lock the same list, so lines added by AppLogger
                    // and the search cannot overlap.
                    Action<string> sink = logLine =>
                    {
                        lock (seenLog)
                            seenLog.Add(logLine);
                    };
                    bool warningLogged;
                    try
                    {
                        AppLogger.AddSink(sink);
                        BridgeConfig.WarnOnInertValueChanges(new JsonObject
                        {
                            [Msg.iN()] = new JsonObject { [Msg.jI()] = Msg.Bhz(), [Msg.jg()] = Msg.BbR() }
                        });
                        lock (seenLog)
                            warningLogged = seenLog.Exists(seen => seen.IndexOf(Msg.BuT(), StringComparison.Ordinal) >= 0);
                    }
                    finally
                    {
                        // Removing the sink in finally keeps it from outliving this check.
                        AppLogger.RemoveSink(sink);
                    }
                    // Two changed values must leave exactly two stored warnings, and at least one
                    // logged line must contain the marker fragment.
                    Check(report, Msg.BIA(), BridgeConfig.LastInertValueWarnings.Count == 2 && warningLogged, string.Concat(Msg.BIa(),
                        BridgeConfig.LastInertValueWarnings.Count.ToString(), Msg.BIB(), warningLogged ? Msg.axI() : Msg.BIb(), Msg.BIC()));
                    BridgeConfig.WarnOnInertValueChanges(new JsonObject { [Msg.iN()] = new JsonObject() });
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BIc(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // The accent colour is read in light mode and in dark mode, and the two must
                    // differ. In dark mode it must also differ from Accent2. The original mode is
                    // restored before the results are recorded.
                    bool wasDark = Theme.IsDarkMode();
                    Theme.SetDarkMode(false);
                    Color lightAccent = Theme.AccentOnSoft2();
                    Theme.SetDarkMode(true);
                    Color darkAccent = Theme.AccentOnSoft2();
                    Color darkAccentBase = Theme.Accent2();
                    Theme.SetDarkMode(wasDark);
                    Check(report, Msg.BID(), lightAccent != darkAccent, string.Concat(Msg.BId(), lightAccent.R.ToString(Msg.pi()), lightAccent.G.ToString(Msg.pi()),
                        lightAccent.B.ToString(Msg.pi()), Msg.BIE(), darkAccent.R.ToString(Msg.pi()), darkAccent.G.ToString(Msg.pi()), darkAccent.B.ToString(Msg.pi())));
                    Check(report, Msg.BIe(), darkAccent != darkAccentBase, darkAccent == darkAccentBase ? Msg.BIf() : Msg.BIF());
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BIG(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // WriteThemePref is called with the opposite of ThemePrefNeedsWrite. With
                    // SuppressThemePrefWrite set, the cached bytes must come back identical. Two
                    // null reads also count as unchanged.
                    byte[] before = LayoutChecks.LoadCachedBytes();
                    LayoutChecks.WriteThemePref(!LayoutChecks.ThemePrefNeedsWrite());
                    byte[] after = LayoutChecks.LoadCachedBytes();
                    bool unchanged = before == null && after == null || before != null && after != null && before.Length == after.Length;
                    if (unchanged && before != null && after != null)
                    {
                        for (int i = 0; i < before.Length; i++)
                        {
                            if (before[i] != after[i])
                            {
                                unchanged = false;
                                break;
                            }
                        }
                    }
                    Check(report, Msg.BIg(), LayoutChecks.SuppressThemePrefWrite && unchanged, LayoutChecks.SuppressThemePrefWrite
                        ? (unchanged ? Msg.BII() : Msg.BIh())
                        : Msg.BIH());
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BIi(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // Struct names paired with sizes in bytes. Each size must be a multiple of 4,
                    // so 164 (41 × 4) passes. A size such as 6 would be listed as misaligned.
                    object[][] structSizes = new object[][]
                    {
                        new object[] { Msg.BIJ(), 8 }, new object[] { Msg.BIj(), 4 }, new object[] { Msg.BIK(), 24 }, new object[] { Msg.BIk(), 24 },
                        new object[] { Msg.BIL(), 16 }, new object[] { Msg.BIl(), 16 }, new object[] { Msg.BIM(), 164 }, new object[] { Msg.BIm(), 68 },
                        new object[] { Msg.BIN(), 52 },
                    };
                    var misaligned = new List<string>();
                    var listed = new List<string>();
                    foreach (object[] entry in structSizes)
                    {
                        string structName = (string)entry[0];
                        int size = (int)entry[1];
                        listed.Add(string.Concat(structName, Msg.yg(), size.ToString()));
                        if (size % 4 != 0)
                            misaligned.Add(string.Concat(structName, Msg.yg(), size.ToString()));
                    }
                    Check(report, Msg.BIn(), misaligned.Count == 0, misaligned.Count == 0
                        ? string.Join(Msg.CK(), listed.ToArray())
                        : string.Concat(Msg.BIO(), string.Join(Msg.CK(), misaligned.ToArray())));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BIo(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    bool wasDark = Theme.IsDarkMode();
                    Theme.SetDarkMode(true);
                    using (Form viewer = MappingPanel.CreateTextViewer(Msg.aoU()))
                    {
                        Color back = viewer.BackColor;
                        // Rec. 709 weights applied to the raw 0-255 channels and scaled to 0-1. A
                        // grey of 30 gives 30/255 ≈ 0.118, which passes the dark-viewer limit of
                        // 0.25.
                        double luminance = (0.2126 * back.R + 0.7152 * back.G + 0.0722 * back.B) / 255d;
                        Check(report, Msg.BIP(), luminance < 0.25, string.Concat(Msg.pI(), back.R.ToString(Msg.pi()), back.G.ToString(Msg.pi()), back.B.ToString(Msg.pi()),
                            Msg.BIp(), Math.Round(luminance, 3).ToString()));
                    }
                    Theme.SetDarkMode(wasDark);
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BIQ(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // The requested size must equal BodyFont's size plus the given delta: +5 for
                    // bold and -0.5 for regular. Repeating a call with the same arguments must
                    // return the very same Font instance.
                    Font boldFont = Theme.GetSystemScaledFont(5f, FontStyle.Bold);
                    float expectedSize = Theme.BodyFont().Size + 5f;
                    Check(report, Msg.BIq(), Math.Abs(boldFont.Size - expectedSize) < 0.01f, string.Concat(Msg.BIR(), boldFont.Size.ToString(), Msg.BIr(),
                        boldFont.Unit.ToString(), Msg.BIS(), expectedSize.ToString(), Msg.BIs()));
                    Font smallFont = Theme.GetSystemScaledFont(-0.5f, FontStyle.Regular);
                    Check(report, Msg.BIT(), Math.Abs(smallFont.Size - (Theme.BodyFont().Size - 0.5f)) < 0.01f, string.Concat(Msg.BIR(), smallFont.Size.ToString(),
                        Msg.BIt(), (Theme.BodyFont().Size - 0.5f).ToString(), Msg.BIs()));
                    Check(report, Msg.BIU(), ReferenceEquals(Theme.GetSystemScaledFont(5f, FontStyle.Bold), boldFont)
                        && ReferenceEquals(Theme.GetSystemScaledFont(-0.5f, FontStyle.Regular), smallFont), Msg.BIu());
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BIV(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // GetGuiResourceCount returns 0 when the call fails. A zero count therefore
                    // fails the check before any UI is created.
                    uint gdiBefore = GetGuiResourceCount(0u);
                    uint userBefore = GetGuiResourceCount(1u);
                    if (gdiBefore == 0u || userBefore == 0u)
                    {
                        Check(report, Msg.BIv(), false, string.Concat(Msg.BIW(), gdiBefore.ToString(), Msg.an(), userBefore.ToString(), Msg.BIw()));
                    }
                    else
                    {
                        // The panel is hosted off-screen at -4000,-4000 and refreshed once.
                        // Baselines are taken after SettleUi, so allocations made by the first
                        // refresh are not counted as growth.
                        using (var host = new Form())
                        using (var panel = new SetupPanel(new DeployPlanner(), null))
                        {
                            host.ShowInTaskbar = false;
                            host.StartPosition = FormStartPosition.Manual;
                            host.Location = new Point(-4000, -4000);
                            host.ClientSize = new Size(900, 600);
                            panel.Dock = DockStyle.Fill;
                            host.Controls.Add(panel);
                            host.Show();
                            Application.DoEvents();
                            panel.RefreshTargets(false);
                            SettleUi();
                            gdiBefore = GetGuiResourceCount(0u);
                            userBefore = GetGuiResourceCount(1u);
                            // Five more refreshes follow. Growth above 40 GDI or 40 USER objects
                            // fails the check; for example, 10 objects kept per refresh adds up to
                            // 50.
                            for (int i = 0; i < 5; i++)
                            {
                                panel.RefreshTargets(false);
                                Application.DoEvents();
                            }
                            SettleUi();
                            uint gdiAfter = GetGuiResourceCount(0u);
                            uint userAfter = GetGuiResourceCount(1u);
                            // Subtracting as long gives a negative growth when a count drops,
                            // instead of wrapping the uint.
                            long gdiGrowth = (long)gdiAfter - (long)gdiBefore;
                            long userGrowth = (long)userAfter - (long)userBefore;
                            Check(report, Msg.BIv(), gdiGrowth <= 40L && userGrowth <= 40L, string.Concat(Msg.BIX(), gdiGrowth.ToString(), Msg.BIx(), userGrowth.ToString(), Msg.BIY()));
                            try
                            {
                                host.Close();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BIy(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // Each rectangle and maximized flag, including negative coordinates, must
                    // survive FormatLayoutSpec followed by TryParseLayoutSpec exactly.
                    var layoutCases = new Tuple<Rectangle, bool>[]
                    {
                        new Tuple<Rectangle, bool>(new Rectangle(120, 80, 1180, 860), false),
                        new Tuple<Rectangle, bool>(new Rectangle(0, 0, 1150, 660), true),
                        new Tuple<Rectangle, bool>(new Rectangle(-1920, -200, 1600, 900), false),
                        new Tuple<Rectangle, bool>(new Rectangle(300, -1080, 1280, 720), true),
                    };
                    bool allRoundTrip = true;
                    var mismatches = new StringBuilder();
                    foreach (Tuple<Rectangle, bool> layoutCase in layoutCases)
                    {
                        string spec = LayoutChecks.FormatLayoutSpec(layoutCase.Item1, layoutCase.Item2);
                        Rectangle bounds;
                        bool maximized;
                        bool layoutRoundTrip = LayoutChecks.TryParseLayoutSpec(spec, out bounds, out maximized) && bounds == layoutCase.Item1 && maximized == layoutCase.Item2;
                        if (!layoutRoundTrip)
                            allRoundTrip = false;
                        mismatches.Append(layoutRoundTrip ? Msg.c() : string.Concat(Msg.Pr(), spec, Msg.he()));
                    }
                    Check(report, Msg.BIZ(), allRoundTrip, allRoundTrip ? Msg.BiA() : string.Concat(Msg.BIz(), mismatches.ToString()));

                    Rectangle ignoredBounds;
                    bool ignoredMaximized;
                    // Null, Msg.c()'s value and six other texts must all be refused by
                    // TryParseLayoutSpec.
                    bool garbageRejected = !LayoutChecks.TryParseLayoutSpec(null, out ignoredBounds, out ignoredMaximized)
                        && !LayoutChecks.TryParseLayoutSpec(Msg.c(), out ignoredBounds, out ignoredMaximized)
                        && !LayoutChecks.TryParseLayoutSpec(Msg.zh(), out ignoredBounds, out ignoredMaximized)
                        && !LayoutChecks.TryParseLayoutSpec(Msg.Bia(), out ignoredBounds, out ignoredMaximized)
                        && !LayoutChecks.TryParseLayoutSpec(Msg.BiB(), out ignoredBounds, out ignoredMaximized)
                        && !LayoutChecks.TryParseLayoutSpec(Msg.Bib(), out ignoredBounds, out ignoredMaximized)
                        && !LayoutChecks.TryParseLayoutSpec(Msg.BiC(), out ignoredBounds, out ignoredMaximized)
                        && !LayoutChecks.TryParseLayoutSpec(Msg.Bic(), out ignoredBounds, out ignoredMaximized);
                    Check(report, Msg.BiD(), garbageRejected, Msg.Bid());

                    // Two 1920×1040 screens side by side. A 1180×860 window starting 10 px from
                    // the primary's bottom-right corner overlaps the screens only in a 10 px
                    // strip, and IsRectVisibleOnAny must report it as not visible.
                    var primary = new Rectangle(0, 0, 1920, 1040);
                    var secondary = new Rectangle(1920, 0, 1920, 1040);
                    Rectangle[] screens = new Rectangle[] { primary, secondary };
                    bool onPrimary = MainForm.IsRectVisibleOnAny(new Rectangle(primary.X + 40, primary.Y + 40, 1180, 860), screens);
                    bool offScreen = MainForm.IsRectVisibleOnAny(new Rectangle(-50000, -50000, 1180, 860), screens);
                    bool barelyVisible = MainForm.IsRectVisibleOnAny(new Rectangle(primary.Right - 10, primary.Bottom - 10, 1180, 860), screens);
                    bool onSecondary = MainForm.IsRectVisibleOnAny(new Rectangle(secondary.X + 100, secondary.Y + 100, 1180, 860), screens);
                    Check(report, Msg.BiE(), onPrimary && !offScreen && !barelyVisible && onSecondary, string.Concat(Msg.Bie(), onPrimary.ToString(), Msg.oD(),
                        offScreen.ToString(), Msg.oD(), barelyVisible.ToString(), Msg.oD(), onSecondary.ToString()));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BiF(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // 1280×775 must shrink to fit a 1366×728 screen, since 775 > 728. On a
                    // 2048×1232 screen the size must stay unchanged.
                    var smallScreen = new Rectangle(0, 0, 1366, 728);
                    Size clamped = MainForm.ClampSize(new Size(1280, 775), smallScreen.Size);
                    bool fits = clamped.Width <= smallScreen.Width && clamped.Height <= smallScreen.Height;
                    var largeScreen = new Size(2048, 1232);
                    bool keptSize = MainForm.ClampSize(new Size(1280, 775), largeScreen) == new Size(1280, 775);
                    Check(report, Msg.Bif(), fits && keptSize, string.Concat(Msg.BiG(), clamped.Width.ToString(), Msg.Pr(), clamped.Height.ToString(), Msg.Big(), keptSize.ToString()));

                    // An oversized rectangle must end up entirely inside the screen. One at
                    // 5000,5000 must be moved so its right and bottom edges lie inside.
                    Rectangle oversized = MainForm.ClampRectToScreens(new Rectangle(100, 100, 1600, 1000), new Rectangle[] { smallScreen });
                    bool oversizedInside = oversized.Left >= smallScreen.Left && oversized.Top >= smallScreen.Top
                        && oversized.Right <= smallScreen.Right && oversized.Bottom <= smallScreen.Bottom;
                    Rectangle offscreenRect = MainForm.ClampRectToScreens(new Rectangle(5000, 5000, 1180, 860), new Rectangle[] { smallScreen });
                    bool offscreenInside = offscreenRect.Right <= smallScreen.Right && offscreenRect.Bottom <= smallScreen.Bottom;
                    Check(report, Msg.BiH(), oversizedInside && offscreenInside, string.Concat(Msg.Bih(), oversized.Width.ToString(), Msg.Pr(), oversized.Height.ToString(),
                        Msg.BiI(), oversized.X.ToString(), Msg.BE(), oversized.Y.ToString(), Msg.Bii(), offscreenRect.X.ToString(), Msg.BE(), offscreenRect.Y.ToString(), Msg.cg()));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BiJ(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    bool actionsRoundTrip = true;
                    // Each action must survive ActionToText followed by ParseAction.
                    foreach (CloseAction action in new CloseAction[] { CloseAction.Ask, CloseAction.Tray, CloseAction.Exit })
                    {
                        if (ActionStorage.ParseAction(ActionStorage.ActionToText(action)) != action)
                            actionsRoundTrip = false;
                    }
                    bool namesParsed = ActionStorage.ParseAction(Msg.Bij()) == CloseAction.Tray && ActionStorage.ParseAction(Msg.BiK()) == CloseAction.Exit
                        && ActionStorage.ParseAction(Msg.Bik()) == CloseAction.Ask;
                    Check(report, Msg.BiL(), actionsRoundTrip && namesParsed, Msg.Bil());

                    // Null, Msg.c()'s value and three other texts must parse to
                    // default(CloseAction). Msg.N()'s value must parse to Ask.
                    bool unknownUnset = ActionStorage.ParseAction(null) == default(CloseAction) && ActionStorage.ParseAction(Msg.c()) == default(CloseAction)
                        && ActionStorage.ParseAction(Msg.abr()) == default(CloseAction) && ActionStorage.ParseAction(Msg.BiM()) == default(CloseAction)
                        && ActionStorage.ParseAction(Msg.Bim()) == default(CloseAction) && ActionStorage.ParseAction(Msg.N()) == CloseAction.Ask;
                    Check(report, Msg.BiN(), unknownUnset, Msg.Bin());

                    // With the second argument false, Tray and Exit must resolve to
                    // default(CloseDecision) and Ask to Close. With it true, each action maps to
                    // its own decision, except that the third argument true turns Tray into the
                    // default and Ask into Close.
                    bool withoutTray = ActionStorage.ResolveCloseAction(CloseAction.Tray, false, false) == default(CloseDecision)
                        && ActionStorage.ResolveCloseAction(CloseAction.Exit, false, false) == default(CloseDecision)
                        && ActionStorage.ResolveCloseAction(CloseAction.Ask, false, false) == CloseDecision.Close;
                    Check(report, Msg.BiO(), withoutTray, Msg.Bio());
                    bool withTray = ActionStorage.ResolveCloseAction(CloseAction.Tray, true, false) == CloseDecision.Tray
                        && ActionStorage.ResolveCloseAction(CloseAction.Exit, true, false) == CloseDecision.Exit
                        && ActionStorage.ResolveCloseAction(CloseAction.Ask, true, false) == CloseDecision.Ask
                        && ActionStorage.ResolveCloseAction(CloseAction.Tray, true, true) == default(CloseDecision)
                        && ActionStorage.ResolveCloseAction(CloseAction.Ask, true, true) == CloseDecision.Close;
                    Check(report, Msg.BiP(), withTray, Msg.Bip());

                    // Each action is saved to a temp file and loaded back. Other content must load
                    // as default(CloseAction), and so must a path that was never written.
                    string actionPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), string.Concat(Msg.BiQ(), Guid.NewGuid().ToString(Msg.gT()), Msg.gt()));
                    bool persisted = true;
                    try
                    {
                        foreach (CloseAction action in new CloseAction[] { CloseAction.Tray, CloseAction.Exit, CloseAction.Ask })
                        {
                            if (!ActionStorage.SaveAction(action, actionPath) || ActionStorage.LoadAction(actionPath) != action)
                                persisted = false;
                        }
                        File.WriteAllText(actionPath, Msg.abr());
                        if (ActionStorage.LoadAction(actionPath) != default(CloseAction))
                            persisted = false;
                        if (ActionStorage.LoadAction(string.Concat(actionPath, Msg.Biq())) != default(CloseAction))
                            persisted = false;
                    }
                    finally
                    {
                        try
                        {
                            if (File.Exists(actionPath))
                                File.Delete(actionPath);
                        }
                        catch
                        {
                        }
                    }
                    Check(report, Msg.BiR(), persisted, Msg.Bir());

                    // All four controls must exist. AcceptButton must be the tray button and
                    // CancelButton the ask button, so Enter and Escape trigger those two.
                    StartupDialog dialog = StartupDialog.Create(Msg.BiS());
                    bool dialogWired = dialog.TrayButton() != null && dialog.ExitButton() != null && dialog.AskButton() != null && dialog.RememberCheckBox() != null
                        && (object)dialog.AcceptButton == dialog.TrayButton() && (object)dialog.CancelButton == dialog.AskButton();
                    dialog.Dispose();
                    Check(report, Msg.Bis(), dialogWired, Msg.BiT());

                    bool clicksOk = true;
                    string clickLog = Msg.c();
                    // Each row holds a label, the expected ChosenAction, and which button to
                    // click: 0 tray, 1 exit, 2 ask.
                    var clickCases = new Tuple<string, CloseAction, int>[]
                    {
                        new Tuple<string, CloseAction, int>(Msg.IY(), CloseAction.Tray, 0),
                        new Tuple<string, CloseAction, int>(Msg.Iy(), CloseAction.Exit, 1),
                        new Tuple<string, CloseAction, int>(Msg.IZ(), CloseAction.Ask, 2),
                    };
                    foreach (Tuple<string, CloseAction, int> clickCase in clickCases)
                    {
                        using (StartupDialog clicked = StartupDialog.Create(string.Concat(Msg.Bit(), clickCase.Item1, Msg.abt())))
                        {
                            clicked.StartPosition = FormStartPosition.Manual;
                            clicked.Location = new Point(-4000, -4000);
                            // The dialog is shown off-screen before clicking, because
                            // Button.PerformClick does nothing unless the button can be selected,
                            // which needs a visible form. SettleUi then pumps the resulting
                            // messages.
                            clicked.Show();
                            SettleUi();
                            (clickCase.Item3 == 0 ? clicked.TrayButton() : clickCase.Item3 == 1 ? clicked.ExitButton() : clicked.AskButton()).PerformClick();
                            SettleUi();
                            if (clicked.ChosenAction() != clickCase.Item2)
                                clicksOk = false;
                            // On the tray row only, a second dialog checks that ticking the
                            // remember box before clicking is reported by RememberChoice.
                            if (clickCase.Item3 == 0)
                            {
                                using (StartupDialog remembered = StartupDialog.Create(Msg.BiU()))
                                {
                                    remembered.StartPosition = FormStartPosition.Manual;
                                    remembered.Location = new Point(-4000, -4000);
                                    remembered.Show();
                                    SettleUi();
                                    remembered.RememberCheckBox().Checked = true;
                                    remembered.TrayButton().PerformClick();
                                    SettleUi();
                                    if (remembered.ChosenAction() != CloseAction.Tray || !remembered.RememberChoice())
                                    {
                                        clicksOk = false;
                                        clickLog = string.Concat(Msg.Biu(), remembered.ChosenAction().ToString(), Msg.abY(), remembered.RememberChoice().ToString(), Msg.bl());
                                    }
                                }
                            }
                            // Each result is put in front of the text collected so far. Any
                            // remember-box failure message from the inner dialog stays at the end.
                            clickLog = string.Concat(clickCase.Item1, Msg.um(), clicked.ChosenAction().ToString(), Msg.CK(), clickLog);
                        }
                    }
                    Check(report, Msg.BiV(), clicksOk, clickLog.Trim());

                    string exeLogDir = Path.Combine(AppContext.BaseDirectory, Msg.aH());
                    // The check requires a non-interactive run. The resolved log folder must
                    // contain the marker fragment and must differ from the folder beside the
                    // executable. Both paths are normalized with GetFullPath and have trailing
                    // backslashes trimmed before comparing.
                    bool logDirOk = BridgeEnvironment.NonInteractiveRun
                        && BridgeEnvironment.ResolveLogDir().IndexOf(Msg.Xd(), StringComparison.OrdinalIgnoreCase) >= 0
                        && !string.Equals(Path.GetFullPath(BridgeEnvironment.ResolveLogDir()).TrimEnd('\\'), Path.GetFullPath(exeLogDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    Check(report, Msg.Biv(), logDirOk, string.Concat(Msg.BiW(), BridgeEnvironment.NonInteractiveRun.ToString(), Msg.Biw(),
                        BridgeEnvironment.ResolveLogDir() ?? Msg.xy(), Msg.BiX(), exeLogDir, Msg.Bix()));

                    // HasCommandWork must be false for null, an empty array and three argument
                    // sets, and true for three others.
                    Check(report, Msg.BiY(), !LayoutChecks.HasCommandWork((string[])null) && !LayoutChecks.HasCommandWork(new string[0])
                        && !LayoutChecks.HasCommandWork(new string[] { Msg.YW() }) && !LayoutChecks.HasCommandWork(new string[] { Msg.YQ(), Msg.aYp() })
                        && !LayoutChecks.HasCommandWork(new string[] { Msg.Yt() }) && LayoutChecks.HasCommandWork(new string[] { Msg.xZ() })
                        && LayoutChecks.HasCommandWork(new string[] { Msg.Yi() }) && LayoutChecks.HasCommandWork(new string[] { Msg.Biy() }), Msg.BiZ());

                    // Exactly one AtasXIndicator target must exist, with the expected id and a
                    // target folder equal to the app config folder. Its single artifact must have
                    // the expected file name, resource name and destination suffix.
                    List<InstallTarget> targets = BridgeEnvironment.BuildInstallItems(true);
                    InstallTarget xIndicator = targets.Find(target => target.Kind == TargetKind.AtasXIndicator);
                    InstallTarget indicator = targets.Find(target => target.Kind == TargetKind.AtasIndicator);
                    InstallTarget bridge = targets.Find(target => target.Kind == TargetKind.AtasBridge);
                    bool xIndicatorOk = xIndicator != null && string.Equals(xIndicator.Id, Msg.XM(), StringComparison.Ordinal)
                        && string.Equals(xIndicator.TargetDir, BridgeEnvironment.GetAppConfigDir(), StringComparison.OrdinalIgnoreCase)
                        && xIndicator.TargetDir.EndsWith(Msg.Biz(), StringComparison.OrdinalIgnoreCase)
                        && xIndicator.Artifacts.Count == 1 && xIndicator.Artifacts[0].FileName == Msg.qZ()
                        && xIndicator.Artifacts[0].ResourceName == Msg.Xl()
                        && xIndicator.Artifacts[0].Destination.EndsWith(Msg.BJA(), StringComparison.OrdinalIgnoreCase);
                    Check(report, Msg.BJa(), xIndicatorOk, xIndicator == null
                        ? Msg.BJc()
                        : string.Concat(Msg.BJB(), xIndicator.Id, Msg.BJb(), xIndicator.TargetDir, Msg.BJC(),
                            xIndicator.Artifacts.Count > 0 ? xIndicator.Artifacts[0].Destination : Msg.aaK()));
                    // The plain indicator must target the config folder and have an id different
                    // from the X indicator's.
                    Check(report, Msg.BJD(), indicator != null && indicator.TargetDir == BridgeEnvironment.GetConfigDir() && xIndicator != null
                        && !string.Equals(xIndicator.Id, indicator.Id, StringComparison.Ordinal)
                        && targets.FindAll(target => target.Kind == TargetKind.AtasXIndicator).Count == 1,
                        string.Concat(Msg.BJd(), indicator == null ? Msg.ahY() : indicator.TargetDir, Msg.BJE(), xIndicator == null ? Msg.ahY() : xIndicator.TargetDir));
                    // The bridge must target the cache folder, and the X indicator's artifacts
                    // must not include the embedded config file.
                    bool bridgeOk = bridge != null && bridge.TargetDir == BridgeEnvironment.GetCacheDir() && xIndicator != null
                        && xIndicator.Artifacts.Find(artifact => artifact.FileName == Msg.iE()) == null;
                    Check(report, Msg.BJe(), bridgeOk, string.Concat(Msg.BJF(), bridge == null ? Msg.ahY() : bridge.TargetDir, Msg.BJf(),
                        (xIndicator == null ? -1 : xIndicator.Artifacts.Count).ToString()));
                    // With an install marker the X indicator must be available. Without one, its
                    // availability must match whether the AppData folder exists.
                    Check(report, Msg.BJG(), xIndicator != null && (BridgeEnvironment.HasInstallMarker()
                            ? xIndicator.Available
                            : xIndicator.Available == Directory.Exists(BridgeEnvironment.GetAppDataDir())),
                        string.Concat(Msg.BJg(), BridgeEnvironment.HasInstallMarker().ToString(), Msg.BJH(), Directory.Exists(BridgeEnvironment.GetAppDataDir()).ToString(),
                            Msg.BJh(), xIndicator == null ? Msg.aaK() : xIndicator.Available.ToString(), Msg.BJI(), xIndicator == null ? Msg.c() : xIndicator.GroupNote));
                    // IsChannelInstalled must be true exactly when the installed channel starts
                    // with the given prefix or an install marker exists.
                    Check(report, Msg.BJi(), BridgeEnvironment.IsChannelInstalled() == (BridgeEnvironment.GetInstalledChannel().StartsWith(Msg.XD(), StringComparison.Ordinal)
                            || BridgeEnvironment.HasInstallMarker()),
                        string.Concat(Msg.BJJ(), BridgeEnvironment.IsChannelInstalled().ToString(), Msg.BJj(), BridgeEnvironment.GetInstalledChannel(),
                            Msg.BJK(), BridgeEnvironment.GetInstallState()));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BJk(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // 10000 lines pass through AddBounded with a limit of 4000. The list must not
                    // exceed 4000, must end with the expected last line, and must no longer
                    // contain an early line.
                    var lines = new List<string>();
                    for (int i = 0; i < 10000; i++)
                        AcceptOrdersPanel.AddBounded(lines, string.Concat(Msg.BJL(), i.ToString()), 4000);
                    bool bounded = lines.Count <= 4000 && lines[lines.Count - 1] == Msg.BJl() && !lines.Contains(Msg.BJM());
                    // ColorForLine must map six sample lines to their theme colours. Null must
                    // fall back to TextMuted2.
                    bool colors = AcceptOrdersPanel.ColorForLine(Msg.BJm()) == Theme.StatusBad() && AcceptOrdersPanel.ColorForLine(Msg.BJN()) == Theme.StatusWarn()
                        && AcceptOrdersPanel.ColorForLine(Msg.BJn()) == Theme.TextFaint2() && AcceptOrdersPanel.ColorForLine(Msg.BJO()) == Theme.StatusOk()
                        && AcceptOrdersPanel.ColorForLine(Msg.BJo()) == Theme.Accent2() && AcceptOrdersPanel.ColorForLine(Msg.BJP()) == Theme.TextMuted2()
                        && AcceptOrdersPanel.ColorForLine((string)null) == Theme.TextMuted2();
                    Check(report, Msg.BJp(), bounded && colors, string.Concat(Msg.BJQ(), lines.Count.ToString(), Msg.BJq(), 4000.ToString(), Msg.BJR(),
                        (lines.Count > 0 && lines[lines.Count - 1] == Msg.BJl()).ToString(), Msg.BJr(), (!lines.Contains(Msg.BJM())).ToString(), Msg.BJS(), colors.ToString()));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BJp(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // 700 lines pass through AppendLogLine with a limit of 200. Afterwards the box
                    // may hold at most 401 lines, which is 2 × 200 + 1. The newest line must be
                    // present and an old line gone.
                    var logBox = new RichTextBox { WordWrap = false };
                    for (int i = 0; i < 700; i++)
                        Theme.AppendLogLine(logBox, string.Concat(Msg.Jg(), i.ToString(), Msg.SQ()), Color.Empty, 200);
                    int lineCount = logBox.Lines.Length;
                    bool trimmed = lineCount <= 401;
                    bool newestKept = logBox.Text.Contains(string.Concat(Msg.Jg(), 699.ToString(), Msg.SQ()));
                    bool oldestDropped = !logBox.Text.Contains(Msg.BJs());
                    bool noThrow = true;
                    Check(report, Msg.BJT(), trimmed && newestKept && oldestDropped && noThrow, string.Concat(Msg.BJt(), 200.ToString(), Msg.BJU(), lineCount.ToString(),
                        Msg.BJu(), newestKept.ToString(), Msg.BJr(), oldestDropped.ToString(), Msg.BJV(), noThrow.ToString()));
                    logBox.Dispose();
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BJT(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }

                try
                {
                    // The selection colour is read from a styled grid in light mode and in dark
                    // mode. The dark one must differ from the light one and equal SelectionBack2.
                    // The original mode is restored before the result is recorded.
                    bool wasDark = Theme.IsDarkMode();
                    Theme.SetDarkMode(false);
                    Color lightSelection;
                    Color darkSelection;
                    using (var lightGrid = new DataGridView())
                    {
                        Theme.StyleDataGridView(lightGrid);
                        lightSelection = lightGrid.DefaultCellStyle.SelectionBackColor;
                    }
                    Theme.SetDarkMode(true);
                    using (var darkGrid = new DataGridView())
                    {
                        Theme.StyleDataGridView(darkGrid);
                        darkSelection = darkGrid.DefaultCellStyle.SelectionBackColor;
                    }
                    Color expectedSelection = Theme.SelectionBack2();
                    Theme.SetDarkMode(wasDark);
                    Check(report, Msg.BJv(), darkSelection != lightSelection && darkSelection == expectedSelection, string.Concat(Msg.BJW(),
                        lightSelection.R.ToString(Msg.pi()), lightSelection.G.ToString(Msg.pi()), lightSelection.B.ToString(Msg.pi()), Msg.BJw(),
                        darkSelection.R.ToString(Msg.pi()), darkSelection.G.ToString(Msg.pi()), darkSelection.B.ToString(Msg.pi()), Msg.BJX()));
                }
                catch (Exception ex)
                {
                    Check(report, Msg.BJx(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
                }
            }
            catch (Exception ex)
            {
                Check(report, Msg.BJY(), false, string.Concat(ex.GetType().Name, Msg.ad(), ex.Message));
            }
        }

        /// <summary>
        /// Walks a dot-separated path from root. At an object the part is used as a property name;
        /// at an array the part must parse as an in-range index. For example, "rules.0.note" reads
        /// root["rules"][0]["note"]. A null root, an empty path or any missing step gives null.
        /// </summary>
        private static string GetPath(JsonObject root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return null;
            JsonNode node = root;
            foreach (string part in path.Split('.'))
            {
                if (node is JsonObject obj)
                {
                    node = obj[part];
                }
                else
                {
                    // Reaching a value that is neither object nor array partway along the path
                    // also ends the walk with null.
                    var array = node as JsonArray;
                    int index;
                    if (array == null || !int.TryParse(part, out index) || index < 0 || index >= array.Count)
                        return null;
                    node = array[index];
                }
                if (node == null)
                    return null;
            }
            try
            {
                // GetValue<string> only works for JSON strings. Numbers, booleans and containers
                // throw and fall through to ToJsonString, so 18888 comes back as "18888" and true
                // as "true", with surrounding quotes trimmed.
                return node.GetValue<string>();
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
                return null;
            }
        }

        /// <summary>
        /// Relative luminance with sRGB linearization: channels at or below 0.03928 are divided by
        /// 12.92, and the rest go through ((c + 0.055) / 1.055)^2.4. White gives 1.0 and black 0.0.
        /// </summary>
        private static double RelativeLuminance(Color color)
        {
            Func<double, double> linearize = channel =>
            {
                channel /= 255d;
                return channel <= 0.03928 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
            };
            return 0.2126 * linearize(color.R) + 0.7152 * linearize(color.G) + 0.0722 * linearize(color.B);
        }

        /// <summary>
        /// Orders the two luminances so the ratio is at least 1. White against black gives (1 +
        /// 0.05) / (0 + 0.05) = 21.
        /// </summary>
        private static double ContrastRatio(Color first, Color second)
        {
            double lighter = RelativeLuminance(first);
            double darker = RelativeLuminance(second);
            if (lighter < darker)
            {
                double swap = lighter;
                lighter = darker;
                darker = swap;
            }
            return (lighter + 0.05) / (darker + 0.05);
        }

        /// <summary>
        /// Joins a prefix resource with the R, G and B channels, each formatted with the same
        /// format string.
        /// </summary>
        private static string ColorToHex(Color color)
        {
            return Msg.ci() + color.R.ToString(Msg.pi()) + color.G.ToString(Msg.pi()) + color.B.ToString(Msg.pi());
        }

        /// <summary>
        /// Runs every check in order, the relay's framing self-test among them, then finishes the
        /// report through write.
        /// </summary>
        public static int Run(Action<string> write, out CheckReport report)
        {
            // One report is shared by every group through checks. The framing self-test adds its
            // results through a lambda that forwards to Check.
            Stopwatch watch = Stopwatch.StartNew();
            CheckReport checks = report = new CheckReport();
            CheckConnectionSettings(checks);
            CheckConfigurationAndUi(checks);
            CheckFileChannelWake(checks);
            FramingSelfTest.Run((name, pass, detail) => Check(checks, name, pass, detail));
            return Finish(checks, write, watch);
        }

        /// <summary>
        /// Stops the clock and stores TotalMs. When write is non-null, it emits a header with the
        /// runtime version, then the info lines, one line per check with its time and reason, a
        /// list of failures if any, and a summary with counts and total time. Returns 0 when
        /// IsPassing is true and 1 otherwise, even when nothing is written.
        /// </summary>
        private static int Finish(CheckReport report, Action<string> write, Stopwatch watch)
        {
            watch.Stop();
            report.TotalMs = watch.ElapsedMilliseconds;
            if (write != null)
            {
                write(Msg.c());
                write(Msg.BJy());
                write(Msg.BJZ() + DateTime.Now.ToString(Msg.lp()));
                write(Msg.Nj() + Environment.Version?.ToString() + Msg.aBZ() + RuntimeInformation.FrameworkDescription + Msg.cg());
                write(Msg.c());
                foreach (string line in report.Info)
                    write(line);
                write(Msg.c());
                // Each check line shows its Ms value. Every entry added through Check has Ms 0.
                foreach (CheckResult check in report.Checks)
                    write((check.Pass ? Msg.bi() : Msg.bI()) + check.Name + Msg.BJz() + check.Ms.ToString() + Msg.BjA() + (check.Reason == null ? Msg.c() : Msg.Bja() + check.Reason));
                write(Msg.c());
                if (!report.IsPassing())
                {
                    write(Msg.c());
                    write(Msg.BjB());
                    foreach (CheckResult failed in report.Checks)
                    {
                        if (!failed.Pass)
                            write(Msg.Bjb() + failed.Name + Msg.Bja() + (failed.Reason ?? Msg.BjC()));
                    }
                }
                write(Msg.Bjc() + (report.IsPassing() ? Msg.NH() : Msg.BjD()) + Msg.Bjd() + report.Checks.Count.ToString() + Msg.BjE()
                    + report.CountFailures().ToString() + Msg.Bje() + report.TotalMs.ToString() + Msg.aaL());
                write(report.IsPassing() ? Msg.Bjf() : Msg.BjF());
            }
            return report.IsPassing() ? 0 : 1;
        }

        /// <summary>
        /// Starts a hidden process whose arguments wrap the given text between two fixed parts, and
        /// waits up to 8000 ms. It kills the process on timeout. Returns true only when the process
        /// exited in time, with exitCode set; otherwise exitCode stays -1.
        /// </summary>
        private static bool RunShellCommand(string arguments, out int exitCode)
        {
            exitCode = -1;
            try
            {
                var startInfo = new ProcessStartInfo(Msg.BjG(), Msg.Bjg() + arguments + Msg.BjH());
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                        return false;
                    if (!process.WaitForExit(8000))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                        }
                        return false;
                    }
                    exitCode = process.ExitCode;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends one result to the report with Ms set to 0. This is the single path every check
        /// outcome in this class takes.
        /// </summary>
        private static void Check(CheckReport report, string name, bool pass, string reason)
        {
            report.Checks.Add(new CheckResult { Name = name, Pass = pass, Reason = reason, Ms = 0L });
        }

        /// <summary>
        /// Copies each listed property straight across into a new LicenseState, so a mutable object
        /// held in a property is shared, not duplicated. A null state throws
        /// NullReferenceException.
        /// </summary>
        private static LicenseState CloneLicenseState(LicenseState state)
        {
            return new LicenseState
            {
                BlobJson = state.BlobJson,
                Signature = state.Signature,
                CardKey = state.CardKey,
                Token = state.Token,
                TokenExpireAt = state.TokenExpireAt,
                LastHeartbeatUtc = state.LastHeartbeatUtc,
                FirstRunUtc = state.FirstRunUtc,
                Revoked = state.Revoked,
                RevokeReason = state.RevokeReason,
                SeenServerTimeUtc = state.SeenServerTimeUtc,
                RunCount = state.RunCount,
                Guard = state.Guard,
            };
        }

        /// <summary>
        /// Starts a real Relay with only the file channel enabled, watching a scratch folder seeded
        /// with one file. FileEaAlive must stay false for the first 20 polls of 50 ms, and must
        /// turn true within 40 polls of 50 ms after text is appended to that file. Stopping the
        /// relay, a bounded join and removal of the folder all run in finally.
        /// </summary>
        private static void CheckFileChannelWake(CheckReport report)
        {
            Relay probeRelay = null;
            Thread relayThread = null;
            string channelDir = null;
            try
            {
                channelDir = BridgeEnvironment.CombinePaths(new string[] { BridgeEnvironment.GetTempWorkDir(), Msg.Bjh() + Guid.NewGuid().ToString(Msg.gT()).Substring(0, 8) });
                Directory.CreateDirectory(channelDir);
                File.WriteAllText(Path.Combine(channelDir, Msg.ov()), Msg.BjI());
                var config = new RelayConfig();
                config.Listen.Host = Msg.JE();
                config.Listen.Port = 0;
                config.Downstream.Enabled = false;
                config.Http.Enabled = false;
                // Port 0 is set first and then replaced by the port FindFreePort chose. If
                // FindFreePort fails, it also returns 0.
                config.Listen.Port = FindFreePort();
                config.FileChannel.Enabled = true;
                config.FileChannel.Dir = channelDir;
                // The relay polls every 20 ms, well inside the 50 ms sampling steps below, so a
                // change is visible within one or two samples.
                config.FileChannel.PollMs = 20;
                config.FileChannel.EaTimeoutMs = 4000;
                probeRelay = new Relay(config);
                // A background thread keeps an unfinished Run from holding the process open. Its
                // exceptions are swallowed, so the status polls decide the result.
                relayThread = new Thread(() =>
                {
                    try
                    {
                        probeRelay.Run();
                    }
                    catch
                    {
                    }
                }) { IsBackground = true, Name = Msg.Bji() };
                relayThread.Start();

                bool aliveEarly = false;
                for (int i = 0; i < 20; i++)
                {
                    Thread.Sleep(50);
                    try
                    {
                        if (probeRelay.GetStatus().FileEaAlive)
                        {
                            aliveEarly = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                // A further 150 ms pause, after the early-liveness window and before the file is
                // appended to.
                Thread.Sleep(150);
                File.AppendAllText(Path.Combine(channelDir, Msg.ov()), Msg.BjJ());
                bool aliveAfter = false;
                for (int i = 0; i < 40; i++)
                {
                    Thread.Sleep(50);
                    try
                    {
                        if (probeRelay.GetStatus().FileEaAlive)
                        {
                            aliveAfter = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                // Passes only when the relay did not report liveness before the append and did
                // report it after.
                bool pass = !aliveEarly && aliveAfter;
                Check(report, Msg.Bjj(), pass, (aliveEarly ? Msg.Bjk() : Msg.BjK()) + Msg.BjL() + (aliveAfter ? Msg.BjM() : Msg.Bjl()));
            }
            catch (Exception ex)
            {
                Check(report, Msg.Bjm(), false, ex.GetType().Name + Msg.ad() + ex.Message);
            }
            finally
            {
                try
                {
                    if (probeRelay != null)
                        probeRelay.Stop();
                }
                catch
                {
                }
                try
                {
                    // The join waits at most 800 ms, so a relay that ignores Stop cannot hang the
                    // run.
                    if (relayThread != null)
                        relayThread.Join(800);
                }
                catch
                {
                }
                try
                {
                    if (channelDir != null && Directory.Exists(channelDir))
                        Directory.Delete(channelDir, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Binds loopback port 0 so the OS picks a free port, reads the chosen port and releases
        /// it. Returns 0 if binding fails.
        /// </summary>
        private static int FindFreePort()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the current process's GDI or USER object count for the given flag. Returns 0 if
        /// the call throws, which the handle-growth check treats as unreadable.
        /// </summary>
        private static uint GetGuiResourceCount(uint flags)
        {
            try
            {
                using (Process current = Process.GetCurrentProcess())
                    return GetGuiResources(current.Handle, flags);
            }
            catch
            {
                return 0u;
            }
        }

        /// <summary>
        /// Two collections around WaitForPendingFinalizers also reclaim objects released by
        /// finalizers, then pending window messages are pumped. Used before handle counts are read
        /// and after simulated clicks. Errors are ignored.
        /// </summary>
        private static void SettleUi()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                Application.DoEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills three fields of a message with fixed values, 5 and 0 among them.
        /// </summary>
        private static void FillHelloReply(JsonObject message)
        {
            message[Msg.BjN()] = Msg.Bjn();
            message[Msg.BjO()] = 5;
            message[Msg.Bjo()] = 0L;
        }

        /// <summary>
        /// Reads the kind property as a string, or null.
        /// </summary>
        private static string ReadKind(string json)
        {
            return ReadStringProperty(json, Msg.oP());
        }

        /// <summary>
        /// Reads the status property as a string, or null.
        /// </summary>
        private static string ReadStatus(string json)
        {
            return ReadStringProperty(json, Msg.aaq());
        }

        /// <summary>
        /// Reads the detail property as a string, or null.
        /// </summary>
        private static string ReadDetail(string json)
        {
            return ReadStringProperty(json, Msg.BjP());
        }

        /// <summary>
        /// Parses json and returns the named top-level property only when it is a JSON string. Null
        /// input, invalid JSON, a root that is not an object, a missing property and a non-string
        /// value all give null.
        /// </summary>
        private static string ReadStringProperty(string json, string property)
        {
            if (json == null)
                return null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement value;
                    if (document.RootElement.TryGetProperty(property, out value) && value.ValueKind == JsonValueKind.String)
                        return value.GetString();
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Builds a one-line summary: the kind or a placeholder, then status and detail when
        /// non-empty. When expectedKind is given and differs ordinally from the reply's kind, the
        /// expected kind is added. Null JSON gives a fixed text.
        /// </summary>
        private static string DescribeReply(string json, string expectedKind)
        {
            if (json == null)
                return Msg.Bjp();
            string kind = ReadKind(json);
            string status = ReadStatus(json);
            string detail = ReadDetail(json);
            var text = new StringBuilder();
            text.Append(Msg.BjQ()).Append(kind ?? Msg.IG());
            if (!string.IsNullOrEmpty(status))
                text.Append(Msg.gM()).Append(status);
            if (!string.IsNullOrEmpty(detail))
                text.Append(Msg.aur()).Append(detail);
            if (expectedKind != null && !string.Equals(kind, expectedKind, StringComparison.Ordinal))
                text.Append(Msg.abv()).Append(expectedKind).Append(Msg.bl());
            return text.ToString();
        }

        /// <summary>
        /// One segment per target, joined by a separator: the name, a bracketed key, an online
        /// marker and an accept-orders marker. A null or empty list gives a fixed text.
        /// </summary>
        private static string DescribeTargets(List<RelayTargetInfo> targets)
        {
            if (targets == null || targets.Count == 0)
                return Msg.Bjq();
            var text = new StringBuilder();
            foreach (RelayTargetInfo target in targets)
            {
                if (text.Length > 0)
                    text.Append(Msg.IL());
                text.Append(target.Name).Append(Msg.Db()).Append(target.Key).Append(']')
                    .Append(target.Online ? Msg.Bjr() : Msg.BjR())
                    .Append(target.AcceptOrders ? Msg.Bjs() : Msg.BjS());
            }
            return text.ToString();
        }

        /// <summary>
        /// Replaces two resource strings, then caps the text at 160 characters plus a suffix. A
        /// 200-character input becomes its first 160 characters and the suffix. Null or empty input
        /// gives a placeholder.
        /// </summary>
        private static string Shorten(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Msg.aAT();
            text = text.Replace(Msg.ou(), Msg.c()).Replace(Msg.aJ(), Msg.ab());
            if (text.Length > 160)
                return text.Substring(0, 160) + Msg.Ps();
            return text;
        }

        /// <summary>
        /// The reference check covers the same array and two nulls. After that, one null or a
        /// length difference fails, and otherwise the bytes are compared in order.
        /// </summary>
        private static bool BytesEqual(byte[] first, byte[] second)
        {
            if (first == second)
                return true;
            if (first == null || second == null)
                return false;
            if (first.Length != second.Length)
                return false;
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same two replacements as Shorten but with no length cap. Null gives a placeholder.
        /// </summary>
        private static string Flatten(string text)
        {
            if (text == null)
                return Msg.aaK();
            return text.Replace(Msg.ou(), Msg.c()).Replace(Msg.aJ(), Msg.ab());
        }

        /// <summary>
        /// Gives each path a strictly increasing last-write time. The first call starts one minute
        /// after the current UTC time, and every call adds one second: now + 1 min + 1 s, then + 2
        /// s, and so on. Errors are swallowed.
        /// </summary>
        private static void BumpAcceptStamp(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return;
                DateTime stamp;
                if (!_acceptStampBase.TryGetValue(path, out stamp))
                    stamp = DateTime.UtcNow.AddMinutes(1d);
                stamp = stamp.AddSeconds(1d);
                _acceptStampBase[path] = stamp;
                File.SetLastWriteTimeUtc(path, stamp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits on '\n' and counts lines that are not blank after Trim, so a lone "\r" left over
        /// from CRLF text does not count.
        /// </summary>
        private static int CountNonEmptyLines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            int count = 0;
            foreach (string line in text.Split('\n'))
            {
                if (line.Trim().Length > 0)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Reply envelope with version 1, a new Guid id, the fixed sequence 9001, the current Unix
        /// milliseconds, a fixed sender and status, and a reply-to of the client's last sent id
        /// when a client is given.
        /// </summary>
        private static JsonObject BuildReply(JsonLineClient client)
        {
            return new JsonObject
            {
                [Msg.d()] = 1,
                [Msg.op()] = Guid.NewGuid().ToString(Msg.oS()),
                [Msg.os()] = 9001L,
                [Msg.E()] = UnixTimeMilliseconds(),
                [Msg.oT()] = Msg.BjT(),
                [Msg.oP()] = Msg.ec(),
                [Msg.oU()] = client != null ? client.LastSentId : null,
                [Msg.aaq()] = Msg.eD(),
                [Msg.BjP()] = Msg.Bjt(),
            };
        }

        public static long UnixTimeMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Serializes the object and replaces two resource strings in the text. Both line clients
        /// send this result and then append their line terminator.
        /// </summary>
        public static string SerializeAndScrub(JsonObject message)
        {
            return message.ToJsonString().Replace(Msg.ou(), Msg.c()).Replace(Msg.aJ(), Msg.oV());
        }

        /// <summary>
        /// Same port probe as FindFreePort, but a binding failure throws instead of returning 0.
        /// </summary>
        public static int FindLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Tries connects of up to 300 ms each, with 100 ms pauses between them, until one connects
        /// or timeoutMs has passed. With timeoutMs 2000 and every attempt timing out, that allows
        /// about five attempts. Returns false on timeout.
        /// </summary>
        public static bool WaitForTcpPort(string host, int port, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        IAsyncResult connect = client.BeginConnect(host, port, null, null);
                        if (connect.AsyncWaitHandle.WaitOne(300) && client.Connected)
                        {
                            try
                            {
                                client.EndConnect(connect);
                            }
                            catch
                            {
                            }
                            return true;
                        }
                    }
                }
                catch
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Sends a request with the fixed method resource and no body, discarding the status code.
        /// </summary>
        public static string SendTcpRequest(string host, int port, string path, int timeoutMs)
        {
            int status;
            return SendTcpRequestCore(host, port, Msg.BjU(), path, null, timeoutMs, out status);
        }

        /// <summary>
        /// True only when the server answered with status 200 and a body could be extracted.
        /// </summary>
        public static bool PostJsonAndCheck(string host, int port, string path, JsonObject body, int timeoutMs)
        {
            int status;
            string response = SendTcpRequestCore(host, port, Msg.Bju(), path, SerializeAndScrub(body), timeoutMs, out status);
            return status == 200 && response != null;
        }

        /// <summary>
        /// Minimal HTTP exchange over raw TCP. It writes a header built from method, path, host and
        /// port, adds the body length when there is a body, and then writes the body. It reads
        /// until the peer closes, a read fails or times out, or more than 4194304 bytes (4 MiB)
        /// have arrived. Returns the text after the header separator, or null; status holds the
        /// parsed code, or 0.
        /// </summary>
        public static string SendTcpRequestCore(string host, int port, string method, string path, string body, int timeoutMs, out int status)
        {
            status = 0;
            using (var client = new TcpClient())
            {
                try
                {
                    IAsyncResult connect = client.BeginConnect(host, port, null, null);
                    // If the connect does not finish within timeoutMs, the method returns null
                    // with status still 0.
                    if (!connect.AsyncWaitHandle.WaitOne(timeoutMs))
                        return null;
                    client.EndConnect(connect);
                    byte[] payload = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
                    string header = method + Msg.CK() + path + Msg.BjV() + host + Msg.cJ() + port.ToString() + Msg.Bjv()
                        + (payload.Length != 0 ? Msg.BjW() + payload.Length.ToString() + Msg.bn() : Msg.c()) + Msg.bn();
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = timeoutMs;
                    stream.WriteTimeout = timeoutMs;
                    byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    if (payload.Length != 0)
                        stream.Write(payload, 0, payload.Length);
                    stream.Flush();
                    var received = new MemoryStream();
                    // Buffered bytes are checked against 4194304 only after each read, so the
                    // total can exceed it by up to one 8192-byte buffer.
                    stream.ReadTimeout = timeoutMs;
                    byte[] buffer = new byte[8192];
                    do
                    {
                        int read;
                        try
                        {
                            read = stream.Read(buffer, 0, buffer.Length);
                        }
                        catch
                        {
                            break;
                        }
                        if (read <= 0)
                            break;
                        received.Write(buffer, 0, read);
                    }
                    while (received.Length <= 4194304L);
                    // The whole response is decoded as UTF-8 at once, so a multi-byte character
                    // split across reads is still decoded correctly.
                    string response = Encoding.UTF8.GetString(received.ToArray());
                    int headerEnd = response.IndexOf(Msg.yc(), StringComparison.Ordinal);
                    if (headerEnd < 0)
                        return null;
                    string[] headerLines = response.Substring(0, headerEnd).Split(new string[] { Msg.bn() }, StringSplitOptions.None);
                    if (headerLines.Length != 0)
                    {
                        // The status code is the second space-separated token of the first header
                        // line. If it is not a number, status stays 0.
                        string[] statusParts = headerLines[0].Split(' ');
                        if (statusParts.Length > 1)
                            int.TryParse(statusParts[1], out status);
                    }
                    // Skips four characters past the start of the separator, the length this code
                    // assumes for it.
                    return response.Substring(headerEnd + 4);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Root object with fixed identifying fields, the pass or fail result, the check and
        /// failure counts, the total time and the runtime description, plus an array with name,
        /// result and reason for each check.
        /// </summary>
        public static string BuildReportJson(CheckReport report, bool passed)
        {
            var root = new JsonObject
            {
                [Msg.Bjw()] = Msg.IE(),
                [Msg.Ju()] = Msg.KX(),
                [Msg.ek()] = passed ? Msg.GP() : Msg.Go(),
                [Msg.BjX()] = report.Checks.Count,
                [Msg.P()] = report.CountFailures(),
                [Msg.Bjx()] = report.TotalMs,
                [Msg.HA()] = RuntimeInformation.FrameworkDescription,
            };
            var checks = new JsonArray();
            foreach (CheckResult check in report.Checks)
            {
                checks.Add(new JsonObject
                {
                    [Msg.BjY()] = check.Name,
                    [Msg.Bjy()] = check.Pass ? Msg.GP() : Msg.Go(),
                    [Msg.aWa()] = check.Reason,
                });
            }
            root[Msg.BjZ()] = checks;
            return root.ToJsonString();
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so a file another writer still holds open can be read. A
        /// missing file or any error gives Msg.c()'s value.
        /// </summary>
        private static string ReadShared(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return Msg.c();
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                    return reader.ReadToEnd();
            }
            catch
            {
                return Msg.c();
            }
        }

        /// <summary>
        /// Appends UTF-8 without a byte-order mark while letting others keep the file open for
        /// reading and writing. Errors are swallowed.
        /// </summary>
        private static void AppendShared(string path, string text)
        {
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    stream.Write(bytes, 0, bytes.Length);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the sequence property as a long. It returns -1 for invalid JSON, a missing
        /// property, a non-number, or a number GetInt64 cannot represent, since that call throws.
        /// </summary>
        internal static long ParseSequenceNumber(string json)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement value;
                    if (document.RootElement.TryGetProperty(Msg.os(), out value) && value.ValueKind == JsonValueKind.Number)
                        return value.GetInt64();
                }
            }
            catch
            {
            }
            return -1L;
        }

        /// <summary>
        /// Listens on a loopback port the OS picks and serves exactly one connection on a
        /// background thread. Serve reads the headers, then reads until Content-Length bytes of
        /// body have arrived, stores Body, sends a fixed reply and sets _done. Any exception is
        /// stored in Error. WaitForRequest blocks on _done, and Dispose stops the listener.
        /// </summary>
        private sealed class OneShotHttpServer : IDisposable
        {
            private readonly TcpListener _listener;
            public readonly int Port;
            /// <summary>
            /// Set in Serve's finally, so waiters wake on success and on failure alike.
            /// </summary>
            private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
            public string Body = Msg.c();
            public string Error = Msg.c();

            public OneShotHttpServer()
            {
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                new Thread(Serve) { IsBackground = true, Name = Msg.Bug() }.Start();
            }

            private void Serve()
            {
                try
                {
                    using (TcpClient client = _listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        byte[] buffer = new byte[8192];
                        var text = new StringBuilder();
                        int headerEnd = -1;
                        do
                        {
                            int read = stream.Read(buffer, 0, buffer.Length);
                            if (read <= 0)
                                break;
                            text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                            // The separator is searched again over all text gathered so far, so it
                            // is found even when it spans two reads.
                            headerEnd = text.ToString().IndexOf(Msg.yc(), StringComparison.Ordinal);
                        }
                        while (headerEnd < 0);
                        string request = text.ToString();
                        int contentLength = 0;
                        // Math.Max guards the case where the connection closed before a separator
                        // arrived, leaving headerEnd at -1.
                        foreach (string rawLine in request.Substring(0, Math.Max(0, headerEnd)).Split('\n'))
                        {
                            string line = rawLine.Trim();
                            if (line.StartsWith(Msg.BuH(), StringComparison.OrdinalIgnoreCase))
                                int.TryParse(line.Substring(Msg.BuH().Length).Trim(), out contentLength);
                        }
                        int bodyStart = headerEnd + 4;
                        // Content-Length counts bytes while the request is held as characters, so
                        // the body's UTF-8 byte count is measured for the comparison.
                        while (Encoding.UTF8.GetByteCount(request.Substring(Math.Max(0, bodyStart))) < contentLength)
                        {
                            int read = stream.Read(buffer, 0, buffer.Length);
                            if (read <= 0)
                                break;
                            request += Encoding.UTF8.GetString(buffer, 0, read);
                        }
                        Body = request.Length > bodyStart ? request.Substring(bodyStart) : Msg.c();
                        byte[] reply = Encoding.ASCII.GetBytes(Msg.Buh());
                        stream.Write(reply, 0, reply.Length);
                        stream.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Error = string.Concat(ex.GetType().Name, Msg.ad(), ex.Message);
                }
                finally
                {
                    _done.Set();
                }
            }

            public bool WaitForRequest(int timeoutMs)
            {
                try
                {
                    return _done.Wait(timeoutMs);
                }
                catch
                {
                    return false;
                }
            }

            public void Dispose()
            {
                try
                {
                    _listener.Stop();
                }
                catch
                {
                }
                try
                {
                    _done.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fake order endpoint over one TCP connection that exchanges newline-delimited JSON.
        /// Connect starts the reader thread and sends a hello. HandleLine answers three request
        /// kinds with fixed replies and applies order kinds to _map, keyed by account and order id,
        /// with tickets counting up from 173920481. Message ids are de-duplicated over the most
        /// recent 512. _gate guards the shared collections.
        /// </summary>
        private sealed class OrderStreamClient : IDisposable
        {
            private TcpClient _tcp;
            private NetworkStream _stream;
            private Thread _reader;
            /// <summary>
            /// Volatile, so the reader thread sees Dispose clearing it.
            /// </summary>
            private volatile bool _running;
            private long _seq;
            public int ReceivedCount;
            private readonly ConcurrentQueue<string> _pending = new ConcurrentQueue<string>();
            private readonly Dictionary<string, long> _map = new Dictionary<string, long>(StringComparer.Ordinal);
            private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Keeps seen ids in arrival order, so the oldest can be evicted from _seen first.
            /// </summary>
            private readonly Queue<string> _seenOrder = new Queue<string>();
            private readonly object _gate = new object();
            /// <summary>
            /// First ticket number. Each newly placed order takes the current value and advances it
            /// by one.
            /// </summary>
            private long _nextTicket = 173920481L;
            public string LastError = Msg.c();
            public string Label = Msg.aSv();
            public string Broker = Msg.Bul();
            private readonly List<string> ReceivedOrders = new List<string>();

            /// <summary>
            /// Returns the text after the first '|', so "acct|42" gives "42". A key with no '|' or
            /// with nothing after it is returned unchanged, as "acct|" is. Null comes back as null.
            /// </summary>
            private static string StripPrefix(string key)
            {
                int separator = key == null ? -1 : key.IndexOf('|');
                if (separator < 0 || separator + 1 >= key.Length)
                    return key;
                return key.Substring(separator + 1);
            }

            /// <summary>
            /// Returns a copy under _gate, so callers can read it while the reader thread keeps
            /// adding.
            /// </summary>
            public string[] TakeReceivedOrders()
            {
                lock (_gate)
                    return ReceivedOrders.ToArray();
            }

            /// <summary>
            /// Waits up to 5000 ms for the TCP connect. The reader thread is started before the
            /// hello is sent, so the reply cannot arrive unread.
            /// </summary>
            public bool Connect(string host, int port, CancellationToken token)
            {
                try
                {
                    _tcp = new TcpClient { NoDelay = true };
                    IAsyncResult connect = _tcp.BeginConnect(host, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(5000))
                    {
                        LastError = Msg.BuI();
                        return false;
                    }
                    _tcp.EndConnect(connect);
                    _stream = _tcp.GetStream();
                    _running = true;
                    _reader = new Thread(ReadLoop) { IsBackground = true, Name = Msg.Bui() };
                    _reader.Start();
                    Send(Msg.on(), null, hello =>
                    {
                        hello[Msg.BjN()] = Msg.BuM();
                        hello[Msg.BjO()] = 5;
                        hello[Msg.BTz()] = Broker;
                        hello[Msg.K()] = 51234567L;
                    });
                    return true;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return false;
                }
            }

            /// <summary>
            /// Gathers bytes and splits them at each LF (10), dropping a CR (13) just before it.
            /// Each complete line is decoded as UTF-8 only once it is whole, so multi-byte
            /// characters split across reads stay intact. Blank lines are skipped. Exceptions from
            /// HandleLine are swallowed, so one bad line does not end the loop.
            /// </summary>
            private void ReadLoop()
            {
                var pendingBytes = new List<byte>();
                byte[] buffer = new byte[8192];
                try
                {
                    while (_running)
                    {
                        int read;
                        try
                        {
                            read = _stream.Read(buffer, 0, buffer.Length);
                        }
                        catch
                        {
                            break;
                        }
                        if (read <= 0)
                            break;
                        for (int i = 0; i < read; i++)
                            pendingBytes.Add(buffer[i]);
                        while (true)
                        {
                            int newline = pendingBytes.IndexOf((byte)10);
                            if (newline < 0)
                                break;
                            int end = newline;
                            if (end > 0 && pendingBytes[end - 1] == 13)
                                end--;
                            string line = Encoding.UTF8.GetString(pendingBytes.GetRange(0, end).ToArray());
                            pendingBytes.RemoveRange(0, newline + 1);
                            if (line.Trim().Length != 0)
                            {
                                // Only the reader thread increments this counter.
                                ReceivedCount++;
                                try
                                {
                                    HandleLine(line);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            private void HandleLine(string line)
            {
                string kind = ReadStringProperty(line, Msg.oP());
                string messageId = ReadStringProperty(line, Msg.op());
                string orderId = ReadStringProperty(line, Msg.oQ());
                string account = ReadStringProperty(line, Msg.oT()) ?? Msg.BuJ();
                // Lines of the four order kinds that carry an order id are recorded before they
                // are handled, including ones later rejected as duplicates.
                if (kind == Msg.Ev() || kind == Msg.eJ() || kind == Msg.Fq() || kind == Msg.Oz())
                {
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        lock (_gate)
                            ReceivedOrders.Add(kind + Msg.cJ() + orderId);
                    }
                }

                if (kind == Msg.oq())
                {
                    Send(Msg.oR(), messageId, null);
                    return;
                }
                if (kind == Msg.on())
                {
                    Send(Msg.@or(), messageId, reply =>
                    {
                        reply[Msg.BtB()] = Msg.BuM();
                        reply[Msg.BTz()] = Broker;
                        reply[Msg.K()] = 51234567L;
                        reply[Msg.Btb()] = new JsonArray(Msg.Ev(), Msg.eJ(), Msg.Fq(), Msg.Oz());
                    });
                    return;
                }
                if (kind == Msg.auM())
                {
                    Send(Msg.aOh(), messageId, reply =>
                    {
                        var orders = new JsonArray();
                        lock (_gate)
                        {
                            foreach (KeyValuePair<string, long> entry in _map)
                            {
                                orders.Add(new JsonObject
                                {
                                    [Msg.oQ()] = StripPrefix(entry.Key),
                                    [Msg.BmC()] = entry.Value,
                                    [Msg.Bmb()] = Msg.Bn(),
                                    [Msg.Buo()] = Msg.Ex(),
                                    [Msg.BtD()] = 0.1,
                                    [Msg.ByA()] = 1.1,
                                    [Msg.BuU()] = 0,
                                    [Msg.Buu()] = 0,
                                    [Msg.Bya()] = 0,
                                    [Msg.ByB()] = 0,
                                });
                            }
                        }
                        reply[Msg.G()] = orders;
                        reply[Msg.Byb()] = new JsonArray();
                    });
                    return;
                }

                // A missing id counts as a duplicate. New ids are remembered, and once more than
                // 512 are held, the oldest is forgotten; the 513th id evicts the first.
                bool duplicate;
                lock (_gate)
                {
                    duplicate = string.IsNullOrEmpty(messageId) || _seen.Contains(messageId);
                    if (!duplicate)
                    {
                        _seen.Add(messageId);
                        _seenOrder.Enqueue(messageId);
                        while (_seenOrder.Count > 512)
                            _seen.Remove(_seenOrder.Dequeue());
                    }
                }
                if (duplicate)
                {
                    Send(Msg.ec(), messageId, reply =>
                    {
                        reply[Msg.aaq()] = Msg.OZ();
                        reply[Msg.oQ()] = orderId;
                        reply[Msg.BjP()] = Msg.auy();
                    });
                    return;
                }

                // Key made of account, a separator and order id. When a line has no account, a
                // resource default is used.
                string key = account + Msg.ab() + orderId;
                if (kind == Msg.Ev())
                {
                    lock (_gate)
                    {
                        // Placing an order whose key is already open replies with the existing
                        // ticket instead of allocating a new one.
                        if (_map.ContainsKey(key))
                        {
                            long existingTicket = _map[key];
                            Send(Msg.ec(), messageId, reply =>
                            {
                                reply[Msg.aaq()] = Msg.eD();
                                reply[Msg.oQ()] = orderId;
                                reply[Msg.BmC()] = existingTicket;
                                reply[Msg.BjP()] = Msg.Byc();
                            });
                            return;
                        }
                        long ticket = _nextTicket++;
                        _map[key] = ticket;
                        Send(Msg.ec(), messageId, reply =>
                        {
                            reply[Msg.aaq()] = Msg.eD();
                            reply[Msg.oQ()] = orderId;
                            reply[Msg.BmC()] = ticket;
                            reply[Msg.Bmb()] = Msg.Bn();
                            reply[Msg.BtD()] = 0.1;
                            reply[Msg.BjP()] = Msg.BtE();
                            reply[Msg.Bte()] = 5;
                        });
                    }
                    return;
                }
                // Modify-type kinds need an open order for the key and otherwise get an error
                // reply.
                if (kind == Msg.eJ() || kind == Msg.Fq() || kind == Msg.Oz())
                {
                    lock (_gate)
                    {
                        long ticket;
                        if (!_map.TryGetValue(key, out ticket))
                        {
                            Send(Msg.ec(), messageId, reply =>
                            {
                                reply[Msg.aaq()] = Msg.BtC();
                                reply[Msg.oQ()] = orderId;
                                reply[Msg.aus()] = Msg.BMH();
                                reply[Msg.BmB()] = Msg.ByC();
                            });
                            return;
                        }
                        // Picks the reply detail by kind. Two of the kinds also remove the order
                        // from _map; the first keeps it open.
                        string detail = kind == Msg.eJ() ? Msg.Buk() : kind == Msg.Fq() ? Msg.BuK() : Msg.Buj();
                        if (kind == Msg.Fq() || kind == Msg.Oz())
                            _map.Remove(key);
                        Send(Msg.ec(), messageId, reply =>
                        {
                            reply[Msg.aaq()] = Msg.eD();
                            reply[Msg.oQ()] = orderId;
                            reply[Msg.BmC()] = ticket;
                            reply[Msg.BjP()] = detail;
                        });
                    }
                    return;
                }
                // Any other kind gets a rejection reply carrying the order id.
                Send(Msg.ec(), messageId, reply =>
                {
                    reply[Msg.aaq()] = Msg.OZ();
                    reply[Msg.oQ()] = orderId;
                    reply[Msg.BjP()] = Msg.BtF();
                });
            }

            /// <summary>
            /// Builds the envelope with version 1, a new id and a sequence number from
            /// Interlocked.Increment, which stays unique across threads. replyTo is added only when
            /// given. fill runs last and can override any field.
            /// </summary>
            private void Send(string kind, string replyTo, Action<JsonObject> fill)
            {
                var message = new JsonObject
                {
                    [Msg.d()] = 1,
                    [Msg.op()] = Guid.NewGuid().ToString(Msg.oS()),
                    [Msg.os()] = Interlocked.Increment(ref _seq),
                    [Msg.E()] = UnixTimeMilliseconds(),
                    [Msg.oT()] = Msg.BuL(),
                    [Msg.oP()] = kind,
                };
                if (replyTo != null)
                    message[Msg.oU()] = replyTo;
                if (fill != null)
                    fill(message);
                WriteLine(SerializeAndScrub(message));
            }

            /// <summary>
            /// Appends the line terminator and writes. Write errors are swallowed, so a broken
            /// connection just drops replies.
            /// </summary>
            private void WriteLine(string line)
            {
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(line + Msg.aJ());
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Clears _running and closes the stream, so a Read blocked on the reader thread fails
            /// and the loop exits.
            /// </summary>
            public void Dispose()
            {
                _running = false;
                try
                {
                    if (_stream != null)
                        _stream.Close();
                }
                catch
                {
                }
                try
                {
                    if (_tcp != null)
                        _tcp.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Request and response client over newline-delimited JSON. SendRequest writes a message
        /// and makes sure a wait handle exists for its id. The reader thread stores each incoming
        /// line under its reply-to, or its own id when there is none, and sets the matching handle.
        /// WaitForResponse returns the stored line for an id. SignalGate drops a stored line and
        /// resets the handle so the id can be waited on again.
        /// </summary>
        private sealed class JsonLineClient : IDisposable
        {
            private TcpClient _tcp;
            private NetworkStream _stream;
            private Thread _reader;
            private volatile bool _running;
            private long _seq;
            public string LastSentId;
            public string LastWire;
            private readonly object _gate = new object();
            private readonly Dictionary<string, string> _byMsgId = new Dictionary<string, string>(StringComparer.Ordinal);
            private readonly List<string> Inbound = new List<string>();
            private readonly Dictionary<string, ManualResetEventSlim> _gates = new Dictionary<string, ManualResetEventSlim>(StringComparer.Ordinal);
            public string LastError = Msg.c();

            public bool Connect(string host, int port, CancellationToken token)
            {
                try
                {
                    _tcp = new TcpClient { NoDelay = true };
                    IAsyncResult connect = _tcp.BeginConnect(host, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(5000))
                    {
                        LastError = Msg.BuI();
                        return false;
                    }
                    _tcp.EndConnect(connect);
                    _stream = _tcp.GetStream();
                    _running = true;
                    _reader = new Thread(ReadLoop) { IsBackground = true, Name = Msg.Bum() };
                    _reader.Start();
                    return true;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return false;
                }
            }

            public string SendRequest(string kind, Action<JsonObject> fill, string messageId = null)
            {
                // A caller-supplied id is used as given; otherwise a new Guid string is generated.
                // LastSentId and LastWire keep the latest request for later inspection.
                string id = string.IsNullOrEmpty(messageId) ? Guid.NewGuid().ToString(Msg.oS()) : messageId;
                LastSentId = id;
                var message = new JsonObject
                {
                    [Msg.d()] = 1,
                    [Msg.op()] = id,
                    [Msg.os()] = Interlocked.Increment(ref _seq),
                    [Msg.E()] = UnixTimeMilliseconds(),
                    [Msg.oT()] = Msg.BuN(),
                    [Msg.oP()] = kind,
                };
                if (fill != null)
                    fill(message);
                string wire = SerializeAndScrub(message);
                LastWire = wire;
                // The handle is created before the write, so a reply that arrives quickly still
                // finds it to set.
                lock (_gate)
                {
                    if (!_gates.ContainsKey(id))
                        _gates[id] = new ManualResetEventSlim(false);
                }
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(wire + Msg.aJ());
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                catch (Exception ex)
                {
                    // A write failure is only recorded in LastError. The id is still returned, and
                    // a wait on it then times out with null.
                    LastError = ex.Message;
                }
                return id;
            }

            /// <summary>
            /// Removes any stored reply for id and resets its handle. A later wait on the same id
            /// then needs a fresh reply. A null or empty id is ignored.
            /// </summary>
            public void SignalGate(string id)
            {
                if (string.IsNullOrEmpty(id))
                    return;
                lock (_gate)
                {
                    _byMsgId.Remove(id);
                    ManualResetEventSlim gate;
                    if (_gates.TryGetValue(id, out gate))
                        gate.Reset();
                }
            }

            /// <summary>
            /// Returns at once when a reply is already stored. Otherwise it waits in 120 ms slices
            /// and re-checks after each, until timeoutMs passes or the token is cancelled. A 1000
            /// ms timeout allows about nine slices. Returns null on timeout.
            /// </summary>
            public string WaitForResponse(string id, int timeoutMs, CancellationToken token)
            {
                ManualResetEventSlim gate;
                lock (_gate)
                {
                    if (!_gates.TryGetValue(id, out gate))
                    {
                        gate = new ManualResetEventSlim(false);
                        _gates[id] = gate;
                    }
                    string ready;
                    if (_byMsgId.TryGetValue(id, out ready))
                        return ready;
                }
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < timeoutMs && !token.IsCancellationRequested)
                {
                    gate.Wait(120);
                    lock (_gate)
                    {
                        string response;
                        if (_byMsgId.TryGetValue(id, out response))
                            return response;
                    }
                }
                return null;
            }

            private void ReadLoop()
            {
                var pendingBytes = new List<byte>();
                byte[] buffer = new byte[8192];
                try
                {
                    while (_running)
                    {
                        int read;
                        try
                        {
                            read = _stream.Read(buffer, 0, buffer.Length);
                        }
                        catch
                        {
                            break;
                        }
                        if (read <= 0)
                            break;
                        for (int i = 0; i < read; i++)
                            pendingBytes.Add(buffer[i]);
                        while (true)
                        {
                            int newline = pendingBytes.IndexOf((byte)10);
                            if (newline < 0)
                                break;
                            // Unlike OrderStreamClient, the whole line is trimmed before handling
                            // instead of only a trailing CR being removed.
                            string line = Encoding.UTF8.GetString(pendingBytes.GetRange(0, newline).ToArray());
                            pendingBytes.RemoveRange(0, newline + 1);
                            if (line.Trim().Length != 0)
                                HandleLine(line.Trim());
                        }
                    }
                }
                catch
                {
                }
            }

            private void HandleLine(string line)
            {
                string replyTo = ReadStringProperty(line, Msg.oU());
                string id = ReadStringProperty(line, Msg.op());
                lock (_gate)
                {
                    Inbound.Add(line);
                    // Reply-to comes first, so responses are filed under the request they answer.
                    // Lines without one are filed under their own id, and a later line with the
                    // same key replaces the earlier one.
                    string key = !string.IsNullOrEmpty(replyTo) ? replyTo : id;
                    if (!string.IsNullOrEmpty(key))
                    {
                        _byMsgId[key] = line;
                        ManualResetEventSlim gate;
                        if (_gates.TryGetValue(key, out gate))
                            gate.Set();
                    }
                }
            }

            /// <summary>
            /// Copy taken under _gate, so the list can be read while the reader thread keeps
            /// adding.
            /// </summary>
            public List<string> SnapshotInbound()
            {
                lock (_gate)
                    return new List<string>(Inbound);
            }

            /// <summary>
            /// Clears _running and closes the stream and socket. Every wait handle is then set
            /// before it is disposed, so waiters wake instead of sleeping out their full timeout.
            /// </summary>
            public void Dispose()
            {
                _running = false;
                try
                {
                    if (_stream != null)
                        _stream.Close();
                }
                catch
                {
                }
                try
                {
                    if (_tcp != null)
                        _tcp.Close();
                }
                catch
                {
                }
                lock (_gate)
                {
                    foreach (ManualResetEventSlim gate in _gates.Values)
                    {
                        try
                        {
                            gate.Set();
                            gate.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    _gates.Clear();
                }
            }
        }
    }
}
