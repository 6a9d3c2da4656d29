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
                PatchSessionParam_Static(script, "AppName", "'" + ceh.appName?.Replace("'", "''") + "'", ceh.log);
                PatchSessionParam_Static(script, "AppVendor", "'" + ceh.appVendor?.Replace("'", "''") + "'", ceh.log);
                PatchSessionParam_Static(script, "AppVersion", "'" + ceh.appVersion?.Replace("'", "''") + "'", ceh.log);
                PatchSessionParam_Static(script, "AppRevision", "'" + ceh.appRevision?.Replace("'", "''") + "'", ceh.log);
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
                            PatchSessionParam_Static(script, "InstallName", "'" + installName.Replace("'", "''") + "'", ceh.log);
                        if (cfg.AddInstallTitle)
                            PatchSessionParam_Static(script, "InstallTitle", "'" + installName.Replace("'", "''") + "'", ceh.log);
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
}
