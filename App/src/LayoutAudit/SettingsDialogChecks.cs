/*
 * Drives the settings dialog of a live MainForm through cancel, reopen, reload, save, target
 * selection, artifact install and layout scenarios. Every assertion goes through Truth, which adds
 * to one failure counter passed by ref. Each scenario queues a delegate with BeginInvoke and then
 * clicks the open button, so the delegate runs inside the modal dialog's message loop, edits the
 * real controls and closes the dialog in a finally block. Snapshot(MainForm) captures app context,
 * logger settings and page control values as a restore closure, and Restore runs it in finally
 * blocks so one scenario's edits do not carry into the next. The save scenarios redirect the
 * config path and deploy targets into a fresh temporary directory and compare file manifests
 * before and after to prove production files are untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using App;
using DeployUi;
using Licensing;
using Resources;

namespace LayoutAudit
{
    internal static class SettingsDialogChecks
    {
        /// <summary>
        /// Entry point for the whole settings dialog sequence. Any exception that escapes the core
        /// run counts as a single failure and its stack trace is printed. The restore closure runs
        /// in every case, so the form and the static settings go back to their state before the
        /// run.
        /// </summary>
        internal static void RunOpenSettingsCancel(MainForm form, ref int failures)
        {
            // The snapshot is taken before navigation, so restoring also undoes the section change
            // and the nested scenarios started from the core method.
            var restore = Snapshot(form);
            try
            {
                RunOpenSettingsCancelCore(form, ref failures);
            }
            catch (Exception error)
            {
                Truth(false, "open settings and cancel completes", ref failures);
                Console.WriteLine(error.ToString());
            }
            finally
            {
                Restore(restore, ref failures);
            }
        }

        /// <summary>
        /// Checks that the shared editor moves into the dialog, then cancels edits and verifies
        /// nothing changed in the form or on disk. It then chains the reopen, reload, save and
        /// popup scenarios, which all reuse the same open button and the recorded editor values.
        /// </summary>
        private static void RunOpenSettingsCancelCore(MainForm form, ref int failures)
        {
            var page = form.SymbolsPage();
            form.NavigateToSection(Messages.jl(), false);
            // DoEvents processes pending layout and visibility messages, so the Visible reads
            // below see the state after navigation rather than a stale one.
            Application.DoEvents();
            // The role control is the anchor for every later dialog lookup. FindForm on it returns
            // whichever form currently hosts the shared editor: the main form normally, or the
            // dialog while it is open.
            var role = page.SelectedRole();
            Truth(!role.Visible, "opening settings leaves only the shared editor visible", ref failures);
            // The advanced toggle is flipped, checked, and flipped back at the next call, so the
            // page ends in its original mode before the dialog is opened.
            page.ToggleAdvanced();
            Application.DoEvents();
            Truth(!role.Visible && !Contains(page, role), "settings uses the clean editor during navigation", ref failures);
            page.ToggleAdvanced();
            form.ShowSection(3);
            Application.DoEvents();

            // Searches the whole control tree by caption. FirstOrDefault yields null when no
            // button has that caption, which the guard below handles.
            var button = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text == Messages.BLQ());
            Truth(
                button is { Visible: true, Enabled: true },
                "caller offers Open Settings",
                ref failures);
            // The assertion above has already counted the failure. Returning here skips every
            // dialog scenario, because each one needs this button to open the dialog.
            if (button is null || !button.Visible || !button.Enabled)
            {
                return;
            }

            // These locals are written by the queued delegate and read after PerformClick returns.
            // The delegate has finished by then, because it runs inside the modal loop that
            // PerformClick waits on.
            var roleBefore = role.SelectedIndex;
            // Captures the config file bytes on disk as Base64, so a byte-for-byte comparison
            // later proves that Cancel wrote nothing.
            var configBefore = Snapshot();
            var values = new Dictionary<Control, string>();
            var opened = false;
            var sameControls = false;
            var scrollable = false;
            var trialLocked = false;
            CheckBox? dryRunEditor = null;
            var dryRunBefore = false;
            string? error = null;
            // The dialog is modal. A BeginInvoke queued before opening runs
            // inside the dialog's message loop and can inspect the live form.
            form.BeginInvoke(new Action(() =>
            {
                var dialog = role.FindForm();
                try
                {
                    // Opened is true only when the role control now belongs to a different,
                    // visible form. This means the editor was reparented into the dialog rather
                    // than left on the page.
                    opened = dialog is not null && dialog != form && dialog.Visible;
                    if (!opened)
                    {
                        return;
                    }

                    // Checks that the very same control object is in the dialog's tree and no
                    // longer in the page's tree, so the dialog hosts the live editor instead of a
                    // copy.
                    sameControls = Controls(dialog!).Contains(role) && !Contains(page, role);
                    scrollable = Controls(dialog!).OfType<ScrollableControl>().Any(scroll => scroll.AutoScroll);
                    foreach (var editor in Controls(dialog!).OfType<TextBox>())
                    {
                        if (!editor.ReadOnly)
                        {
                            // Only editable text boxes are recorded. This dictionary of original
                            // texts is passed on to the reopen and reload scenarios as the values
                            // each editor must show again.
                            values.Add(editor, editor.Text);
                        }
                    }

                    // Edit the real controls, then leave the dialog via Cancel.
                    role.SelectedIndex = roleBefore == 0 ? 1 : 0;
                    // Every recorded editor is overwritten, so a Cancel that reverts only some
                    // fields fails the comparison with the stored originals.
                    foreach (var editor in values.Keys)
                    {
                        editor.Text = "9";
                    }

                    // The first check box in the dialog tree is treated as the dry-run editor.
                    dryRunEditor = Controls(dialog!).OfType<CheckBox>().FirstOrDefault();
                    dryRunBefore = dryRunEditor is not null && dryRunEditor.Checked;
                    // Holds when the check box exists and either dry run is not forced, or it is
                    // forced and the box is shown disabled and checked. For example, forced with
                    // an enabled box gives false.
                    trialLocked = dryRunEditor is not null &&
                        (!BridgeConfig.IsDryRunForced() || (!dryRunEditor.Enabled && dryRunEditor.Checked));
                    // The box is toggled only while enabled, so a locked box keeps its state and
                    // the later equality check still expects dryRunBefore.
                    if (dryRunEditor is { Enabled: true })
                    {
                        dryRunEditor.Checked = !dryRunBefore;
                    }

                    // Prefers the Cancel button found by caption. Close is the fallback when no
                    // such button exists.
                    var cancel = Controls(dialog!).OfType<Button>().FirstOrDefault(b => b.Text == Messages.IZ());
                    if (cancel is not null)
                    {
                        cancel.PerformClick();
                    }
                    else
                    {
                        dialog!.Close();
                    }
                }
                catch (Exception exception)
                {
                    // The failure is stored as type name plus message for the outer assertion
                    // instead of being rethrown from inside the message loop.
                    error = exception.GetType().Name + Messages.ad() + exception.Message;
                }
                finally
                {
                    // Closing the dialog if it is still visible ends the modal call. Without this,
                    // PerformClick below would not return and the run would hang.
                    if (dialog is not null && dialog != form && dialog.Visible)
                    {
                        dialog.Close();
                    }
                }
            }));
            // Opens the modal dialog. The delegate queued above runs inside the dialog's loop, and
            // this call returns after the dialog closes.
            button.PerformClick();
            Application.DoEvents();

            Truth(opened && sameControls, "opens inside its owner, once, using the shared editor", ref failures);
            Truth(scrollable, "owner-hosted configuration page keeps a real internal scroller", ref failures);
            Truth(trialLocked,
                "trial disables installed dry-run mode, including a legacy restored preview",
                ref failures);
            // Cancel must restore the role index, every recorded editor (at least five are
            // required) and the dry-run box, and must leave the config file bytes identical.
            Truth(error is null && role.SelectedIndex == roleBefore
                && values.Count >= 5 && values.All(pair => pair.Key.Text == pair.Value)
                && dryRunEditor is not null && dryRunEditor.Checked == dryRunBefore
                && configBefore == Snapshot(),
                "cancel reverts form and disk", ref failures);
            if (error is not null)
            {
                Console.WriteLine(Messages.de() + error);
            }

            // The order matters. Reopen first checks that the cancelled values persist, reload
            // then checks that discarding works, save writes inside the sandbox, and the popup
            // layout checks come last.
            RunReopenAfterCancel(form, page, button, values, configBefore, ref failures);
            RunReloadDiscards(form, page, button, values, configBefore, ref failures);
            RunOpenSettingsSave(form, page, button, ref failures);
            Popups(form, page, button, ref failures);
        }

        /// <summary>
        /// Runs a full load, edit, save, reopen and reload cycle against a temporary copy of the
        /// config and two sandbox MT4/MT5 targets. The finally block checks that every context
        /// reference, the path override and all production files are back as before.
        /// </summary>
        private static void RunOpenSettingsSave(
            MainForm ownerForm,
            MappingPanel page,
            Button openButton,
            ref int failures)
        {
            var context = ownerForm.GetAppContext();
            var restore = Snapshot(ownerForm);
            // These references are compared with ReferenceEquals in the finally block, so the
            // restore must put back the same objects, not equal copies.
            var targetsBefore = context.DeployTargets;
            var connBefore = context.Conn;
            var symbolsBefore = context.Symbols;
            var overrideBefore = BridgeConfig.AtasConfigPathOverrideForDiagnostics;
            // The production paths are enumerated before the override is set, so the manifest
            // describes the real files rather than the sandbox copies.
            var configPathsBefore = ConfigPaths(context).ToArray();
            var configDiskBefore = Manifest(configPathsBefore);

            // A new Guid in the directory name gives each run its own root under the temp work
            // directory, which the finally block later deletes.
            var temporaryRoot = Path.GetFullPath(Path.Combine(
                BridgeEnvironment.GetTempWorkDir(), Messages.jp() + Guid.NewGuid().ToString(Messages.gT())));
            var configPath = Path.Combine(
                temporaryRoot,
                Messages.Js(), Messages.jQ(), Messages.iE());
            // Shared with the preset generators built by Gate, which add each destination they
            // produce. Comparison ignores case, so paths that differ only in letter case count
            // once.
            var generated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var targets = new List<InstallTarget>
            {
                Gate(temporaryRoot, configPath, TargetKind.MT4, generated),
                Gate(
                    temporaryRoot, configPath, TargetKind.MT5, generated)
            };
            // The config path comes first, followed by one terminal config path per target, then
            // the generator destinations. With two targets, the first three entries are exactly
            // the config and the two terminal configs, and the Take(3) calls below rely on that
            // order.
            var writePaths = new[] { configPath }
                .Concat(targets.Select(BridgeConfig.GetTerminalConfigPath))
                .Concat(targets.SelectMany(target => target.Artifacts)
                    .Where(artifact => artifact.HasGenerator())
                    .Select(artifact => artifact.Destination))
                .ToArray();

            try
            {
                context.DeployTargets = targets;
                BridgeConfig.AtasConfigPathOverrideForDiagnostics = configPath;

                // Writing starts only when the resolved config path is the sandbox file, the
                // sandbox lies inside the temp work directory, and every write path, plus the same
                // path with a suffix appended, lies inside the sandbox.
                var sandboxed = Same(BridgeConfig.ResolveConfigPath(), configPath)
                    && Within(BridgeEnvironment.GetTempWorkDir(), temporaryRoot)
                    && writePaths.All(path =>
                        Within(temporaryRoot, path) &&
                        Within(temporaryRoot, path + Messages.js()));
                Truth(sandboxed, "all trial paths stay inside a fresh temporary sandbox", ref failures);
                if (!sandboxed)
                {
                    Console.WriteLine(Messages.jR());
                    // Returning before any write still runs the finally block, which restores
                    // state and removes the sandbox directory.
                    return;
                }

                foreach (var path in writePaths)
                {
                    Console.WriteLine(Messages.jr() + path + Messages.jS() +
                        path + Messages.js());
                }

                // The same fixture JSON is written to the config and both terminal configs, so all
                // three start identical and any later difference comes from the save.
                var fixture = Fixture();
                foreach (var path in writePaths.Take(3))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // UTF8Encoding(false) writes the file without a byte order mark.
                    File.WriteAllText(path, BridgeConfig.SerializeSettings(fixture), new UTF8Encoding(false));
                }

                // Every field gets a value that differs from the fixture and from Demo, so each
                // field's persistence can be checked on its own.
                var savedConn = new ProxyConfig
                {
                    Role = Messages.Jd(),
                    UpstreamPort = 43211, DownstreamPort = 43212, HttpPort = 43213,
                    ClientId = Messages.jT(),
                    Magic = 2026102099L,
                    DryRun = BridgeConfig.IsDryRunForced()
                };
                // The two rules differ in Enabled, ratio and every text field, so a swapped,
                // dropped or partly saved rule fails the sequence comparison.
                var savedMappings = new List<VolumeRule>
                {
                    new()
                    {
                        Enabled = false, Atas = Messages.jt(), Infix = Messages.jU(),
                        Ratio = 0.375m, Suffix = Messages.ju(), Note = Messages.jV()
                    },
                    new()
                    {
                        Enabled = true, Atas = Messages.jv(), Infix = Messages.jW(),
                        Ratio = 1.5m, Suffix = Messages.jw(), Note = Messages.jX()
                    }
                };
                // Single throws unless the page holds exactly one entry grid, and that exception
                // is caught by the outer catch as a failure.
                var list = Controls(page).OfType<EntryGrid>().Single();
                var loadedFixture = false;
                var saved = false;
                var hidden = false;
                var presets = false;
                string? fixtureFingerprint = null;
                Dictionary<string, string>? savedDisk = null;

                // Dialog returns null only when the action ran to the end. Each exception thrown
                // inside the action becomes the returned text.
                var error = Dialog(ownerForm, page, openButton, dialogForm =>
                {
                    // Clicking reload first loads the fixture from the redirected path, so the
                    // dialog starts from known values.
                    Buttons(dialogForm, Messages.BLi()).PerformClick();
                    fixtureFingerprint = context.ConfigFingerprint;
                    // Loading is confirmed by the sandbox config path, the fixture's client id and
                    // exactly two grid entries. The fingerprint is kept so the later reload can
                    // show that it changed.
                    loadedFixture = Same(context.ConfigPath, configPath)
                        && context.Conn.ClientId == Messages.BTm()
                        && list.GetEntries().Count == 2;
                    if (!loadedFixture)
                    {
                        throw new InvalidOperationException(Messages.BTN());
                    }

                    Fill(page, savedConn);
                    FillEntries(list, savedMappings);
                    // Checked again right before Save, because the fill steps run dialog code that
                    // could have replaced the targets or the resolved path. Throwing here means
                    // Save is never clicked.
                    if (!ReferenceEquals(context.DeployTargets, targets)
                        || !Same(BridgeConfig.ResolveConfigPath(), configPath)
                        || !writePaths.All(path => Within(temporaryRoot, path)))
                    {
                        throw new InvalidOperationException(Messages.BTn());
                    }

                    Buttons(dialogForm, Messages.BLM()).PerformClick();

                    var savedJson = File.ReadAllText(configPath);
                    var loaded = JsonNode.Parse(savedJson) as JsonObject;
                    // Save must write identical text, with the expected version marker, to the
                    // config and both terminal configs. The connection and rules must also match
                    // in memory, in the grid and in the saved JSON.
                    saved = writePaths.Take(3).All(path =>
                            File.ReadAllText(path) == savedJson &&
                            ArtifactInstaller.ReadVersionMarker(path) == Messages.KX())
                        && SameConn(context.Conn, savedConn)
                        && SameConn(loaded!, savedConn)
                        && SameRules(list.GetEntries(), savedMappings)
                        && SameRules(context.Symbols, savedMappings)
                        && SameRules(loaded!, savedMappings);
                    hidden = TakeProfitIsHidden(fixture, loaded!);
                    // Each target's preset must reflect the saved connection. The generated set
                    // must hold exactly the two generator destinations, which proves each
                    // generator ran for its own file.
                    presets = targets.All(target => Preset(target, savedConn))
                        && generated.Count == 2
                        && generated.SetEquals(targets.SelectMany(target => target.Artifacts)
                            .Where(artifact => artifact.HasGenerator())
                            .Select(artifact => artifact.Destination));
                    // Every later step either cancels or closes without saving, so the files must
                    // keep matching this manifest.
                    savedDisk = Manifest(writePaths);

                    // Demo values are entered and then cancelled. The assertion on page display
                    // below proves that Cancel returns the page to the saved values rather than
                    // the demo ones.
                    Fill(page, Demo());
                    Buttons(dialogForm, Messages.IZ()).PerformClick();
                });
                Truth(error is null && loadedFixture && saved, "a real front-to-front workflow saves and moves to the reference target", ref failures);
                Truth(error is null && hidden, "Take Profit fields stay absent while all other fields are migrated", ref failures);
                Truth(error is null && presets, "real MT4/MT5 settings regenerate both imported presets atomically", ref failures);
                Truth(error is null && ShowsConn(page, savedConn) && SameManifest(savedDisk, Manifest(writePaths)), Messages.jZ(), ref failures);
                if (error is not null)
                {
                    Console.WriteLine(Messages.jz() + error);
                    return;
                }

                var reopened = false;
                // A fresh dialog must show the saved values. It is then dirtied and closed without
                // Save, and the manifest check proves that closing wrote nothing.
                error = Dialog(ownerForm, page, openButton, dialogForm =>
                {
                    reopened = ShowsConn(page, savedConn) && SameRules(list.GetEntries(), savedMappings);
                    Fill(page, Demo());
                    dialogForm.Close();
                });
                Truth(error is null && reopened && ShowsConn(page, savedConn) && SameManifest(savedDisk, Manifest(writePaths)),
                    "a new dialog displays every migrated contract value", ref failures);
                if (error is not null)
                {
                    Console.WriteLine(Messages.jz() + error);
                    return;
                }

                var reloaded = false;
                // Dirty connection and rule values are entered, and then reload is clicked. Reload
                // must bring back the saved values from disk. The fingerprint must equal the hash
                // of the sandbox config and differ from the fixture's, which proves the file was
                // reread.
                error = Dialog(ownerForm, page, openButton, dialogForm =>
                {
                    Fill(page, Demo());
                    FillEntries(list, new[]
                    {
                        new VolumeRule { Atas = Messages.jt(), Infix = Messages.BTO(), Ratio = 9m },
                        new VolumeRule { Atas = Messages.jv(), Infix = Messages.BTO(), Ratio = 8m }
                    });
                    Buttons(dialogForm, Messages.BLi()).PerformClick();
                    var afterJson = BridgeConfig.LoadMergedSettings(false, out var afterNote);
                    reloaded = ShowsConn(page, savedConn)
                        && SameConn(context.Conn, savedConn)
                        && SameRules(list.GetEntries(), savedMappings)
                        && SameRules(context.Symbols, savedMappings)
                        && SameRules(afterJson, savedMappings)
                        && TakeProfitIsHidden(fixture, afterJson)
                        && Same(context.ConfigPath, configPath)
                        && afterNote.Contains(configPath)
                        && context.ConfigFingerprint == AtasMtBridge.Diagnostics.ConfigFingerprint.Of(configPath)
                        && context.ConfigFingerprint != fixtureFingerprint;
                    Fill(page, Demo());
                    Buttons(dialogForm, Messages.IZ()).PerformClick();
                });
                // Prints each part of the condition on its own, so a failure shows whether the
                // error, the reload check, the page display or the manifest did not match.
                if (!(error is null && reloaded) || !ShowsConn(page, savedConn) || !SameManifest(savedDisk, Manifest(writePaths)))
                {
                    Console.WriteLine(Messages.Ka() + (error ?? Messages.GD()) + Messages.KB() + reloaded +
                        Messages.Kb() + ShowsConn(page, savedConn) + Messages.KC() +
                        SameManifest(savedDisk, Manifest(writePaths)));
                }
                Truth(error is null && reloaded && ShowsConn(page, savedConn) && SameManifest(savedDisk, Manifest(writePaths)),
                    "an explicit reload replaces dirty state and still shows disk", ref failures);
                if (error is not null)
                {
                    Console.WriteLine(Messages.jz() + error);
                }

                // Target selection and artifact install reuse the live sandbox, so they run here
                // before the finally block deletes it.
                RunTargetSelection(ownerForm, page, openButton, temporaryRoot, configPath, generated, ref failures);
                RunArtifactInstall(ownerForm, temporaryRoot, ref failures);
            }
            catch (Exception exception)
            {
                Truth(false, Messages.KD() + exception.GetType().Name + Messages.ad() + exception.Message, ref failures);
                Console.WriteLine(exception.ToString());
            }
            finally
            {
                Restore(restore, ref failures);
                Truth(
                    ReferenceEquals(context.DeployTargets, targetsBefore)
                    && ReferenceEquals(context.Conn, connBefore)
                    && ReferenceEquals(context.Symbols, symbolsBefore)
                    && BridgeConfig.AtasConfigPathOverrideForDiagnostics == overrideBefore,
                    "open settings restores every persistent pair configuration reference",
                    ref failures);
                Truth(
                    SameManifest(configDiskBefore, Manifest(configPathsBefore)),
                    "open settings restores every production config directory and every ancestor",
                    ref failures);
                // Deletion is limited to a directory inside the temp work directory, so a wrong
                // root never leads to a recursive delete elsewhere.
                if (Directory.Exists(temporaryRoot) && Within(BridgeEnvironment.GetTempWorkDir(), temporaryRoot))
                {
                    Directory.Delete(temporaryRoot, recursive: true);
                }
                Truth(!Directory.Exists(temporaryRoot), "selected process removes its own disposable temporary settings directory", ref failures);
            }
        }

        /// <summary>
        /// Builds a separate SetupPanel with a fresh planner and two sandbox targets in a hidden
        /// host form. It then checks that Save writes terminal configs only for selected targets,
        /// and that no terminal file is touched when nothing is selected.
        /// </summary>
        private static void RunTargetSelection(
            MainForm form, MappingPanel page, Button openButton,
            string temporaryRoot, string configPath, HashSet<string> generated,
            ref int failures)
        {
            var context = form.GetAppContext();
            var targetsBefore = context.DeployTargets;
            var planner = new DeployPlanner();
            var host = new Form
            {
                AutoScaleMode = AutoScaleMode.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = form.Location,
                ClientSize = new Size(Theme.ScaleForDpi(1000), Theme.ScaleForDpi(700))
            };
            // Both using blocks dispose the host and the panel even when an assertion or a dialog
            // throws.
            using (host)
            using (var panel = new SetupPanel(planner, () => new List<InstallTarget>
            {
                Gate(temporaryRoot, configPath, TargetKind.MT4, generated),
                Gate(temporaryRoot, configPath, TargetKind.MT5, generated)
            }))
            {
                try
                {
                    host.Controls.Add(panel);
                    Theme.ApplyThemeRecursive(host);
                    host.Show(form);
                    // Clicks each button whose name has the given prefix and whose caption
                    // matches, then pumps messages so the panel processes the clicks.
                    foreach (var button in Controls(panel).OfType<Button>()
                        .Where(b => b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal)))
                    {
                        if (button.Text == Messages.KF())
                        {
                            button.PerformClick();
                        }
                    }
                    Application.DoEvents();

                    // The MT4 target row is found through its layout table, whose name is a prefix
                    // followed by the target Id, and its single check box unselects it.
                    var uncheckedTarget = planner.DeployTargets.Single(target => target.Kind == TargetKind.MT4);
                    var toggle = Controls(panel).OfType<TableLayoutPanel>()
                        .Single(table => table.Name == Messages.dj() + uncheckedTarget.Id)
                        .Controls.OfType<CheckBox>().Single();
                    var uncheckedPath = BridgeConfig.GetTerminalConfigPath(uncheckedTarget);
                    // The file content before Save is kept, so the assertion can show that the
                    // unselected target's terminal config did not change.
                    var uncheckedBefore = File.ReadAllText(uncheckedPath);
                    toggle.Checked = false;
                    // Points the app context at the planner's list, so Save follows the selection
                    // made in the panel.
                    context.DeployTargets = planner.DeployTargets;
                    var deselected = !uncheckedTarget.Selected;
                    var error = Dialog(form, page, openButton, dialogForm =>
                    {
                        FieldByLabel(page, Messages.Kq()).Text = Messages.BTr();
                        Buttons(dialogForm, Messages.BLM()).PerformClick();
                    });
                    var savedJson = File.ReadAllText(configPath);
                    var checkedTarget = planner.DeployTargets.Single(target => target.Kind == TargetKind.MT5);
                    // Passes when the MT4 file keeps its old content and the MT5 file equals the
                    // newly saved config.
                    Truth(error is null && deselected && savedJson != uncheckedBefore
                        && File.ReadAllText(uncheckedPath) == uncheckedBefore
                        && File.ReadAllText(BridgeConfig.GetTerminalConfigPath(checkedTarget)) == savedJson,
                        Messages.Kf(), ref failures);
                    if (error is not null)
                    {
                        Console.WriteLine(Messages.KG() + error);
                    }

                    // Clears every target row before the refresh, then checks that the model and
                    // the check boxes both report nothing selected.
                    foreach (var box in Controls(panel).OfType<TableLayoutPanel>()
                        .Where(table => table.Name.StartsWith(Messages.dj(), StringComparison.Ordinal))
                        .SelectMany(table => table.Controls.OfType<CheckBox>()))
                    {
                        box.Checked = false;
                    }
                    panel.RefreshTargets(false);
                    Application.DoEvents();
                    context.DeployTargets = planner.DeployTargets;
                    var noneSelected = planner.DeployTargets.All(target => !target.Selected)
                        && Controls(panel).OfType<TableLayoutPanel>()
                            .Where(table => table.Name.StartsWith(Messages.dj(), StringComparison.Ordinal))
                            .SelectMany(table => table.Controls.OfType<CheckBox>())
                            .All(box => !box.Checked);
                    // The content of each terminal config is recorded, so the next Save must
                    // change only the main config and leave all of these files byte-identical.
                    var untouched = planner.DeployTargets
                        .Select(BridgeConfig.GetTerminalConfigPath)
                        .ToDictionary(path => path, path => File.ReadAllText(path));
                    error = Dialog(form, page, openButton, dialogForm =>
                    {
                        FieldByLabel(page, Messages.Kq()).Text = Messages.BTS();
                        Buttons(dialogForm, Messages.BLM()).PerformClick();
                    });
                    Truth(error is null && noneSelected
                        && untouched.All(pair => File.ReadAllText(pair.Key) == pair.Value)
                        && File.ReadAllText(configPath) != savedJson,
                        Messages.Kg(), ref failures);
                    if (error is not null)
                    {
                        Console.WriteLine(Messages.KG() + error);
                    }
                }
                finally
                {
                    // Puts the original target list back before the host closes, even when a
                    // dialog or an assertion throws.
                    context.DeployTargets = targetsBefore;
                    host.Close();
                }
            }
        }

        /// <summary>
        /// Installs through a SetupPanel with three generated sandbox targets, the third
        /// unselected. The check expects the second target's artifact to be written with the
        /// generator text, and no file for the first or third target.
        /// </summary>
        private static void RunArtifactInstall(
            MainForm form,
            string temporaryRoot,
            ref int failures)
        {
            var root = Path.Combine(temporaryRoot, Messages.KH());
            var targets = new List<InstallTarget>();
            foreach (var id in new[] { Messages.Kh(), Messages.KI(), Messages.Ki() })
            {
                var destination = Path.Combine(root, id, Messages.KJ());
                // Throws before any target is built if a destination would leave the sandbox, so
                // the install never writes outside it.
                if (!Within(temporaryRoot, destination))
                {
                    throw new InvalidOperationException(Messages.Kj());
                }

                // The Kind is chosen by id prefix, and only the third id starts unselected. The
                // root and the target directory are both the destination's folder.
                var target = new InstallTarget
                {
                    Id = id,
                    Kind = id.StartsWith(Messages.DF(), StringComparison.Ordinal) ? TargetKind.Custom : TargetKind.Other,
                    DisplayName = id,
                    Available = true,
                    Selected = id != Messages.Ki(),
                    Root = Path.GetDirectoryName(destination),
                    TargetDir = Path.GetDirectoryName(destination)
                };
                target.Artifacts.Add(new ArtifactFile
                {
                    FileName = Messages.KJ(),
                    Destination = destination,
                    Generator = () => Encoding.UTF8.GetBytes(Messages.KK())
                });
                targets.Add(target);
            }

            var planner = new DeployPlanner();
            var host = new Form
            {
                AutoScaleMode = AutoScaleMode.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = form.Location,
                ClientSize = new Size(Theme.ScaleForDpi(1000), Theme.ScaleForDpi(700))
            };
            using (host)
            using (var panel = new SetupPanel(planner, () => targets))
            {
                planner.Owner = form;
                host.Controls.Add(panel);
                Theme.ApplyThemeRecursive(host);
                host.Show(form);
                Application.DoEvents();
                // The install button is found by its control name. Single throws if that name is
                // missing or appears more than once.
                Controls(panel).OfType<Button>().Single(button => button.Name == Messages.BTj()).PerformClick();
                Application.DoEvents();
                Truth(File.Exists(targets[1].Artifacts[0].Destination)
                    && File.ReadAllText(targets[1].Artifacts[0].Destination) == Messages.KK()
                    && !File.Exists(targets[0].Artifacts[0].Destination)
                    && !File.Exists(targets[2].Artifacts[0].Destination)
                    && targets[0].Selected && targets[1].Selected && !targets[2].Selected,
                    Messages.Kk(), ref failures);
                host.Close();
            }
        }

        /// <summary>
        /// Builds an MT4 or MT5 target under the sandbox root whose only artifact is a preset with
        /// a generator. The generator checks the sandbox at the moment it writes, not only when the
        /// target is built.
        /// </summary>
        private static InstallTarget Gate(string temporaryRoot, string configPath, TargetKind kind, HashSet<string> generated)
        {
            var mt5 = kind == TargetKind.MT5;
            var root = Path.Combine(temporaryRoot, mt5 ? Messages.By() : Messages.bB());
            var target = new InstallTarget
            {
                Id = mt5 ? Messages.Kl() : Messages.KL(),
                Kind = kind,
                DisplayName = Messages.KM() + kind,
                Root = root
            };
            target.TargetDir = Path.Combine(root, mt5 ? Messages.ie() : Messages.@if(), Messages.iF());
            target.Available = true;
            target.Selected = true;
            var preset = new ArtifactFile
            {
                FileName = Messages.Km(),
                Destination = App.BridgeConfig.BuildRunArgs(root, mt5)
            };
            preset.Generator = () =>
            {
                // The resolved config path is checked at generation time, so a preset is never
                // produced from production settings even if the override was reset before the
                // install ran.
                if (!Same(BridgeConfig.ResolveConfigPath(), configPath)
                    || !Within(temporaryRoot, preset.Destination)
                    || !Within(temporaryRoot, preset.Destination + Messages.js()))
                {
                    throw new InvalidOperationException(Messages.BTs());
                }

                // HashSet.Add returns true only the first time a destination is seen, so each
                // destination is printed once. The set's final count shows how many distinct
                // presets were generated.
                if (generated.Add(preset.Destination))
                {
                    Console.WriteLine(Messages.BTT() + preset.Destination + Messages.jS() + preset.Destination + Messages.js());
                }

                var settings = BridgeConfig.LoadMergedSettings(false, out var note);
                // The merged load must report the sandbox config as its source, otherwise the
                // preset would be built from other settings.
                if (note == null || !note.Contains(configPath))
                {
                    throw new InvalidOperationException(Messages.BTt());
                }

                if (!mt5)
                {
                    return App.BridgeConfig.SerializeMt5Preset(settings);
                }
                return App.BridgeConfig.SerializeMt4Preset(settings);
            };
            target.Artifacts.Add(preset);
            return target;
        }

        /// <summary>
        /// Returns null when the embedded text parses to something other than a JSON object.
        /// </summary>
        private static JsonObject? Fixture()
            => JsonNode.Parse(Messages.KN()) as JsonObject;

        /// <summary>
        /// Opens the dialog through the button and runs the action inside its modal loop, returning
        /// null on success or the exception text. The dialog is always closed, so PerformClick
        /// returns.
        /// </summary>
        private static string? Dialog(MainForm form, MappingPanel page, Button openButton, Action<Form> action)
        {
            // The error starts as a non-null message, so a dialog that never became visible is
            // reported as an error instead of passing silently.
            string? error = Messages.Kn();
            form.BeginInvoke(new Action(() =>
            {
                var dialog = page.SelectedRole().FindForm();
                try
                {
                    if (dialog is null || dialog == form || !dialog.Visible)
                    {
                        return;
                    }

                    action(dialog);
                    error = null;
                }
                catch (Exception exception)
                {
                    error = exception.ToString();
                }
                finally
                {
                    if (dialog is not null && dialog != form && dialog.Visible)
                    {
                        dialog.Close();
                    }
                }
            }));
            openButton.PerformClick();
            Application.DoEvents();
            return error;
        }

        /// <summary>
        /// Single throws when the caption is missing or shared by more than one button, so each
        /// caption used here must be unique in the dialog.
        /// </summary>
        private static Button Buttons(Form form, string caption)
            => Controls(form).OfType<Button>().Single(button => button.Text == caption);

        private static TextBox FieldByLabel(MappingPanel page, string caption)
        {
            // The role control's parent is the layout table of the connection editor. Each field
            // is the text box in column 1 on the row of its label.
            var table = (TableLayoutPanel)page.SelectedRole().Parent!;
            var label = table.Controls.OfType<Label>().Single(candidate => candidate.Text == caption);
            return Cell<TextBox>(table, 1, table.GetRow(label));
        }

        private static T Cell<T>(TableLayoutPanel table, int column, int row) where T : Control
        {
            // SingleOrDefault throws when two controls share the cell. The null case is turned
            // into an exception naming the type, column and row.
            var control = table.Controls.OfType<T>()
                .SingleOrDefault(candidate => table.GetColumn(candidate) == column && table.GetRow(candidate) == row);
            if (control is null)
            {
                throw new InvalidOperationException(Messages.KO() + typeof(T).Name + Messages.Ko() + column + Messages.BE() + row);
            }
            return control;
        }

        private static Dictionary<TextBox, string> Fields(MappingPanel page, ProxyConfig conn)
        {
            // Formats numbers with the invariant culture, so 43211 becomes "43211" with no group
            // separator whatever the current culture is.
            return new Dictionary<TextBox, string>
            {
                { FieldByLabel(page, Messages.KP()), conn.UpstreamPort.ToString(CultureInfo.InvariantCulture) },
                { FieldByLabel(page, Messages.Kp()), conn.DownstreamPort.ToString(CultureInfo.InvariantCulture) },
                { FieldByLabel(page, Messages.KQ()), conn.HttpPort.ToString(CultureInfo.InvariantCulture) },
                { FieldByLabel(page, Messages.Kq()), conn.ClientId },
                { FieldByLabel(page, Messages.KR()), conn.Magic.ToString(CultureInfo.InvariantCulture) }
            };
        }

        private static void Fill(MappingPanel page, ProxyConfig conn)
        {
            // Index 1 is chosen when the role equals the compared value and index 0 otherwise.
            // ShowsConn uses the same mapping.
            page.SelectedRole().SelectedIndex = conn.Role == Messages.Jd() ? 1 : 0;
            foreach (var pair in Fields(page, conn))
            {
                pair.Key.Text = pair.Value;
            }
            var dryRun = page.SelectedRole().Parent!.Controls.OfType<CheckBox>().Single();
            // A disabled dry-run box keeps its state, so filling a locked form never changes it.
            if (dryRun.Enabled)
            {
                dryRun.Checked = conn.DryRun;
            }
        }

        private static bool ShowsConn(MappingPanel page, ProxyConfig conn)
        {
            // Unlike Fill, this also requires the dry-run box to match when it is disabled, so a
            // locked box must already show the expected value.
            return page.SelectedRole().SelectedIndex == (conn.Role == Messages.Jd() ? 1 : 0)
                && Fields(page, conn).All(pair => pair.Key.Text == pair.Value)
                && page.SelectedRole().Parent!.Controls.OfType<CheckBox>().Single().Checked == conn.DryRun;
        }

        private static ProxyConfig Demo()
            => new ProxyConfig
            {
                Role = Messages.ic(),
                UpstreamPort = 43311, DownstreamPort = 43312, HttpPort = 43313,
                ClientId = Messages.Kr(),
                Magic = 2026102088L,
                DryRun = true
            };

        private static void FillEntries(EntryGrid list, IEnumerable<VolumeRule> entries)
        {
            // Rows are the distinct sorted row numbers of the grid's text boxes, so the number of
            // entries must match the grid's existing row count. The method refuses rather than
            // adding or removing rows.
            var table = list.Controls.OfType<TableLayoutPanel>().Single();
            var rows = table.Controls.OfType<TextBox>()
                .Select(box => table.GetRow(box))
                .Distinct()
                .OrderBy(row => row)
                .ToArray();
            var values = entries.ToArray();
            if (rows.Length != values.Length)
            {
                throw new InvalidOperationException(Messages.KS());
            }

            for (var index = 0; index < rows.Length; index++)
            {
                var row = rows[index];
                // Column 0 holds the Enabled check box. The five text values go to columns 1, 3,
                // 4, 5 and 6 in order, and column 2 is never written.
                Cell<CheckBox>(table, 0, row).Checked = values[index].Enabled;
                var texts = new[]
                {
                    values[index].Atas, values[index].Infix,
                    values[index].Ratio.ToString(CultureInfo.InvariantCulture),
                    values[index].Suffix, values[index].Note
                };
                var columns = new[] { 1, 3, 4, 5, 6 };
                for (var column = 0; column < columns.Length; column++)
                {
                    Cell<TextBox>(table, columns[column], row).Text = texts[column];
                }
            }
        }

        private static bool SameConn(ProxyConfig? actual, ProxyConfig expected)
        {
            return actual != null
                && actual.Role == expected.Role
                && actual.UpstreamPort == expected.UpstreamPort
                && actual.DownstreamPort == expected.DownstreamPort
                && actual.HttpPort == expected.HttpPort
                && actual.ClientId == expected.ClientId
                && actual.Magic == expected.Magic
                && actual.DryRun == expected.DryRun;
        }

        /// <summary>
        /// Applies the JSON to a fresh connection, then reads the downstream and HTTP ports
        /// directly from nested keys in the JSON before the comparison. GetValue&lt;int&gt; throws
        /// if those nodes are missing or not numbers.
        /// </summary>
        private static bool SameConn(JsonObject json, ProxyConfig expected)
        {
            var conn = new ProxyConfig();
            BridgeConfig.ApplySettings(json, conn, new List<VolumeRule>());
            conn.DownstreamPort = json[Messages.g()]![Messages.Je()]![Messages.iX()]!.GetValue<int>();
            conn.HttpPort = json[Messages.g()]![Messages.hZ()]![Messages.iX()]!.GetValue<int>();
            return SameConn(conn, expected);
        }

        private static bool SameRules(IEnumerable<VolumeRule>? actual, IEnumerable<VolumeRule> expected)
        {
            // Each rule becomes one joined string. Decimal keeps its scale, so 1.5m and 1.50m give
            // "1.5" and "1.50" and do not match.
            Func<VolumeRule, string> key = rule => string.Join(
                Messages.ab(),
                rule.Enabled,
                rule.Atas,
                rule.Infix,
                rule.Ratio.ToString(CultureInfo.InvariantCulture),
                rule.Suffix,
                rule.Note);
            // SequenceEqual means the order and count of rules matter, not only the set of rules.
            return actual != null && actual.Select(key).SequenceEqual(expected.Select(key));
        }

        private static bool SameRules(JsonObject json, IEnumerable<VolumeRule> expected)
        {
            var rules = new List<VolumeRule>();
            BridgeConfig.ApplySettings(json, new ProxyConfig(), rules);
            return SameRules(rules, expected);
        }

        /// <summary>
        /// Checks that ten dotted paths have identical JSON in the fixture and the saved file, and
        /// that every fixture symbol has exactly one saved match by key field with five equal
        /// fields. A path that is missing, or null, on either side fails.
        /// </summary>
        private static bool TakeProfitIsHidden(JsonObject fixture, JsonObject saved)
        {
            foreach (var key in new[]
            {
                Messages.Ks(), Messages.KT(), Messages.iG(), Messages.Kt(), Messages.KU(),
                Messages.Ku(), Messages.KV(), Messages.Kv(), Messages.KW(), Messages.Kw()
            })
            {
                JsonNode? before = fixture;
                JsonNode? after = saved;
                foreach (var part in key.Split('.'))
                {
                    // Walks one path segment at a time. The null-conditional stops at the first
                    // missing segment instead of throwing.
                    before = before?[part];
                    after = after?[part];
                }
                if (before == null || after == null || before.ToJsonString() != after.ToJsonString())
                {
                    return false;
                }
            }

            if (saved[Messages.k()] is not JsonArray symbols)
            {
                return false;
            }

            foreach (var node in (JsonArray)fixture[Messages.k()]!)
            {
                var symbol = (JsonObject)node!;
                // SingleOrDefault throws when two saved symbols share the key. An unmatched symbol
                // returns false below.
                var match = symbols.OfType<JsonObject>()
                    .SingleOrDefault(other => other[Messages.DE()]?.ToString() == symbol[Messages.DE()]?.ToString());
                if (match == null)
                {
                    return false;
                }

                foreach (var field in new[] { Messages.Jn(), Messages.Jo(), Messages.Jp(), Messages.JM(), Messages.Ks() })
                {
                    // A field missing on both sides gives null on both sides and counts as equal.
                    // It fails only when one side has the field.
                    if (symbol[field]?.ToJsonString() != match[field]?.ToJsonString())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool Preset(InstallTarget target, ProxyConfig conn)
        {
            // Requires exactly one generator artifact per target, which Gate provides.
            var preset = target.Artifacts.Single(artifact => artifact.HasGenerator());
            if (!File.Exists(preset.Destination) || ArtifactInstaller.ReadVersionMarker(preset.Destination) != Messages.KX())
            {
                return false;
            }

            var values = App.BridgeConfig.ParseIniBytes(File.ReadAllBytes(preset.Destination));
            // The magic number and the dry-run flag are checked for both kinds. The remaining keys
            // depend on the target kind.
            if (values[Messages.Kx()] != conn.Magic.ToString(CultureInfo.InvariantCulture)
                || values[Messages.KY()] != (conn.DryRun ? Messages.N() : Messages.i()))
            {
                return false;
            }

            if (target.Kind != TargetKind.MT5)
            {
                // A non-MT5 preset must hold one value made of a prefix and the HTTP port, plus a
                // fixed value. An MT5 preset must hold the downstream port.
                return values[Messages.Ky()] == Messages.KZ() + conn.HttpPort.ToString(CultureInfo.InvariantCulture)
                    && values[Messages.Kz()] == Messages.kA();
            }
            return values[Messages.ka()] == conn.DownstreamPort.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists the resolved config, its cached copy, each target's terminal config, the MT4/MT5
        /// run-args path and each preset destination. It runs lazily, so callers materialize it
        /// before redirecting paths.
        /// </summary>
        private static IEnumerable<string> ConfigPaths(DeployPlanner context)
        {
            yield return BridgeConfig.ResolveConfigPath();
            yield return Path.Combine(BridgeEnvironment.GetCacheDir(), Messages.iE());
            foreach (var target in context.DeployTargets)
            {
                var terminalConfig = BridgeConfig.GetTerminalConfigPath(target);
                if (terminalConfig != null)
                {
                    yield return terminalConfig;
                }

                if (target.Kind == TargetKind.MT4 || target.Kind == TargetKind.MT5)
                {
                    yield return App.BridgeConfig.BuildRunArgs(target.Root, target.Kind == TargetKind.MT5);
                }

                foreach (var artifact in target.Artifacts)
                {
                    if (artifact.FileName == Messages.Km())
                    {
                        yield return artifact.Destination;
                    }
                }
            }
        }

        private static Dictionary<string, string> Manifest(IEnumerable<string> paths)
        {
            var manifest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Empty paths are dropped and duplicates are removed ignoring case, so two spellings
            // of the same file produce one entry.
            foreach (var path in paths.Where(path => !string.IsNullOrEmpty(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var file in new[] { path, path + Messages.js() })
                {
                    // An entry is recorded for a missing file too, so a file created later changes
                    // the manifest. Hash plus write ticks also catches a rewrite with the same
                    // content.
                    manifest[file] = File.Exists(file)
                        ? EmbeddedResources.ComputeFileSha256(file) + Messages.cJ() + File.GetLastWriteTimeUtc(file).Ticks
                        : Messages.kB();
                }

                var directory = Path.GetDirectoryName(path);
                if (Directory.Exists(directory))
                {
                    // Backup files that match the name pattern in the same directory are included,
                    // so a new or changed backup also breaks the comparison.
                    foreach (var backup in Directory.GetFiles(directory!, Path.GetFileName(path) + Messages.id()))
                    {
                        manifest[backup] = EmbeddedResources.ComputeFileSha256(backup) + Messages.cJ() + File.GetLastWriteTimeUtc(backup).Ticks;
                    }
                }
            }
            return manifest;
        }

        private static bool SameManifest(Dictionary<string, string>? before, Dictionary<string, string> after)
        {
            // Equal counts plus a matching value for every key from before amount to two equal
            // dictionaries. A null before value never matches.
            return before != null
                && before.Count == after.Count
                && before.All(pair => after.TryGetValue(pair.Key, out var value) && value == pair.Value);
        }

        /// <summary>
        /// Paths are normalized before comparing and case is ignored, so relative and absolute
        /// spellings of the same file compare equal.
        /// </summary>
        private static bool Same(string left, string right)
            => string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

        private static bool Within(string root, string path)
        {
            // The trailing separator stops a sibling name from matching: with root C:\tmp\a, the
            // path C:\tmp\ab is outside. The root itself is also outside, since it lacks the
            // trailing separator.
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Captures references, static settings and the text, check and scroll state of the page,
        /// and returns a closure that puts them all back. References are restored as the same
        /// objects, and list contents are copied so they can be refilled.
        /// </summary>
        private static Action Snapshot(MainForm form)
        {
            var context = form.GetAppContext();
            var targets = context.DeployTargets;
            var conn = context.Conn;
            var symbols = context.Symbols;
            var warnings = context.ConfigWarnings;
            // The warnings list is stored both as a reference and as a copy of its contents. The
            // restore assigns the original list back and refills it, because code elsewhere may
            // have changed its items.
            var warningValues = warnings.ToArray();
            var source = context.ConfigSourceNote;
            var fingerprint = context.ConfigFingerprint;
            var path = context.ConfigPath;
            var pathOverride = BridgeConfig.AtasConfigPathOverrideForDiagnostics;
            var status = form.StatusText();
            var logOverride = BridgeEnvironment.LogDirOverride;
            var maxMb = AppLogger.MaxFileMb;
            var keepFiles = AppLogger.KeepFiles;
            var keepDays = AppLogger.KeepDays;
            var level = AppLogger.MinLevel;
            var relayLevel = AtasBridgeRelay.Log.MinLevel;
            var inertWarnings = BridgeConfig.LastInertValueWarnings.ToArray();
            var page = form.SymbolsPage();
            var role = page.SelectedRole();
            var roleIndex = role.SelectedIndex;
            var fields = Controls(role.Parent!).OfType<TextBox>()
                .ToDictionary(box => box, box => box.Text);
            var checks = Controls(page).Concat(Controls(role.Parent!)).OfType<CheckBox>().Distinct()
                .ToDictionary(box => box, box => box.Checked);
            var labels = Controls(page).OfType<Label>()
                .ToDictionary(label => label, label => label.Text);
            var report = Controls(page).OfType<RichTextBox>().Single();
            var reportRtf = report.Rtf;
            var list = Controls(page).OfType<EntryGrid>().Single();
            var entries = list.GetEntries();
            var table = list.Controls.OfType<TableLayoutPanel>().Single();
            // The raw grid text is keyed by column and row rather than by control, so it can be
            // reapplied after SetEntries rebuilds the grid.
            var rawMapping = table.Controls.OfType<TextBox>()
                .ToDictionary(box => new Point(table.GetColumn(box), table.GetRow(box)), box => box.Text);
            var scrolls = Controls(page).OfType<ScrollableControl>().Where(scroll => scroll.AutoScroll)
                .ToDictionary(scroll => scroll, scroll => scroll.AutoScrollPosition);

            return () =>
            {
                context.DeployTargets = targets;
                context.Conn = conn;
                context.Symbols = symbols;
                context.ConfigSourceNote = source;
                context.ConfigFingerprint = fingerprint;
                context.ConfigPath = path;
                context.ConfigWarnings = warnings;
                warnings.Clear();
                warnings.AddRange(warningValues);
                BridgeConfig.AtasConfigPathOverrideForDiagnostics = pathOverride;
                AppLogger.MaxFileMb = maxMb;
                AppLogger.KeepFiles = keepFiles;
                AppLogger.KeepDays = keepDays;
                AppLogger.MinLevel = level;
                AtasBridgeRelay.Log.MinLevel = relayLevel;
                BridgeEnvironment.LogDirOverride = logOverride;
                BridgeConfig.LastInertValueWarnings.Clear();
                BridgeConfig.LastInertValueWarnings.AddRange(inertWarnings);
                // Entries are set first because that can rebuild the grid. The table is fetched
                // again afterwards, and a change in the number of text boxes aborts before the raw
                // text is written into the wrong cells.
                list.SetEntries(entries);
                var current = list.Controls.OfType<TableLayoutPanel>().Single();
                if (current.Controls.OfType<TextBox>().Count() != rawMapping.Count)
                {
                    throw new InvalidOperationException(Messages.BTL());
                }
                foreach (var pair in rawMapping)
                {
                    Cell<TextBox>(current, pair.Key.X, pair.Key.Y).Text = pair.Value;
                }
                role.SelectedIndex = roleIndex;
                foreach (var pair in fields)
                {
                    pair.Key.Text = pair.Value;
                }
                // Controls that have been disposed since the snapshot are skipped, because setting
                // them would throw.
                foreach (var pair in checks)
                {
                    if (!pair.Key.IsDisposed)
                    {
                        pair.Key.Checked = pair.Value;
                    }
                }
                foreach (var pair in labels)
                {
                    if (!pair.Key.IsDisposed)
                    {
                        pair.Key.Text = pair.Value;
                    }
                }
                report.Rtf = reportRtf;
                foreach (var pair in scrolls)
                {
                    // AutoScrollPosition reads back negative offsets but takes positive ones when
                    // set, so the stored values are negated to scroll back to the same place.
                    pair.Key.AutoScrollPosition = new Point(-pair.Value.X, -pair.Value.Y);
                }
                form.ReloadRunState();
                form.SetStatusText(status);
            };
        }

        /// <summary>
        /// A failing restore is counted as one failure and printed, instead of stopping the cleanup
        /// or the assertions that follow it.
        /// </summary>
        private static void Restore(Action restore, ref int failures)
        {
            try
            {
                restore();
            }
            catch (Exception error)
            {
                Truth(false, Messages.kb(), ref failures);
                Console.WriteLine(error.ToString());
            }
        }

        /// <summary>
        /// In the dialog, changes the role, the recorded editors and the summary label, then clicks
        /// reload. Passes when all of them go back to their earlier values and the config file
        /// bytes are unchanged.
        /// </summary>
        private static void RunReloadDiscards(
            MainForm form, MappingPanel page, Button openButton,
            Dictionary<Control, string> values, string configBefore, ref int failures)
        {
            var role = page.SelectedRole();
            var roleBefore = role.SelectedIndex;
            var reloaded = false;
            form.BeginInvoke(new Action(() =>
            {
                var dialog = role.FindForm();
                try
                {
                    if (dialog is null || dialog == form || !dialog.Visible)
                    {
                        return;
                    }

                    var summary = Controls(dialog).OfType<Label>().FirstOrDefault(label => label.Text.Contains(Messages.BTK()));
                    var summaryText = summary?.Text;
                    role.SelectedIndex = roleBefore == 0 ? 1 : 0;
                    foreach (var editor in values.Keys)
                    {
                        editor.Text = Messages.BTl();
                    }
                    if (summary is not null)
                    {
                        summary.Text = Messages.BTM();
                    }

                    var reload = Controls(dialog).OfType<Button>().FirstOrDefault(button => button.Text == Messages.BLi());
                    if (reload is null)
                    {
                        return;
                    }

                    reload.PerformClick();
                    Application.DoEvents();
                    // The summary must have existed and must show its original text again, which
                    // proves that reload redraws the summary as well as the editors.
                    reloaded = summaryText is not null && summary!.Text == summaryText
                        && role.SelectedIndex == roleBefore
                        && values.All(pair => pair.Key.Text == pair.Value);
                }
                finally
                {
                    // Closes without checking Visible, so a dialog that was hidden still ends the
                    // modal call.
                    if (dialog is not null && dialog != form)
                    {
                        dialog.Close();
                    }
                }
            }));
            openButton.PerformClick();
            Truth(reloaded && configBefore == Snapshot(), Messages.kC(), ref failures);
        }

        /// <summary>
        /// Reopens the dialog after the cancel scenario. The editors must still show the original
        /// values, and edits followed by a plain Close must be reverted.
        /// </summary>
        private static void RunReopenAfterCancel(
            MainForm form, MappingPanel page, Button openButton,
            Dictionary<Control, string> values, string configBefore, ref int failures)
        {
            var role = page.SelectedRole();
            var roleBefore = role.SelectedIndex;
            var reopened = false;
            string? error = null;
            form.BeginInvoke(new Action(() =>
            {
                var dialog = role.FindForm();
                try
                {
                    // Also checks that no recorded editor was disposed, because the dialog must
                    // reuse the same controls across openings.
                    reopened = dialog is not null && dialog != form && role.Visible
                        && values.All(pair => !pair.Key.IsDisposed && pair.Key.Text == pair.Value);
                    if (!reopened)
                    {
                        return;
                    }

                    role.SelectedIndex = roleBefore == 0 ? 1 : 0;
                    foreach (var editor in values.Keys)
                    {
                        editor.Text = Messages.BTo();
                    }
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                }
                finally
                {
                    if (dialog is not null && dialog != form)
                    {
                        dialog.Close();
                    }
                }
            }));
            openButton.PerformClick();
            Application.DoEvents();
            Truth(reopened && error is null && role.SelectedIndex == roleBefore
                && values.All(pair => !pair.Key.IsDisposed && pair.Key.Text == pair.Value)
                && configBefore == Snapshot(),
                Messages.kc(), ref failures);
            // The page report text must match the result text once the dialog is closed and the
            // editor is back on the page.
            Truth(Controls(page).OfType<RichTextBox>().Any(report => !report.IsDisposed && report.Text == page.GetResultText()),
                Messages.kD(), ref failures);
        }

        /// <summary>
        /// Opens the dialog six times, in both themes and three window sizes. Each time it
        /// lengthens the issue label, shrinks the dialog slightly and checks fit, wrapping,
        /// background colour and that the report can be scrolled fully into view.
        /// </summary>
        private static void Popups(
            MainForm form, MappingPanel page, Button openButton, ref int failures)
        {
            var bounds = form.Bounds;
            var dark = Theme.IsDarkMode();
            // Bytes read before the theme changes are written back in the finally block, together
            // with the original bounds and theme.
            var cached = LayoutChecks.LoadCachedBytes();
            try
            {
                foreach (var enabled in new[] { true, false })
                {
                    form.ApplyTheme(enabled);
                    foreach (var size in new[]
                    {
                        new Size(1024, 620), new Size(1150, 772), new Size(1440, 900)
                    })
                    {
                        form.Size = size;
                        Application.DoEvents();
                        var opened = false;
                        var fits = false;
                        var reachedEnd = false;
                        var detail = Messages.c();
                        form.BeginInvoke(new Action(() =>
                        {
                            var dialog = page.SelectedRole().FindForm();
                            try
                            {
                                opened = dialog is not null && dialog != form && dialog.Visible;
                                if (!opened)
                                {
                                    return;
                                }

                                Application.DoEvents();
                                var issue = Controls(dialog!).OfType<Label>().FirstOrDefault(label =>
                                    label.Text.Contains(Messages.BTK()));
                                if (issue is not null)
                                {
                                    // Lengthening the label with 32 repeated segments and reducing
                                    // the height by a scaled 4 pixels forces a relayout under
                                    // pressure. The checks then run on the wrapped result.
                                    issue.Text = Messages.BTP() +
                                        string.Concat(Enumerable.Repeat(Messages.BTp(), 32)) +
                                        Messages.BTQ();
                                    dialog!.ClientSize = new Size(
                                        dialog.ClientSize.Width,
                                        dialog.ClientSize.Height - Theme.ScaleForDpi(4));
                                    Application.DoEvents();
                                }

                                // Controls yields the root first, so the dialog itself is among
                                // the visible controls checked.
                                var roots = Controls(dialog!)
                                    .Where(root => root.Visible)
                                    .ToArray();
                                fits = issue is not null && roots.All(inside) &&
                                    roots.All(wrapped) &&
                                    dialog!.BackColor.ToArgb() == Theme.Background().ToArgb();
                                var report = roots.OfType<RichTextBox>().FirstOrDefault();
                                var viewport = roots.OfType<Panel>()
                                    .FirstOrDefault(panel => panel.AutoScroll);
                                if (viewport is not null && report is not null)
                                {
                                    viewport.ScrollControlIntoView(report);
                                    Application.DoEvents();
                                    var reportBottom = viewport.PointToClient(report.PointToScreen(
                                        new Point(0, report.Height))).Y;
                                    // The report's bottom edge, mapped into viewport coordinates,
                                    // may be at most 2 pixels past the viewport's client height
                                    // after scrolling.
                                    reachedEnd = reportBottom <= viewport.ClientSize.Height + 2;
                                }

                                detail = Messages.BTq() + dialog!.ClientSize.Width +
                                    Messages.dE() + dialog.ClientSize.Height +
                                    Messages.BTC() + roots.Length +
                                    Messages.BTR() + reachedEnd;
                                if (!fits)
                                {
                                    // Lists each control that failed the inside or wrapped check,
                                    // by type name and text, to show which part broke the layout.
                                    detail += Messages.Es() + string.Join(Messages.BE(), roots
                                        .Where(root => !inside(root) || !wrapped(root))
                                        .Select(root => root.GetType().Name + Messages.cJ() + root.Text)) + Messages.cd();
                                }
                            }
                            catch (Exception error)
                            {
                                detail = error.GetType().Name + Messages.ad() + error.Message;
                            }
                            finally
                            {
                                if (dialog is not null && dialog != form)
                                {
                                    dialog.Close();
                                }
                            }
                        }));
                        openButton.PerformClick();
                        Truth(opened && fits && reachedEnd, Messages.kd() +
                            (enabled ? Messages.ke() : Messages.kE()) +
                            size.Width + Messages.dE() + size.Height +
                            detail, ref failures);
                    }
                }
            }
            finally
            {
                form.Bounds = bounds;
                form.ApplyTheme(dark);
                LayoutChecks.SaveCachedBytes(cached);
            }
        }

        /// <summary>
        /// Passes forms and controls without a parent. Inside a scrolling parent only the width
        /// must fit, since height can scroll. Elsewhere all four edges must be within the parent's
        /// client area, with 2 pixels of tolerance.
        /// </summary>
        private static bool inside(Control control)
        {
            if (control.Parent is null || control is Form)
            {
                return true;
            }

            if (control.Parent is ScrollableControl scroller && scroller.AutoScroll)
            {
                return control.Width <= scroller.ClientSize.Width + 2;
            }

            return control.Left >= -2 && control.Top >= -2 &&
                control.Right <= control.Parent.ClientSize.Width + 2 &&
                control.Bottom <= control.Parent.ClientSize.Height + 2;
        }

        /// <summary>
        /// Only labels, check boxes and buttons are measured. The text must fit the control's
        /// height: word-wrapped for labels and check boxes, a single line for buttons.
        /// </summary>
        internal static bool wrapped(Control control)
        {
            if (control is not (Label or CheckBox or Button))
            {
                return true;
            }
            var width = control.ClientSize.Width - control.Padding.Horizontal;
            if (control is CheckBox)
            {
                // A check box loses the width of the check glyph plus a scaled 8 pixels, leaving
                // the width its text can actually use.
                width -= SystemInformation.MenuCheckSize.Width + Theme.ScaleForDpi(8);
            }
            var flags = TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl |
                TextFormatFlags.NoPrefix;
            flags |= control is Button ? TextFormatFlags.SingleLine :
                TextFormatFlags.WordBreak;
            // Math.Max keeps the measuring width at 1 or more when padding leaves no room, and an
            // unbounded height lets the wrapped text report its full height.
            var text = TextRenderer.MeasureText(control.Text, control.Font,
                new Size(Math.Max(1, width), int.MaxValue), flags);
            return text.Height <= control.ClientSize.Height -
                control.Padding.Vertical + 2;
        }

        /// <summary>
        /// Returns the Base64 of the resolved config file, or a marker string when the file does
        /// not exist, so a missing file and an unchanged file can both be compared with string
        /// equality.
        /// </summary>
        private static string Snapshot()
            => File.Exists(BridgeConfig.ResolveConfigPath()) ?
                Convert.ToBase64String(File.ReadAllBytes(BridgeConfig.ResolveConfigPath())) : Messages.kB();

        private static bool Contains(Control root, Control candidate)
            => Controls(root).Contains(candidate);

        /// <summary>
        /// Walks the tree depth-first, parent before children, including the root. It runs lazily
        /// over the live collections, so callers materialize the result before changing the tree.
        /// </summary>
        private static IEnumerable<Control> Controls(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
            {
                foreach (var control in Controls(child))
                {
                    yield return control;
                }
            }
        }

        /// <summary>
        /// Prints every result with a pass or fail prefix. Only failures increase the shared
        /// counter.
        /// </summary>
        private static void Truth(bool ok, string message, ref int failures)
        {
            if (!ok)
            {
                failures++;
            }

            Console.WriteLine((ok ? Messages.ae() : Messages.aE()) + message);
        }
    }
}
