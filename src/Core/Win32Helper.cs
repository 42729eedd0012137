/*
 * Wraps a few user32 calls so callers never touch P/Invoke: greying or restoring a window's close
 * command through its system menu, bringing a window to the front, and setting the desktop
 * wallpaper. It also reduces the running Windows version to a short name. GetLastError is only
 * useful right after SetWallpaper.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.Core
{
    /// <summary>
    /// Thin wrappers over user32 calls, and the Windows version as a short name.
    /// </summary>
    public static class Win32Helper
    {
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x0;
        private const uint MF_GRAYED = 0x1;
        private const uint MF_ENABLED = 0x0;
        private const uint SPI_SETDESKWALLPAPER = 0x0014;
        /// <summary>
        /// Combined at 424 as 0x03: the new wallpaper is written to the user profile and the change
        /// is broadcast to running windows.
        /// </summary>
        private const uint SPIF_UPDATEINIFILE = 0x01;
        private const uint SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// SetLastError is set on this import alone, so Marshal.GetLastWin32Error reports a code
        /// only for SystemParametersInfo failures.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

        /// <summary>
        /// Greys out the window's close button (the X and Alt+F4).
        /// </summary>
        public static void DisableCloseButton(IntPtr hwnd)
        {
            // Passing false returns the window's own system menu, and MF_BYCOMMAND makes SC_CLOSE
            // match by command ID rather than by position.
            EnableMenuItem(GetSystemMenu(hwnd, false), SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
        }

        public static void EnableCloseButton(IntPtr hwnd)
        {
            // MF_ENABLED is 0, so this clears the grey flag set by DisableCloseButton.
            EnableMenuItem(GetSystemMenu(hwnd, false), SC_CLOSE, MF_BYCOMMAND | MF_ENABLED);
        }

        public static bool SetForegroundWindow(int hwnd)
        {
            return NativeSetForegroundWindow(new IntPtr(hwnd));
        }

        /// <summary>
        /// Sets the desktop wallpaper to the image file; false on failure, with GetLastError set.
        /// </summary>
        public static bool SetWallpaper(string filename)
        {
            return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, filename, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }

        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// "VISTA", "WIN7", "WIN8" (8 and 8.1), "WIN10", or "OTHER".
        /// </summary>
        public static string OS
        {
            get
            {
                Version version = Environment.OSVersion.Version;
                // Checked first, so a non-NT platform yields OTHER whatever its version numbers.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return "OTHER";
                if (version.Major >= 10) return "WIN10";
                // Windows 8 is 6.2 and 8.1 is 6.3; both have Minor of at least 2, so both give
                // WIN8.
                if (version.Major == 6 && version.Minor >= 2) return "WIN8";
                if (version.Major == 6 && version.Minor == 1) return "WIN7";
                if (version.Major == 6) return "VISTA";
                // Reached by versions below 6, for example 5.1, which gives OTHER.
                return "OTHER";
            }
        }
    }
}
