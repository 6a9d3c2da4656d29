using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SwiftPack.Views
{
    /// <summary>
    /// Creates a .intunewin with IntuneWinAppUtil.exe. One runner for the Auto Package page, its
    /// IntuneWin step and the Create IntuneWin page.
    /// </summary>
    public static class IntuneWinAppUtilRunner
    {
        public static readonly string ToolPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Solvelix", "SwiftPack Studio", "Templates", "IntuneWinAppUtil.exe");

        /// <summary>
        /// The tool's inputs for a package script: its folder as the source, the toolkit's .exe
        /// beside it (else the script) as the setup file, and the package's Intune folder as output.
        /// </summary>
        public static (string Source, string Setup, string Output) FromScript(string scriptPath)
        {
            string dir = Path.GetDirectoryName(scriptPath)!;
            string exe = Path.ChangeExtension(scriptPath, ".exe");
            return (dir, Path.GetFileName(File.Exists(exe) ? exe : scriptPath), Path.Combine(Path.GetDirectoryName(dir) ?? dir, "Intune"));
        }

        /// <summary>
        /// Returns the path of the created .intunewin, or "" on failure or cancel.
        /// </summary>
        public static string Run(string sourceFolder, string setupFile,
                                 string outputFolder, System.Text.StringBuilder log,
                                 CancellationToken token = default,
                                 Action<Process>? onProcessStarted = null)
        {
            // Paths are wrapped in quotes but not escaped. A path that ends in a backslash, such
            // as "C:\src\", escapes its closing quote when the command line is parsed.
            string argString = $"-c \"{sourceFolder}\" -s \"{setupFile}\" -o \"{outputFolder}\" -q";
            log.AppendLine($"  IntuneWinAppUtil: {argString}");

            // A token already cancelled returns before any process starts. "" is the failure and
            // cancel result throughout.
            if (token.IsCancellationRequested) { return ""; }

            var psi = new ProcessStartInfo
            {
                FileName               = ToolPath,
                Arguments              = argString,
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true
            };

            // The started Process is handed to the caller so that it can be killed from outside.
            // It is handed over again as null once the process has exited.
            using var proc = Process.Start(psi)!;
            onProcessStarted?.Invoke(proc);

            // The watchdog thread sets this flag, and the calling thread reads it only after
            // watchdog.Wait(), which orders the write before the read.
            bool cancelled = false;
            using var watchdogCts = new CancellationTokenSource();
            // WaitAny returns 0 only for the caller's token. watchdogCts is cancelled after a
            // normal exit so the watchdog ends without killing anything.
            var watchdog = Task.Run(() =>
            {
                // kill when externally cancelled
                if (WaitHandle.WaitAny(new[] { token.WaitHandle, watchdogCts.Token.WaitHandle }) == 0
                    && !watchdogCts.IsCancellationRequested)
                {
                    // Kill can throw if the process exits between the HasExited check and the
                    // kill. That race is swallowed.
                    cancelled = true;
                    try { if (!proc.HasExited) proc.Kill(); } catch { }
                }
            });

            // read both streams before WaitForExit
            string stdOut = "";
            // Both pipes are drained before WaitForExit, so a full pipe buffer cannot block the
            // tool. stderr is read only after stdout hits EOF, though, so heavy stderr output can
            // still stall it.
            string stdErr = "";
            try { stdOut = proc.StandardOutput.ReadToEnd(); } catch { }
            try { stdErr = proc.StandardError.ReadToEnd();  } catch { }

            // watchdogCts is cancelled only after the exit, so a cancel that arrives while the
            // tool runs still kills it.
            proc.WaitForExit();
            watchdogCts.Cancel();
            // The watchdog is joined before `cancelled` is read and before the using block
            // disposes watchdogCts.
            watchdog.Wait();
            onProcessStarted?.Invoke(null);

            // A cancel takes priority over the exit code, because a killed process returns a
            // nonzero code.
            if (cancelled) { log.AppendLine("  .intunewin creation cancelled."); return ""; }

            if (!string.IsNullOrWhiteSpace(stdOut)) log.AppendLine(stdOut);
            if (!string.IsNullOrWhiteSpace(stdErr)) log.AppendLine(stdErr);

            // Any nonzero exit counts as failure, even if an output file was written.
            if (proc.ExitCode != 0)
            {
                log.AppendLine($"  ⚠ IntuneWinAppUtil exited with code {proc.ExitCode}");
                return "";
            }

            // The tool names its output after the setup file, e.g. setup "Foo.exe" gives
            // "<out>\Foo.intunewin".
            string stem       = System.IO.Path.GetFileNameWithoutExtension(setupFile);
            string expected   = System.IO.Path.Combine(outputFolder, stem + ".intunewin");
            if (System.IO.File.Exists(expected))
            {
                log.AppendLine($"  .intunewin: {expected}");
                return expected;
            }

            // fallback: any .intunewin in output folder
            var any = System.IO.Directory.GetFiles(outputFolder, "*.intunewin").FirstOrDefault();
            if (any != null) log.AppendLine($"  .intunewin (fallback): {any}");
            else             log.AppendLine($"  ⚠ .intunewin not found after tool run");
            return any ?? "";
        }
    }
}
