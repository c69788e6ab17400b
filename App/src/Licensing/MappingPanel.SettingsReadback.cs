using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using LayoutAudit;

namespace Licensing
{
    /// <summary>
    /// Reading the connection dialog back, and the names the checks call on the page.
    /// </summary>
    internal sealed partial class MappingPanel
    {
        internal Control RoleControl() => _role;

        /// <summary>
        /// A forced dry run leaves the box checked and disabled.
        /// </summary>
        private void RefreshFieldStates()
        {
            bool forced = BridgeConfig.IsDryRunForced();
            _dryRun.Enabled = !forced;
            if (forced) _dryRun.Checked = true;
        }

        /// <summary>
        /// Reads the dialog's fields and the grid. A field that does not parse keeps the current
        /// value and its text is added to messages; false when there is any.
        /// </summary>
        private bool CollectSettings(out ProxyConfig incoming, out List<VolumeRule> incomingRows, out List<string> messages)
        {
            var problems = new List<string>();
            ProxyConfig current = _ctx.Conn ?? new ProxyConfig();
            bool secondary = string.Equals(current.Role, Resources.Messages.SecondaryRoleKey(), StringComparison.OrdinalIgnoreCase);
            int ReadPort(TextBox box, int fallback)
            {
                if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port > 0 && port <= 65535) return port;
                problems.Add(box.Text);
                return fallback;
            }
            long magic = current.Magic;
            if (!long.TryParse(_magic.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out magic))
            {
                problems.Add(_magic.Text);
                magic = current.Magic;
            }
            incoming = new ProxyConfig
            {
                Role = _role.SelectedIndex == 1 ? Resources.Messages.SecondaryRoleKey() : (secondary ? null : current.Role),
                UpstreamPort = ReadPort(_upstream, current.UpstreamPort),
                DownstreamPort = ReadPort(_downstream, current.DownstreamPort),
                HttpPort = ReadPort(_http, current.HttpPort),
                ClientId = _clientId.Text.Trim(),
                Magic = magic,
                DryRun = _dryRun.Checked
            };
            incomingRows = new List<VolumeRule>(_list.GetEntries());
            messages = problems;
            return problems.Count == 0;
        }
    }
}
