/*
 * Thin wrappers over WinForms' MessageBox.Show that fix the icon and, for errors, the caption;
 * each returns the button the user pressed.
 */
using System;
using System.Windows.Forms;

namespace Quest.Tuning.MessageBox
{
    /// <summary>
    /// The library's message boxes, shown through WinForms' message box.
    /// </summary>
    public static class ShowMessage
    {
        public static DialogResult Question(string aContent, string aCaption, string aDetail, MessageBoxButtons aButtons)
        {
            // A null or empty detail shows only the content; otherwise the detail follows after
            // one blank line.
            string tmpText = String.IsNullOrEmpty(aDetail) ? aContent : aContent + Environment.NewLine + Environment.NewLine + aDetail;
            return System.Windows.Forms.MessageBox.Show(tmpText, aCaption, aButtons, MessageBoxIcon.Question);
        }

        public static DialogResult Error(string aMessage, MessageBoxButtons aButtons)
        {
            return System.Windows.Forms.MessageBox.Show(aMessage, "Error", aButtons, MessageBoxIcon.Error);
        }
    }
}
