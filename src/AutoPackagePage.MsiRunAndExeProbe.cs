/*
 * Builds an MSI deployment package in order and drives the EXE source probe. The MSI run lays out
 * the package folder from a template and the source, can create an MST, and patches
 * Invoke-AppDeployToolkit.ps1. It then looks for an .intunewin file, logs the package fields and
 * shows a finish dialog on the UI thread. Between steps it waits while the page's pause flag is
 * unset and stops on cancellation. The EXE probe reads file version info, lets the
 * installed-program entry override it, and queues the result on the dispatcher, where a generation
 * number drops results from older loads. The EXE context and capture chain decide what runs after
 * the package is built.
 */
using Microsoft.Win32;
using SwiftPack.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace SwiftPack.Views;

using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Orientation = System.Windows.Controls.Orientation;

public partial class AutoPackagePage : Page
{
    private sealed partial class MsiAutoPackageRun
    {
        /// <summary>
        /// Runs the steps in a fixed order because each feeds the next: the template is copied into
        /// path1 and filesPath is found inside it, then the source fills it, then the MSI is
        /// located and patched into the script. A cancelled checkpoint returns at once and leaves
        /// any folders already built in place. Only a run that reaches the end writes the log file
        /// and shows the finish dialog.
        /// </summary>
        internal void Execute()
        {
            this.context.Report("Step 1/12 - Creating package folder…");
            // A configured template folder that does not exist on disk is treated exactly like no
            // template.
            bool hasTemplate = !string.IsNullOrWhiteSpace(this.context.templateFolder) && Directory.Exists(this.context.templateFolder);
            Directory.CreateDirectory(this.context.path1);
            this.context.page.SetProgress(10);
            // This checkpoint blocks while the run is paused and returns true once cancellation is
            // requested.
            if (this.CheckPausedOrCancelled())
                return;
            this.context.Report("Step 2/12 - Copying template…");
            string templateTarget = this.context.path1;
            if (hasTemplate)
            {
                // If the template's deployment script sits directly in the template root, the
                // template goes into path1\Package. For example, template C:\T with
                // C:\T\Deploy.ps1 lands in path1\Package. A script in a subfolder, or no script at
                // all, keeps the copy in path1 itself.
                string deploymentScript = AutoPackagePage.FindDeploymentPs1(this.context.templateFolder);
                if (deploymentScript != null && AutoPackagePage.SamePath(Path.GetDirectoryName(deploymentScript) ?? this.context.templateFolder, this.context.templateFolder))
                    templateTarget = Path.Combine(this.context.path1, "Package");
                Directory.CreateDirectory(templateTarget);
                AutoPackagePage.CopyDirectory(this.context.templateFolder, templateTarget);
                this.context.Report("  Template copied: " + this.context.templateFolder + " → " + templateTarget);
            }
            else
                this.context.Report("  No template folder - skipped.");
            string outputBase = AutoPackagePage.ResolveOutputBase(this.context.path1);
            // intunePath is always set, but the folder is only created when an .intunewin is
            // wanted. Step 7 therefore checks whether it exists.
            this.context.intunePath = Path.Combine(outputBase, "Intune");
            if (this.context.doIntunewin)
                Directory.CreateDirectory(this.context.intunePath);
            this.context.Report("  Output base   : " + outputBase);
            this.context.Report("  Intune folder : " + this.context.intunePath);
            this.context.page.SetProgress(20);
            if (this.CheckPausedOrCancelled())
                return;
            // Without a template the Files path is only computed here, not created. With a
            // template the context's own resolver decides it.
            this.context.filesPath = hasTemplate ? this.context.ResolveFilesPath() : Path.Combine(this.context.path1, "Files");
            // Empties the template's Files folder so its sample content does not mix with the
            // source. Each file or folder that cannot be deleted is silently left in place and the
            // run continues.
            if (hasTemplate && Directory.Exists(this.context.filesPath))
            {
                this.context.Report("  Clearing Files\\ contents from template…");
                foreach (string file in Directory.GetFiles(this.context.filesPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                }
                // Only top-level subfolders are listed, and each is deleted recursively.
                foreach (string directory in Directory.GetDirectories(this.context.filesPath).OrderByDescending(x => x.Length))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch (Exception)
                    {
                    }
                }
                this.context.Report("  Files\\ cleared.");
            }
            // With a template the source goes into Files; without one it goes straight into the
            // package root.
            string sourceTarget = hasTemplate ? this.context.filesPath : this.context.path1;
            this.context.Report("Step 3/12 - Copying source → " + sourceTarget);
            // The source may be a folder, whose contents are copied, or a single file, which
            // overwrites any same-named file. If it is neither, nothing is copied and the run goes
            // on.
            if (Directory.Exists(this.context.src))
            {
                Directory.CreateDirectory(sourceTarget);
                AutoPackagePage.CopyDirectory(this.context.src, sourceTarget);
                this.context.Report("  Copied folder contents from " + this.context.src);
            }
            else if (File.Exists(this.context.src))
            {
                Directory.CreateDirectory(sourceTarget);
                string targetFile = System.IO.Path.Combine(sourceTarget, System.IO.Path.GetFileName(this.context.src));
                File.Copy(this.context.src, targetFile, true);
                this.context.Report("  Copied: " + System.IO.Path.GetFileName(this.context.src));
            }
            this.context.page.SetProgress(30);
            if (this.CheckPausedOrCancelled())
                return;
            // Takes the first .msi found anywhere under path2, else the page's MSI path. If both
            // are empty, the name falls back to the context's msiFileName.
            string msiPath = Directory.GetFiles(this.context.path2, "*.msi", SearchOption.AllDirectories).FirstOrDefault() ?? this.context.page._msiPath;
            string msiName = string.IsNullOrEmpty(msiPath) ? this.context.msiFileName : Path.GetFileName(msiPath);
            string mstPath = "";
            // An MST is only attempted when it is requested and the MSI file actually exists.
            if (this.context.doMst && !string.IsNullOrEmpty(msiPath) && File.Exists(msiPath))
            {
                this.context.Report("Step 4/12 - Creating MST…");
                mstPath = Path.ChangeExtension(msiPath, ".mst");
                AutoPackagePage.MstContext mstState = new AutoPackagePage.MstContext();
                // Copies the configured list into a new list, so adding the ARP properties below
                // does not grow the configuration's own list. A null configuration gives an empty
                // list.
                mstState.mstProps = new List<AutoMstProperty>(this.context.page._cfg.MSTProperties ?? new List<AutoMstProperty>());
                if (this.context.page._cfg.AddNoModify)
                    AutoPackagePage.AddMstPropertyIfMissing("ARPNOMODIFY", "1", ref mstState);
                if (this.context.page._cfg.AddNoRepair)
                    AutoPackagePage.AddMstPropertyIfMissing("ARPNOREPAIR", "1", ref mstState);
                if (this.context.page._cfg.AddNoRemove)
                    AutoPackagePage.AddMstPropertyIfMissing("ARPNOREMOVE", "1", ref mstState);
                // PowerShell output goes into the run log. Success is judged only by whether the
                // .mst file exists afterwards. On failure mstPath is reset to "", so later steps
                // treat the package as having no MST.
                AutoPackagePage.CreateMstViaPs(msiPath, mstPath, mstState.mstProps, this.context.doRemDesktop, this.context.log);
                if (File.Exists(mstPath))
                {
                    this.context.Report("  MST created: " + Path.GetFileName(mstPath));
                }
                else
                {
                    this.context.Report("  ⚠ MST not created - see the PS lines above.");
                    mstPath = "";
                }
            }
            else
                this.context.Report("Step 4/12 - Create MST skipped.");
            this.context.page.SetProgress(46);
            if (this.CheckPausedOrCancelled())
                return;
            // This step does no work of its own. It only reports "handled in MST" when desktop
            // removal was requested and an MST exists.
            this.context.Report("Step 5/12 - Desktop shortcut: " + (this.context.doRemDesktop && !string.IsNullOrEmpty(mstPath) ? "handled in MST" : "skipped") + ".");
            this.context.page.SetProgress(50);
            this.context.page.Dispatcher.Invoke<bool>(() => !string.IsNullOrWhiteSpace(this.context.page.TxtTemplateFolder?.Text?.Trim()));
            // An app-specific template script overwrites the first Invoke-AppDeployToolkit.ps1
            // under path2, or goes into path2's root if none exists. This happens before step 6 so
            // the patch is applied to the copied script.
            if (this.context.page._appTemplateFolderEnabled && !string.IsNullOrWhiteSpace(this.context.page._pendingTemplateFolder))
            {
                string path = Path.Combine(this.context.page._pendingTemplateFolder, "Invoke-AppDeployToolkit.ps1");
                if (File.Exists(path))
                {
                    string targetScript = Directory.GetFiles(this.context.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault() ?? Path.Combine(this.context.path2, "Invoke-AppDeployToolkit.ps1");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetScript));
                    File.Copy(path, targetScript, true);
                    this.context.Report("  PackageTemplateFolder Invoke-AppDeployToolkit.ps1 copied → " + targetScript);
                }
                else
                    this.context.Report("  TemplateFolder set but Invoke-AppDeployToolkit.ps1 not found in " + this.context.page._pendingTemplateFolder + " - skipped.");
            }
            this.context.Report("Step 6/12 - Patching Invoke-AppDeployToolkit.ps1…");
            // Only the first matching script under path2 is patched. mstPath is "" when there is
            // no MST, so an empty MST file name is passed.
            string script = Directory.GetFiles(this.context.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
            if (script != null)
                AutoPackagePage.PatchInvokeScript(script, msiName, Path.GetFileName(mstPath), this.context.productCode, this.context.closeApps, this.context.log, this.context.appName, this.context.publisher, this.context.appVersion, this.context.appRevision, this.context.msiArgumentList, this.context.additionalArgs, this.context.page._cfg.AddMsiCommandToPs1, this.context.page._cfg.AddMstCommandToPs1, this.context.page._cfg.AddMspCommandToPs1, this.context.page._cfg.AddExeCommandToPs1, this.context.page._cfg.AddBatCommandToPs1, this.context.page._cfg.AddIssCommandToPs1, this.context.page._cfg.AddRegCommandToPs1, this.context.page._cfg.AddCerCommandToPs1, this.context.page._cfg.AddInfCommandToPs1, this.context.page._cfg);
            else
                this.context.Report("  Invoke-AppDeployToolkit.ps1 not found - skipped.");
            // The pending template's Files folder is copied after patching, so its files survive
            // the earlier clearing of Files. The pending folder is only reset when the app
            // template flag was on; otherwise it stays set for later runs.
            if (!string.IsNullOrWhiteSpace(this.context.page._pendingTemplateFolder))
            {
                string sourceDir = Path.Combine(this.context.page._pendingTemplateFolder, "Files");
                if (Directory.Exists(sourceDir))
                {
                    if (!Directory.Exists(this.context.filesPath))
                        Directory.CreateDirectory(this.context.filesPath);
                    AutoPackagePage.CopyDirectory(sourceDir, this.context.filesPath);
                    this.context.Report("  PackageTemplateFolder Files\\ copied (post-patch): " + sourceDir + " → " + this.context.filesPath);
                }
                if (this.context.page._appTemplateFolderEnabled)
                {
                    this.context.page._pendingTemplateFolder = "";
                    this.context.page._appTemplateFolderEnabled = false;
                }
            }
            this.context.page.SetProgress(60);
            if (this.CheckPausedOrCancelled())
                return;
            this.context.Report($"Step 7/12 - Locating .intunewin file (doPublish={this.context.doPublish}, intunePath={this.context.intunePath})…");
            string intunewinPath = "";
            // Here the .intunewin file is only located and reported. The preferred file is
            // packageName.intunewin; otherwise the first *.intunewin at the top level of the
            // folder is used.
            if (this.context.doPublish && !Directory.Exists(this.context.intunePath))
                this.context.Report("  ⚠ Intune folder not found: " + this.context.intunePath + " - publish skipped.");
            if (this.context.doPublish && Directory.Exists(this.context.intunePath))
            {
                string path = Path.Combine(this.context.intunePath, this.context.packageName + ".intunewin");
                if (File.Exists(path))
                    intunewinPath = path;
                else if (Directory.GetFiles(this.context.intunePath, "*.intunewin").FirstOrDefault() is string firstIntunewin)
                    intunewinPath = firstIntunewin;
                if (!string.IsNullOrEmpty(intunewinPath))
                    this.context.Report("  Found: " + intunewinPath);
                else
                    this.context.Report("  ⚠ No .intunewin file found in Intune folder - publish will be skipped.");
            }
            this.context.page.SetProgress(72);
            // This check does not wait on the pause flag. Cancelling here skips the field summary,
            // the log-file write and the finish dialog.
            if (this.context.token.IsCancellationRequested)
            {
                this.msiCancelled = true;
            }
            else
            {
                this.context.Report("Step 8/12 - Publish to Intune: will be triggered automatically after uninstall via Publish tab.");
                this.context.page.SetProgress(86);
                this.context.Report("Step 9/12 - Assign to group skipped (handled by AutoPackage_PublishToIntune.ps1).");
                this.context.page.SetProgress(94);
                this.context.Report("--- Package Fields ---");
                this.context.Report("AppName              : " + this.context.appName);
                this.context.Report("AppVendor            : " + this.context.publisher);
                this.context.Report("AppVersion           : " + this.context.appVersion);
                this.context.Report("AppRevision          : " + this.context.appRevision);
                this.context.Report("AppLang              : EN");
                this.context.Report("PackageName          : " + this.context.packageName);
                this.context.Report("SourcePath           : " + this.context.src);
                this.context.Report("UninstallPath        : ");
                this.context.Report("InstallArgs          : " + this.context.msiArgumentList);
                this.context.Report("UninstallArgs        : " + this.context.additionalArgs);
                this.context.Report("InstallCommand       : " + this.context.installCmd);
                this.context.Report("UninstallCommand     : " + this.context.uninstallCmd);
                // Commands are written back to the selected app only when that app has no PSADT
                // template folder of its own.
                if (AutoPackagePage._staticSelectedApp != null && string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.PSADTTemplateFolder))
                {
                    AutoPackagePage._staticSelectedApp.InstallCommand = this.context.installCmd;
                    AutoPackagePage._staticSelectedApp.UninstallCommand = this.context.uninstallCmd;
                }
                this.context.Report("CloseApplications    : " + this.context.closeApps);
                this.context.Report("GroupName            : " + this.context.groupName);
                this.context.Report("ProductCode          : " + this.context.productCode);
                // MSI detection lines are logged only when a product code is known.
                if (!string.IsNullOrEmpty(this.context.productCode))
                {
                    this.context.Report("DetectionType          : MSI");
                    this.context.Report("Detection.MSI.ProductCode : " + this.context.productCode);
                }
                this.context.Report("--- End Package Fields ---");
                // The whole log buffer is appended to the page's log file once, at the end of the
                // run.
                File.AppendAllText(this.context.page._logPath, this.context.log.ToString());
                this.context.page.SetProgress(100);
                // ShowFinished touches UI state, so it runs through the dispatcher. Invoke blocks
                // this thread until it finishes.
                this.context.page.Dispatcher.Invoke(this.context.ShowFinished);
            }
        }

