using System.Runtime.InteropServices;
using System.Threading;

namespace System.Windows.Forms
{
    /// <summary>
    /// A MessageBox that closes itself when nobody answers it within the timeout.
    /// </summary>
    public static class DisappearingMessageBox
    {
        private const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Shows the box; after timeoutMs it is closed as if its close button were pressed.
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, int timeoutMs)
        {
            using (new System.Threading.Timer(state => CloseBox(caption), null, timeoutMs, Timeout.Infinite))
            {
                return MessageBox.Show(text, caption, buttons, icon);
            }
        }

        private static void CloseBox(string caption)
        {
            // "#32770" is the window class of dialog boxes, MessageBox's among them.
            IntPtr box = FindWindow("#32770", caption);
            if (box != IntPtr.Zero)
                SendMessage(box, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
