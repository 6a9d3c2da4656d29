using System.IO;

namespace SwiftPack.Views;

/// <summary>
/// Appends a verbose msiexec log argument pointing to a per-package log file in %TEMP%.
/// </summary>
public static class MsiLog
{
    public static string With(string args, string msiFile, string phase)
    {
        try
        {
            // Sanitize filename: replace invalid chars with _
            var baseName = Path.GetFileNameWithoutExtension(msiFile ?? "");
            // A null or blank name falls back to "package", which gives package_<phase>.log.
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "package";
            foreach (var c in Path.GetInvalidFileNameChars())
                baseName = baseName.Replace(c, '_');
            var logPath = Path.Combine(
                Path.GetTempPath(),
                baseName + "_" + phase + ".log");
            // For example, Setup.msi with phase "install" adds /l*v "%TEMP%\Setup_install.log".
            var logArg = $"/l*v \"{logPath}\"";
            return string.IsNullOrWhiteSpace(args) ? logArg : $"{args.Trim()} {logArg}";
        }
        catch { return args ?? ""; }
    }
}
