using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using SwiftPack.Models;

namespace SwiftPack.Views
{
    /// <summary>
    /// Lightweight host window — shows only AutoPackagePage.
    /// Other SwiftPack pages (Settings, Vendors, Repository, etc.) are not included.
    /// Exposes NavigateAndTriggerAutoPackage() to start package creation for a downloaded file.
    /// </summary>
    public partial class AutoMainWindow : Window, IAutoPackageHost
    {
        // Exposed so SourceDownloadPage can pre-populate and trigger auto-create
        public AutoPackagePage AutoPackagePage => _autoPackagePage;
        private readonly AutoPackagePage _autoPackagePage = new();
        private readonly SourceDownloadPage _sourceDownloadPage; // shared download state
        private System.Windows.Threading.DispatcherTimer? _globalScheduleTimer;
        private readonly object _silentLock = new();
        private CancellationTokenSource? _silentCts;
        private System.Diagnostics.Process? _silentProc;

        public AutoMainWindow()
        {
            _sourceDownloadPage = new SourceDownloadPage();
            InitializeComponent();
            // The download page needs this window as its host, so it is linked after
            // InitializeComponent has built the controls.
            _sourceDownloadPage.SetMainWindow(this);
            // Started on Loaded rather than in the constructor so the window exists before
            // scheduled downloads touch the UI.
            Loaded += (_, _) => StartGlobalScheduleTimer();
            MainFrame.Navigate(_autoPackagePage);
            UpdateThemeButton();
        }

        /// <summary>Cancels any in-progress silent install/uninstall (from dashboard Cancel button).</summary>
        public void CancelSilentRun()
        {
            lock (_silentLock)
            {
                // Cancel on an already-disposed source can throw, and is ignored since the run is
                // over anyway.
                try { _silentCts?.Cancel(); } catch { }
                // Kill the running install/uninstall process immediately.
                try { if (_silentProc != null && !_silentProc.HasExited) _silentProc.Kill(entireProcessTree: true); }
                catch { }
            }
        }

        // ── IAutoPackageHost implementation: SourceDownload silent-phase bridge ──
        public void BeginSilentPhase(string phase)
            => _autoPackagePage.ForwardSilentPhaseToDownload("BeginSilentPhase", phase);

        public void EndSilentPhase()
            => _autoPackagePage.ForwardSilentPhaseToDownload("EndSilentPhase", null);

        /// <summary>
        /// Shows AutoStatusDialog for a completed silent phase.
        /// </summary>
        private void ShowSilentSourceDialog(
            string phaseLabel, bool success, int exitCode,
            DateTime startTime, string path, string logPath)
        {
            // The dialog is suppressed entirely when the user setting turns message boxes off.
            if (!AutoShowMessageBox.Value) return;
            try
            {
                var end = DateTime.Now;
                var dur = end - startTime;
                // Duration examples: 75 s shows "1m 15s", 8.4 s shows "8s", 0.3 s shows "300ms".
                string durStr = dur.TotalMinutes >= 1
                    ? $"{(int)dur.TotalMinutes}m {dur.Seconds}s"
                    : dur.TotalSeconds >= 1
                        ? $"{(int)dur.TotalSeconds}s"
                        : $"{(int)dur.TotalMilliseconds}ms";

                string title = success
                    ? $"{phaseLabel} - Complete"
                    : $"{phaseLabel} - Failed";

                var fields = new List<(string Label, string Value, bool Mono)>
                {
                    ("Time",
                     $"Started: {startTime:HH:mm:ss}  Finished: {end:HH:mm:ss}  Duration: {durStr}",
                     false)
                };
                // Uninstall phases omit the Path row; their caller passes an empty path.
                if (!phaseLabel.StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase))
                    fields.Add(("Path", path ?? "", false));
                fields.Add(("Exit Code", exitCode.ToString(), true));
                if (!string.IsNullOrWhiteSpace(logPath))
                    fields.Add(("Log", logPath, false));

                AutoStatusDialog.Show(this,
                    title,
                    "↧",
                    success, fields, path, logPath);
            }
            catch { }
        }

        // ── Generic sidebar nav ───────────────────────────────────────────────
        private void BtnAutoPackage_Click(object sender, RoutedEventArgs e)
            => MainFrame.Navigate(_autoPackagePage);

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
            => MainFrame.Navigate(new PlaceholderPage("Help & Documentation", "User guide, tutorials, and SwiftPack documentation.", "❓"));

