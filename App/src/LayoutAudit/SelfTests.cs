/*
 * Runs UI self-checks against the main window and against throwaway probe forms. Each sub-check
 * builds controls or data, pumps the message loop with Application.DoEvents or Refresh so layout
 * settles, and then measures bounds, colors, accessible text or rendered pixels. Every result goes
 * through Check, which prints a pass or fail line to the console and adds to a failure counter
 * passed by ref. RunWindowLayoutChecks is the entry point: it drives the main form, restores its
 * size and accept mode, probes a standalone channel list, then calls the other checks in a fixed
 * order. Checks that change shared state put it back in finally blocks, so later checks start from
 * a known state.
 */
using System.Linq;
using App;
using Licensing;

namespace LayoutAudit;

/// <summary>
/// Holds no fields; all state travels through the MainForm argument, the probe forms each check
/// creates, and the ref failure counter.
/// </summary>
internal static class SelfTests
{
    /// <summary>
    /// Adds one to failures for each failed check and never resets it, so callers can sum several
    /// runs. The main form must already be able to lay out, because sizes and positions are read
    /// straight after DoEvents.
    /// </summary>
    internal static void RunWindowLayoutChecks(MainForm main, ref int failures)
    {
        // Saved so the finally block can put the window back at its original size even if a lookup
        // below throws.
        var savedSize = main.ClientSize;

        try
        {
            // Uses a fixed DPI-scaled client size so that the thresholds below, which are scaled
            // the same way, compare like with like on any display scale.
            main.ClientSize = new(Theme.ScaleForDpi(1200), Theme.ScaleForDpi(788));
            main.ShowSection(0);
            main.RunPanel().SelectAcceptMode(Resources.Messages.dz());
            // Lets pending layout and paint messages run so that the bounds and texts read next
            // reflect the new size and the selected mode.
            global::System.Windows.Forms.Application.DoEvents();
            // Single throws if no radio button or more than one matches. That aborts the method
            // instead of counting a failure, but the finally block still restores the window.
            var modeRadio = Descendants(main.RunPanel()).OfType<global::System.Windows.Forms.RadioButton>()
                .Single(radio => (radio.Text == Resources.Messages.EA()));
            var modeLabel = Descendants(main).OfType<global::System.Windows.Forms.Label>()
                .Single(label => (label.Name == Resources.Messages.gg()));
            Check(modeLabel.Text.Contains(Resources.Messages.EA()) && !modeLabel.Text.Contains(Resources.Messages.bc()), (Resources.Messages.Ea() + modeLabel.Text + Resources.Messages.cd()), ref failures);
            // Three Parent hops from the radio button are taken as the card container. If the
            // nesting depth changes, the height check measures a different control or hits a null
            // parent.
            var modeCard = modeRadio.Parent.Parent.Parent;
            Check((modeCard.Height <= Theme.ScaleForDpi(72)), (Resources.Messages.EB() + modeCard.Height + Resources.Messages.Eb() + Theme.ScaleForDpi(72)), ref failures);
            // Every radio button sharing modeRadio's parent must use button appearance. The set
            // always includes modeRadio itself, so All is never vacuously true here.
            Check(Descendants(main.RunPanel()).OfType<global::System.Windows.Forms.RadioButton>().Where(radio => (radio.Parent == modeRadio.Parent)).All(radio => radio.Appearance == global::System.Windows.Forms.Appearance.Button), (Resources.Messages.EC()), ref failures);
            // FirstOrDefault keeps a missing label from throwing, so its absence shows up as a
            // counted failure on the next line.
            var footerLabel = Descendants(main.RunPanel()).OfType<global::System.Windows.Forms.Label>().FirstOrDefault(label => (label.Text == Resources.Messages.aTp()));
            // Maps the label's bottom-left corner through screen coordinates into main-form client
            // coordinates. It requires a scaled 34-pixel margin below it; at 100% scale with a
            // client height of 788, the label's bottom must be above y = 754.
            Check(footerLabel != null && (footerLabel.Visible) && (main.PointToClient(footerLabel.PointToScreen(new(0, footerLabel.Height))).Y < (main.ClientSize.Height - Theme.ScaleForDpi(34))), (Resources.Messages.Ec()), ref failures);
        }
        finally
        {
            // Runs whether or not the checks threw, so the accept mode and size changed above
            // never leak into the checks that follow.
            main.RunPanel().SelectAcceptMode(Resources.Messages.ED());
            main.ClientSize = savedSize;
            global::System.Windows.Forms.Application.DoEvents();
        }

        // The probe form opens at the main window's location and stays out of the taskbar. The two
        // using blocks dispose both the form and the panel when the probe ends.
        using (var probeForm = new global::System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual,
            Location = main.Location,
            ClientSize = new(Theme.ScaleForDpi(900), Theme.ScaleForDpi(420))
        })
        using (var channels = new ChannelListPanel { Dock = global::System.Windows.Forms.DockStyle.Top })
        {
            probeForm.Controls.Add(channels);
            // Fills one snapshot through its setters; the value given to the first string setter
            // is matched again inside the click callback below.
            var account = new AccountSnapshot();
            account.A(Resources.Messages.Ed());
            account.a(Resources.Messages.By());
            account.A(true);
            account.a(true);
            account.A((long?)12345678L);
            account.C(Resources.Messages.EE());
            account.b(Resources.Messages.cs());
            account.c(Resources.Messages.bA());
            account.B(true);
            account.A(global::System.DateTime.UtcNow);
            // The row collection is a one-element collection expression; the three flags are
            // passed as they stand.
            channels.ApplyRows([account], true, true, false);

            // The form must be shown so that handles exist and layout has run before any controls
            // are searched or measured.
            probeForm.Show();
            global::System.Windows.Forms.Application.DoEvents();
            // Finds the add button by accessible name, requiring two fragments in it. The null
            // test guards buttons that have no accessible name.
            var addButton = Descendants(channels).OfType<global::System.Windows.Forms.Button>().FirstOrDefault(button => button.AccessibleName != null && button.AccessibleName.Contains(Resources.Messages.By()) && button.AccessibleName.Contains(Resources.Messages.BQK()));
            // The button passes only at a scaled width of at least 250 and a scaled height of at
            // least 70; a missing button counts as not fitting.
            var buttonFits = (addButton != null && ((addButton.Width) >= Theme.ScaleForDpi(250) && !((addButton.Height < Theme.ScaleForDpi(70)))));
            // The failure text carries the button's bounds, or a fallback string when no button
            // was found.
            Check((buttonFits), Resources.Messages.Ee() + (addButton?.Bounds.ToString() ?? Resources.Messages.l()), ref failures);

            // The click test runs only when the button exists and fits, so a null addButton is
            // never dereferenced.
            if (buttonFits)
            {
                var requested = 0;

                // The callback counts only rows whose A() equals the value given to the snapshot's
                // first string setter, so a request for some other row does not count.
                channels.AddAccountRequested(row =>
                {
                    if (row.A() == Resources.Messages.Ed())
                    {
                        requested++;
                    }
                });

                addButton.Focus();
                // Captured before the click to prove that focus was accepted and that no request
                // had fired yet.
                var focusedBeforeClick = (requested == 0 && addButton.Focused);
                // PerformClick raises Click synchronously, so the check passes only if exactly one
                // matching request arrived during this call.
                addButton.PerformClick();
                Check((focusedBeforeClick && requested == 1), Resources.Messages.EF() + requested, ref failures);
            }

            probeForm.Close();
        }

