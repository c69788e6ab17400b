using App;
using Licensing;

namespace DeployUi;

internal sealed partial class SetupPanel
{
    /// <summary>The event handlers of one install-target row, holding what they need of the row.</summary>
    private sealed class AdapterRowHandlers
    {
        public InstallTarget target;
        public SetupPanel Panel;
        public PlatformGroup group;
        public TableLayoutPanel row;
        public AdapterRow RowView;

        /// <summary>The row's tick becomes the target's selection; the group header follows.</summary>
        public void SyncSelection(object sender, EventArgs e)
        {
            target.Selected = RowView.Select.Checked;
            Panel.RefreshGroup(group);
        }

        public void RefreshPanel(object sender, EventArgs e) => Panel.RequestRelayout();

        /// <summary>Installs or updates this one target.</summary>
        public void ToggleTarget(object sender, EventArgs e) => Panel.UpdateTarget(target);

        public void OpenTargetDir(object sender, EventArgs e) => Panel._ctx.Owner.OpenFolder(target.TargetDir);

        /// <summary>A hairline under the row, as under the group header.</summary>
        public void PaintSeparator(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Theme.Border2()))
                e.Graphics.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1);
        }
    }
}