        // ── Theme ─────────────────────────────────────────────────────────────
        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Toggle();
            UpdateThemeButton();
        }

        private void UpdateThemeButton()
        {
            bool isDark = ThemeManager.Current == AppTheme.Dark;
            // The icon shows the theme the button switches to, so dark mode shows the sun.
            TxtThemeIcon.Text = isDark ? "☀\uFE0F" : "🌙";
            TxtThemeLabel.Text = isDark ? "Light" : "Dark";
            BtnThemeToggle.ToolTip = isDark ? "Switch to Light Theme" : "Switch to Dark Theme";
        }

        /// <summary>
        /// Global scheduler — fires every 10 seconds and runs any scheduled downloads that are due.
        /// Runs regardless of which page is open in this window.
        /// </summary>
        private void StartGlobalScheduleTimer()
        {
            // DispatcherTimer ticks on the UI thread, so scheduled downloads start there and must
            // not block it.
            _globalScheduleTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            _globalScheduleTimer.Tick += async (_, _) =>
            {
                // Exceptions from a tick are swallowed so one failed run does not stop later
                // ticks.
                try { await _sourceDownloadPage.RunScheduledDownloadsAsync(); }
                catch { }
            };
            _globalScheduleTimer.Start();
            // Also run immediately on launch so "walk-up" scenarios fire right away
            _ = _sourceDownloadPage.RunScheduledDownloadsAsync();
        }

        /// <summary>
        /// Navigates to the Auto Package page and starts the package creation pipeline
        /// with the downloaded file path and all detection metadata pre-populated.
        /// After package creation, automatically switches to Execute tab and arms the
        /// corresponding install or uninstall buttons so the caller needs no UI interaction.
        /// </summary>
        public void NavigateAndTriggerAutoPackage(
            string filePath,
            string appVendor       = "",
            string appName         = "",
            string closeApps       = "",
            bool   doInstallPkg    = false,
            bool   doUninstallPkg  = false,
            string pkgTemplateFolder = "",
            string appVersion      = "",
            string uninstallPath   = "")
        {
            // Marks the sidebar button active since the flow may start from another page.
            if (BtnAutoPackage != null) BtnAutoPackage.Tag = "Active";
            _autoPackagePage.SetSourcePath(filePath);
            _autoPackagePage.SetPackageMetadata(
                appVendor, appName, closeApps, appVersion, uninstallPath,
                arch: "", lang: "", expectedSize: "", registryName: "",
                scopeComboText: "", manufacturer: "", productCode: "", upgradeCode: "");
            _autoPackagePage.SetPackageTemplateFolder(pkgTemplateFolder);

            // If the caller requested install or uninstall-after-package, register a
            // post-create action on AutoPackagePage that will run once the invoke
            // script is written to disk.  The action switches to the Execute tab and
            // stages the right buttons — no UI interaction required by the caller.
            if (doInstallPkg || doUninstallPkg)
            {
                // Only registered when an install or uninstall is wanted; otherwise creation ends
                // without the Execute tab step.
                _autoPackagePage.SetAfterCreateCallback(() =>
                {
                    string invokeScript = FindInvokeScript(_autoPackagePage.LastCreatedPackageFolder);
                    if (invokeScript is null) return;

                    // Either mode is "Administrator" when requested and "No" otherwise, so one
                    // flag can be set without the other.
                    string installMode   = doInstallPkg    ? "Administrator" : "No";
                    string uninstallMode = doUninstallPkg  ? "Administrator" : "No";
                    _autoPackagePage.NavigateToExecuteTab(
                        invokeScript,
                        installMode:   installMode,
                        uninstallMode: uninstallMode);
                });
            }

            MainFrame.Navigate(_autoPackagePage);
            // Navigation happens first so the page is shown before creation begins.
            _autoPackagePage.TriggerAutoCreate();
        }

        /// <summary>
        /// Silently installs and then uninstalls the downloaded source,
        /// then optionally triggers package creation.
        /// </summary>
        public void RunPsadtCommandAndThenAutoPackage(
            string installCmd,
            string uninstallCmd,
            string appName,
            string sourceAppName     = "",
            string appVendor         = "",
            string appVersion        = "",
            string closeApps         = "",
            string uninstallPath     = "",
            string templateFolder    = "",
            string downloadedFile    = "",
            bool   doCreatePackage   = false,
            bool   doInstallPkg      = false,
            bool   doUninstallPkg    = false,
            string pkgInstallArgs    = "",
            string pkgUninstallArgs  = "",
            string unifiedLogPath    = "",
            string copyLogsToDocuments  = "",
            string copyCsvToDocuments   = "",
            string copyHtmlToDocuments  = "",
            string copyTxtToDocuments   = "",
            string copyDocxToDocuments  = "")
        {
            // Build the log file name from vendor, app name and the numeric part of the version.
            string safeVersionStem = appVendor.Trim().Replace(" ", "");
            string safeAppStem     = appName.Replace(" ", "");
            // Keeps only the leading dotted-number part, e.g. "1.2.3 beta" gives "1.2.3"; with no
            // leading digit the whole trimmed version is used.
            var versionMatch = Regex.Match(appVersion.Trim(), @"^[\d]+(?:\.[\d]+)*");
            string versionStem = versionMatch.Success ? versionMatch.Value : appVersion.Trim();
            // A caller-supplied unified log path wins, so several steps can share one log file.
            string logPath = !string.IsNullOrWhiteSpace(unifiedLogPath)
                ? unifiedLogPath
                : Path.Combine(Path.GetTempPath(),
                    $"AutoPackage_{safeVersionStem}_{safeAppStem}_{versionStem}.log");

            void Log(string msg)
            {
                // Log writes never throw; a locked or unwritable log file simply drops the line.
                try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}"); }
                catch { }
            }

            // Wire up the cancel token for this silent run. Stored in a lock so
            // CancelSilentRun() (called from the dashboard Cancel button) can signal it safely.
            CancellationToken token;
            lock (_silentLock)
            {
                // A new run cancels and disposes any previous token first, so only one silent run
                // drives _silentProc and the shared token at a time.
                try { _silentCts?.Cancel(); _silentCts?.Dispose(); } catch { }
                _silentCts   = new CancellationTokenSource();
                // Cleared here so CancelSilentRun never kills a process left over from an earlier
                // run.
                _silentProc  = null;
                token = _silentCts.Token;
            }

            // Run the silent steps in a background task to keep the UI responsive
            _ = Task.Run(async () =>
            {
                Log("=== SwiftPack Auto Package — Silent Install/Uninstall ===");
                Log($"App Name         : {appName}");
                Log($"App Vendor       : {appVendor}");
                Log($"App Version      : {appVersion}");
                Log($"Downloaded File  : {downloadedFile}");
                Log($"Install Command  : {installCmd}");
                Log($"Uninstall Command: {uninstallCmd}");
                Log($"Pkg Install Args : {pkgInstallArgs}");
                Log($"Pkg Uninstall Args: {pkgUninstallArgs}");
                Log("");

                // ── Step 1: Install the source silently ───────────────────────────────
                if (!string.IsNullOrWhiteSpace(installCmd) && !string.IsNullOrWhiteSpace(downloadedFile))
                {
                    string ext = Path.GetExtension(downloadedFile).ToLowerInvariant();
                    bool isMsi = ext is ".msi" or ".msp";

                    // For MSI: run through msiexec.exe. For EXE: run the file directly.
                    string installExe  = isMsi ? "msiexec.exe" : downloadedFile;
                    string installArgs = isMsi
                        ? $"/i \"{downloadedFile}\" {pkgInstallArgs}".TrimEnd()
                        : pkgInstallArgs.Trim();

                    Log($"--- Step 1: Silent Install ---");
                    Log($"Executable : {installExe}");
                    Log($"Arguments  : {installArgs}");
                    Log($"Working Dir: {Path.GetDirectoryName(downloadedFile)}");

                    if (token.IsCancellationRequested)
                    {
                        Log("Install cancelled before start.");
                        Dispatcher.Invoke(EndSilentPhase);
                        return;
                    }
                    else
                    {
                        Dispatcher.Invoke(() => BeginSilentPhase("install"));

                        var installStartTime = DateTime.Now;
                        int  installExitCode = -1;
                        bool installFailed   = false;

                        try
                        {
                            // runas with UseShellExecute shows an elevation prompt; declining it
                            // throws, which marks the install as failed.
                            var psi = new System.Diagnostics.ProcessStartInfo(installExe, installArgs)
                            {
                                UseShellExecute = true,
                                Verb            = "runas"
                            };
                            psi.WorkingDirectory = Path.GetDirectoryName(downloadedFile) ?? "";

                            Log($"Starting install process...");
                            var installProc = System.Diagnostics.Process.Start(psi);
                            // Published under the lock so CancelSilentRun can kill it from the UI
                            // thread while this loop waits.
                            lock (_silentLock) { _silentProc = installProc; }
                            if (installProc != null)
                                while (!installProc.WaitForExit(200))
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        try { if (!installProc.HasExited) installProc.Kill(entireProcessTree: true); }
                                        catch { }
                                        break;
                                    }
                                }

                            // Cleared before ExitCode is read so a later CancelSilentRun cannot
                            // target a process that has already finished.
                            lock (_silentLock) { _silentProc = null; }

                            // A Process.Start that returns no process leaves the exit code at -1,
                            // which the result check treats as failure.
                            installExitCode = installProc?.ExitCode ?? -1;
                            Log(token.IsCancellationRequested
                                ? "Install cancelled by user."
                                : $"Install completed. Exit code: {installExitCode}");

                            // For non-MSI installers, pause briefly and then read the
                            // detection data of the installed app from the registry.
                            if (!token.IsCancellationRequested && !isMsi && !string.IsNullOrWhiteSpace(appName))
                            {
                                await Task.Delay(1500);

                                // Registry reads for detection go through the UI thread because
                                // the download page owns UI state.
                                Dispatcher.Invoke(() => _sourceDownloadPage.FillDetectionFromRegistryByNameNoPersist(
                                    string.IsNullOrWhiteSpace(sourceAppName) ? appName : sourceAppName));
                            }
                        }
                        catch (Exception ex)
                        {
                            installFailed = true;
                            Log($"Install FAILED: {ex.Message}");
                        }
                        finally
                        {
                            // EndSilentPhase runs in finally so the phase indicator is closed even
                            // when starting the process throws.
                            Dispatcher.Invoke(() => EndSilentPhase());
                        }

                        // ── Silent install source result dialog ────────────────────
                        {
                            // Copies taken for the dialog lambda, so the values shown are those at
                            // the moment the result is judged.
                            var _instStart = installStartTime;
                            var _instExit  = installExitCode;
                            // A cancelled install records no status and shows no dialog; the run
                            // then stops at the check below.
                            if (!token.IsCancellationRequested)
                            {
                            // Exit code 3010 is counted as success alongside 0, so an installer
                            // that asks for a reboot does not abort the run.
                            bool ok = !installFailed && (_instExit == 0 || _instExit == 3010);
                            AutoFlowStatus.Set("InstallSource",
                                ok ? AutoFlowStatus.State.Success : AutoFlowStatus.State.Failed);
                            Dispatcher.Invoke(() => ShowSilentSourceDialog(
                                "Install Source Silently",
                                success:   ok,
                                exitCode:  _instExit,
                                startTime: _instStart,
                                path:      Path.GetDirectoryName(downloadedFile) ?? "",
                                logPath:   logPath));

                            if (!ok)
                            {
                                // Abort the entire run if install fails — do not proceed to
                                // uninstall, package creation, or any later steps.
                                Log("Install source silently FAILED - aborting: skipping Uninstall source, Create package and all subsequent steps.");
                                Dispatcher.Invoke(() => { try { _autoPackagePage.AbortAutoFlow(); } catch { } });
                                // Returning here also skips Step 2 and Step 3 as well as
                                // NotifyAutoFlowFinishedNoChain.
                                return;
                            }
                            }
                        }
                        // Reached only when cancellation arrived after the result check, so the
                        // run still ends before the uninstall.
                        if (token.IsCancellationRequested) { Log("Aborting silent run after install cancellation."); return; }
                    }
                }
                else
                {
                    Log("Step 1 skipped: no install command or downloaded file.");
                }

                // ── Step 2: Uninstall the source silently ─────────────────────────────
                if (!string.IsNullOrWhiteSpace(uninstallCmd))
                {
                    if (token.IsCancellationRequested)
                    {
                        Log("Uninstall cancelled before start.");
                        return;
                    }

                    // Give the install session time to release before the uninstall starts.
                    await Task.Delay(2000);

                    // Prefer the registry UninstallString for the uninstall executable.
                    // The downloaded .exe is an INSTALLER and is only used as a fallback
                    // when no registry entry is found.

                    string actualUninstExe;
                    string uninstArgs;

                    // The source app name, when given, is preferred for the registry lookup
                    // because it names the installed product rather than the package.
                    string registryUninstStr = FindRegistryUninstallString(
                        string.IsNullOrWhiteSpace(sourceAppName) ? appName : sourceAppName);
                    Log($"Registry UninstallString: {registryUninstStr ?? "(not found)"}");

                    // An empty or whitespace UninstallString falls through to the downloaded-file
                    // fallback just as a missing one does.
                    if (!string.IsNullOrWhiteSpace(registryUninstStr))
                    {
                        // ── Registry path: use the real uninstaller EXE + registry args ──
                        string trimmedStr = registryUninstStr.Trim();
                        // Any UninstallString mentioning msiexec is rebuilt as an msiexec call
                        // rather than launched as written, so the caller's pkgUninstallArgs can be
                        // appended.
                        if (trimmedStr.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Extract the product code GUID from the msiexec command line
                            var msiMatch = System.Text.RegularExpressions.Regex.Match(trimmedStr,
                                @"\{[0-9A-Fa-f\-]{36}\}");
                            // With a product code the uninstall targets the installed product,
                            // e.g. "MsiExec.exe /I{GUID}" becomes "/x {GUID} /qn" when
                            // pkgUninstallArgs is "/qn".
                            if (msiMatch.Success)
                            {
                                actualUninstExe = "msiexec.exe";
                                uninstArgs = $"/x {msiMatch.Value} {pkgUninstallArgs}".Trim();
                            }
                            else
                            {
                                // Fallback: strip the "msiexec.exe" prefix and switch /I to /X.
                                actualUninstExe = "msiexec.exe";
                                // Used only when the msiexec command line carries no braced
                                // 36-character GUID.
                                uninstArgs = $"{System.Text.RegularExpressions.Regex.Replace(trimmedStr, @"(?i)msiexec\.exe\s*", "").Trim().Replace("/I", "/X").Replace("/i", "/X")} {pkgUninstallArgs}".Trim();
                            }
                        }
                        else
                        {
                            // EXE uninstaller (Add/Remove Programs, NSIS, InstallShield, etc.)
                            // Split the quoted executable path from the embedded args.
                            string uninstExePath;
                            string embeddedArgs;
                            // A quoted path may contain spaces, so the split is at the closing
                            // quote; with no closing quote the whole string is treated as the
                            // executable and no embedded args are kept.
                            if (trimmedStr.StartsWith("\""))
                            {
                                int closeQuote = trimmedStr.IndexOf('"', 1);
                                uninstExePath = closeQuote > 0 ? trimmedStr.Substring(1, closeQuote - 1) : trimmedStr;
                                embeddedArgs  = closeQuote > 0 ? trimmedStr.Substring(closeQuote + 1).TrimStart() : "";
                            }
                            else
                            {
                                // An unquoted string is split at its first space, so an unquoted
                                // path that itself contains spaces is cut at that space.
                                int firstSpace = trimmedStr.IndexOf(' ');
                                uninstExePath = firstSpace > 0 ? trimmedStr.Substring(0, firstSpace) : trimmedStr;
                                embeddedArgs  = firstSpace > 0 ? trimmedStr.Substring(firstSpace + 1).TrimStart() : "";
                            }
                            actualUninstExe = uninstExePath;
                            // Registry args first, then our flags.
                            uninstArgs = $"{embeddedArgs} {pkgUninstallArgs}".Trim();
                        }
                    }
                    else
                    {
                        // No registry entry — fall back to the downloaded file.
                        // If it is an MSI, route through msiexec /x.
                        // If it is an EXE there is nothing better to use.
                        string ext = Path.GetExtension(downloadedFile).ToLowerInvariant();
                        bool isMsi = ext is ".msi" or ".msp";
                        // For an EXE the installer itself is launched with only the uninstall
                        // args, relying on it to accept them.
                        actualUninstExe = isMsi ? "msiexec.exe" : downloadedFile;
                        uninstArgs = isMsi
                            ? $"/x \"{downloadedFile}\" {pkgUninstallArgs}".TrimEnd()
                            : pkgUninstallArgs.Trim();
                        Log($"Registry not found — falling back to downloaded file.");
                    }

                    Log($"--- Step 2: Silent Uninstall ---");
                    Log($"Executable : {actualUninstExe}");
                    Log($"Arguments  : {uninstArgs}");

                    // Checked again because the 2 s delay and registry scan give time for a cancel
                    // to arrive.
                    if (token.IsCancellationRequested)
                    {
                        Log("Uninstall cancelled before launch.");
                    }
                    else
                    {
                        Dispatcher.Invoke(() => BeginSilentPhase("uninstall"));

                        var uninstStartTime = DateTime.Now;
                        int  uninstExitCode = -1;
                        bool uninstFailed   = false;

                        try
                        {
                            var psi2 = new System.Diagnostics.ProcessStartInfo(actualUninstExe, uninstArgs)
                            {
                                UseShellExecute = true,
                                Verb = "runas"
                            };
                            Log($"Starting uninstall process...");
                            var uninstProc = System.Diagnostics.Process.Start(psi2);
                            // Same publish-under-lock rule as the install step, so Cancel can
                            // reach the uninstaller.
                            lock (_silentLock) { _silentProc = uninstProc; }
                            if (uninstProc != null)
                                while (!uninstProc.WaitForExit(200))
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        try { if (!uninstProc.HasExited) uninstProc.Kill(entireProcessTree: true); }
                                        catch { }
                                        break;
                                    }
                                }

                            lock (_silentLock) { _silentProc = null; }

                            uninstExitCode = uninstProc?.ExitCode ?? -1;
                            Log(token.IsCancellationRequested
                                ? "Uninstall cancelled by user."
                                : $"Uninstall completed. Exit code: {uninstExitCode}");
                        }
                        catch (Exception ex)
                        {
                            uninstFailed = true;
                            Log($"Uninstall FAILED: {ex.Message}");
                        }
                        finally
                        {
                            Dispatcher.Invoke(() => EndSilentPhase());
                        }

                        // ── Silent uninstall source result dialog ──────────────────
                        {
                            var _uninStart = uninstStartTime;
                            var _uninExit  = uninstExitCode;
                            if (!token.IsCancellationRequested)
                            {
                            // 1605 ("ERROR_UNKNOWN_PRODUCT") is treated as success since
                            // the product is not installed either way.
                            bool ok = !uninstFailed &&
                                      (_uninExit == 0 || _uninExit == 3010 || _uninExit == 1605);
                            AutoFlowStatus.Set("UninstallSource",
                                ok ? AutoFlowStatus.State.Success : AutoFlowStatus.State.Failed);
                            Dispatcher.Invoke(() => ShowSilentSourceDialog(
                                "Uninstall Source Silently",
                                success:   ok,
                                exitCode:  _uninExit,
                                startTime: _uninStart,
                                path:      "",
                                logPath:   logPath));
                            }
                        }
                        // A cancelled uninstall stops the run, so no package is created and no
                        // finish notification is sent.
                        if (token.IsCancellationRequested) { Log("Aborting silent run after uninstall cancellation."); return; }
                    }
                }
                else
                {
                    Log("Step 2 skipped: uninstall not requested.");
                }

                Log("");
                Log($"Log file: {logPath}");

                // ── Step 3: Trigger Auto Package (create task) if requested ───────────
                if (doCreatePackage && !string.IsNullOrWhiteSpace(downloadedFile))
                {
                    Log("--- Step 3: Triggering Auto Package ---");
                    Dispatcher.Invoke(() =>
                    {
                        if (BtnAutoPackage != null) BtnAutoPackage.Tag = "Active";
                        // Pass the ORIGINAL downloaded file path — do NOT re-download
                        _autoPackagePage.SetSourcePath(downloadedFile);
                        _autoPackagePage.SetInstallUninstallArgs(pkgInstallArgs, pkgUninstallArgs);
                        _autoPackagePage.SetPackageMetadata(
                            appVendor, appName, closeApps, appVersion, uninstallPath,
                            arch: "", lang: "", expectedSize: "", registryName: "",
                            scopeComboText: "", manufacturer: "", productCode: "", upgradeCode: "");
                        _autoPackagePage.SetPackageTemplateFolder(templateFolder);

                        // After package creation completes, automatically switch to Execute
                        // tab and arm the install/uninstall buttons as requested.
                        _autoPackagePage.SetAfterCreateCallback(() =>
                        {
                            string invokeScript = FindInvokeScript(_autoPackagePage.LastCreatedPackageFolder);
                            if (invokeScript is null) return;

                            string installMode   = doInstallPkg   ? "Administrator" : "No";
                            string uninstallMode = doUninstallPkg ? "Administrator" : "No";
                            _autoPackagePage.NavigateToExecuteTab(
                                invokeScript,
                                installMode:   installMode,
                                uninstallMode: uninstallMode);
                        });

                        MainFrame.Navigate(_autoPackagePage);
                        _autoPackagePage.TriggerAutoCreate();
                    });
                }
                else
                {
                    // No package creation requested — notify the flow that it has finished.
                    Dispatcher.Invoke(() => {
                        try {
                            // Lets the page end its auto flow when no package will be built;
                            // failures are ignored so the background task ends quietly.
                            _autoPackagePage.NotifyAutoFlowFinishedNoChain();
                        } catch (Exception) {
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Writes the Intune app settings to the output folder, reading app metadata
        /// from the newest Invoke-AppDeployToolkit.ps1 near the .intunewin file.
        /// </summary>
        public void ExportIntuneAppSettings(string outputFolder, string intunewinPath = null)
        {
            try
            {
                // Try to parse AppName/Vendor/Version from the latest Ps1 near intunewinPath
                string? appName = null, appVendor = null, appVersion = null;
                if (!string.IsNullOrEmpty(intunewinPath))
                {
                    // Try to read from the package folder structure
                    string repoRoot = Path.GetDirectoryName(Path.GetDirectoryName(intunewinPath) ?? "") ?? "";
                    var ps1s = SafeGetFiles(repoRoot, "Invoke-AppDeployToolkit.ps1")
                               .OrderByDescending(File.GetLastWriteTime)
                               .FirstOrDefault();
                    if (ps1s != null && File.Exists(ps1s))
                    {
                        var txt = File.ReadAllText(ps1s);
                        appName    = Ps1Val(txt, "AppName");
                        appVendor  = Ps1Val(txt, "AppVendor");
                        appVersion = Ps1Val(txt, "AppVersion");
                    }
                }

                // Delegate to the AutoPackagePage's private method via reflection
                var page = _autoPackagePage;
                // The writer is located by name at runtime, so renaming it makes this export
                // silently do nothing.
                var method = page.GetType().GetMethod("WriteIntuneAppSettingsJson",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                // Empty values are passed as null so the writer can apply its own defaults.
                method?.Invoke(page, new object[] {
                    outputFolder,
                    string.IsNullOrEmpty(appName)    ? null! : appName,
                    string.IsNullOrEmpty(appVendor)  ? null! : appVendor,
                    string.IsNullOrEmpty(appVersion) ? null! : appVersion,
                    intunewinPath!
                });
            }
            catch { /* best-effort */ }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        /// <summary>Finds the Invoke-AppDeployToolkit.ps1 (or Deploy-Application.ps1) host script inside a package folder.</summary>
        private static string? FindInvokeScript(string packageFolder)
        {
            // Returns null for an empty folder; the post-create callbacks then skip navigating to
            // the Execute tab.
            if (string.IsNullOrWhiteSpace(packageFolder)) return null;

            // Common AutoPackage layouts put the script in Native\, but keep legacy/root
            // and loose extracted layouts working as fallback for automated runs.
            string[] directCandidates =
            {
                Path.Combine(packageFolder, "Native", "Invoke-AppDeployToolkit.ps1"),
                Path.Combine(packageFolder, "Invoke-AppDeployToolkit.ps1"),
                Path.Combine(packageFolder, "Deploy-Application.ps1")
            };

            // Direct candidates are checked in order, so Native\ takes precedence over the root
            // script and the legacy Deploy-Application.ps1.
            foreach (var candidate in directCandidates)
                if (File.Exists(candidate)) return candidate;

            try
            {
                // Prefer the highest-level non-vendored PSADT host script. Extracted SourceApp
                // payloads can contain their own PSAppDeployToolkit\ actions, and those must
                // never be treated as the package host.
                return Directory.GetFiles(packageFolder, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)
                    .OrderBy(p => p.IndexOf(@"\PSAppDeployToolkit\", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                    .ThenBy(p => p.Count(ch => ch == '\\' || ch == '/'))
                    .ThenBy(p => p.Length)
                    .FirstOrDefault();
            }
            catch (Exception) { }

            return null;
        }

        // ── Registry-based uninstall helpers (used by RunPsadtCommandAndThenAutoPackage) ──────

        /// <summary>
        /// Searches the Windows registry for an installed application whose DisplayName
        /// keyword-matches <paramref name="appName"/> and returns its UninstallString.
        /// Returns null when nothing is found.
        /// </summary>
        private static string? FindRegistryUninstallString(string appName)
        {
            // Split an app name into word tokens for token-based matching.
            // e.g. "DriverImporter" → ["driverimporter"]
            //      "Driver Importer (x64)" → ["driver", "importer", "(x64)"]
            //      "Foo Bar v1.2.3" → ["foo", "bar"] (short and numeric parts dropped)
            static string[] Tokens(string s) =>
                s.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries)
                 .Where(w => w.Length >= 3 && !Regex.IsMatch(w, @"^\d[\d\.]*$"))
                 .ToArray();

            if (string.IsNullOrWhiteSpace(appName)) return null;

            // Normalise search name: collapse whitespace, lower-case, build tokens
            string normSearch = Regex.Replace(appName.ToLowerInvariant().Trim(), @"\s+", " ");
            // Tokens shorter than 3 characters and purely numeric tokens are dropped, so a name
            // made only of such parts yields no tokens and no search.
            string[] searchToks = Tokens(normSearch);
            if (searchToks.Length == 0) return null;

            // Scan the 64-bit, 32-bit and per-user Uninstall hives
            var hives = new[]
            {
                (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Microsoft.Win32.Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
            };

            // Track the best match: most search tokens found in DisplayName
            string? bestUninstStr = null;
            // Starts at 0; any qualifying entry scores at least 7 (one token, three extras), so
            // the first qualifying entry always replaces the null.
            int bestScore = 0;
            
            foreach (var (hive, uninstallKeyPath) in hives)
            {
                try
                {
                    using var uninstallKey = hive.OpenSubKey(uninstallKeyPath);
                    if (uninstallKey == null) continue;

                    foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var subKey = uninstallKey.OpenSubKey(subKeyName);
                            if (subKey == null) continue;

                            string displayName = (subKey.GetValue("DisplayName") as string ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(displayName)) continue;

                            // Normalise display name the same way as search name
                            string normDisplay = Regex.Replace(
                                displayName.ToLowerInvariant().Trim(), @"\s+", " ");

                            string[] dnToks = Tokens(normDisplay);
                            if (dnToks.Length == 0) continue;

                            // Count how many search tokens are found in the display name tokens.
                            // Require ALL search tokens to be present (matched == total).
                            // Also require that the display name doesn't have too many extra words.
                            int matched = searchToks.Count(st => dnToks.Any(dt =>
                                dt.Equals(st, StringComparison.OrdinalIgnoreCase)));
                            // Display-name tokens not matched by any search token; each one lowers
                            // the score by 1.
                            int extraWords = dnToks.Length - matched;
                            
                            // Require all search tokens AND at most 3 extra words
                            if (matched < searchToks.Length || extraWords > 3)
                                continue;

                            string? uninstStr = subKey.GetValue("UninstallString") as string;
                            if (string.IsNullOrWhiteSpace(uninstStr)) continue;

                            // Score: tokens matched, with bonus for fewer extra words
                            int score = matched * 10 - extraWords;
                            // Strictly greater keeps the first entry found among equal scores, so
                            // the 64-bit hive wins ties over the 32-bit and per-user hives.
                            if (score > bestScore)
                            {
                                bestScore = score;
                                bestUninstStr = uninstStr;
                            }
                        }
                        catch { /* ignore individual key read errors */ }
                    }
                }
                catch { /* ignore missing hive */ }
            }
            return bestUninstStr;
        }

        /// <summary>Extracts a Ps1 string variable value: AppName = 'Foo' → "Foo"</summary>
        private static string? Ps1Val(string ps1Text, string key)
        {
            // Only indented assignments with single-quoted values match, e.g. "    AppName =
            // 'Foo'" gives "Foo"; double-quoted values return null.
            var m = Regex.Match(ps1Text, @"(?m)^\s+" + Regex.Escape(key) + @"\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>Recursively collects files matching pattern, skipping inaccessible dirs.</summary>
        private static IEnumerable<string> SafeGetFiles(string root, string pattern)
        {
            var result = new List<string>();
            try
            {
                // Each directory is read separately so one inaccessible folder only drops that
                // branch instead of the whole search.
                result.AddRange(Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly));
                foreach (var d in Directory.GetDirectories(root))
                    result.AddRange(SafeGetFiles(d, pattern));
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return result;
        }
    }
}
