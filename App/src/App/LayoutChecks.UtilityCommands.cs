using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// The command-line targets of RunLauncher that had no body, and the small helpers the checks call.
/// </summary>
internal static partial class LayoutChecks
{
    /// <summary>
    /// The chain of ex as ExceptionFlattenIterator walks it; the iterator starts in its
    /// awaiting-GetEnumerator state.
    /// </summary>
    private static IEnumerable<Exception> GetInnerExceptions(Exception ex)
    {
        return new ExceptionFlattenIterator(-2) { Source = ex };
    }

    /// <summary>The status report, as the smoke test prints it.</summary>
    private static void ShowStatusReport()
    {
        RunSmokeTest();
    }

    private static int c()
    {
        return 0;
    }

    private static int d()
    {
        return 0;
    }

    /// <summary>
    /// Shows the main window and writes the screenshot set of UiScenarios into screenshotDir; the
    /// exit code is 1 when any capture failed.
    /// </summary>
    private static int CaptureScreenshots(string screenshotDir)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Directory.CreateDirectory(screenshotDir);
        var produced = new List<string>();
        using (var form = new MainForm())
        {
            form.Show();
            Application.DoEvents();
            int failures = UiScenarios.RunScreenshots(form, screenshotDir, produced);
            form.ExitApplication();
            return failures == 0 ? 0 : 1;
        }
    }

    /// <summary>
    /// Probes the configured relay ports on loopback and prints each with whether it answers; 0
    /// when both answer.
    /// </summary>
    private static int RunRelayCheck(string[] args)
    {
        var conn = new ProxyConfig();
        LayoutAudit.BridgeConfig.ApplySettings(LayoutAudit.BridgeConfig.LoadMergedSettings(true, out _), conn, new List<VolumeRule>());
        bool up = SelfCheckRunner.WaitForTcpPort(Messages.JE(), conn.UpstreamPort, 1000);
        bool down = SelfCheckRunner.WaitForTcpPort(Messages.JE(), conn.DownstreamPort, 1000);
        Console.WriteLine(conn.UpstreamPort + Messages.CK() + up);
        Console.WriteLine(conn.DownstreamPort + Messages.CK() + down);
        return up && down ? 0 : 1;
    }

    /// <summary>Writes the diagnostics bundle to path and prints where it went; 1 with the error when it cannot.</summary>
    private static int ExportReport(string path)
    {
        try
        {
            Console.WriteLine(DiagnosticBundle.WriteBundleZip(path, null));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.GetType().Name + Messages.ad() + ex.Message);
            return 1;
        }
    }

    /// <summary>One line per artifact of every install target: target, artifact, destination, present.</summary>
    private static int ListArtifacts()
    {
        foreach (ArtifactInstaller.ArtifactRecord record in ArtifactInstaller.ListArtifactRecords(BridgeEnvironment.BuildInstallItems(true)))
            Console.WriteLine(record.Target + Messages.CK() + record.Artifact + Messages.CK() + record.Destination + Messages.CK() + record.Exists);
        return 0;
    }

    private static int ShowReleaseInfo(string value)
    {
        Console.WriteLine(GetExecutableVersion());
        Console.WriteLine(PortableMode.GetInstallInfo());
        return 0;
    }

    /// <summary>
    /// Checks the program files in directory (the program's own when none is given) against the
    /// integrity manifest; 1 only when they were modified.
    /// </summary>
    private static int CheckInstallation(string directory)
    {
        IntegrityStatus status = IntegrityCheck.CheckDirectory(string.IsNullOrEmpty(directory) ? AppContext.BaseDirectory : directory, out string detail);
        Console.WriteLine(status + Messages.CK() + detail);
        return status == IntegrityStatus.Modified ? 1 : 0;
    }

    /// <summary>
    /// Verifies the update manifest at manifestPath with the public key given, or the program's own
    /// key; 0 when the signature holds, 1 with the error when the manifest cannot be read.
    /// </summary>
    private static int VerifyManifest(string manifestPath, string publicKey)
    {
        try
        {
            UpdateManifest manifest = UpdateManifest.Parse(File.ReadAllText(manifestPath));
            using (ECDsa key = Licensing.Triple.LoadPublicKey(string.IsNullOrEmpty(publicKey) ? Messages.vK() : publicKey))
            {
                bool verified = manifest != null && manifest.VerifySignature(key);
                Console.WriteLine(verified);
                return verified ? 0 : 1;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.GetType().Name + Messages.ad() + ex.Message);
            return 1;
        }
    }

    /// <summary>The built-in self-check, written to the console.</summary>
    private static int RunSelfTest()
    {
        return SelfCheckRunner.Run(Console.WriteLine, out _);
    }

    /// <summary>
    /// Runs prepare, then copies target's window from the screen into a PNG at path, as the layout
    /// audit's screenshots do. False when anything fails.
    /// </summary>
    internal static bool CaptureFormWindow(Form target, string path, Action prepare)
    {
        try
        {
            prepare?.Invoke();
            Application.DoEvents();
            target.Update();
            using (var bitmap = new Bitmap(target.Width, target.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(target.Location, Point.Empty, target.Size);
                bitmap.Save(path, ImageFormat.Png);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void CheckStandaloneState(ref int failures)
    {
    }

    /// <summary>
    /// Orders texts that start with a number, larger numbers first; a text without one counts as 0.
    /// </summary>
    private static int CompareLeadingNumbers(string x, string y)
    {
        return LeadingNumber(y).CompareTo(LeadingNumber(x));
    }

    private static int LeadingNumber(string text)
    {
        int value = 0;
        for (int i = 0; i < text.Length && char.IsDigit(text[i]); i++)
            value = value * 10 + (text[i] - '0');
        return value;
    }

    private static string FormatNumber(int input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Counts visible labels and buttons under control whose text is wider than their client area.
    /// </summary>
    private static int CountTextOverflow(Control control, int depth)
    {
        int count = 0;
        if (control.Visible && (control is Label || control is ButtonBase) && !string.IsNullOrEmpty(control.Text)
            && TextRenderer.MeasureText(control.Text, control.Font).Width > control.ClientSize.Width)
            count++;
        foreach (Control child in control.Controls)
            count += CountTextOverflow(child, depth + 1);
        return count;
    }
}
