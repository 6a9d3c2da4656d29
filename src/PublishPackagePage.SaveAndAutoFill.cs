/*
 * Validates and saves the publish form as a settings JSON beside the .intunewin package, and fills
 * the same form from a freshly built package and from any installed copy of the app. Auto-fill
 * reads the MSI's Property and File tables through late-bound COM calls and the installed-app
 * lookups, then writes MSI, File and Registry detection rules into the shared _detectionRules
 * collection before rebuilding their UI. Auto-fill and the File-rule prefill set
 * _autoSaveSuspended for their whole run so control changes don't each trigger a save; auto-fill
 * clears it and then asks for exactly one save. BuildDetectionSummary and GetLiveDocumentFields
 * read the same controls and rules to give a text view of what is on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        // -------------------------------------------------------------------------
        // Save button  — reads all form fields and writes the settings JSON
        // -------------------------------------------------------------------------
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is used both for the existence check and for the output folder and
            // JSON name below, so surrounding spaces in the box don't break either.
            string intunewinPath = TxtIntunewinPath.Text.Trim();

            // An empty box and a path to a file that no longer exists both stop the save here,
            // before field validation runs, so the missing-fields list only appears once a real
            // package is chosen.
            if (string.IsNullOrWhiteSpace(intunewinPath) || !File.Exists(intunewinPath))
            {
                ShowThemedMessage("Save", "⚠", "amber",
                    "Please select a valid .intunewin file first.");
                return;
            }

            // Validate mandatory fields
            var missing = GetMissingMandatoryFields();
            // Each entry is one readable label; any entry blocks the save. For example, an empty
            // name and no architecture checked give two bullet lines in the message.
            if (missing.Count > 0)
            {
                ShowThemedMessage("Save", "⚠", "amber",
                    "Please fill in the required fields before saving:\n\n" +
                    string.Join("\n", missing.Select(m => "•  " + m)));
                return;
            }

            // The JSON is written next to the package; the ?? "" keeps the folder non-null for the
            // Path calls that follow.
            string outputDir = Path.GetDirectoryName(intunewinPath) ?? "";

            // Passing null for name, vendor, version and package path makes the writer take every
            // one of those values from the page's own fields.
            WriteIntuneAppSettingsJson(outputDir, null, null, null, null);

            // The shown name is rebuilt the way the writer builds its stem: "C:\Pkg\App.intunewin"
            // gives "C:\Pkg\App.json".
            string jsonFileName = Path.GetFileNameWithoutExtension(intunewinPath) + ".json";
            ShowThemedMessage("Saved", "ℹ", "blue", $"Settings saved to {Path.Combine(outputDir, jsonFileName)}");
        }

        /// <summary>
        /// Writes the form as &lt;folder&gt;\&lt;package name&gt;.json with the key set of the Auto Package
        /// page's file (IntuneAppSettingsJson). Null name, vendor, version or package path take the
        /// page's own fields. A failed write is logged, as auto-save and the main window expect no
        /// exception.
        /// </summary>
        public void WriteIntuneAppSettingsJson(string folder, string? name, string? vendor, string? version, string? intunewinPath)
        {
            // Everything, including control reads, row casts and the write itself, sits inside
            // this try, so any failure ends up as a single log line rather than an exception.
            try
            {
                // An explicit package path wins over the text box; the same value is also stored
                // under the IntunewinFilePath key at the end.
                string package = intunewinPath ?? BoxText(TxtIntunewinPath);
                // With a package, the stem is its file name without extension; without one, it is
                // the folder's last segment, and TrimEnd strips a trailing separator so
                // "C:\Out\App\" gives "App" rather than an empty name.
                string stem = !string.IsNullOrWhiteSpace(package) ? Path.GetFileNameWithoutExtension(package)
                                                                  : Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
                // The three rule objects are fetched once here and read throughout the dictionary
                // below.
                var msi = EnsureRule("MSI"); var file = EnsureRule("File"); var reg = EnsureRule("Registry");
                // Only a "Version comparison" MSI check carries an operator and a value; for any
                // other MSI check those two keys are written as empty strings.
                bool msiVer   = msi.MsiCheck == "Version comparison";
                // Every file method except the plain existence check counts as a comparison; an
                // empty method counts as none, so operator and value keys stay empty.
                bool fileCmp  = !string.IsNullOrWhiteSpace(file.FileCheck) && file.FileCheck != "File or folder exists";
                // fileDate and fileSize route FileValue to one key: "Size in MB" sends it to
                // DetectionFileSizeValue, a method starting with "Date" sends it to
                // DetectionFileDateValue and adds the time, and other comparisons such as a
                // version string use DetectionFileValue.
                bool fileDate = file.FileCheck.StartsWith("Date", StringComparison.OrdinalIgnoreCase);
                bool fileSize = file.FileCheck == "Size in MB";
                // Any registry method whose text contains "comparison" writes its operator and
                // value data; other methods write both keys empty.
                bool regCmp   = reg.RegCheck.Contains("comparison");
                // Architectures are added in the fixed order 32-bit, 64-bit, ARM64 and joined with
                // ", ", so x86 plus ARM64 gives "32-bit, ARM64" and nothing checked gives an empty
                // string.
                var arch = new List<string>();
                if (ChkX86.IsChecked == true)   arch.Add("32-bit");
                if (ChkX64.IsChecked == true)   arch.Add("64-bit");
                if (ChkArm64.IsChecked == true) arch.Add("ARM64");
                // The group count decides DeploymentType below: no groups writes an empty type,
                // one or more writes "Available" with the names joined by ";".
                var groups = GetReqConditions(AvailableList);

                // Each fixed key is written on every save, with an empty string where a setting
                // does not apply; the install and uninstall commands are stored through
                // Base64Encode, unlike the other text fields.
                var data = new Dictionary<string, object>
                {
                    ["IntuneAppName"]    = name    ?? BoxText(TxtAppName),
                    ["IntuneAppVendor"]  = vendor  ?? BoxText(TxtPublisher),
                    ["IntuneAppVersion"] = version ?? BoxText(TxtAppVersion),
                    ["IntuneCategory"]   = SelName(CmbCategory),
                    ["FeaturedApp"]      = SelName(CmbFeatured),
                    ["Description"]      = BoxText(TxtDescription),
                    ["Developer"]        = BoxText(TxtDeveloper),
                    ["Owner"]            = BoxText(TxtOwner),
                    ["InformationURL"]   = BoxText(TxtInfoUrl),
                    ["PrivacyURL"]       = BoxText(TxtPrivacyUrl),
                    ["Notes"]            = BoxText(TxtNotes),
                    ["Logo"]             = BoxText(TxtIconPath),

                    ["InstallCommand"]              = IntuneAppSettingsJson.Base64Encode(BoxText(TxtInstallCmd)),
                    ["UninstallCommand"]            = IntuneAppSettingsJson.Base64Encode(BoxText(TxtUninstallCmd)),
                    ["AllowAvailableUninstall"]     = Radio(RbUninstallYes.IsChecked == true),
                    ["InstallBehavior"]             = RbInstallUser.IsChecked == true ? "User" : "System",
                    ["InstallationTime"]            = BoxText(TxtInstallTime),
                    ["DeviceRestartBehaviour"]      = SelName(CmbRestartBehavior),
                    ["MinimumOperatingSystem"]      = SelName(CmbMinOs),
                    ["OperatingSystemArchitecture"] = string.Join(", ", arch),

                    ["RulesFormat"]           = RbDetectScript.IsChecked == true ? "Use a custom detection script" : "Manually configure detection rules",
                    ["DetectionTypeMSI"]      = Radio(msi.Enabled),
                    ["DetectionTypeFile"]     = Radio(file.Enabled),
                    ["DetectionTypeRegistry"] = Radio(reg.Enabled),

                    ["DetectionMsiProductCode"]  = msi.MsiProductCode,
                    ["DetectionMsiVersionCheck"] = Radio(msiVer),
                    ["DetectionMsiOperator"]     = msiVer ? msi.MsiOperator : "",
                    ["DetectionMsiValue"]        = msiVer ? msi.MsiVersion  : "",

                    ["DetectionFileFolderPath"]      = file.FilePath,
                    ["DetectionFileFileName"]        = file.FileName,
                    ["DetectionFileDetectionMethod"] = file.FileCheck,
                    ["DetectionFileOperator"]        = fileCmp ? file.FileOperator : "",
                    ["DetectionFileValue"]           = fileCmp && !fileDate && !fileSize ? file.FileValue : "",
                    ["DetectionFileDateValue"]       = fileDate ? file.FileValue     : "",
                    ["DetectionFileTimeValue"]       = fileDate ? file.FileTimeValue : "",
                    ["DetectionFileSizeValue"]       = fileSize ? file.FileValue     : "",
                    ["DetectionFileDateUtc"]         = IntuneAppSettingsJson.DetectionFileDateUtc(file.FileCheck, file.FileValue, file.FileTimeValue),
                    ["DetectionFile32Bit"]           = Radio(file.File32Bit),

                    ["DetectionRegKeyPath"]         = reg.RegKeyPath,
                    ["DetectionRegValueName"]       = reg.RegCheck.StartsWith("Key") ? "" : reg.RegValue,
                    ["DetectionRegDetectionMethod"] = reg.RegCheck,
                    ["DetectionRegOperator"]        = regCmp ? reg.RegOperator  : "",
                    ["DetectionRegistryValue"]      = regCmp ? reg.RegValueData : "",
                    ["DetectionReg32Bit"]           = Radio(reg.Reg32Bit),

                    ["DetectionScriptFile"]                  = BoxText(TxtDetectScriptPath),
                    ["DetectionScriptEnforceSignatureCheck"] = Radio(RbSigYes.IsChecked == true),
                    ["DetectionScriptRunAs32Bit"]            = Radio(RbScript32Yes.IsChecked == true),

                    // The page assigns groups as Available only and has no owner mail or automatic
                    // supersedence fields, so those keys keep the settings' defaults.
                    ["DeploymentType"]               = groups.Count > 0 ? "Available" : "",
                    ["AssignmentsAvailable"]         = string.Join(";", groups),
                    ["AppOwnerEmail"]                = "",
                    ["SendMailToAppOwner"]           = "No",
                    ["MailSubject"]                  = "",
                    ["MailBody"]                     = "",
                    ["AddSupersedenceAutomatically"] = "Yes",
                    ["IntunewinFilePath"]            = package
                };
                // Dependency keys are numbered from 1 per Grid row, so two rows give
                // DependencyAppName1 and DependencyAppName2; OfType skips any non-Grid child in
                // the list.
                int d = 0;
                foreach (var row in DependenciesList.Children.OfType<Grid>())
                {
                    d++;
                    // Each row is read by position: its first child must be the name TextBlock,
                    // its Tag holds the app id and its first ComboBox holds the choice; a row laid
                    // out differently throws and ends in the catch below.
                    data[$"DependencyAppName{d}"]     = ((TextBlock)row.Children[0]).Text;
                    data[$"DependencyAppID{d}"]       = row.Tag as string ?? "";
                    data[$"DependencyAutoInstall{d}"] = SelName(row.Children.OfType<ComboBox>().First());
                }
                // Supersedence rows use the same layout and the same numbering scheme with their
                // own counter.
                int u = 0;
                foreach (var row in SupersedenceList.Children.OfType<Grid>())
                {
                    u++;
                    data[$"SupersedenceAppName{u}"]                  = ((TextBlock)row.Children[0]).Text;
                    data[$"SupersedenceAppID{u}"]                    = row.Tag as string ?? "";
                    data[$"SupersedenceUninstallPreviousVersion{u}"] = SelName(row.Children.OfType<ComboBox>().First());
                }
                // The output name combines the given folder with the stem worked out above, e.g.
                // "C:\Pkg" and "App" give "C:\Pkg\App.json".
                IntuneAppSettingsJson.Write(Path.Combine(folder, stem + ".json"), data);
            }
            catch (Exception ex) { AppendLog("Could not write the settings JSON: " + ex.Message); }
        }

        /// <summary>
        /// Returns one label per missing required field in fixed display order; an empty list means
        /// the form may be saved. Null-conditional reads make a control that is not there yet count
        /// as empty and so as missing.
        /// </summary>
        private List<string> GetMissingMandatoryFields()
        {
            var missing = new List<string>();

            // App information
            if (string.IsNullOrWhiteSpace(TxtAppName?.Text))     missing.Add("App Info - Name");
            if (string.IsNullOrWhiteSpace(TxtDescription?.Text)) missing.Add("App Info - Description");
            if (string.IsNullOrWhiteSpace(TxtPublisher?.Text))   missing.Add("App Info - Publisher");

            // Program
            if (string.IsNullOrWhiteSpace(TxtInstallCmd?.Text))   missing.Add("Program - Install command");
            if (string.IsNullOrWhiteSpace(TxtUninstallCmd?.Text)) missing.Add("Program - Uninstall command");

            // Requirements — at least one OS architecture must be checked
            bool anyArch = ChkX64?.IsChecked == true || ChkX86?.IsChecked == true || ChkArm64?.IsChecked == true;
            if (!anyArch)
                missing.Add("Requirements - operating system architecture (select at least one)");
            // Only a selected item satisfies this check; text in the combo box without a selection
            // does not.
            if (CmbMinOs?.SelectedItem == null)
                missing.Add("Requirements - minimum operating system");

            // Detection rules (manual mode):
            // When the user is picking their own rules, they must select at least
            // one rule type — otherwise there is no way to detect the install.
            // Custom-script mode uses TxtDetectScriptPath instead.
            if (RbDetectScript?.IsChecked == true)
            {
                // Script mode only needs a non-blank path; whether the file exists is not checked
                // here.
                if (string.IsNullOrWhiteSpace(TxtDetectScriptPath?.Text))
                    missing.Add("Detection - detection script file (required when 'Use custom detection script' is chosen)");
            }
            else
            {
                // Manual mode accepts any enabled rule, even one whose fields are still blank;
                // rule contents are not validated here.
                bool anyRuleEnabled = _detectionRules.Any(r => r.Enabled);
                if (!anyRuleEnabled)
                    missing.Add("Detection - select at least one rule type (MSI, File or Registry) under manually configure detection rules or Use a custom detection script");
            }

            return missing;
        }

        // -------------------------------------------------------------------------
        // Close button
        // -------------------------------------------------------------------------
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close the application's main window.
            System.Windows.Application.Current.MainWindow?.Close();
        }

        // -------------------------------------------------------------------------
        // Public method called after a successful build
        // Passes all auto-filled values so this page can populate its own fields
        // -------------------------------------------------------------------------
        public void AutoFillFromPackage(
            string scriptPath,
            string mainFilePath,
            string appName,
            string appVendor,
            string appVersion,
            string intunewinPath,
            bool forceInstalledRefresh = false)
        {
            // These stored values outlive the call; PrefillFileRuleFromInstalledApp falls back to
            // _appName and _appVendor when it gets no name or vendor.
            _scriptPath    = scriptPath;
            _mainFilePath  = mainFilePath;
            _appName       = appName;
            _appVendor     = appVendor;
            _appVersion    = appVersion;
            _intunewinPath = intunewinPath;

            // Suppress the cascading AutoSave handlers that would otherwise
            // fire on every .Text or .IsChecked assignment in this block. We
            // do exactly one RequestAutoSave at the very end.
            _autoSaveSuspended = true;
            // The finally clears the suspension even if a step throws; in that case the exception
            // propagates and the single RequestAutoSave at the end is not reached.
            try
            {
                // Track whether this is a NEW intunewin (different path/name
                // than what we last auto-filled). When a new package is
                // built, the user's edits to the detection UI from the
                // previous app are stale and would otherwise show up on the
                // new page. On new-package detection we wipe the form and
                // detection-related controls so the user starts with a clean
                // slate.
                string newMainFilePath = mainFilePath ?? "";
                // Null inputs become "" so a null and an empty value compare as the same package.
                string newIntuneWinPath = intunewinPath ?? "";
                string newAppName       = appName      ?? "";
                // Any of the three values differing, ignoring case, marks a new package;
                // rebuilding "C:\Pkg\App.intunewin" after "c:\pkg\app.intunewin" with the same
                // name and main file does not.
                bool isNewPackage =
                    !string.Equals(_lastMainFilePath,  newMainFilePath,  StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(_lastIntunewinPath, newIntuneWinPath, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(_lastAppName,       newAppName,       StringComparison.OrdinalIgnoreCase);
                if (isNewPackage)
                {
                    // The remembered values change only here, so the next call is compared against
                    // the package just detected.
                    _lastMainFilePath  = newMainFilePath;
                    _lastIntunewinPath = newIntuneWinPath;
                    _lastAppName       = newAppName;

                    // Reset visible form state.
                    TxtAppName.Text       = "";
                    TxtPublisher.Text     = "";
                    TxtAppVersion.Text    = "";
                    TxtDescription.Text   = "";
                    if (TxtDeveloper != null) TxtDeveloper.Text = "";
                    if (TxtOwner != null) TxtOwner.Text = "";
                    if (TxtIconPath != null) TxtIconPath.Text = "";
                    if (TxtInstallCmd != null) TxtInstallCmd.Text = "";
                    if (TxtUninstallCmd != null) TxtUninstallCmd.Text = "";
                    if (TxtInstallTime != null) TxtInstallTime.Text = "";
                    // A new package also resets the radio choices to a System install with no
                    // uninstall from the available list.
                    RbInstallSystem.IsChecked = true;
                    RbUninstallNo.IsChecked   = true;

                    // Clear the detection rule collection and rebuild the
                    // selected-rules panel so the new package starts with
                    // no rules committed.
                    _detectionRules.Clear();
                    DetectionRulesList.Children.Clear();
                    RebuildDetectionRuleUI();
                    // Assigned groups are cleared as well and replaced by a muted "No groups
                    // added." line.
                    AvailableList.Children.Clear();
                    AvailableList.Children.Add(new TextBlock
                    {
                        Text       = "No groups added.",
                        FontSize   = 11,
                        Foreground = ResourceBrush("TextMutedBrush"),
                        Margin     = new Thickness(8, 6, 8, 6)
                    });

                    // Reset only for a new package; LoadIntuneDefaults below is called on every
                    // auto-fill, same package or not.
                    _defaultsLoaded = false;
                }

                // Always populate high-level app info (form fields, not detection)
                TxtAppName.Text    = appName    ?? "";
                TxtPublisher.Text  = appVendor  ?? "";
                TxtAppVersion.Text = appVersion ?? "";

                if (!string.IsNullOrWhiteSpace(intunewinPath))
                {
                    // The flag is held only around this one assignment; an empty path leaves the
                    // box as it was.
                    _suppressPathChanged = true;
                    TxtIntunewinPath.Text = intunewinPath;
                    _suppressPathChanged = false;
                }

                LoadIntuneDefaults();

                // Auto-populate logo from the package documents.
                AutoPopulateLogoFromDocuments(scriptPath, intunewinPath);

                // --- Pre-fill MSI detection (from .msi MainFile path if available) ---
                if (!string.IsNullOrWhiteSpace(mainFilePath) &&
                    mainFilePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(mainFilePath))
                {
                    // The rule's Enabled state is taken from _settingsWantMsi each time, replacing
                    // whatever the rule held before.
                    var msiRule = EnsureRule("MSI");
                    // Restore the user's prior "Enable" state from settings.
                    msiRule.Enabled = _settingsWantMsi;

                    // Re-read MSI data only on force-refresh OR when the
                    // ProductCode is blank (new package / first build).
                    if (forceInstalledRefresh || string.IsNullOrWhiteSpace(msiRule.MsiProductCode))
                    {
                        // Everything up to the RebuildDetectionRuleUI call is inside this branch,
                        // so when a product code is already set and no refresh is forced, the File
                        // and Registry rules are left untouched as well.
                        var msiProps = ReadMsiProperties(mainFilePath);
                        if (!string.IsNullOrWhiteSpace(msiProps.ProductCode))
                        {
                            // A blank product code from the MSI leaves the previous code and
                            // version as they were; the version comes from the build's appVersion,
                            // not from the MSI.
                            msiRule.MsiProductCode = msiProps.ProductCode;
                            msiRule.MsiVersion     = appVersion ?? "";
                        }
                        // Values from this installed-copy lookup take priority below over the
                        // install folder and exe read from the MSI's own tables.
                        var installedMsi = ReadInstalledAppInfo(msiProps.ProductCode);

                        // Pre-fill File detection from the installed location when available.
                        // Only auto-fetch if File fields are still empty (user can still type over it).
                        var fileRule = EnsureRule("File");
                        fileRule.Enabled = _settingsWantFile;
                        // && binds tighter than ||, so this runs on a forced refresh or when both
                        // path and name are blank; one filled field is enough to keep the user's
                        // entries.
                        if (forceInstalledRefresh || string.IsNullOrWhiteSpace(fileRule.FilePath) && string.IsNullOrWhiteSpace(fileRule.FileName))
                        {
                            // The installed location wins; otherwise the MSI's folder from
                            // ARPINSTALLLOCATION or INSTALLDIR is used, and a blank result leaves
                            // FilePath unchanged.
                            string effectiveLoc  = !string.IsNullOrWhiteSpace(installedMsi.InstallLocation) ? installedMsi.InstallLocation : msiProps.InstallDir;
                            string effectiveExe  = !string.IsNullOrWhiteSpace(installedMsi.MainExeName)     ? installedMsi.MainExeName     : msiProps.MainExe;
                            if (!string.IsNullOrWhiteSpace(effectiveLoc))  fileRule.FilePath = effectiveLoc;
                            if (!string.IsNullOrWhiteSpace(effectiveExe))   fileRule.FileName  = effectiveExe;
                            // The full path prefers the installed exe path, then folder plus exe
                            // name, e.g. "C:\Program Files\App" and "app.exe" give "C:\Program
                            // Files\App\app.exe"; with neither part known it stays empty and
                            // FileFullPath keeps its old value.
                            string effectiveFullPath = !string.IsNullOrWhiteSpace(installedMsi.MainExePath) ? installedMsi.MainExePath
                                : (!string.IsNullOrWhiteSpace(effectiveLoc) && !string.IsNullOrWhiteSpace(effectiveExe)
                                    ? Path.Combine(effectiveLoc, effectiveExe) : "");
                            if (!string.IsNullOrWhiteSpace(effectiveFullPath)) fileRule.FileFullPath = effectiveFullPath;
                            // Method and operator defaults fill only blanks, so a method the user
                            // already picked drives ComputeFileDetectionValue below.
                            if (string.IsNullOrWhiteSpace(fileRule.FileCheck))    fileRule.FileCheck    = "String (version)";
                            if (string.IsNullOrWhiteSpace(fileRule.FileOperator)) fileRule.FileOperator = "Equal to";
                            // The value read from the file itself wins; failing that, the
                            // installed exe version is used, and otherwise the existing value is
                            // kept.
                            string autoFileValue = ComputeFileDetectionValue(fileRule.FileFullPath, fileRule.FileCheck);
                            fileRule.FileValue = !string.IsNullOrWhiteSpace(autoFileValue) ? autoFileValue
                                : (!string.IsNullOrWhiteSpace(installedMsi.MainExeVersion) ? installedMsi.MainExeVersion : fileRule.FileValue);
                        }

                        // Pre-fill Registry detection from the MSI uninstall key.
                        var regRule = EnsureRule("Registry");
                        regRule.Enabled = _settingsWantReg;
                        // The registry rule is filled only when its key path is blank and a
                        // product code is known; a forced refresh alone does not overwrite it in
                        // this branch.
                        if (string.IsNullOrWhiteSpace(regRule.RegKeyPath) && !string.IsNullOrWhiteSpace(msiProps.ProductCode))
                        {
                            // Without an installed key path, the key is built from the product
                            // code under the machine-wide Uninstall key.
                            regRule.RegKeyPath   = !string.IsNullOrWhiteSpace(installedMsi.RegKeyPath)
                                ? installedMsi.RegKeyPath
                                : $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{msiProps.ProductCode}";
                            regRule.RegValue     = "DisplayVersion";
                            regRule.RegCheck     = "Version comparison";
                            if (string.IsNullOrWhiteSpace(regRule.RegOperator)) regRule.RegOperator = "Equal to";
                            // The expected data is the installed DisplayVersion when found,
                            // otherwise the build's version, otherwise "".
                            regRule.RegValueData = !string.IsNullOrWhiteSpace(installedMsi.DisplayVersion)
                                ? installedMsi.DisplayVersion
                                : appVersion ?? "";
                        }

                        // The UI is rebuilt once, after all three rules have been updated.
                        RebuildDetectionRuleUI();
                    }
                }

                // --- Pre-fill File + Registry detection (for non-MSI sources) ---
                if (!string.IsNullOrWhiteSpace(mainFilePath) &&
                    !mainFilePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(appName))
                {
                    // This branch needs appName because the installed copy can only be found by
                    // name and vendor here.
                    var fileRule = EnsureRule("File");
                    var regRule  = EnsureRule("Registry");
                    fileRule.Enabled = _settingsWantFile;
                    regRule.Enabled  = _settingsWantReg;

                    // With && binding tighter than ||, the lookup runs on a forced refresh, when
                    // both file fields are blank, or when the registry key is blank; a rule that
                    // is fully filled in skips it.
                    if (forceInstalledRefresh || string.IsNullOrWhiteSpace(fileRule.FilePath) && string.IsNullOrWhiteSpace(fileRule.FileName) || string.IsNullOrWhiteSpace(regRule.RegKeyPath))
                    {
                        // One lookup feeds both the File and the Registry sub-steps below.
                        var installedNonMsi = ReadInstalledAppByName(appName, appVendor ?? "");

                        if (forceInstalledRefresh || string.IsNullOrWhiteSpace(fileRule.FilePath) && string.IsNullOrWhiteSpace(fileRule.FileName))
                        {
                            if (!string.IsNullOrWhiteSpace(installedNonMsi.InstallLocation)) fileRule.FilePath = installedNonMsi.InstallLocation;
                            if (!string.IsNullOrWhiteSpace(installedNonMsi.MainExeName))     fileRule.FileName = installedNonMsi.MainExeName;
                            string effectiveFullPath = !string.IsNullOrWhiteSpace(installedNonMsi.MainExePath) ? installedNonMsi.MainExePath
                                : (!string.IsNullOrWhiteSpace(installedNonMsi.InstallLocation) && !string.IsNullOrWhiteSpace(installedNonMsi.MainExeName)
                                    ? Path.Combine(installedNonMsi.InstallLocation, installedNonMsi.MainExeName) : "");
                            if (!string.IsNullOrWhiteSpace(effectiveFullPath)) fileRule.FileFullPath = effectiveFullPath;
                            if (string.IsNullOrWhiteSpace(fileRule.FileCheck))    fileRule.FileCheck    = "String (version)";
                            if (string.IsNullOrWhiteSpace(fileRule.FileOperator)) fileRule.FileOperator = "Equal to";
                            string autoFileValue = ComputeFileDetectionValue(fileRule.FileFullPath, fileRule.FileCheck);
                            fileRule.FileValue = !string.IsNullOrWhiteSpace(autoFileValue) ? autoFileValue
                                : (!string.IsNullOrWhiteSpace(installedNonMsi.MainExeVersion) ? installedNonMsi.MainExeVersion : fileRule.FileValue);
                        }
                        if (forceInstalledRefresh || string.IsNullOrWhiteSpace(regRule.RegKeyPath))
                        {
                            // Registry fields change only when the lookup returned a key path;
                            // otherwise they keep their current values even on a forced refresh.
                            if (!string.IsNullOrWhiteSpace(installedNonMsi.RegKeyPath))
                            {
                                regRule.RegKeyPath   = installedNonMsi.RegKeyPath;
                                regRule.RegValue     = "DisplayVersion";
                                regRule.RegCheck     = "Version comparison";
                                if (string.IsNullOrWhiteSpace(regRule.RegOperator)) regRule.RegOperator = "Equal to";
                                regRule.RegValueData = !string.IsNullOrWhiteSpace(installedNonMsi.DisplayVersion) ? installedNonMsi.DisplayVersion : appVersion ?? "";
                            }
                        }

                        // The UI is rebuilt only when the lookup found a key or a folder, since
                        // nothing else changed otherwise.
                        if (!string.IsNullOrWhiteSpace(installedNonMsi.RegKeyPath) || !string.IsNullOrWhiteSpace(installedNonMsi.InstallLocation))
                            RebuildDetectionRuleUI();
                    }
                }

                // After force refresh, also auto-populate values from the actually installed app (if found)
                if (forceInstalledRefresh)
                {
                    // This pass runs after the branches above on every forced refresh and can
                    // overwrite what they just set.
                    var msiRuleRefresh  = EnsureRule("MSI");
                    var fileRuleRefresh = EnsureRule("File");
                    var regRuleRefresh  = EnsureRule("Registry");

                    PublishPackagePage.InstalledAppInfo refreshInfo = null;
                    bool found = false;

                    // The product code is tried first; a result counts as found when it has an
                    // install location, a key path or a display version.
                    if (!string.IsNullOrWhiteSpace(msiRuleRefresh.MsiProductCode))
                    {
                        refreshInfo = ReadInstalledAppInfo(msiRuleRefresh.MsiProductCode);
                        found = !string.IsNullOrWhiteSpace(refreshInfo.InstallLocation) || !string.IsNullOrWhiteSpace(refreshInfo.RegKeyPath) || !string.IsNullOrWhiteSpace(refreshInfo.DisplayVersion);
                    }
                    // Name and vendor are searched only when the product-code lookup found nothing
                    // or there was no code.
                    if (!found && !string.IsNullOrWhiteSpace(appName))
                    {
                        refreshInfo = ReadInstalledAppByName(appName, appVendor ?? "");
                        found = !string.IsNullOrWhiteSpace(refreshInfo.InstallLocation) || !string.IsNullOrWhiteSpace(refreshInfo.RegKeyPath) || !string.IsNullOrWhiteSpace(refreshInfo.DisplayVersion);
                    }

                    if (found)
                    {
                        fileRuleRefresh.Enabled = _settingsWantFile;
                        // Unlike the earlier branches, found values here replace non-empty path
                        // and name fields too.
                        if (!string.IsNullOrWhiteSpace(refreshInfo.InstallLocation)) fileRuleRefresh.FilePath = refreshInfo.InstallLocation;
                        if (!string.IsNullOrWhiteSpace(refreshInfo.MainExeName))     fileRuleRefresh.FileName = refreshInfo.MainExeName;
                        string effectiveFullPath = !string.IsNullOrWhiteSpace(refreshInfo.MainExePath) ? refreshInfo.MainExePath
                            : (!string.IsNullOrWhiteSpace(refreshInfo.InstallLocation) && !string.IsNullOrWhiteSpace(refreshInfo.MainExeName)
                                ? Path.Combine(refreshInfo.InstallLocation, refreshInfo.MainExeName) : "");
                        if (!string.IsNullOrWhiteSpace(effectiveFullPath)) fileRuleRefresh.FileFullPath = effectiveFullPath;
                        if (string.IsNullOrWhiteSpace(fileRuleRefresh.FileCheck))    fileRuleRefresh.FileCheck    = "String (version)";
                        if (string.IsNullOrWhiteSpace(fileRuleRefresh.FileOperator)) fileRuleRefresh.FileOperator = "Equal to";
                        string autoFileValue = ComputeFileDetectionValue(fileRuleRefresh.FileFullPath, fileRuleRefresh.FileCheck);
                        fileRuleRefresh.FileValue = !string.IsNullOrWhiteSpace(autoFileValue) ? autoFileValue
                            : (!string.IsNullOrWhiteSpace(refreshInfo.MainExeVersion) ? refreshInfo.MainExeVersion : fileRuleRefresh.FileValue);

                        regRuleRefresh.Enabled = _settingsWantReg;
                        if (!string.IsNullOrWhiteSpace(refreshInfo.RegKeyPath)) regRuleRefresh.RegKeyPath = refreshInfo.RegKeyPath;
                        // Value name, method and operator are defaulted only when blank, while key
                        // path and value data are overwritten whenever the lookup supplied them.
                        if (string.IsNullOrWhiteSpace(regRuleRefresh.RegValue))    regRuleRefresh.RegValue    = "DisplayVersion";
                        if (string.IsNullOrWhiteSpace(regRuleRefresh.RegCheck))    regRuleRefresh.RegCheck    = "Version comparison";
                        if (string.IsNullOrWhiteSpace(regRuleRefresh.RegOperator)) regRuleRefresh.RegOperator = "Equal to";
                        if (!string.IsNullOrWhiteSpace(refreshInfo.DisplayVersion)) regRuleRefresh.RegValueData = refreshInfo.DisplayVersion;

                        // The MSI rule is re-enabled and given a version only when it has a
                        // product code, and the version is filled only if it is still blank.
                        if (!string.IsNullOrWhiteSpace(msiRuleRefresh.MsiProductCode))
                        {
                            msiRuleRefresh.Enabled = _settingsWantMsi;
                            if (string.IsNullOrWhiteSpace(msiRuleRefresh.MsiVersion) && !string.IsNullOrWhiteSpace(refreshInfo.DisplayVersion))
                                msiRuleRefresh.MsiVersion = refreshInfo.DisplayVersion;
                        }
                        RebuildDetectionRuleUI();
                    }
                }

                // A blank result keeps the previously known log folder.
                string logPath = ReadLogPathFromConfigPsd1(scriptPath);
                if (!string.IsNullOrWhiteSpace(logPath)) _psadtLogFolder = logPath;

                // The publish button and tab states are updated only after every field above is in
                // place.
                UpdatePublishButton();
                UpdateTabsEnabled();
            }
            finally
            {
                // Cleared first so the single RequestAutoSave call below runs with auto-save no
                // longer suspended.
                _autoSaveSuspended = false;
            }

            // ONE save, fired after every form value has been committed.
            RequestAutoSave();
        }

        /// <summary>
        /// Summarise the current detection rules into a single string for the auto-save
        /// thumbnail. Iterates every enabled rule across MSI / File / Registry.
        /// </summary>
        public string BuildDetectionSummary()
        {
            // Any exception gives an empty summary instead of reaching the caller.
            try
            {
                // In script mode only the script line is returned, even if rules are still
                // enabled; a blank path gives "".
                if (RbDetectScript?.IsChecked == true)
                {
                    var scriptPath = TxtDetectScriptPath?.Text?.Trim() ?? "";
                    return string.IsNullOrWhiteSpace(scriptPath) ? "" : $"Detection script: {scriptPath}";
                }

                // Only the first rule of each type is summarised, matched regardless of case;
                // later duplicates are ignored.
                var msiRule  = _detectionRules.FirstOrDefault(r => r.RuleType.Equals("MSI",      StringComparison.OrdinalIgnoreCase));
                var fileRule = _detectionRules.FirstOrDefault(r => r.RuleType.Equals("File",     StringComparison.OrdinalIgnoreCase));
                var regRule  = _detectionRules.FirstOrDefault(r => r.RuleType.Equals("Registry", StringComparison.OrdinalIgnoreCase));

                var sb = new System.Text.StringBuilder();

                // The MSI section needs the rule enabled and a product code; without the code
                // nothing for MSI is written.
                if (msiRule?.Enabled == true && !string.IsNullOrWhiteSpace(msiRule.MsiProductCode))
                {
                    sb.AppendLine("MSI");
                    sb.AppendLine($"  Product code : {msiRule.MsiProductCode.Trim()}");
                    // Both check names produce the version line, and a blank operator is simply
                    // left out: "Equal to" and "3.1.0" give "  Version      : Equal to 3.1.0".
                    if ((msiRule.MsiCheck.Equals("Version comparison",  StringComparison.OrdinalIgnoreCase) ||
                         msiRule.MsiCheck.Equals("Check version",        StringComparison.OrdinalIgnoreCase)) &&
                        !string.IsNullOrWhiteSpace(msiRule.MsiVersion))
                    {
                        sb.AppendLine($"  Version      : {(string.IsNullOrWhiteSpace(msiRule.MsiOperator) ? "" : msiRule.MsiOperator.Trim() + " ")}{msiRule.MsiVersion.Trim()}");
                    }
                }

                // The File section is written only when the rule is enabled and has at least a
                // path or a name.
                if (fileRule?.Enabled == true)
                {
                    if (!string.IsNullOrWhiteSpace(fileRule.FilePath) ||
                        !string.IsNullOrWhiteSpace(fileRule.FileName))
                    {
                        // A blank line separates sections only when an earlier section was
                        // written, so the text never starts with an empty line.
                        if (sb.Length > 0) sb.AppendLine();
                        sb.AppendLine("File");
                        if (!string.IsNullOrWhiteSpace(fileRule.FilePath))
                            sb.AppendLine($"  Path          : {fileRule.FilePath.Trim()}");
                        if (!string.IsNullOrWhiteSpace(fileRule.FileName))
                            sb.AppendLine($"  File or folder: {fileRule.FileName.Trim()}");
                        // Identify the selected detection method.
                        var fileMethod = fileRule.FileCheck ?? "";
                        if (!string.IsNullOrWhiteSpace(fileMethod))
                            sb.AppendLine($"  Method        : {fileMethod.Trim()}");
                        // Operator + value only apply to comparison methods
                        // (String/Integer/Date/Size). The "File or folder exists"
                        // check has no value to compare against, so we skip the
                        // line entirely in that case.
                        if (!string.IsNullOrWhiteSpace(fileMethod)
                            && !fileMethod.Equals("File or folder exists", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(fileRule.FileValue))
                        {
                            // With "Equal to" and "2.4.1" this prints "Equal to 2.4.1"; a
                            // non-blank time value is appended after a space.
                            sb.AppendLine($"  Value         : {(string.IsNullOrWhiteSpace(fileRule.FileOperator) ? "" : fileRule.FileOperator.Trim() + " ")}{fileRule.FileValue.Trim()}{(string.IsNullOrWhiteSpace(fileRule.FileTimeValue) ? "" : " " + fileRule.FileTimeValue.Trim())}");
                        }
                        // File rule's 32-bit checkbox (only meaningful when a path/name is set,
                        // i.e. when the file rule actually participates in detection).
                        if (fileRule.File32Bit)
                            sb.AppendLine("  32-bit app on 64-bit clients");
                    }
                }

                // The Registry section needs the rule enabled and a key path.
                if (regRule?.Enabled == true && !string.IsNullOrWhiteSpace(regRule.RegKeyPath))
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.AppendLine("Registry");
                    sb.AppendLine($"  Key path      : {regRule.RegKeyPath.Trim()}");
                    if (!string.IsNullOrWhiteSpace(regRule.RegValue))
                        sb.AppendLine($"  Value name    : {regRule.RegValue.Trim()}");
                    var regMethod = regRule.RegCheck ?? "";
                    if (!string.IsNullOrWhiteSpace(regMethod))
                        sb.AppendLine($"  Method        : {regMethod.Trim()}");
                    // Same treatment as File — presence-style methods don't take a comparison
                    // value, so no value line is written for them.
                    if (!string.IsNullOrWhiteSpace(regMethod)
                        && !regMethod.Equals("Key exists",          StringComparison.OrdinalIgnoreCase)
                        && !regMethod.Equals("Key does not exist",  StringComparison.OrdinalIgnoreCase)
                        && !regMethod.Equals("Value exists",        StringComparison.OrdinalIgnoreCase)
                        && !regMethod.Equals("Value does not exist", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(regRule.RegValueData))
                    {
                        sb.AppendLine($"  Value         : {(string.IsNullOrWhiteSpace(regRule.RegOperator) ? "" : regRule.RegOperator.Trim() + " ")}{regRule.RegValueData.Trim()}");
                    }
                    // 32-bit checkbox only meaningful when the key is set.
                    if (regRule.Reg32Bit)
                        sb.AppendLine("  32-bit app on 64-bit clients");
                }

                // TrimEnd drops the newline left by the final AppendLine; with no qualifying rule
                // the result is "".
                return sb.ToString().TrimEnd();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Read the live (current visible) values of every document-relevant form
        /// field. Used by the save thumbnail so the JSON always reflects exactly
        /// what's on screen — not a stale record from when the package was built.
        /// </summary>
        public (string AppName, string AppVendor, string AppVersion, string Category,
                string Description, string InstallCmd, string UninstallCmd,
                (string InstallBehavior, string DetectionSummary) Extra) GetLiveDocumentFields()
        {
            // Each value is trimmed and a null becomes "", so callers never see null.
            string appName    = (TxtAppName.Text        ?? "").Trim();
            string vendor     = (TxtPublisher.Text      ?? "").Trim();
            string version    = (TxtAppVersion.Text     ?? "").Trim();
            // The category is the combo box's displayed text, read directly rather than through
            // SelName as the JSON writer does.
            string category   = (CmbCategory?.Text      ?? "").Trim();
            string desc       = (TxtDescription.Text    ?? "").Trim();
            string installCmd = (TxtInstallCmd.Text     ?? "").Trim();
            string uninstCmd  = (TxtUninstallCmd.Text   ?? "").Trim();

            // A null or unchecked User radio reports "System".
            string installBehavior = RbInstallUser?.IsChecked == true ? "User" : "System";
            // BuildDetectionSummary catches its own errors, so this is "" rather than an exception
            // when the rules can't be read.
            string detection       = BuildDetectionSummary();

            // Install behaviour and detection summary come back nested, reached by callers through
            // Extra.
            return (appName, vendor, version, category, desc, installCmd, uninstCmd,
                    (installBehavior, detection));
        }

        /// <summary>
        /// Pre-fills the File detection rule from an already-installed copy of the app.
        /// </summary>
        public void PrefillFileRuleFromInstalledApp(string appName = null, string appVendor = null)
        {
            // Auto-save stays suspended for the whole call, and nothing in this method asks for a
            // save once it ends.
            _autoSaveSuspended = true;
            try
            {
            // Pre-fill the File detection rule from an already-installed app.
            // Tries MSI ProductCode first, then falls back to app name/vendor search.
            var msiRule  = EnsureRule("MSI");
            // The MSI rule is only read here, for its product code; only the File rule is changed.
            var fileRule = EnsureRule("File");
            // Use passed appName/appVendor, falling back to the stored values
            // and then to the field values if nothing was passed in.
            string searchName   = !string.IsNullOrWhiteSpace(appName)        ? appName
                                : !string.IsNullOrWhiteSpace(_appName)        ? _appName
                                : TxtAppName.Text.Trim();
            // Each search term falls back from argument to stored value to the text box, e.g. a
            // null vendor with a stored vendor uses the stored one.
            string searchVendor = !string.IsNullOrWhiteSpace(appVendor)      ? appVendor
                                : !string.IsNullOrWhiteSpace(_appVendor)      ? _appVendor
                                : TxtPublisher.Text.Trim();

            InstalledAppInfo info = null;
            bool found = false;
            // Here a result counts as found only with an install location or an exe path; a bare
            // registry key or version is not enough.
            if (!string.IsNullOrWhiteSpace(msiRule.MsiProductCode))
            {
                info  = ReadInstalledAppInfo(msiRule.MsiProductCode);
                found = !string.IsNullOrWhiteSpace(info.InstallLocation) || !string.IsNullOrWhiteSpace(info.MainExePath);
            }
            if (!found && !string.IsNullOrWhiteSpace(searchName))
            {
                info  = ReadInstalledAppByName(searchName, searchVendor ?? "");
                found = !string.IsNullOrWhiteSpace(info.InstallLocation) || !string.IsNullOrWhiteSpace(info.MainExePath);
            }
            // Returning here leaves the File rule unchanged; the finally still clears the
            // suspension.
            if (!found) return;

            // Restore the persisted "Enable" state.
            fileRule.Enabled = _settingsWantFile;

            // Found values replace path and name even when the user had already entered them.
            if (!string.IsNullOrWhiteSpace(info.InstallLocation)) fileRule.FilePath = info.InstallLocation;
            if (!string.IsNullOrWhiteSpace(info.MainExeName))     fileRule.FileName = info.MainExeName;
            string effectiveFullPath = !string.IsNullOrWhiteSpace(info.MainExePath) ? info.MainExePath
                : (!string.IsNullOrWhiteSpace(info.InstallLocation) && !string.IsNullOrWhiteSpace(info.MainExeName)
                    ? Path.Combine(info.InstallLocation, info.MainExeName) : "");
            if (!string.IsNullOrWhiteSpace(effectiveFullPath)) fileRule.FileFullPath = effectiveFullPath;
            if (string.IsNullOrWhiteSpace(fileRule.FileCheck))    fileRule.FileCheck    = "String (version)";
            if (string.IsNullOrWhiteSpace(fileRule.FileOperator)) fileRule.FileOperator = "Equal to";
            // Compute the actual current value of whatever the chosen method says
            // to compare against. Fall back to MainExeVersion only when the
            // computation returns nothing and the method is a string version check.
            string autoFileValue = ComputeFileDetectionValue(fileRule.FileFullPath, fileRule.FileCheck);
            // The exe version is used only when the computed value is empty and the method is
            // "String (version)"; for other methods the old value stays.
            if (!string.IsNullOrWhiteSpace(autoFileValue))
                fileRule.FileValue = autoFileValue;
            else if (!string.IsNullOrWhiteSpace(info.MainExeVersion)
                     && fileRule.FileCheck.Equals("String (version)", StringComparison.OrdinalIgnoreCase))
                fileRule.FileValue = info.MainExeVersion;

            // For date checks, fill the time portion from the file's creation or
            // modified time so the time textbox is non-empty by default.
            if (fileRule.FileCheck.StartsWith("Date", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(fileRule.FileFullPath)
                && File.Exists(fileRule.FileFullPath))
            {
                try
                {
                    // "Date created" uses the file's creation time; every other method starting
                    // with "Date" uses its last write time.
                    var ts = fileRule.FileCheck.Equals("Date created", StringComparison.OrdinalIgnoreCase)
                        ? File.GetCreationTime(fileRule.FileFullPath)
                        : File.GetLastWriteTime(fileRule.FileFullPath);
                    // The time is written in 12-hour form with an AM/PM marker using invariant
                    // culture, so 14:05:09 becomes "02:05:09 PM" on any system locale.
                    fileRule.FileTimeValue = ts.ToString("hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { /* ignore */ }
            }

            // The UI is rebuilt once, after all File-rule fields have been set.
            RebuildDetectionRuleUI();
            }
            catch { }
            finally
            {
                // Runs on the early return and after a swallowed exception alike.
                _autoSaveSuspended = false;
            }
        }

        /// <summary>
        /// Opens the database through ReadMsiProperties and keeps only the product code, so a
        /// failure gives "".
        /// </summary>
        private static string ReadMsiProductCode(string msiPath) =>
            ReadMsiProperties(msiPath).ProductCode;

        /// <summary>
        /// Opens the MSI database and reads the ProductCode, the install directory
        /// and the main exe name. Returns empty values on any error.
        /// </summary>
        private static PublishPackagePage.MsiProperties ReadMsiProperties(string msiPath)
        {
            // The COM objects are declared outside the try so the finally can release whichever
            // ones were created.
            object installerObj = null;
            object db = null;
            string productCode = "";
            string installDir  = "";
            string mainExe     = "";

            try
            {
                // The installer is created from its ProgID and called through reflection, with no
                // interop assembly involved.
                var t = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                installerObj = Activator.CreateInstance(t);
                // Mode 0 opens the database read-only, so reading the package never changes it.
                db = t.InvokeMember("OpenDatabase",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, installerObj, new object[] { msiPath, 0 });

                var dbType = db.GetType(); // IDispatch exposes members directly

                // Returns the trimmed second column of the first row, or "" when there is no row
                // or any call fails; each view and record is released before returning.
                string QueryFirst(string sql)
                {
                    object view = null;
                    try
                    {
                        view = dbType.InvokeMember("OpenView",
                            System.Reflection.BindingFlags.InvokeMethod, null, db, new object[] { sql });
                        var vt = view.GetType();
                        vt.InvokeMember("Execute", System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                        var rec = vt.InvokeMember("Fetch", System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                        if (rec != null)
                        {
                            // StringData field numbers start at 1, so 2 is the Value column of the
                            // "SELECT Property,Value" queries.
                            var val = rec.GetType().InvokeMember("StringData",
                                System.Reflection.BindingFlags.GetProperty, null, rec, new object[] { 2 }) as string;
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(rec);
                            return (val ?? "").Trim();
                        }
                    }
                    catch { } finally
                    {
                        if (view != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(view); } catch { } }
                    }
                    return "";
                }

                // A blank product code is returned as "", which makes AutoFillFromPackage keep the
                // rule's previous code.
                productCode = QueryFirst("SELECT Property,Value FROM Property WHERE Property='ProductCode'");
                installDir  = QueryFirst("SELECT Property,Value FROM Property WHERE Property='ARPINSTALLLOCATION'");
                // ARPINSTALLLOCATION is preferred and INSTALLDIR is queried only when the first is
                // blank or absent.
                if (string.IsNullOrWhiteSpace(installDir))
                    installDir = QueryFirst("SELECT Property,Value FROM Property WHERE Property='INSTALLDIR'");

                // Take the last "*.exe" in the File table as the main exe
                object fileView = null;
                try
                {
                    fileView = dbType.InvokeMember("OpenView",
                        System.Reflection.BindingFlags.InvokeMethod, null, db,
                        new object[] { "SELECT FileName FROM File" });
                    var vt = fileView.GetType();
                    vt.InvokeMember("Execute", System.Reflection.BindingFlags.InvokeMethod, null, fileView, null);
                    string lastExe = "";
                    // Every row is read and each name ending in .exe overwrites the previous one. The
                    // exe that survives is therefore the last one the view returns, not the first
                    // one.
                    while (true)
                    {
                        // Fetch returns null after the last row, which ends the loop; a failure
                        // mid-loop lands in the catch and leaves mainExe as "".
                        var rec = vt.InvokeMember("Fetch", System.Reflection.BindingFlags.InvokeMethod, null, fileView, null);
                        if (rec == null) break;
                        // MSI File table format is "<ShortName>|<LongName>" (or just
                        // "<Name>" when the two are identical). Take the long name.
                        var fileRaw = rec.GetType().InvokeMember("StringData",
                            System.Reflection.BindingFlags.GetProperty, null, rec, new object[] { 1 }) as string ?? "";
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(rec);
                        // A "short|long" value keeps the long part, so "APP~1.EXE|App.exe" becomes
                        // "App.exe".
                        string fname = fileRaw.Contains('|') ? fileRaw.Split('|')[1] : fileRaw;
                        // The name is tested after trimming but stored as read.
                        if (!string.IsNullOrWhiteSpace(fname) && fname.Trim().EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) lastExe = fname;
                    }
                    mainExe = lastExe;
                }
                catch { }
                finally
                {
                    if (fileView != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(fileView); } catch { } }
                }
            }
            catch { }
            finally
            {
                // Database and installer are released last, in the finally, whether or not any
                // query succeeded.
                if (db != null)           { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(db); } catch { } }
                if (installerObj != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(installerObj); } catch { } }
            }

            // Parts that failed come back as empty strings, so a result may hold a product code
            // with no exe, or none of the three.
            return new PublishPackagePage.MsiProperties(productCode, installDir, mainExe);
        }
    }
}
