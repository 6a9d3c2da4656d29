/*
 * Runs a downloaded source installer and then its uninstaller on a background task, both elevated
 * through the shell, and logs every step to one log file. When the silent part ends it either
 * starts the host's package chain or tells the page the flow finished. A lock-guarded token source
 * and process field let Cancel, or a newer Run, stop the live chain; each step checks the token,
 * and a cancelled run ends its own flow through EndCancelledFlow. After a successful install it
 * tries to write Icon.png into PendingPerAppFolder, finding an icon through the MSI product code
 * or through name matching against registry uninstall entries, and reports the path through
 * OnSourceIconWritten. The uninstall command comes from the best-matching registry entry and falls
 * back to the downloaded file; every host and page call is marshalled through the application
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    /// <summary>
    /// All state here is static, so every host shares one live chain, one set of copy-to-Documents
    /// overrides, one pending per-app folder and one icon callback.
    /// </summary>
    public static class AutoSilentRunner
    {
        // ── Single-flight control ─────────────────────────────────
        // Only one silent install/uninstall chain is live at a time. Cancel()
        // signals the current token and kills the running installer process.
        private static readonly object _silentLock = new object();
        /// <summary>
        /// Token source of the newest run. Each Run cancels, disposes and replaces it, and
        /// EndCancelledFlow compares against it to tell whether a cancelled run still owns the
        /// flow.
        /// </summary>
        private static CancellationTokenSource _silentCts;
        /// <summary>
        /// Installer or uninstaller process of the current run while it is being waited on, and
        /// null between steps. It is set and cleared under _silentLock so Cancel can kill it.
        /// </summary>
        private static System.Diagnostics.Process _silentProc;

        /// <summary>
        /// Cancels the token first so the 200 ms polling loops in Run stop waiting, then kills the
        /// whole process tree. Each action sits in its own catch, so a disposed source or an
        /// already exited process is ignored.
        /// </summary>
        public static void Cancel()
        {
            lock (_silentLock)
            {
                try { _silentCts?.Cancel(); } catch { }
                try { if (_silentProc != null && !_silentProc.HasExited) _silentProc.Kill(true); } catch { }
            }
        }

    // A cancelled run ends the auto flow it began; a newer run that replaced it keeps its own.
    private static void EndCancelledFlow(IAutoSilentHost host, CancellationToken token)
    {
        // Returns without touching the page when Run has since swapped in a new token source.
        // Example: run A is cancelled because run B starts; _silentCts now holds B's token, so A's
        // call does nothing and B keeps the flow it began.
        lock (_silentLock) { if (_silentCts == null || _silentCts.Token != token) return; }
        // AbortAutoFlow is a UI call, so it goes through the dispatcher; Invoke blocks the
        // background task until it has run.
        Application.Current?.Dispatcher.Invoke(() => { try { host.AutoPackagePage?.AbortAutoFlow(); } catch { } });
    }

    /// <summary>
    /// Per-run copy-to-Documents overrides. An empty / null value clears the override so the run
    /// falls back to the default checkbox state.
    /// </summary>
    public static void SetCopyToDocumentsOverrides(string? copyLogsToDocuments, string? copyCsvToDocuments,
        string? copyHtmlToDocuments, string? copyTxtToDocuments, string? copyDocxToDocuments)
    {
        // A whitespace-only value counts as empty here, so "  " clears an override the same way
        // null does.
        ExecutePackageConfig.RuntimeCopyLogsOverride = string.IsNullOrWhiteSpace(copyLogsToDocuments) ? null : copyLogsToDocuments;
        ValidatePackagePage.RuntimeCopyCSVOverride  = string.IsNullOrWhiteSpace(copyCsvToDocuments)  ? null : copyCsvToDocuments;
        ValidatePackagePage.RuntimeCopyHtmlOverride = string.IsNullOrWhiteSpace(copyHtmlToDocuments) ? null : copyHtmlToDocuments;
        CreateDocumentPage.RuntimeCopyTxtOverride   = string.IsNullOrWhiteSpace(copyTxtToDocuments)  ? null : copyTxtToDocuments;
        CreateDocumentPage.RuntimeCopyDocxOverride  = string.IsNullOrWhiteSpace(copyDocxToDocuments) ? null : copyDocxToDocuments;
    }

    /// <summary>
    /// Runs the installer and the uninstaller silently, then optionally triggers AutoPackage.
    /// The log is written to <paramref name="unifiedLogPath"/>, or to the temp folder when none is given.
    /// </summary>
    public static void Run(
        IAutoSilentHost host,
        string installCmd, string uninstallCmd,
        string appName, string sourceAppName = "", string appVendor = "", string appVersion = "",
        string closeApps = "", string uninstallPath = "",
        string templateFolder = "",
        string downloadedFile = "",
        bool doCreatePackage = false,
        bool doInstallPkg    = false,
        bool doUninstallPkg  = false,
        string pkgInstallArgs = "",
        string pkgUninstallArgs = "",
        string unifiedLogPath = "",
        string copyLogsToDocuments = "",
        string copyCsvToDocuments = "",
        string copyHtmlToDocuments = "",
        string copyTxtToDocuments = "",
        string copyDocxToDocuments = "")
    {
        // Overrides are set on the caller's thread before the background task exists, so they are
        // already in place when Step 3 hands off to the package chain.
        SetCopyToDocumentsOverrides(copyLogsToDocuments, copyCsvToDocuments, copyHtmlToDocuments, copyTxtToDocuments, copyDocxToDocuments);

        // No folder → Documents default.
        CreateDocumentPage.RuntimeDocumentsFolder = null;

        // Keeps only the leading dotted-number part of the version for the log file name. For
        // example, "12.3.1 beta" gives "12.3.1", while a version with no leading digit such as
        // "v2" is used whole after trimming.
        Match _verMatch = Regex.Match(appVersion.Trim(), @"^[\d]+(?:\.[\d]+)*");
        string _logVersion = _verMatch.Success ? _verMatch.Value : appVersion.Trim();

        // The default name strips spaces from vendor and app name. For example, vendor "Big Co",
        // name "My App" and version "2.0 rc" give AutoPackage_BigCo_MyApp_2.0.log in the temp
        // folder.
        string logPath = !string.IsNullOrWhiteSpace(unifiedLogPath)
            ? unifiedLogPath
            : Path.Combine(Path.GetTempPath(),
                $"AutoPackage_{appVendor.Trim().Replace(" ", "")}_{appName.Replace(" ", "")}_{_logVersion}.log");

        // Cancel any earlier silent run so only ONE install/uninstall chain is live
        // at a time.
        CancellationToken token;
        // Cancel and EndCancelledFlow take the same lock, so they see either the previous run's
        // token source and process or the new pair, never a mix.
        lock (_silentLock)
        {
            // Any exception from a source that was already cancelled or disposed is swallowed, so
            // starting a new run does not fail because of the old one.
            try { _silentCts?.Cancel(); _silentCts?.Dispose(); } catch { }
            _silentCts  = new CancellationTokenSource();
            // Once this is cleared, Cancel can no longer reach the previous run's process through
            // this field. The earlier task still kills that process from its own polling loop when
            // it sees its cancelled token.
            _silentProc = null;
            token = _silentCts.Token;
        }

        // The silent phase is the start of the auto flow: the tab lock holds from here to the
        // flow's end (complete, abort, or finished with no package chain).
        host.AutoPackagePage?.BeginAutoFlow();

        // Everything below runs on a thread-pool thread and Run returns at once. Each host or page
        // call inside is sent back through Application.Current.Dispatcher.
        Task.Run(async () =>
        {
            // Appends one timestamped line per call and reopens the file each time. Write errors
            // are dropped, so logging cannot stop the chain.
            void Log(string msg)
            {
                try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}"); } catch { }
            }

            Log("=== SwiftPack Silent Install/Uninstall ===");
            Log($"App Name        : {appName}");
            Log($"App Vendor      : {appVendor}");
            Log($"App Version     : {appVersion}");
            Log($"Downloaded File : {downloadedFile}");
            Log($"Source path is resolved as: <SourceDownloadPath>\\<Vendor>\\<AppName Version>\\<filename>");
            Log($"Install Command : {installCmd}");
            Log($"Uninstall Command: {uninstallCmd}");
            Log($"Pkg Install Args : {pkgInstallArgs}");
            Log($"Pkg Uninstall Args: {pkgUninstallArgs}");
            Log("");

            // ── Step 1: Silent Install ──
            if (!string.IsNullOrWhiteSpace(installCmd) &&
                !string.IsNullOrWhiteSpace(downloadedFile))
            {
                // MSI/MSP sources are run through msiexec; anything else is started directly.
                string _instExe;
                string _instArgs;
                // The extension decides the launcher. .msi and .msp files are opened with msiexec
                // /i followed by what MsiLog.With returns for the install arguments; any other
                // file is launched itself with the arguments as given.
                string _instExt = Path.GetExtension(downloadedFile).ToLowerInvariant();
                if (_instExt == ".msi" || _instExt == ".msp")
                {
                    _instExe  = "msiexec.exe";
                    // TrimEnd drops the trailing space that is left when MsiLog.With returns an
                    // empty string.
                    _instArgs = $"/i \"{downloadedFile}\" {MsiLog.With(pkgInstallArgs, downloadedFile, "Install")}".TrimEnd();
                }
                else
                {
                    _instExe  = downloadedFile;
                    _instArgs = pkgInstallArgs.Trim();
                }

                Log($"--- Step 1: Silent Install ---");
                Log($"Executable : {_instExe}");
                Log($"Arguments  : {_instArgs}");
                Log($"Working Dir: {Path.GetDirectoryName(downloadedFile)}");

                // Checked before the elevation prompt so a run cancelled while the log header was
                // written does not start an installer. EndSilentPhase is still called so the host
                // leaves its silent state.
                if (token.IsCancellationRequested)
                {
                    Log("Install cancelled before start.");
                    Application.Current.Dispatcher.Invoke(() => host.EndSilentPhase());
                    EndCancelledFlow(host, token);
                    return;
                }

                // This BeginSilentPhase is paired with the EndSilentPhase in the finally below, so
                // the host's silent state is closed even when Process.Start throws.
                Application.Current.Dispatcher.Invoke(() => host.BeginSilentPhase("install"));

                var _instStart = DateTime.Now;
                // -1 remains the exit code when no process was obtained, and the success check
                // below treats it as failure.
                int _instExit = -1;
                bool _instFailed = false;
                try
                {
                    // UseShellExecute with the runas verb asks for elevation. If the UAC prompt is
                    // declined, Process.Start throws and the catch marks the install as failed.
                    var startInfo = new ProcessStartInfo(_instExe, _instArgs)
                    {
                        UseShellExecute = true,
                        Verb            = "runas"
                    };
                    // The installer runs from its own folder, so relative paths it uses resolve
                    // next to the downloaded file.
                    startInfo.WorkingDirectory = Path.GetDirectoryName(downloadedFile) ?? "";

                    Log("Starting install process...");
                    // With shell execute, Process.Start can return null. In that case no wait
                    // happens and the exit code below becomes -1.
                    var proc = Process.Start(startInfo);
                    // Published under the lock so Cancel can kill the installer while the loop
                    // below is waiting.
                    lock (_silentLock) { _silentProc = proc; }
                    if (proc != null)
                    {
                        // Waits in 200 ms slices instead of one blocking wait, so a cancellation
                        // is noticed within about 200 ms; the process tree is then killed and the
                        // loop left.
                        while (!proc.WaitForExit(200))
                        {
                            if (token.IsCancellationRequested)
                            {
                                try { if (!proc.HasExited) proc.Kill(true); } catch { }
                                break;
                            }
                        }
                    }
                    lock (_silentLock) { _silentProc = null; }
                    // -1 is used when no process was returned.
                    var exitCode = proc?.ExitCode ?? -1;
                    _instExit = exitCode;
                    Log(token.IsCancellationRequested ? "Install cancelled by user." : $"Install completed. Exit code: {exitCode}");
                }
                catch (Exception ex)
                {
                    _instFailed = true;
                    Log($"Install FAILED: {ex.Message}");
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() => host.EndSilentPhase());
                }

                if (!token.IsCancellationRequested)
                {
                    // Exit codes 0 and 3010 (the Windows Installer code for success with a restart
                    // required) count as success. Any other code, including -1 or an exception
                    // from the launch, fails the step.
                    bool _instOk = !_instFailed && (_instExit == 0 || _instExit == 3010);
                    // The result is recorded under the InstallSource key before the dialog is
                    // shown.
                    AutoFlowStatus.Set("InstallSource", _instOk ? AutoFlowStatus.State.Ok : AutoFlowStatus.State.Failed);
                    // The result dialog is built on the UI thread, and Invoke makes the task wait
                    // until ShowSilentSourceDialog returns.
                    Application.Current.Dispatcher.Invoke(() =>
                        AutoSilentRunner.ShowSilentSourceDialog(host.OwnerWindow, "Install Source Silently", _instOk, _instExit, _instStart,
                            Path.GetDirectoryName(downloadedFile) ?? "", logPath));

                    // ── GATE: stop everything on failure ──
                    // A failed source install aborts the whole silent chain — no uninstall
                    // source, no package build and no later step.
                    if (!_instOk)
                    {
                        Log("Install source silently FAILED - aborting: skipping Uninstall source, Create package and all subsequent steps.");
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Returning here skips Step 2 and Step 3. The page's flow is ended
                            // with AbortAutoFlow rather than NotifyAutoFlowFinishedNoChain.
                            try { host.AutoPackagePage.AbortAutoFlow(); } catch { }
                        });
                        return;
                    }

                    // ── Write Icon.png of the installed program into the per-app folder (an existing Icon.png is left alone)
                    string _extractIcoName = string.IsNullOrWhiteSpace(sourceAppName) ? appName : sourceAppName;
                    // Icon matching uses the source app name when one is given, the same name the
                    // registry uninstall lookup uses. EnsureSourceIcon's status line is logged
                    // whatever the outcome.
                    Log(EnsureSourceIcon(PendingPerAppFolder, _extractIcoName, downloadedFile, out string _srcIcon));
                    // The callback also runs when Icon.png already existed, because
                    // EnsureSourceIcon sets the path in that case too. Copying the delegate into
                    // _cb means a later reassignment of OnSourceIconWritten does not affect this
                    // call.
                    if (!string.IsNullOrWhiteSpace(_srcIcon) && OnSourceIconWritten is { } _cb)
                    {
                        string _iconForCb = _srcIcon;
                        // Exceptions from both the callback and Dispatcher.Invoke are swallowed,
                        // so icon handling does not interrupt the chain.
                        try { Application.Current?.Dispatcher.Invoke(() => { try { _cb(_iconForCb); } catch { } }); } catch { }
                    }
                }

                // Reached when cancellation arrived during or after the install. The status,
                // dialog and icon steps above were skipped in that case.
                if (token.IsCancellationRequested)
                {
                    Log("Aborting silent run after install cancellation.");
                    EndCancelledFlow(host, token);
                    return;
                }
            }
            else
            {
                Log("Step 1 skipped: no install command or downloaded file path.");
            }

            // ── Step 2: Silent Uninstall ──
            if (!string.IsNullOrWhiteSpace(uninstallCmd))
            {
                // First cancellation check of Step 2, made before the two-second pause and the
                // registry scan.
                if (token.IsCancellationRequested)
                {
                    Log("Uninstall cancelled before start.");
                    EndCancelledFlow(host, token);
                    return;
                }

                // Short pause after the install step before looking up the uninstall entry.
                await Task.Delay(2000);

                // Look up the actual registry uninstall string for the installed app.
                // We use this instead of our hardcoded EXE+args because the real uninstall
                // executable/command is embedded there by the vendor's own installer.
                string? registryUninstall = FindRegistryUninstallString(string.IsNullOrWhiteSpace(sourceAppName) ? appName : sourceAppName);
                // The lookup runs after the install step, so the entry the installer has just
                // registered is the one expected to match. Null sends Step 2 to the
                // downloaded-file fallback below.
                Log($"Registry UninstallString: {registryUninstall ?? "(not found)"}");

                // The uninstall command is built in one of four ways: an MSI entry with a product
                // code, an MSI entry without one, an EXE entry, or no registry entry at all.
                string _uninstExe;
                string _uninstArgs;
                if (!string.IsNullOrWhiteSpace(registryUninstall))
                {
                    // Split registry string into executable + args for Process.Start.
                    // MSI uninstall strings look like: MsiExec.exe /I{GUID} or MsiExec.exe /X{GUID}
                    // Non-MSI look like: "C:\Program Files\App\uninstall.exe" /S
                    string cmd = registryUninstall.Trim();
                    // Any mention of msiexec, in any letter case, sends the entry down the MSI
                    // branch.
                    if (cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // MSI path: extract GUID from string and rebuild as silent uninstall
                        var guidMatch = Regex.Match(cmd, @"\{[0-9A-Fa-f\-]{36}\}");
                        // Example: "MsiExec.exe /I{…}" with a braced 36-character code becomes "/x
                        // {…}" plus the MsiLog.With output, which turns a modify-style entry into
                        // an uninstall.
                        if (guidMatch.Success)
                        {
                            _uninstExe  = "msiexec.exe";
                            _uninstArgs = $"/x {guidMatch.Value} {MsiLog.With(pkgUninstallArgs, downloadedFile, "Uninstall")}".Trim();
                        }
                        else
                        {
                            // Couldn't extract GUID — reuse the registry arguments with /X
                            _uninstExe  = "msiexec.exe";
                            // Removes "msiexec.exe" and the spaces after it, then rewrites /I or
                            // /i to /X. For example, "msiexec.exe /i app.msi" gives "/X app.msi".
                            _uninstArgs = Regex.Replace(cmd, @"(?i)msiexec\.exe\s*", "").Trim()
                                              .Replace("/I", "/X").Replace("/i", "/X");
                            _uninstArgs = $"{_uninstArgs} {MsiLog.With(pkgUninstallArgs, downloadedFile, "Uninstall")}".Trim();
                        }
                    }
                    else
                    {
                        // EXE path: split exe from args (handle quoted exe paths)
                        string exeCandidate, argsCandidate;
                        if (cmd.StartsWith("\""))
                        {
                            int closeQuote = cmd.IndexOf('"', 1);
                            exeCandidate  = closeQuote > 0 ? cmd.Substring(1, closeQuote - 1) : cmd;
                            argsCandidate = closeQuote > 0 ? cmd.Substring(closeQuote + 1).TrimStart() : "";
                        }
                        else
                        {
                            int space  = cmd.IndexOf(' ');
                            exeCandidate  = space > 0 ? cmd.Substring(0, space) : cmd;
                            argsCandidate = space > 0 ? cmd.Substring(space + 1).TrimStart() : "";
                        }
                        _uninstExe  = exeCandidate;
                        // Package uninstall arguments are appended after the registry arguments,
                        // and Trim removes the gap when either part is empty.
                        _uninstArgs = $"{argsCandidate} {pkgUninstallArgs}".Trim();
                    }
                }
                else
                {
                    // Fallback: re-run the downloaded msi/exe with pkgUninstallArgs.
                    string _ext = Path.GetExtension(downloadedFile).ToLowerInvariant();
                    // Same extension rule as Step 1 but with /x, so msiexec uninstalls using the
                    // downloaded package itself.
                    if (_ext == ".msi" || _ext == ".msp")
                    {
                        _uninstExe  = "msiexec.exe";
                        _uninstArgs = $"/x \"{downloadedFile}\" {MsiLog.With(pkgUninstallArgs, downloadedFile, "Uninstall")}".TrimEnd();
                    }
                    else
                    {
                        _uninstExe  = downloadedFile;
                        _uninstArgs = pkgUninstallArgs.Trim();
                    }
                    Log("Registry not found — falling back to downloaded file.");
                }

                Log($"--- Step 2: Silent Uninstall ---");
                Log($"Executable : {_uninstExe}");
                Log($"Arguments  : {_uninstArgs}");

                // Checked again after the pause and the registry scan, so no elevation prompt
                // appears for a run that was cancelled meanwhile.
                if (token.IsCancellationRequested)
                {
                    Log("Uninstall cancelled before launch.");
                    EndCancelledFlow(host, token);
                    return;
                }

                // Same launch pattern as Step 1: elevated shell start, the process published to
                // _silentProc for Cancel, 200 ms polling, and EndSilentPhase in the finally.
                Application.Current.Dispatcher.Invoke(() => host.BeginSilentPhase("uninstall"));

                var _uninStart = DateTime.Now;
                int _uninExit = -1;
                bool _uninFailed = false;
                try
                {
                    var startInfo = new ProcessStartInfo(_uninstExe, _uninstArgs)
                    {
                        UseShellExecute = true,
                        Verb            = "runas"
                    };

                    Log("Starting uninstall process...");
                    var proc = Process.Start(startInfo);
                    lock (_silentLock) { _silentProc = proc; }
                    if (proc != null)
                    {
                        while (!proc.WaitForExit(200))
                        {
                            if (token.IsCancellationRequested)
                            {
                                try { if (!proc.HasExited) proc.Kill(true); } catch { }
                                break;
                            }
                        }
                    }
                    lock (_silentLock) { _silentProc = null; }
                    var exitCode = proc?.ExitCode ?? -1;
                    _uninExit = exitCode;
                    Log(token.IsCancellationRequested ? "Uninstall cancelled by user." : $"Uninstall completed. Exit code: {exitCode}");
                }
                catch (Exception ex)
                {
                    _uninFailed = true;
                    Log($"Uninstall FAILED: {ex.Message}");
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() => host.EndSilentPhase());
                }

                if (!token.IsCancellationRequested)
                {
                    // Besides 0 and 3010, 1605 counts as success; it is the Windows Installer code
                    // for a product that is not installed, so an app already gone does not fail
                    // the step. Unlike Step 1, a failure here does not stop the chain.
                    bool _uninOk = !_uninFailed && (_uninExit == 0 || _uninExit == 3010 || _uninExit == 1605);
                    AutoFlowStatus.Set("UninstallSource", _uninOk ? AutoFlowStatus.State.Ok : AutoFlowStatus.State.Failed);
                    Application.Current.Dispatcher.Invoke(() =>
                        AutoSilentRunner.ShowSilentSourceDialog(host.OwnerWindow, "Uninstall Source Silently", _uninOk, _uninExit, _uninStart, "", logPath));
                }

                if (token.IsCancellationRequested)
                {
                    Log("Aborting silent run after uninstall cancellation.");
                    EndCancelledFlow(host, token);
                    return;
                }
            }
            else
            {
                Log("Step 2 skipped: uninstall not requested.");
            }

            // The log file path is written at the end of the silent part, so it is the last line
            // of this run's silent log.
            Log("");
            Log($"Log file: {logPath}");

            // ── Step 3: Trigger AutoPackage ──
            if (doCreatePackage && !string.IsNullOrWhiteSpace(downloadedFile))
            {
                // Package building needs the downloaded file, so without one this branch is
                // skipped and the flow ends as if no package had been requested.
                Log("--- Step 3: Triggering AutoPackage ---");
                // Hands all inputs to the host on the UI thread; the auto flow begun above then
                // continues under the host's package chain.
                Application.Current.Dispatcher.Invoke(() => host.StartAutoPackageChain(
                    downloadedFile, pkgInstallArgs, pkgUninstallArgs,
                    appVendor, appName, closeApps, appVersion, uninstallPath, templateFolder,
                    doInstallPkg, doUninstallPkg));
            }
            else
            {
                // With no package chain, the page is told the flow has finished, which is the
                // third way the flow lock taken by BeginAutoFlow ends.
                Application.Current.Dispatcher.Invoke(() => { try { host.AutoPackagePage.NotifyAutoFlowFinishedNoChain(); } catch { } });
            }
        });
    }

    /// <summary>
    /// Result dialog shown after the silent install / uninstall phase: start, finish and
    /// duration, the path (install phase only), the exit code and the log file.
    /// </summary>
    private static void ShowSilentSourceDialog(Window owner, string phaseLabel, bool success, int exitCode, DateTime startTime, string path, string logPath)
    {
        // Nothing is shown when AutoShowMessageBox.Value is false; the caller has already recorded
        // the status in AutoFlowStatus.
        if (!AutoShowMessageBox.Value) return;
        try
        {
            var endTime = DateTime.Now;
            var dur = endTime - startTime;
            // Duration text examples: 125.4 s gives "2m 5s", 7.9 s gives "7s", and 0.35 s gives
            // "350ms".
            string durStr = dur.TotalMinutes >= 1
                ? $"{(int)dur.TotalMinutes}m {dur.Seconds}s"
                : dur.TotalSeconds >= 1
                    ? $"{(int)dur.TotalSeconds}s"
                    : $"{(int)dur.TotalMilliseconds}ms";

            // The phase kind is taken from the label text, so only a label starting with
            // "Uninstall" hides the Path field.
            bool isUninstall = phaseLabel.StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase);
            string verdict = success ? phaseLabel + " - Complete" : phaseLabel + " - Failed";

            var fields = new List<(string Label, string Value, bool Mono)>
            {
                ("Time", $"Started: {startTime:HH:mm:ss}  Finished: {endTime:HH:mm:ss}  Duration: {durStr}", false),
            };
            // The uninstall phase has no single install path to show — skip it there.
            if (!isUninstall)
                fields.Add(("Path", path ?? "", false));
            fields.Add(("Exit Code", exitCode.ToString(), true));
            if (!string.IsNullOrWhiteSpace(logPath))
                fields.Add(("Log", logPath, false));

            // Any exception while building or showing the dialog is swallowed, so the silent chain
            // carries on either way.
            AutoStatusDialog.Show(owner, verdict, "↧", success, fields, path, logPath);
        }
        catch { }
    }

        /// <summary>
        /// Reads the uninstall command from the Windows registry for an installed app.
        /// Every significant token of the app name must appear in the registered
        /// DisplayName; entries with more than three extra tokens are skipped, and the
        /// best-scoring match wins.
        /// </summary>
        private static string? FindRegistryUninstallString(string appName)
        {
            if (string.IsNullOrWhiteSpace(appName)) return null;
            // Lower-cases the name and collapses runs of whitespace to single spaces before
            // splitting it into tokens.
            appName = appName.ToLowerInvariant().Trim();
            appName = System.Text.RegularExpressions.Regex.Replace(appName, @"\s+", " ");

            // Short words and pure version numbers are dropped. A name made only of such words,
            // e.g. "7z 2.0", therefore leaves no tokens and returns null.
            string[] targetTokens = SplitTokens(appName);
            if (targetTokens.Length == 0) return null;

            // Searched in order: the machine-wide uninstall key, its WOW6432Node twin that holds
            // 32-bit entries on 64-bit Windows, then the current user's key.
            var hives = new[]
            {
                (Hive: Microsoft.Win32.Registry.LocalMachine, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Hive: Microsoft.Win32.Registry.LocalMachine, Path: @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Hive: Microsoft.Win32.Registry.CurrentUser, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
            };

            string? best = null;
            // bestScore starts at 0. Every entry that gets this far matches at least one token
            // with at most three extras, so its score is at least 7 and can win.
            int bestScore = 0;

            foreach (var entry in hives)
            {
                try
                {
                    using var key = entry.Hive.OpenSubKey(entry.Path);
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using var subKey = key.OpenSubKey(subKeyName);
                            if (subKey == null) continue;

                            // Entries without a DisplayName string are skipped.
                            var displayName = (subKey.GetValue("DisplayName") as string ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(displayName)) continue;

                            displayName = System.Text.RegularExpressions.Regex.Replace(displayName.ToLowerInvariant(), @"\s+", " ");
                            string[] dnTokens = SplitTokens(displayName);
                            if (dnTokens.Length == 0) continue;

                            int matched   = targetTokens.Count(t => dnTokens.Any(d => d.Equals(t, StringComparison.OrdinalIgnoreCase)));
                            int strays    = dnTokens.Length - matched;

                            if (matched < targetTokens.Length) continue; // missing a target token
                            if (strays > 3) continue;                    // sub-component siblings, other products

                            var candidate = subKey.GetValue("UninstallString") as string;
                            if (string.IsNullOrWhiteSpace(candidate)) continue;

                            // Each matched token is worth 10 and each extra token costs 1.
                            // Example: target "acme editor" against "Acme Editor 5.2 (x64
                            // Edition)" gives tokens acme, editor, (x64, edition), so matched 2,
                            // strays 2 and score 18. Only a strictly higher score replaces best,
                            // so ties keep the earliest hive and subkey.
                            int score = matched * 10 - strays;
                            if (score > bestScore)
                            {
                                bestScore = score;
                                best      = candidate;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return best;
        }

        /// <summary>
        /// Significant tokens of a DisplayName / app name used by the registry matching
        /// (3+ char words, not version-only).
        /// </summary>
        private static string[] SplitTokens(string value)
        {
            // Splits on space, dash, underscore and dot, then drops words under three characters
            // and all-digit words. For example, "my-app_pro 2024" gives [app, pro].
            return value.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 3 && !System.Text.RegularExpressions.Regex.IsMatch(w, @"^\d[\d\.]*$"))
                .ToArray();
        }

        /// <summary>
        /// Best icon source (an .exe/.dll with icon resources, or a stored MSI product icon).
        /// An MSI download is looked up exactly by its product code first; otherwise the
        /// same weighted DisplayName matching as <see cref="FindRegistryUninstallString"/>
        /// is used, keeping the highest-scoring entry that has a resolvable icon.
        /// </summary>
        private static string? FindInstalledIconSourceByName(string appName, string downloadedFile = "")
        {
            // Same filtering as SplitTokens, except that tabs also separate words; whitespace
            // needs no collapsing because empty entries are removed.
            string[] IconTokens(string value)
            {
                return value.Split(new[] { ' ', '-', '_', '.', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length >= 3 && !w.All(ch => char.IsDigit(ch) || ch == '.'))
                    .ToArray();
            }

            // For an existing .msi or .msp download, the product code read from the file gives an
            // exact Windows Installer lookup before any name matching. An empty result falls
            // through to the name search.
            string _ext = Path.GetExtension(downloadedFile ?? "").ToLowerInvariant();
            if (_ext == ".msi" || _ext == ".msp")
            {
                if (File.Exists(downloadedFile))
                {
                    string _byMsi = ResolveMsiProductIcon(ReadMsiProductCodeFromFile(downloadedFile));
                    if (_byMsi.Length > 0) return _byMsi;
                }
            }

            if (string.IsNullOrWhiteSpace(appName)) return null;
            var targetTokens = IconTokens(appName.ToLowerInvariant().Trim());
            if (targetTokens.Length == 0) return null;

            var hives = new[]
            {
                (Hive: Microsoft.Win32.Registry.LocalMachine, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Hive: Microsoft.Win32.Registry.LocalMachine, Path: @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Hive: Microsoft.Win32.Registry.CurrentUser, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
            };

            string? best = null;
            int bestScore = 0;

            foreach (var entry in hives)
            {
                try
                {
                    using var key = entry.Hive.OpenSubKey(entry.Path);
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using var subKey = key.OpenSubKey(subKeyName);
                            if (subKey == null) continue;

                            var displayName = (subKey.GetValue("DisplayName") as string ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(displayName)) continue;

                            var dnTokens = IconTokens(displayName.ToLowerInvariant());
                            if (dnTokens.Length == 0) continue;

                            int matched = targetTokens.Count(t => dnTokens.Any(d => d.Equals(t, StringComparison.OrdinalIgnoreCase)));
                            int strays  = dnTokens.Length - matched;

                            if (matched < targetTokens.Length) continue; // missing a target token
                            if (strays > 3) continue; // sub-component siblings, other products

                            // Here an entry only counts when IconSourceFromKey resolves an icon,
                            // so a better-named entry without an icon loses to a weaker match that
                            // has one.
                            string? candidate = IconSourceFromKey(subKey, subKeyName);
                            if (candidate == null) continue; // no resolvable icon for this entry

                            // Same scoring and tie rule as FindRegistryUninstallString.
                            int score = matched * 10 - strays;
                            if (score > bestScore)
                            {
                                bestScore = score;
                                best      = candidate;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return best;
        }

        /// <summary>
        /// Icon source of one uninstall entry:
        ///    1 - the key's own DisplayIcon
        ///    2 - the MSI product icon when the subkey name is a product code
        ///    3 - the largest .exe in a candidate install folder
        /// </summary>
        private static string? IconSourceFromKey(Microsoft.Win32.RegistryKey key, string subKeyName)
        {
            // DisplayIcon wins when, after quote, index and environment handling, it points to an
            // existing file.
            string _disp = ResolveIconFilePath(key.GetValue("DisplayIcon") as string ?? "");
            if (_disp != "") return _disp;

            // A subkey name written as a braced code is treated as an MSI product code. Any other
            // name gives "", which ResolveMsiProductIcon rejects at once.
            string _product = !string.IsNullOrEmpty(subKeyName) && subKeyName.StartsWith("{") && subKeyName.EndsWith("}") ? subKeyName : "";

            string _msiIcon = ResolveMsiProductIcon(_product);
            if (_msiIcon != "") return _msiIcon;

            // Folders are tried in EnumerateFolderCandidates order. The first folder with any
            // top-level .exe decides the result, and a folder that cannot be read is skipped.
            foreach (string _folder in EnumerateFolderCandidates(key))
            {
                try
                {
                    string[] _exes = Directory.GetFiles(_folder, "*.exe", SearchOption.TopDirectoryOnly);
                    if (_exes.Length > 0)
                    {
                        // Pick the largest EXE.
                        return _exes.OrderByDescending(f => new FileInfo(f).Length).First();
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Existing install folders named by an uninstall entry: InstallLocation, the folder
        /// of DisplayIcon, then InstallSource. The Windows Installer cache folder is skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateFolderCandidates(Microsoft.Win32.RegistryKey key)
        {
            string winInstaller;
            // Folders under the Windows Installer cache are excluded. A fixed path is used if the
            // Windows folder lookup throws.
            try { winInstaller = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer"); }
            catch { winInstaller = @"C:\Windows\Installer"; }

            // Trims spaces and quotes, expands %VAR% tokens and strips trailing separators. For
            // example, "\"%SystemDrive%\App\\\"" becomes something like C:\App.
            string NormalizeFolder(string? s)
            {
                string v = (s ?? "").Trim().Trim('"');
                try { v = Environment.ExpandEnvironmentVariables(v); } catch { }
                return v.TrimEnd(Path.DirectorySeparatorChar);
            }

            bool IsUsableFolder(string v)
            {
                // The prefix comparison ignores case, so C:\WINDOWS\Installer\… is excluded as
                // well.
                return v.Length > 0 && Directory.Exists(v) && !v.StartsWith(winInstaller, StringComparison.OrdinalIgnoreCase);
            }

            string _location = NormalizeFolder(key.GetValue("InstallLocation") as string);
            // This is a lazy iterator, so later registry values are only read if the caller keeps
            // enumerating; IconSourceFromKey stops at the first folder that has an .exe.
            if (IsUsableFolder(_location)) yield return _location;

            string _inst = ResolveIconFilePath(key.GetValue("DisplayIcon") as string ?? "");
            if (_inst.Length > 0)
            {
                // DisplayIcon may name a file that is not an executable, so its folder is offered
                // as a place to look for one.
                string _dir = NormalizeFolder(Path.GetDirectoryName(_inst));
                if (IsUsableFolder(_dir)) yield return _dir;
            }

            string _source = NormalizeFolder(key.GetValue("InstallSource") as string);
            if (IsUsableFolder(_source)) yield return _source;
        }

        /// <summary>
        /// Normalizes an icon path: strips quotes and a trailing `,index`,
        /// expands `%…%` tokens, and returns "" when the file does not exist.
        /// </summary>
        private static string ResolveIconFilePath(string displayIcon)
        {
            // Leading and trailing quotes are removed first, so a quoted path with an index such
            // as "\"C:\App\a.exe\",0" still resolves.
            string v = (displayIcon ?? "").Trim().Trim('"');

            if (v.Length == 0)
                return "";

            // A trailing ",N" icon index is dropped only when the text after the last comma parses
            // as an integer and the comma is past position 1. For example, "C:\App\app.exe,0"
            // gives C:\App\app.exe, while "C:\A,B\x.ico" keeps its comma.
            int comma = v.LastIndexOf(',');
            if (comma > 1 && int.TryParse(v.Substring(comma + 1).Trim(), out _))
                v = v.Substring(0, comma).Trim().Trim('"');

            if (v.Length == 0) 
                return "";

            try { v = Environment.ExpandEnvironmentVariables(v); } catch { }

            // Only existing files are returned; a missing file gives "", and callers test for
            // that.
            if (!File.Exists(v)) return "";

            return v;
        }

        /// <summary>
        /// Windows Installer product icon as a stored file, looked up by product code
        /// through MsiGetProductInfo("ProductIcon").
        /// </summary>
        private static string ResolveMsiProductIcon(string productCode)
        {
            var _product = (productCode ?? "").Trim();
            // Anything not starting with '{' is rejected before msi.dll is called, which covers
            // the empty code passed for non-MSI subkeys.
            if (_product.Length == 0 || _product[0] != '{') return "";

            try
            {
                uint _len = 0;
                // First half of the two-call pattern: with a null buffer, MsiGetProductInfo writes
                // the needed length in characters, without the terminating null, into _len.
                MsiGetProductInfo(_product, "ProductIcon", null, ref _len);
                if (_len == 0) return "";

                // One extra character is reserved for the terminating null, and _len is reset to
                // the buffer capacity, as the second call requires.
                var _sb = new System.Text.StringBuilder((int)_len + 1);
                _len = (uint)_sb.Capacity;
                // A non-zero return is a Windows Installer error, such as an unknown product or
                // one without a ProductIcon, and yields "".
                if (MsiGetProductInfo(_product, "ProductIcon", _sb, ref _len) != 0)
                    return "";

                var _raw = _sb.ToString().Trim().Trim('"');
                if (_raw.Length == 0) return "";

                try { _raw = Environment.ExpandEnvironmentVariables(_raw); } catch { }

                // ResolveIconFilePath also drops an icon index and confirms that the stored icon
                // file exists.
                var _resolved = ResolveIconFilePath(_raw);
                if (_resolved.Length == 0) return "";

                return _resolved;
            }
            catch { return ""; }
        }

        /// <summary>
        /// An MSI's own product code (`{GUID}`) read straight out of the file,
        /// used as an exact key to the Windows Installer icon.
        /// </summary>
        private static string ReadMsiProductCodeFromFile(string msiPath)
        {
            string productCode = "";
            // The Windows Installer automation object is used late-bound through reflection on a
            // dedicated STA thread. The caller joins that thread, so the method is synchronous
            // from any calling thread.
            var thread = new System.Threading.Thread(() =>
            {
                object? installer = null, database = null, view = null, record = null;
                try
                {
                    Type? t = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                    if (t == null) return;

                    installer = Activator.CreateInstance(t);
                    // Open mode 0 opens the package database read-only.
                    database  = t.InvokeMember("OpenDatabase", System.Reflection.BindingFlags.InvokeMethod, null, installer, new object[] { msiPath, 0 });
                    // Reads the ProductCode row of the Property table. Fetch returns null when no
                    // such row exists, and the result then stays empty.
                    view      = database.GetType().InvokeMember("OpenView", System.Reflection.BindingFlags.InvokeMethod, null, database, new object[] { "SELECT Value FROM Property WHERE Property='ProductCode'" });
                    var viewType = view.GetType();
                    viewType.InvokeMember("Execute", System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                    record = viewType.InvokeMember("Fetch", System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                    if (record != null)
                        productCode = record.GetType().InvokeMember("StringData", System.Reflection.BindingFlags.GetProperty, null, record, new object[] { 1 }) as string ?? "";
                }
                catch { }
                finally
                {
                    // Released in reverse order of creation, and each call tolerates null, so a
                    // failure at any step still frees what had been created.
                    ReleaseComObject(record);
                    ReleaseComObject(view);
                    ReleaseComObject(database);
                    ReleaseComObject(installer);
                }
            });
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            thread.Join();
            return productCode.Trim();
        }

        private static void ReleaseComObject(object? o)
        {
            // Null objects and release failures are ignored, so the finally block above cannot
            // throw.
            try { if (o != null) Marshal.ReleaseComObject(o); } catch { }
        }

        /// <summary>
        /// Largest icon (as PNG) from the file at <paramref name="path"/>: exe/dll icon resources, or the frames of an icon file.
        /// </summary>
        private static byte[]? ExtractLargestIconPng(string path)
        {
            try
            {
                BitmapSource? best = null;
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".exe" || ext == ".dll")
                {
                    // For executables and DLLs, icon index 0 is tried at 256, 128, 64, 48 and then
                    // 32 pixels, and the first size that yields a bitmap is kept.
                    foreach (int size in new[] { 256, 128, 64, 48, 32 })
                    {
                        var handles = new IntPtr[1];
                        var ids = new int[1];
                        // A result of 0 or less, or a zero handle, means no icon was delivered at
                        // this size, so the next smaller size is tried.
                        if (PrivateExtractIcons(path, 0, size, size, handles, ids, 1, 0) <= 0 || handles[0] == IntPtr.Zero)
                            continue;

                        try
                        {
                            // The handle is destroyed in finally whether or not conversion
                            // succeeds, so no icon handle is left behind for any size tried.
                            best = Imaging.CreateBitmapSourceFromHIcon(handles[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        }
                        finally
                        {
                            DestroyIcon(handles[0]);
                        }
                        if (best != null) break;
                    }
                }
                else
                {
                    // Other files, such as an .ico named by DisplayIcon, are decoded frame by
                    // frame and the frame with the most pixels is kept. OnLoad caching reads the
                    // data before the stream is closed.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    foreach (var frame in decoder.Frames)
                    {
                        // The strict comparison keeps the first frame among frames of equal area.
                        if (best == null || frame.PixelWidth * frame.PixelHeight > best.PixelWidth * best.PixelHeight)
                            best = frame;
                    }
                }

                if (best == null) return null;

                // The chosen bitmap is re-encoded as a single-frame PNG in memory; any failure
                // along the way returns null.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(best));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// MsiGetProductInfo returns a Windows error code, where 0 means success, and takes the
        /// buffer size in characters by reference.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder? lpValueBuf, ref uint pcchValueBuf);
        /// <summary>
        /// PrivateExtractIcons fills phicon with icon handles that the caller must free, which
        /// ExtractLargestIconPng does with DestroyIcon.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int PrivateExtractIcons(string lpszFile, int nIconIndex, int cxIcon, int cyIcon, IntPtr[] phicon, int[] piconid, int nIcons, int flags);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Writes Icon.png into the per-app folder, taken from the installed program's
        /// own icon. Never overwrites an existing Icon.png. Best-effort: returns a
        /// human-readable status line for the silent-run log.
        /// </summary>
        private static string EnsureSourceIcon(string? perAppFolder, string appName, string downloadedFile, out string iconPath)
        {
            // iconPath stays empty except when Icon.png already exists or has just been written,
            // which is what Run checks before invoking the callback.
            iconPath = "";
            try
            {
                var _dir = (perAppFolder ?? "").Trim();
                // An unset or missing folder (PendingPerAppFolder defaults to "") ends here
                // without any registry search.
                if (_dir.Length == 0 || !Directory.Exists(_dir))
                    return "Icon.png not created - per-app folder not set or missing.";

                var _icoPath = Path.Combine(_dir, "Icon.png");

                // An existing Icon.png is never replaced, but its path is still reported so the
                // callback can use it.
                if (File.Exists(_icoPath))
                {
                    iconPath = _icoPath;
                    return "Icon.png already exists - left as it is: " + _icoPath;
                }

                // The source is looked up by MSI product code first, then through the best
                // name-matched uninstall entry via its DisplayIcon, MSI product icon or largest
                // top-level exe.
                string? _src = FindInstalledIconSourceByName(appName, downloadedFile);
                if (_src == null)
                    return "Icon.png not created - no uninstall entry for this app to take an icon from.";

                byte[]? _png = ExtractLargestIconPng(_src);
                if (_png == null)
                    return "Icon.png not created - no icon could be read from " + _src + ".";

                // WriteAllBytes creates or replaces the file; errors such as denied access become
                // the status line in the catch below.
                File.WriteAllBytes(_icoPath, _png);
                iconPath = _icoPath;
                return "Icon.png created -> " + _icoPath + "  (from " + Path.GetFileName(_src) + ")";
            }
            catch (Exception ex)
            {
                return "Icon.png not created - " + ex.Message;
            }
        }

        /// <summary>
        /// Per-app folder that receives Icon.png during the silent run.
        /// </summary>
        public static string PendingPerAppFolder = "";

        /// <summary>
        /// Called on the UI thread with the Icon.png path once the icon is available.
        /// </summary>
        public static Action<string> OnSourceIconWritten = null;
    }
}
