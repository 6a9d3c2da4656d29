/*
 * Moves the Auto Package flow from a built package into the Publish and Execute tabs, using small
 * state-holder classes whose methods are passed around as delegates. PublishPrefill.Run merges the
 * first JSON in the pending template folder with the statically selected app and fills the Publish
 * page. Unless prefill-only, it also writes the Intune settings JSON and schedules a delayed save
 * and a delayed uninstall, both of which reach back to it through one DeferredUninstall.
 * MsiCaptureChain.Run chooses the callback that follows the Execute capture passes: Publish
 * navigation, a previously pending chain, or flow completion. Delayed work starts after Task.Delay
 * and is marshalled back through the page's Dispatcher, and state is shared through page fields
 * and AutoPackagePage's static fields.
 */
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
        private sealed partial class PublishPrefill
        {
            /// <summary>
            /// Owning page. Run and SaveSettings read its fields and call its methods, and the
            /// deferred helpers reach the page's Dispatcher through this field.
            /// </summary>
            public AutoPackagePage page;
            /// <summary>
            /// Package folder handed to AutoFillFromPackage and to both settings writes.
            /// SaveSettings reads the value held here, so a later Save targets the folder of this
            /// run.
            /// </summary>
            public string packageFolder;
            /// <summary>
            /// Name, vendor and version are used only when the matching IntuneSettings value in the
            /// page configuration is blank. For example, an empty configured IntuneAppVendor lets
            /// appVendor through unchanged.
            /// </summary>
            public string appName;
            public string appVendor;
            public string appVersion;
            /// <summary>
            /// Passed to AutoFillFromPackage as given; unlike name, vendor and version it has no
            /// configured override.
            /// </summary>
            public string description;
            /// <summary>
            /// When true, Run fills the Publish page and updates the selected app. It then returns
            /// before the settings write, the tab switch, the auto-save, the completion signal and
            /// the deferred uninstall.
            /// </summary>
            public bool prefillOnly;

            /// <summary>
            /// Reads page controls such as TabExe directly, so it has to run on the page's UI
            /// thread; only the delayed steps marshal themselves through the Dispatcher.
            /// </summary>
            internal void Run()
            {
                // Created up front so the deferred save (DeferredPublishSave) and the deferred
                // uninstall (DeferredUninstall) share the same state object and reach this
                // instance through it.
                var uninstallState = new DeferredUninstall { prefill = this };
                // A loaded Publish page is a precondition. If it is still missing, nothing is
                // read, merged or scheduled, and the page's pending uninstall stays in place.
                page.EnsureAutoPublishPageLoaded();
                if (page._autoPublishPage == null)
                    return;
            
                // Pull any existing metadata JSON from the pending template folder.
                var jsonLoadedDoc = (AutoPackageAppEntry)null;
                // Any failure here, such as an unreadable file or malformed JSON, is swallowed and
                // leaves jsonLoadedDoc null, so the run continues with the selected app alone.
                try
                {
                    var tplSources = page._pendingTemplateFolder;
                    if (!string.IsNullOrWhiteSpace(tplSources) && Directory.Exists(tplSources))
                    {
                        // Only the top directory is searched and only the first match is used.
                        // With several JSON files the choice follows Directory.GetFiles ordering,
                        // which is not guaranteed.
                        var jsonHit = Directory.GetFiles(tplSources, "*.json",
                            SearchOption.TopDirectoryOnly).FirstOrDefault();
                        // The extra File.Exists check means a file removed after the listing is
                        // skipped rather than read.
                        if (jsonHit != null && File.Exists(jsonHit))
                        {
                            // Case-insensitive property names and trailing commas are accepted. A
                            // file holding the JSON literal null also yields a null entry.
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

                // The merge into the template entry happens only when both sources exist. Fields
                // merged with ?? take the app's value whenever it is non-null, so an app's empty
                // string still replaces a template value. Fields tested with IsNullOrWhiteSpace
                // fall back to the template when the app's value is blank.
                if (AutoPackagePage._staticSelectedApp != null && jsonLoadedDoc != null)
                {
                    // Shared app-level fields (detection rules, scripts, requirements, assignments, logo/URLs, commands).
                    jsonLoadedDoc.RulesFormat = AutoPackagePage._staticSelectedApp.RulesFormat ?? jsonLoadedDoc.RulesFormat;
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
            
                    // Registry detection follows the same split: key path, value name and value
                    // prefer the template, while method and operator prefer the app.
                    jsonLoadedDoc.DetectionRegKeyPath = ValueOrFallback(jsonLoadedDoc.DetectionRegKeyPath, AutoPackagePage._staticSelectedApp.DetectionRegKeyPath);
                    jsonLoadedDoc.DetectionRegValueName = ValueOrFallback(jsonLoadedDoc.DetectionRegValueName, AutoPackagePage._staticSelectedApp.DetectionRegValueName);
                    jsonLoadedDoc.DetectionRegDetectionMethod = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionRegDetectionMethod, jsonLoadedDoc.DetectionRegDetectionMethod);
                    jsonLoadedDoc.DetectionRegOperator = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionRegOperator, jsonLoadedDoc.DetectionRegOperator);
                    jsonLoadedDoc.DetectionRegistryValue = ValueOrFallback(jsonLoadedDoc.DetectionRegistryValue, AutoPackagePage._staticSelectedApp.DetectionRegistryValue);
            
                    // Every MSI detection field prefers the app, the product code included. This
                    // is the reverse of capturedMsiProductCode, which prefers the template.
                    jsonLoadedDoc.DetectionMsiVersionCheck = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiVersionCheck, jsonLoadedDoc.DetectionMsiVersionCheck);
                    jsonLoadedDoc.DetectionMsiOperator = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiOperator, jsonLoadedDoc.DetectionMsiOperator);
                    jsonLoadedDoc.DetectionMsiValue = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiValue, jsonLoadedDoc.DetectionMsiValue);
                    jsonLoadedDoc.DetectionMsiProductCode = ValueOrFallback(AutoPackagePage._staticSelectedApp.DetectionMsiProductCode, jsonLoadedDoc.DetectionMsiProductCode);
            
                    // Metadata, commands, behaviour and OS requirements: a non-null app value
                    // wins, even an empty one.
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
                    // These six use a blank check, so an app whose value is empty or whitespace
                    // keeps the template's command, folder or download preference.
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
            
                    // Assignment lists are replaced whole by the app's list when it is non-null;
                    // entries from the two sources are not combined.
                    jsonLoadedDoc.AssignmentsRequired = AutoPackagePage._staticSelectedApp.AssignmentsRequired ?? jsonLoadedDoc.AssignmentsRequired;
                    jsonLoadedDoc.AssignmentsAvailable = AutoPackagePage._staticSelectedApp.AssignmentsAvailable ?? jsonLoadedDoc.AssignmentsAvailable;
                    jsonLoadedDoc.AssignmentsUninstall = AutoPackagePage._staticSelectedApp.AssignmentsUninstall ?? jsonLoadedDoc.AssignmentsUninstall;
                }
                else if (AutoPackagePage._staticSelectedApp != null)
                {
                    // With no template file, the selected app object itself becomes the working
                    // entry, not a copy. The normalisation below therefore rewrites blank fields
                    // on _staticSelectedApp itself.
                    jsonLoadedDoc = AutoPackagePage._staticSelectedApp;
                }

                // Normalise blank detection fields; on the Exe tab restore the captured MSI product code.
                if (jsonLoadedDoc != null)
                {
                    // TabExe is read with ?., so a missing tab falls to the else branch. Both
                    // branches turn null or whitespace-only file and registry fields into empty
                    // strings. They differ only in how the MSI product code is handled.
                    if (page.TabExe?.IsSelected == true)
                    {
                        // Only an empty product code is filled, so a non-blank merged value is
                        // never overwritten by the captured one.
                        if (string.IsNullOrWhiteSpace(jsonLoadedDoc.DetectionMsiProductCode) && !string.IsNullOrWhiteSpace(capturedMsiProductCode))
                            jsonLoadedDoc.DetectionMsiProductCode = capturedMsiProductCode;
            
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
                        // Outside the Exe tab the MSI product code is only normalised to an empty
                        // string; the captured value is not consulted.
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
                AutoIntuneSettings intuneCfgPreset = page._cfg.IntuneSettings;
                // The pending overrides are passed to AutoFillFromPackage as they are; this method
                // does not read them.
                var pending = AutoPackagePage._staticPendingIntuneOverrides;
            
                // The fallback works field by field. A configured IntuneAppName of only spaces
                // counts as blank, so appName is used, while a configured vendor still overrides
                // appVendor in the same run.
                string intuneAppName = !string.IsNullOrWhiteSpace(page._cfg.IntuneSettings.IntuneAppName) ? page._cfg.IntuneSettings.IntuneAppName : appName;
                string intuneAppVendor = !string.IsNullOrWhiteSpace(page._cfg.IntuneSettings.IntuneAppVendor) ? page._cfg.IntuneSettings.IntuneAppVendor : appVendor;
                string intuneAppVersion = !string.IsNullOrWhiteSpace(page._cfg.IntuneSettings.IntuneAppVersion) ? page._cfg.IntuneSettings.IntuneAppVersion : appVersion;
            
                // Always four slots. A missing entry or a null dependency becomes an empty string,
                // so this array never holds null.
                var depsFromJson2 = new[] {
                    jsonLoadedDoc?.Dependency1 ?? "", jsonLoadedDoc?.Dependency2 ?? "",
                    jsonLoadedDoc?.Dependency3 ?? "", jsonLoadedDoc?.Dependency4 ?? ""};
            
                // The four pending auto-install dependencies are passed as stored, with no
                // replacement of null, unlike depsFromJson2.
                var autoDeps = new[] {
                    AutoPackagePage._staticPendingAutoInstallDependency1, AutoPackagePage._staticPendingAutoInstallDependency2,
                    AutoPackagePage._staticPendingAutoInstallDependency3, AutoPackagePage._staticPendingAutoInstallDependency4 };
            
                // Supersedence entries follow the dependency rule: four slots, with null turned
                // into an empty string.
                var suppsFromJson2 = new[] {
                    jsonLoadedDoc?.Supersedence1 ?? "", jsonLoadedDoc?.Supersedence2 ?? "",
                    jsonLoadedDoc?.Supersedence3 ?? "", jsonLoadedDoc?.Supersedence4 ?? ""};
            
                // Paired by position with suppsFromJson2; the pending uninstall-previous-version
                // values are passed as stored.
                var autoSuperseded = new[] {
                    AutoPackagePage._staticPendingUninstallPreviousVersion1, AutoPackagePage._staticPendingUninstallPreviousVersion2,
                    AutoPackagePage._staticPendingUninstallPreviousVersion3, AutoPackagePage._staticPendingUninstallPreviousVersion4 };
            
                // A blank or missing deployment type is sent as an empty string, in addition to
                // the DeploymentType already inside jsonLoadedDoc.
                var dtFromJson2 = !string.IsNullOrWhiteSpace(jsonLoadedDoc?.DeploymentType) ? jsonLoadedDoc.DeploymentType : "";
            
                // The MSI, file and registry wants are pushed to the Publish page before it is
                // filled from the package.
                page._autoPublishPage.SetDetectionWants(page._publishDetWantMsi, page._publishDetWantFile, page._publishDetWantReg);
                // jsonLoadedDoc can be null here when there is neither a template file nor a
                // selected app. The Intune-resolved name, vendor and version are passed, not the
                // raw fields.
                page._autoPublishPage.AutoFillFromPackage(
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
                // written only when publishing is configured; SaveSettings, through Save, always
                // writes it.
                if (!prefillOnly)
                    page.WriteIntuneAppSettingsJson(packageFolder, alwaysWrite: false);
            
                // The Publish tab's Save button re-runs the settings write for this package folder.
                if (page._autoPublishPage != null)
                {
                    // Binding the method group captures this instance. The Publish page's save
                    // callback therefore keeps writing to this run's packageFolder until another
                    // run replaces it.
                    page._autoPublishPage.OnSaveRequested = SaveSettings;
                }
            
                // Prefill only: copy the merged detection fields back into the selected app.
                if (prefillOnly && jsonLoadedDoc != null && AutoPackagePage._staticSelectedApp != null)
                {
                    // The merged value wins and the app's own value is the fallback. When
                    // jsonLoadedDoc is the selected app itself (no template file), each line
                    // writes an object's field back onto that same object.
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
                    // With only a template file, the parsed entry becomes the selected app, so a
                    // later Run merges against it as the app side.
                    AutoPackagePage._staticSelectedApp = jsonLoadedDoc;
                }

                // Prefill-only stops here. _pendingAfterPublishUninstallExecute is left untouched,
                // so a later full run can still fire it.
                if (prefillOnly)
                    return;

                page.ActivateTopTab("Publish");
            
                // _autoTriggerSave is static, so a request set by one flow is consumed by
                // whichever Run reaches this point first.
                if (AutoPackagePage._autoTriggerSave && page._autoPublishPage != null)
                {
                    var saveTrigger = new DeferredPublishSave { uninstallState = uninstallState };
                    // Cleared before the delay starts, so each request schedules one save even if
                    // Run is entered again during the delay.
                    AutoPackagePage._autoTriggerSave = false;

                    saveTrigger.pg = page._autoPublishPage;
                    try
                    {
                        // Logging is best effort; a failed append is ignored and the save is still
                        // scheduled.
                        File.AppendAllText(page._logPath,
                            $"[{DateTime.Now:HH:mm:ss}] TriggerSave - PublishSettings=Yes{Environment.NewLine}");
                    }
                    catch { }

                    // Defer 500ms so AutoFillFromPackage + ActivateTopTab settle before Publish reads its fields.
                    Task.Delay(500).ContinueWith(saveTrigger.SaveOnDispatcher);
                }
                else if (!page._publishToIntuneIsTerminus)
                {
                    // With auto-save, completion is raised later by Save instead. When publishing
                    // is the terminal step, completion is not raised here at all.
                    page.RaiseAutoFlowComplete();
                }

                // Taken from the page and cleared there, so the uninstall fires at most once.
                // uninstallState already carries this prefill, which RunOnDispatcher uses to reach
                // the Dispatcher.
                uninstallState.pendingUninstall = page._pendingAfterPublishUninstallExecute;
                page._pendingAfterPublishUninstallExecute = null;
        
                if (uninstallState.pendingUninstall != null)
                {
                    try
                    {
                        File.AppendAllText(page._logPath,
                            $"[{DateTime.Now:HH:mm:ss}] Firing deferred UninstallPackage after Publish tab opened{Environment.NewLine}");
                    }
                    catch { }
        
                    // 800 ms is longer than the 500 ms save delay, so in the usual case the save
                    // is dispatched first; nothing else orders the two continuations. The
                    // continuation may run off the UI thread, which is why RunOnDispatcher
                    // marshals the action.
                    Task.Delay(800).ContinueWith(uninstallState.RunOnDispatcher);
                }
            }

            /// <summary>
            /// Bound as the Publish page's OnSaveRequested callback. Unlike the call in Run it
            /// forces the write, and a failure is shown to the user rather than rethrown.
            /// </summary>
            internal void SaveSettings()
            {
                try
                {
                    page.WriteIntuneAppSettingsJson(packageFolder, alwaysWrite: true);
                }
                catch (Exception ex)
                {
                    // Only the exception message is shown; the inner exception and the stack trace
                    // are not.
                    page.ShowValidationDialog("Auto Package - Save",
                        $"Save failed: {ex.Message}", "⛔");
                }
            }
        }

        /// <summary>Holds the deferred uninstall action and runs it on the page's dispatcher.</summary>
        private sealed class DeferredUninstall
        {
            /// <summary>
            /// Copied from the page's _pendingAfterPublishUninstallExecute after construction and
            /// before the delay is started.
            /// </summary>
            public System.Action pendingUninstall;
            /// <summary>
            /// Back-reference that lets the delayed callbacks, DeferredPublishSave included, reach
            /// the page.
            /// </summary>
            public AutoPackagePage.PublishPrefill prefill;

            /// <summary>
            /// The finished delay task is ignored. Dispatcher.Invoke runs the action synchronously
            /// on the UI thread and blocks the continuation's thread until it returns.
            /// </summary>
            internal void RunOnDispatcher(Task _)
            {
                prefill.page.Dispatcher.Invoke(pendingUninstall);
            }
        }

        /// <summary>Deferred Publish save: triggers the save, shows the completion dialog and signals flow completion.</summary>
        private sealed class DeferredPublishSave
        {
            /// <summary>
            /// The Publish page captured when the save was scheduled, so reassigning
            /// page._autoPublishPage afterwards does not redirect this save.
            /// </summary>
            public AutoPublishPage pg;
            /// <summary>
            /// Used only to reach the page through prefill; the uninstall action is not touched
            /// here.
            /// </summary>
            public AutoPackagePage.DeferredUninstall uninstallState;

            /// <summary>
            /// Matches the Action&lt;Task&gt; signature ContinueWith expects. Because the delay
            /// task is not inspected, the save always follows once the delay completes, and the
            /// calling thread waits while Save runs on the UI thread.
            /// </summary>
            internal void SaveOnDispatcher(Task _)
            {
                uninstallState.prefill.page.Dispatcher.Invoke(Save);
            }

            internal void Save()
            {
                // pg.AppName is read after this returns, so the dialog shows the name as it stands
                // after the save call.
                pg.TriggerSave();
                
                // The dialog and the completion signal are both skipped when publishing to Intune
                // is the terminal step. A failure inside the dialog is ignored, so completion is
                // still raised below.
                if (AutoShowMessageBox.Value && !uninstallState.prefill.page._publishToIntuneIsTerminus)
                {
                    try
                    {
                        AutoStatusDialog.Show(uninstallState.prefill.page, "Publish - Complete",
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
                // This is the completion held back by Run's auto-save branch; without it that
                // branch would never signal the auto flow as complete.
                if (!uninstallState.prefill.page._publishToIntuneIsTerminus)
                {
                    uninstallState.prefill.page.RaiseAutoFlowComplete();
                }
            }
       }

        /// <summary>Captured state for building a PSADT package.</summary>
        private sealed class MsiAutoPackageContext
        {
            /// <summary>
            /// Shared progress log; Report appends each timestamped line here and also to the
            /// page's event log.
            /// </summary>
            public System.Text.StringBuilder log;
            public AutoPackagePage page;
            /// <summary>
            /// When true, MsiCaptureChain builds no after-uninstall Publish navigation, and
            /// AfterInstallCapture can still prefill Publish.
            /// </summary>
            public bool doIntunewin;
            public System.Threading.CancellationToken token;
            public string templateFolder;
            /// <summary>
            /// Package root: ResolveFilesPath searches under it and ShowFinished reports it.
            /// </summary>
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
            /// <summary>
            /// Filled lazily by MsiCaptureChain.Run with CompleteFlowOnDispatcher through ??=, so a
            /// value already set here is used in place of that default.
            /// </summary>
            public Action completeFlowAction;

            /// <summary>
            /// Each message gets a local-time HH:mm:ss prefix; "Copying" logged at 09:30:00 becomes
            /// "[09:30:00] Copying".
            /// </summary>
            internal void Report(string msg)
            {
                var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
                log.AppendLine(line);
                page.AppendPkgEventLog(line);
            }

            /// <summary>
            /// Callable off the UI thread; the completion is marshalled to the page's Dispatcher
            /// and the caller waits for it.
            /// </summary>
            internal void CompleteFlowOnDispatcher() => page.Dispatcher.Invoke(CompleteFlow);

            internal void CompleteFlow() => page.RaiseAutoFlowComplete();

            /// <summary>
            /// Searches path1 recursively for the toolkit script and uses the Files folder next to
            /// the first match, creating it if missing. A script at
            /// C:\Pkg\Toolkit\Invoke-AppDeployToolkit.ps1 with path1 C:\Pkg gives
            /// C:\Pkg\Toolkit\Files.
            /// </summary>
            internal string ResolveFilesPath()
            {
                string deployScript = Directory.GetFiles(path1, "Invoke-AppDeployToolkit.ps1",
                    SearchOption.AllDirectories).FirstOrDefault();
                if (deployScript != null)
                {
                    // GetDirectoryName returns null for a root path; in that case the Files folder
                    // goes under path1 instead.
                    var filesDir = Path.Combine(Path.GetDirectoryName(deployScript) ?? path1, "Files");
                    if (!Directory.Exists(filesDir)) Directory.CreateDirectory(filesDir);
                    return filesDir;
                }
                // Without a script, path1\Files is used. CreateDirectory does nothing when the
                // folder already exists, so no existence check is needed here.
                var fallback = Path.Combine(path1, "Files");
                Directory.CreateDirectory(fallback);
                return fallback;
            }

            /// <summary>
            /// False when the template textbox is missing, empty or whitespace only.
            /// </summary>
            internal bool HasTemplateFolderText() => !string.IsNullOrWhiteSpace(page.TxtTemplateFolder?.Text?.Trim());

            /// <summary>
            /// Clears busy state through both SetBusy and the _busy field and marks the
            /// CreatePackage step Ok. It then shows the success dialog with path1, the log path and
            /// the recorded start time.
            /// </summary>
            internal void ShowFinished()
            {
                page.SetBusy(false);
                page._busy = false;
                AutoFlowStatus.Set("CreatePackage", AutoFlowStatus.State.Ok);
                page.ShowSuccessDialog(packageName, path1, page._logPath, page._createStartTime);
            }

            internal void AbortFlow() => page.AbortAutoFlow();

            /// <summary>
            /// Same busy reset as ShowFinished, without the status update or the dialog.
            /// </summary>
            internal void ClearBusy()
            {
                page.SetBusy(false);
                page._busy = false;
            }
        }

        /// <summary>Execute/Publish chain for the install and uninstall capture passes.</summary>
        private sealed class MsiCaptureChain
        {
            /// <summary>
            /// Select which Execute passes run; when both are false, Run skips Execute entirely.
            /// </summary>
            public bool captureInstall;
            public bool captureUninstall;
            /// <summary>
            /// Forwarded for the enabled passes; a disabled pass is sent as "No" instead.
            /// </summary>
            public string captureInstallVal;
            public string captureUninstallVal;
            public AutoPackagePage.MsiAutoPackageContext context;
            /// <summary>
            /// Install-capture callback cached on first use by Run.
            /// </summary>
            public System.Action afterInstallCaptureAction;

            /// <summary>
            /// Reads and clears _pendingAfterExecuteChain first, so a chain left by an earlier step
            /// is consumed here once. That chain is folded into final, called directly, or dropped
            /// when the Publish navigation takes precedence.
            /// </summary>
            internal void Run()
            {
                var prev = context.page._pendingAfterExecuteChain;
                context.page._pendingAfterExecuteChain = null;
    
                if (captureInstall || captureUninstall)
                {
                    // Searches the last created package folder recursively. Whether a match is
                    // found decides between NavigateToExecuteTab and the window fallback.
                    var executeScript = Directory.GetFiles(context.page.LastCreatedPackageFolder,
                        "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
        
                    // After the uninstall pass, open the Publish tab with the metadata captured now.
                    Action uninstallCompleteCb = null;
                    // Built only when an uninstall pass runs, Publish navigation is requested and
                    // no intunewin is made. With intunewin, any Publish prefill comes from
                    // AfterInstallCapture instead.
                    if (context.page._triggerPublishTab && !context.doIntunewin && captureUninstall)
                    {
                        // Metadata is copied into the object now, so later changes to the page's
                        // _publishCap fields do not reach OpenPublishTab. AfterInstallCapture, by
                        // contrast, reads those fields when it runs.
                        var publishNav = new MsiPublishAfterUninstall
                        {
                            chain = this,
                            capturedPkgFolder = context.page.LastCreatedPackageFolder,
                            capturedPubAppName = context.page._publishCapAppName,
                            capturedPubPublisher = context.page._publishCapPublisher,
                            capturedPubVersion = context.page._publishCapVersion,
                            capturedPubDesc = context.page._publishCapDesc,
                        };
                        uninstallCompleteCb = publishNav.OpenPublishTabOnDispatcher;
                    }
        
                    // Precedence is the Publish navigation, then the prior chain, then a cached
                    // flow-completion action. The `??=` caches CompleteFlowOnDispatcher so the same
                    // delegate is reused on later calls.
                    var final =
                        uninstallCompleteCb
                        ?? prev
                        ?? (context.completeFlowAction ??= context.CompleteFlowOnDispatcher);
        
                    // A null or empty path goes to the window fallback.
                    if (!string.IsNullOrWhiteSpace(executeScript))
                    {
                        // The install callback is cached in afterInstallCaptureAction through `??=`,
                        // so one delegate instance is reused.
                        Action installCompleteCb = captureInstall
                            ? (afterInstallCaptureAction ??= AfterInstallCaptureOnDispatcher)
                            : null;
            
                        // With install only and captureInstallVal V, this sends (V, "No") plus the
                        // install callback. With uninstall only, it sends ("No",
                        // captureUninstallVal) and a null install callback.
                        context.page.NavigateToExecuteTab(executeScript,
                            captureInstall ? captureInstallVal : "No",
                            captureUninstall ? captureUninstallVal : "No",
                            final, installCompleteCb);
                    }
                    else
                    {
                        // Fallback: invoke the main window's Execute navigation by name.
                        context.page._pendingAfterExecuteChain = final;
                        // Window.GetWindow returns null when the page is not hosted in a window.
                        // In that case no Execute navigation happens, and final stays parked in
                        // the page field.
                        var win = Window.GetWindow(context.page);
                        if (win != null)
                        {
                            // When both passes are enabled the install-then-uninstall method is
                            // chosen; otherwise the single enabled pass decides.
                            string methodName = captureInstall && captureUninstall
                                ? "NavigateToExecutePackageAndInstallThenUninstall"
                                : captureInstall
                                    ? "NavigateToExecutePackageAndInstall"
                                    : "NavigateToExecutePackageAndUninstall";
                            try
                            {
                                // Looked up by name on the window's runtime type, with the package
                                // folder as the only argument. A missing method is skipped by ?.,
                                // and any exception, including one thrown inside the method, is
                                // swallowed.
                                win.GetType().GetMethod(methodName)
                                    ?.Invoke(win, new object[] { context.page.LastCreatedPackageFolder });
                            }
                            catch (Exception) { }
                        }
                    }
                }
                else if (prev != null)
                {
                    // With no capture passes, the earlier chain runs immediately on the current
                    // thread instead of after Execute.
                    prev();
                }
                else
                {
                    // Nothing pending: completion is raised directly, without the Dispatcher hop
                    // used by CompleteFlowOnDispatcher.
                    context.page.RaiseAutoFlowComplete();
                }
            }

            /// <summary>
            /// Handed to NavigateToExecuteTab as the install callback; AfterInstallCapture then
            /// runs on the page's Dispatcher.
            /// </summary>
            internal void AfterInstallCaptureOnDispatcher() => context.page.Dispatcher.Invoke(AfterInstallCapture);

            internal void AfterInstallCapture()
            {
                // Reads the uninstall registry data for the document after the install pass and
                // before any Publish prefill.
                context.page.CaptureUninstallRegistryForDocument();
                // Publish is prefilled only when an uninstall pass follows. With
                // _triggerPublishTab set and no intunewin, OpenPublishTab's full navigation later
                // follows this prefill. With intunewin, this prefill is the chain's only Publish
                // navigation.
                if ((context.doIntunewin || context.page._triggerPublishTab) && captureUninstall)
                {
                    context.page.NavigateToPublishTab(
                        context.page.LastCreatedPackageFolder,
                        context.page._publishCapAppName,
                        context.page._publishCapPublisher,
                        context.page._publishCapVersion,
                        context.page._publishCapDesc,
                        true);
                    // Execute is made active again after the prefill, whichever tab the navigation
                    // left in front.
                    context.page.ActivateTopTab("Execute");
                }
            }
        }

        /// <summary>Navigates to the Publish tab with the captured metadata fields once the Execute pass completes.</summary>
        private sealed class MsiPublishAfterUninstall
        {
            /// <summary>
            /// Snapshot values taken in MsiCaptureChain.Run when the chain is built.
            /// </summary>
            public string capturedPkgFolder;
            public string capturedPubAppName;
            public string capturedPubPublisher;
            public string capturedPubVersion;
            public string capturedPubDesc;
            /// <summary>
            /// Route back to the page through the chain's context.
            /// </summary>
            public AutoPackagePage.MsiCaptureChain chain;

            /// <summary>
            /// Registered as the final callback of the Execute pass; Dispatcher.Invoke runs the
            /// navigation on the UI thread.
            /// </summary>
            internal void OpenPublishTabOnDispatcher() => chain.context.page.Dispatcher.Invoke(OpenPublishTab);

            internal void OpenPublishTab()
            {
                // The final argument false requests full navigation. This differs from the prefill
                // call in AfterInstallCapture, which passes true.
                chain.context.page.NavigateToPublishTab(
                    capturedPkgFolder,
                    capturedPubAppName,
                    capturedPubPublisher,
                    capturedPubVersion,
                    capturedPubDesc,
                    false);
            }
        }

        /// <summary>Installer scan pass outcome.</summary>
        private sealed partial class MsiAutoPackageRun
        {
            /// <summary>
            /// Holds the scan pass's cancellation flag next to the shared package context.
            /// </summary>
            public bool msiCancelled;
            public AutoPackagePage.MsiAutoPackageContext context;
        }
    }
}
