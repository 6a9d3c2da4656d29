using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    /// <summary>
    /// Opens the Windows Registry Editor for the detection-rule key buttons. Both methods return
    /// false when regedit cannot be started (for example when elevation is declined).
    /// </summary>
    public static class RegistryEditorLauncher
    {
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>Brings a running Registry Editor to the front, or starts one.</summary>
        public static bool BringToFront()
        {
            var running = Process.GetProcessesByName("regedit").FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
            if (running != null)
            {
                ShowWindow(running.MainWindowHandle, 9); // SW_RESTORE
                return SetForegroundWindow(running.MainWindowHandle);
            }
            return Start("");
        }

        /// <summary>
        /// Opens a Registry Editor at keyPath: regedit starts at the key stored as its LastKey, so
        /// that is set first, and -m opens a new window even when one is already running.
        /// Short hive names (HKLM, HKCU, …) are written out.
        /// </summary>
        public static bool NavigateTo(string keyPath)
        {
            string key = (keyPath ?? "").Trim().Trim('\\');
            foreach (var (shortName, longName) in new[] {
                ("HKLM", "HKEY_LOCAL_MACHINE"), ("HKCU", "HKEY_CURRENT_USER"), ("HKCR", "HKEY_CLASSES_ROOT"),
                ("HKU", "HKEY_USERS"), ("HKCC", "HKEY_CURRENT_CONFIG") })
                if (key.Equals(shortName, StringComparison.OrdinalIgnoreCase) || key.StartsWith(shortName + "\\", StringComparison.OrdinalIgnoreCase))
                    key = longName + key.Substring(shortName.Length);
            try
            {
                using var applet = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit");
                applet.SetValue("LastKey", "Computer\\" + key);
            }
            catch { return false; }
            return Start("-m");
        }

        private static bool Start(string arguments)
        {
            try
            {
                // regedit asks for elevation, which needs the shell to start it.
                using var p = Process.Start(new ProcessStartInfo("regedit.exe", arguments) { UseShellExecute = true });
                return p != null;
            }
            catch { return false; }
        }
    }
}
