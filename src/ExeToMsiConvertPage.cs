using System.Diagnostics;
using System.IO;

namespace SwiftPack.Views;

/// <summary>Source-uninstall helper used by the Auto Package completion chain.</summary>
internal static class ExeToMsiConvertPage
{
    /// <summary>
    /// Runs the app's own uninstaller silently and elevated, waits for it and returns its exit
    /// code, or -1 when it could not be started. The package folder is the working folder when
    /// the uninstaller's own folder is unknown.
    /// </summary>
    public static int RunAppUninstallerSilently(string uninstallerPath, string arguments, string packageFolder)
    {
        var dir = Path.GetDirectoryName(uninstallerPath);
        // A missing uninstaller or a declined elevation makes Start throw: not started either.
        try
        {
            using var process = Process.Start(new ProcessStartInfo(uninstallerPath, arguments ?? "")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) ? dir : packageFolder ?? "",
            });
            if (process == null) return -1;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception) { return -1; }
    }
}
