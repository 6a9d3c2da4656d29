using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SwiftPack.Views;

public partial class AutoPackagePage : Page
{
    // ── EXE auto-package background run ───────────────────────────────────────

    private sealed partial class ExeAutoPackageRun
    {
        internal void Execute()
        {
            ceh.Report("=== SwiftPack Auto Package (EXE) - " + ceh.packageName + " ===");
            ceh.Report("EXE src (ExeTxtSource)  : " + ceh.src);
            ceh.Report("EXE exeInstallPath      : " + ceh.exeInstallPath);
            ceh.Report("EXE _exePath field      : " + ceh.page._exePath);
            ceh.Report("Path1                   : " + ceh.path1);

            ceh.Report("Step 1/8 - Creating package folder…");
            // A template counts only when the path is set and the folder exists; every later
            // template step keys off this flag.
            bool hasTemplate = !string.IsNullOrWhiteSpace(ceh.templateFolder) && Directory.Exists(ceh.templateFolder);
            Directory.CreateDirectory(ceh.path1);
            ceh.page.SetProgress(12);
            if (CheckPausedOrCancelled()) return;

            ceh.Report("Step 2/8 - Copying template…");
            string templateTarget = ceh.path1;
            if (hasTemplate)
            {
                string deploymentScript = FindDeploymentPs1(ceh.templateFolder);
                string scriptFolder = deploymentScript == null
                    ? ceh.templateFolder
                    : Path.GetDirectoryName(deploymentScript) ?? ceh.templateFolder;
                // A template whose script sits at its root is nested under a Package folder.
                if (deploymentScript != null && SamePath(scriptFolder, ceh.templateFolder))
                    templateTarget = Path.Combine(ceh.path1, "Package");
                Directory.CreateDirectory(templateTarget);
                CopyDirectory(ceh.templateFolder, templateTarget);
                ceh.Report("  Template copied: " + ceh.templateFolder + " → " + templateTarget);
            }
            else
            {
                ceh.Report("  No template folder - skipped.");
            }

            // The Intune output folder hangs off the resolved output base, not necessarily off the
            // package folder, and is only created when an intunewin is wanted.
            string outputBase = ResolveOutputBase(ceh.path1);
            ceh.intunePath = Path.Combine(outputBase, "Intune");
            if (ceh.doIntunewin)
                Directory.CreateDirectory(ceh.intunePath);
            ceh.Report("  Output base   : " + outputBase);
            ceh.Report("  Intune folder : " + ceh.intunePath);
            ceh.page.SetProgress(25);
            if (CheckPausedOrCancelled()) return;

            // Only a copied template is asked to resolve its own Files path; otherwise a plain
            // Files folder under the package root is assumed.
            ceh.filesPath = hasTemplate ? ceh.ResolveFilesPath() : Path.Combine(ceh.path1, "Files");
            if (hasTemplate && Directory.Exists(ceh.filesPath))
            {
                ceh.Report("  Clearing Files\\ contents from template…");
                foreach (string file in Directory.GetFiles(ceh.filesPath, "*", SearchOption.AllDirectories))
                {
                    // Files that cannot be deleted, for example because they are locked, are left
                    // behind and the run continues.
                    try { File.Delete(file); }
                    catch (Exception) { }
                }
                // Longest paths first so nested folders are removed before their parents; any
                // folder that fails to delete is left in place.
                foreach (string dir in Directory.GetDirectories(ceh.filesPath).OrderByDescending(x => x.Length))
                {
                    try { Directory.Delete(dir, true); }
                    catch (Exception) { }
                }
                ceh.Report("  Files\\ cleared.");
            }

            // Without a template the source lands directly in the package root; with one it goes
            // into the template's Files folder that was just cleared.
            string sourceTarget = hasTemplate ? ceh.filesPath : ceh.path1;
            ceh.Report("Step 3/8 - Copying source → " + sourceTarget);
            Directory.CreateDirectory(sourceTarget);
            if (Directory.Exists(ceh.src))
            {
                CopyDirectory(ceh.src, sourceTarget);
                ceh.Report("  Copied folder contents: " + ceh.src);
            }
            else if (File.Exists(ceh.exeInstallPath))
            {
                string destination = Path.Combine(sourceTarget, Path.GetFileName(ceh.exeInstallPath));
                File.Copy(ceh.exeInstallPath, destination, true);
                ceh.Report("  Copied: " + Path.GetFileName(ceh.exeInstallPath));
            }
            ceh.page.SetProgress(40);
            if (CheckPausedOrCancelled()) return;

            // An app-specific template script overwrites the first Invoke-AppDeployToolkit.ps1
            // found under path2, or is placed at its root if none exists yet.
            if (ceh.page._appTemplateFolderEnabled && !string.IsNullOrWhiteSpace(ceh.page._pendingTemplateFolder))
            {
                string templateScript = Path.Combine(ceh.page._pendingTemplateFolder, "Invoke-AppDeployToolkit.ps1");
                if (File.Exists(templateScript))
                {
                    string targetScript = Directory.GetFiles(ceh.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault()
                        ?? Path.Combine(ceh.path2, "Invoke-AppDeployToolkit.ps1");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetScript));
                    File.Copy(templateScript, targetScript, true);
                    ceh.Report("  PackageTemplateFolder Invoke-AppDeployToolkit.ps1 copied → " + targetScript);
                }
                else
                {
                    ceh.Report("  TemplateFolder set but Invoke-AppDeployToolkit.ps1 not found in " + ceh.page._pendingTemplateFolder + " - skipped.");
                }
            }

