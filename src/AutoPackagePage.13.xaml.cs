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
    private sealed partial class fs
    {
        internal void cbv()
        {
            this.cbu.cbc("Step 1/12 - Creating package folder…");
            // Template use is decided once here; the same flag later picks the Files folder and
            // the source copy target, so all three stay consistent.
            bool flag = !string.IsNullOrWhiteSpace(this.cbu.templateFolder) && Directory.Exists(this.cbu.templateFolder);
            Directory.CreateDirectory(this.cbu.path1);
            this.cbu.cax.SetProgress(10);
            // Each pause point blocks while the run is paused and returns true on cancellation,
            // which ends the whole run without further steps.
            if (this.cbw())
                return;
            this.cbu.cbc("Step 2/12 - Copying template…");
            string path1 = this.cbu.path1;
            if (flag)
            {
                string str1 = AutoPackagePage.FindDeploymentPs1(this.cbu.templateFolder);
                // When the deployment script sits at the template root, the template is nested
                // under a "Package" subfolder instead of being copied straight into the package
                // folder.
                if (str1 != null && AutoPackagePage.SamePath(Path.GetDirectoryName(str1) ?? this.cbu.templateFolder, this.cbu.templateFolder))
                    path1 = Path.Combine(this.cbu.path1, "Package");
                Directory.CreateDirectory(path1);
                AutoPackagePage.CopyDirectory(this.cbu.templateFolder, path1);
                this.cbu.cbc("  Template copied: " + this.cbu.templateFolder + " → " + path1);
            }
            else
                this.cbu.cbc("  No template folder - skipped.");
            // The Intune folder sits under the resolved output base, not necessarily directly
            // under the package folder.
            string str2 = AutoPackagePage.ResolveOutputBase(this.cbu.path1);
            this.cbu.intunePath = Path.Combine(str2, "Intune");
            if (this.cbu.doIntunewin)
                Directory.CreateDirectory(this.cbu.intunePath);
            this.cbu.cbc("  Output base   : " + str2);
            this.cbu.cbc("  Intune folder : " + this.cbu.intunePath);
            this.cbu.cax.SetProgress(20);
            if (this.cbw())
                return;
            // With a template, the Files folder sits next to the deployment script found in the
            // package; without one it is "Files" under the package folder.
            string str3 = flag ? this.cbu.cbf() : Path.Combine(this.cbu.path1, "Files");
            this.cbu.filesPath = str3;
            // Only a copied template has its Files folder emptied, so the installer sources copied
            // next are the only payload.
            if (flag && Directory.Exists(this.cbu.filesPath))
            {
                this.cbu.cbc("  Clearing Files\\ contents from template…");
                // Files are deleted one by one first so a single locked file does not stop the
                // rest of the clearing; failures are swallowed.
                foreach (string file in Directory.GetFiles(this.cbu.filesPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // Directories are removed longest path first so nested folders go before their
                // parents; a failed delete is ignored and leaves that entry in place.
                foreach (string directory in ((IEnumerable<string>)Directory.GetDirectories(this.cbu.filesPath)).OrderByDescending<string, int>((Func<string, int>)(x => x.Length)))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                this.cbu.cbc("  Files\\ cleared.");
            }
            // Without a template the source goes straight into the package folder rather than into
            // Files.
            string str4 = flag ? this.cbu.filesPath : this.cbu.path1;
            this.cbu.cbc("Step 3/12 - Copying source → " + str4);
            if (Directory.Exists(this.cbu.src))
            {
                Directory.CreateDirectory(str4);
                AutoPackagePage.CopyDirectory(this.cbu.src, str4);
                this.cbu.cbc("  Copied folder contents from " + this.cbu.src);
            }
            else if (File.Exists(this.cbu.src))
            {
                Directory.CreateDirectory(str4);
                string targetFile = System.IO.Path.Combine(str4, System.IO.Path.GetFileName(this.cbu.src));
                File.Copy(this.cbu.src, targetFile, true);
                this.cbu.cbc("  Copied: " + System.IO.Path.GetFileName(this.cbu.src));
            }
            this.cbu.cax.SetProgress(30);
            if (this.cbw())
                return;
            // The first MSI found anywhere under the package wins; the previously chosen MSI path
            // is used only when none was copied.
            string str5 = ((IEnumerable<string>)Directory.GetFiles(this.cbu.path2, "*.msi", SearchOption.AllDirectories)).FirstOrDefault<string>() ?? this.cbu.cax._msiPath;
            // When no MSI path is known, the configured MSI file name is passed to the script
            // patch instead.
            string str6 = string.IsNullOrEmpty(str5) ? this.cbu.msiFileName : Path.GetFileName(str5);
            string str7 = "";
            if (this.cbu.doMst && !string.IsNullOrEmpty(str5) && File.Exists(str5))
            {
                this.cbu.cbc("Step 4/12 - Creating MST…");
                // The transform is written next to the MSI with the same base name, e.g. "app.msi"
                // gives "app.mst".
                str7 = Path.ChangeExtension(str5, ".mst");
                AutoPackagePage.MstContext mstState = new AutoPackagePage.MstContext();
                // A copy of the configured properties is built so adding the ARP flags below does
                // not change the saved configuration.
                mstState.mstProps = new List<AutoMstProperty>((IEnumerable<AutoMstProperty>)(this.cbu.cax._cfg.MSTProperties ?? new List<AutoMstProperty>()));
                if (this.cbu.cax._cfg.AddNoModify)
                    AutoPackagePage.AddMstPropertyIfMissing("ARPNOMODIFY", "1", ref mstState);
                if (this.cbu.cax._cfg.AddNoRepair)
                    AutoPackagePage.AddMstPropertyIfMissing("ARPNOREPAIR", "1", ref mstState);
                if (this.cbu.cax._cfg.AddNoRemove)
                    AutoPackagePage.AddMstPropertyIfMissing("ARPNOREMOVE", "1", ref mstState);
                AutoPackagePage.CreateMstViaPs(str5, str7, mstState.mstProps, this.cbu.doRemDesktop, this.cbu.log);
                if (File.Exists(str7))
                {
                    this.cbu.cbc("  MST created: " + Path.GetFileName(str7));
                }
                else
                {
                    this.cbu.cbc("  ⚠ MST not created - see the PS lines above.");
                    // An empty transform name tells later steps and the script patch that no MST
                    // exists.
                    str7 = "";
                }
            }
            else
                this.cbu.cbc("Step 4/12 - Create MST skipped.");
            this.cbu.cax.SetProgress(46);
            if (this.cbw())
                return;
            // The shortcut removal counts as handled only when the MST was actually produced.
            this.cbu.cbc("Step 5/12 - Desktop shortcut: " + (this.cbu.doRemDesktop && !string.IsNullOrEmpty(str7) ? "handled in MST" : "skipped") + ".");
            this.cbu.cax.SetProgress(50);
            this.cbu.cax.Dispatcher.Invoke<bool>((Func<bool>)(() => !string.IsNullOrWhiteSpace(this.cbu.cax.TxtTemplateFolder?.Text?.Trim())));
            if (this.cbu.cax._appTemplateFolderEnabled && !string.IsNullOrWhiteSpace(this.cbu.cax._pendingTemplateFolder))
            {
                // A per-app template script replaces the package's deployment script before
                // patching, so the patch runs on the replacement.
                string path = Path.Combine(this.cbu.cax._pendingTemplateFolder, "Invoke-AppDeployToolkit.ps1");
                if (File.Exists(path))
                {
                    // When the package has no deployment script yet, the replacement is placed at
                    // the package root.
                    string str8 = ((IEnumerable<string>)Directory.GetFiles(this.cbu.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)).FirstOrDefault<string>() ?? Path.Combine(this.cbu.path2, "Invoke-AppDeployToolkit.ps1");
                    Directory.CreateDirectory(Path.GetDirectoryName(str8));
                    File.Copy(path, str8, true);
                    this.cbu.cbc("  PackageTemplateFolder Invoke-AppDeployToolkit.ps1 copied → " + str8);
                }
                else
                    this.cbu.cbc("  TemplateFolder set but Invoke-AppDeployToolkit.ps1 not found in " + this.cbu.cax._pendingTemplateFolder + " - skipped.");
            }
            this.cbu.cbc("Step 6/12 - Patching Invoke-AppDeployToolkit.ps1…");
            string script = ((IEnumerable<string>)Directory.GetFiles(this.cbu.path2, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)).FirstOrDefault<string>();
            if (script != null)
                AutoPackagePage.PatchInvokeScript(script, str6, Path.GetFileName(str7), this.cbu.productCode, this.cbu.closeApps, this.cbu.log, this.cbu.appName, this.cbu.publisher, this.cbu.appVersion, this.cbu.appRevision, this.cbu.msiArgumentList, this.cbu.additionalArgs, this.cbu.cax._cfg.AddMsiCommandToPs1, this.cbu.cax._cfg.AddMstCommandToPs1, this.cbu.cax._cfg.AddMspCommandToPs1, this.cbu.cax._cfg.AddExeCommandToPs1, this.cbu.cax._cfg.AddBatCommandToPs1, this.cbu.cax._cfg.AddIssCommandToPs1, this.cbu.cax._cfg.AddRegCommandToPs1, this.cbu.cax._cfg.AddCerCommandToPs1, this.cbu.cax._cfg.AddInfCommandToPs1, this.cbu.cax._cfg);
            else
                this.cbu.cbc("  Invoke-AppDeployToolkit.ps1 not found - skipped.");
            // The template's Files folder is copied after patching and overwrites same-named files
            // already in the package Files folder.
            if (!string.IsNullOrWhiteSpace(this.cbu.cax._pendingTemplateFolder))
            {
                string sourceDir = Path.Combine(this.cbu.cax._pendingTemplateFolder, "Files");
                if (Directory.Exists(sourceDir))
                {
                    if (!Directory.Exists(this.cbu.filesPath))
                        Directory.CreateDirectory(this.cbu.filesPath);
                    AutoPackagePage.CopyDirectory(sourceDir, this.cbu.filesPath);
                    this.cbu.cbc("  PackageTemplateFolder Files\\ copied (post-patch): " + sourceDir + " → " + this.cbu.filesPath);
                }
                // The per-app template is consumed once: both fields are reset so the next run
                // does not reuse it.
                if (this.cbu.cax._appTemplateFolderEnabled)
                {
                    this.cbu.cax._pendingTemplateFolder = "";
                    this.cbu.cax._appTemplateFolderEnabled = false;
                }
            }
            this.cbu.cax.SetProgress(60);
            if (this.cbw())
                return;
            this.cbu.cbc($"Step 7/12 - Locating .intunewin file (doPublish={this.cbu.doPublish}, intunePath={this.cbu.intunePath})…");
            string str9 = "";
            // Publishing needs an existing Intune folder; a missing folder only logs a warning and
            // leaves the upload path empty.
            if (this.cbu.doPublish && !Directory.Exists(this.cbu.intunePath))
                this.cbu.cbc("  ⚠ Intune folder not found: " + this.cbu.intunePath + " - publish skipped.");
            if (this.cbu.doPublish && Directory.Exists(this.cbu.intunePath))
            {
                // A file named after the package is preferred; otherwise the first upload file in
                // the folder is taken.
                string path = Path.Combine(this.cbu.intunePath, this.cbu.packageName + ".intunewin");
                if (File.Exists(path))
                    str9 = path;
                else if (((IEnumerable<string>)Directory.GetFiles(this.cbu.intunePath, "*.intunewin")).FirstOrDefault<string>() is string str10)
                    str9 = str10;
                if (!string.IsNullOrEmpty(str9))
                    this.cbu.cbc("  Found: " + str9);
                else
                    this.cbu.cbc("  ⚠ No .intunewin file found in Intune folder - publish will be skipped.");
            }
            this.cbu.cax.SetProgress(72);
            // This last check only looks at cancellation, so a pause requested here is not
            // honoured.
            if (this.cbu.token.IsCancellationRequested)
            {
                this.msiCancelled = true;
            }
            else
            {
                this.cbu.cbc("Step 8/12 - Publish to Intune: will be triggered automatically after uninstall via Publish tab.");
                this.cbu.cax.SetProgress(86);
                this.cbu.cbc("Step 9/12 - Assign to group skipped (handled by AutoPackage_PublishToIntune.ps1).");
                this.cbu.cax.SetProgress(94);
                this.cbu.cbc("--- Package Fields ---");
                this.cbu.cbc("AppName              : " + this.cbu.appName);
                this.cbu.cbc("AppVendor            : " + this.cbu.publisher);
                this.cbu.cbc("AppVersion           : " + this.cbu.appVersion);
                this.cbu.cbc("AppRevision          : " + this.cbu.appRevision);
                this.cbu.cbc("AppLang              : EN");
                this.cbu.cbc("PackageName          : " + this.cbu.packageName);
                this.cbu.cbc("SourcePath           : " + this.cbu.src);
                this.cbu.cbc("UninstallPath        : ");
                this.cbu.cbc("InstallArgs          : " + this.cbu.msiArgumentList);
                this.cbu.cbc("UninstallArgs        : " + this.cbu.additionalArgs);
                this.cbu.cbc("InstallCommand       : " + this.cbu.installCmd);
                this.cbu.cbc("UninstallCommand     : " + this.cbu.uninstallCmd);
                // Install and uninstall commands are written back to the selected app only when it
                // has no template folder of its own.
                if (AutoPackagePage._staticSelectedApp != null && string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.PSADTTemplateFolder))
                {
                    AutoPackagePage._staticSelectedApp.InstallCommand = this.cbu.installCmd;
                    AutoPackagePage._staticSelectedApp.UninstallCommand = this.cbu.uninstallCmd;
                }
                this.cbu.cbc("CloseApplications    : " + this.cbu.closeApps);
                this.cbu.cbc("GroupName            : " + this.cbu.groupName);
                this.cbu.cbc("ProductCode          : " + this.cbu.productCode);
                if (!string.IsNullOrEmpty(this.cbu.productCode))
                {
                    this.cbu.cbc("DetectionType          : MSI");
                    this.cbu.cbc("Detection.MSI.ProductCode : " + this.cbu.productCode);
                }
                this.cbu.cbc("--- End Package Fields ---");
                // The whole run log is appended to the log file in one write at the end, so a
                // cancelled run writes nothing here.
                File.AppendAllText(this.cbu.cax._logPath, this.cbu.log.ToString());
                this.cbu.cax.SetProgress(100);
                // Completion handling touches the UI and so runs on the dispatcher thread.
                this.cbu.cax.Dispatcher.Invoke(new Action(this.cbu.cbh));
            }
        }

        internal bool cbw()
        {
            // Polls every 100 ms while paused; cancellation is checked both while waiting and once
            // more after resuming.
            while (!this.cbu.cax._createPause.IsSet)
            {
                if (this.cbu.token.IsCancellationRequested)
                {
                    this.msiCancelled = true;
                    return true;
                }
                Thread.Sleep(100);
            }
            if (this.cbu.token.IsCancellationRequested)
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
        public List<AutoMstProperty> mstProps;
    }

    private sealed class fw
    {
        public Exception ex;
        public AutoPackagePage.fo cby;
        internal void cbz()
        {
            this.cby.cax.ShowValidationDialog("Auto Package - Error", "Auto Package failed:\n\n" + this.ex.Message + "\n\nSee log for details.", "⛔");
        }
    }

    private sealed class gd
    {
        public string src;
        public AutoPackagePage ccp;
        public string resolved;
        internal bool ccq(string ext) => this.src.EndsWith(ext, StringComparison.OrdinalIgnoreCase);

        internal void ccr()
        {
            // Either argument box may be absent, so each is checked on its own.
            if (this.ccp.ExeTxtInstallArgs != null)
                this.ccp.ExeTxtInstallArgs.Clear();
            if (this.ccp.ExeTxtUninstallArgs == null)
                return;
            this.ccp.ExeTxtUninstallArgs.Clear();
        }
    }

    private sealed class ge
    {
        public int myGen;
        public AutoPackagePage.gd ccs;
        /// <summary>
        /// Runs off the UI thread; reads version info from the file, then prefers installed-program
        /// registry values when a match is found.
        /// </summary>
        internal void cct(object _)
        {
            AutoPackagePage.gf gf = new AutoPackagePage.gf();
            gf.ccu = this;
            gf._ = _;
            gf.exeName = "";
            gf.vendor = "";
            gf.version = "";
            try
            {
                // Unreadable version info leaves vendor, name and version empty and falls through
                // to the registry lookup.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(this.ccs.resolved);
                AutoPackagePage.gf gf1 = gf;
                string str1 = versionInfo.CompanyName;
                if (str1 == null)
                    str1 = "";
                gf1.vendor = str1;
                AutoPackagePage.gf gf2 = gf;
                string str2 = versionInfo.ProductName;
                if (str2 == null)
                    str2 = Path.GetFileNameWithoutExtension(this.ccs.resolved);
                gf2.exeName = str2;
                AutoPackagePage.gf gf3 = gf;
                string str3 = versionInfo.ProductVersion;
                string str4;
                // Product version is preferred; file version is the fallback, then empty.
                if (str3 == null)
                {
                    str3 = versionInfo.FileVersion;
                    str4 = str3 ?? "";
                }
                else
                    str4 = str3;
                gf3.version = str4;
            }
            catch (Exception ex)
            {
            }
            gf.reg = AutoPackagePage.LookupInstalledByExe(this.ccs.resolved, gf.exeName);
            if (gf.reg != null)
            {
                if (!string.IsNullOrWhiteSpace(gf.reg.DisplayName))
                    gf.exeName = gf.reg.DisplayName;
                if (!string.IsNullOrWhiteSpace(gf.reg.Publisher))
                    gf.vendor = gf.reg.Publisher;
                AutoPackagePage.gf gf5 = gf;
                string str = gf.reg.DisplayVersion;
                string str6;
                if (str != null)
                {
                    string str5 = str.Trim();
                    str6 = str5;
                }
                else
                    str6 = null;
                // A registry match always overrides the version, even with an empty value, trimmed
                // when present.
                string str7 = str6 ?? "";
                gf5.version = str7;
            }
            // The file name without extension is the final fallback for the name.
            if (string.IsNullOrWhiteSpace(gf.exeName))
                gf.exeName = Path.GetFileNameWithoutExtension(this.ccs.resolved);
            // Results go back to the UI through the dispatcher without waiting.
            this.ccs.ccp.Dispatcher.BeginInvoke((Delegate)new Action(gf.ccv));
        }
    }

    private sealed partial class gf
    {
        public string vendor;
        public string exeName;
        public string version;
        public AutoPackagePage.ExeInstalledInfo reg;
        public object _;
        public AutoPackagePage.ge ccu;

        /// <summary>
        /// Runs on the UI thread with the probe's result: fills the EXE fields, marks the source
        /// loaded and starts the silent-switch lookup. A result from an older load is dropped.
        /// </summary>
        internal void ccv()
        {
            AutoPackagePage page = this.ccu.ccs.ccp;
            if (this.ccu.myGen != page._exeLoadGen)
                return;
            page.ExeTxtAppName.Text = this.exeName;
            if (!string.IsNullOrWhiteSpace(this.vendor))
                page.ExeTxtPublisher.Text = this.vendor;
            page.ExeTxtAppVersion.Text = this.version;
            if (string.IsNullOrWhiteSpace(page.ExeTxtAppRevision.Text))
                page.ExeTxtAppRevision.Text = "01";
            if (this.reg != null && page.ExeTxtCloseApps != null && string.IsNullOrWhiteSpace(page.ExeTxtCloseApps.Text))
                page.ExeTxtCloseApps.Text = AutoPackagePage.DeriveCloseApps(this.reg);
            page._sourceFullyLoaded = true;
            new AutoPackagePage.gg
            {
                snapName = this.exeName,
                snapPublisher = this.vendor,
                snapVersion = this.version,
                snapExeName = Path.GetFileName(this.ccu.ccs.resolved),
                ccw = this
            }.ccx();
        }
    }

    // Probes the EXE (version info, then the installed-program entry) off the UI thread.
    private void ExeRunProbeAndFill(string resolved, int myGen) =>
        new ge { myGen = myGen, ccs = new gd { ccp = this, src = resolved, resolved = resolved } }.cct(null!);

    // Shows the file's own product name at once, before the probe's fuller result arrives.
    private void ExeLoadDisplayName(string resolved)
    {
        if (ExeTxtAppName == null || !string.IsNullOrWhiteSpace(ExeTxtAppName.Text)) return;
        string name = "";
        try { name = FileVersionInfo.GetVersionInfo(resolved).ProductName?.Trim() ?? ""; } catch { }
        ExeTxtAppName.Text = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(resolved) : name;
    }

    private sealed class gg
    {
        public string snapName;
        public string snapPublisher;
        public string snapVersion;
        public string snapExeName;
        public AutoPackagePage.gf ccw;
        internal void ccx()
        {
            // The generation number is passed so a lookup started for an earlier selection can be
            // told apart from the current one.
            this.ccw.ccu.ccs.ccp.ExeLookupSilentSwitches(this.snapName, this.snapPublisher, this.snapVersion, this.snapExeName, this.ccw.ccu.myGen);
        }
    }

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
        public Action cdm;
        public Action cdn;
        public Func<bool> cdo;
        public Action cdp;
        internal void Report(string msg)
        {
            // Each line is stamped with the local time, e.g. "[14:05:09] Step 1/12".
            string str = $"[{DateTime.Now:HH:mm:ss}] {msg}";
            this.log.AppendLine(str);
            this.page.AppendPkgEventLog(str);
        }

        internal void cdr() => this.page.Dispatcher.Invoke(new Action(this.cds));

        internal void cds() => this.page.RaiseAutoFlowComplete();

        /// <summary>
        /// The Files folder follows the deployment script's folder and is created when missing.
        /// </summary>
        internal string ResolveFilesPath()
        {
            string path = ((IEnumerable<string>)Directory.GetFiles(this.path1, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)).FirstOrDefault<string>();
            if (path != null)
            {
                string str = Path.Combine(Path.GetDirectoryName(path) ?? this.path1, "Files");
                if (!Directory.Exists(str))
                    Directory.CreateDirectory(str);
                return str;
            }
            string str1 = Path.Combine(this.path1, "Files");
            Directory.CreateDirectory(str1);
            return str1;
        }

        internal bool cdu()
        {
            string str = this.page.ExeTxtTemplateFolder?.Text?.Trim();
            return !string.IsNullOrWhiteSpace(str);
        }

        internal void ShowFinished()
        {
            this.page.SetBusy(false);
            this.page._busy = false;
            AutoFlowStatus.Set("CreatePackage", AutoFlowStatus.State.Ok);
            this.page.ShowSuccessDialog(this.packageName, this.path1, this.page._logPath, this.page._createStartTime);
        }

        internal void cdw()
        {
            this.page.SetBusy(false);
            this.page._busy = false;
        }
    }

    private sealed class gs
    {
        public bool captureInstall;
        public bool captureUninstall;
        public string captureInstallVal;
        public string captureUninstallVal;
        public AutoPackagePage.ExeAutoPackageContext cdx;
        public Action cdy;
        public Action cdz;
        internal void cea()
        {
            // The pending chain is taken and cleared at once so it runs at most once.
            Action cdlPendingAfterExecuteChain = this.cdx.page._pendingAfterExecuteChain;
            this.cdx.page._pendingAfterExecuteChain = (Action)null;
            if (this.captureInstall || this.captureUninstall)
            {
                string path = ((IEnumerable<string>)Directory.GetFiles(this.cdx.page.LastCreatedPackageFolder, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)).FirstOrDefault<string>();
                Action action = (Action)null;
                // Publishing is queued after the uninstall only when no upload file is built and
                // an uninstall test runs.
                if (this.cdx.page._triggerPublishTab && !this.cdx.doIntunewin && this.captureUninstall)
                {
                    AutoPackagePage.gt gt = new AutoPackagePage.gt();
                    gt.ced = this;
                    gt._cpf2 = this.cdx.page.LastCreatedPackageFolder;
                    gt._cpn2 = this.cdx.page._publishCapAppName;
                    gt._cpv2 = this.cdx.page._publishCapPublisher;
                    gt._cpver2 = this.cdx.page._publishCapVersion;
                    gt._cpd2 = this.cdx.page._publishCapDesc;
                    action = new Action(gt.cef);
                }
                // Precedence for the follow-up: publish step, then the pending chain, then flow
                // completion.
                Action cdyOrDefault = action ?? (cdlPendingAfterExecuteChain ?? (this.cdx.cdn ?? (this.cdx.cdn = new Action(this.cdx.cdr))));
                Action actionB = this.captureInstall ? (this.cdz ?? (this.cdz = new Action(this.ceb))) : (Action)null;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    this.cdx.page.NavigateToExecuteTab(path, this.captureInstall ? this.captureInstallVal : "No", this.captureUninstall ? this.captureUninstallVal : "No", cdyOrDefault, actionB);
                }
                else
                {
                    // Without a script path the follow-up is parked, and the window's navigation
                    // method is called by name; a missing method or a failure is ignored.
                    this.cdx.page._pendingAfterExecuteChain = cdyOrDefault;
                    System.Windows.Window window = System.Windows.Window.GetWindow(this.cdx.page);
                    if (window != null)
                    {
                        string method = this.captureInstall && this.captureUninstall ? "NavigateToExecutePackageAndInstallThenUninstall" : (this.captureInstall ? "NavigateToExecutePackageAndInstall" : "NavigateToExecutePackageAndUninstall");
                        try { window.GetType().GetMethod(method)?.Invoke(window, new object[] { this.cdx.page.LastCreatedPackageFolder }); }
                        catch (Exception ex) { }
                    }
                }
            }
            else if (cdlPendingAfterExecuteChain != null)
                cdlPendingAfterExecuteChain();
            else
                this.cdx.page.RaiseAutoFlowComplete();
        }

        internal void ceb() => this.cdx.page.Dispatcher.Invoke(new Action(this.cec));

        internal void cec()
        {
            this.cdx.page.CaptureUninstallRegistryForDocument();
            // After the install capture, publishing opens only when an uninstall test also runs.
            if ((this.cdx.doIntunewin || this.cdx.page._triggerPublishTab) && this.captureUninstall)
            {
                this.cdx.page.NavigateToPublishTab(this.cdx.page.LastCreatedPackageFolder, this.cdx.page._publishCapAppName, this.cdx.page._publishCapPublisher, this.cdx.page._publishCapVersion, this.cdx.page._publishCapDesc, true);
                this.cdx.page.ActivateTopTab("Execute");
            }
        }
    }

    private sealed class gt
    {
        public string _cpf2;
        public string _cpn2;
        public string _cpv2;
        public string _cpver2;
        public string _cpd2;
        public AutoPackagePage.gs ced;
        public Action cee;
        internal void cef() => ced.cdx.page.Dispatcher.Invoke(new Action(this.ceg));

        internal void ceg() => ced.cdx.page.NavigateToPublishTab(_cpf2, _cpn2, _cpv2, _cpver2, _cpd2, false);
    }

    private sealed partial class ExeAutoPackageRun
    {
        public bool exeFlowCancelled;
        public AutoPackagePage.ExeAutoPackageContext ceh;
    }
}
