using System;
using System.Windows.Forms;

namespace SOLLATRA.LibCore.Messages
{
    /// <summary>
    /// Message boxes shared by the SOLLATRA controls.
    /// </summary>
    public static class FormMsg
    {
        /// <summary>
        /// This shows a modal error box owned by the given window. A null text shows the
        /// exception's message.
        /// </summary>
        public static void ShowError(IWin32Window owner, Exception ex, string? text, string caption)
        {
            MessageBox.Show(owner, text ?? ex.Message, caption,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