        /// <summary>
        /// Returns true and sets msiCancelled when the run should stop, and false to continue.
        /// While the pause flag is unset it polls for cancellation. After resuming it checks for
        /// cancellation once more, so a cancel issued during the pause is never missed.
        /// </summary>
        internal bool CheckPausedOrCancelled()
        {
            while (!this.context.page._createPause.IsSet)
            {
                if (this.context.token.IsCancellationRequested)
                {
                    this.msiCancelled = true;
                    return true;
                }
                // Polling every 100 ms means a cancel during a pause is noticed within about a
                // tenth of a second.
                Thread.Sleep(100);
            }
            if (this.context.token.IsCancellationRequested)
            {
                this.msiCancelled = true;
                return true;
            }
            return false;
        }
    }

    /// <summary>MST properties collected for one transform.</summary>
    private struct MstContext
    {
        /// <summary>
        /// The working list handed to MST creation; it starts as a copy of the configured
        /// properties.
        /// </summary>
        public List<AutoMstProperty> mstProps;
    }

    /// <summary>
    /// Carries a failure and its run context to the UI thread, where only the exception message is
    /// shown and the details are left to the log.
    /// </summary>
    private sealed class MsiAutoPackageError
    {
        public Exception ex;
        public AutoPackagePage.MsiAutoPackageContext context;
        internal void ShowError()
        {
            this.context.page.ShowValidationDialog("Auto Package - Error", "Auto Package failed:\n\n" + this.ex.Message + "\n\nSee log for details.", "⛔");
        }
    }

    /// <summary>
    /// ExeRunProbeAndFill sets src and resolved to the same path.
    /// </summary>
    private sealed class ExeProbeSource
    {
        public string src;
        public AutoPackagePage page;
        public string resolved;
        /// <summary>
        /// The suffix test ignores case, so "Setup.EXE" matches ".exe".
        /// </summary>
        internal bool SourceHasExtension(string ext) => this.src.EndsWith(ext, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each argument box is cleared only if it exists.
        /// </summary>
        internal void ClearArgumentBoxes()
        {
            if (this.page.ExeTxtInstallArgs != null)
                this.page.ExeTxtInstallArgs.Clear();
            if (this.page.ExeTxtUninstallArgs == null)
                return;
            this.page.ExeTxtUninstallArgs.Clear();
        }
    }

    /// <summary>
    /// myGen is the load generation when the probe started. ApplyToPage compares it with the page's
    /// current generation.
    /// </summary>
    private sealed class ExeProbe
    {
        public int myGen;
        public AutoPackagePage.ExeProbeSource source;
        /// <summary>
        /// Fills name, vendor and version in layers: version info first, then non-blank values from
        /// the installed-program entry, and finally the file name. ProductName falls back to the
        /// file name and ProductVersion falls back to FileVersion, then to "". If reading version
        /// info throws, all three stay "" and the registry lookup still runs.
        /// </summary>
        internal void Probe(object _)
        {
            AutoPackagePage.ExeProbeResult result = new AutoPackagePage.ExeProbeResult();
            result.probe = this;
            result.exeName = "";
            result.vendor = "";
            result.version = "";
            try
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(this.source.resolved);
                string companyName = versionInfo.CompanyName;
                if (companyName == null)
                    companyName = "";
                result.vendor = companyName;
                string productName = versionInfo.ProductName;
                if (productName == null)
                    productName = Path.GetFileNameWithoutExtension(this.source.resolved);
                result.exeName = productName;
                string rawVersion = versionInfo.ProductVersion;
                string version;
                if (rawVersion == null)
                {
                    rawVersion = versionInfo.FileVersion;
                    version = rawVersion ?? "";
                }
                else
                    version = rawVersion;
                result.version = version;
            }
            catch (Exception)
            {
            }
            // The lookup receives the product name found so far, which is "" if version info could
            // not be read.
            result.reg = AutoPackagePage.LookupInstalledByExe(this.source.resolved, result.exeName);
            if (result.reg != null)
            {
                if (!string.IsNullOrWhiteSpace(result.reg.DisplayName))
                    result.exeName = result.reg.DisplayName;
                if (!string.IsNullOrWhiteSpace(result.reg.Publisher))
                    result.vendor = result.reg.Publisher;
                // When a registry entry is found, its version replaces the file's version even if
                // it is blank. For example, file version 2.1.0 with an entry that has no
                // DisplayVersion gives "".
                string displayVersion = result.reg.DisplayVersion;
                string trimmedVersion;
                if (displayVersion != null)
                {
                    trimmedVersion = displayVersion.Trim();
                }
                else
                    trimmedVersion = null;
                result.version = trimmedVersion ?? "";
            }
            // Last fallback: C:\x\setup.exe gives "setup".
            if (string.IsNullOrWhiteSpace(result.exeName))
                result.exeName = Path.GetFileNameWithoutExtension(this.source.resolved);
            // BeginInvoke queues the result without waiting, so Probe returns before the page is
            // updated.
            this.source.page.Dispatcher.BeginInvoke(new Action(result.ApplyToPage));
        }
    }

    private sealed partial class ExeProbeResult
    {
        public string vendor;
        public string exeName;
        public string version;
        public AutoPackagePage.ExeInstalledInfo reg;
        public AutoPackagePage.ExeProbe probe;

        /// <summary>
        /// Runs on the UI thread with the probe's result: fills the EXE fields, marks the source
        /// loaded and starts the silent-switch lookup. A result from an older load is dropped.
        /// </summary>
        internal void ApplyToPage()
        {
            AutoPackagePage page = this.probe.source.page;
            // Any mismatch with the page's current generation drops this result, so an older
            // file's data never overwrites a newer selection.
            if (this.probe.myGen != page._exeLoadGen)
                return;
            // Name and version are always replaced, while publisher is only replaced by a
            // non-blank vendor.
            page.ExeTxtAppName.Text = this.exeName;
            if (!string.IsNullOrWhiteSpace(this.vendor))
                page.ExeTxtPublisher.Text = this.vendor;
            page.ExeTxtAppVersion.Text = this.version;
            // Revision defaults to "01" only when the user has not typed one.
            if (string.IsNullOrWhiteSpace(page.ExeTxtAppRevision.Text))
                page.ExeTxtAppRevision.Text = "01";
            // Close-apps are derived from the registry entry only when one was found and the box
            // is still empty.
            if (this.reg != null && page.ExeTxtCloseApps != null && string.IsNullOrWhiteSpace(page.ExeTxtCloseApps.Text))
                page.ExeTxtCloseApps.Text = AutoPackagePage.DeriveCloseApps(this.reg);
            page._sourceFullyLoaded = true;
            // Passes snapshots of the applied values, and the probe's generation, to the
            // silent-switch lookup.
            new AutoPackagePage.ExeSilentSwitchLookup
            {
                snapName = this.exeName,
                snapPublisher = this.vendor,
                snapVersion = this.version,
                snapExeName = Path.GetFileName(this.probe.source.resolved),
                result = this
            }.Run();
        }
    }

    // Probes the EXE (version info, then the installed-program entry) off the UI thread.
    private void ExeRunProbeAndFill(string resolved, int myGen) =>
        new ExeProbe { myGen = myGen, source = new ExeProbeSource { page = this, src = resolved, resolved = resolved } }.Probe(null!);

    // Shows the file's own product name at once, before the probe's fuller result arrives.
    private void ExeLoadDisplayName(string resolved)
    {
        // Does nothing when the box is missing or already holds a name, so it never overwrites
        // user input.
        if (ExeTxtAppName == null || !string.IsNullOrWhiteSpace(ExeTxtAppName.Text)) return;
        string name = "";
        // A missing or unreadable file gives "", and the name then falls back to the file name
        // without extension.
        try { name = FileVersionInfo.GetVersionInfo(resolved).ProductName?.Trim() ?? ""; } catch { }
        ExeTxtAppName.Text = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(resolved) : name;
    }

    /// <summary>
    /// Holds the values applied to the page and forwards them with the probe's generation to the
    /// page's silent-switch lookup.
    /// </summary>
    private sealed class ExeSilentSwitchLookup
    {
        public string snapName;
        public string snapPublisher;
        public string snapVersion;
        public string snapExeName;
        public AutoPackagePage.ExeProbeResult result;
        internal void Run()
        {
            this.result.probe.source.page.ExeLookupSilentSwitches(this.snapName, this.snapPublisher, this.snapVersion, this.snapExeName, this.result.probe.myGen);
        }
    }

    /// <summary>
    /// Per-run state for the EXE flow, shared by its report, finish and capture-chain callbacks.
    /// </summary>
    private sealed class ExeAutoPackageContext
    {
        public StringBuilder log;
        public AutoPackagePage page;
        public bool doIntunewin;
        public string packageName;
        public string src;
        public string exeInstallPath;
        public string path1;
        public CancellationToken token;
        public string templateFolder;
        public string intunePath;
        public string filesPath;
        public string path2;
        public string appName;
        public string appVendor;
        public string appVersion;
        public string appRevision;
        public string installArgs;
        public string exeUninstallPath;
        public string uninstallArgs;
        public string exeCloseApps;
        public string installCmd;
        public string uninstallCmd;
        public Action completeFlowAction;
        internal void Report(string msg)
        {
            // Every log line gets a local time stamp, such as "[14:03:07] Step 1/12 …", and goes
            // both to the run buffer and to the page's event log.
            string line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
            this.log.AppendLine(line);
            this.page.AppendPkgEventLog(line);
        }

        /// <summary>
        /// Invoke blocks the caller until the completion event has been raised on the UI thread.
        /// </summary>
        internal void CompleteFlowOnDispatcher() => this.page.Dispatcher.Invoke(this.CompleteFlow);

        internal void CompleteFlow() => this.page.RaiseAutoFlowComplete();

        /// <summary>
        /// For path1 C:\Pkg with the script at C:\Pkg\Package\Invoke-AppDeployToolkit.ps1, this
        /// gives C:\Pkg\Package\Files. If there is no script it gives C:\Pkg\Files. The folder is
        /// created in both cases, and path1 itself must already exist for the search.
        /// </summary>
        internal string ResolveFilesPath()
        {
            string path = Directory.GetFiles(this.path1, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
            if (path != null)
            {
                string filesDir = Path.Combine(Path.GetDirectoryName(path) ?? this.path1, "Files");
                if (!Directory.Exists(filesDir))
                    Directory.CreateDirectory(filesDir);
                return filesDir;
            }
            string fallback = Path.Combine(this.path1, "Files");
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        internal bool HasTemplateFolderText()
        {
            // A missing box or whitespace-only text counts as no template.
            string str = this.page.ExeTxtTemplateFolder?.Text?.Trim();
            return !string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// Clears both the busy display and the flag, marks CreatePackage as Ok, and then shows the
        /// success dialog.
        /// </summary>
        internal void ShowFinished()
        {
            this.page.SetBusy(false);
            this.page._busy = false;
            AutoFlowStatus.Set("CreatePackage", AutoFlowStatus.State.Ok);
            this.page.ShowSuccessDialog(this.packageName, this.path1, this.page._logPath, this.page._createStartTime);
        }

        internal void ClearBusy()
        {
            this.page.SetBusy(false);
            this.page._busy = false;
        }
    }

    /// <summary>
    /// Decides what follows package creation: Execute-tab install and uninstall capture,
    /// publishing, or plain completion of the auto flow.
    /// </summary>
    private sealed class ExeCaptureChain
    {
        public bool captureInstall;
        public bool captureUninstall;
        public string captureInstallVal;
        public string captureUninstallVal;
        public AutoPackagePage.ExeAutoPackageContext context;
        public Action afterInstallCaptureAction;
        internal void Run()
        {
            // Takes the pending continuation and clears it so it cannot run twice. It may be
            // stored again below when the script is not found.
            Action prev = this.context.page._pendingAfterExecuteChain;
            this.context.page._pendingAfterExecuteChain = null;
            if (this.captureInstall || this.captureUninstall)
            {
                string path = Directory.GetFiles(this.context.page.LastCreatedPackageFolder, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
                Action action = null;
                // The publish tab opens after uninstall only when publishing is triggered, no
                // .intunewin is made and uninstall is captured.
                if (this.context.page._triggerPublishTab && !this.context.doIntunewin && this.captureUninstall)
                {
                    AutoPackagePage.ExePublishAfterUninstall publishNav = new AutoPackagePage.ExePublishAfterUninstall();
                    publishNav.chain = this;
                    publishNav.capturedPkgFolder = this.context.page.LastCreatedPackageFolder;
                    publishNav.capturedPubAppName = this.context.page._publishCapAppName;
                    publishNav.capturedPubPublisher = this.context.page._publishCapPublisher;
                    publishNav.capturedPubVersion = this.context.page._publishCapVersion;
                    publishNav.capturedPubDesc = this.context.page._publishCapDesc;
                    action = publishNav.OpenPublishTabOnDispatcher;
                }
                // The continuation is chosen in order of precedence: publish navigation, then the
                // earlier pending chain, then completion on the dispatcher. The completion
                // delegate is cached on the context.
                Action final = action ?? (prev ?? (this.context.completeFlowAction ?? (this.context.completeFlowAction = this.context.CompleteFlowOnDispatcher)));
                // An install callback exists only when install is captured, and the delegate is
                // cached for reuse.
                Action installCompleteCb = this.captureInstall ? (this.afterInstallCaptureAction ?? (this.afterInstallCaptureAction = this.AfterInstallCaptureOnDispatcher)) : null;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Any capture that was not requested is passed as "No".
                    this.context.page.NavigateToExecuteTab(path, this.captureInstall ? this.captureInstallVal : "No", this.captureUninstall ? this.captureUninstallVal : "No", final, installCompleteCb);
                }
                else
                {
                    // When no script is found, the continuation is parked on the page. The main
                    // window's navigation method is then called by name with the package folder. A
                    // missing method does nothing, and errors from the call are swallowed.
                    this.context.page._pendingAfterExecuteChain = final;
                    System.Windows.Window window = System.Windows.Window.GetWindow(this.context.page);
                    if (window != null)
                    {
                        string method = this.captureInstall && this.captureUninstall ? "NavigateToExecutePackageAndInstallThenUninstall" : (this.captureInstall ? "NavigateToExecutePackageAndInstall" : "NavigateToExecutePackageAndUninstall");
                        try { window.GetType().GetMethod(method)?.Invoke(window, new object[] { this.context.page.LastCreatedPackageFolder }); }
                        catch (Exception) { }
                    }
                }
            }
            else if (prev != null)
                prev();
            else
                this.context.page.RaiseAutoFlowComplete();
        }

        internal void AfterInstallCaptureOnDispatcher() => this.context.page.Dispatcher.Invoke(this.AfterInstallCapture);

        /// <summary>
        /// Records the uninstall registry data after install. When publishing applies and uninstall
        /// is captured, it opens the publish tab and then brings the Execute tab back to the front.
        /// </summary>
        internal void AfterInstallCapture()
        {
            this.context.page.CaptureUninstallRegistryForDocument();
            if ((this.context.doIntunewin || this.context.page._triggerPublishTab) && this.captureUninstall)
            {
                this.context.page.NavigateToPublishTab(this.context.page.LastCreatedPackageFolder, this.context.page._publishCapAppName, this.context.page._publishCapPublisher, this.context.page._publishCapVersion, this.context.page._publishCapDesc, true);
                this.context.page.ActivateTopTab("Execute");
            }
        }
    }

    /// <summary>
    /// The publish values are copied from the page when the chain is built, so later changes to
    /// those page fields do not affect this navigation.
    /// </summary>
    private sealed class ExePublishAfterUninstall
    {
        public string capturedPkgFolder;
        public string capturedPubAppName;
        public string capturedPubPublisher;
        public string capturedPubVersion;
        public string capturedPubDesc;
        public AutoPackagePage.ExeCaptureChain chain;
        internal void OpenPublishTabOnDispatcher() => chain.context.page.Dispatcher.Invoke(this.OpenPublishTab);

        internal void OpenPublishTab() => chain.context.page.NavigateToPublishTab(capturedPkgFolder, capturedPubAppName, capturedPubPublisher, capturedPubVersion, capturedPubDesc, false);
    }

    private sealed partial class ExeAutoPackageRun
    {
        /// <summary>
        /// Set when the EXE flow stops through cancellation.
        /// </summary>
        public bool exeFlowCancelled;
        public AutoPackagePage.ExeAutoPackageContext context;
    }
}
