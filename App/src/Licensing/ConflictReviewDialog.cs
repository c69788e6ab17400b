/*
 * Shows a modal dialog that lists artifact records for review and reports whether the user
 * confirmed them. The constructor sets fixed, DPI-scaled dialog chrome and then builds the layout.
 * BuildLayout tallies the records into a summary, an optional warning, a monospace listing and an
 * ownership note, and wires the two buttons. Show creates the dialog through Create, runs it
 * modally against an owner and disposes it. Only the OK handler sets IsConfirmed and
 * DialogResult.OK, so cancelling or closing the window yields false.
 */
namespace Licensing;

internal sealed class ConflictReviewDialog : Form
{
	public bool IsConfirmed { get; private set; }

	public Button OkButton { get; private set; }

	/// <summary>
	/// The new modifier hides Form.CancelButton so callers get the concrete Button. The form's own
	/// cancel binding is set separately through base.CancelButton.
	/// </summary>
	public new Button CancelButton { get; private set; }

	private ConflictReviewDialog(IReadOnlyList<global::LayoutAudit.ArtifactInstaller.ArtifactRecord> records, bool showWarning)
	{
		Text = Resources.Messages.ConflictDialogTitle();
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		base.ClientSize = new Size(Theme.ScaleForDpi(660), Theme.ScaleForDpi(460));
		Font = Theme.BodyFont();
		BackColor = Theme.Background();
		BuildLayout(records, showWarning);
		// Runs after BuildLayout so the recursive theming pass reaches every control that was just
		// added.
		Theme.ApplyThemeRecursive(this);
	}

	internal static ConflictReviewDialog Create(IReadOnlyList<global::LayoutAudit.ArtifactInstaller.ArtifactRecord> records, bool showWarning)
	{
		return new ConflictReviewDialog(records, showWarning);
	}

	public static bool Show(IWin32Window owner, IReadOnlyList<global::LayoutAudit.ArtifactInstaller.ArtifactRecord> records, bool showWarning)
	{
		using ConflictReviewDialog dialog = Create(records, showWarning);
		// Returns true only for DialogResult.OK, which only OnOkClick sets.
		return dialog.ShowDialog(owner) == DialogResult.OK;
	}

	private void BuildLayout(IReadOnlyList<global::LayoutAudit.ArtifactInstaller.ArtifactRecord> records, bool showWarning)
	{
		IReadOnlyList<global::LayoutAudit.ArtifactInstaller.ArtifactRecord> items = records;
		// A null list is treated as empty, so the summary reports zero targets and zero existing
		// records.
		if (records == null)
		{
			items = new List<global::LayoutAudit.ArtifactInstaller.ArtifactRecord>();
		}
		int existingCount = 0;
		int userOwnedCount = 0;
		// Counts distinct targets with ordinal comparison, and every null target collapses into
		// one EmptyText entry. For example, targets "A", "A" and null give a count of 2.
		HashSet<string> targets = new HashSet<string>(StringComparer.Ordinal);
		System.Text.StringBuilder listing = new System.Text.StringBuilder();
		foreach (global::LayoutAudit.ArtifactInstaller.ArtifactRecord record in items)
		{
			targets.Add(record.Target ?? Resources.Messages.EmptyText());
			if (record.Exists)
			{
				existingCount++;
			}
			if (record.UserOwned)
			{
				userOwnedCount++;
			}
			// Builds one line per record: an ownership prefix, the destination or its fallback,
			// and a missing suffix only when the record does not exist.
			listing.Append(record.UserOwned ? Resources.Messages.UserOwnedPrefix() : Resources.Messages.ManagedPrefix()).Append(record.Destination ?? Resources.Messages.UnknownDestination()).Append(record.Exists ? Resources.Messages.EmptyText() : Resources.Messages.MissingSuffix())
				.AppendLine();
		}
		// The rows hold the summary, the optional warning, the listing (which takes all spare
		// height), the note and a fixed-height button row.
		TableLayoutPanel layout = Theme.CreateDockedGrid(1, 5);
		layout.Dock = DockStyle.Fill;
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		layout.Padding = new Padding(Theme.ScaleForDpi(14), Theme.ScaleForDpi(12), Theme.ScaleForDpi(14), Theme.ScaleForDpi(12));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(46)));
		Label summary = Theme.CreateWrappedProse(Resources.Messages.SummaryPrefix() + targets.Count + Resources.Messages.SummaryMiddle() + existingCount + Resources.Messages.SummarySuffix(), Theme.Text2());
		layout.Controls.Add(summary, 0, 0);
		// Without the warning, row 1 stays empty and its auto-size row collapses.
		if (showWarning)
		{
			Label warning = Theme.CreateWrappedProse(Resources.Messages.ConflictWarning(), Theme.StatusWarn());
			layout.Controls.Add(warning, 0, 1);
		}
		RichTextBox listBox = Theme.CreateLogBox();
		listBox.Font = Theme.MonoFont();
		listBox.Text = listing.ToString().Replace(Resources.Messages.LineBreakSource(), Resources.Messages.LineBreakTarget());
		layout.Controls.Add(listBox, 0, 2);
		Label note = Theme.CreateWrappedProse((userOwnedCount > 0) ? (Resources.Messages.UserOwnedNotePrefix() + userOwnedCount + Resources.Messages.UserOwnedNoteSuffix()) : Resources.Messages.NoUserOwnedNote(), Theme.TextMuted2());
		layout.Controls.Add(note, 0, 3);
		FlowLayoutPanel buttons = new FlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false,
			Margin = new Padding(0),
			Padding = new Padding(0),
			BackColor = Color.Transparent
		};
		// The factory callbacks are left empty because the real handlers are attached just below.
		OkButton = Theme.CreatePrimaryButton(Resources.Messages.ConfirmButtonText(), Theme.ScaleForDpi(150), delegate
		{
		});
		CancelButton = Theme.CreateGhostButton(Resources.Messages.CancelText(), delegate
		{
		});
		OkButton.Click += OnOkClick;
		CancelButton.Click += OnCancelClick;
		buttons.Controls.Add(OkButton);
		buttons.Controls.Add(CancelButton);
		layout.Controls.Add(buttons, 0, 4);
		base.Controls.Add(layout);
		// Enter triggers confirm and Escape triggers the cancel button.
		AcceptButton = OkButton;
		base.CancelButton = CancelButton;
	}

	private void OnOkClick(object sender, EventArgs e)
	{
		IsConfirmed = true;
		// Setting DialogResult on a modal form already ends ShowDialog, and Close follows it.
		DialogResult = DialogResult.OK;
		Close();
	}

	private void OnCancelClick(object sender, EventArgs e)
	{
		DialogResult = DialogResult.Cancel;
		Close();
	}
}
