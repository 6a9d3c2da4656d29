using Microsoft.Win32;
using SwiftPack.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shell;
using Wpf = System.Windows;
using Forms = System.Windows.Forms;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        public AutoPackagePage()
        {
            _dataProvider = this;
            InitializeComponent();
            Loaded += OnLoaded;
        }

        // ── Instance state ──────────────────────────────────────────────
        private AutoPackageConfig _cfg = new();
        // Page that serves the local package backups and their icons (this page).
        private readonly AutoPackagePage _dataProvider;

        /// <summary>Package folder of the last Create run; MainWindow reads it for the follow-up steps.</summary>
        public string LastCreatedPackageFolder { get; set; } = "";

        private string _msiPath = "", _exePath = "", _exeUninstallPath = "", _logPath = "", _packageRootPath = "";
        private string _jsonInstallArgs = "", _lastCreatedIntunewinPath = "", _autoLogoPerAppFolder = "";

        // Values staged by the host (MainWindow / Source Download) for the next source load.
        private string _pendingTemplateFolder = "", _pendingTemplateFolderUI = "";
        private string _pendingAppName = "", _pendingAppVendor = "", _pendingAppVersion = "", _pendingCloseApps = "";
        private string _pendingUninstallPath = "", _pendingInstallArgs = "", _pendingUninstallArgs = "";
        private string _pendingMsiInstallArgs = "", _pendingMsiUninstallArgs = "";
        private string _pendingCreateIntunewin = "", _pendingPublishToIntune = "", _pendingAutoPublishAfterUninstall = "";
        private string _pendingAssignToGroup = "", _pendingDeploymentType = "", _pendingDetectionType = "";
        private string _pendingDescription = "", _pendingGroupName = "";
        private string _pendingDetTypeMSI = "", _pendingDetTypeFile = "", _pendingDetTypeRegistry = "", _pendingDetTypeScript = "";
        private string _pendingRulesFormat = "";
        private string _pendingDependency1 = "", _pendingDependency2 = "", _pendingDependency3 = "", _pendingDependency4 = "";
        private string _pendingSupersedence1 = "", _pendingSupersedence2 = "", _pendingSupersedence3 = "", _pendingSupersedence4 = "";

        // App values captured at Create time for the Publish step.
        private string _publishCapAppName = "", _publishCapPublisher = "", _publishCapVersion = "", _publishCapDesc = "";

        // Values gathered for the Document step.
        private string _docPackageLocation = "", _docIntuneJsonPath = "", _docIntunewinPath = "";
        private string _docRegDisplayName = "", _docRegPublisher = "", _docRegVersion = "", _docRegInstallLocation = "", _docRegInstallSource = "";

        private bool _busy, _creationPaused, _initialized, _documentSuppressed, _sourceFullyLoaded, _pkgViewLockApplied;
        private bool _suppressVisibilityUpdate, _suppressNameRebuild;
        private bool _triggerPublishTab, _triggerIntunewinTab, _triggeredFromSourceDownload, _appTemplateFolderEnabled;
        private bool _intunewinIsTerminus, _publishToIntuneIsTerminus, _publishActionHasDeferredUninstall;
        private bool _publishDetWantMsi, _publishDetWantFile, _publishDetWantReg;
        private int _msiLoadGen, _exeLoadGen;

        private DateTime _createStartTime;
        private CancellationTokenSource? _createCts;
        // Open (set) while the create run may proceed; reset while it is paused.
        private readonly ManualResetEventSlim _createPause = new(true);
        private System.Diagnostics.Process? _activeIntuneProc;

        private Action? _onAfterCreateComplete, _pendingAfterExecuteChain, _pendingAfterPublishUninstallExecute;
        private Action? _codicilOnAfterExecuteCallback, _codicilOnAfterInstallCallback;

        // Step pages, created on first use.
        private AutoPublishPage? _autoPublishPage;
        private AutoIntunewinPage? _autoIntunewinPage;
        private AutoExecutePage? _autoExecPage;
        private AutoDocumentPage? _autoDocumentPage;

        /// <summary>
        /// Step 3 – Creates AppSettings.json for Auto Mode using the same keys as the Manual
        /// PackagePage.SaveIntuneJson() output.
        /// Values are sourced first from AutoPublishPage (Step 2 form fields the user edited),
        /// then back-filled from the selected .intunexml app entry for anything left blank.
        /// </summary>
        /// <param name="packageFolder">Root folder of the package build output.</param>
        /// <param name="overrideName">
        ///   If supplied, overrides the Publish-page / .intunexml value for IntuneAppName.
        ///   Used by Step 1 (before Publish page values exist).
        /// </param>
        /// <param name="overrideVendor">
        ///   If supplied, overrides the Publish-page / .intunexml value for IntuneAppVendor.
        /// </param>
        /// <param name="overrideVersion">
        ///   If supplied, overrides the Publish-page / .intunexml value for IntuneAppVersion.
        ///   Used by Step 2 (version may come from an MSI or file detection rule).
        /// </param>
        public void WriteIntuneAppSettingsJson(string packageFolder,
                                               string? overrideName = null,
                                               string? overrideVendor = null,
                                               string? overrideVersion = null,
                                               string? intunewinPath = null,
                                               bool alwaysWrite = false)
        {
            try
            {
                // Nothing is written, and no error is raised, when the package folder is blank or
                // does not exist.
                if (string.IsNullOrWhiteSpace(packageFolder) || !Directory.Exists(packageFolder))
                    return;
                // Only write AppSettingsJson if PublishToIntune == Yes, or always when called from Step 4
                if (!alwaysWrite)
                {
                    // Any one of the three sources set to publish is enough to write the file.
                    // Comparisons are exact and case-sensitive, so "yes" in the entry does not
                    // count.
                    bool publishToIntune = _cfg?.PublishToIntune == true
                        || _staticSelectedApp?.PublishToIntune == "Yes"
                        || _staticSelectedApp?.PublishSettings == "Yes"; // legacy fallback
                    if (!publishToIntune) return;
                }
                // The JSON goes under an "Intune" folder of the resolved output base, named after
                // the last segment of the package folder. A trailing separator is trimmed first,
                // since otherwise GetFileName would return "".
                var baseFolder = ResolveOutputBase(packageFolder);
                var intuneFolder = Path.Combine(baseFolder, "Intune");
                if (!Directory.Exists(intuneFolder)) Directory.CreateDirectory(intuneFolder);
                var folderName = Path.GetFileName(packageFolder.TrimEnd(Path.DirectorySeparatorChar));
                var jsonPath = Path.Combine(intuneFolder, folderName + ".json");

                // ── Step 2 form fields (user may have edited them) ─────────
                var pub = _autoPublishPage;
                // .intunexml entry
                var xml = _staticSelectedApp;

                // Detection rules from Step 2 form
                var rules    = pub?.DetectionRules ?? new List<AutoDetectionRule>();
                // Only the first rule of each type is used; further rules of the same type are
                // ignored when writing the file.
                var msiRule  = rules.FirstOrDefault(r => r.RuleType == "MSI");
                var fileRule = rules.FirstOrDefault(r => r.RuleType == "File");
                var regRule  = rules.FirstOrDefault(r => r.RuleType == "Registry");

                // ── "first non-empty" helper: UI → .intunexml ──────────────
                // Returns the first non-null/non-whitespace value among the candidates.
                static string F(params string?[] vals)
                    => vals.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

                // ── Build dictionary with identical keys to Manual Package Page ──
                var data = new Dictionary<string, object>
                {
                    // ── App info ──────────────────────────────────────────
                    // Sources: Step 1 override (if given) → Publish page → .intunexml
                    ["IntuneAppName"]    = F(overrideName ?? pub?.AppName,       xml?.IntuneAppName),
                    ["IntuneAppVendor"]  = F(overrideVendor ?? pub?.AppVendor,   xml?.IntuneAppVendor),
                    ["IntuneAppVersion"] = F(overrideVersion ?? pub?.AppVersion, xml?.IntuneAppVersion),
                    ["IntuneCategory"]   = F(pub?.Category,                     xml?.IntuneCategory),
                    ["FeaturedApp"]      = F(pub?.FeaturedApp,                  xml?.FeaturedApp),
                    ["Description"]      = F(pub?.Description,                  xml?.Description),
                    ["Developer"]        = F(pub?.Developer,                    xml?.Developer),
                    ["Owner"]            = F(pub?.Owner,                        xml?.Owner),
                    ["InformationURL"]   = F(pub?.InformationURL,               xml?.InformationURL),
                    ["PrivacyURL"]       = F(pub?.PrivacyURL,                   xml?.PrivacyURL),
                    ["Notes"]            = F(pub?.Notes,                        xml?.Notes),
                    ["Logo"]             = F(pub?.IconPath,                     xml?.Logo),

                    // ── Install / Uninstall ───────────────────────────────
                    ["InstallCommand"]         = IntuneAppSettingsJson.Base64Encode(F(pub?.InstallCmd,              xml?.InstallCommand)),
                    ["UninstallCommand"]       = IntuneAppSettingsJson.Base64Encode(F(pub?.UninstallCmd,            xml?.UninstallCommand)),
                    ["AllowAvailableUninstall"]= F(pub?.AllowAvailableUninstall,              xml?.AllowAvailableUninstall),
                    ["InstallBehavior"]        = F(pub?.InstallBehavior,                      xml?.InstallBehavior),
                    ["InstallationTime"]       = F(pub?.InstallationTime,                     xml?.InstallationTime),
                    ["DeviceRestartBehaviour"] = F(pub?.DeviceRestartBehavior,                xml?.DeviceRestartBehaviour),
                    ["MinimumOperatingSystem"] = F(pub?.MinimumOperatingSystem,               xml?.MinimumOperatingSystem),
                    ["OperatingSystemArchitecture"] = F(pub?.OperatingSystemArchitecture,     xml?.OperatingSystemArchitecture),
                    // Note: RequiredDiskSpaceMB and RequiredMemoryMB are intentionally NOT written
                    // to Intune JSON — same as Manual mode.

                    // ── Detection rules ───────────────────────────────────
                    ["RulesFormat"]                = F(pub?.RulesFormat, xml?.RulesFormat),

                    ["DetectionTypeMSI"]           = msiRule != null ? "Yes" : "No",
                    ["DetectionTypeFile"]          = fileRule != null ? "Yes" : xml?.DetectionTypeFile ?? "No",
                    ["DetectionTypeRegistry"]      = regRule != null ? "Yes" : xml?.DetectionTypeRegistry ?? "No",

                    // MSI detection
                    ["DetectionMsiProductCode"]    = msiRule?.MsiProductCode ?? xml?.DetectionMsiProductCode ?? "",
                    ["DetectionMsiVersionCheck"]   = msiRule != null ? (msiRule.MsiCheck.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No") : xml?.DetectionMsiVersionCheck ?? "",
                    ["DetectionMsiOperator"]       = msiRule != null && msiRule.MsiCheck.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? msiRule.MsiOperator : "",
                    ["DetectionMsiValue"]          = msiRule != null && msiRule.MsiCheck.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? msiRule.MsiVersion : "",

                    // File detection
                    ["DetectionFileFolderPath"]    = fileRule?.FilePath        ?? xml?.DetectionFileFolderPath ?? "",
                    ["DetectionFileFileName"]      = fileRule?.FileName        ?? xml?.DetectionFileFileName ?? "",
                    ["DetectionFileDetectionMethod"]= fileRule?.FileCheck      ?? xml?.DetectionFileDetectionMethod ?? "",
                    ["DetectionFileOperator"]      = fileRule != null && !AutoPublishPage.FileMethodIsExistence(fileRule.FileCheck) ? fileRule.FileOperator : "",
                    ["DetectionFileValue"]         = fileRule != null
                                                      && !AutoPublishPage.FileMethodIsExistence(fileRule.FileCheck)
                                                      && !(fileRule.FileCheck ?? "").StartsWith("Date", StringComparison.OrdinalIgnoreCase)
                                                      ? fileRule.FileValue : "",
                    // ↓ Write date/time directly from Step 2's dedicated properties (same pattern as Step 1 app fields)
                    ["DetectionFileDateValue"]     = !string.IsNullOrWhiteSpace(pub?.DetectionFileDateValue) ? pub.DetectionFileDateValue : xml?.DetectionFileDateValue ?? "",
                    ["DetectionFileTimeValue"]     = !string.IsNullOrWhiteSpace(pub?.DetectionFileTimeValue) ? pub.DetectionFileTimeValue : xml?.DetectionFileTimeValue ?? "",
                    ["DetectionFileSizeValue"]     = fileRule != null && (fileRule.FileCheck ?? "").Equals("Size in MB", StringComparison.OrdinalIgnoreCase)
                                                      ? (!string.IsNullOrWhiteSpace(pub?.DetectionFileSizeValue) ? pub.DetectionFileSizeValue : fileRule.FileValue)
                                                      : xml?.DetectionFileSizeValue ?? "",
                    ["DetectionFileDateUtc"]       = IntuneAppSettingsJson.DetectionFileDateUtc(
                                                          fileRule?.FileCheck ?? xml?.DetectionFileDetectionMethod ?? "",
                                                          !string.IsNullOrWhiteSpace(pub?.DetectionFileDateValue) ? pub.DetectionFileDateValue : xml?.DetectionFileDateValue ?? "",
                                                          !string.IsNullOrWhiteSpace(pub?.DetectionFileTimeValue) ? pub.DetectionFileTimeValue : xml?.DetectionFileTimeValue ?? ""),
                    ["DetectionFile32Bit"]         = fileRule != null ? (fileRule.File32Bit ? "Yes" : "No") : xml?.DetectionFile32Bit ?? "",

                    // Registry detection
                    ["DetectionRegKeyPath"]        = regRule?.RegKeyPath       ?? xml?.DetectionRegKeyPath ?? "",
                    ["DetectionRegValueName"]      = regRule != null && !AutoPublishPage.RegMethodIsKeyLevel(regRule.RegCheck) ? regRule.RegValue : "",
                    ["DetectionRegDetectionMethod"]= regRule?.RegCheck         ?? xml?.DetectionRegDetectionMethod ?? "",
                    ["DetectionRegOperator"]       = regRule != null && AutoPublishPage.RegShowsOperatorAndValue(regRule.RegCheck, regRule.RegValue) ? regRule.RegOperator : "",
                    ["DetectionRegistryValue"]     = regRule != null && AutoPublishPage.RegShowsOperatorAndValue(regRule.RegCheck, regRule.RegValue) ? regRule.RegValueData : "",
                    ["DetectionReg32Bit"]           = regRule != null ? (regRule.Reg32Bit ? "Yes" : "No") : xml?.DetectionReg32Bit ?? "",

                    // Script detection — from Step 2 Browse fields
                    ["DetectionScriptFile"]        = pub?.DetectionScriptFile ?? xml?.DetectionScriptFile ?? "",
                    ["DetectionScriptEnforceSignatureCheck"] = pub != null ? (pub.DetectionScriptEnforceSignature ? "Yes" : "No") : xml?.DetectionScriptEnforceSignatureCheck ?? "",
                    ["DetectionScriptRunAs32Bit"]  = pub != null ? (pub.DetectionScriptRunAs32Bit ? "Yes" : "No") : xml?.DetectionScriptRunAs32Bit ?? "",

                    // ── Deployment & assignment ───────────────────────────
                    ["DeploymentType"]             = F(pub?.DeploymentType,    xml?.DeploymentType),
                    // AssignmentsAvailable and AppOwnerEmail: sourced from .intunexml entry
                    // for this app; picker is user-editable, so fall back to the entry value.
                    ["AssignmentsAvailable"]       = xml?.AssignmentsAvailable ?? "",
                    ["AppOwnerEmail"]              = xml?.AppOwnerEmail        ?? "",
                    // SendMailToAppOwner + MailSubject + MailBody: sourced from .intunexml entry
                    ["SendMailToAppOwner"]         = string.IsNullOrWhiteSpace(xml?.SendMailToAppOwner) ? "No" : xml.SendMailToAppOwner,
                    ["MailSubject"]                = xml?.MailSubject          ?? "",
                    ["MailBody"]                   = xml?.MailBody             ?? "",

                    // ── Supersedence ──────────────────────────────────────
                    ["AddSupersedenceAutomatically"] = string.IsNullOrWhiteSpace(xml?.AddSupersedenceAutomatically)
                                                          ? "Yes" : xml.AddSupersedenceAutomatically,

                    ["IntunewinFilePath"] = intunewinPath ?? pub?.IntunewinFilePath ?? ""
                };

                // ── Dependencies — from .intunexml entry ──────
                if (xml?.Dependencies != null)
                {
                    // Key numbering follows the list position, not the count of written entries.
                    // Skipped blank entries leave gaps: if entry 2 is blank, keys jump from ...1
                    // to ...3.
                    for (int i = 0; i < xml.Dependencies.Count; i++)
                    {
                        var dep = xml.Dependencies[i];
                        // An entry is skipped only when both name and ID are blank; one of them is
                        // enough to write all three keys.
                        if (string.IsNullOrWhiteSpace(dep.AppName) && string.IsNullOrWhiteSpace(dep.AppID))
                            continue;
                        data[$"DependencyAppName{i + 1}"]   = dep.AppName   ?? "";
                        data[$"DependencyAppID{i + 1}"]     = dep.AppID     ?? "";
                        data[$"DependencyAutoInstall{i + 1}"]= string.IsNullOrWhiteSpace(dep.AutoInstall) ? "No" : dep.AutoInstall;
                    }
                }

                // ── Supersedences — from .intunexml entry ──────
                if (xml?.Supersedences != null)
                {
                    // Numbering works as for dependencies: list positions, with gaps where blank
                    // entries are skipped.
                    for (int i = 0; i < xml.Supersedences.Count; i++)
                    {
                        var sup = xml.Supersedences[i];
                        if (string.IsNullOrWhiteSpace(sup.AppName) && string.IsNullOrWhiteSpace(sup.AppID))
                            continue;
                        data[$"SupersedenceAppName{i + 1}"]               = sup.AppName               ?? "";
                        data[$"SupersedenceAppID{i + 1}"]                 = sup.AppID                 ?? "";
                        data[$"SupersedenceUninstallPreviousVersion{i + 1}"]= string.IsNullOrWhiteSpace(sup.UninstallPreviousVersion) ? "No" : sup.UninstallPreviousVersion;
                    }
                }

                IntuneAppSettingsJson.Write(jsonPath, data);
                // These document paths and the status are set only after the write succeeds; any
                // exception earlier skips them through the silent catch.
                _docIntuneJsonPath = jsonPath; // set document path now that file is written
                if (!string.IsNullOrWhiteSpace(intunewinPath)) _docIntunewinPath = intunewinPath;
                // Clearing the suppression flag lets the Document tab auto-navigate again for this
                // newly written content.
                _documentSuppressed = false; // new content — allow auto-navigation to Document tab
                AutoFlowStatus.Set("PublishSettings", AutoFlowStatus.State.Ok);
            }
            catch { /* non-critical — build is still usable without the settings file */ }
        }


        /// <summary>
        /// Navigates to the Publish Settings tab after Step 1 completes.
        /// Pre-fills App Information fields from the package folder and the selected app.
        /// </summary>
        public void NavigateToPublishTab(string packageFolder,
                                         string appName     = "",
                                         string appVendor   = "",
                                         string appVersion  = "",
                                         string description = "",
                                         bool   prefillOnly = false)
        {
            // The method can be called from background threads; it re-enters itself on the UI
            // thread with the same arguments, because it touches frames and page controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => NavigateToPublishTab(
                    packageFolder, appName, appVendor, appVersion, description, prefillOnly));
                return;
            }

            // Lazy-load AutoPublishPage if not yet loaded
            if (FramePublish.Content == null && !prefillOnly)
            {
                // Create page instance (fast, non-blocking), with its context and publish callback
                EnsureAutoPublishPageLoaded();
                // The page is navigated into the frame only on first use and not in prefill-only
                // mode. The prefill below still runs whenever the page instance already exists.
                FramePublish.Navigate(_autoPublishPage);
            }

            // Pre-fill only — skip navigation (used after Step 5)
            if (_autoPublishPage != null)
            {
                    // Look up the Intune app entry by name to get its stored field values
                    var ml         = SwiftPack.Services.MainWindowViewModel.Instance.MainWindow;
                    // With an empty name no lookup is done, so the prefill treats the app as new.
                    // The match on IntuneAppName is case-insensitive, and the first match wins.
                    var xmlEntry   = appName.Length > 0
                        ? ml?.IntuneAppList?.FirstOrDefault(a =>
                            a.IntuneAppName?.Equals(appName, StringComparison.OrdinalIgnoreCase) == true)
                        : null;

                    var prefillData = new AutoPublishPage.AutoPrefillData
                    {
                        AppName             = appName,
                        AppVendor           = appVendor,
                        AppVersion          = appVersion,
                        PackageFolder       = packageFolder,
                        Description         = description,
                        ProductCode         = ExtractProductCode(xmlEntry?.InstallCommand ?? ""),
                        // Install / Uninstall commands
                        InstallCmdEncoded   = xmlEntry?.InstallCommand    ?? "",
                        UninstallCmdEncoded = xmlEntry?.UninstallCommand  ?? "",
                        UninstallSource     = xmlEntry?.UninstallCommand ?? "",
                        // Intune metadata
                        Category            = xmlEntry?.IntuneCategory              ?? "",
                        FeaturedApp         = xmlEntry?.FeaturedApp                 ?? "",
                        Developer           = xmlEntry?.Developer                   ?? "",
                        Owner               = xmlEntry?.Owner                       ?? "",
                        InformationURL      = xmlEntry?.InformationURL              ?? "",
                        PrivacyURL          = xmlEntry?.PrivacyURL                  ?? "",
                        Notes               = xmlEntry?.Notes                       ?? "",
                        // App type / install behaviour
                        AllowAvailableUninstall = xmlEntry?.AllowAvailableUninstall ?? "",
                        DeploymentType          = xmlEntry?.DeploymentType          ?? "",
                        InstallBehavior         = xmlEntry?.InstallBehavior         ?? "",
                        // Requirements
                        IsNewApp                = xmlEntry == null, // new app if no matching XML entry
                        MinimumOperatingSystem  = xmlEntry?.MinimumOperatingSystem  ?? "",
                        OperatingSystemArchitecture = xmlEntry?.OperatingSystemArchitecture ?? "",
                        RequiredDiskSpaceMB     = xmlEntry?.RequiredDiskSpaceMB         ?? "",
                        RequiredMemoryMB        = xmlEntry?.RequiredMemoryMB            ?? "",
                        // Program settings
                        InstallationTime        = xmlEntry?.InstallationTime           ?? "",
                        DeviceRestartBehavior   = xmlEntry?.DeviceRestartBehaviour      ?? "",
                        // Detection Rules
                        RulesFormat             = xmlEntry?.RulesFormat ?? "Manually configure detection rules",

                        // MSI rule
                        DetectionTypeMSI        = xmlEntry?.DetectionTypeMSI            ?? "",
                        MsiProductCode          = xmlEntry?.DetectionMsiProductCode     ?? "",
                        MsiCheck                = xmlEntry?.DetectionMsiVersionCheck    ?? "",
                        MsiOperator             = xmlEntry?.DetectionMsiOperator        ?? "",
                        MsiVersion              = xmlEntry?.DetectionMsiValue           ?? "",

                        // File rule
                        DetectionTypeFile       = xmlEntry?.DetectionTypeFile           ?? "",
                        FilePath                = xmlEntry?.DetectionFileFolderPath     ?? "",
                        FileName                = xmlEntry?.DetectionFileFileName       ?? "",
                        FileCheck               = xmlEntry?.DetectionFileDetectionMethod ?? "",
                        FileOperator            = xmlEntry?.DetectionFileOperator       ?? "",
                        FileValue               = xmlEntry?.DetectionFileValue          ?? "",
                        // Restore parsed time/date fields directly from saved values
                        FileTimeValue           = xmlEntry?.DetectionFileTimeValue      ?? "",
                        FileDateValue           = xmlEntry?.DetectionFileDateValue      ?? "",
                        FileSizeValue           = xmlEntry?.DetectionFileSizeValue      ?? "",
                        Is32BitFile             = xmlEntry?.DetectionFile32Bit          ?? "",

                        // Registry rule
                        DetectionTypeRegistry   = xmlEntry?.DetectionTypeRegistry       ?? "",
                        RegKeyPath              = xmlEntry?.DetectionRegKeyPath         ?? "",
                        RegValueName            = xmlEntry?.DetectionRegValueName       ?? "",
                        RegCheck                = xmlEntry?.DetectionRegDetectionMethod ?? "",
                        RegOperator             = xmlEntry?.DetectionRegOperator        ?? "",
                        RegValue                = xmlEntry?.DetectionRegistryValue      ?? "",
                        Is32BitReg              = xmlEntry?.DetectionReg32Bit           ?? "",

                        // Script rule
                        DetectionTypeScript     = xmlEntry?.DetectionTypeScript         ?? "",
                        DetectScriptFile        = xmlEntry?.DetectionScriptFile         ?? "",
                        EnforceSignatureCheck   = xmlEntry?.DetectionScriptEnforceSignatureCheck ?? "",
                        DetectionScriptRunAs32Bit = xmlEntry?.DetectionScriptRunAs32Bit ?? "",

                        // Dependencies
                        Dependencies = xmlEntry?.Dependencies?
                            .Where(d => !string.IsNullOrWhiteSpace(d.AppName) || !string.IsNullOrWhiteSpace(d.AppID))
                            .Select(d => new DependencyItem
                            {
                                AppName     = d.AppName,
                                AppID       = d.AppID,
                                AutoInstall = d.AutoInstall
                            }).ToList() ?? new List<DependencyItem>(),

                        // Supersedences
                        Supersedences = xmlEntry?.Supersedences?
                            .Where(s => !string.IsNullOrWhiteSpace(s.AppName) || !string.IsNullOrWhiteSpace(s.AppID))
                            .Select(s => new SupersedenceItem
                            {
                                AppName                  = s.AppName,
                                AppID                    = s.AppID,
                                UninstallPreviousVersion = s.UninstallPreviousVersion
                            }).ToList() ?? new List<SupersedenceItem>(),

                        // Assignments & notifications
                        AssignmentsAvailable = xmlEntry?.AssignmentsAvailable ?? "",
                        AppOwnerEmail        = xmlEntry?.AppOwnerEmail        ?? "",
                        SendMailToAppOwner   = xmlEntry?.SendMailToAppOwner   ?? "",
                        MailSubject          = xmlEntry?.MailSubject          ?? "",
                        MailBody             = xmlEntry?.MailBody             ?? ""
                    };

                    // Restore icon path so the right panel hero and ListBox item show the correct icon.
                    if (xmlEntry?.Logo is { Length: > 0 } savedLogo && File.Exists(savedLogo))
                    {
                        // The saved logo is restored only if the file still exists on disk. A
                        // missing file leaves both icon paths at their defaults.
                        prefillData.ExistingIconPath = savedLogo;
                        // Also populate PkgLogoPath — BuildAndClosePage prefers this over
                        // ExistingIconPath when setting CurrentLogoPath on the PackageItem,
                        // which drives the hero icon and the ListBox item icon alike.
                        if (string.IsNullOrWhiteSpace(prefillData.PkgLogoPath))
                            prefillData.PkgLogoPath = savedLogo;
                    }

                    // Prefill must run before the uninstaller rescan, because the rescan selects
                    // its candidate against the uninstall source that Prefill sets.
                    _autoPublishPage.Prefill(prefillData);

                    // Re-scan the Package folder so the ExePickerCombo is populated with all
                    // npackd-*.exe candidates, then auto-select the one matching the configured
                    // UninstallCommand (e.g. npackd-remove…) so Uninstall Source is correct.
                    // Prefill() already set UninstallCmdEncoded into UninstallSourceText,
                    // but the picker was empty at that point because ScanUninstallerCandidates
                    // had not been called yet.
                    _autoPublishPage.RefreshAndAutoSelectUninstaller();

                    // ── Network-share icon: UI-thread fallback ─────────────────────────────
                    // If _iconDownloadedFilePath is still null by the time we reach here
                    // (background ZIP download did not run or finish), attempt the download
                    // now so PrefillFromDataProvider starts from a non-null starting point.
                    if (_autoPublishPage.IconPath == null)
                    {
                        // Any failure while locating or downloading the icon is swallowed, leaving
                        // the icon unset rather than aborting the prefill.
                        try
                        {
                            var localDir   = _dataProvider.GetLocalBackupPath();
                            var folderName = Path.GetFileName(packageFolder.TrimEnd(Path.DirectorySeparatorChar));
                            if (!string.IsNullOrWhiteSpace(localDir) && !string.IsNullOrWhiteSpace(folderName))
                            {
                                var allZips = Directory.GetFiles(localDir, "*.zip");
                                var exactZip = System.IO.Path.Combine(localDir, folderName + ".zip");
                                // An exact "<folder>.zip" path is preferred; otherwise a
                                // case-insensitive name match among the listed zips is used.
                                var matchingZip = File.Exists(exactZip)
                                    ? exactZip
                                    : allZips.FirstOrDefault(z => Path.GetFileNameWithoutExtension(z)
                                                                     .Equals(folderName, StringComparison.OrdinalIgnoreCase));
                                // The fallback matches a zip whose name is a prefix of the folder
                                // name followed by an underscore. For example, folder "App_1.2"
                                // matches "App.zip" but not "Ap.zip" or "App1.zip". The shortest
                                // path is taken when several zips match.
                                if (matchingZip == null)
                                    matchingZip = allZips
                                        .Select(z => (Path: z, Name: Path.GetFileNameWithoutExtension(z)))
                                        .Where(x => folderName.Length > x.Name.Length &&
                                                    folderName.StartsWith(x.Name, StringComparison.OrdinalIgnoreCase) &&
                                                    folderName[x.Name.Length] == '_')
                                        .OrderBy(x => x.Path.Length)
                                        .Select(x => (string?)x.Path)
                                        .FirstOrDefault();

                                if (matchingZip != null)
                                {
                                    // On macOS the page's own download method is used; on every
                                    // other platform the data provider's method is used.
                                    var iconFilePath = System.Runtime.InteropServices.RuntimeInformation
                                        .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)
                                        ? DownloadIconFromNetworkShare(matchingZip)
                                        : _dataProvider.DownloadIconFromNetworkShare(matchingZip);

                                    if (!string.IsNullOrWhiteSpace(iconFilePath))
                                        _autoPublishPage.PrefillFromDataProvider(iconFilePath);
                                }
                            }
                        }
                        catch { /* non-fatal */ }
                    }

                    // Reload documentation for the newly selected app entry
                    _autoPublishPage.LoadDocumentation();
            }

            // Template-JSON merge, package fill, settings JSON, then the flow's own steps
            // (tab switch, auto-save, completion, deferred uninstall).
            new PublishPrefill
            {
                page = this, packageFolder = packageFolder, appName = appName, appVendor = appVendor,
                appVersion = appVersion, description = description, prefillOnly = prefillOnly,
            }.Run();
        }

        // The MSI ProductCode ({GUID}) named in an install command, or "".
        private static string ExtractProductCode(string command)
        {
            var m = System.Text.RegularExpressions.Regex.Match(command ?? "", @"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}");
            return m.Success ? m.Value.ToUpperInvariant() : "";
        }

        // Folder holding the local package backups (<package folder>.zip): the package output folder.
        private string GetLocalBackupPath() => _cfg.ResolvedPackageOutputFolder;

        /// <summary>
        /// Extracts the icon (Icon.png first, else the first .png/.ico/.jpg) from a package backup
        /// zip into the temp folder and returns its path, or null when the zip holds none.
        /// </summary>
        private string? DownloadIconFromNetworkShare(string zipPath)
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
            var icon = zip.Entries.FirstOrDefault(en => en.Name.Equals("Icon.png", StringComparison.OrdinalIgnoreCase))
                ?? zip.Entries.FirstOrDefault(en => new[] { ".png", ".ico", ".jpg" }.Contains(Path.GetExtension(en.Name), StringComparer.OrdinalIgnoreCase));
            if (icon == null) return null;
            var dir = Path.Combine(Path.GetTempPath(), "SwiftPack_Icons", Path.GetFileNameWithoutExtension(zipPath));
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, icon.Name);
            System.IO.Compression.ZipFileExtensions.ExtractToFile(icon, target, true);
            return target;
        }

        // ══════════════════════════════════════════════════════════════════
        // TAB NAVIGATION — Top-Level Tabs
        // ══════════════════════════════════════════════════════════════════

        /// <summary>
        /// Activates one of the top-level tabs: "Download", "Package", "Execute",
        /// "Intunewin", "Publish" or "Document".
        /// Updates content visibility, indicator colours, and text colours together.
        /// </summary>
        public void ActivateTopTab(string activeTab)
        {
            // Tab names are compared case-sensitively. An unknown name hides every frame and marks
            // no tab active.
            bool isPackage   = activeTab == "Package";
            bool isExecute   = activeTab == "Execute";
            bool isDownload  = activeTab == "Download";
            bool isIntunewin = activeTab == "Intunewin";
            bool isPublish   = activeTab == "Publish";
            bool isDocument  = activeTab == "Document";

            // Toggle content frames — each tab has its own dedicated Frame
            if (FrameDownload  != null) FrameDownload.Visibility  = isDownload  ? Visibility.Visible : Visibility.Collapsed;
            // The Package tab has no frame; its content card and toolbar card are toggled
            // together.
            if (PkgContentCard != null) PkgContentCard.Visibility = isPackage   ? Visibility.Visible : Visibility.Collapsed;
            if (PkgToolbarCard    != null) PkgToolbarCard.Visibility   = isPackage   ? Visibility.Visible : Visibility.Collapsed;
            if (FrameExecute   != null) FrameExecute.Visibility   = isExecute   ? Visibility.Visible : Visibility.Collapsed;
            if (FrameIntunewin != null) FrameIntunewin.Visibility = isIntunewin ? Visibility.Visible : Visibility.Collapsed;
            if (FramePublish   != null) FramePublish.Visibility   = isPublish   ? Visibility.Visible : Visibility.Collapsed;
            if (FrameDocument  != null) FrameDocument.Visibility  = isDocument  ? Visibility.Visible : Visibility.Collapsed;

            // Lazy-load each tab's page the first time it is opened
            if (isExecute) EnsureAutoExecPageLoaded();
            // Pages load lazily only for the tab being opened; the Document tab also refreshes its
            // content on every activation.
            if (isPublish) EnsureAutoPublishPageLoaded();
            if (isDocument) { EnsureAutoDocumentPageLoaded(); RefreshDocumentTab(); }

            // Indicator colours
            var accentBrush  = TryFindResource("AccentBlueBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.CornflowerBlue;
            // A fresh transparent brush is created on each call and used for every inactive
            // indicator.
            var transparent  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            System.Windows.Media.Brush activeTextBrush = System.Windows.Media.Brushes.White;
            var mutedBrush   = TryFindResource("TextSecondaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

            // Helper: set colours on the text blocks inside a tab button's StackPanel
            void SetTabColors(System.Windows.Controls.Button? btn, bool isActive)
            {
                // Only buttons whose content is a StackPanel get recoloured; only direct TextBlock
                // children are changed, not nested ones.
                if (btn?.Content is System.Windows.Controls.StackPanel sp)
                    foreach (var tb in sp.Children.OfType<System.Windows.Controls.TextBlock>())
                        tb.Foreground = isActive ? activeTextBrush : mutedBrush;
            }

            if (TabDownloadIndicator  != null) TabDownloadIndicator.Background  = isDownload  ? accentBrush : transparent;
            if (TabPackageIndicator   != null) TabPackageIndicator.Background   = isPackage   ? accentBrush : transparent;
            if (TabExecuteIndicator   != null) TabExecuteIndicator.Background   = isExecute   ? accentBrush : transparent;
            if (TabIntunewinIndicator != null) TabIntunewinIndicator.Background = isIntunewin ? accentBrush : transparent;
            if (TabPublishIndicator   != null) TabPublishIndicator.Background   = isPublish   ? accentBrush : transparent;
            if (TabDocumentIndicator  != null) TabDocumentIndicator.Background  = isDocument  ? accentBrush : transparent;

            SetTabColors(BtnTabDownload,  isDownload);
            SetTabColors(BtnTabPackage,   isPackage);
            if (BtnTabExecute   != null) SetTabColors(BtnTabExecute,   isExecute);
            if (BtnTabIntunewin != null) SetTabColors(BtnTabIntunewin, isIntunewin);
            if (BtnTabPublish   != null) SetTabColors(BtnTabPublish,   isPublish);
            if (BtnTabDocument  != null) SetTabColors(BtnTabDocument,  isDocument);
        }

        // Step tab buttons.
        private void BtnTabDownload_Click(object sender, RoutedEventArgs e)  => ActivateTopTab("Download");
        private void BtnTabPackage_Click(object sender, RoutedEventArgs e)   => ActivateTopTab("Package");
        private void BtnTabExecute_Click(object sender, RoutedEventArgs e)   => ActivateTopTab("Execute");
        private void BtnTabIntunewin_Click(object sender, RoutedEventArgs e) => ActivateTopTab("Intunewin");
        private void BtnTabPublish_Click(object sender, RoutedEventArgs e)   => ActivateTopTab("Publish");
        private void BtnTabDocument_Click(object sender, RoutedEventArgs e)  => ActivateTopTab("Document");

        private void SwitchToPackageTab() => ActivateTopTab("Package");

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Handlers are removed before being added because Loaded can fire more than once, for
            // example when the page is navigated back into view. Without this, each click would
            // run its handler repeatedly.
            BtnCreate.Click -= BtnCreate_Click;
            BtnCreate.Click += BtnCreate_Click;
            BtnClearAll.Click -= BtnClearAll_Click;
            BtnClearAll.Click += BtnClearAll_Click;
            BtnRefresh.Click -= BtnRefresh_Click;
            BtnRefresh.Click += BtnRefresh_Click;
            BtnCancel.Click -= BtnCancel_Click;
            BtnCancel.Click += BtnCancel_Click;
            ApplyPackageViewLock();
            if (!_initialized)
            {
                // Config loading and the download page creation happen only on the first load;
                // later loads skip straight to tab activation.
                MainTabControl.SelectedIndex = 0;
                LoadConfig();
                ApplyConfigDefaults();
                // Auto-navigate SourceDownloadPage into its Frame at startup (lazy-loaded)
                if (FrameDownload?.Content == null)
                {
                    try
                    {
                        // The type is found by its full name first. If that fails, every loaded
                        // assembly is scanned by short name, and assemblies whose types cannot be
                        // enumerated are skipped.
                        var downloadType = Type.GetType("SwiftPack.Views.SourceDownloadPage")
                            ?? AppDomain.CurrentDomain.GetAssemblies()
                                .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                                .FirstOrDefault(t => t.Name == "SourceDownloadPage");
                        if (downloadType != null)
                        {
                            var page = Activator.CreateInstance(downloadType);
                            FrameDownload?.Navigate(page);
                        }
                    }
                    catch (Exception) { }
                }

                // The flag is set even if creating the download page failed, so that step is not
                // retried on later loads.
                _initialized = true;
            }
            // Every load, not just the first, resets the view to the Download tab.
            ActivateTopTab("Download"); // always open on the Download Source tab

            // Lazy-load IntunewinPage.
            // BeginInvoke at DispatcherPriority.Loaded ensures it fires after the tab is fully set up.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() => EnsureIntunewinPageLoaded()));

            // Attach the caret fix to all TextBoxes for standard text-editor drag behaviour.
            AttachCaretHandlerToAllTextBoxes(this);

            // Collapse stray selections on clicks outside the focused TextBox.
            // We remove first to prevent double-registration if OnLoaded also fires.
            PreviewMouseLeftButtonDown -= Page_PreviewMouseLeftButtonDown;
            PreviewMouseLeftButtonDown += Page_PreviewMouseLeftButtonDown;

            // Re-attach caret-fix whenever the user switches tabs.
            MainTabControl.SelectionChanged -= MainTabControl_SelectionChanged;
            MainTabControl.SelectionChanged += MainTabControl_SelectionChanged;

            // Defer panel visibility update to ensure all pages are fully loaded
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() => UpdatePanelVisibility()));

            // DEFERRED: Caret-fix second pass after the first render
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
            {
                // This second pass at Background priority reaches TextBoxes that only exist after
                // the first render.
                AttachCaretHandlerToAllTextBoxes(this);
            }));
        }

        private void MainTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Defer caret-fix attachment since controls might still be rendering
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
            {
                // The tab's content may not be in the visual tree yet, so attachment waits until
                // rendering has run.
                AttachCaretHandlerToAllTextBoxes(this);
            }));
        }

        /// <summary>
        /// Deselects any text selection in a TextBox when the mouse is clicked outside it,
        /// giving the standard text-editor caret-replacement behaviour.
        /// </summary>
        private void Page_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var fe = Keyboard.FocusedElement as System.Windows.Controls.TextBox;
            // Only a focused TextBox with a non-empty selection is handled.
            if (fe == null) return;

            // Nothing selected, nothing to fix.
            if (fe.SelectionLength == 0) return;

            // Check whether the click happened inside the focused TextBox.
            // Walk up the visual tree from the original source to find out.
            var source = e.OriginalSource as System.Windows.DependencyObject;
            bool clickedInside = false;
            var current = source;
            while (current != null)
            {
                // Walking up the visual tree counts clicks on the TextBox's inner parts as inside
                // the box.
                if (current == fe) { clickedInside = true; break; }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            // Click was outside the TextBox — collapse selection so the
            // normal click-to-position-caret behaviour takes over.
            if (!clickedInside) fe.SelectionLength = 0;
        }

        private void AttachCaretHandlerToAllTextBoxes(System.Windows.DependencyObject parent)
        {
            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                // The recursion stops at a TextBox, so its template children are not searched.
                if (child is System.Windows.Controls.TextBox textBox)
                {
                    // Remove-then-add prevents double-registration when the event fires
                    // more than once for the same control (e.g. Create tab built on-demand).
                    textBox.PreviewMouseLeftButtonDown -= PathBox_PreviewMouseLeftButtonDown;
                    // Each pass gives every TextBox a new context menu, replacing any earlier one.
                    textBox.PreviewMouseLeftButtonDown += PathBox_PreviewMouseLeftButtonDown;

                    // Always-on context menu: Cut / Copy / Paste regardless of selection state.
                    textBox.ContextMenu = BuildTextBoxContextMenu(textBox);
                }
                else
                {
                    AttachCaretHandlerToAllTextBoxes(child);
                }
            }
        }
    }
}
