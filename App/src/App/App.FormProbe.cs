/*
 * Audits the layout of the application's dialogs from a running main form: each dialog is opened
 * beside the owner, swept with LayoutAuditor.SweepOne and closed, and every report goes into one
 * results list. Each probe runs inside RunProbe, so an exception becomes a failure report and the
 * remaining probes still run. Before and after the probes, the hashes and write times of a set of
 * settings files and the count of open forms are taken. Any change is reported as a further
 * failure, as is a settings form that showed no pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;
using Resources;

namespace App;

internal static class FormProbe
{
    /// <summary>
    /// Returns the reports in probe order, mixed with failure reports; the counts written to the
    /// console include those failure entries.
    /// </summary>
    internal static List<LayoutAuditor.PageReport> CollectResults(MainForm owner)
    {
        var results = new List<LayoutAuditor.PageReport>();
        // These files must not change while the dialogs are shown; LayoutAudit.BridgeConfig here
        // is a different class from App.BridgeConfig.
        var watchedFiles = new[]
        {
            SettingsStore.GetSettingsPath(),
            RiskGuard.SettingsFilePath(),
            LayoutAudit.BridgeConfig.ResolveConfigPath(),
            Path.Combine(
                BridgeEnvironment.GetDataRoot(),
                Messages.IE(),
                Messages.Ny()),
            Path.Combine(
                BridgeEnvironment.GetDataRoot(),
                Messages.IE(),
                Messages.NZ())
        };
        // Taken before any dialog opens, so the comparison after the probes catches a write made
        // by any of them.
        var stampsBefore = BuildFileStamps(watchedFiles);
        var openFormsBefore = Application.OpenForms.Count;
        // Set inside the first probe. If SettingsForm fails to build or show, it stays 0 and
        // triggers the failure check after the probes.
        var settingsPages = 0;
        RunProbe(Messages.Nz(), () =>
        {
            using var form = new SettingsForm(null);
            // Disabling AutoValidate stops validation from blocking focus changes when the probe
            // switches pages.
            form.AutoValidate = AutoValidate.Disable;
            ShowBesideOwner(form, owner);
            settingsPages = form.PageCount();
            for (int page = 0; page < settingsPages; page++)
            {
                form.SelectPage(page);
                // DoEvents lets the newly selected page lay out and paint before it is swept; each
                // page's report is labelled with its zero-based index.
                Application.DoEvents();
                results.Add(LayoutAuditor.SweepOne(form, Messages.BTW() + page.ToString()));
            }
        }, results);
        RunProbe(Messages.lW(), () =>
        {
            ShowAndAudit(new ActivationForm(null), owner, Messages.lW(), results);
        }, results);
        RunProbe(Messages.nA(), () =>
        {
            ShowAndAudit(new Licensing.ActivationForm(default(TripleRecord)), owner, Messages.nA(), results);
        }, results);
        RunProbe(Messages.na(), () =>
        {
            ShowAndAudit(StartupDialog.Create(Messages.BTw()), owner, Messages.na(), results);
        }, results);
        RunProbe(Messages.nB(), () =>
        {
            // Three sample records feed the conflict dialog, mixing user-owned and non-user-owned
            // artifacts and existing and missing files.
            ShowAndAudit(ConflictReviewDialog.Create(new[] { new ArtifactInstaller.ArtifactRecord
            {
                Target = Messages.aBl(),
                Artifact = Messages.Ra(),
                UserOwned = false,
                Exists = true,
                Destination = Messages.aBM()
            }, new ArtifactInstaller.ArtifactRecord
            {
                Target = Messages.Js(),
                Artifact = Messages.iE(),
                UserOwned = true,
                Exists = true,
                Destination = Messages.aBm()
            }, new ArtifactInstaller.ArtifactRecord
            {
                Target = Messages.aBN(),
                Artifact = Messages.RA(),
                UserOwned = false,
                Exists = false,
                Destination = Messages.aBn()
            } }, true), owner, Messages.nB(), results);
        }, results);
        RunProbe(Messages.HA(), () =>
        {
            // These three probes hand AuditForm to the run panel as a callback, so the panel
            // supplies the form to audit.
            owner.RunPanel().InspectRuntimeDetailsAndClose(form => AuditForm(form, owner, Messages.HA(), results));
        }, results);
        RunProbe(Messages.Ha(), () =>
        {
            owner.RunPanel().InspectSessionsAndClose(form => AuditForm(form, owner, Messages.Ha(), results));
        }, results);
        RunProbe(Messages.K(), () =>
        {
            owner.RunPanel().InspectSessionAndClose(Messages.Hb(), form => AuditForm(form, owner, Messages.K(), results));
        }, results);
        RunProbe(Messages.nb(), () =>
        {
            // A BeginInvoke queues the audit before the show call. When the message loop runs it,
            // the callback finds the dialog, audits it and closes it. Any exception is stored in
            // error and rethrown after the show call returns, so RunProbe records it.
            Exception? error = null;
            owner.BeginInvoke(() =>
            {
                var dialog = owner.SymbolsPage().RoleControl().FindForm();
                try
                {
                    // FindForm can return the main form itself when the control sits there, so
                    // only a visible form other than the owner counts as the dialog.
                    if (dialog == null || dialog == owner || !dialog.Visible)
                    {
                        throw new InvalidOperationException(Messages.BTX());
                    }

                    AuditForm(dialog, owner, Messages.nb(), results);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    // The owner is never closed here, even if FindForm returned it.
                    if (dialog != null && dialog != owner)
                    {
                        dialog.Close();
                    }
                }
            });
            owner.SymbolsPage().ShowConnectionDialog(owner);
            if (error != null)
            {
                throw error;
            }
        }, results);
        RunProbe(Messages.nC(), () =>
        {
            Exception? error = null;
            owner.BeginInvoke(() =>
            {
                // This dialog is found by its Name among the open forms instead of through one of
                // its controls.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Name == Messages.BQr());
                try
                {
                    if (dialog == null)
                    {
                        throw new InvalidOperationException(Messages.BTx());
                    }

                    AuditForm(dialog, owner, Messages.nC(), results);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    dialog?.Close();
                }
            });
            owner.DeployPage().ShowParametersDialog(owner);
            if (error != null)
            {
                throw error;
            }
        }, results);
        // A changed open-form count, such as a dialog a probe left open, or zero settings pages
        // adds one failure report.
        if (settingsPages == 0 || Application.OpenForms.Count != openFormsBefore)
        {
            AddFailure(Messages.nc(), Messages.nD(), results);
        }

        // Stamps are compared element by element in path order, so any differing hash, write time
        // or existence adds one failure.
        var filesUnchanged = stampsBefore.SequenceEqual(BuildFileStamps(watchedFiles));
        if (!filesUnchanged)
        {
            AddFailure(Messages.nd(), Messages.nE(), results);
        }

        Console.WriteLine(Messages.ne() + (filesUnchanged ? Messages.GP() : Messages.Go()));
        Console.WriteLine(Messages.nF() + settingsPages + Messages.nf() + results.Count + Messages.nG() + openFormsBefore + Messages.ng() + Application.OpenForms.Count);
        return results;
    }

    /// <summary>
    /// Each stamp is either a missing-file marker or the file's SHA-256 joined by Messages.cJ() to
    /// its last UTC write time in ticks. A rewrite with identical content therefore still counts as
    /// a change.
    /// </summary>
    private static string[] BuildFileStamps(IEnumerable<string> paths)
    {
        return paths.Select(path => !File.Exists(path)
            ? Messages.kB()
            : EmbeddedResources.ComputeFileSha256(path) + Messages.cJ() + File.GetLastWriteTimeUtc(path).Ticks).ToArray();
    }

    /// <summary>
    /// Takes ownership of form: it is shown, audited and closed, and the using block disposes it
    /// even when AuditForm throws.
    /// </summary>
    private static void ShowAndAudit(Form form, MainForm owner, string page, List<LayoutAuditor.PageReport> results)
    {
        using (form)
        {
            ShowBesideOwner(form, owner);
            AuditForm(form, owner, page, results);
            form.Close();
        }
    }

    /// <summary>
    /// Shows the form non-modally at the owner's position and outside the taskbar, then pumps
    /// messages so its handle and layout exist before the sweep.
    /// </summary>
    private static void ShowBesideOwner(Form form, MainForm owner)
    {
        form.StartPosition = FormStartPosition.Manual;
        form.Location = owner.Location;
        form.ShowInTaskbar = false;
        form.Show(owner);
        Application.DoEvents();
    }

    /// <summary>
    /// Throws when the form is null or hidden, which RunProbe turns into a failure for that page. A
    /// sizable form with a MinimumSize is swept again at that size under a suffixed page name, and
    /// its size is restored in finally even if that sweep throws.
    /// </summary>
    private static void AuditForm(Form form, MainForm owner, string page, List<LayoutAuditor.PageReport> results)
    {
        if (form == null || !form.Visible)
        {
            throw new InvalidOperationException(page + Messages.nH());
        }

        // Forms handed in by the run panel and by the BeginInvoke probes have not passed through
        // ShowBesideOwner, so they are placed here as well.
        form.Location = owner.Location;
        Application.DoEvents();
        results.Add(LayoutAuditor.SweepOne(form, page));
        if (form.FormBorderStyle == FormBorderStyle.Sizable && !form.MinimumSize.IsEmpty)
        {
            var originalSize = form.Size;
            try
            {
                form.Size = form.MinimumSize;
                Application.DoEvents();
                results.Add(LayoutAuditor.SweepOne(form, page + Messages.nh()));
            }
            finally
            {
                form.Size = originalSize;
                Application.DoEvents();
            }
        }
    }

    private static void RunProbe(string page, Action probe, List<LayoutAuditor.PageReport> results)
    {
        try
        {
            probe();
        }
        catch (Exception ex)
        {
            // The failure detail is the exception type name, a separator and the exception
            // message.
            AddFailure(page, ex.GetType().Name + Messages.ad() + ex.Message, results);
        }
    }

    /// <summary>
    /// Builds a report with a single issue whose page, control and tab all carry the probe name.
    /// </summary>
    private static void AddFailure(string page, string detail, List<LayoutAuditor.PageReport> results)
    {
        var report = new LayoutAuditor.PageReport { Tab = page };
        report.Issues.Add(new LayoutAuditor.IssueRecord { Page = page, Control = page, Kind = Messages.nI(), Detail = detail });
        results.Add(report);
    }
}
