/*
 * Drives the app's main window page by page, reaching each page through MainForm's own navigation
 * and firing its private handlers by reflection. The constructor builds a per-test environment,
 * points the log directory into it, initialises the logger and shows the window; Dispose stops any
 * supervised process, disposes the window and restores the log override before disposing the
 * environment. Private fields are read with Field, events are fired with Raise, and the message
 * loop is pumped by Pump and WaitFor so that results posted to the UI thread are applied.
 * WhileModal runs a UI timer beside a blocking call, so each modal dialog that call opens is
 * matched and driven in turn.
 */
using System.Drawing;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using App.Cards;
using AtasBridgeRelay;
using DeployUi;
using LayoutAudit;
using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// The Deploy, Logs &amp; diagnostics, Registration and Settings pages and the licence dialog, each
/// through MainForm as the app builds it: the page is reached with MainForm's own navigation and
/// driven through its own handlers (a button's click, a field's Validated). The data root, the
/// config folder (Mono's ApplicationData), the registry key and the licence server base are fresh
/// per test; the licence server, webhook and FIX server are the stand-ins, in-process. Modal dialogs
/// (message boxes, the conflict review, the save dialog, the settings and licence dialogs) are driven
/// from a timer while they are open.
/// </summary>
[Collection("Process environment")]
public sealed class ToolPagesTests : IDisposable
{
    /// <summary>
    /// User and Pass are the login the FIX server is created with in the Deploy test; typing any
    /// other password there produces a refused logon.
    /// </summary>
    const string User = "1234567", Pass = "s3cret";
    /// <summary>
    /// WaitFor's default deadline of one minute; steps that should answer sooner pass shorter ones,
    /// such as 10000 or 20000.
    /// </summary>
    const int WaitMs = 60000;
    /// <summary>
    /// xUnit builds a new instance for every test, so every test gets its own environment; its Root
    /// and Server are copied into _root and _license, and it is disposed last in Dispose.
    /// </summary>
    readonly AppEnvironment _env = new AppEnvironment("pages-tests");
    readonly string _root;
    readonly LicenseServer _license;
    /// <summary>
    /// Saved here so that Dispose can restore the process-wide override the constructor replaces;
    /// the shared collection keeps tests that touch process state from running at the same time.
    /// </summary>
    readonly string _savedLogDir = BridgeEnvironment.LogDirOverride;
    readonly MainForm _form;

