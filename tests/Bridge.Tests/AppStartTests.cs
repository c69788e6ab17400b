using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using App.Cards;
using DeployUi;
using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// The desktop app started as a new user starts it, under the suite's own display: its own data root, home,
/// config and temp folders (where the single-instance lock lives under Mono), and the licence server base
/// naming the refusing stand-in.
/// </summary>
public sealed class AppStartTests : IDisposable
{
    static readonly string Bin = AppContext.BaseDirectory;
    readonly string _root = Path.Combine(Path.GetTempPath(), "app-start-tests-" + Guid.NewGuid().ToString("N"));
    readonly LicenseServer _server = new LicenseServer(0, null);
    readonly string _serverBase;

    public AppStartTests()
    {
        foreach (string dir in new[] { "data", "home", "config", "tmp", "app" })
            Directory.CreateDirectory(Path.Combine(_root, dir));
        _serverBase = _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>mono App.exe from a copy of the app (it writes its log and files beside itself).</summary>
    Process StartApp()
    {
        var psi = new ProcessStartInfo("mono", "App.exe")
        {
            WorkingDirectory = Path.Combine(_root, "app"),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.EnvironmentVariables[Resources.Messages.ww()] = Path.Combine(_root, "data");
        psi.EnvironmentVariables[Resources.Messages.Bpl()] = _serverBase;
        psi.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_root, "config");
        psi.EnvironmentVariables["TMPDIR"] = Path.Combine(_root, "tmp");
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    static void Kill(Process p)
    {
        if (p == null) return;
        try { if (!p.HasExited) p.Kill(); p.WaitForExit(10000); } catch { }
        p.Dispose();
    }

    [Fact]
    public void AppStartsItsMainWindowAndASecondStartSignalsItAndExitsZero()
    {
        foreach (string file in Directory.GetFiles(Bin).Where(f => f.EndsWith(".dll") || f.EndsWith(".so") || Path.GetFileName(f).StartsWith("App.exe")))
            File.Copy(file, Path.Combine(_root, "app", Path.GetFileName(file)));
        Process first = null, second = null;
        try
        {
            first = StartApp();
            // The main window's Load starts the licence heartbeat, whose first call reaches the stand-in.
            var clock = Stopwatch.StartNew();
            while (_server.Requests.Count == 0 && !first.HasExited && clock.Elapsed < TimeSpan.FromSeconds(60))
                Thread.Sleep(200);
            Assert.False(first.HasExited, "the app ended on start");
            Assert.NotEmpty(_server.Requests);

            second = StartApp();
            Assert.True(second.WaitForExit(30000), "a second start kept running");
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited);
        }
        finally
        {
            Kill(second);
            Kill(first);
        }
    }
}

/// <summary>
/// One main window for the page tests, shown by its own UI thread (Mono's WinForms serves a window on the
/// thread that made it); each test navigates it there with the window's own ShowSection. Its data root,
/// config folder, registry key and licence server base are the fixture's own (AppEnvironment).
/// </summary>
public sealed class MainWindowFixture : IDisposable
{
    readonly AppEnvironment _env = new AppEnvironment("main-window-tests");
    readonly Thread _ui;
    Exception _startError;
    internal MainForm Form;

    public MainWindowFixture()
    {
        var shown = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            try
            {
                Form = new MainForm { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(0, 0) };
                Form.Shown += (_, _) => shown.Set();
            }
            catch (Exception ex)
            {
                _startError = ex;
                shown.Set();
                return;
            }
            Application.Run(Form);
        }) { IsBackground = true };
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        if (!shown.Wait(TimeSpan.FromSeconds(120)) || _startError != null)
            throw new InvalidOperationException("the main window did not come up", _startError);
    }

    /// <summary>Runs <paramref name="action"/> on the window's thread, after pending layout there.</summary>
    internal T OnUi<T>(Func<T> action) => (T)Form.Invoke(new Func<T>(() => { Application.DoEvents(); return action(); }));

    public void Dispose()
    {
        try { Form?.Invoke(new Action(Form.Dispose)); } catch { }
        _ui.Join(TimeSpan.FromSeconds(20));
        _env.Dispose();
    }
}

/// <summary>The main window's close question.</summary>
[Collection("Process environment")]
public sealed class MainWindowTests : IClassFixture<MainWindowFixture>
{
    readonly MainWindowFixture _window;

    public MainWindowTests(MainWindowFixture window) => _window = window;

    [Fact]
    public void ClosingAsksTheCloseQuestionAndItsCancelKeepsTheWindow()
    {
        MainForm form = _window.Form;
        List<string> asked = _window.OnUi(() =>
        {
            var texts = new List<string>();
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                StartupDialog dialog = Application.OpenForms.OfType<StartupDialog>().FirstOrDefault();
                if (dialog == null) return;
                timer.Stop();
                texts.AddRange(Descendants(dialog).Where(c => c.Visible).Select(c => c.Text));
                dialog.AskButton().PerformClick();
            };
            timer.Start();
            form.Close();
            return texts;
        });

        Assert.Contains(Resources.Messages.tF(), asked);
        Assert.Contains(Resources.Messages.RememberCloseChoice(), asked);
        Assert.True(_window.OnUi(() => !form.IsDisposed && form.Visible));
    }

    static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (Control d in Descendants(c)) yield return d;
        }
    }
}
