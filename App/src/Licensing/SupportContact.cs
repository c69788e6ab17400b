using System.Windows.Forms;
using Resources;

namespace Licensing
{
    /// <summary>
    /// Where to reach support. The texts are Messages members.
    /// </summary>
    internal static class SupportContact
    {
        public static string SupportWeChat()
        {
            return Messages.SupportWeChat();
        }

        public static string WeChatDeepLink()
        {
            return Messages.WeChatDeepLink();
        }

        public static string WeChatWebLink()
        {
            return Messages.WeChatWebLink();
        }

        /// <summary>
        /// Shows the contact with the same texts as the activation dialog's support row.
        /// </summary>
        public static void ShowWeChatDialog(IWin32Window owner)
        {
            MessageBox.Show(owner, Messages.SupportPrefix() + SupportWeChat(), Messages.SupportButtonLabel(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
