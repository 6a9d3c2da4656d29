/*
 * Starts an EXE or MSI package creation run from the page. Both paths pass the same validation and
 * busy-state setup in TryStartCreate, then read the form and the selected app's settings on the UI
 * thread. They hand the values to a run object that executes through Task.Run. A non-blank per-app
 * setting wins over the configuration. The after-create callback is queued before the run, fixed
 * to this run's folder and modes. Each run's finally block disposes the cancellation source and
 * releases the pause event. If the page is still busy at that point, FinishExeCreate marks the
 * step failed and aborts the auto flow.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SwiftPack.Views;

public partial class AutoPackagePage
{
    /// <summary>
    /// Validates the EXE source and package name, prepares the package folders and log,
    /// then runs the EXE package creation flow in the background.
    /// </summary>
    private async Task CreateExePackageAsync()
    {
        // On a validation failure TryStartCreate has shown its dialog and has not yet set anything
        // busy, so returning is all that is needed.
        if (!TryStartCreate(ExeTxtSource, ExeTxtSourceError, ExeTxtPackageName, "an installer", true, out var src, out var packageName))
            return;
        // TryStartCreate has just created _createCts. The token is copied here because the finally
        // block later disposes the source and nulls the field.
        var token = _createCts.Token;

        var outputFolder = _cfg.ResolvedPackageOutputFolder;
        // The name box is read again, so the folder and log names follow its current text. The
        // value from TryStartCreate is only the fallback when the box is absent.
        packageName = ExeTxtPackageName?.Text.Trim() ?? packageName;
        // For example, output folder D:\Packages and name App_1.0 give path1 D:\Packages\App_1.0,
        // with Files and Intune beneath it. path2 is passed on as the same path.
        var path1 = Path.Combine(outputFolder, packageName);
        var path2 = path1;
        var filesPath = Path.Combine(path1, "Files");
        var intunePath = Path.Combine(path1, "Intune");
        _packageRootPath = path1;

        // There is one temp log per package name. It is emptied at the start, and a failed write
        // is ignored so a locked file cannot stop the run.
        _logPath = Path.Combine(Path.GetTempPath(), "AutoPackage_" + packageName + ".log");
        try { File.WriteAllText(_logPath, string.Empty); } catch { }
        var log = new StringBuilder();
        // Lines gather in the StringBuilder. This method writes them to the log file only when the
        // run is cancelled or fails.
        void LogLine(string line) => log.AppendLine(line);
        try
        {
            if (PkgEventLog != null)
                PkgEventLog.Clear();
        }
        catch { }

        string exeInstallPath;
        // A file source is used as-is. A folder is searched in this order: top-level .exe,
        // top-level .msi, recursive .exe, recursive .msi, top-level .ps1, recursive .ps1, then the
        // _exePath field. For example, with only sub\setup.msi and a top-level script.ps1, the MSI
        // is chosen.
        if (File.Exists(src))
        {
            exeInstallPath = src;
        }
        else if (Directory.Exists(src))
        {
            // Inaccessible folders are skipped instead of throwing. AttributesToSkip = 0 also
            // includes hidden and system files. FirstOrDefault takes whatever the file system
            // lists first, not a sorted first.
            var recurse = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 };
            exeInstallPath = Directory.GetFiles(src, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault()
                ?? Directory.GetFiles(src, "*.msi", SearchOption.TopDirectoryOnly).FirstOrDefault()
                ?? Directory.GetFiles(src, "*.exe", recurse).FirstOrDefault()
                ?? Directory.GetFiles(src, "*.msi", recurse).FirstOrDefault()
                ?? Directory.GetFiles(src, "*.ps1", SearchOption.TopDirectoryOnly).FirstOrDefault()
                ?? Directory.GetFiles(src, "*.ps1", recurse).FirstOrDefault()
                ?? _exePath;
        }
        else
        {
            // TryStartCreate already checked that the path exists, so this branch is reached only
            // if the path vanished in between.
            exeInstallPath = _exePath;
        }

        var uninstallSource = ExeTxtUninstallSource?.Text.Trim() ?? "";
        // The uninstall source is the text box if it is non-empty, else the _exeUninstallPath
        // field, else empty.
        var exeUninstallPath = !string.IsNullOrEmpty(uninstallSource)
            ? uninstallSource
            : !string.IsNullOrEmpty(_exeUninstallPath) ? _exeUninstallPath : "";
        var installArgs = ExeTxtInstallArgs?.Text.Trim() ?? "";
        var uninstallArgs = ExeTxtUninstallArgs?.Text.Trim() ?? "";
        var templateFolder = ExeTxtTemplateFolder?.Text.Trim() ?? "";

        var selectedApp = _staticSelectedApp;
        var createIntunewinSetting = selectedApp?.CreateIntunewin?.Trim() ?? "";
        // A blank per-app value falls back to the configuration. Any other value counts only if it
        // equals "Yes" ignoring case, so "yes" gives true while "True" gives false.
        var doIntunewin = string.IsNullOrWhiteSpace(createIntunewinSetting)
            ? _cfg != null && _cfg.CreateIntunewin
            : createIntunewinSetting.Equals("Yes", StringComparison.OrdinalIgnoreCase);

        var publishSetting = selectedApp?.PublishToIntune?.Trim() ?? "";
        var publishSettings = selectedApp?.PublishSettings?.Trim() ?? "";
        // Publishing is also switched on by PublishSettings being "Yes", whatever PublishToIntune
        // or the configuration says.
        var doPublish = (string.IsNullOrWhiteSpace(publishSetting)
                ? _cfg != null && _cfg.PublishToIntune
                : publishSetting.Equals("Yes", StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(publishSettings) && publishSettings.Equals("Yes", StringComparison.OrdinalIgnoreCase));

        var installSetting = selectedApp?.InstallPackage?.Trim() ?? "";
        // The app's value is compared to "No" ignoring case, but the configuration's value is
        // compared to "No" exactly. For example, app blank and configuration "Administrator" gives
        // true.
        var doInstall = (!string.IsNullOrWhiteSpace(installSetting) && !installSetting.Equals("No", StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(_cfg?.InstallPackage) && _cfg.InstallPackage != "No");
        // "System Context" is chosen only when the app's own setting says so. An install enabled
        // only by the configuration becomes "Administrator", even if the configuration says
        // "System Context".
        var installMode = doInstall
            ? installSetting.Equals("System Context", StringComparison.OrdinalIgnoreCase) ? "System Context" : "Administrator"
            : "No";

        var description = selectedApp?.Description ?? _cfg?.IntuneSettings?.Description ?? "";

        var uninstallSetting = selectedApp?.UninstallPackage?.Trim() ?? "";
        var doUninstall = (!string.IsNullOrWhiteSpace(uninstallSetting) && !uninstallSetting.Equals("No", StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(_cfg?.UninstallPackage) && _cfg.UninstallPackage != "No");
        var uninstallMode = doUninstall
            ? uninstallSetting.Equals("System Context", StringComparison.OrdinalIgnoreCase) ? "System Context" : "Administrator"
            : "No";

        var captureInstall = doInstall;
        var captureUninstall = doUninstall;
        // When captureInstall is true, installMode is never "No", so the value passed on equals
        // installMode. The same holds for the uninstall value.
        var captureInstallVal = captureInstall && installMode.Equals("No", StringComparison.OrdinalIgnoreCase) ? "Administrator" : installMode;
        var captureUninstallVal = captureUninstall && uninstallMode.Equals("No", StringComparison.OrdinalIgnoreCase) ? "Administrator" : uninstallMode;
        // The callback captures path1 and the chosen modes now, so later edits to the form do not
        // change what runs after creation.
        // A callback the host set through SetAfterCreateCallback is kept and runs instead.
        _onAfterCreateComplete ??= () => RunAfterCreateCapture(path1, captureInstall, captureInstallVal, captureUninstall, captureUninstallVal);

        // These page fields keep this run's choices and app details after the method returns. The
        // MSI flow sets the same fields.
        _triggerIntunewinTab = doIntunewin;
        _triggerPublishTab = doPublish;
        _publishCapAppName = ExeTxtAppName?.Text.Trim() ?? "";
        _publishCapPublisher = ExeTxtPublisher?.Text.Trim() ?? "";
        _publishCapVersion = ExeTxtAppVersion?.Text.Trim() ?? "";
        _publishCapDesc = description;

        var appName = ExeTxtAppName?.Text.Trim() ?? "";
        var appVendor = ExeTxtPublisher?.Text.Trim() ?? "";
        var appVersion = ExeTxtAppVersion?.Text.Trim() ?? "";
        // "01" applies only when the box itself is null. An empty box gives an empty revision.
        var appRevision = ExeTxtAppRevision?.Text.Trim() ?? "01";
        var installCmd = ExeTxtInstallCmd?.Text.Trim() ?? "";
        var uninstallCmd = ExeTxtUninstallCmd?.Text.Trim() ?? "";
        var exeCloseApps = ExeTxtCloseApps?.Text.Trim() ?? "";

        try
        {
            try
            {
                var exeFlowCancelled = false;
                // The worker sets the flag inside the lambda. It is read only after the await,
                // once the task has finished.
                await Task.Run(() =>
                {
                    exeFlowCancelled = RunExeCreateFlow(src, packageName, path1, path2, filesPath, intunePath,
                        exeInstallPath, exeUninstallPath, installArgs, uninstallArgs, templateFolder,
                        appName, appVendor, appVersion, appRevision, installCmd, uninstallCmd, exeCloseApps,
                        doIntunewin, log, LogLine, token);
                });
                // A completed run appends nothing to the log file here.
                if (exeFlowCancelled)
                {
                    try { File.AppendAllText(_logPath, log.ToString()); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Each step has its own try, so a failed log write or dialog cannot skip the rest
                // or escape into the finally block.
                LogLine("❌ Fatal error: " + ex.Message);
                try { File.AppendAllText(_logPath, log.ToString()); } catch { }
                try { Dispatcher.Invoke(() => ShowExeCreateError(ex, path1)); } catch { }
            }
        }
        finally
        {
            // Setting the pause event and clearing the paused flag leaves nothing waiting on a
            // pause from this run.
            _createCts?.Dispose();
            _createCts = null;
            _activeIntuneProc = null;
            _creationPaused = false;
            _createPause.Set();
            // _busy is still true only when the run did not reach its success path. In that case
            // the page leaves the busy state and the auto flow is aborted.
            if (_busy)
                Dispatcher.Invoke(() => FinishExeCreate(path1, log));
        }
    }

    /// <summary>
    /// Create: runs the EXE flow when the EXE tab holds the loaded source, the MSI flow otherwise.
    /// </summary>
    private async void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a run is busy is ignored.
        if (_busy) return;
        // A source still loading has not filled the fields yet; a run started by the Source
        // Download page has already waited for it.
        bool exe = TabExe?.IsSelected == true;
        // The selected tab decides which form is checked and which flow runs.
        if (!_sourceFullyLoaded && !_triggeredFromSourceDownload
            && !string.IsNullOrWhiteSpace(exe ? ExeTxtSource?.Text : TxtSource?.Text))
        {
            ShowValidationDialog("Auto Package - Validation", "The source is still loading. Please wait a moment and try again.");
            return;
        }
        if (exe)
            await CreateExePackageAsync();
        else
            await CreateMsiPackageAsync();
        // A triggered run clears this flag once it starts; still set, the run stopped at
        // validation, so the auto flow waiting on it (and the host's callback) ends here.
        if (_triggeredFromSourceDownload)
        {
            _triggeredFromSourceDownload = false;
            EndAutoFlow();
        }
    }

    /// <summary>
    /// The start both create flows share: validates the source and package name, settles the
    /// package folder (a download-triggered run takes a free revision), then marks the page busy
    /// and the auto flow running. False when validation stopped the run.
    /// </summary>
    private bool TryStartCreate(System.Windows.Controls.TextBox? sourceBox, System.Windows.Controls.TextBlock? sourceError, System.Windows.Controls.TextBox? nameBox, string kind, bool exe,
                                out string src, out string packageName)
    {
        // The source must be non-blank and an existing file or folder. Either failure shows the
        // dialog and focuses the box so it can be corrected.
        src = sourceBox?.Text.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(src) || (!File.Exists(src) && !Directory.Exists(src)))
        {
            ShowValidationDialog("Auto Package - Validation",
                string.IsNullOrWhiteSpace(src)
                    ? "Source file or folder is required. Please browse or drag-and-drop " + kind + " file or folder."
                    : "Source path not found:\n" + src + "\n\nPlease browse to a valid file or folder.",
                "⚠\uFE0F");
            sourceBox?.Focus();
            // An out parameter must be assigned before returning. The name check below has already
            // assigned it.
            packageName = "";
            return false;
        }
        // A valid source hides any inline source error left from earlier.
        if (sourceError != null)
            sourceError.Visibility = Visibility.Collapsed;

        packageName = nameBox?.Text.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(packageName))
        {
            ShowValidationDialog("Auto Package - Validation", "Package Name is empty. Please fill in the application info.", "⚠\uFE0F");
            return false;
        }

        var outputRoot = _cfg.ResolvedPackageOutputFolder;
        if (_triggeredFromSourceDownload)
        {
            // A download-triggered run picks a free revision without asking. A manual run asks
            // before reusing an existing folder, and declining stops the run.
            packageName = AutoIncrementRevisionUntilFree(outputRoot, exe);
        }
        else
        {
            var existingFolder = Path.Combine(outputRoot, packageName);
            if (Directory.Exists(existingFolder) && !ShowFolderExistsDialog(existingFolder))
                return false;
        }

        // This flag is cleared only once validation has passed. BtnCreate_Click reads a still-set
        // flag as a run that stopped before starting.
        _triggeredFromSourceDownload = false;
        _busy = true;
        // From here on the auto flow runs until its chain ends.
        BeginAutoFlow();
        _createStartTime = DateTime.Now;
        // The document's package folder and registry facts are per run: they are filled again
        // for this package, so a later run of the session never documents an earlier package.
        _docPackageLocation = _docRegDisplayName = _docRegPublisher = _docRegVersion = _docRegInstallLocation = _docRegInstallSource = "";
        // Each run gets a fresh cancellation source. The pause event starts set, which means not
        // paused.
        _createCts = new CancellationTokenSource();
        _createPause.Set();
        _creationPaused = false;
        SetBusy(true);
        return true;
    }

    /// <summary>
    /// Validates the MSI source and package name, prepares the package folders and log,
    /// then runs the MSI package creation flow in the background.
    /// </summary>
    private async Task CreateMsiPackageAsync()
    {
        if (!TryStartCreate(TxtSource, TxtSourceError, TxtPackageName, "an MSI", false, out var src, out var packageName))
            return;
        var outputRoot = _cfg.ResolvedPackageOutputFolder;

        // As in the EXE flow, the name box's current text decides the folder and log names.
        packageName = TxtPackageName?.Text.Trim() ?? packageName;
        var path1 = Path.Combine(outputRoot, packageName);
        _packageRootPath = path1;
        _logPath = Path.Combine(Path.GetTempPath(), "AutoPackage_" + packageName + ".log");
        try { File.WriteAllText(_logPath, string.Empty); } catch { }
        try { PkgEventLog?.Clear(); } catch { }

        // Per-app settings win over the configuration, as in the EXE flow.
        var selectedApp = _staticSelectedApp;
        var createIntunewinSetting = selectedApp?.CreateIntunewin?.Trim() ?? "";
        var doIntunewin = string.IsNullOrWhiteSpace(createIntunewinSetting)
            ? _cfg.CreateIntunewin
            : createIntunewinSetting.Equals("Yes", StringComparison.OrdinalIgnoreCase);
        var publishSetting = selectedApp?.PublishToIntune?.Trim() ?? "";
        var doPublish = (string.IsNullOrWhiteSpace(publishSetting) ? _cfg.PublishToIntune : publishSetting.Equals("Yes", StringComparison.OrdinalIgnoreCase))
            || string.Equals(selectedApp?.PublishSettings?.Trim(), "Yes", StringComparison.OrdinalIgnoreCase);
        // For example: app "system context" gives "System Context". App blank with configuration
        // "No" gives "No". App "No" with configuration "Administrator" gives "Administrator".
        string CaptureMode(string? appSetting, string? cfgSetting)
        {
            bool run = (!string.IsNullOrWhiteSpace(appSetting) && !appSetting.Equals("No", StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(cfgSetting) && cfgSetting != "No");
            return !run ? "No" : string.Equals(appSetting?.Trim(), "System Context", StringComparison.OrdinalIgnoreCase) ? "System Context" : "Administrator";
        }
        var installMode = CaptureMode(selectedApp?.InstallPackage?.Trim(), _cfg.InstallPackage);
        var uninstallMode = CaptureMode(selectedApp?.UninstallPackage?.Trim(), _cfg.UninstallPackage);

        // All form values are read here on the UI thread, so the worker reads only this context.
        // The MSI file name comes from the _msiPath field, not from src.
        var run = new MsiAutoPackageContext
        {
            log = new StringBuilder(), page = this, doIntunewin = doIntunewin, token = _createCts.Token,
            templateFolder = TxtTemplateFolder?.Text.Trim() ?? "", path1 = path1, path2 = path1,
            intunePath = Path.Combine(path1, "Intune"), filesPath = Path.Combine(path1, "Files"), src = src,
            msiFileName = Path.GetFileName(_msiPath), doMst = ComboIsYes(CmbCreateMst), doRemDesktop = ComboIsYes(CmbRemoveDesktop),
            productCode = TxtProductCode?.Text.Trim() ?? "", closeApps = TxtCloseApps?.Text.Trim() ?? "",
            appName = TxtAppName?.Text.Trim() ?? "", publisher = TxtPublisher?.Text.Trim() ?? "",
            appVersion = TxtAppVersion?.Text.Trim() ?? "", appRevision = TxtAppRevision?.Text.Trim() ?? "01",
            msiArgumentList = TxtMsiArgumentList?.Text.Trim() ?? "", additionalArgs = TxtAdditionalArgs?.Text.Trim() ?? "",
            doPublish = doPublish, packageName = packageName, installCmd = TxtInstallCmd?.Text.Trim() ?? "",
            uninstallCmd = TxtUninstallCmd?.Text.Trim() ?? "", groupName = _cfg.DeployGroupName,
        };
        // A callback the host set through SetAfterCreateCallback is kept and runs instead.
        _onAfterCreateComplete ??= new MsiCaptureChain
        {
            context = run, captureInstall = installMode != "No", captureInstallVal = installMode,
            captureUninstall = uninstallMode != "No", captureUninstallVal = uninstallMode,
        }.Run;

        _triggerIntunewinTab = doIntunewin;
        _triggerPublishTab = doPublish;
        _publishCapAppName = run.appName;
        _publishCapPublisher = run.publisher;
        _publishCapVersion = run.appVersion;
        _publishCapDesc = selectedApp?.Description ?? _cfg.IntuneSettings?.Description ?? "";

        // Execute runs on the thread pool. msiCancelled is read only after the await completes.
        var flow = new MsiAutoPackageRun { context = run };
        try
        {
            await Task.Run(flow.Execute);
            if (flow.msiCancelled)
                try { File.AppendAllText(_logPath, run.log.ToString()); } catch { }
        }
        catch (Exception ex)
        {
            run.Report("❌ Fatal error: " + ex.Message);
            try { File.AppendAllText(_logPath, run.log.ToString()); } catch { }
            // The error dialog runs on the dispatcher. The error object receives the same context
            // the run used.
            try { Dispatcher.Invoke(new MsiAutoPackageError { ex = ex, context = run }.ShowError); } catch { }
        }
        finally
        {
            // This is the same cleanup as the EXE flow. Here FinishExeCreate is called directly
            // rather than through Dispatcher.Invoke.
            _createCts?.Dispose();
            _createCts = null;
            _activeIntuneProc = null;
            _creationPaused = false;
            _createPause.Set();
            // Only a run that did not reach its success dialog is still busy here.
            if (_busy)
                FinishExeCreate(path1, run.log);
        }
    }

    // Runs the EXE flow's steps on the calling (worker) thread; true when it was cancelled.
    private bool RunExeCreateFlow(string src, string packageName, string path1, string path2, string filesPath,
        string intunePath, string exeInstallPath, string exeUninstallPath, string installArgs, string uninstallArgs,
        string templateFolder, string appName, string appVendor, string appVersion, string appRevision,
        string installCmd, string uninstallCmd, string exeCloseApps, bool doIntunewin, StringBuilder log,
        Action<string> logLine, CancellationToken token)
    {
        // The context is built on the worker thread from values already read on the UI thread.
        // Execute runs synchronously, and its cancel flag is returned afterward.
        var run = new ExeAutoPackageRun
        {
            context = new ExeAutoPackageContext
            {
                log = log, page = this, doIntunewin = doIntunewin, packageName = packageName, src = src,
                exeInstallPath = exeInstallPath, path1 = path1, path2 = path2, token = token,
                templateFolder = templateFolder, intunePath = intunePath, filesPath = filesPath,
                appName = appName, appVendor = appVendor, appVersion = appVersion, appRevision = appRevision,
                installArgs = installArgs, exeUninstallPath = exeUninstallPath, uninstallArgs = uninstallArgs,
                exeCloseApps = exeCloseApps, installCmd = installCmd, uninstallCmd = uninstallCmd,
            },
        };
        run.Execute();
        return run.exeFlowCancelled;
    }

    /// <summary>
    /// The error context carries only the page and the package path; its other fields keep their
    /// defaults.
    /// </summary>
    private void ShowExeCreateError(Exception ex, string path1) =>
        new ExeAutoPackageError { ex = ex, context = new ExeAutoPackageContext { page = this, path1 = path1 } }.ShowError();

    // Ends a create run that stopped before its success dialog (cancelled or failed): the page
    // leaves the busy state and the rest of the auto flow does not run.
    private void FinishExeCreate(string path1, StringBuilder log)
    {
        // The page leaves the busy state before the status is marked failed. The event log gets a
        // timed line such as "[14:05:09] Create package stopped: D:\Packages\App_1.0".
        SetBusy(false);
        _busy = false;
        AutoFlowStatus.Set(AutoFlowStatus.CreatePackage, AutoFlowStatus.State.Failed);
        AppendPkgEventLog($"[{DateTime.Now:HH:mm:ss}] Create package stopped: {path1}");
        // Aborting here stops the queued after-create chain from running for a run that did not
        // succeed.
        AbortAutoFlow();
    }

    // After-create step of the EXE flow: the Execute capture passes, then the queued chain.
    private void RunAfterCreateCapture(string path1, bool captureInstall, string captureInstallVal,
        bool captureUninstall, string captureUninstallVal) =>
        new ExeCaptureChain
        {
            captureInstall = captureInstall, captureInstallVal = captureInstallVal,
            captureUninstall = captureUninstall, captureUninstallVal = captureUninstallVal,
            context = new ExeAutoPackageContext { page = this, path1 = path1, doIntunewin = _triggerIntunewinTab },
        }.Run();
}
