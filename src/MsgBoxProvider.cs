/*
 * Puts MessageBox.Show behind IMsgBoxProvider; callers obtain the provider from the shared
 * Factory.I instance, so they depend only on the interface.
 */
using System.Windows.Forms;

namespace BackupUtility
{
    interface IMsgBoxProvider
    {
        DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
    }

    class MsgBoxProvider : IMsgBoxProvider
    {
        public DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }

    class Factory
    {
        public static Factory I = new Factory();

        public IMsgBoxProvider New_MsgBoxProvider()
        {
            return new MsgBoxProvider();
        }
    }
}
