using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using SwiftPack.Models;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        /// <summary>Prefills the Publish page from the package and template metadata, then opens the Publish tab.</summary>
        private sealed partial class et
        {
            public AutoPackagePage bzi;
            public string packageFolder;
            public string appName;
            public string appVendor;
            public string appVersion;
            public string description;
            public bool prefillOnly;

            /// <summary>
            /// Builds the Publish page from three sources merged into one AutoPackageAppEntry: the
            /// first *.json in the pending template folder, the selected app, and the configured
            /// Intune settings. If the Publish page still fails to load, nothing is prefilled and
            /// no navigation happens.
            /// </summary>
            internal void bzj()
            {
                // Created up front so the deferred save closure (ew) and the deferred uninstall
                // (eu) share the same state object and reach this instance through it.
                var uninstallState = new eu { bzl = this };
                bzi.EnsureAutoPublishPageLoaded();
                if (bzi._autoPublishPage == null)
                    return;
            
                // Pull any existing metadata JSON from the pending template folder.
                var jsonLoadedDoc = (AutoPackageAppEntry)null;
                try
                {
                    var tplSources = bzi._pendingTemplateFolder;
                    if (!string.IsNullOrWhiteSpace(tplSources) && Directory.Exists(tplSources))
                    {
                        // Only the first JSON file that Directory.GetFiles returns is read. The
                        // order of that listing is not guaranteed, so a folder holding more than
                        // one JSON file gives no fixed choice.
                        var jsonHit = Directory.GetFiles(tplSources, "*.json",
                            SearchOption.TopDirectoryOnly).FirstOrDefault();
                        if (jsonHit != null && File.Exists(jsonHit))
                        {
                            // A missing, unreadable or malformed file leaves jsonLoadedDoc null,
                            // because the catch below swallows the error. The merge then falls
                            // through to using the selected app alone.
                            jsonLoadedDoc = JsonSerializer.Deserialize<AutoPackageAppEntry>(
                                File.ReadAllText(jsonHit),
                                new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true,
                                    AllowTrailingCommas = true,
                                });
                        }
                    }
                }
                catch (Exception) { }
            
                // MSI product code captured before merging (template first, then the selected app).
                var capturedMsiProductCode = !string.IsNullOrWhiteSpace(jsonLoadedDoc?.DetectionMsiProductCode)
                    ? jsonLoadedDoc.DetectionMsiProductCode
                    : !string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp?.DetectionMsiProductCode)
                        ? AutoPackagePage._staticSelectedApp.DetectionMsiProductCode
                        : "";

                // When both the template and the selected app exist, the template document becomes
                // the merge target. The selected app's values are then laid over it field by
                // field.
                if (AutoPackagePage._staticSelectedApp != null && jsonLoadedDoc != null)
                {
                    // Shared app-level fields (detection rules, scripts, requirements, assignments, logo/URLs, commands).
                    jsonLoadedDoc.RulesFormat = AutoPackagePage._staticSelectedApp.RulesFormat ?? jsonLoadedDoc.RulesFormat;
                    // For these `??` fields the selected app wins whenever its value is non-null.
                    // An empty string from the app still overwrites a filled template value.
                    jsonLoadedDoc.DetectionTypeMSI = AutoPackagePage._staticSelectedApp.DetectionTypeMSI ?? jsonLoadedDoc.DetectionTypeMSI;
                    jsonLoadedDoc.DetectionTypeFile = AutoPackagePage._staticSelectedApp.DetectionTypeFile ?? jsonLoadedDoc.DetectionTypeFile;
                    jsonLoadedDoc.DetectionTypeRegistry = AutoPackagePage._staticSelectedApp.DetectionTypeRegistry ?? jsonLoadedDoc.DetectionTypeRegistry;
                    jsonLoadedDoc.DetectionTypeScript = AutoPackagePage._staticSelectedApp.DetectionTypeScript ?? jsonLoadedDoc.DetectionTypeScript;
                    jsonLoadedDoc.DetectionScriptFile = AutoPackagePage._staticSelectedApp.DetectionScriptFile ?? jsonLoadedDoc.DetectionScriptFile;
                    jsonLoadedDoc.DetectionScriptEnforceSignatureCheck = AutoPackagePage._staticSelectedApp.DetectionScriptEnforceSignatureCheck ?? jsonLoadedDoc.DetectionScriptEnforceSignatureCheck;
                    jsonLoadedDoc.DetectionScriptRunAs32Bit = AutoPackagePage._staticSelectedApp.DetectionScriptRunAs32Bit ?? jsonLoadedDoc.DetectionScriptRunAs32Bit;
            
                    // ValueOrFallback takes the first argument that is not blank, so the argument
                    // order sets the precedence. Folder path, file name and value keep the
                    // template's entry and fall back to the app. Method, operator, size, date,
                    // time and 32-bit let the app win. Reordering these arguments flips which
                    // source is authoritative.
                    jsonLoadedDoc.DetectionFileFolderPath = ValueOrFallback(jsonLoadedDoc.DetectionFileFolderPath, AutoPackagePage._staticSelectedApp.DetectionFileFolderPath);
                    jsonLoadedDoc.DetectionFileFileName = ValueOrFallback(jsonLoadedDoc.DetectionFileFileName, AutoPackagePage._staticSelectedApp.DetectionFileFileName);
                    jsonLoadedDoc.DetectionFileDetectionMethod = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionFileDetectionMethod, jsonLoadedDoc.DetectionFileDetectionMethod);
                    jsonLoadedDoc.DetectionFileOperator = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionFileOperator, jsonLoadedDoc.DetectionFileOperator);
                    jsonLoadedDoc.DetectionFileValue = ValueOrFallback(jsonLoadedDoc.DetectionFileValue, AutoPackagePage._staticSelectedApp.DetectionFileValue);
                    jsonLoadedDoc.DetectionFileSizeValue = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionFileSizeValue, jsonLoadedDoc.DetectionFileSizeValue);
                    jsonLoadedDoc.DetectionFileDateValue = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionFileDateValue, jsonLoadedDoc.DetectionFileDateValue);
                    jsonLoadedDoc.DetectionFileTimeValue = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionFileTimeValue, jsonLoadedDoc.DetectionFileTimeValue);
                    jsonLoadedDoc.DetectionFile32Bit = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionFile32Bit, jsonLoadedDoc.DetectionFile32Bit);
            
                    // The same split applies to registry detection. The key path, value name and
                    // value come from the template first. The method and operator come from the
                    // app first.
                    jsonLoadedDoc.DetectionRegKeyPath = ValueOrFallback(jsonLoadedDoc.DetectionRegKeyPath, AutoPackagePage._staticSelectedApp.DetectionRegKeyPath);
                    jsonLoadedDoc.DetectionRegValueName = ValueOrFallback(jsonLoadedDoc.DetectionRegValueName, AutoPackagePage._staticSelectedApp.DetectionRegValueName);
                    jsonLoadedDoc.DetectionRegDetectionMethod = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionRegDetectionMethod, jsonLoadedDoc.DetectionRegDetectionMethod);
                    jsonLoadedDoc.DetectionRegOperator = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionRegOperator, jsonLoadedDoc.DetectionRegOperator);
                    jsonLoadedDoc.DetectionRegistryValue = ValueOrFallback(jsonLoadedDoc.DetectionRegistryValue, AutoPackagePage._staticSelectedApp.DetectionRegistryValue);
            
                    // For every MSI field the app wins. The product code is overwritten here,
                    // which is why the pre-merge value was captured above.
                    jsonLoadedDoc.DetectionMsiVersionCheck = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiVersionCheck, jsonLoadedDoc.DetectionMsiVersionCheck);
                    jsonLoadedDoc.DetectionMsiOperator = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiOperator, jsonLoadedDoc.DetectionMsiOperator);
                    jsonLoadedDoc.DetectionMsiValue = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiValue, jsonLoadedDoc.DetectionMsiValue);
                    jsonLoadedDoc.DetectionMsiProductCode = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiProductCode, jsonLoadedDoc.DetectionMsiProductCode);
            
                    jsonLoadedDoc.Description = AutoPackagePage._staticSelectedApp.Description ?? jsonLoadedDoc.Description;
                    jsonLoadedDoc.InformationURL = AutoPackagePage._staticSelectedApp.InformationURL ?? jsonLoadedDoc.InformationURL;
                    jsonLoadedDoc.PrivacyURL = AutoPackagePage._staticSelectedApp.PrivacyURL ?? jsonLoadedDoc.PrivacyURL;
                    jsonLoadedDoc.Developer = AutoPackagePage._staticSelectedApp.Developer ?? jsonLoadedDoc.Developer;
                    jsonLoadedDoc.Owner = AutoPackagePage._staticSelectedApp.Owner ?? jsonLoadedDoc.Owner;
                    jsonLoadedDoc.Notes = AutoPackagePage._staticSelectedApp.Notes ?? jsonLoadedDoc.Notes;
                    jsonLoadedDoc.Logo = AutoPackagePage._staticSelectedApp.Logo ?? jsonLoadedDoc.Logo;
                    jsonLoadedDoc.IntuneCategory = AutoPackagePage._staticSelectedApp.IntuneCategory ?? jsonLoadedDoc.IntuneCategory;
                    jsonLoadedDoc.FeaturedApp = AutoPackagePage._staticSelectedApp.FeaturedApp ?? jsonLoadedDoc.FeaturedApp;
                    jsonLoadedDoc.InstallCommand = AutoPackagePage._staticSelectedApp.InstallCommand ?? jsonLoadedDoc.InstallCommand;
                    // These fields use a whitespace check instead of `??`. A blank value on the
                    // app therefore keeps the template's command, folder or preference rather than
                    // clearing it.
                    jsonLoadedDoc.SourceInstallCommand = !string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.SourceInstallCommand) ? AutoPackagePage._staticSelectedApp.SourceInstallCommand : jsonLoadedDoc.SourceInstallCommand;
                    jsonLoadedDoc.SourceUninstallCommand = !string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.SourceUninstallCommand) ? AutoPackagePage._staticSelectedApp.SourceUninstallCommand : jsonLoadedDoc.SourceUninstallCommand;
                    jsonLoadedDoc.PSADTTemplateFolder = !string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.PSADTTemplateFolder) ? AutoPackagePage._staticSelectedApp.PSADTTemplateFolder : jsonLoadedDoc.PSADTTemplateFolder;
                    jsonLoadedDoc.PSADTInstallCommand = !string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.PSADTInstallCommand) ? AutoPackagePage._staticSelectedApp.PSADTInstallCommand : jsonLoadedDoc.PSADTInstallCommand;
                    jsonLoadedDoc.PSADTUninstallCommand = !string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.PSADTUninstallCommand) ? AutoPackagePage._staticSelectedApp.PSADTUninstallCommand : jsonLoadedDoc.PSADTUninstallCommand;
                    jsonLoadedDoc.DownloadPreference = !string.IsNullOrWhiteSpace(AutoPackagePage._staticSelectedApp.DownloadPreference) ? AutoPackagePage._staticSelectedApp.DownloadPreference : jsonLoadedDoc.DownloadPreference;
                    jsonLoadedDoc.UninstallCommand = AutoPackagePage._staticSelectedApp.UninstallCommand ?? jsonLoadedDoc.UninstallCommand;
                    jsonLoadedDoc.AllowAvailableUninstall = AutoPackagePage._staticSelectedApp.AllowAvailableUninstall ?? jsonLoadedDoc.AllowAvailableUninstall;
                    jsonLoadedDoc.InstallBehavior = AutoPackagePage._staticSelectedApp.InstallBehavior ?? jsonLoadedDoc.InstallBehavior;
                    jsonLoadedDoc.DeviceRestartBehaviour = AutoPackagePage._staticSelectedApp.DeviceRestartBehaviour ?? jsonLoadedDoc.DeviceRestartBehaviour;
                    jsonLoadedDoc.MinimumOperatingSystem = AutoPackagePage._staticSelectedApp.MinimumOperatingSystem ?? jsonLoadedDoc.MinimumOperatingSystem;
                    jsonLoadedDoc.OperatingSystemArchitecture = AutoPackagePage._staticSelectedApp.OperatingSystemArchitecture ?? jsonLoadedDoc.OperatingSystemArchitecture;
                    jsonLoadedDoc.DeploymentType = AutoPackagePage._staticSelectedApp.DeploymentType ?? jsonLoadedDoc.DeploymentType;
            
                    // Assignments are replaced as a whole, with no per-item merge. A non-null list
                    // on the app discards the template's list, even when that list is empty.
                    jsonLoadedDoc.AssignmentsRequired = AutoPackagePage._staticSelectedApp.AssignmentsRequired ?? jsonLoadedDoc.AssignmentsRequired;
                    jsonLoadedDoc.AssignmentsAvailable = AutoPackagePage._staticSelectedApp.AssignmentsAvailable ?? jsonLoadedDoc.AssignmentsAvailable;
                    jsonLoadedDoc.AssignmentsUninstall = AutoPackagePage._staticSelectedApp.AssignmentsUninstall ?? jsonLoadedDoc.AssignmentsUninstall;
                }
                else if (AutoPackagePage._staticSelectedApp != null)
                {
                    // When there is no template, the selected app object itself is used.
                    // Normalising below then writes "" into the app's own fields, because both
                    // names point to the same instance.
                    jsonLoadedDoc = AutoPackagePage._staticSelectedApp;
                }

                // Normalise blank detection fields; on the Exe tab restore the captured MSI product code.
                if (jsonLoadedDoc != null)
                {
                    // Only the Exe tab restores the pre-merge MSI product code, and only when the
                    // merge left the field blank. On other tabs a blank code becomes "".
                    if (bzi.TabExe?.IsSelected == true)
                    {
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionMsiProductCode) && !string.IsNullOrWhiteSpace(capturedMsiProductCode))
                            jsonLoadedDoc.DetectionMsiProductCode = capturedMsiProductCode;
            
                        // Blank or whitespace-only detection fields become "" so later consumers
                        // never see null. DetectionFileDateValue and DetectionFileTimeValue are
                        // not normalised here.
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileFolderPath))  jsonLoadedDoc.DetectionFileFolderPath = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileFileName))    jsonLoadedDoc.DetectionFileFileName = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileValue))       jsonLoadedDoc.DetectionFileValue = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileSizeValue))   jsonLoadedDoc.DetectionFileSizeValue = "";
                        
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionRegKeyPath))      jsonLoadedDoc.DetectionRegKeyPath = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionRegValueName))    jsonLoadedDoc.DetectionRegValueName = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionRegistryValue))   jsonLoadedDoc.DetectionRegistryValue = "";
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionMsiProductCode))   jsonLoadedDoc.DetectionMsiProductCode = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileFolderPath))   jsonLoadedDoc.DetectionFileFolderPath = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileFileName))     jsonLoadedDoc.DetectionFileFileName = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileValue))        jsonLoadedDoc.DetectionFileValue = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionFileSizeValue))    jsonLoadedDoc.DetectionFileSizeValue = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionRegKeyPath))       jsonLoadedDoc.DetectionRegKeyPath = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionRegValueName))     jsonLoadedDoc.DetectionRegValueName = "";
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionRegistryValue))    jsonLoadedDoc.DetectionRegistryValue = "";
                    }
                }
            
                // Configured Intune settings win over the package's own name/vendor/version.
                AutoIntuneSettings intuneCfgPreset = bzi._cfg.IntuneSettings;
                var pending = AutoPackagePage._staticPendingIntuneOverrides;
            
                // A non-blank configured name, vendor or version overrides the package's own
                // value. A blank configured value falls back to the package.
                string intuneAppName = !string.IsNullOrWhiteSpace(bzi._cfg.IntuneSettings.IntuneAppName) ? bzi._cfg.IntuneSettings.IntuneAppName : appName;
                string intuneAppVendor = !string.IsNullOrWhiteSpace(bzi._cfg.IntuneSettings.IntuneAppVendor) ? bzi._cfg.IntuneSettings.IntuneAppVendor : appVendor;
                string intuneAppVersion = !string.IsNullOrWhiteSpace(bzi._cfg.IntuneSettings.IntuneAppVersion) ? bzi._cfg.IntuneSettings.IntuneAppVersion : appVersion;
            
                // Exactly four slots each. A null document or a null slot gives "", so the arrays
                // always have length 4.
                var depsFromJson2 = new[] {
                    jsonLoadedDoc?.Dependency1 ?? "", jsonLoadedDoc?.Dependency2 ?? "",
                    jsonLoadedDoc?.Dependency3 ?? "", jsonLoadedDoc?.Dependency4 ?? ""};
            
                var autoDeps = new[] {
                    AutoPackagePage._staticPendingAutoInstallDependency1, AutoPackagePage._staticPendingAutoInstallDependency2,
                    AutoPackagePage._staticPendingAutoInstallDependency3, AutoPackagePage._staticPendingAutoInstallDependency4 };
            
                var suppsFromJson2 = new[] {
                    jsonLoadedDoc?.Supersedence1 ?? "", jsonLoadedDoc?.Supersedence2 ?? "",
                    jsonLoadedDoc?.Supersedence3 ?? "", jsonLoadedDoc?.Supersedence4 ?? ""};
            
                var autoSuperseded = new[] {
                    AutoPackagePage._staticPendingUninstallPreviousVersion1, AutoPackagePage._staticPendingUninstallPreviousVersion2,
                    AutoPackagePage._staticPendingUninstallPreviousVersion3, AutoPackagePage._staticPendingUninstallPreviousVersion4 };
            
                var dtFromJson2 = !string.IsNullOrWhiteSpace(jsonLoadedDoc?.DeploymentType) ? jsonLoadedDoc.DeploymentType : "";
            
                // The detection preferences must be set before AutoFillFromPackage, which fills
                // the detection fields.
                bzi._autoPublishPage.SetDetectionWants(bzi._publishDetWantMsi, bzi._publishDetWantFile, bzi._publishDetWantReg);
                bzi._autoPublishPage.AutoFillFromPackage(
                    packageFolder,
                    intuneAppName,
                    intuneAppVendor,
                    intuneAppVersion,
                    description,
                    jsonLoadedDoc,
                    pending,
                    intuneCfgPreset,
                    depsFromJson2,
                    autoDeps,
                    suppsFromJson2,
                    autoSuperseded,
                    dtFromJson2,
                    AutoPackagePage._staticSelectedApp?.SourceAppName ?? "");
                
                // In prefill-only mode the settings JSON is not rebuilt here. On a full run it is
                // written only when publishing is configured; bzk, through Save, always writes it.
                if (!prefillOnly)
                    bzi.WriteIntuneAppSettingsJson(packageFolder, alwaysWrite: false);
            
                // The Publish tab's Save button re-runs the settings write for this package folder.
                if (bzi._autoPublishPage != null)
                {
                    // The Save handler is replaced on every call, so Save always targets the
                    // packageFolder captured by this instance.
                    bzi._autoPublishPage.OnSaveRequested = bzk;
                }
            
                // Prefill only: copy the merged detection fields back into the selected app.
                if (prefillOnly && jsonLoadedDoc != null && AutoPackagePage._staticSelectedApp != null)
                {
                    // The merged value is copied back only when it is not blank. Otherwise the app
                    // keeps its previous value, so a blank merge result cannot erase data on the
                    // app.
                    AutoPackagePage._staticSelectedApp.DetectionFileFolderPath = ValueOrFallback(jsonLoadedDoc.DetectionFileFolderPath, AutoPackagePage._staticSelectedApp.DetectionFileFolderPath);
                    AutoPackagePage._staticSelectedApp.DetectionFileFileName = ValueOrFallback(jsonLoadedDoc.DetectionFileFileName, AutoPackagePage._staticSelectedApp.DetectionFileFileName);
                    AutoPackagePage._staticSelectedApp.DetectionFileValue = ValueOrFallback(jsonLoadedDoc.DetectionFileValue, AutoPackagePage._staticSelectedApp.DetectionFileValue);
                    AutoPackagePage._staticSelectedApp.DetectionFileSizeValue = ValueOrFallback(jsonLoadedDoc.DetectionFileSizeValue, AutoPackagePage._staticSelectedApp.DetectionFileSizeValue);
                    AutoPackagePage._staticSelectedApp.DetectionFileDateValue = ValueOrFallback(jsonLoadedDoc.DetectionFileDateValue, AutoPackagePage._staticSelectedApp.DetectionFileDateValue);
                    AutoPackagePage._staticSelectedApp.DetectionFileTimeValue = ValueOrFallback(jsonLoadedDoc.DetectionFileTimeValue, AutoPackagePage._staticSelectedApp.DetectionFileTimeValue);
                    AutoPackagePage._staticSelectedApp.DetectionRegKeyPath = ValueOrFallback(jsonLoadedDoc.DetectionRegKeyPath, AutoPackagePage._staticSelectedApp.DetectionRegKeyPath);
                    AutoPackagePage._staticSelectedApp.DetectionRegValueName = ValueOrFallback(jsonLoadedDoc.DetectionRegValueName, AutoPackagePage._staticSelectedApp.DetectionRegValueName);
                    AutoPackagePage._staticSelectedApp.DetectionRegistryValue = ValueOrFallback(jsonLoadedDoc.DetectionRegistryValue, AutoPackagePage._staticSelectedApp.DetectionRegistryValue);
                    AutoPackagePage._staticSelectedApp.DetectionMsiProductCode = ValueOrFallback(jsonLoadedDoc.DetectionMsiProductCode, AutoPackagePage._staticSelectedApp.DetectionMsiProductCode);
                    AutoPackagePage._staticSelectedApp.DetectionMsiValue = ValueOrFallback(jsonLoadedDoc.DetectionMsiValue, AutoPackagePage._staticSelectedApp.DetectionMsiValue);
                }
                else if (prefillOnly && jsonLoadedDoc != null && AutoPackagePage._staticSelectedApp == null)
                {
                    // With no prior selection, the merged template document becomes the selected
                    // app for later steps.
                    AutoPackagePage._staticSelectedApp = jsonLoadedDoc;
                }

                // Prefill-only runs stop before tab switching, auto-save, flow completion and the
                // deferred uninstall.
                if (prefillOnly)
                    return;

                bzi.ActivateTopTab("Publish");
            
                if (AutoPackagePage._autoTriggerSave && bzi._autoPublishPage != null)
                {
                    // The flag is cleared before the delay is scheduled, so a repeat call during
                    // the 500 ms window cannot queue a second save.
                    var saveTrigger = new ew { bzn = uninstallState };
                    AutoPackagePage._autoTriggerSave = false;

                    saveTrigger.pg = bzi._autoPublishPage;
                    try
                    {
                        File.AppendAllText(bzi._logPath,
                            $"[{DateTime.Now:HH:mm:ss}] TriggerSave - PublishSettings=Yes{Environment.NewLine}");
                    }
                    catch { }

                    // Defer 500ms so AutoFillFromPackage + ActivateTopTab settle before Publish reads its fields.
                    Task.Delay(500).ContinueWith(saveTrigger.bzp);
                }
                else if (!bzi._publishToIntuneIsTerminus)
                {
                    // With auto-save, completion is raised later by bzq instead. When publishing
                    // is the terminal step, completion is not raised here at all.
                    bzi.RaiseAutoFlowComplete();
                }

                // The pending uninstall is taken from the page and then cleared, so it fires at
                // most once per pending action.
                uninstallState.pendingUninstall = bzi._pendingAfterPublishUninstallExecute;
                bzi._pendingAfterPublishUninstallExecute = null;
        
                if (uninstallState.pendingUninstall != null)
                {
                    try
                    {
                        File.AppendAllText(bzi._logPath,
                            $"[{DateTime.Now:HH:mm:ss}] Firing deferred UninstallPackage after Publish tab opened{Environment.NewLine}");
                    }
                    catch { }
        
                    // The 800 ms delay is longer than the 500 ms save delay, so the uninstall is
                    // normally dispatched after the auto-save. The order comes from timing only
                    // and is not enforced.
                    Task.Delay(800).ContinueWith(uninstallState.bzm);
                }
            }

            /// <summary>
            /// Handler for the Publish Save button. It writes the settings to disk, and any
            /// exception is shown as a dialog rather than rethrown.
            /// </summary>
            internal void bzk()
            {
                try
                {
                    bzi.WriteIntuneAppSettingsJson(packageFolder, alwaysWrite: true);
                }
                catch (Exception ex)
                {
                    bzi.ShowValidationDialog("Auto Package - Save",
                        $"Save failed: {ex.Message}", "⛔");
                }
            }
        }

        /// <summary>Holds the deferred uninstall action and runs it on the page's dispatcher.</summary>
        private sealed class eu
        {
            public System.Action pendingUninstall;
            public AutoPackagePage.et bzl;

            internal void bzm(Task _)
            {
                // Invoke is synchronous and runs on the UI thread, because the task continuation
                // comes from the thread pool.
                bzl.bzi.Dispatcher.Invoke(pendingUninstall);
            }
        }

        /// <summary>Deferred Publish save: triggers the save, shows the completion dialog and signals flow completion.</summary>
        private sealed class ew
        {
            public AutoPublishPage pg;
            public AutoPackagePage.eu bzn;
            public System.Action bzo;

            internal void bzp(Task _)
            {
                bzn.bzl.bzi.Dispatcher.Invoke(bzq);
            }

            /// <summary>
            /// Runs on the dispatcher. If publishing is the terminal step, this skips both the
            /// completion dialog and the flow-completion signal.
            /// </summary>
            internal void bzq()
            {
                pg.TriggerSave();
                
                if (AutoShowMessageBox.Value && !bzn.bzl.bzi._publishToIntuneIsTerminus)
                {
                    try
                    {
                        // A failure to show the dialog is ignored so that completion is still
                        // raised below.
                        AutoStatusDialog.Show(bzn.bzl.bzi, "Publish - Complete",
                            icon: "🚀", success: true,
                            rows: new List<(string, string, bool)>
                            {
                                ("Time", $"Finished: {DateTime.Now:HH:mm:ss}", false),
                                ("App",  pg.AppName ?? "",                    false),
                                ("Status", "Publish settings saved",             true),
                            });
                    }
                    catch { }
                }
                if (!bzn.bzl.bzi._publishToIntuneIsTerminus)
                {
                    bzn.bzl.bzi.RaiseAutoFlowComplete();
                }
            }
       }

        /// <summary>Captured state for building a PSADT package.</summary>
        private sealed class fo
        {
            public System.Text.StringBuilder log;
            public AutoPackagePage cax;
            public bool doIntunewin;
            public System.Threading.CancellationToken token;
            public string templateFolder;
            public string path1;
            public string intunePath;
            public string filesPath;
            public string src;
            public string path2;
            public string msiFileName;
            public bool doMst;
            public bool doRemDesktop;
            public string productCode;
            public string closeApps;
            public string appName;
            public string publisher;
            public string appVersion;
            public string appRevision;
            public string msiArgumentList;
            public string additionalArgs;
            public bool doPublish;
            public string packageName;
            public string installCmd;
            public string uninstallCmd;
            public string groupName;
            public Action cay;
            public Action caz;
            public Func<bool> cba;
            public Action cbb;

            /// <summary>
            /// Each line goes both to the local build log and to the page's event log, prefixed
            /// with HH:mm:ss.
            /// </summary>
            internal void cbc(string msg)
            {
                var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
                log.AppendLine(line);
                cax.AppendPkgEventLog(line);
            }

            internal void cbd() => cax.Dispatcher.Invoke(cbe);

            internal void cbe() => cax.RaiseAutoFlowComplete();

            /// <summary>
            /// Returns the Files folder next to the first Invoke-AppDeployToolkit.ps1 found
            /// anywhere under path1, creating it if needed. If no script is found, it uses
            /// path1\Files. Directory.CreateDirectory does nothing when the folder already exists.
            /// </summary>
            internal string cbf()
            {
                string invokePs2 = Directory.GetFiles(path1, "Invoke-AppDeployToolkit.ps1",
                    SearchOption.AllDirectories).FirstOrDefault();
                if (invokePs2 != null)
                {
                    var mod = Path.Combine(Path.GetDirectoryName(invokePs2) ?? path1, "Files");
                    if (!Directory.Exists(mod)) Directory.CreateDirectory(mod);
                    return mod;
                }
                var fallback = Path.Combine(path1, "Files");
                Directory.CreateDirectory(fallback);
                return fallback;
            }

            internal bool cbg() => !string.IsNullOrWhiteSpace(cax.TxtTemplateFolder?.Text?.Trim());

            internal void cbh()
            {
                cax.SetBusy(false);
                // The busy state is cleared both through SetBusy and on the field directly.
                cax._busy = false;
                AutoFlowStatus.Set("CreatePackage", AutoFlowStatus.State.Ok);
                cax.ShowSuccessDialog(packageName, path1, cax._logPath, cax._createStartTime);
            }

            internal void cbi() => cax.AbortAutoFlow();

            internal void cbj()
            {
                cax.SetBusy(false);
                cax._busy = false;
            }
        }

        /// <summary>Execute/Publish chain for the install and uninstall capture passes.</summary>
        private sealed class fp
        {
            public bool captureInstall;
            public bool captureUninstall;
            public string captureInstallVal;
            public string captureUninstallVal;
            public AutoPackagePage.fo cbk;
            public System.Action cbl;
            public System.Action cbm;

            /// <summary>
            /// Takes ownership of any queued after-execute chain and clears it, so the chain runs
            /// only once.
            /// </summary>
            internal void cbn()
            {
                var prev = cbk.cax._pendingAfterExecuteChain;
                cbk.cax._pendingAfterExecuteChain = null;
    
                if (captureInstall || captureUninstall)
                {
                    var execPs2 = Directory.GetFiles(cbk.cax.LastCreatedPackageFolder,
                        "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
        
                    // After the uninstall pass, open the Publish tab with the metadata captured now.
                    Action uninstallCompleteCb = null;
                    // The uninstall pass navigates to Publish only when Publish was requested, no
                    // .intunewin was made, and uninstall capture is on. The metadata is
                    // snapshotted now, so later changes to the capture fields do not affect it.
                    if (cbk.cax._triggerPublishTab && !cbk.doIntunewin && captureUninstall)
                    {
                        var publishNav = new fq
                        {
                            cbq = this,
                            capturedPkgFolder = cbk.cax.LastCreatedPackageFolder,
                            capturedPubAppName = cbk.cax._publishCapAppName,
                            capturedPubPublisher = cbk.cax._publishCapPublisher,
                            capturedPubVersion = cbk.cax._publishCapVersion,
                            capturedPubDesc = cbk.cax._publishCapDesc,
                        };
                        uninstallCompleteCb = publishNav.cbs;
                    }
        
                    // Precedence is the Publish navigation, then the prior chain, then a cached
                    // flow-completion action. The `??=` caches cbd so the same delegate is reused
                    // on later calls.
                    var final =
                        uninstallCompleteCb
                        ?? prev
                        ?? (cbk.caz ??= cbk.cbd);
        
                    if (!string.IsNullOrWhiteSpace(execPs2))
                    {
                        // The install callback is cached in cbm through `??=`, so one delegate
                        // instance is reused.
                        Action installCompleteCb = captureInstall
                            ? (cbm ??= cbo)
                            : null;
            
                        // An argument of "No" disables that capture pass.
                        cbk.cax.NavigateToExecuteTab(execPs2,
                            captureInstall ? captureInstallVal : "No",
                            captureUninstall ? captureUninstallVal : "No",
                            final, installCompleteCb);
                    }
                    else
                    {
                        // Fallback: invoke the main window's Execute navigation by name.
                        cbk.cax._pendingAfterExecuteChain = final;
                        // Without the script, the chain is parked on the page and the window
                        // method is looked up by name through reflection. If the window is
                        // missing, or the method is not found, nothing runs and the parked chain
                        // stays pending.
                        var win = Window.GetWindow(cbk.cax);
                        if (win != null)
                        {
                            string methodName = captureInstall && captureUninstall
                                ? "NavigateToExecutePackageAndInstallThenUninstall"
                                : captureInstall
                                    ? "NavigateToExecutePackageAndInstall"
                                    : "NavigateToExecutePackageAndUninstall";
                            try
                            {
                                win.GetType().GetMethod(methodName)
                                    ?.Invoke(win, new object[] { cbk.cax.LastCreatedPackageFolder });
                            }
                            catch (Exception) { }
                        }
                    }
                }
                else if (prev != null)
                {
                    prev();
                }
                else
                {
                    cbk.cax.RaiseAutoFlowComplete();
                }
            }

            internal void cbo() => cbk.cax.Dispatcher.Invoke(cbp);

            /// <summary>
            /// After the install pass, the uninstall registry is recorded first. If uninstall
            /// capture will follow, Publish is prefilled with its final argument set to true and
            /// the Execute tab is brought back to the front.
            /// </summary>
            internal void cbp()
            {
                cbk.cax.CaptureUninstallRegistryForDocument();
                if ((cbk.doIntunewin || cbk.cax._triggerPublishTab) && captureUninstall)
                {
                    cbk.cax.NavigateToPublishTab(
                        cbk.cax.LastCreatedPackageFolder,
                        cbk.cax._publishCapAppName,
                        cbk.cax._publishCapPublisher,
                        cbk.cax._publishCapVersion,
                        cbk.cax._publishCapDesc,
                        true);
                    cbk.cax.ActivateTopTab("Execute");
                }
            }
        }

        /// <summary>Navigates to the Publish tab with the captured metadata fields once the Execute pass completes.</summary>
        private sealed class fq
        {
            public string capturedPkgFolder;
            public string capturedPubAppName;
            public string capturedPubPublisher;
            public string capturedPubVersion;
            public string capturedPubDesc;
            public AutoPackagePage.fp cbq;
            public System.Action cbr;

            internal void cbs() => cbq.cbk.cax.Dispatcher.Invoke(cbt);

            internal void cbt()
            {
                // The final argument false requests full navigation. This differs from the prefill
                // call in cbp, which passes true.
                cbq.cbk.cax.NavigateToPublishTab(
                    capturedPkgFolder,
                    capturedPubAppName,
                    capturedPubPublisher,
                    capturedPubVersion,
                    capturedPubDesc,
                    false);
            }
        }

        /// <summary>Installer scan pass outcome.</summary>
        private sealed partial class fs
        {
            public bool msiCancelled;
            public AutoPackagePage.fo cbu;
        }
    }
}
