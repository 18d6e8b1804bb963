// Stand-in for FlexibleMessageBox, a third-party message box that no package registry serves:
// the Show overloads that Func calls, handed on to System.Windows.Forms.MessageBox.
using System.Windows.Forms;

namespace Evmelix.Update
{
    public static class FlexibleMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
