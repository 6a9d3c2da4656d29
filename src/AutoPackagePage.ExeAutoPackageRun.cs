/*
 * Builds an application deployment package from an EXE source. Execute creates the package folder
 * and copies an optional deployment template and the source files. It then patches the session
 * parameters and install/uninstall commands of Invoke-AppDeployToolkit.ps1, merges the processes
 * to close, reports the package fields and appends the log. Between steps it raises the page's
 * progress and calls CheckPausedOrCancelled, which blocks while the page's pause event is unset
 * and sets exeFlowCancelled before returning early on cancellation. Paths, app fields, log and
 * token are shared through the context, and the page's config, pending template folder and pause
 * event through its fields. ExeAutoPackageError pairs an exception with that context so ShowError
 * can report the failure on the page.
 */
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
        /// <summary>
        /// Exceptions from copies and folder creation propagate out of this method; only per-item
        /// deletes and version-info reads are swallowed. An early return keeps the progress value
        /// already reached and skips the final log write.
        /// </summary>
        internal void Execute()
        {
            context.Report("=== SwiftPack Auto Package (EXE) - " + context.packageName + " ===");
            context.Report("EXE src (ExeTxtSource)  : " + context.src);
            context.Report("EXE exeInstallPath      : " + context.exeInstallPath);
            context.Report("EXE _exePath field      : " + context.page._exePath);
            context.Report("Path1                   : " + context.path1);

            context.Report("Step 1/8 - Creating package folder…");
            // Both a non-blank path and an existing folder are required. This flag decides whether
            // sources go into a Files folder or the package root, and whether the script is
            // patched at all.
            bool hasTemplate = !string.IsNullOrWhiteSpace(context.templateFolder) && Directory.Exists(context.templateFolder);
            Directory.CreateDirectory(context.path1);
            context.page.SetProgress(12);
            if (CheckPausedOrCancelled()) return;

            context.Report("Step 2/8 - Copying template…");
            string templateTarget = context.path1;
            if (hasTemplate)
            {
                string deploymentScript = FindDeploymentPs1(context.templateFolder);
                // Without a deployment script, scriptFolder falls back to the template root, but
                // templateTarget stays path1, so the template is copied flat.
                string scriptFolder = deploymentScript == null
                    ? context.templateFolder
                    : Path.GetDirectoryName(deploymentScript) ?? context.templateFolder;
                // A template whose script sits at its root is nested under a Package folder.
                if (deploymentScript != null && SamePath(scriptFolder, context.templateFolder))
                    templateTarget = Path.Combine(context.path1, "Package");
                Directory.CreateDirectory(templateTarget);
                CopyDirectory(context.templateFolder, templateTarget);
                context.Report("  Template copied: " + context.templateFolder + " → " + templateTarget);
            }
            else
            {
                context.Report("  No template folder - skipped.");
            }

            // intunePath is always stored on the context, but the folder itself exists only when
            // an intunewin is requested.
            string outputBase = ResolveOutputBase(context.path1);
            context.intunePath = Path.Combine(outputBase, "Intune");
            if (context.doIntunewin)
                Directory.CreateDirectory(context.intunePath);
            context.Report("  Output base   : " + outputBase);
            context.Report("  Intune folder : " + context.intunePath);
            context.page.SetProgress(25);
            if (CheckPausedOrCancelled()) return;

            // Without a template, this Files path is still recorded for later steps, although
            // sources are copied into path1 itself.
            context.filesPath = hasTemplate ? context.ResolveFilesPath() : Path.Combine(context.path1, "Files");
            if (hasTemplate && Directory.Exists(context.filesPath))
            {
                context.Report("  Clearing Files\\ contents from template…");
                // Files are deleted first and then directories, longest path first so nested
                // folders go before their parents. Failures are ignored, so a locked file stays
                // behind rather than stopping the run.
                foreach (string file in Directory.GetFiles(context.filesPath, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(file); }
                    catch (Exception) { }
                }
                foreach (string dir in Directory.GetDirectories(context.filesPath).OrderByDescending(x => x.Length))
                {
                    try { Directory.Delete(dir, true); }
                    catch (Exception) { }
                }
                context.Report("  Files\\ cleared.");
            }

            string sourceTarget = hasTemplate ? context.filesPath : context.path1;
            context.Report("Step 3/8 - Copying source → " + sourceTarget);
            Directory.CreateDirectory(sourceTarget);
            // A source folder takes precedence over a single EXE. If neither exists, nothing is
            // copied and the step still reports no error.
            if (Directory.Exists(context.src))
            {
                CopyDirectory(context.src, sourceTarget);
                context.Report("  Copied folder contents: " + context.src);
            }
            else if (File.Exists(context.exeInstallPath))
            {
                string destination = Path.Combine(sourceTarget, Path.GetFileName(context.exeInstallPath));
                File.Copy(context.exeInstallPath, destination, true);
                context.Report("  Copied: " + Path.GetFileName(context.exeInstallPath));
            }
            context.page.SetProgress(40);
            if (CheckPausedOrCancelled()) return;

            // This copy happens before patching, so the pending template's script receives the
            // patched values below. It replaces the first Invoke-AppDeployToolkit.ps1 found under
            // path2, or lands at path2's root if none exists.
            if (context.page._appTemplateFolderEnabled && !string.IsNullOrWhiteSpace(context.page._pendingTemplateFolder))
            {
                string templateScript = Path.Combine(context.page._pendingTemplateFolder, "Invoke-AppDeployToolkit.ps1");
                if (File.Exists(templateScript))
                {
                    string targetScript = Directory.GetFiles(context.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault()
                        ?? Path.Combine(context.path2, "Invoke-AppDeployToolkit.ps1");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetScript));
                    File.Copy(templateScript, targetScript, true);
                    context.Report("  PackageTemplateFolder Invoke-AppDeployToolkit.ps1 copied → " + targetScript);
                }
                else
                {
                    context.Report("  TemplateFolder set but Invoke-AppDeployToolkit.ps1 not found in " + context.page._pendingTemplateFolder + " - skipped.");
                }
            }

            context.Report("Step 4/8 - Patching Invoke-AppDeployToolkit.ps1…");
            // The script is looked up only when a template was used; otherwise any script copied
            // in the previous block stays unpatched.
            string script = hasTemplate
                ? Directory.GetFiles(context.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault()
                : null;
            if (script != null)
            {
                // Each value is wrapped in single quotes with embedded quotes doubled, as
                // PowerShell literal strings require, so O'Brien becomes 'O''Brien'. A null field
                // yields ''.
                PatchSessionParam_Static(script, "AppName", "'" + context.appName?.Replace("'", "''") + "'", context.log);
                PatchSessionParam_Static(script, "AppVendor", "'" + context.appVendor?.Replace("'", "''") + "'", context.log);
                PatchSessionParam_Static(script, "AppVersion", "'" + context.appVersion?.Replace("'", "''") + "'", context.log);
                PatchSessionParam_Static(script, "AppRevision", "'" + context.appRevision?.Replace("'", "''") + "'", context.log);
                // The script date uses the local clock.
                PatchSessionParam_Static(script, "AppScriptDate", $"'{DateTime.Now:yyyy-MM-dd}'", context.log);

                var cfg = context.page._cfg;
                if (cfg.AddInstallName || cfg.AddInstallTitle)
                {
                    // Spaces are removed and blank parts are dropped, so no double underscores
                    // appear. Example: vendor "Contoso Ltd", name "My App", version "1.2" and
                    // revision null give ContosoLtd_MyApp_1.2.
                    string installName = string.Join("_",
                        new[] { context.appVendor, context.appName, context.appVersion, context.appRevision }
                            .Select(s => s?.Trim().Replace(" ", "") ?? "")
                            .Where(s => !string.IsNullOrEmpty(s)));
                    if (!string.IsNullOrWhiteSpace(installName))
                    {
                        if (cfg.AddInstallName)
                            PatchSessionParam_Static(script, "InstallName", "'" + installName.Replace("'", "''") + "'", context.log);
                        if (cfg.AddInstallTitle)
                            PatchSessionParam_Static(script, "InstallTitle", "'" + installName.Replace("'", "''") + "'", context.log);
                    }
                }

                // The script is read again from disk after this call, so the close-apps merge sees
                // whatever this patch wrote.
                PatchInvokeScriptForExe(script, context.exeInstallPath, context.installArgs, context.exeUninstallPath, context.uninstallArgs, context.log,
                    context.appName, context.appVendor, context.appVersion,
                    cfg.AddMsiCommandToPs1, cfg.AddMstCommandToPs1, cfg.AddMspCommandToPs1, cfg.AddExeCommandToPs1,
                    cfg.AddBatCommandToPs1, cfg.AddIssCommandToPs1, cfg.AddRegCommandToPs1, cfg.AddCerCommandToPs1,
                    cfg.AddInfCommandToPs1, cfg);

                // Merge processes to close: those already in the script, the user's list, then
                // names derived from the installed products behind the packaged EXE and MSI files.
                string scriptFilesFolder = Path.Combine(Path.GetDirectoryName(script), "Files");
                string scriptText = File.Exists(script) ? File.ReadAllText(script) : "";
                var existing = new List<string>();
                // The pattern captures the body of the first @( ... ) assignment and stops at the
                // first ')'. Only single-quoted entries inside it are kept.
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
                // Existing entries come first, unchanged. The user's comma list is added next,
                // skipping case-insensitive duplicates. Example: existing 'app' plus input "App,
                // tool" gives app, tool.
                var closeApps = new List<string>(existing);
                if (!string.IsNullOrWhiteSpace(context.exeCloseApps))
                {
                    foreach (string name in context.exeCloseApps.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
                    {
                        if (!closeApps.Contains(name, StringComparer.OrdinalIgnoreCase))
                            closeApps.Add(name);
                    }
                }
                // This Files folder sits next to the patched script, which can differ from
                // context.filesPath.
                if (Directory.Exists(scriptFilesFolder))
                {
                    foreach (string exe in Directory.GetFiles(scriptFilesFolder, "*.exe", SearchOption.AllDirectories))
                    {
                        string productName = "";
                        try
                        {
                            // If the version info cannot be read or has no product name, the file
                            // name is used instead. For setup.exe, "setup" is looked up and also
                            // serves as the fallback process name.
                            productName = FileVersionInfo.GetVersionInfo(exe).ProductName?.Trim() ?? "";
                        }
                        catch (Exception) { }
                        if (string.IsNullOrWhiteSpace(productName))
                            productName = Path.GetFileNameWithoutExtension(exe);
                        string derived = DeriveCloseApps(LookupInstalledByExe(exe, productName));
                        if (string.IsNullOrWhiteSpace(derived))
                            derived = Path.GetFileNameWithoutExtension(exe);
                        if (!string.IsNullOrWhiteSpace(derived) && !closeApps.Contains(derived, StringComparer.OrdinalIgnoreCase))
                            closeApps.Add(derived);
                    }
                    foreach (string msi in Directory.GetFiles(scriptFilesFolder, "*.msi", SearchOption.AllDirectories))
                    {
                        // The product name is tried first and the product code second. Unlike
                        // EXEs, there is no file-name fallback, so an unresolved MSI adds nothing.
                        Dictionary<string, string> properties = ReadMsiPropertiesSTA(msi);
                        properties.TryGetValue("ProductCode", out string productCode);
                        properties.TryGetValue("ProductName", out string productName);
                        ExeInstalledInfo installed = !string.IsNullOrWhiteSpace(productName) ? LookupInstalledByExe("", productName) : null;
                        if (installed == null && !string.IsNullOrWhiteSpace(productCode))
                            installed = LookupInstalledByProductCode(productCode);
                        string derived = DeriveCloseApps(installed);
                        if (!string.IsNullOrWhiteSpace(derived) && !closeApps.Contains(derived, StringComparer.OrdinalIgnoreCase))
                            closeApps.Add(derived);
                    }
                }
                // With no names collected, the AppProcessesToClose parameter in the script is left
                // as it was.
                if (closeApps.Count > 0)
                {
                    string value = "@(" + string.Join(", ", closeApps.Select(p => "'" + p + "'")) + ")";
                    PatchSessionParam_Static(script, "AppProcessesToClose", value, context.log);
                    context.log.AppendLine($"  EXE CloseApps: {string.Join(", ", closeApps)}");
                }
                context.Report("  Patched successfully.");
            }
            else
            {
                context.Report("  Invoke-AppDeployToolkit.ps1 not found - skipped.");
            }

            // This runs after the Files folder was cleared and sources were copied, so the
            // template's Files content is copied on top of the sources.
            if (!string.IsNullOrWhiteSpace(context.page._pendingTemplateFolder))
            {
                string templateFiles = Path.Combine(context.page._pendingTemplateFolder, "Files");
                if (Directory.Exists(templateFiles))
                {
                    if (!Directory.Exists(context.filesPath))
                        Directory.CreateDirectory(context.filesPath);
                    CopyDirectory(templateFiles, context.filesPath);
                    context.Report("  PackageTemplateFolder Files\\ copied (post-patch): " + templateFiles + " → " + context.filesPath);
                }
                // The pending template is cleared only when the feature flag is set, so one run
                // consumes it.
                if (context.page._appTemplateFolderEnabled)
                {
                    context.page._pendingTemplateFolder = "";
                    context.page._appTemplateFolderEnabled = false;
                }
            }
            context.page.SetProgress(55);
            if (CheckPausedOrCancelled()) return;

            context.Report("Step 5/8 - Create intunewin: deferred to Intunewin tab.");
            context.page.SetProgress(75);
            // This checkpoint tests cancellation only and does not wait out a pause.
            if (context.token.IsCancellationRequested)
            {
                exeFlowCancelled = true;
                return;
            }

            context.Report("Step 6/8 - Publish to Intune: skipped (use Publish Package page).");
            context.Report("Step 7/8 - Deploy: skipped.");
            context.page.SetProgress(90);

            context.Report("--- Package Fields ---");
            context.Report("AppName              : " + context.appName);
            context.Report("AppVendor            : " + context.appVendor);
            context.Report("AppVersion           : " + context.appVersion);
            context.Report("AppRevision          : " + context.appRevision);
            context.Report("AppLang              : EN");
            context.Report("PackageName          : " + context.packageName);
            context.Report("SourcePath           : " + context.src);
            context.Report("UninstallPath        : " + context.exeUninstallPath);
            context.Report("InstallArgs          : " + context.installArgs);
            context.Report("UninstallArgs        : " + context.uninstallArgs);
            context.Report("InstallCommand       : " + context.installCmd);
            context.Report("UninstallCommand     : " + context.uninstallCmd);
            // Commands are written back to the shared selected app only when it has no
            // PSADTTemplateFolder of its own.
            if (_staticSelectedApp != null && string.IsNullOrWhiteSpace(_staticSelectedApp.PSADTTemplateFolder))
            {
                _staticSelectedApp.InstallCommand = context.installCmd;
                _staticSelectedApp.UninstallCommand = context.uninstallCmd;
            }
            context.Report("CloseApplications    : " + context.exeCloseApps);
            context.Report("--- End Package Fields ---");

            context.Report("Step 8/8 - Writing log…");
            // The log is appended only by a run that reaches this step; cancelled runs return
            // before it.
            File.AppendAllText(context.page._logPath, context.log.ToString());
            context.page.SetProgress(100);
            // Invoke blocks until ShowFinished has run on the page's dispatcher thread.
            context.page.Dispatcher.Invoke(context.ShowFinished);
        }

        /// <summary>
        /// Blocks while the run is paused; returns true (and flags the run as cancelled)
        /// once cancellation has been requested.
        /// </summary>
        internal bool CheckPausedOrCancelled()
        {
            // The pause event is polled every 100 ms, and the token is checked on each poll, so a
            // paused run can still be cancelled. After resuming, the token is checked once more.
            while (!context.page._createPause.IsSet)
            {
                if (context.token.IsCancellationRequested)
                {
                    exeFlowCancelled = true;
                    return true;
                }
                Thread.Sleep(100);
            }
            if (context.token.IsCancellationRequested)
            {
                exeFlowCancelled = true;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The exception is kept alongside the context so ShowError can reach the page. Only the
    /// exception message is shown to the user.
    /// </summary>
    private sealed class ExeAutoPackageError
    {
        public Exception ex;
        public ExeAutoPackageContext context;

        internal void ShowError()
        {
            context.page.ShowValidationDialog("Auto Package - Error", "EXE Auto Package failed:\n\n" + ex.Message, "⛔");
        }
    }
}
