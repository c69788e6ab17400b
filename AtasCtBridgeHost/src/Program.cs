using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using AtasCtBridge.Core;
using AtasCtBridge.Bridge;
using AtasCtBridge.Fix;

namespace AtasCtBridge.Host
{
    internal static class Program
    {
        // 流程见 ADR-005：连上 FIX 和中继，对账，然后进主循环。
        private static int Main(string[] args)
        {
            // stdout 编码按是否重定向选定
            try
            {
                var enc = LayoutAudit.ProtocolMessages.SelectEncoding(Console.IsOutputRedirected);
                if (enc != null) Console.OutputEncoding = enc;
            }
            catch { }

            Console.WriteLine("ATAS 桥接助手 · cTrader 适配器（ADR-005）");

            // --conf=<file>  FIX 凭据文件（仓库外）
            var fix = LoadFixConfig(Arg(args, "conf"));
            string relayHostPort = Arg(args, "relay") ?? "127.0.0.1:8890";
            int stateSec = Int(Arg(args, "state-sec"), 5);
            bool once = Has(args, "once");

            // Without sender id, username and password the bridge stops before any connection is
            // made, with exit code 2.
            if (string.IsNullOrEmpty(fix.SenderCompId) || string.IsNullOrEmpty(fix.Username) || string.IsNullOrEmpty(fix.Password))
            {
                Console.WriteLine("缺少 FIX 参数：至少要 --conf=<仓库外配置文件>（含 sendercompid/username/password）");
                Console.WriteLine("CTBRIDGE-HOST: FAIL");
                return 2;
            }

            Action<string> log = line =>
            {
                // Every occurrence of the password is masked in each log line before it is
                // printed.
                if (!string.IsNullOrEmpty(fix.Password)) line = line.Replace(fix.Password, "******");
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line);
            };

            // ── --test：连 FIX 登一次账户即退（用户在采集机实跑的入口）──
            if (Has(args, "test"))
            {
                var probe = FixProbe.Run(fix, log, withPositions: true, symbolsTimeoutMs: 20000, positionsTimeoutMs: 3000);

                // 桥一 · 验收 #11：连进去顺手核对映射表。凡是在映射表里但落不到 cTrader 符号表上
                // 的 ATAS 代码，现在就把它指出来（要核的代码由 --expect 给出）。
                string cfgPath = Arg(args, "config");
                // With no --config given, the default mapping path is used.
                if (string.IsNullOrWhiteSpace(cfgPath))
                    cfgPath = AtasMtBridge.BridgeConfig.DefaultPath;
                AtasMtBridge.BridgeConfig cfg = null;
                try { cfg = AtasMtBridge.BridgeConfig.Load(cfgPath); }
                catch (Exception e) { Console.WriteLine("  读品种映射失败：" + e.Message); }
                Console.WriteLine("  品种映射表：" + cfgPath);
                var unmapLogged = new List<string>();
                string nameSpec = Arg(args, "expect");
                if (!string.IsNullOrEmpty(nameSpec))
                {
                    // The --expect list is split on commas. Blank entries are dropped and the rest
                    // are trimmed.
                    var one = nameSpec.Split(',');
                    for (int i = 0; i < one.Length; i++)
                        if (!string.IsNullOrWhiteSpace(one[i])) unmapLogged.Add(one[i].Trim());
                }
                // 在服务器符号表里按名字查（不区分大小写）
                string Find(string name)
                {
                    if (string.IsNullOrEmpty(name)) return null;
                    foreach (var s in probe.SymbolNames)
                        if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return "1";
                    return null;
                }
                var naUnmapped = new List<string>();
                foreach (var name in unmapLogged)
                {
                    var res = SymbolResolver.Resolve(name, cfg == null ? null : cfg.Symbols, Find, () => probe.SymbolNames);
                    if (res.Ok) Console.WriteLine("  " + name + " -> " + res.Target + "（能落地）");
                    else
                    {
                        Console.WriteLine("  " + name + " -> **落不了地**：" + res.Detail);
                        naUnmapped.Add(name + "：" + res.Detail);
                    }
                }
                // A summary line is printed only when codes were given to check.
                if (unmapLogged.Count > 0)
                    Console.WriteLine("  品种映射核对：" + (naUnmapped.Count == 0
                        ? "要核的 " + unmapLogged.Count + " 个 ATAS 代码都能映射到服务器上的品种"
                        : "有 " + naUnmapped.Count + " 个落不了地（见上）"));

                Console.WriteLine("测试连接（只读）：" + fix.Host + ":" + fix.Port + " 账号 " + fix.Username + " sender=" + fix.SenderCompId);
                if (probe.Ok)
                    Console.WriteLine("  登录成功；符号表 " + probe.SymbolCount + " 个；持仓 " +
                        (probe.PositionCount >= 0 ? probe.PositionCount + " 笔" : "未确认"));
                else
                    Console.WriteLine("  失败于 " + probe.Stage + "：" + probe.Error);
                Console.WriteLine(LayoutAudit.ProtocolMessages.BuildTestMessage(probe.Ok, probe.Stage, probe.Error,
                    fix.Username, probe.SymbolCount, probe.PositionCount, probe.Ms, naUnmapped));
                Console.WriteLine(probe.Ok ? "CTBRIDGE-TEST: PASS" : "CTBRIDGE-TEST: FAIL");
                // Exit code 0 when the probe succeeds, 1 otherwise. The full bridge is never
                // started in test mode.
                return probe.Ok ? 0 : 1;
            }

