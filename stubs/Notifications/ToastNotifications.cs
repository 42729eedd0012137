// STAND-IN for the Windows 8 shell's toast notifications (the Start screen and its apps), a host
// facility this machine lacks. No Start screen or Windows Store app is ever in front here, so
// both checks answer false and the tray app shows no toast; a toast sent anyway is only traced.
using System.Diagnostics;

namespace Notifications
{
    public class ToastNotifications
    {
        /// <summary>
        /// Whether the Start screen is showing. There is none here.
        /// </summary>
        public bool IsMetroUIVisible()
        {
            return false;
        }

        /// <summary>
        /// Whether a full-screen Store app is in front. There are none here.
        /// </summary>
        public bool IsMetroAppVisible()
        {
            return false;
        }

        /// <summary>
        /// Would show the lines as a toast from the app whose Start-menu shortcut is shortcutName.
        /// </summary>
        public void SendToast(string[] lines, string shortcutName)
        {
            Trace.TraceInformation("Toast from {0}: {1}", shortcutName, string.Join(" / ", lines));
        }
    }
}