        // The first four of these checks build their own probe forms; the last three work on the
        // main form and rely on the state restored above.
        CheckChannelStateColor(ref failures);
        CheckChannelRowBorders(ref failures);
        CheckChannelLineFiltering(ref failures);
        CheckRelayStateStatuses(ref failures);
        CheckAccountDetailLayout(main, ref failures);
        CheckAcceptOrdersPanel(main, ref failures);
        CheckActivityPanelLayout(main, ref failures);
    }

    /// <summary>
    /// Feeds four snapshots into a channel list and expects exactly two line titles, one for each
    /// of the two fully populated snapshots. The other two share one a() value and call c(true)
    /// instead of the numeric and text setters.
    /// </summary>
    private static void CheckChannelLineFiltering(ref int failures)
    {
        // Rows are listed in insertion order: the two full snapshots first, then the two extras.
        var rows = new global::System.Collections.Generic.List<AccountSnapshot>();

        var firstAccount = new AccountSnapshot();
        firstAccount.A(Resources.Messages.Ef());
        firstAccount.a(Resources.Messages.By());
        firstAccount.A(true);
        firstAccount.a(true);
        firstAccount.A((long?)10000001L);
        firstAccount.C(Resources.Messages.EG());
        firstAccount.b(Resources.Messages.Eg());
        firstAccount.c(Resources.Messages.bA());
        firstAccount.B(true);
        firstAccount.A(global::System.DateTime.UtcNow);
        rows.Add(firstAccount);

        var secondAccount = new AccountSnapshot();
        secondAccount.A(Resources.Messages.EH());
        secondAccount.a(Resources.Messages.bB());
        secondAccount.A(true);
        secondAccount.a(true);
        secondAccount.A((long?)10000002L);
        secondAccount.C(Resources.Messages.EG());
        secondAccount.b(Resources.Messages.Eg());
        secondAccount.c(Resources.Messages.bA());
        secondAccount.B(true);
        secondAccount.A(global::System.DateTime.UtcNow);
        rows.Add(secondAccount);

        // Sets only the two strings and three flags; no id, numbers or timestamp are set on this
        // row.
        var firstExtra = new AccountSnapshot();
        firstExtra.A(Resources.Messages.bH());
        firstExtra.a(Resources.Messages.bG());
        firstExtra.A(true);
        firstExtra.a(true);
        firstExtra.c(true);
        rows.Add(firstExtra);

        var secondExtra = new AccountSnapshot();
        secondExtra.A(Resources.Messages.bf());
        secondExtra.a(Resources.Messages.bG());
        secondExtra.A(true);
        secondExtra.a(true);
        secondExtra.c(true);
        rows.Add(secondExtra);

        using var probeForm = new global::System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual,
            ClientSize = new(Theme.ScaleForDpi(900), Theme.ScaleForDpi(420))
        };

        using var channels = new ChannelListPanel { Dock = global::System.Windows.Forms.DockStyle.Top };
        probeForm.Controls.Add(channels);
        channels.ApplyRows(rows, true, true, false);
        probeForm.Show();
        global::System.Windows.Forms.Application.DoEvents();
        // Read while the form is still shown, after DoEvents has let the panel build its lines.
        var titles = channels.GetLineTitles();
        // Passes only with exactly two titles, each equal to one of the two a() values given to
        // the full snapshots; the failure text lists the count and the titles joined.
        Check(titles.Length == 2 && titles.All(title => (title == Resources.Messages.By() || title == Resources.Messages.bB())), (Resources.Messages.Eh() + titles.Length + Resources.Messages.Db() + string.Join(Resources.Messages.BE(), titles) + Resources.Messages.cd()), ref failures);
        probeForm.Close();
    }

    /// <summary>
    /// Builds relay statuses twice. First from a cache holding one snapshot and one online target
    /// that accepts orders, where no status may report d() and one pending status must carry the
    /// first key. Then it renders those statuses as channel lines, and finally builds from an empty
    /// cache with no targets, which must yield exactly two finished statuses.
    /// </summary>
    private static void CheckRelayStateStatuses(ref int failures)
    {
        var now = global::System.DateTime.UtcNow;
        var cache = new RelayStateCache();
        // The session token from BeginSession is handed to StoreSnapshot so the snapshot is stored
        // under that session.
        var session = cache.BeginSession();
        cache.StoreSnapshot(session, new()
        {
            AtUtc = now,
            Target = Resources.Messages.EI(),
            Source = Resources.Messages.Ei(),
            Login = 318747787L,
            Server = Resources.Messages.EJ(),
            Company = Resources.Messages.Ej(),
            Currency = Resources.Messages.bA(),
            Balance = 9814.44,
            Equity = 9814.44,
            MarginFree = 9814.44
        });

        // Takes a one-target list, an accept-mode value, the same timestamp as the stored
        // snapshot, and a true flag.
        var statuses = cache.BuildStatuses(new global::System.Collections.Generic.List<global::AtasBridgeRelay.RelayTargetInfo> {new()
        {
            Key = Resources.Messages.EK(),
            Name = Resources.Messages.Ek(),
            Channel = Resources.Messages.bg(),
            Online = true,
            AcceptOrders = true
        }}, Resources.Messages.dz(), now, true);

        // Collects the a() keys of statuses whose d() is true; the first check needs this list to
        // be empty.
        var finished = statuses.Where(status => status.d()).Select(status => status.a()).ToArray();
        var noneFinished = finished.Length == 0;
        // Needs at least one status with d() false whose a() equals the first channel key.
        var hasPending = statuses.Any(status => !status.d() && status.a() == Resources.Messages.By());
        Check((noneFinished && hasPending), (Resources.Messages.EL() + statuses.Count + Resources.Messages.El() + string.Join(Resources.Messages.BE(), statuses.Select(status => status.a())) + Resources.Messages.EM() + string.Join(Resources.Messages.BE(), finished) + Resources.Messages.cd()), ref failures);

        using var probeForm = new global::System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual,
            ClientSize = new(Theme.ScaleForDpi(900), Theme.ScaleForDpi(420))
        };

        using var channels = new ChannelListPanel { Dock = global::System.Windows.Forms.DockStyle.Top };
        probeForm.Controls.Add(channels);
        // The statuses go straight into ApplyRows, so the panel accepts the type that
        // BuildStatuses returns as well as account snapshots.
        channels.ApplyRows(statuses, true, true, false);
        probeForm.Show();
        global::System.Windows.Forms.Application.DoEvents();
        var titles = channels.GetLineTitles();
        var details = channels.GetLineDetails();
        // The form is closed before checking; titles and details were already copied into arrays,
        // so closing does not affect them.
        probeForm.Close();
        Check(titles.Length == 1 && titles[0] == Resources.Messages.By(), (Resources.Messages.Em() + titles.Length + Resources.Messages.Db() + string.Join(Resources.Messages.BE(), titles) + Resources.Messages.cd()), ref failures);
        // Needs exactly one detail line that contains both the target's channel value and a
        // further fragment; the failure text joins all details with a separator.
        Check(details.Length == 1 && details[0].Contains(Resources.Messages.bg()) && details[0].Contains(Resources.Messages.EN()), (Resources.Messages.En() + string.Join(Resources.Messages.EO(), details) + Resources.Messages.cd()), ref failures);
        // A session is begun but its token is discarded, and nothing is stored, so the cache holds
        // no snapshot.
        var emptyCache = new RelayStateCache();
        emptyCache.BeginSession();
        // An empty target list with a false flag; only the keys of statuses whose d() is true are
        // kept.
        var finishedKeys = emptyCache.BuildStatuses(new global::System.Collections.Generic.List<global::AtasBridgeRelay.RelayTargetInfo>(), Resources.Messages.dz(), now, false).Where(status => (status.d())).Select(status => status.a()).ToArray();
        // Exactly two finished keys are required, and both channel keys must be among them.
        Check((finishedKeys.Length == 2 && finishedKeys.Contains(Resources.Messages.bB()) && finishedKeys.Contains(Resources.Messages.By())), (Resources.Messages.Eo() + string.Join(Resources.Messages.BE(), finishedKeys) + Resources.Messages.cd()), ref failures);
    }

    /// <summary>
    /// Renders one account row and checks the row's bordered parts. There must be exactly four
    /// candidate controls, each visible, inside its parent's client area and tall enough for one
    /// line of text. Across all of them, at least four pixels per candidate must be drawn close to
    /// the Border2 color.
    /// </summary>
    private static void CheckChannelRowBorders(ref int failures)
    {
        using var probeForm = new global::System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual,
            ClientSize = new(Theme.ScaleForDpi(900), Theme.ScaleForDpi(420))
        };

        using var channels = new ChannelListPanel { Dock = global::System.Windows.Forms.DockStyle.Top };
        probeForm.Controls.Add(channels);
        var account = new AccountSnapshot();
        account.A(Resources.Messages.EP());
        account.a(Resources.Messages.By());
        account.A(true);
        account.a(true);
        account.A((long?)10000001L);
        account.C(Resources.Messages.EG());
        account.b(Resources.Messages.Eg());
        account.c(Resources.Messages.bA());
        account.B(true);
        account.A(global::System.DateTime.UtcNow);
        channels.ApplyRows([account], true, true, false);

        probeForm.Show();
        global::System.Windows.Forms.Application.DoEvents();
        var candidates = new global::System.Collections.Generic.List<global::System.Windows.Forms.Control>();

        // First pass: controls whose name starts with the prefix, compared ordinally; a null name
        // is skipped by the == true test.
        foreach (var control in Descendants(channels))
        {
            if (control.Name?.StartsWith(Resources.Messages.Ep(), global::System.StringComparison.Ordinal) == true)
            {
                candidates.Add(control);
            }
        }

        // Second pass: controls without the prefix whose text matches. Skipping prefixed names
        // keeps a control from being added twice.
        foreach (var control in Descendants(channels))
        {
            if (!(control.Name.StartsWith(Resources.Messages.Ep())) && control.Text == Resources.Messages.cu())
            {
                candidates.Add(control);
            }
        }

        var problems = new global::System.Collections.Generic.List<string>();

        foreach (var candidate in candidates)
        {
            var description = candidate.Name + Resources.Messages.cJ() + candidate.Bounds + Resources.Messages.EQ() + candidate.Visible + Resources.Messages.cI() + ((candidate.Parent == null) ? Resources.Messages.Eq() : candidate.Parent.GetType().Name);

            // A control lies inside its parent when all four edges fall within the parent's client
            // rectangle; a control without a parent fails.
            var insideParent = ((candidate.Parent != null && candidate.Left >= 0 && candidate.Top >= 0 && candidate.Right <= candidate.Parent.ClientSize.Width && candidate.Bottom <= candidate.Parent.ClientSize.Height));
            // Minimum height is one measured text line plus 6 scaled pixels; for a 16-pixel line
            // at 100% scale that is 22.
            if (!(candidate.Visible && insideParent && (candidate.Height >= Theme.MeasureLineHeight(candidate.Font) + Theme.ScaleForDpi(6))))
            {
                problems.Add(description);
            }
        }

        var borderPixels = 0;

        foreach (var candidate in candidates)
        {
            // Controls 2 pixels or less in either dimension are skipped for the pixel count, but
            // they still count toward the threshold below.
            if (candidate.Width <= 2 || candidate.Height <= 2)
            {
                continue;
            }

            using var bitmap = new global::System.Drawing.Bitmap(candidate.Width, candidate.Height);
            // DrawToBitmap renders the control into an off-screen bitmap of its own size, so
            // pixels can be sampled even where other windows cover the form.
            candidate.DrawToBitmap(bitmap, new(0, 0, candidate.Width, candidate.Height));

            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    // Each channel may differ from Border2 by up to 8; a border of (60,60,60)
                    // accepts any pixel from (52,52,52) to (68,68,68).
                    if ((global::System.Math.Abs(pixel.R - Theme.Border2().R) <= 8) && ((global::System.Math.Abs(pixel.G - Theme.Border2().G) <= 8)) && ((global::System.Math.Abs(pixel.B - Theme.Border2().B) <= 8)))
                    {
                        borderPixels++;
                    }
                }
            }
        }

        // Needs four matching pixels per candidate, so four candidates need at least 16 in total;
        // with no candidates this test is skipped and the count check below fails instead.
        if (candidates.Count > 0 && (borderPixels < candidates.Count * 4))
        {
            problems.Add(Resources.Messages.ER() + borderPixels + Resources.Messages.Er());
        }

        // The count must be exactly four, and any problem recorded above fails the whole check.
        Check((candidates.Count == 4 && problems.Count == 0), (Resources.Messages.ES() + candidates.Count + Resources.Messages.Es() + string.Join(Resources.Messages.Cg(), problems) + Resources.Messages.cd()), ref failures);
        probeForm.Close();
    }

    /// <summary>
    /// Renders two account rows and compares the panel's state color with a blend of a theme color
    /// and the surface. The theme color is Accent2 at 0.4 when the panel reports running, otherwise
    /// TextFaint2 at 0.5.
    /// </summary>
    private static void CheckChannelStateColor(ref int failures)
    {
        using var probeForm = new global::System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual,
            ClientSize = new(Theme.ScaleForDpi(900), Theme.ScaleForDpi(420))
        };

        using var channels = new ChannelListPanel { Dock = global::System.Windows.Forms.DockStyle.Top };
        probeForm.Controls.Add(channels);
        var firstAccount = new AccountSnapshot();
        firstAccount.A(Resources.Messages.ET());
        firstAccount.a(Resources.Messages.By());
        firstAccount.A(true);
        firstAccount.a(true);
        firstAccount.A((long?)10000001L);
        firstAccount.C(Resources.Messages.EG());
        firstAccount.b(Resources.Messages.Eg());
        firstAccount.c(Resources.Messages.bA());
        firstAccount.B(true);
        firstAccount.A(global::System.DateTime.UtcNow);
        var secondAccount = new AccountSnapshot();
        secondAccount.A(Resources.Messages.Et());
        secondAccount.a(Resources.Messages.bB());
        secondAccount.A(true);
        secondAccount.a(true);
        secondAccount.A((long?)10000002L);
        secondAccount.C(Resources.Messages.EG());
        secondAccount.b(Resources.Messages.Eg());
        secondAccount.c(Resources.Messages.bA());
        secondAccount.B(true);
        secondAccount.A(global::System.DateTime.UtcNow);
        channels.ApplyRows([firstAccount, secondAccount], true, true, false);

        probeForm.Show();
        global::System.Windows.Forms.Application.DoEvents();
        var stateColor = channels.GetStateColor();
        var running = channels.GetLastRunning();
        var accent = Theme.Accent2();
        var surface = Theme.Surface2();
        var expected = Theme.BlendColors(running ? accent : Theme.TextFaint2(), surface, running ? 0.4f : 0.5f);
        // Distance is the sum of absolute channel differences, and an empty color scores 999 so it
        // always fails. For example, (100,110,120) against an expected (90,110,125) gives 10+0+5 =
        // 15, within the limit of 24.
        var distance = stateColor.IsEmpty ? 999 : global::System.Math.Abs(stateColor.R - expected.R) + global::System.Math.Abs(stateColor.G - expected.G) + global::System.Math.Abs(stateColor.B - expected.B);
        Check((!stateColor.IsEmpty && (distance <= 24)), Resources.Messages.EU() + running + Resources.Messages.Eu() + stateColor.R + Resources.Messages.BE() + stateColor.G + Resources.Messages.BE() + stateColor.B + Resources.Messages.aQ() + expected.R + Resources.Messages.BE() + expected.G + Resources.Messages.BE() + expected.B + Resources.Messages.EV() + distance, ref failures);
        probeForm.Close();
    }

    /// <summary>
    /// Drives the activity panel through four data sets. It checks the accessible text of a single
    /// row, text after a status change, merging of three records that share one order id into one
    /// row, and, for a long symbol, that text fits its row at ten form widths.
    /// </summary>
    private static void CheckActivityPanelLayout(MainForm main, ref int failures)
    {
        using var probeForm = new global::System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual,
            Location = main.Location,
            ClientSize = new(Theme.ScaleForDpi(720), Theme.ScaleForDpi(600))
        };

        using var activity = new ActivityPanel();
        probeForm.Controls.Add(activity);
        // Shown with main as owner, so the probe form stays above the main window while the check
        // runs.
        probeForm.Show(main);
        var record = new TradeJournal.TradeRecord()
        {
            Event = Resources.Messages.Ev(),
            Status = Resources.Messages.EW(),
            OrderId = Resources.Messages.Ew(),
            AtasSymbol = Resources.Messages.BN(),
            Volume = Resources.Messages.EX(),
            Action = Resources.Messages.Ex()
        };

        activity.UpdateRows([record], true);
        // Refresh repaints synchronously; this check does not call DoEvents before reading the
        // buttons.
        probeForm.Refresh();
        // Single throws unless exactly one list-item button exists for the one record.
        var rowButton = Descendants(activity).OfType<global::System.Windows.Forms.Button>().Single(button => (button.AccessibleRole == global::System.Windows.Forms.AccessibleRole.ListItem));
        Check((rowButton.AccessibleDescription.Contains(Resources.Messages.EY()) && !rowButton.AccessibleDescription.Contains(Resources.Messages.Ey())), (Resources.Messages.EZ() + rowButton.AccessibleDescription + Resources.Messages.cd()), ref failures);
        // The same record object is changed in place and passed again together with a second
        // record.
        record.Status = Resources.Messages.Ez();
        activity.UpdateRows([record, new TradeJournal.TradeRecord() { OrderId = Resources.Messages.eA(), Event = Resources.Messages.Ev(), Status = Resources.Messages.Ez(), AtasSymbol = Resources.Messages.ea() }], true);
        // Every list-item button, whether one or two, must lack the given fragment in its
        // description.
        Check(Descendants(activity).OfType<global::System.Windows.Forms.Button>().Where(button => (button.AccessibleRole == global::System.Windows.Forms.AccessibleRole.ListItem)).All(button => (!button.AccessibleDescription.Contains(Resources.Messages.BQk()))), (Resources.Messages.eB()), ref failures);
        // Three records share one order id. The two FromEa records carry an AckId equal to the
        // first record's MsgId and differ in Source, MtSymbol and MtVolume.
        activity.UpdateRows([new()
        {
            Event = Resources.Messages.Ev(),
            Status = Resources.Messages.EW(),
            OrderId = Resources.Messages.eb(),
            MsgId = Resources.Messages.eC(),
            AtasSymbol = Resources.Messages.BN(),
            Volume = Resources.Messages.EX(),
            Action = Resources.Messages.Ex()
        },
        new()
        {
            Event = Resources.Messages.ec(),
            Status = Resources.Messages.eD(),
            FromEa = true,
            OrderId = Resources.Messages.eb(),
            AckId = Resources.Messages.eC(),
            Source = Resources.Messages.ed(),
            MtSymbol = Resources.Messages.eE(),
            MtVolume = Resources.Messages.ee()
        },
        new()
        {
            Event = Resources.Messages.ec(),
            Status = Resources.Messages.eD(),
            FromEa = true,
            OrderId = Resources.Messages.eb(),
            AckId = Resources.Messages.eC(),
            Source = Resources.Messages.eF(),
            MtSymbol = Resources.Messages.ef(),
            MtVolume = Resources.Messages.eG()
        }], true);
        // Single requires that the three records render as exactly one list-item button.
        rowButton = Descendants(activity).OfType<global::System.Windows.Forms.Button>().Single(button => (button.AccessibleRole == global::System.Windows.Forms.AccessibleRole.ListItem));
        // The merged row's name must carry both MtSymbol values, and its description must contain
        // one fragment and lack another.
        Check((rowButton.AccessibleName.Contains(Resources.Messages.eE()) && rowButton.AccessibleName.Contains(Resources.Messages.ef()) && rowButton.AccessibleDescription.Contains(Resources.Messages.eg()) && !rowButton.AccessibleDescription.Contains(Resources.Messages.eH())), (Resources.Messages.eh() + rowButton.AccessibleName + Resources.Messages.CK() + rowButton.AccessibleDescription + Resources.Messages.cd()), ref failures);
        activity.UpdateRows([new()
        {
            Event = Resources.Messages.Ev(),
            Status = Resources.Messages.EW(),
            AtasSymbol = string.Concat(global::System.Linq.Enumerable.Repeat<string>(Resources.Messages.eI(), 8)),
            Volume = Resources.Messages.EX(),
            Action = Resources.Messages.Ex()
        }], true);
        var allFit = true;

        // Tries the ten widths 600, 616, …, 744 before DPI scaling, stepping 16 each time.
        foreach (var width in global::System.Linq.Enumerable.Range(0, 10).Select(step => (600 + (step * 16))))
        {
            probeForm.ClientSize = new(Theme.ScaleForDpi(width), Theme.ScaleForDpi(600));
            global::System.Windows.Forms.Application.DoEvents();
            probeForm.Refresh();

            foreach (var layout in activity.GetRowLayouts())
            {
                // Measures the row text with the caption font at the text area's width, allowing
                // unlimited height. Math.Max keeps the width at least 1 so a collapsed area still
                // yields a measurement.
                var textHeight = global::System.Windows.Forms.TextRenderer.MeasureText(layout.Item3, Theme.CaptionFont(), new(global::System.Math.Max(1, layout.Item2.Width), int.MaxValue), global::System.Windows.Forms.TextFormatFlags.WordBreak | global::System.Windows.Forms.TextFormatFlags.NoPrefix | global::System.Windows.Forms.TextFormatFlags.TextBoxControl | global::System.Windows.Forms.TextFormatFlags.NoPadding).Height;
                // A row fails if its first rectangle has zero height, its text rectangle is
                // shorter than the measured text, or the text rectangle ends below the fourth
                // tuple item.
                allFit &= (layout.Item1.Height > 0 && layout.Item2.Height >= textHeight && !(layout.Item2.Bottom > layout.Item4));
            }
        }

        // One failing row at any width fails the check, because allFit is combined with &= across
        // every width and row.
        Check((allFit), Resources.Messages.ei(), ref failures);
        probeForm.Close();
    }

    /// <summary>
    /// Records two order pairs into today's trade journal, then checks the run panel. It expects
    /// two list-item buttons of the required size with complete accessible text, no overflow and no
    /// vertical scrollbar, and that clicking a button moves to section 1. It then adds a pending
    /// event and later clears the journal to check the empty state.
    /// </summary>
    private static void CheckAcceptOrdersPanel(MainForm main, ref int failures)
    {
        // Shows section 0, forces the run panel to rebuild, mirrors selection keys, then pumps
        // messages so that button bounds are current when read.
        void RefreshRunPanel()
        {
            main.ShowSection(0);
            main.RunPanel().ForceRefresh();
            main.RunPanel().MirrorSelectionKeys();
            global::System.Windows.Forms.Application.DoEvents();
        }

        // Saved so the finally block can restore the CSV setting whatever happens during the
        // check.
        var csvWasEnabled = TradeJournal.CsvWriteEnabled;

        try
        {
            // CSV writing is turned off and today's journal is cleared before anything is
            // recorded, so only the events below are present.
            TradeJournal.CsvWriteEnabled = false;
            TradeJournal.ClearToday();
            main.RunPanel().SelectAcceptMode(Resources.Messages.dz());
            main.SyncSectionLayout();
            var now = global::System.DateTime.UtcNow;

            // Two pairs with timestamps 4 to 1 seconds in the past, in ascending order. In each
            // pair the FromEa event reuses the first event's OrderId and takes its MsgId as AckId.
            foreach (var tradeEvent in new[] {new global::AtasBridgeRelay.TradeEvent
            {
                AtUtc = now.AddSeconds(-4.0),
                Event = Resources.Messages.eJ(),
                Status = Resources.Messages.EW(),
                OrderId = Resources.Messages.ej(),
                MsgId = Resources.Messages.eK(),
                Symbol = Resources.Messages.ea(),
                Source = Resources.Messages.ek()
            },
            new global::AtasBridgeRelay.TradeEvent
            {
                AtUtc = now.AddSeconds(-3.0),
                FromEa = true,
                Event = Resources.Messages.ec(),
                Status = Resources.Messages.eD(),
                OrderId = Resources.Messages.ej(),
                AckId = Resources.Messages.eK(),
                MtSymbol = Resources.Messages.eL(),
                Source = Resources.Messages.el(),
                Ticket = Resources.Messages.eM()
            },
            new global::AtasBridgeRelay.TradeEvent
            {
                AtUtc = now.AddSeconds(-2.0),
                Event = Resources.Messages.Ev(),
                Status = Resources.Messages.EW(),
                OrderId = Resources.Messages.em(),
                MsgId = Resources.Messages.eN(),
                Symbol = Resources.Messages.BN(),
                Volume = Resources.Messages.ee(),
                Action = Resources.Messages.Ex(),
                Source = Resources.Messages.ek()
            },
            new global::AtasBridgeRelay.TradeEvent
            {
                AtUtc = now.AddSeconds(-1.0),
                FromEa = true,
                Event = Resources.Messages.ec(),
                Status = Resources.Messages.eD(),
                OrderId = Resources.Messages.em(),
                AckId = Resources.Messages.eN(),
                MtSymbol = Resources.Messages.Bn(),
                Source = Resources.Messages.el(),
                MtVolume = Resources.Messages.ee(),
                Ticket = Resources.Messages.en()
            }})
            {
                TradeJournal.Record(tradeEvent);
            }

            RefreshRunPanel();
            var tradeButtons = Descendants(main.RunPanel()).OfType<global::System.Windows.Forms.Button>().Where(button => (button.Visible && button.AccessibleRole == global::System.Windows.Forms.AccessibleRole.ListItem)).ToArray();
            // Exactly two buttons are expected, each at least 400 wide and 48 tall after scaling;
            // the later click test depends on this flag.
            var buttonsSized = (tradeButtons.Length == 2 && tradeButtons.All(button => (button.Width >= Theme.ScaleForDpi(400) && !(button.Height < Theme.ScaleForDpi(48)))));
            var accessibleText = string.Join(Resources.Messages.aJ(), tradeButtons.Select(button => button.AccessibleName + Resources.Messages.CK() + button.AccessibleDescription));
            // All five fragments must appear somewhere in the joined names and descriptions of
            // both buttons.
            var textComplete = (accessibleText.Contains(Resources.Messages.eO()) && accessibleText.Contains(Resources.Messages.eo()) && accessibleText.Contains(Resources.Messages.eP()) && accessibleText.Contains(Resources.Messages.ep()) && accessibleText.Contains(Resources.Messages.eQ()));
            Check((buttonsSized && textComplete), Resources.Messages.eq() + tradeButtons.Length + Resources.Messages.eR() + accessibleText + Resources.Messages.cd(), ref failures);
            var overflows = new global::System.Collections.Generic.List<string>();

            foreach (var tradeButton in tradeButtons)
            {
                // Walks from each button up to, but not including, the run panel, checking each
                // level against its parent.
                for (global::System.Windows.Forms.Control current = tradeButton; current != null && current != main.RunPanel(); current = current.Parent)
                {
                    var parent = current.Parent;

                    // A level is skipped when it has no parent, when the parent auto-scrolls and
                    // so can reveal overflow, or when it fits inside the parent's client area.
                    if (parent == null || (parent is global::System.Windows.Forms.ScrollableControl scrollable && scrollable.AutoScroll) || (current.Bottom <= parent.ClientSize.Height && current.Right <= parent.ClientSize.Width))
                    {
                        continue;
                    }

                    overflows.Add(current.GetType().Name + Resources.Messages.cJ() + current.Bounds + Resources.Messages.cI() + parent.GetType().Name + Resources.Messages.cJ() + parent.ClientSize);
                }
            }

            Check((tradeButtons.Length == 2 && overflows.Count == 0), (Resources.Messages.er() + string.Join(Resources.Messages.Cg(), overflows) + Resources.Messages.cd()), ref failures);
            // The cast requires the run panel to be a ScrollableControl; a visible vertical
            // scrollbar fails the check.
            Check((!((global::System.Windows.Forms.ScrollableControl)main.RunPanel()).VerticalScroll.Visible), (Resources.Messages.eS()), ref failures);

            if (buttonsSized)
            {
                tradeButtons[0].Focus();
                // Focus on the first button must be accepted while section host 0 is still
                // visible.
                Check((tradeButtons[0].Focused && main.GetSectionHost(0).Visible), (Resources.Messages.es()), ref failures);
                tradeButtons[0].PerformClick();
                global::System.Windows.Forms.Application.DoEvents();
                // After the click has been processed, section host 1 must be visible.
                Check((main.GetSectionHost(1).Visible), (Resources.Messages.eT()), ref failures);
            }

            // A new event reuses the second pair's OrderId with a new MsgId and no matching FromEa
            // event.
            TradeJournal.Record(new()
            {
                AtUtc = now,
                Event = Resources.Messages.eJ(),
                Status = Resources.Messages.EW(),
                OrderId = Resources.Messages.em(),
                MsgId = Resources.Messages.et(),
                Symbol = Resources.Messages.BN(),
                Source = Resources.Messages.ek()
            });

            RefreshRunPanel();
            // SingleOrDefault returns null when no visible button has the symbol in its name, and
            // throws if more than one has it.
            var pendingButton = Descendants(main.RunPanel()).OfType<global::System.Windows.Forms.Button>().Where(button => (button.Visible && button.AccessibleRole == global::System.Windows.Forms.AccessibleRole.ListItem && button.AccessibleName.Contains(Resources.Messages.BN()))).SingleOrDefault();
            Check((pendingButton != null && pendingButton.AccessibleDescription.Contains(Resources.Messages.eQ()) && pendingButton.AccessibleDescription.Contains(Resources.Messages.eU()) && !pendingButton.AccessibleDescription.Contains(Resources.Messages.eP())), (Resources.Messages.eu() + pendingButton?.AccessibleDescription + Resources.Messages.cd()), ref failures);
            TradeJournal.ClearToday();
            RefreshRunPanel();
            // Switching to section 2 and back to 0 hides and shows the run panel again before the
            // empty state is read.
            main.ShowSection(2);
            main.ShowSection(0);
            global::System.Windows.Forms.Application.DoEvents();
            // Finds the empty-state label by its ordinal text prefix; a missing label gives null
            // and fails the last check.
            var emptyLabel = Descendants(main.RunPanel()).OfType<global::System.Windows.Forms.Label>().SingleOrDefault(label => (label.Text.StartsWith(Resources.Messages.BQL(), global::System.StringComparison.Ordinal)));
            Check((!(Descendants(main.RunPanel()).OfType<global::System.Windows.Forms.Button>().Any(button => (button.Visible && button.AccessibleRole == global::System.Windows.Forms.AccessibleRole.ListItem)))), Resources.Messages.eV(), ref failures);

            // The label must be visible, at least one text line tall and within its parent's
            // client height; the failure text uses null-conditional access so a missing label does
            // not throw.
            Check((emptyLabel != null && (emptyLabel.Visible) && emptyLabel.Height >= Theme.MeasureLineHeight(emptyLabel.Font) && emptyLabel.Bottom <= emptyLabel.Parent.ClientSize.Height), Resources.Messages.ev() + emptyLabel?.Bounds + Resources.Messages.cI() + emptyLabel?.Parent.ClientSize, ref failures);
        }
        finally
        {
            // Restores the CSV flag, clears the events added here, and returns to the other accept
            // mode, then refreshes so the panel matches that state.
            TradeJournal.CsvWriteEnabled = csvWasEnabled;
            TradeJournal.ClearToday();
            main.RunPanel().SelectAcceptMode(Resources.Messages.ED());
            RefreshRunPanel();
        }
    }

    /// <summary>
    /// Opens the run panel's detail view for one account snapshot and checks it at two widths.
    /// Caption and status labels must sit on one line far enough apart, three row labels must align
    /// horizontally, and title, subtitle, value and table must have the expected text and colors.
    /// </summary>
    private static void CheckAccountDetailLayout(MainForm main, ref int failures)
    {
        var errors = 0;

        var runPanel = main.RunPanel();
        var account = new AccountSnapshot();
        account.A(Resources.Messages.eW());
        account.a(Resources.Messages.By());
        account.A(true);
        account.a(true);
        account.A((long?)12345678L);
        account.C(Resources.Messages.cS());
        account.b(Resources.Messages.ew());
        account.c(Resources.Messages.bA());
        account.B(true);
        account.A(global::System.DateTime.UtcNow);
        // Besides the setters used in the other checks, this snapshot also gets D(true) and three
        // numeric values.
        account.D(true);
        account.A(12345.67);
        account.a(12340.25);
        account.B(10000.0);
        // A lambda cannot capture a ref parameter, so the callback counts into the local errors,
        // which is added to failures afterwards.
        runPanel.InspectRow(account, form =>
        {
            // A narrow and a wide width, both before DPI scaling and with the same height.
            var widths = new int[] { 560, 830 };

            foreach (var width in widths)
            {
                form.ClientSize = new(Theme.ScaleForDpi(width), Theme.ScaleForDpi(620));
                global::System.Windows.Forms.Application.DoEvents();
                // Only visible labels are kept, so a hidden label counts as missing for the
                // lookups below.
                var labels = Descendants(form).OfType<global::System.Windows.Forms.Label>().Where(label => (label.Visible)).ToArray();
                var titleLabel = labels.SingleOrDefault(label => (label.Name == Resources.Messages.atg()));
                var subtitleLabel = labels.SingleOrDefault(label => (label.Name == Resources.Messages.atI()));
                var valueLabel = labels.SingleOrDefault(label => (label.Name == Resources.Messages.atN()));
                var detailTable = Descendants(form).OfType<DetailTable>().SingleOrDefault(table => (table.Name == Resources.Messages.atV()));
                var captionLabel = labels.SingleOrDefault(label => (label.Text == Resources.Messages.cS()));
                var statusLabel = labels.SingleOrDefault(label => (label.Text == Resources.Messages.ew()));
                // SingleOrDefault gives null for a missing row label and throws if a text appears
                // on more than one visible label.
                var rowLabels = new[] { Resources.Messages.BQl(), Resources.Messages.BQM(), Resources.Messages.BQm() }
                    .Select(text => labels.SingleOrDefault(label => label.Text == text)).ToArray();

                var textsMatch = (titleLabel != null && titleLabel.Text == Resources.Messages.ath() && subtitleLabel != null && subtitleLabel.Text == Resources.Messages.By() && valueLabel != null && valueLabel.Text == Resources.Messages.atM() && valueLabel.BackColor == Theme.StatusOkSoft());

                var tableStyled = ((detailTable != null && detailTable.BackColor == Theme.Background() && detailTable.Padding == global::System.Windows.Forms.Padding.Empty));
                // Both labels must start within 2 scaled pixels of the same screen Y, with the
                // status at least 180 scaled pixels to the right of the caption.
                var sideBySide = (captionLabel != null && statusLabel != null && global::System.Math.Abs(captionLabel.PointToScreen(global::System.Drawing.Point.Empty).Y - statusLabel.PointToScreen(global::System.Drawing.Point.Empty).Y) <= Theme.ScaleForDpi(2) && (statusLabel.PointToScreen(global::System.Drawing.Point.Empty).X - captionLabel.PointToScreen(global::System.Drawing.Point.Empty).X >= Theme.ScaleForDpi(180)));

                // Three distinct X positions and a spread of at most 2 scaled pixels in Y mean the
                // labels sit side by side on one row.
                var rowAligned = (rowLabels.All(label => (label != null)) &&
                    rowLabels.Select(label => label.PointToScreen(global::System.Drawing.Point.Empty).X).Distinct().Count() == 3 &&
                    (rowLabels.Max(label => label.PointToScreen(global::System.Drawing.Point.Empty).Y) -
                        rowLabels.Min(label => label.PointToScreen(global::System.Drawing.Point.Empty).Y) <= Theme.ScaleForDpi(2)));

                Check((sideBySide), Resources.Messages.BQN() + width, ref errors);
                Check((rowAligned), Resources.Messages.BQn() + width, ref errors);
                Check((textsMatch), Resources.Messages.BQO() + width, ref errors);
                Check((tableStyled), Resources.Messages.BQo() + width, ref errors);
            }
        });

        // Counted only after InspectRow returns; if the callback never runs, errors stays zero.
        failures += errors;
    }

    /// <summary>
    /// Writes a pass or fail prefix and the message for every call, and increments failures only
    /// when the check failed.
    /// </summary>
    private static void Check(bool passed, string message, ref int failures)
    {
        if (!passed)
        {
            failures++;
        }

        global::System.Console.WriteLine((passed ? Resources.Messages.ae() : Resources.Messages.aE()) + message);
    }

    /// <summary>
    /// Yields depth-first in pre-order: each child comes before its own descendants. Enumeration is
    /// lazy, so the tree is read at the time it is enumerated.
    /// </summary>
    private static global::System.Collections.Generic.IEnumerable<global::System.Windows.Forms.Control> Descendants(global::System.Windows.Forms.Control root)
    {
        foreach (global::System.Windows.Forms.Control child in root.Controls)
        {
            yield return child;

            // Each nesting level adds one nested iterator, so deep trees cost proportionally more
            // per yielded control.
            foreach (global::System.Windows.Forms.Control nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }
}