            ceh.Report("Step 4/8 - Patching Invoke-AppDeployToolkit.ps1…");
            // The script is searched under path2, not path1, so patching depends on where the
            // template copy placed it.
            string script = hasTemplate
                ? Directory.GetFiles(ceh.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault()
                : null;
            if (script != null)
            {
                PatchSessionParam_Static(script, "AppName", "'" + ceh.appName + "'", ceh.log);
                PatchSessionParam_Static(script, "AppVendor", "'" + ceh.appVendor + "'", ceh.log);
                PatchSessionParam_Static(script, "AppVersion", "'" + ceh.appVersion + "'", ceh.log);
                PatchSessionParam_Static(script, "AppRevision", "'" + ceh.appRevision + "'", ceh.log);
                PatchSessionParam_Static(script, "AppScriptDate", $"'{DateTime.Now:yyyy-MM-dd}'", ceh.log);

                var cfg = ceh.page._cfg;
                if (cfg.AddInstallName || cfg.AddInstallTitle)
                {
                    // Joins the non-empty parts with spaces removed, e.g. vendor "Acme Corp", name
                    // "Tool", version "1.2" and an empty revision give "AcmeCorp_Tool_1.2".
                    string installName = string.Join("_",
                        new[] { ceh.appVendor, ceh.appName, ceh.appVersion, ceh.appRevision }
                            .Select(s => s?.Trim().Replace(" ", "") ?? "")
                            .Where(s => !string.IsNullOrEmpty(s)));
                    if (!string.IsNullOrWhiteSpace(installName))
                    {
                        if (cfg.AddInstallName)
                            PatchSessionParam_Static(script, "InstallName", "'" + installName + "'", ceh.log);
                        if (cfg.AddInstallTitle)
                            PatchSessionParam_Static(script, "InstallTitle", "'" + installName + "'", ceh.log);
                    }
                }

                PatchInvokeScriptForExe(script, ceh.exeInstallPath, ceh.installArgs, ceh.exeUninstallPath, ceh.uninstallArgs, ceh.log,
                    ceh.appName, ceh.appVendor, ceh.appVersion,
                    cfg.AddMsiCommandToPs1, cfg.AddMstCommandToPs1, cfg.AddMspCommandToPs1, cfg.AddExeCommandToPs1,
                    cfg.AddBatCommandToPs1, cfg.AddIssCommandToPs1, cfg.AddRegCommandToPs1, cfg.AddCerCommandToPs1,
                    cfg.AddInfCommandToPs1, cfg);

                // Merge processes to close: those already in the script, the user's list, then
                // names derived from the installed products behind the packaged EXE and MSI files.
                string scriptFilesFolder = Path.Combine(Path.GetDirectoryName(script), "Files");
                string scriptText = File.Exists(script) ? File.ReadAllText(script) : "";
                var existing = new List<string>();
                // Only the first @(...) assignment is read, and the pattern stops at the first
                // closing parenthesis, so a name containing ')' cuts the list short.
                Match closeMatch = Regex.Match(scriptText, @"AppProcessesToClose\s*=\s*@\(([^)]*)\)", RegexOptions.IgnoreCase);
                if (closeMatch.Success)
                {
                    foreach (Match entry in Regex.Matches(closeMatch.Groups[1].Value, "'([^']+)'"))
                    {
                        string name = entry.Groups[1].Value.Trim();
                        if (!string.IsNullOrWhiteSpace(name))
                            existing.Add(name);
                    }
                }
                // Order is kept: names already in the script, then the user's comma list, then
                // derived names; duplicates are skipped case-insensitively.
                var closeApps = new List<string>(existing);
                if (!string.IsNullOrWhiteSpace(ceh.exeCloseApps))
                {
                    foreach (string name in ceh.exeCloseApps.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
                    {
                        if (!closeApps.Contains(name, StringComparer.OrdinalIgnoreCase))
                            closeApps.Add(name);
                    }
                }
                if (Directory.Exists(scriptFilesFolder))
                {
                    foreach (string exe in Directory.GetFiles(scriptFilesFolder, "*.exe", SearchOption.AllDirectories))
                    {
                        string productName = "";
                        try
                        {
                            productName = FileVersionInfo.GetVersionInfo(exe).ProductName?.Trim() ?? "";
                        }
                        catch (Exception) { }
                        if (string.IsNullOrWhiteSpace(productName))
                            productName = Path.GetFileNameWithoutExtension(exe);
                        // When no installed product can be matched, the EXE's own file name is
                        // used as the process to close.
                        string derived = DeriveCloseApps(LookupInstalledByExe(exe, productName));
                        if (string.IsNullOrWhiteSpace(derived))
                            derived = Path.GetFileNameWithoutExtension(exe);
                        if (!string.IsNullOrWhiteSpace(derived) && !closeApps.Contains(derived, StringComparer.OrdinalIgnoreCase))
                            closeApps.Add(derived);
                    }
                    foreach (string msi in Directory.GetFiles(scriptFilesFolder, "*.msi", SearchOption.AllDirectories))
                    {
                        Dictionary<string, string> properties = ReadMsiPropertiesSTA(msi);
                        properties.TryGetValue("ProductCode", out string productCode);
                        properties.TryGetValue("ProductName", out string productName);
                        // MSIs are matched by product name first and by product code only as a
                        // fallback; an MSI with neither match adds nothing.
                        ExeInstalledInfo installed = !string.IsNullOrWhiteSpace(productName) ? LookupInstalledByExe("", productName) : null;
                        if (installed == null && !string.IsNullOrWhiteSpace(productCode))
                            installed = LookupInstalledByProductCode(productCode);
                        string derived = DeriveCloseApps(installed);
                        if (!string.IsNullOrWhiteSpace(derived) && !closeApps.Contains(derived, StringComparer.OrdinalIgnoreCase))
                            closeApps.Add(derived);
                    }
                }
                // An empty merged list leaves the script's existing AppProcessesToClose untouched.
                if (closeApps.Count > 0)
                {
                    // Each name is single-quoted as is, so a name containing a quote ends up
                    // unescaped in the script.
                    string value = "@(" + string.Join(", ", closeApps.Select(p => "'" + p + "'")) + ")";
                    PatchSessionParam_Static(script, "AppProcessesToClose", value, ceh.log);
                    ceh.log.AppendLine($"  EXE CloseApps: {string.Join(", ", closeApps)}");
                }
                ceh.Report("  Patched successfully.");
            }
            else
            {
                ceh.Report("  Invoke-AppDeployToolkit.ps1 not found - skipped.");
            }

            // The template's Files folder is copied after patching so its contents are not cleared
            // or scanned for close-app names; files with the same name overwrite the source files.
            if (!string.IsNullOrWhiteSpace(ceh.page._pendingTemplateFolder))
            {
                string templateFiles = Path.Combine(ceh.page._pendingTemplateFolder, "Files");
                if (Directory.Exists(templateFiles))
                {
                    if (!Directory.Exists(ceh.filesPath))
                        Directory.CreateDirectory(ceh.filesPath);
                    CopyDirectory(templateFiles, ceh.filesPath);
                    ceh.Report("  PackageTemplateFolder Files\\ copied (post-patch): " + templateFiles + " → " + ceh.filesPath);
                }
                // The per-app template setting is consumed once, so the next run falls back to the
                // default template.
                if (ceh.page._appTemplateFolderEnabled)
                {
                    ceh.page._pendingTemplateFolder = "";
                    ceh.page._appTemplateFolderEnabled = false;
                }
            }
            ceh.page.SetProgress(55);
            if (CheckPausedOrCancelled()) return;

            ceh.Report("Step 5/8 - Create intunewin: deferred to Intunewin tab.");
            ceh.page.SetProgress(75);
            // Unlike the other steps this checks cancellation without waiting on pause.
            if (ceh.token.IsCancellationRequested)
            {
                exeFlowCancelled = true;
                return;
            }

            ceh.Report("Step 6/8 - Publish to Intune: skipped (use Publish Package page).");
            ceh.Report("Step 7/8 - Deploy: skipped.");
            ceh.page.SetProgress(90);

            ceh.Report("--- Package Fields ---");
            ceh.Report("AppName              : " + ceh.appName);
            ceh.Report("AppVendor            : " + ceh.appVendor);
            ceh.Report("AppVersion           : " + ceh.appVersion);
            ceh.Report("AppRevision          : " + ceh.appRevision);
            ceh.Report("AppLang              : EN");
            ceh.Report("PackageName          : " + ceh.packageName);
            ceh.Report("SourcePath           : " + ceh.src);
            ceh.Report("UninstallPath        : " + ceh.exeUninstallPath);
            ceh.Report("InstallArgs          : " + ceh.installArgs);
            ceh.Report("UninstallArgs        : " + ceh.uninstallArgs);
            ceh.Report("InstallCommand       : " + ceh.installCmd);
            ceh.Report("UninstallCommand     : " + ceh.uninstallCmd);
            // Commands are stored back on the selected app only when it has no template folder of
            // its own.
            if (_staticSelectedApp != null && string.IsNullOrWhiteSpace(_staticSelectedApp.PSADTTemplateFolder))
            {
                _staticSelectedApp.InstallCommand = ceh.installCmd;
                _staticSelectedApp.UninstallCommand = ceh.uninstallCmd;
            }
            ceh.Report("CloseApplications    : " + ceh.exeCloseApps);
            ceh.Report("--- End Package Fields ---");

            ceh.Report("Step 8/8 - Writing log…");
            // The whole run log is written at the end, so a run that returns early on cancel
            // writes nothing here.
            File.AppendAllText(ceh.page._logPath, ceh.log.ToString());
            ceh.page.SetProgress(100);
            // The dialog must be shown on the UI thread because Execute runs on a background
            // thread.
            ceh.page.Dispatcher.Invoke(new Action(ceh.ShowFinished));
        }

        /// <summary>
        /// Blocks while the run is paused; returns true (and flags the run as cancelled)
        /// once cancellation has been requested.
        /// </summary>
        internal bool CheckPausedOrCancelled()
        {
            // Polls every 100 ms while paused so a cancel issued during a pause still ends the
            // run.
            while (!ceh.page._createPause.IsSet)
            {
                if (ceh.token.IsCancellationRequested)
                {
                    exeFlowCancelled = true;
                    return true;
                }
                Thread.Sleep(100);
            }
            if (ceh.token.IsCancellationRequested)
            {
                exeFlowCancelled = true;
                return true;
            }
            return false;
        }
    }