    public ToolPagesTests()
    {
        _root = _env.Root;
        _license = _env.Server;
        // Set ahead of AppLogger.Initialize, so the logger starts with this test's folder already
        // in place; the Logs test later reads the app and relay lines from there.
        BridgeEnvironment.LogDirOverride = Path.Combine(_root, "logs");
        AppLogger.Initialize();
        _form = new MainForm { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
        _form.Show();
        // Lets the newly shown window handle its first layout and paint messages before any test
        // navigates.
        Pump(300);
    }

    public void Dispose()
    {
        // Each cleanup step has its own try, so a failure while stopping the process cannot keep
        // the window from being disposed or the override from being restored.
        try { if (ProcessSupervisor.IsRunning()) ProcessSupervisor.Stop(); } catch { }
        try { _form.Dispose(); } catch { }
        BridgeEnvironment.LogDirOverride = _savedLogDir;
        _env.Dispose();
    }

    // ---- driving the window ----

    static void Pump(int ms)
    {
        // The do-while makes at least one DoEvents pass, even when ms is zero or negative.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.UtcNow < until);
    }

    /// <summary>
    /// Checks done first, so a condition that already holds returns true without pumping; otherwise
    /// pumps about every 20 ms and returns false after the deadline instead of throwing, leaving
    /// the caller's Assert.True to supply the message.
    /// </summary>
    static bool WaitFor(Func<bool> done, int ms = WaitMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// Walks up from the runtime type because GetField with NonPublic does not return private
    /// fields declared on a base class; if no type declares the name it throws
    /// MissingFieldException, and a wrong T fails the cast.
    /// </summary>
    static T Field<T>(object owner, string name)
    {
        for (Type t = owner.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) return (T)f.GetValue(owner);
        }
        throw new MissingFieldException(owner.GetType().Name, name);
    }

    /// <summary>Raises a control's own event handler (Click, Validated) as a user's action would.</summary>
    static void Raise(Control control, string onEvent = "OnClick")
    {
        // Invokes the protected On* method declared on Control with EventArgs.Empty, which runs
        // the event's subscribers directly; because the lookup is on typeof(Control), only methods
        // Control declares, such as OnClick or OnValidated, can be named.
        typeof(Control).GetMethod(onEvent, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { EventArgs.Empty });
        Application.DoEvents();
    }

    /// <summary>
    /// Pre-order depth-first: each control comes before its children, so First and Single in the
    /// callers search in that order.
    /// </summary>
    static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (Control d in Descendants(c)) yield return d;
        }
    }

    /// <summary>
    /// First throws InvalidOperationException when no control of type T has exactly this text.
    /// </summary>
    static T ByText<T>(Control root, string text) where T : Control =>
        Descendants(root).OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// Runs <paramref name="open"/>, which shows modal dialogs one after another; while each is
    /// open, a timer hands it to the next step's drive and then closes it (unless drive did).
    /// </summary>
    static void WhileModal(Action open, params (Func<Form, bool> match, Action<Form> drive)[] steps)
    {
        // Only the first exception from a drive is kept; it is rethrown after open returns, so an
        // assertion failing inside a dialog fails the test instead of being lost in the timer
        // callback.
        Exception failure = null;
        int step = 0;
        bool busy = false;
        // A Windows Forms timer ticks on the UI thread, including inside the nested message loop a
        // modal ShowDialog runs, which is what lets steps act while open() is blocked.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // A drive that pumps messages itself (WaitFor, Raise) would otherwise let a later tick
            // start another step inside it.
            if (busy || step >= steps.Length) return;
            // Only steps[step] is tried, so steps match strictly in order; LastOrDefault takes the
            // most recently opened visible modal form that matches.
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && steps[step].match(f));
            if (dialog == null) return;
            busy = true;
            // step is advanced before drive runs, so a drive that throws still counts as seen and
            // is not retried; afterwards the dialog is closed if the drive left it open with no
            // DialogResult, letting open() return.
            try { steps[step++].drive(dialog); } catch (Exception ex) { failure ??= ex; }
            finally { busy = false; if (!dialog.IsDisposed && dialog.Visible && dialog.DialogResult == DialogResult.None) dialog.Close(); }
        };
        timer.Start();
        open();
        timer.Stop();
        if (failure != null) throw new Xunit.Sdk.XunitException("in a dialog: " + failure);
        // Fails when fewer dialogs appeared than steps were given; for example, if only the save
        // dialog shows for two steps, the message reads "dialogs seen: 1 of 2".
        Assert.True(step == steps.Length, "dialogs seen: " + step + " of " + steps.Length);
    }

    /// <summary>
    /// Single-dialog shorthand; note its argument order is match, open, drive.
    /// </summary>
    static void WhileModal(Func<Form, bool> match, Action open, Action<Form> drive) => WhileModal(open, (match, drive));

    /// <summary>
    /// Matched on the type name rather than on a type; the Logs test uses it for the bundle's save
    /// dialog.
    /// </summary>
    static bool IsFileDialog(Form f) => f.GetType().FullName.Contains("DialogForm");

    /// <summary>Types a file name into Mono's save dialog and presses its Save button.</summary>
    static void SaveAs(Form dialog, string path)
    {
        // The file-name field is the single plain ComboBox with DropDown style; the exact-type
        // check leaves out subclasses, and Single throws if there is not exactly one.
        Descendants(dialog).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = path;
        // Ampersands are removed because they mark mnemonics in button text.
        Descendants(dialog).OfType<Button>().Single(b => b.Text.Replace("&", "") == "Save").PerformClick();
    }

    static bool IsMessageBox(Form f) => f.GetType().FullName.Contains("MessageBox");

    /// <summary>
    /// Joins the box's caption, the text of every descendant control and the values of every
    /// non-public string instance field on the box's type; null values join as empty.
    /// </summary>
    static string MessageBoxText(Form box) =>
        string.Join(" ", new[] { box.Text }.Concat(Descendants(box).Select(c => c.Text))
            .Concat(box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box))));

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port; the listener is stopped before returning, so
    /// the port is free only at the moment it is read and is not held.
    /// </summary>
    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The relay's ports (Run page) are free ones picked now.</summary>
    void UseFreePorts()
    {
        // Sets the relay's upstream, downstream and HTTP ports on the shared connection settings;
        // both tests that start the relay call this first.
        var conn = _form.GetAppContext().Conn;
        conn.UpstreamPort = FreePort();
        conn.DownstreamPort = FreePort();
        conn.HttpPort = FreePort();
    }

    /// <summary>The Run page's Start and Stop, as the header's buttons run them.</summary>
    void RunPage(string handler) =>
        typeof(MainForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_form, new object[] { null, EventArgs.Empty });

    void StartRelay()
    {
        // Calls MainForm's private OnStartClick with a null sender, as RunPage does, then allows
        // 10 seconds for the reported status to show Running.
        RunPage("OnStartClick");
        Assert.True(WaitFor(() => _form.GetRelayStatus()?.Running == true, 10000), "the relay did not start");
    }

    // ---- the stand-in folder tree ----

    string Terminal(string name, string mqlDir)
    {
        // Each terminal is a folder under the log root that holds the platform's MQL subfolder;
        // the returned root is what the Deploy scan is expected to report.
        string dir = BridgeEnvironment.CombinePaths(BridgeEnvironment.GetLogRoot(), name);
        Directory.CreateDirectory(Path.Combine(dir, mqlDir));
        return dir;
    }

    [Fact]
    public void Deploy_FindsTheTargets_InstallsAndUninstalls_TestsStartsAndStopsTheConsoleBridge()
    {
        Directory.CreateDirectory(BridgeEnvironment.GetAppDataDir());
        // One terminal for each platform; the refresh below must list exactly these two roots.
        string mt5 = Terminal("A1B2C3", Resources.Messages.ie());
        string mt4 = Terminal("D4E5F6", Resources.Messages.@if());
        // Navigation indices used here: 2 Symbols, 3 Deploy, 4 Logs, 5 Registration.
        _form.NavigateToIndex(3);
        SetupPanel deploy = _form.DeployPage();
        Assert.True(deploy.Visible);

        // Refresh finds the platform and both terminals.
        Raise(Field<Button>(deploy, "_refreshBtn"));
        var targets = _form.GetAppContext().DeployTargets;
        // Only MT4 and MT5 targets are compared, sorted by root, so scan order does not matter and
        // targets of other kinds are left out.
        Assert.Equal(new[] { mt5, mt4 }, targets.Where(t => t.Kind == TargetKind.MT4 || t.Kind == TargetKind.MT5).Select(t => t.Root).OrderBy(r => r).ToArray());

        // The terminals' rows are ticked as a user would; Install all writes every artifact;
        // Uninstall all, after the conflict review, removes them.
        foreach (object row in Field<System.Collections.IList>(deploy, "_widgets"))
            Field<CheckBox>(row, "Select").Checked = true;
        Raise(Field<Button>(deploy, "_installAllBtn"));
        // Only available targets' artifacts are checked, and the same list is reused after the
        // uninstall and the reinstall.
        var artifacts = targets.Where(t => t.Available).SelectMany(t => t.Artifacts).ToList();
        Assert.NotEmpty(artifacts);
        Assert.All(artifacts, a => Assert.True(File.Exists(a.Destination), a.Destination));
        // Uninstall all shows the conflict review modally; setting OK on it confirms the removal.
        WhileModal(f => f is ConflictReviewDialog, () => Raise(Field<Button>(deploy, "_uninstallAllBtn")),
            dialog => dialog.DialogResult = DialogResult.OK);
        Pump(100);
        Assert.All(artifacts, a => Assert.False(File.Exists(a.Destination), a.Destination));
        // A platform group's Install installs the ticked rows (an uninstall review would be cancelled).
        using (var guard = new System.Windows.Forms.Timer { Interval = 200 })
        {
            // Any conflict review that opens during the group install is cancelled; unlike
            // WhileModal, nothing fails if none appears, and the timer is disposed once Raise
            // returns.
            guard.Tick += (_, _) => { foreach (var f in Application.OpenForms.OfType<ConflictReviewDialog>().ToList()) f.DialogResult = DialogResult.Cancel; };
            guard.Start();
            Raise(Field<Button>(Field<System.Collections.IList>(deploy, "_platformGroups")[0], "Install"));
        }
        Assert.All(artifacts, a => Assert.True(File.Exists(a.Destination), a.Destination));

        // Started on a port the OS picks, which Start returns and which goes into the page's port
        // field; User and Pass are the only login it accepts.
        var server = new FixServer(0, ["1 EURUSD 1.0850", "41 XAUUSD 2350.25"], ["41 BUY 1.50"], User, Pass, null);
        int port = server.Start();
        // The FIX stand-in has no TLS: its conf says so, as the README's run.conf does.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.SettingsFilePath()));
        // The conf holds only ssl=0; the empty-host case then checks that it is left unchanged.
        File.WriteAllText(SettingsStore.SettingsFilePath(), "ssl=0\n");
        try
        {
            // Captures the panel again on every call, so WaitFor sees the latest status rather
            // than a snapshot.
            var state = () => deploy.CapturePanelState();
            TextBox host = Field<TextBox>(deploy, "_ctHost"), pass = Field<TextBox>(deploy, "_ctPass");
            Field<TextBox>(deploy, "_ctPort").Text = port.ToString();
            Field<TextBox>(deploy, "_ctUser").Text = User;
            Field<TextBox>(deploy, "_ctSender").Text = "demo." + User;
            Button test = Field<Button>(deploy, "_ctTest");

            // An empty host is refused before anything runs.
            host.Text = "";
            pass.Text = Pass;
            Raise(test);
            Assert.StartsWith(Resources.Messages.Le() + Resources.Messages.BxX(), state().StatusText);
            Assert.Equal("ssl=0\n", File.ReadAllText(SettingsStore.SettingsFilePath()));

            host.Text = "127.0.0.1";
            // A wrong password exercises the refused-logon path; the pill is expected to match the
            // one shown after the successful test further down.
            pass.Text = "not-the-password";
            Raise(test);
            // The outcome is posted to the page from the console bridge's thread.
            Assert.True(WaitFor(() => state().StatusText.StartsWith(Resources.Messages.BYF())), state().StatusText);
            Assert.Equal(Resources.Messages.xF(), state().PillText);

            // Two rules made on the Symbols page and applied: the bridge reads them from the app's config
            // and finds GC's XAUUSD on the server; NAS100, which it lacks, stays listed in the status line.
            _form.NavigateToIndex(2);
            var grid = Descendants(_form.SymbolsPage()).OfType<EntryGrid>().Single();
            while (grid.LineCount() < 2) ByText<Button>(_form.SymbolsPage(), Resources.Messages.AddLineButton()).PerformClick();
            var boxes = Descendants(grid).OfType<TextBox>().ToList(); // five a line: ATAS, MT, ratio, suffix, minimum volume
            boxes[0].Text = "GC"; boxes[1].Text = "XAUUSD"; boxes[5].Text = "NQ"; boxes[6].Text = "NAS100";
            // The first visible Apply button is taken, because hidden pages can hold buttons with
            // the same text.
            Descendants(_form).OfType<Button>().First(b => b.Text == Resources.Messages.ApplyButton() && b.Visible).PerformClick();
            _form.NavigateToIndex(3);
            // The correct password is typed again, replacing the wrong one from the previous
            // attempt.
            pass.Text = Pass;
            Raise(test);
            Assert.True(WaitFor(() => state().StatusText.StartsWith(Resources.Messages.BEg() + User)), state().StatusText);
            Assert.Equal(Resources.Messages.xF(), state().PillText);
            // The status names one unmatched rule by its ATAS symbol, NQ.
            Assert.Contains(Resources.Messages.BYH() + "1" + Resources.Messages.BYh() + "NQ", state().StatusText);

            // The Run page's Start (the Deploy page's own Start/Stop are hidden) also starts the
            // console bridge with the saved settings, against fix-server and the relay's downstream port.
            UseFreePorts();
            StartRelay();
            Assert.True(WaitFor(ProcessSupervisor.IsRunning), state().StatusText);
            // Waits until the last status reports a logged-on session with the relay reachable;
            // the page's status line is the failure message.
            Assert.True(WaitFor(() => ProcessSupervisor.GetLastStatus() is { Session: ProtocolMessages.SessionLoggedOn, RelayOk: true }), "no logged_on: " + state().StatusText);
            Pump(200);
            Assert.StartsWith(ProtocolMessages.LocalizeSessionState(ProtocolMessages.SessionLoggedOn), state().StatusText);
            RunPage("OnStopClick");
            Assert.False(ProcessSupervisor.IsRunning());
        }
        finally { RunPage("OnStopClick"); server.Stop(); }
    }

    [Fact]
    public void Logs_ShowTheAppAndRelayLines_RunLiveStatus_ExportABundle()
    {
        // The log sits at terminal root, MT5 subfolder, logs subfolder, and is written as UTF-16
        // with a byte order mark.
        string terminalLogs = Path.Combine(Terminal("A1B2C3", Resources.Messages.ie()), Resources.Messages.ie(), Resources.Messages.LogsSubFolder());
        Directory.CreateDirectory(terminalLogs);
        File.WriteAllText(Path.Combine(terminalLogs, "20261214.log"), "terminal line\n", System.Text.Encoding.Unicode); // as the terminal writes it
        UseFreePorts();
        StartRelay();
        try
        {
            _form.NavigateToIndex(4);
            LogDiagnosticsPanel page = _form.LogsPage();
            object viewer = Field<object>(page, "_logs");
            // Refresh is pressed before any source is read, so the list of sources includes the
            // terminal log just written.
            Raise(Field<Button>(viewer, "_refresh"));
            ComboPanel source = Field<ComboPanel>(viewer, "_source");
            // Selects a source, pumps so the viewer can load it, then reads the output control's
            // text.
            string Shown(int index)
            {
                source.SelectedIndex = index;
                Pump(100);
                return Field<Control>(viewer, "_out").Text;
            }
            // Problems only is ticked at first; unticked, every line of the source is shown.
            Field<CheckBox>(viewer, "_problems").Checked = false;
            Assert.Contains(Resources.Messages.aRq(), Shown(0));
            Assert.Contains("AtasBridgeRelay", Shown(1));
            // Index 3 of the source list is the terminal log.
            Assert.StartsWith(Resources.Messages.Mt5LogTitle(), source.GetItems()[3].ToString());
            Assert.Contains("terminal line", Shown(3));

            Raise(Field<Button>(page, "_segDiag"));
            DiagnosticsPanel diag = Field<DiagnosticsPanel>(page, "_diag");
            Raise(Field<Button>(diag, "_live"));
            Assert.Contains(Resources.Messages.SelfCheckTitle1, diag.GetOutputText());

            // Cancelled save: nothing is written; then a name is given and the prompt is declined.
            string zip = Path.Combine(_root, "bundle.zip");
            // The first press is cancelled in the save dialog, so no zip may exist afterwards.
            WhileModal(IsFileDialog, () => Raise(Field<Button>(page, "_segBundle")), dialog => dialog.DialogResult = DialogResult.Cancel);
            Assert.False(File.Exists(zip));
            // The second press saves under zip and then answers No to the message box that
            // follows.
            WhileModal(() => Raise(Field<Button>(page, "_segBundle")),
                (IsFileDialog, dialog => SaveAs(dialog, zip)),
                (IsMessageBox, dialog => dialog.DialogResult = DialogResult.No));
            using var archive = ZipFile.OpenRead(zip);
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains(Resources.Messages.MK(), names);
            // Every entry is read whole and joined, so the relay's name may appear in any file of
            // the bundle.
            string all = string.Join("\n", archive.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
            Assert.Contains("AtasBridgeRelay", all);
        }
        finally { RunPage("OnStopClick"); }
    }

    [Fact]
    public void Registration_RunsTheScriptUnderNode_ShowsTheLogin_AndSaysWhenNodeIsMissing()
    {
        _form.NavigateToIndex(5);
        RegistrationPanel page = Field<RegistrationPanel>(_form, "_rithmic");
        Label pill = Field<Label>(page, "_lblPill"), login = Field<Label>(page, "_lblAcctId");
        Control log = Field<Control>(page, "_logBox");

        // Copy all before any account exists is refused.
        Raise(ByText<Button>(page, Resources.Messages.aPQ()));
        Assert.Equal(Resources.Messages.apt(), pill.Text);

        Raise(Field<Button>(page, "_btnStart"));
        // Waits until the login label shows exactly eight digits; the script's log is the failure
        // message.
        Assert.True(WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(login.Text, "^[0-9]{8}$")), log.Text);
        Assert.Contains(login.Text, log.Text);
        // The Start button is re-enabled once the script has exited, and only then is the final
        // pill checked.
        Assert.True(WaitFor(() => Field<Button>(page, "_btnStart").Enabled), "the script's exit was not seen");
        Assert.Equal(Resources.Messages.lt(), pill.Text);

        // PATH is replaced with an empty folder so the executable cannot be found, and the finally
        // restores it even if Raise throws.
        string path = Environment.GetEnvironmentVariable("PATH"), noNode = Path.Combine(_root, "empty-path");
        Directory.CreateDirectory(noNode);
        Environment.SetEnvironmentVariable("PATH", noNode);
        try { Raise(Field<Button>(page, "_btnStart")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal(Resources.Messages.ahJ(), pill.Text);
        Assert.Contains(Resources.Messages.apC() + Resources.Messages.NodeNotFound(), log.Text);
    }

    /// <summary>The text box of a settings row captioned <paramref name="caption"/>.</summary>
    static TextBox FieldOfRow(Control root, string caption) =>
        Descendants(root).OfType<TableLayoutPanel>().First(r => r.Controls.OfType<Label>().Any(l => l.Text == caption)).Controls.OfType<TextBox>().Single();

    [Fact]
    public void Settings_WebhookTestArrives_RiskLimitsSavedAndUsed_UpdateCheckRefused()
    {
        // Listens on a port the OS picks; Start returns the base URL that requests are sent to.
        var webhook = new Webhook(0, null);
        string url = webhook.Start();
        try
        {
            // OnSettingsNav with -1 opens the settings dialog modally, and every check below runs
            // while it is open; the values typed in are read back from RiskGuard's file after it
            // closes.
            WhileModal(f => f is SettingsForm, () => typeof(MainForm).GetMethod("OnSettingsNav", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_form, new object[] { -1 }), form =>
            {
                var settings = (SettingsForm)form;
                settings.GoToPage(1);
                TextBox urlBox = Field<TextBox>(settings, "_notifyUrlBox");
                Label testState = Field<Label>(settings, "_notifyTestState");
                Button send = Field<Button>(settings, "_notifyTestBtn");
                urlBox.Text = "";
                Raise(send);
                Assert.StartsWith(Resources.Messages.BVa(), testState.Text);
                Assert.Empty(webhook.Received);
                // After the empty-URL refusal, a real URL must deliver exactly one request whose
                // text contains the path.
                urlBox.Text = url + "/hook";
                Raise(send);
                Assert.Equal(Resources.Messages.BVB(), testState.Text);
                Assert.Contains("/hook", Assert.Single(webhook.Received));

                settings.GoToPage(2);
                TextBox maxLot = FieldOfRow(settings, Resources.Messages.BKu());
                // An unparsable value shows an error label on Validated; "2" is then accepted and
                // later saved as MaxLot 2.0.
                maxLot.Text = "abc";
                Raise(maxLot, "OnValidated");
                Assert.Contains(Descendants(settings).OfType<Label>(), l => l.Text == Resources.Messages.aeC() + Resources.Messages.BKP() + Resources.Messages.BVb());
                maxLot.Text = "2";
                Raise(maxLot, "OnValidated");
                ByText<CheckBox>(settings, Resources.Messages.BKt()).Checked = true;

                settings.GoToPage(3);
                Label state = null;
                Raise(ByText<Button>(settings, Resources.Messages.BKZ()));
                // The update check is answered in the background, so the wait polls for a result
                // label; the licence server's 403 must show in it.
                Assert.True(WaitFor(() => (state = Descendants(settings).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith(Resources.Messages.va()))) != null, 20000), "no update result");
                Assert.Contains("403", state.Text);
            });
            Assert.Contains(_license.Requests, r => r.StartsWith("GET /"));

            // Reads the settings file written by the dialog and checks both the limit and the
            // enforcement flag.
            var saved = System.Text.Json.JsonSerializer.Deserialize<OrderThrottleSettings>(File.ReadAllText(RiskGuard.SettingsFilePath()));
            Assert.Equal((2.0, true), (saved.MaxLot, saved.Enforce));
            // Wrapped around the allow-all gate, the limit of 2 refuses volume 3 and lets volume 1
            // through.
            var gate = RiskGuard.WrapGate(Relay.AllowAllGate);
            Assert.False(gate("o-1", "{\"event\":\"NEW_ORDER\",\"order_id\":\"o-1\",\"volume\":3}").Allow);
            Assert.True(gate("o-2", "{\"event\":\"NEW_ORDER\",\"order_id\":\"o-2\",\"volume\":1}").Allow);
        }
        finally
        {
            webhook.Stop();
            // RiskGuard, its state and the alert settings are process-wide, so defaults are
            // written back even when the test fails.
            RiskGuard.ApplySettings(new OrderThrottleSettings());
            RiskGuard.ResetState();
            AlertDispatcher.SaveSettings(new NotifierSettings());
        }
    }

    [Fact]
    public void LicenceDialog_KeyRefusedByTheServer_MachineCodeShownAndCopied()
    {
        // The singleton's host identity must be the text shown in the dialog's detail label.
        string machineCode = LicenseManager.Instance().GetHostIdentity();
        WhileModal(f => f is ActivationForm, _form.ShowLicenseDialog, dialog =>
        {
            Label hint = Field<Label>(dialog, "_hint");
            TextBox key = Field<TextBox>(dialog, "_input");
            Button activate = Field<Button>(dialog, "_activateBtn");
            Assert.Equal(machineCode, Field<Label>(dialog, "_detail").Text);

            // A whitespace-only key is refused locally before any request is made.
            key.Text = "  ";
            Raise(activate);
            Assert.Equal(Resources.Messages.qE(), hint.Text);

            key.Text = "ABCD-EFGH-JKLM-NPQR";
            Raise(activate);
            // The activate button is disabled while the request runs, so its return to enabled
            // marks the server's answer.
            Assert.True(WaitFor(() => activate.Enabled, 20000), "no answer from the licence server");
            Assert.Contains("403", hint.Text);
            Assert.Equal(Theme.StatusBad(), hint.ForeColor);

            // Copy puts the machine code on the clipboard and in the hint.
            Raise(ByText<Button>(dialog, Resources.Messages.Qz()));
            Assert.Equal(Resources.Messages.BoG() + machineCode + Resources.Messages.BtH(), hint.Text);
            Assert.Equal(machineCode, Clipboard.GetText());
        });
        // The activation was posted to the server, and since it was refused the status stays
        // Unlicensed.
        Assert.Contains("POST /" + Resources.Messages.LicenseActivatePath(), _license.Requests);
        Assert.Equal(TripleRecord.Unlicensed, LicenseManager.Instance().GetStatus());
    }
}