            // ── 完整桥：FIX 会话 + 中继连接 ──
            using (var session = new FixSession(fix, log))
            {
                var symbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                MapHolder map = null;
                // The callbacks read map lazily. The variable is still null while the constructor
                // runs, and the null check covers that.
                map = new MapHolder(
                    (posId, lots) => { if (map != null) map.Map.NotePositionLotsByPositionId(posId, lots); },
                    (posId, side) => { if (map != null) map.Map.NotePositionSideByPositionId(posId, side); });
                // Reverse lookup from a server symbol id to the stored name. It scans every entry
                // with exact comparison and returns the first match, or null.
                map.ResolveSymbolName = id =>
                {
                    foreach (var k in symbols)
                        if (string.Equals(k.Value, id, StringComparison.Ordinal)) return k.Key;
                    return null;
                };
                bool relayOk = false;
                bool fixEverLoggedOn = false;

                // State, error text and position count are written as one status line, together
                // with the heartbeat time and the relay flag.
                Action<string, string, int> emit = (state, err, pos) =>
                    Console.WriteLine(LayoutAudit.ProtocolMessages.BuildStatusMessage(state, DateTime.UtcNow,
                        session.LastHeartbeatUtc, err, pos, relayHostPort, relayOk));
                emit("starting", "", -1);

                // 诊断：传 --drop-after-sec=N 让 FIX 会话 N 秒后主动断开，逼出一次完整重连+对账。
                // 默认 0 = 关闭。
                int dropAfterSec = Int(Arg(args, "drop-after-sec"), 0);
                DateTime logonTime = DateTime.MinValue;    // 上次 FIX Logon 时刻（用于诊断断开计时）
                bool dropFired = false;

                int idCounter = 0;
                // 桥 → FIX 通道（发单用）
                var chan = new SessionChannel(session);
                // 桥一 · 验收 #41：手动指定映射表路径
                string configPath = Arg(args, "config");
                if (string.IsNullOrWhiteSpace(configPath)) configPath = AtasMtBridge.BridgeConfig.DefaultPath;

                // The table is rebuilt by reloadSymRules. The lookup below reads this variable on
                // each call, so it always sees the latest load.
                AtasMtBridge.BridgeConfig bridgeCfg = null;                            // null = 没读到/没建：此时一律拒单
                Action reloadSymRules = () =>
                {
                    try
                    {
                        bridgeCfg = AtasMtBridge.BridgeConfig.Load(configPath);
                        int n = 0;
                        if (bridgeCfg != null && bridgeCfg.Symbols != null)
                            foreach (var r in bridgeCfg.Symbols) if (r != null && r.Enabled) n++;
                        log("[sym] 品种映射 " + n + " 条（" + configPath + "）配置指纹 "
                            + AtasMtBridge.Diagnostics.ConfigFingerprint.Display(
                                AtasMtBridge.Diagnostics.ConfigFingerprint.Of(configPath))
                            + (bridgeCfg != null && !string.IsNullOrEmpty(bridgeCfg.LoadError) ? " WARN " + bridgeCfg.LoadError : ""));
                        // An empty or missing table is logged as a warning and does not stop
                        // startup.
                        if (bridgeCfg == null || bridgeCfg.Symbols == null || bridgeCfg.Symbols.Count == 0)
                            log("[sym] WARN 映射表是空的 —— 每一笔都会被 SYMBOL_NOT_MAPPED 拒掉，去「品种映射」页加一行");
                    }
                    catch (Exception e)
                    {
                        bridgeCfg = null;
                        log("[sym] 读品种映射失败（" + configPath + "）：" + e.Message);
                    }
                };
                reloadSymRules();

                // Resolves a name through the current mapping table and the server symbol
                // dictionary, and yields the stored name for a matched id.
                Func<string, SymbolLookupResult> lookupSymbol = name =>
                    SymbolResolver.Resolve(name, bridgeCfg == null ? null : (System.Collections.Generic.IEnumerable<AtasMtBridge.SymbolRule>)bridgeCfg.Symbols,
                        id => { string n; return symbols.TryGetValue(id, out n) ? n : null; });

                var down = new DownstreamLogic(
                    chan, map.Map, lookupSymbol,
                    () => "ctb-" + Interlocked.Increment(ref idCounter),
                    () => DateTime.UtcNow,
                    "CTRADER-1");
                // 桥一 · 验收 #36：保护性处理的日志要让使用者看得到
                down.ProtectLog = line => log(line);
                RelayClient relayAck = null;
                int fixRetries = 0;
                int relayRetries = 0;
                int loopN = 0;
                long relaySeq = 1000;
                DateTime nextState = DateTime.UtcNow;
                DateTime nextStatus = DateTime.UtcNow;

                try
                {
                    while (true)
                    {
                        if (!session.LoggedOn)
                        {
                            // FIX 掉了：先重连并对账。
                            emit(fixEverLoggedOn ? "reconnecting" : "starting", session.LastError ?? "", map.Count);
                            try
                            {
                                // Counts every pass through the connect block. The counter goes
                                // back to 0 only after a logon, so the reconnect delay grows
                                // across consecutive failures.
                                fixRetries++;                      // 每次进连接块就计一下
                                session.Connect(DateTime.UtcNow);
                                if (!session.WaitLogon(DateTime.UtcNow, 15000))
                                {
                                    log("[fix] Logon 失败：" + session.LastError);
                                    // A failure before the first logon ever succeeds ends the
                                    // process with exit code 1. Later failures fall through to the
                                    // back-off retry.
                                    if (!fixEverLoggedOn)
                                    {
                                        emit("failed", session.LastError, map.Count);
                                        Console.WriteLine("CTBRIDGE-HOST: FAIL");
                                        return 1;
                                    }
                                }
                                else
                                {
                                    log("[fix] Logon 成功");
                                    fixEverLoggedOn = true;
                                    fixRetries = 0;
                                    logonTime = DateTime.UtcNow;
                                    // The mapping table is reread on every successful logon, so
                                    // edits take effect at the next reconnect. If loading throws,
                                    // bridgeCfg becomes null.
                                    reloadSymRules();              // portal 改了映射表，下一次登录就用新的
                                    // 品种列表
                                    PullSymbols(session, symbols, log);
                                    // This runs after the symbol pull and before Reconcile, so the
                                    // order map drops its old state before the fresh position
                                    // snapshot is applied.
                                    map.Map.OnDisconnect();
                                    Reconcile(session, map.Map, log, map);
                                    emit("logged_on", "", map.Count);
                                }
                            }
                            catch (Exception e)
                            {
                                // 没有任何兜底的话，这一下异常会把整个桥打死。
                                log("[fix] 连不上 cTrader：" + e.GetType().Name + " " + e.Message);
                                // Marks the session as dropped so the next pass takes the
                                // reconnect branch.
                                session.ForceDrop(e.GetType().Name + " " + e.Message);
                                if (!fixEverLoggedOn)
                                {
                                    emit("failed", session.LastError, map.Count);
                                    Console.WriteLine("CTBRIDGE-HOST: FAIL");
                                    return 1;
                                }
                            }

                            if (!session.LoggedOn)
                            {
                                // The back-off depends on the retry count, with 2000 ms and 60000
                                // ms passed as the bounds.
                                int delay = FixSessionPolicy.ReconnectDelayMs(fixRetries, 2000, 60000);
                                log("[fix] " + delay / 1000 + " 秒后重连（第 " + fixRetries + " 次）");
                                emit("reconnecting", session.LastError ?? "", map.Count);
                                // In once mode a failed reconnect ends the loop instead of
                                // sleeping.
                                if (once) break;
                                SleepMs(delay);
                                continue;
                            }
                        }

                        // 收 FIX（驱动会话 + 接收超时判定）
                        List<FixMessage> msgs;
                        try { msgs = session.Pump(1, DateTime.UtcNow); }
                        catch (Exception e)
                        {
                            // 这里通常是 TCP 被重置——按「掉线」处理而不是崩。
                            log("[fix] 收报文出错：" + e.GetType().Name + " " + e.Message);
                            session.ForceDrop(e.GetType().Name + " " + e.Message);
                            // A receive error counts as a disconnect. The session is dropped and
                            // the order map is reset, and the next pass reconnects and reconciles.
                            map.Map.OnDisconnect();
                            continue;
                        }

                        foreach (var m in msgs)
                        {
                            // 8 = ExecutionReport、9 = OrderCancelReject，转给中继；AP = 持仓报告。
                            if (m.Type == "8" || m.Type == "9")
                            {
                                if (relayAck != null)
                                {
                                    try { relayAck.OnExecutionReport(m.Fields); }
                                    catch (Exception e)
                                    {
                                        // 中继断了不要紧：下一轮再连。
                                        log("[bridge] 回 ACK 失败（中继断了）：" + e.GetType().Name);
                                        try { relayAck.Dispose(); } catch { }
                                        relayAck = null;
                                        relayOk = false;
                                        // Leaves the loop over this batch. The remaining execution
                                        // reports in it are not forwarded, and the relay is
                                        // rebuilt below.
                                        break;     // 别在已经没连接的情况下继续发
                                    }
                                }
                            }
                            else if (m.Type == "AP")
                            {
                                // 持仓的逐笔报告，喂给映射表。
                                map.NotePositionReport(m.Fields);
                            }
                        }

                        // ATAS 中继：连不上就重连，不再静默退出。
                        if (relayAck == null || relayAck.EndOfStream)
                        {
                            // A relay that reached end of stream is disposed before a new one is
                            // made, so only one client is ever held.
                            if (relayAck != null)
                            {
                                log("[bridge] 与中继的连接断了，重连中…");
                                try { relayAck.Dispose(); } catch { }
                                relayAck = null;
                                relayOk = false;
                            }
                            relayRetries++;
                            try
                            {
                                var rc = new RelayClient(Host(relayHostPort), Port(relayHostPort),
                                    down, log, "CTRADER-1", "cTrader", 0L);
                                // A relay client that connects replaces the old one and resets the
                                // relay retry count. One that fails to connect is disposed.
                                if (rc.Connect(5000)) { relayAck = rc; relayOk = true; relayRetries = 0; emit("logged_on", "", map.Count); }
                                else { try { rc.Dispose(); } catch { } }
                            }
                            catch (Exception e) { log("[bridge] 连不上中继 " + relayHostPort + "：" + e.Message); }

                            if (relayAck == null)
                            {
                                relayOk = false;
                                // In once mode an unreachable relay is fatal, with exit code 1.
                                if (once) { emit("failed", "连不上中继 " + relayHostPort, map.Count);
                                    Console.WriteLine("CTBRIDGE-HOST: FAIL（中继连不上）");
                                    return 1; }
                                int delay = FixSessionPolicy.ReconnectDelayMs(relayRetries, 2000, 60000);
                                log("[bridge] " + delay / 1000 + " 秒后重连中继（第 " + relayRetries + " 次）");
                                emit(fixEverLoggedOn ? "logged_on" : "connected", "连不上中继 " + relayHostPort, map.Count);
                                // 等待期间继续收 FIX。
                                string sleepErr = WaitMsPumping(delay, session);
                                if (sleepErr != null)
                                {
                                    log("[fix] " + sleepErr);
                                    session.ForceDrop(sleepErr);
                                    map.Map.OnDisconnect();
                                }
                                continue;
                            }
                        }

                        // A pump error drops the relay. The next pass then goes through the
                        // reconnect block.
                        try { relayAck.PumpOnce(); }
                        catch (Exception e)
                        {
                            log("[bridge] 收事件出错：" + e.GetType().Name + " " + e.Message);
                            // 让外面这一圈重新经过 EndOfStream 块，好顺手重连中继。
                            try { relayAck.Dispose(); } catch { }
                            relayAck = null;
                            relayOk = false;
                            continue;
                        }

                        // ADR-027 压测小工具：到时间就主动关 FIX 会话一次，触发一次完整的重连+对账。
                        if (dropAfterSec > 0 && !dropFired && session.LoggedOn && logonTime != DateTime.MinValue
                            && (DateTime.UtcNow - logonTime).TotalSeconds >= dropAfterSec)
                        {
                            dropFired = true;
                            log("[fix] 诊断 --drop-after-sec=" + dropAfterSec + "：主动断开，验证重连 + 对账");
                            session.ForceDrop("诊断：主动断开以验证重连");
                            map.Map.OnDisconnect();
                            continue;          // 下一轮走外层 if，把重连和对账补上
                        }

                        // A stateSec of 0 or less turns off the periodic state line. Each line
                        // carries an incremented sequence starting at 1001.
                        if (stateSec > 0 && DateTime.UtcNow >= nextState)
                        {
                            // 状态签名：ATAS 侧据此判断主机还活着。
                            try
                            {
                                relayAck.Send(down.BuildStateLine(map.Snapshot(),
                                    ++relaySeq, DateTime.UtcNow, null));
                            }
                            catch (Exception e)
                            {
                                // 中继断了：同回 ACK 失败一样，下一轮重连。
                                log("[bridge] 发 STATE 失败（中继断了）：" + e.GetType().Name);
                                try { relayAck.Dispose(); } catch { }
                                relayAck = null;
                                relayOk = false;
                                continue;
                            }
                            nextState = DateTime.UtcNow.AddSeconds(stateSec);
                        }
                        if (DateTime.UtcNow >= nextStatus)
                        {
                            // Every 5 seconds a status line is written, whatever the relay state.
                            emit(session.LoggedOn ? "logged_on"
                                : (session.Closed ? "reconnecting" : "connected"),
                                session.LastError ?? "", map.Count);
                            nextStatus = DateTime.UtcNow.AddSeconds(5);
                        }

                        // Once mode exits after three full passes that reach this point.
                        if (once) { if (++loopN >= 3) break; }
                        // A 20 ms pause keeps the main loop from spinning.
                        if (!once) Thread.Sleep(20);
                    }
                }
                finally
                {
                    try { if (relayAck != null) relayAck.Dispose(); } catch { }
                }

                if (once) log("[bridge] once 模式：跑完 3 轮就退出");
                // Reached only when the loop breaks, which happens only in once mode.
                emit("stopped", session.LastError ?? "", map.Count);
            }