    private sealed class ExeAutoPackageError
    {
        public Exception ex;
        public ExeAutoPackageContext context;

        internal void ShowError()
        {
            context.page.ShowValidationDialog("Auto Package - Error", "EXE Auto Package failed:\n\n" + ex.Message, "⛔");
        }
    }

    // ── Completion dialog and follow-up chain ─────────────────────────────────

    private sealed class CompletionDialogScope
    {
        public Window win;
        public string nativeFolderPath;
        public string logPath;
        public AutoPackagePage page;
        public bool sourceUninstallFailed;
        public string pkgFolder;
        public string capName;
        public string capPub;
        public string capVer;
        public string capDesc;
        public bool doPublishTab;
        public Action publishAction;
        public bool doIntunewinTab;
        public Action afterCreate;
        public Action intunewinThenPublish;

        internal void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            win.DragMove();
        }

        internal void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            win.Close();
        }

        internal void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", nativeFolderPath) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        internal void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        internal void OkButton_Click(object sender, RoutedEventArgs e)
        {
            win.Close();
        }

        internal void DeferredClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing at Background priority lets the click's own handlers finish before the
            // window goes away.
            win.Dispatcher.BeginInvoke(new Action(CloseWindow), DispatcherPriority.Background);
        }

        internal void CloseWindow()
        {
            win.Close();
        }

        internal void AppendLog(string message)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(logPath))
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch (Exception) { }
        }

        internal void OpenPublishTab()
        {
            // Pending uninstall actions are taken and cleared first so they run at most once even
            // if this method is re-entered.
            Action afterUninstall = page._pendingAfterPublishUninstallExecute;
            page._pendingAfterPublishUninstallExecute = null;
            string command = _staticDeferredUninstallSourceCmd;
            _staticDeferredUninstallSourceCmd = "";
            // A lazy uninstall builds its command only now, from the current uninstall fields,
            // preferring typed arguments over the stored ones.
            if (string.IsNullOrWhiteSpace(command) && _staticDeferredUninstallSourceLazy)
            {
                string lazyArgs = _staticDeferredUninstallSourceLazyArgs;
                _staticDeferredUninstallSourceLazy = false;
                _staticDeferredUninstallSourceLazyArgs = "";
                string source = page.ExeTxtUninstallSource?.Text.Trim() ?? "";
                string args = !string.IsNullOrWhiteSpace(page.ExeTxtUninstallArgs?.Text.Trim())
                    ? page.ExeTxtUninstallArgs.Text.Trim()
                    : lazyArgs;
                if (!string.IsNullOrWhiteSpace(source))
                    command = string.IsNullOrWhiteSpace(args) ? "\"" + source + "\"" : "\"" + source + "\" " + args;
            }
            else
            {
                _staticDeferredUninstallSourceLazy = false;
                _staticDeferredUninstallSourceLazyArgs = "";
            }

            bool triggerPublish = _autoTriggerPublish;
            bool triggerSave = _autoTriggerSave;
            // The publish flag must be set before navigation so the publish page treats itself as
            // the end of the chain.
            if (triggerPublish && page._autoPublishPage != null)
                page._publishToIntuneIsTerminus = true;
            page.NavigateToPublishTab(pkgFolder, capName, capPub, capVer, capDesc, false);
            if (triggerPublish && page._autoPublishPage != null)
            {
                _autoTriggerPublish = false;
                AutoPublishPage publishPage = page._autoPublishPage;
                string capturedIwPath = page._lastCreatedIntunewinPath;
                // Waits longer when a save is also triggered, giving the publish page time to load
                // before its button is pressed.
                int delayMs = triggerSave ? 1500 : 800;
                try
                {
                    File.AppendAllText(page._logPath, $"[{DateTime.Now:HH:mm:ss}] TriggerPublish - PublishToIntune=Yes (delay {delayMs}ms){Environment.NewLine}");
                }
                catch (Exception) { }
                Task.Delay(delayMs).ContinueWith(_ =>
                {
                    page.Dispatcher.Invoke(() =>
                    {
                        // The last created intunewin is only filled in when the publish page has
                        // no path of its own.
                        if (!string.IsNullOrWhiteSpace(capturedIwPath) && string.IsNullOrWhiteSpace(publishPage.IntunewinFilePath))
                            publishPage.SetIntunewinFilePath(capturedIwPath);
                        publishPage.TriggerPublishButton();
                    });
                });
            }

            if (afterUninstall != null)
                page.Dispatcher.BeginInvoke(DispatcherPriority.Normal, afterUninstall);
            if (!string.IsNullOrWhiteSpace(command))
            {
                var deferred = new DeferredUninstallCommand { scope = this, capturedCmd = command };
                page.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(deferred.Run));
            }
            // The message box is shown only when no follow-up action or uninstall has been queued.
            if (afterUninstall == null && string.IsNullOrWhiteSpace(command))
                _localShowMessageBox = true;
        }

        internal void RunAfterExecute()
        {
            if (!doPublishTab)
            {
                string command = _staticDeferredUninstallSourceCmd;
                _staticDeferredUninstallSourceCmd = "";
                bool lazy = _staticDeferredUninstallSourceLazy;
                string lazyArgs = _staticDeferredUninstallSourceLazyArgs;
                _staticDeferredUninstallSourceLazy = false;
                _staticDeferredUninstallSourceLazyArgs = "";
                if (!string.IsNullOrWhiteSpace(command) || lazy)
                {
                    string fullCommand = command;
                    if (string.IsNullOrWhiteSpace(fullCommand) && lazy)
                    {
                        // Text boxes can only be read on the UI thread, so each read goes through
                        // the dispatcher.
                        string source = page.Dispatcher.Invoke(new Func<string>(ReadUninstallSource));
                        string args = string.IsNullOrWhiteSpace(page.Dispatcher.Invoke(new Func<string>(ReadUninstallArgs)))
                            ? lazyArgs
                            : page.Dispatcher.Invoke(new Func<string>(ReadUninstallArgsText));
                        if (!string.IsNullOrWhiteSpace(source))
                            fullCommand = string.IsNullOrWhiteSpace(args) ? "\"" + source + "\"" : "\"" + source + "\" " + args;
                    }
                    if (!string.IsNullOrWhiteSpace(fullCommand))
                    {
                        try
                        {
                            string fileName = fullCommand;
                            string arguments = "";
                            // A leading quote marks the executable up to the next quote; otherwise
                            // the first space splits the file from its arguments. A quoted command
                            // with no closing quote is started as a whole.
                            if (fullCommand.StartsWith("\""))
                            {
                                int closingQuote = fullCommand.IndexOf('"', 1);
                                if (closingQuote > 0)
                                {
                                    fileName = fullCommand.Substring(1, closingQuote - 1);
                                    arguments = fullCommand.Substring(closingQuote + 1).Trim();
                                }
                            }
                            else
                            {
                                int space = fullCommand.IndexOf(' ');
                                if (space > 0)
                                {
                                    fileName = fullCommand.Substring(0, space);
                                    arguments = fullCommand.Substring(space + 1).Trim();
                                }
                            }
                            // Started hidden and not awaited; a failed start is ignored.
                            Process.Start(new ProcessStartInfo(fileName, arguments)
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                            });
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // The publish action is parked on the page so it can run after the Intunewin tab
            // finishes creating the package.
            page._pendingAfterExecuteChain = publishAction;
            if (doIntunewinTab)
            {
                page.NavigateToIntunewinTabAndCreate(pkgFolder);
                return;
            }
            if (publishAction != null)
            {
                page._pendingAfterExecuteChain = null;
                publishAction();
            }
        }

        internal string ReadUninstallSource()
        {
            return page.ExeTxtUninstallSource?.Text.Trim() ?? "";
        }

        internal string ReadUninstallArgs()
        {
            return page.ExeTxtUninstallArgs?.Text.Trim() ?? "";
        }

        internal string ReadUninstallArgsText()
        {
            return page.ExeTxtUninstallArgs.Text.Trim();
        }

        internal void RunAfterInstall()
        {
            // A failed source uninstall stops the whole chain, including install, intunewin and
            // publish.
            if (sourceUninstallFailed)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(logPath))
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] Chain aborted: source uninstall failed - skipping Install package and all subsequent steps.{Environment.NewLine}");
                }
                catch (Exception) { }
                page._pendingAfterExecuteChain = null;
                page.AbortAutoFlow();
                return;
            }
            // Only one follow-up runs: afterCreate first, else intunewin-then-publish, else the
            // flow is reported complete.
            if (afterCreate != null)
            {
                page.Dispatcher.BeginInvoke(afterCreate, DispatcherPriority.Normal);
                return;
            }
            page._pendingAfterExecuteChain = null;
            if (intunewinThenPublish != null)
            {
                page.Dispatcher.BeginInvoke(DispatcherPriority.Normal, intunewinThenPublish);
                return;
            }
            page.RaiseAutoFlowComplete();
        }
    }

    private sealed partial class SourceUninstallProcess
    {
        public string exeC;
        public string argsC;
        public DateTime _uninSrcStart;
        public string pkgC;
        public CompletionDialogScope scope;

        /// <summary>Runs the source uninstaller elevated and returns its exit code, or -1 if it did not start.</summary>
        internal int RunElevated()
        {
            // The runas verb needs shell execute; the call blocks until the uninstaller exits.
            Process process = Process.Start(new ProcessStartInfo(exeC, argsC) { UseShellExecute = true, Verb = "runas" });
            process?.WaitForExit();
            if (process == null)
                return -1;
            return process.ExitCode;
        }
    }
}