            Console.WriteLine("CTBRIDGE-HOST: PASS");
            return 0;
        }

        // 照本项目「长任务必须可感知 + 可中止」原则：Sleep 拆 250ms 切片。
        private static void SleepMs(int ms)
        {
            int left = ms;
            // Sleeps in slices of at most 250 ms. For example, 2000 ms runs as eight slices.
            while (left > 0) { int s = Math.Min(250, left); Thread.Sleep(s); left -= s; }
        }

        // 中继重连等待期间继续收 FIX，避免 cTrader 会话被拖超时。
        // 返回 null = 等够了；非 null = 等的过程中 FIX 会话坏了（返回原因给调用方去 ForceDrop）。
        private static string WaitMsPumping(int ms, FixSession session)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < deadline)
            {
                // 最多 200 毫秒醒一次，让 Pump 处理心跳超时。
                Thread.Sleep(Math.Min(200, ms));
                try { session.Pump(1, DateTime.UtcNow); }
                catch (Exception e)
                {
                    return "等中继重连期间收报文失败：" + e.GetType().Name;
                }
                // Reports a session that logged off during the wait even when Pump did not throw.
                if (!session.LoggedOn)
                    return "等中继重连期间 FIX 会话断了：" + (session.LastError ?? "（无详情）");
            }
            return null;
        }

        // FIX 凭据文件（仓库外），每行 key=value：
        //   host / port / ssl / sendercompid / targetcompid / sub / user / pass / heartbeat
        private static AtasCtBridge.Fix.FixConfig LoadFixConfig(string path)
        {
            var f = new AtasCtBridge.Fix.FixConfig();
            // A missing file gives default settings, which then fail the credential check in Main.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return f;
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or with an empty key are ignored. Keys are case-insensitive,
                // and surrounding quotes are stripped from values.
                if (eq <= 0) continue;
                string k = line.Substring(0, eq).Trim().ToLowerInvariant();
                string v = line.Substring(eq + 1).Trim().Trim('"');
                switch (k)
                {
                    case "host": f.Host = v; break;
                    // A port or heartbeat that fails to parse leaves the default from FixConfig.
                    case "port": int p; if (int.TryParse(v, out p)) f.Port = p; break;
                    // Only "0" or "false" turn SSL off. Any other value, including an empty one,
                    // turns it on.
                    case "ssl": f.UseSsl = !(v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)); break;
                    case "sendercompid": f.SenderCompId = v; break;
                    case "targetcompid": f.TargetCompId = v; break;
                    // All three keys set the same SubId, and the last one in the file wins.
                    case "sub": case "targetsubid": case "sendersubid": f.SubId = v; break;
                    case "user": case "username": f.Username = v; break;
                    case "pass": case "password": f.Password = v; break;
                    case "heartbeat": int h; if (int.TryParse(v, out h)) f.HeartbeatSec = h; break;
                }
            }
            return f;
        }

        // We request security list first and collect Tag 1007 (symbol name) + Tag 55 (symbol id).
        private static void PullSymbols(FixSession s, Dictionary<string, string> into, Action<string> log)
        {
            s.Send("x", BridgeToFix.RequestSecurityList("host-1").Body, DateTime.UtcNow);
            DateTime dl = DateTime.UtcNow.AddSeconds(20);
            // Stops as soon as any symbol has been stored, or after 20 seconds. Symbols in later
            // list messages are then not collected.
            while (DateTime.UtcNow < dl && into.Count == 0)
            {
                var msgs = s.Pump(1000, DateTime.UtcNow);
                foreach (var m in msgs)
                {
                    if (m.Type != "y") continue;
                    // 符号表：id=55, 名称=1007
                    string rawId = null;
                    // Parses the raw text because each entry repeats tags 55 and 1007. A 1007 name
                    // pairs with the most recent 55 before it, and a name seen before any 55 is
                    // skipped.
                    foreach (var pair in m.Raw.Split('\u0001'))
                    {
                        int e2 = pair.IndexOf('=');
                        if (e2 <= 0) continue;
                        string tag = pair.Substring(0, e2), val = pair.Substring(e2 + 1);
                        if (tag == "55") rawId = val;
                        else if (tag == "1007" && rawId != null)
                            into[val.Trim().ToUpperInvariant()] = rawId;
                    }
                }
            }
            log("[fix] 符号表 " + into.Count + " 个");
        }

        // Startup position snapshot for ADR-005: map existing positions before new ones are allowed.
        private static void Reconcile(FixSession s, AtasCtBridge.Core.OrderMap map, Action<string> log, MapHolder holder = null)
        {
            // Clears the status rows first, so the rows after reconnect hold only positions
            // reported from now on.
            if (holder != null) holder.ClearRows();
            // Lot tracking is cleared before the fresh quantities are noted, so sizes left over
            // from the last session cannot outlive this snapshot.
            map.ClearLotTracking();
            s.Send("AN", BridgeToFix.RequestAllPositions("host-an-1").Body, DateTime.UtcNow);

            var positions = new List<KeyValuePair<string, string>>();
            var ctIdsWithLots = new List<KeyValuePair<string, decimal>>();
            DateTime dl = DateTime.UtcNow.AddSeconds(8);
            bool gotReport = false;
            while (DateTime.UtcNow < dl)
            {
                var msgs = s.Pump(1000, DateTime.UtcNow);
                foreach (var m in msgs)
                {
                    if (m.Type != "AP") continue;             // Position report
                    gotReport = true;
                    // The status rows, lots and open sides are filled from the same reports.
                    if (holder != null) holder.NotePositionReport(m.Fields);
                    string ctPosId;
                    if (m.Fields.TryGetValue(721 /*PosMaintRptID*/, out ctPosId) && !string.IsNullOrEmpty(ctPosId))
                    {
                        positions.Add(new KeyValuePair<string, string>(ctPosId, ctPosId));
                        string lit, lt;
                        m.Fields.TryGetValue(704 /*LongQty*/, out lit);
                        m.Fields.TryGetValue(705 /*ShortQty*/, out lt);
                        // A long quantity of "0" or a missing one falls through to the short
                        // quantity. Only a strictly positive parsed value is recorded as real
                        // lots, using the same hundredths scale: "250" becomes 2.5.
                        string qty = (lit != null && lit != "0") ? lit : lt;
                        decimal cents;
                        if (!string.IsNullOrEmpty(qty) && decimal.TryParse(qty, out cents) && cents > 0m)
                            ctIdsWithLots.Add(new KeyValuePair<string, decimal>(ctPosId, cents / 100m));
                    }
                }
                // Stops after the first pump batch that contains any position report, so reports
                // that arrive in a later batch are not collected here. With no report at all it
                // waits the full 8 seconds.
                if (gotReport) break;
            }
            foreach (var pair in ctIdsWithLots)
                map.NotePositionLotsByPositionId(pair.Key, pair.Value);
            // The position list is handed over last, after the lot sizes are in place.
            map.OnReconcile(positions);
            log("[fix] 对账完成："
                + $"仓位 {positions.Count} 笔（之后才允许开新仓；其中 {ctIdsWithLots.Count} 笔记下了真实手数，平仓按它发）");
        }

        private static string Arg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.StartsWith("--" + name + "=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring(name.Length + 3);
            }
            return null;
        }
        private static bool Has(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
                if (string.Equals(args[i], "--" + name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        private static int Int(string s, int dflt) { int v; return int.TryParse(s, out v) ? v : dflt; }
        /// <summary>
        /// With no ':' present, the whole string is the host. A ':' at position 0 leaves it unsplit
        /// as well.
        /// </summary>
        private static string Host(string hostPort) { int i = hostPort.IndexOf(':'); return i > 0 ? hostPort.Substring(0, i) : hostPort; }
        /// <summary>
        /// A missing or unparsable port defaults to 8890.
        /// </summary>
        private static int Port(string hostPort) { int i = hostPort.IndexOf(':'); int p; return i > 0 && int.TryParse(hostPort.Substring(i + 1), out p) ? p : 8890; }

        // 把 FixSession 包成 IFixChannel：和当前的 FIX 会话共用，不另外开 FIX 连接。
        private sealed class SessionChannel : Bridge.IFixChannel
        {
            readonly FixSession _s;
            public SessionChannel(FixSession s) { _s = s; }
            public string Send(string msgType, Core.FixBody body)
            {
                _s.Send(msgType, body, DateTime.UtcNow);
                // Returns the ClOrdID, tag 11, taken from the body that was sent.
                return body.Get(11);   // ClOrdID
            }
        }

        private sealed class MapHolder
        {
            readonly Action<string, decimal> _onLots;
            readonly Action<string, string> _onSide;
            public readonly AtasCtBridge.Core.OrderMap Map = new AtasCtBridge.Core.OrderMap();
            readonly List<string[]> _rows = new List<string[]>();
            public Func<string, string> ResolveSymbolName;      // 服务器 symbolId → ATAS 品种代码
            public MapHolder(Action<string, decimal> onLots, Action<string, string> onSide)
            {
                _onLots = onLots;
                _onSide = onSide;
            }
            public int Count { get { return _rows.Count; } }
            public void ClearRows() { _rows.Clear(); }
            public void NotePositionReport(Dictionary<int, string> f)
            {
                string pid; f.TryGetValue(721 /*PosMaintRptID*/, out pid);
                string sym; f.TryGetValue(55 /*Symbol*/, out sym);
                if (string.IsNullOrEmpty(pid)) return;
                // 校对必须按 ATAS 那边的品种代码，数字 symbolId 在另一头什么都不是。
                if (!string.IsNullOrEmpty(sym) && ResolveSymbolName != null)
                {
                    var named = ResolveSymbolName(sym);
                    if (!string.IsNullOrEmpty(named)) sym = named;
                }
                string longQ; f.TryGetValue(704, out longQ);
                string shortQ; f.TryGetValue(705, out shortQ);
                // Side is "1" when the long quantity is present and non-zero, otherwise "2" when
                // the short quantity is. It is null when both are missing or "0", and then the
                // side callback is skipped.
                string side = (longQ != null && longQ != "0") ? "1" : (shortQ != null && shortQ != "0") ? "2" : null;
                // Uses the long quantity when it is non-zero, otherwise the short quantity, and
                // falls back to "0" when neither field is present.
                string q = (longQ != null && longQ != "0") ? longQ : (shortQ ?? "0");
                // Quantities arrive in hundredths of a lot: "150" becomes 1.5 and "5" becomes
                // 0.05. Text that does not parse counts as 0.
                decimal cents; if (!decimal.TryParse(q, out cents)) cents = 0; cents /= 100m;
                // Drop any earlier row for this position id before adding the new one, so a
                // repeated report replaces the old row and the row count stays one per position.
                _rows.RemoveAll(r => r[0] == pid);
                _rows.Add(new string[] { pid, "", sym ?? "",
                    cents.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) });
                _onLots(pid, cents);
                if (!string.IsNullOrEmpty(side)) _onSide(pid, side);
            }
            public IEnumerable<string[]> Snapshot() { return _rows.ToArray(); }
        }
    }
}
