/*
 * Builds the Intune publish form at runtime, one labelled text box per FormFields entry kept in
 * _fields, which most string properties read and write through their caller name, so each property
 * name is also its row key. Two fill paths merge values by taking the first non-blank candidate:
 * Prefill from a saved Intune entry, and AutoFillFromPackage after a package run. Each path
 * replaces the detection rules, dependencies, supersedences and assignments only when its source
 * yields some (AutoFillFromPackage always replaces the rules). Publishing saves through
 * OnSaveRequested, then runs the PowerShell template off the UI thread on the JSON beside the
 * .intunewin, streaming output to the page and a log file, and sets AutoFlowStatus before
 * OnPublishComplete runs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SwiftPack.Views
{
    /// <summary>
    /// Publish step of the Auto Package page: the Intune app form (details, commands,
    /// requirements, detection, assignments, dependencies), saved as the settings JSON through
    /// <see cref="OnSaveRequested"/> and published with the AutoPackage_PublishToIntune.ps1 template.
    /// </summary>
    public partial class AutoPublishPage : Page
    {
        /// <summary>
        /// A fixed location in the Templates folder under the program's install folder in Program
        /// Files; RunPublishScript passes it quoted to powershell.exe -File.
        /// </summary>
        internal static readonly string PublishScriptPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Solvelix", "SwiftPack Studio", "Templates", "AutoPackage_PublishToIntune.ps1");

        // The form's text rows: key (the property name where there is one) and label.
        private static readonly (string Key, string Label)[] FormFields =
        {
            (nameof(AppName), "App name"), (nameof(AppVendor), "Publisher"), (nameof(AppVersion), "Version"),
            (nameof(Description), "Description"), (nameof(Category), "Category"), (nameof(FeaturedApp), "Featured app"),
            (nameof(Developer), "Developer"), (nameof(Owner), "Owner"), (nameof(InformationURL), "Information URL"),
            (nameof(PrivacyURL), "Privacy URL"), (nameof(Notes), "Notes"), (nameof(IconPath), "Logo"),
            (nameof(InstallCmd), "Install command"), (nameof(UninstallCmd), "Uninstall command"),
            (nameof(AllowAvailableUninstall), "Allow available uninstall"), (nameof(InstallBehavior), "Install behavior"),
            (nameof(InstallationTime), "Installation time (minutes)"), (nameof(DeviceRestartBehavior), "Device restart behavior"),
            (nameof(MinimumOperatingSystem), "Minimum operating system"), (nameof(OperatingSystemArchitecture), "Architecture"),
            ("RequiredDiskSpaceMB", "Required disk space (MB)"), ("RequiredMemoryMB", "Required memory (MB)"),
            (nameof(DeploymentType), "Deployment type"), (nameof(RulesFormat), "Rules format"),
            (nameof(DetectionFileDateValue), "Detection file date"), (nameof(DetectionFileTimeValue), "Detection file time"),
            (nameof(DetectionFileSizeValue), "Detection file size (MB)"), (nameof(DetectionScriptFile), "Detection script"),
            ("AppOwnerEmail", "App owner email"), ("SendMailToAppOwner", "Send mail to app owner"),
            ("MailSubject", "Mail subject"), ("MailBody", "Mail body"), (nameof(IntunewinFilePath), ".intunewin file"),
        };

        /// <summary>
        /// Text boxes keyed by FormFields key. A property whose name has no row throws
        /// KeyNotFoundException on get or set. The four rows keyed by string literals have no
        /// property and are reached only through Fill.
        /// </summary>
        private readonly Dictionary<string, TextBox> _fields = new();
        /// <summary>
        /// Assignment, dependency and supersedence lists are shown only through RefreshLists, which
        /// must run after any change to them.
        /// </summary>
        private readonly List<AutoAssignmentEntry> _assignments = new();
        private readonly List<AutoDependencyEntry> _dependencies = new();
        private readonly List<AutoSupersedenceEntry> _supersedences = new();
        /// <summary>
        /// May stay null; every use goes through ?., so the page still works without a context.
        /// </summary>
        private IAutoPackageContext? _ctx;
        /// <summary>
        /// Root of the package. It is searched for uninstall .exe candidates, its Documents
        /// subfolder is listed, and its last path segment names the settings JSON and publish log.
        /// </summary>
        private string _packageFolder = "";
        /// <summary>
        /// Set by SetDetectionWants and read only by AutoFillFromPackage, where each flag is ORed
        /// with the entry's own detection type.
        /// </summary>
        private bool _wantMsi, _wantFile, _wantReg;

        /// <summary>Writes the settings JSON for the current package (Save button and before publishing).</summary>
        public Action? OnSaveRequested { get; set; }
        /// <summary>Runs when a publish has ended; AutoFlowStatus "PublishToIntune" holds its outcome.</summary>
        public Action? OnPublishComplete { get; set; }

        /// <summary>
        /// Always swapped for a new list, never edited in place, so a list read earlier is not
        /// changed by a later fill or ClearAll.
        /// </summary>
        public List<AutoDetectionRule> DetectionRules { get; private set; } = new();
        /// <summary>
        /// Start is set and end reset to null when a publish begins; end is set once the script has
        /// exited.
        /// </summary>
        public DateTime? PublishStartTime { get; private set; }
        public DateTime? PublishEndTime { get; private set; }
        /// <summary>
        /// Set before the publish script starts, so it names the log even when the run fails.
        /// </summary>
        public string PublishLogPath { get; private set; } = "";

        /// <summary>
        /// Get and Set take the property name as the row key; Get trims the text, and Set writes ""
        /// for null.
        /// </summary>
        public string AppName { get => Get(); set => Set(value); }
        public string AppVendor { get => Get(); set => Set(value); }
        public string AppVersion { get => Get(); set => Set(value); }
        public string Description { get => Get(); set => Set(value); }
        public string Category { get => Get(); set => Set(value); }
        public string FeaturedApp { get => Get(); set => Set(value); }
        public string Developer { get => Get(); set => Set(value); }
        public string Owner { get => Get(); set => Set(value); }
        public string InformationURL { get => Get(); set => Set(value); }
        public string PrivacyURL { get => Get(); set => Set(value); }
        public string Notes { get => Get(); set => Set(value); }
        /// <summary>Null while no logo is set.</summary>
        public string? IconPath { get => Get() is { Length: > 0 } p ? p : null; set => Set(value); }
        public string InstallCmd { get => Get(); set => Set(value); }
        public string UninstallCmd { get => Get(); set => Set(value); }
        public string AllowAvailableUninstall { get => Get(); set => Set(value); }
        public string InstallBehavior { get => Get(); set => Set(value); }
        public string InstallationTime { get => Get(); set => Set(value); }
        public string DeviceRestartBehavior { get => Get(); set => Set(value); }
        public string MinimumOperatingSystem { get => Get(); set => Set(value); }
        public string OperatingSystemArchitecture { get => Get(); set => Set(value); }
        public string DeploymentType { get => Get(); set => Set(value); }
        public string RulesFormat { get => Get(); set => Set(value); }
        public string DetectionFileDateValue { get => Get(); set => Set(value); }
        public string DetectionFileTimeValue { get => Get(); set => Set(value); }
        public string DetectionFileSizeValue { get => Get(); set => Set(value); }
        public string DetectionScriptFile { get => Get(); set => Set(value); }
        public string IntunewinFilePath { get => Get(); set => Set(value); }
        /// <summary>
        /// The two script options are check boxes, not rows, so ClearAll and both fill paths set
        /// them separately.
        /// </summary>
        public bool DetectionScriptEnforceSignature { get => ChkEnforceSignature.IsChecked == true; set => ChkEnforceSignature.IsChecked = value; }
        public bool DetectionScriptRunAs32Bit { get => ChkRunAs32Bit.IsChecked == true; set => ChkRunAs32Bit.IsChecked = value; }

        /// <summary>
        /// Rows go into FormPanel in FormFields order, with a 200-pixel label column and the box in
        /// the second column.
        /// </summary>
        public AutoPublishPage()
        {
            InitializeComponent();
            foreach (var (key, label) in FormFields)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                var box = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
                Grid.SetColumn(box, 1);
                row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(box);
                FormPanel.Children.Add(row);
                // Registered by key so that the property accessors and Fill can find the box.
                _fields[key] = box;
            }
            // Any change to the Logo row refreshes the preview, including changes from Fill, Set
            // and ClearAll.
            _fields[nameof(IconPath)].TextChanged += (_, _) => ShowLogo();
        }

        /// <summary>
        /// The key defaults to the calling member's name, so the InstallCmd getter reads
        /// _fields["InstallCmd"].
        /// </summary>
        private string Get([CallerMemberName] string key = "") => _fields[key].Text.Trim();
        private void Set(string? value, [CallerMemberName] string key = "") => _fields[key].Text = value ?? "";
        // Sets a row to the first non-blank value; when all are blank the row keeps its text.
        private void Fill(string key, params string?[] values) { var v = First(values); if (v.Length > 0) _fields[key].Text = v; }
        /// <summary>
        /// Returns the first candidate that is not null or whitespace, trimmed, or "" when there is
        /// none; First(null, "  ", " x ") gives "x".
        /// </summary>
        private static string First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
        /// <summary>
        /// True only for "Yes" or "Check", ignoring case and surrounding spaces; null and every
        /// other text count as false.
        /// </summary>
        private static bool Yes(string? v) => (v?.Trim() ?? "").Equals("Yes", StringComparison.OrdinalIgnoreCase)
                                            || (v?.Trim() ?? "").Equals("Check", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Reads index i of a parallel array, giving "" for a null array, an out-of-range index or
        /// a null item, so a shorter flag array yields blank flags.
        /// </summary>
        private static string At(string[]? a, int i) => a != null && i < a.Length ? a[i] ?? "" : "";

        // Saved commands may be Base64-encoded, as the settings JSON stores them; plain text stays as it is.
        private static string Decode(string? s)
        {
            s = s?.Trim() ?? "";
            // Text that cannot be Base64 (empty, a length not a multiple of 4, or containing
            // spaces) is returned unchanged; "Deploy.exe", with 10 characters, fails the length
            // check.
            if (s.Length == 0 || s.Length % 4 != 0 || s.Any(char.IsWhiteSpace)) return s;
            try
            {
                // A FormatException from characters outside Base64 lands in the catch, and the
                // input is kept.
                var t = Encoding.UTF8.GetString(Convert.FromBase64String(s));
                // The decoded text is used only if re-encoding it gives back exactly the input and
                // it has no control characters; a plain word that merely looks like Base64 fails
                // one of these checks and is kept as it is.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(t)) == s && !t.Any(char.IsControl) ? t : s;
            }
            catch { return s; }
        }

        public void SetContext(IAutoPackageContext ctx) => _ctx = ctx;

        /// <summary>Which detection rule types the package run asks for; read by AutoFillFromPackage.</summary>
        public void SetDetectionWants(bool msi, bool file, bool reg) { _wantMsi = msi; _wantFile = file; _wantReg = reg; }

        /// <summary>
        /// This path also decides where TriggerPublishButton looks for the settings JSON and writes
        /// the publish log.
        /// </summary>
        public void SetIntunewinFilePath(string path) => IntunewinFilePath = path;

        /// <summary>Sets the logo from an icon the data provider fetched.</summary>
        public void PrefillFromDataProvider(string iconFilePath)
        {
            // A path that does not exist leaves the current logo in place.
            if (File.Exists(iconFilePath)) IconPath = iconFilePath;
        }

        // ── File and registry detection methods (Intune's wording) ───────────
        /// <summary>"File or folder exists" / "does not exist": no operator or value.</summary>
        public static bool FileMethodIsExistence(string method) =>
            (method ?? "").Contains("exist", StringComparison.OrdinalIgnoreCase);
        /// <summary>"Key exists" / "Key does not exist": no value name.</summary>
        public static bool RegMethodIsKeyLevel(string method) =>
            (method ?? "").StartsWith("Key", StringComparison.OrdinalIgnoreCase);
        /// <summary>String, integer and version comparisons take an operator and a value.</summary>
        public static bool RegShowsOperatorAndValue(string method, string valueName) =>
            !RegMethodIsKeyLevel(method) && (method ?? "").Contains("comparison", StringComparison.OrdinalIgnoreCase);

        /// <summary>Empties the form and every list.</summary>
        public void ClearAll()
        {
            // Clearing the Logo box fires its TextChanged handler, which also empties the preview
            // image.
            foreach (var box in _fields.Values) box.Clear();
            UninstallSourceText.Clear();
            ExePickerCombo.ItemsSource = null;
            DetectionScriptEnforceSignature = DetectionScriptRunAs32Bit = false;
            // A new list rather than Clear, in line with how the fills replace the rules.
            DetectionRules = new();
            _assignments.Clear();
            _dependencies.Clear();
            _supersedences.Clear();
            _packageFolder = PublishLogPath = "";
            PublishStartTime = PublishEndTime = null;
            LstDocumentation.ItemsSource = null;
            TxtPublishLog.Clear();
            TxtPublishStatus.Text = "";
            // Pushes the now-empty lists to their list boxes.
            RefreshLists();
        }

        /// <summary>
        /// Fills the form from the app's saved Intune entry; blank values leave a row as it is,
        /// and the entry's detection rules, dependencies, supersedence and assignments replace
        /// the current ones when it has any.
        /// </summary>
        public void Prefill(AutoPrefillData d)
        {
            // A blank folder keeps the one already set, for example by an earlier
            // AutoFillFromPackage.
            if (!string.IsNullOrWhiteSpace(d.PackageFolder)) _packageFolder = d.PackageFolder;
            Fill(nameof(AppName), d.AppName); Fill(nameof(AppVendor), d.AppVendor); Fill(nameof(AppVersion), d.AppVersion);
            Fill(nameof(Description), d.Description); Fill(nameof(Category), d.Category); Fill(nameof(FeaturedApp), d.FeaturedApp);
            Fill(nameof(Developer), d.Developer); Fill(nameof(Owner), d.Owner); Fill(nameof(InformationURL), d.InformationURL);
            // The package's logo wins over the saved one, and neither replaces a set logo when
            // both are blank.
            Fill(nameof(PrivacyURL), d.PrivacyURL); Fill(nameof(Notes), d.Notes); Fill(nameof(IconPath), d.PkgLogoPath, d.ExistingIconPath);
            // Commands may be stored as Base64 or plain text; Decode handles both.
            Fill(nameof(InstallCmd), Decode(d.InstallCmdEncoded)); Fill(nameof(UninstallCmd), Decode(d.UninstallCmdEncoded));
            // Replaced only when the entry names a source, so a blank value keeps the current
            // text.
            if (!string.IsNullOrWhiteSpace(d.UninstallSource)) UninstallSourceText.Text = Decode(d.UninstallSource);
            Fill(nameof(AllowAvailableUninstall), d.AllowAvailableUninstall); Fill(nameof(DeploymentType), d.DeploymentType);
            Fill(nameof(InstallBehavior), d.InstallBehavior); Fill(nameof(InstallationTime), d.InstallationTime);
            Fill(nameof(DeviceRestartBehavior), d.DeviceRestartBehavior); Fill(nameof(MinimumOperatingSystem), d.MinimumOperatingSystem);
            Fill(nameof(OperatingSystemArchitecture), d.OperatingSystemArchitecture);
            Fill("RequiredDiskSpaceMB", d.RequiredDiskSpaceMB); Fill("RequiredMemoryMB", d.RequiredMemoryMB);
            Fill(nameof(RulesFormat), d.RulesFormat); Fill(nameof(DetectionFileDateValue), d.FileDateValue);
            Fill(nameof(DetectionFileTimeValue), d.FileTimeValue); Fill(nameof(DetectionFileSizeValue), d.FileSizeValue);
            Fill(nameof(DetectionScriptFile), d.DetectScriptFile);
            // Only a non-blank flag changes a check box, so a missing value leaves the box as it
            // was.
            if (!string.IsNullOrWhiteSpace(d.EnforceSignatureCheck)) DetectionScriptEnforceSignature = Yes(d.EnforceSignatureCheck);
            if (!string.IsNullOrWhiteSpace(d.DetectionScriptRunAs32Bit)) DetectionScriptRunAs32Bit = Yes(d.DetectionScriptRunAs32Bit);
            Fill("AppOwnerEmail", d.AppOwnerEmail); Fill("SendMailToAppOwner", d.SendMailToAppOwner);
            Fill("MailSubject", d.MailSubject); Fill("MailBody", d.MailBody);

            // One rule per detection type flagged "Yes" or "Check"; no rule is dropped here for a
            // blank product code, file name or key.
            var rules = new List<AutoDetectionRule>();
            // The MSI product code prefers MsiProductCode and falls back to ProductCode.
            if (Yes(d.DetectionTypeMSI))
                rules.Add(new AutoDetectionRule { RuleType = "MSI", MsiProductCode = First(d.MsiProductCode, d.ProductCode),
                    MsiCheck = d.MsiCheck, MsiOperator = d.MsiOperator, MsiVersion = d.MsiVersion });
            if (Yes(d.DetectionTypeFile))
                rules.Add(new AutoDetectionRule { RuleType = "File", FilePath = d.FilePath, FileName = d.FileName, FileCheck = d.FileCheck,
                    FileOperator = d.FileOperator, FileValue = d.FileValue, File32Bit = Yes(d.Is32BitFile) });
            if (Yes(d.DetectionTypeRegistry))
                rules.Add(new AutoDetectionRule { RuleType = "Registry", RegKeyPath = d.RegKeyPath, RegValue = d.RegValueName, RegCheck = d.RegCheck,
                    RegOperator = d.RegOperator, RegValueData = d.RegValue, Reg32Bit = Yes(d.Is32BitReg) });
            // An entry with no flagged types keeps the rules already shown.
            if (rules.Count > 0) DetectionRules = rules;
            // Dependencies and supersedences are replaced as a whole, and only when the entry has
            // some.
            if (d.Dependencies.Count > 0)
            {
                _dependencies.Clear();
                _dependencies.AddRange(d.Dependencies.Select(x => new AutoDependencyEntry { AppName = x.AppName, AutoInstall = Yes(x.AutoInstall) }));
            }
            if (d.Supersedences.Count > 0)
            {
                _supersedences.Clear();
                _supersedences.AddRange(d.Supersedences.Select(x => new AutoSupersedenceEntry { AppName = x.AppName, UninstallPrevious = Yes(x.UninstallPreviousVersion) }));
            }
            // The entry carries only Available assignments, which replace the current Available
            // ones and leave Required and Uninstall alone; Required:A plus Available:B with "C;D"
            // becomes Required:A, Available:C, Available:D.
            var available = Assign("Available", d.AssignmentsAvailable).ToList();
            if (available.Count > 0)
            {
                _assignments.RemoveAll(a => a.AssignType == "Available");
                _assignments.AddRange(available);
            }
            // IsNewApp decides which of the two status texts is shown.
            TxtPublishStatus.Text = d.IsNewApp ? "New app: no saved Intune entry" : "Filled from the saved Intune entry";
            RefreshLists();
        }

        /// <summary>
        /// Fills the form after a package run. Per value the staged overrides come first, then
        /// the run's own values, the app entry and the configured Intune settings. A detection
        /// rule is built for each type the run wants or the entry asks for; a registry rule with
        /// no key takes the installed app's Uninstall key, found by its display name.
        /// </summary>
        public void AutoFillFromPackage(string packageFolder, string appName, string appVendor, string appVersion,
            string description, AutoPackageAppEntry? doc, AutoIntuneSettingsOverride? overrides, AutoIntuneSettings preset,
            string[] depsFromJson, string[] autoDeps, string[] suppsFromJson, string[] autoSuperseded,
            string deploymentType, string sourceAppName)
        {
            var o = overrides;
            // A null preset acts as an all-default settings object, so the p.* reads need no null
            // checks.
            var p = preset ?? new AutoIntuneSettings();
            _packageFolder = packageFolder ?? "";
            // Name, publisher and version take the staged override, then the run's value, then the
            // entry, and no preset.
            Fill(nameof(AppName), o?.IntuneAppName, appName, doc?.IntuneAppName);
            Fill(nameof(AppVendor), o?.IntuneAppVendor, appVendor, doc?.IntuneAppVendor);
            Fill(nameof(AppVersion), o?.IntuneAppVersion, appVersion, doc?.IntuneAppVersion);
            Fill(nameof(Description), o?.Description, description, doc?.Description, p.Description);
            Fill(nameof(Category), o?.Category, doc?.IntuneCategory, p.Category);
            Fill(nameof(FeaturedApp), o?.FeaturedApp, doc?.FeaturedApp, p.FeaturedApp);
            Fill(nameof(Developer), o?.Developer, doc?.Developer, p.Developer);
            Fill(nameof(Owner), o?.Owner, doc?.Owner, p.Owner);
            Fill(nameof(InformationURL), o?.InformationURL, doc?.InformationURL, p.InformationURL);
            Fill(nameof(PrivacyURL), o?.PrivacyURL, doc?.PrivacyURL, p.PrivacyURL);
            Fill(nameof(Notes), o?.Notes, doc?.Notes, p.Notes);
            Fill(nameof(IconPath), o?.Logo, doc?.Logo, p.Logo);
            // The last fallback for each command is PsadtDeployRunner.CommandLine for the mode,
            // used only when the override, the decoded entry and the preset are all blank.
            Fill(nameof(InstallCmd), o?.InstallCommand, Decode(doc?.InstallCommand), p.InstallCommand, PsadtDeployRunner.CommandLine("Install"));
            Fill(nameof(UninstallCmd), o?.UninstallCommand, Decode(doc?.UninstallCommand), p.UninstallCommand, PsadtDeployRunner.CommandLine("Uninstall"));
            Fill(nameof(AllowAvailableUninstall), o?.AllowAvailableUninstall, doc?.AllowAvailableUninstall, p.AllowAvailableUninstall);
            Fill(nameof(InstallBehavior), o?.InstallBehavior, doc?.InstallBehavior, p.InstallBehavior);
            Fill(nameof(InstallationTime), o?.InstallationTime, doc?.InstallationTime, p.InstallationTime);
            Fill(nameof(DeviceRestartBehavior), o?.DeviceRestartBehaviour, doc?.DeviceRestartBehaviour, p.DeviceRestartBehaviour);
            // The preset gives its resolved minimum OS as the last candidate.
            Fill(nameof(MinimumOperatingSystem), o?.MinimumOperatingSystem, doc?.MinimumOperatingSystem, p.ResolvedMinimumOs);
            // The preset's architectures are joined with commas, so ["x64","arm64"] gives
            // "x64,arm64"; a null or empty list gives "", which leaves the row as it is.
            Fill(nameof(OperatingSystemArchitecture), o?.OperatingSystemArchitecture, doc?.OperatingSystemArchitecture,
                string.Join(",", p.Architecture ?? new List<string>()));
            // The override's RulesFormat has a non-blank default, so the entry's comes first.
            Fill(nameof(RulesFormat), doc?.RulesFormat, o?.RulesFormat);
            // The run's deployment type comes before the entry's, and neither override nor preset
            // takes part.
            Fill(nameof(DeploymentType), deploymentType, doc?.DeploymentType);
            // For detection values the entry comes before the override, the reverse of the app
            // details above.
            Fill(nameof(DetectionFileDateValue), doc?.DetectionFileDateValue, o?.DetectionFileDateValue);
            Fill(nameof(DetectionFileTimeValue), doc?.DetectionFileTimeValue, o?.DetectionFileTimeValue);
            Fill(nameof(DetectionFileSizeValue), doc?.DetectionFileSizeValue, o?.DetectionFileSizeValue, p.DetectionFileSizeValue);
            Fill(nameof(DetectionScriptFile), doc?.DetectionScriptFile, o?.DetectionScriptFile, p.DetectionScriptFile);
            // Unlike Prefill, both check boxes are always set here, and they are cleared when
            // every candidate is blank.
            DetectionScriptEnforceSignature = Yes(First(doc?.DetectionScriptEnforceSignatureCheck, o?.DetectionScriptEnforceSignatureCheck, p.DetectionScriptEnforceSignatureCheck));
            DetectionScriptRunAs32Bit = Yes(First(doc?.DetectionScriptRunAs32Bit, o?.DetectionScriptRunAs32Bit, p.DetectionScriptRunAs32Bit));
            // Mail rows come from the entry only.
            Fill("AppOwnerEmail", doc?.AppOwnerEmail); Fill("SendMailToAppOwner", doc?.SendMailToAppOwner);
            Fill("MailSubject", doc?.MailSubject); Fill("MailBody", doc?.MailBody);

            var rules = new List<AutoDetectionRule>();
            // The product code comes only from the entry, so without one no MSI rule is made, even
            // when the run asks for MSI detection.
            string productCode = First(doc?.DetectionMsiProductCode);
            if ((_wantMsi || Yes(doc?.DetectionTypeMSI)) && productCode.Length > 0)
                rules.Add(new AutoDetectionRule { RuleType = "MSI", MsiProductCode = productCode,
                    MsiCheck = First(doc?.DetectionMsiVersionCheck, o?.DetectionMsiVersionCheck, p.DetectionMsiVersionCheck),
                    MsiOperator = First(doc?.DetectionMsiOperator, o?.DetectionMsiOperator, p.DetectionMsiOperator),
                    MsiVersion = First(doc?.DetectionMsiValue, appVersion) });
            if (_wantFile || Yes(doc?.DetectionTypeFile))
            {
                var file = new AutoDetectionRule { RuleType = "File",
                    FilePath = First(doc?.DetectionFileFolderPath, o?.DetectionFileFolderPath, p.DetectionFileFolderPath),
                    FileName = First(doc?.DetectionFileFileName, o?.DetectionFileFileName, p.DetectionFileFileName),
                    FileCheck = First(doc?.DetectionFileDetectionMethod, o?.DetectionFileDetectionMethod, p.DetectionFileDetectionMethod),
                    FileOperator = First(doc?.DetectionFileOperator, o?.DetectionFileOperator, p.DetectionFileOperator),
                    FileValue = First(doc?.DetectionFileValue, o?.DetectionFileValue),
                    File32Bit = Yes(First(doc?.DetectionFile32Bit, o?.DetectionFile32Bit, p.DetectionFile32Bit)) };
                // A file rule without a file name is dropped.
                if (file.FileName.Length > 0) rules.Add(file);
            }
            if (_wantReg || Yes(doc?.DetectionTypeRegistry))
            {
                var reg = new AutoDetectionRule { RuleType = "Registry",
                    RegKeyPath = First(doc?.DetectionRegKeyPath, o?.DetectionRegKeyPath, p.DetectionRegKeyPath),
                    RegValue = First(doc?.DetectionRegValueName, o?.DetectionRegValueName, p.DetectionRegValueName),
                    RegCheck = First(doc?.DetectionRegDetectionMethod, o?.DetectionRegDetectionMethod, p.DetectionRegDetectionMethod),
                    RegOperator = First(doc?.DetectionRegOperator, o?.DetectionRegOperator, p.DetectionRegOperator),
                    RegValueData = First(doc?.DetectionRegistryValue),
                    Reg32Bit = Yes(First(doc?.DetectionReg32Bit, o?.DetectionReg32Bit, p.DetectionReg32Bit)) };
                // With no key from any source, the installed app's Uninstall key is looked up,
                // trying sourceAppName and then appName.
                if (reg.RegKeyPath.Length == 0) FillRegistryFromInstalledApp(reg, sourceAppName, appName);
                // A rule still without a key is dropped.
                if (reg.RegKeyPath.Length > 0) rules.Add(reg);
            }
            // Always replaced, even by an empty list, so rules from an earlier Prefill do not
            // survive this call.
            DetectionRules = rules;

            // Pairs names and flags by index and skips blank names without shifting the pairing;
            // names ["A","","B"] with flags ["Yes","No"] give A installed automatically and B not,
            // since At returns "" for index 2.
            var deps = Enumerable.Range(0, depsFromJson?.Length ?? 0).Where(i => !string.IsNullOrWhiteSpace(At(depsFromJson, i)))
                .Select(i => new AutoDependencyEntry { AppName = At(depsFromJson, i).Trim(), AutoInstall = Yes(At(autoDeps, i)) }).ToList();
            if (deps.Count > 0) { _dependencies.Clear(); _dependencies.AddRange(deps); }
            var sups = Enumerable.Range(0, suppsFromJson?.Length ?? 0).Where(i => !string.IsNullOrWhiteSpace(At(suppsFromJson, i)))
                .Select(i => new AutoSupersedenceEntry { AppName = At(suppsFromJson, i).Trim(), UninstallPrevious = Yes(At(autoSuperseded, i)) }).ToList();
            if (sups.Count > 0) { _supersedences.Clear(); _supersedences.AddRange(sups); }
            // Each kind takes the whole first non-blank string of override, entry and preset, with
            // no merging; a blank override and an entry of "G1; G2" give Required:G1 and
            // Required:G2.
            var assignments = Assign("Required", o?.AssignmentsRequired, doc?.AssignmentsRequired, p.AssignmentsRequired)
                .Concat(Assign("Available", o?.AssignmentsAvailable, doc?.AssignmentsAvailable, p.AssignmentsAvailable))
                .Concat(Assign("Uninstall", o?.AssignmentsUninstall, doc?.AssignmentsUninstall, p.AssignmentsUninstall)).ToList();
            // All kinds are replaced together, and only when at least one kind has groups.
            if (assignments.Count > 0) { _assignments.Clear(); _assignments.AddRange(assignments); }
            RefreshLists();
            // The package folder may have changed, so the Documents list is reloaded.
            LoadDocumentation();
        }

        // Group names of one assignment kind, separated by ';' or ','.
        private static IEnumerable<AutoAssignmentEntry> Assign(string type, params string?[] groups) =>
            First(groups).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(g => new AutoAssignmentEntry { AssignType = type, GroupName = g });

        // The Uninstall key of the installed app whose display name is one of the names gives the
        // rule its key (64-bit view first) and, for a comparison, the value to compare with.
        private static void FillRegistryFromInstalledApp(AutoDetectionRule rule, params string[] names)
        {
            // The 64-bit view is searched first, so its match wins; the view that matched sets
            // Reg32Bit.
            foreach (var (view, is32) in new[] { (RegistryView.Registry64, false), (RegistryView.Registry32, true) })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // A view without the Uninstall key moves on to the next view.
                    if (uninstall == null) continue;
                    foreach (var sub in uninstall.GetSubKeyNames())
                    {
                        using var key = uninstall.OpenSubKey(sub);
                        var displayName = (key?.GetValue("DisplayName") as string ?? "").Trim();
                        // A key is chosen only when its trimmed DisplayName equals one of the
                        // names, ignoring case; null names never match, and a key that could not
                        // be opened has an empty display name and is skipped.
                        if (displayName.Length == 0 || !names.Any(n => displayName.Equals(n?.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                        // Written in full hive form, HKEY_LOCAL_MACHINE\…\Uninstall\<subkey>.
                        rule.RegKeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + sub;
                        rule.Reg32Bit = is32;
                        // Data is filled only for comparison methods that have none yet, from the
                        // named value or, when no value name is set, from DisplayVersion.
                        if (RegShowsOperatorAndValue(rule.RegCheck, rule.RegValue) && rule.RegValueData.Length == 0)
                            rule.RegValueData = key!.GetValue(rule.RegValue.Length > 0 ? rule.RegValue : "DisplayVersion")?.ToString() ?? "";
                        // The first matching subkey ends the whole search, both views included.
                        return;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Lists the package's executables as uninstall-source candidates and selects the one the
        /// uninstall source names.
        /// </summary>
        public void RefreshAndAutoSelectUninstaller()
        {
            var exes = new List<string>();
            try
            {
                // A missing folder, or an error while listing, leaves the candidate list empty.
                if (Directory.Exists(_packageFolder))
                    exes.AddRange(Directory.GetFiles(_packageFolder, "*.exe", SearchOption.AllDirectories));
            }
            catch { }
            ExePickerCombo.ItemsSource = exes;
            string source = UninstallSourceText.Text;
            // Picks the first candidate whose file name appears anywhere in the uninstall source
            // text, ignoring case.
            var match = exes.FirstOrDefault(x => source.Contains(Path.GetFileName(x), StringComparison.OrdinalIgnoreCase));
            // Selecting raises SelectionChanged, but the text already names that file, so it is
            // not overwritten.
            if (match != null) ExePickerCombo.SelectedItem = match;
        }

        private void ExePickerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pick replaces the source text only when the text does not already mention that
            // file name, so a full command line that names it keeps its arguments.
            if (ExePickerCombo.SelectedItem is string exe
                && !UninstallSourceText.Text.Contains(Path.GetFileName(exe), StringComparison.OrdinalIgnoreCase))
                UninstallSourceText.Text = exe;
        }

        /// <summary>Lists the package's Documents folder; a double-click opens a file.</summary>
        public void LoadDocumentation()
        {
            try
            {
                // With no package folder the path is "", which Directory.Exists rejects, so the
                // list is emptied.
                string docs = _packageFolder.Length > 0 ? Path.Combine(_packageFolder, "Documents") : "";
                LstDocumentation.ItemsSource = Directory.Exists(docs) ? Directory.GetFiles(docs) : null;
            }
            catch { LstDocumentation.ItemsSource = null; }
        }

        private void LstDocumentation_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the file with its associated program through the shell; a failure to start is
            // ignored.
            if (LstDocumentation.SelectedItem is string file)
                try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); } catch { }
        }

        private void RefreshLists()
        {
            // The list boxes get string snapshots, so later list changes do not show until this
            // runs again.
            LstDetectionRules.ItemsSource = DetectionRules.Select(Describe).ToList();
            LstAssignments.ItemsSource = _assignments.Select(a => $"{a.AssignType}: {a.GroupName}").ToList();
            LstDependencies.ItemsSource = _dependencies.Select(d => d.AppName + (d.AutoInstall ? "  (install automatically)" : "")).ToList();
            LstSupersedence.ItemsSource = _supersedences.Select(s => s.AppName + (s.UninstallPrevious ? "  (uninstall previous version)" : "")).ToList();
        }

        /// <summary>
        /// An MSI rule with check "Yes", operator "&gt;=" and version "1.2" shows as "MSI
        /// &lt;code&gt;  &gt;= 1.2"; any type other than MSI or File is shown in the registry
        /// format.
        /// </summary>
        private static string Describe(AutoDetectionRule r) => r.RuleType switch
        {
            "MSI" => $"MSI  {r.MsiProductCode}" + (Yes(r.MsiCheck) ? $"  {r.MsiOperator} {r.MsiVersion}" : ""),
            "File" => $"File  {r.FilePath}\\{r.FileName}  {r.FileCheck}" + (FileMethodIsExistence(r.FileCheck) ? "" : $" {r.FileOperator} {r.FileValue}"),
            _ => $"Registry  {r.RegKeyPath}" + (RegMethodIsKeyLevel(r.RegCheck) ? "" : $"  [{r.RegValue}]") + $"  {r.RegCheck}"
                 + (RegShowsOperatorAndValue(r.RegCheck, r.RegValue) ? $" {r.RegOperator} {r.RegValueData}" : ""),
        };

        private void ShowLogo()
        {
            // A file that cannot be loaded as an image clears the preview instead of throwing.
            try { ImgLogo.Source = IconPath is { } p && File.Exists(p) ? new BitmapImage(new Uri(p)) : null; }
            catch { ImgLogo.Source = null; }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e) => TriggerSave();
        private void BtnPublish_Click(object sender, RoutedEventArgs e) => TriggerPublishButton();

        /// <summary>Saves the settings JSON through <see cref="OnSaveRequested"/>.</summary>
        public void TriggerSave()
        {
            OnSaveRequested?.Invoke();
            // The time shown is local time as HH:mm:ss.
            TxtPublishStatus.Text = $"Settings saved {DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// Saves the settings, then publishes them with the publish template. The log, the times
        /// and the "PublishToIntune" status are set before <see cref="OnPublishComplete"/> runs.
        /// </summary>
        public async void TriggerPublishButton()
        {
            _ctx?.ActivateTopTab("Publish");
            // Stays disabled until the script has exited, so a second publish cannot start
            // meanwhile.
            BtnPublish.IsEnabled = false;
            PublishStartTime = DateTime.Now;
            PublishEndTime = null;
            TxtPublishLog.Clear();
            // Saving first makes the JSON the script reads match the form.
            TriggerSave();
            // The settings JSON lies in the Intune folder, beside the .intunewin, named after the
            // package folder.
            string name = Path.GetFileName(_packageFolder.TrimEnd('\\', '/'));
            // With IntunewinFilePath "C:\Pkg\App_1.0\Intune\App.intunewin" this gives the folder
            // "…\Intune", the JSON "…\Intune\App_1.0.json" and the log
            // "…\Intune\App_1.0_Publish.log"; without a .intunewin the folder is the package's
            // Intune subfolder.
            string intuneDir = IntunewinFilePath.Length > 0 ? Path.GetDirectoryName(IntunewinFilePath) ?? "" : Path.Combine(_packageFolder, "Intune");
            string json = Path.Combine(intuneDir, name + ".json");
            string logPath = PublishLogPath = Path.Combine(intuneDir, name + "_Publish.log");
            // The script runs on a worker thread, and each output line is sent back to the UI
            // thread through the Dispatcher to be appended.
            int exit = await Task.Run(() => RunPublishScript(json, logPath,
                line => Dispatcher.InvokeAsync(() => { TxtPublishLog.AppendText(line + Environment.NewLine); TxtPublishLog.ScrollToEnd(); })));
            // Only exit code 0 counts as success; the -1 that RunPublishScript returns after an
            // exception counts as failure.
            AutoFlowStatus.Set(AutoFlowStatus.PublishToIntune, exit == 0 ? AutoFlowStatus.State.Ok : AutoFlowStatus.State.Failed);
            PublishEndTime = DateTime.Now;
            BtnPublish.IsEnabled = true;
            OnPublishComplete?.Invoke();
        }

        // Runs the publish template on the settings file and writes each output line, with its
        // time, to the log; returns the exit code.
        private static int RunPublishScript(string json, string logPath, Action<string> show)
        {
            // Output and error events can arrive on different threads at once; the lock keeps
            // their file appends from overlapping, and show is called outside it.
            var gate = new object();
            void Log(string s)
            {
                var line = $"[{DateTime.Now:HH:mm:ss}] {s}";
                lock (gate) { try { File.AppendAllText(logPath, line + Environment.NewLine); } catch { } }
                show(line);
            }
            // Stays -1 when the process never starts or anything throws before the exit code is
            // read.
            int exit = -1;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // Truncates any log from an earlier publish of the same package.
                File.WriteAllText(logPath, "");
                // The throw is caught below, so a missing JSON is logged as an error and reported
                // as exit code -1.
                if (!File.Exists(json)) throw new FileNotFoundException("Settings file not found: " + json);
                Log("Publishing " + json);
                // No profile, no prompts and the Bypass execution policy; both paths are quoted so
                // spaces in them survive.
                var psi = new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{PublishScriptPath}\" -JsonPath \"{json}\"")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
                };
                using var proc = Process.Start(psi)!;
                // A null Data marks the end of the stream and is not logged.
                proc.OutputDataReceived += (_, e) => { if (e.Data != null) Log(e.Data); };
                // Blank error lines are skipped; the others are prefixed with "ERROR: ".
                proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log("ERROR: " + e.Data); };
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // The parameterless WaitForExit also waits until the redirected output has been
                // drained, so every line is logged before the exit code is read.
                proc.WaitForExit();
                exit = proc.ExitCode;
            }
            catch (Exception ex) { Log("ERROR: " + ex.Message); }
            // The closing line is written even after an exception, and reports the final exit
            // code.
            Log(exit == 0 ? "Publish completed." : $"Publish failed with exit code {exit}");
            return exit;
        }

        /// <summary>The saved Intune entry's values for <see cref="Prefill"/>.</summary>
        public class AutoPrefillData
        {
            public string AppName { get; set; } = "";
            public string AppVendor { get; set; } = "";
            public string AppVersion { get; set; } = "";
            public string PackageFolder { get; set; } = "";
            public string Description { get; set; } = "";
            /// <summary>
            /// MSI product code used only when MsiProductCode is blank.
            /// </summary>
            public string ProductCode { get; set; } = "";
            /// <summary>
            /// Base64 or plain text; Prefill runs it through Decode.
            /// </summary>
            public string InstallCmdEncoded { get; set; } = "";
            public string UninstallCmdEncoded { get; set; } = "";
            public string UninstallSource { get; set; } = "";
            public string Category { get; set; } = "";
            public string FeaturedApp { get; set; } = "";
            public string Developer { get; set; } = "";
            public string Owner { get; set; } = "";
            public string InformationURL { get; set; } = "";
            public string PrivacyURL { get; set; } = "";
            public string Notes { get; set; } = "";
            public string AllowAvailableUninstall { get; set; } = "";
            public string DeploymentType { get; set; } = "";
            public string InstallBehavior { get; set; } = "";
            /// <summary>True when the app has no saved Intune entry.</summary>
            public bool IsNewApp { get; set; }
            public string MinimumOperatingSystem { get; set; } = "";
            public string OperatingSystemArchitecture { get; set; } = "";
            public string RequiredDiskSpaceMB { get; set; } = "";
            public string RequiredMemoryMB { get; set; } = "";
            public string InstallationTime { get; set; } = "";
            public string DeviceRestartBehavior { get; set; } = "";
            public string RulesFormat { get; set; } = "";
            /// <summary>
            /// "Yes" or "Check" turns the MSI rule on; the other DetectionType flags work the same
            /// way.
            /// </summary>
            public string DetectionTypeMSI { get; set; } = "";
            public string MsiProductCode { get; set; } = "";
            public string MsiCheck { get; set; } = "";
            public string MsiOperator { get; set; } = "";
            public string MsiVersion { get; set; } = "";
            public string DetectionTypeFile { get; set; } = "";
            public string FilePath { get; set; } = "";
            public string FileName { get; set; } = "";
            public string FileCheck { get; set; } = "";
            public string FileOperator { get; set; } = "";
            public string FileValue { get; set; } = "";
            /// <summary>
            /// The time, date and size values fill the matching detection rows, not the file rule.
            /// </summary>
            public string FileTimeValue { get; set; } = "";
            public string FileDateValue { get; set; } = "";
            public string FileSizeValue { get; set; } = "";
            /// <summary>
            /// Read through Yes, like the other flag strings.
            /// </summary>
            public string Is32BitFile { get; set; } = "";
            public string DetectionTypeRegistry { get; set; } = "";
            public string RegKeyPath { get; set; } = "";
            /// <summary>
            /// Name of the value to read; it becomes the rule's RegValue.
            /// </summary>
            public string RegValueName { get; set; } = "";
            public string RegCheck { get; set; } = "";
            public string RegOperator { get; set; } = "";
            /// <summary>
            /// The data to compare with, which becomes the rule's RegValueData rather than its
            /// RegValue.
            /// </summary>
            public string RegValue { get; set; } = "";
            public string Is32BitReg { get; set; } = "";
            public string DetectionTypeScript { get; set; } = "";
            public string DetectScriptFile { get; set; } = "";
            public string EnforceSignatureCheck { get; set; } = "";
            public string DetectionScriptRunAs32Bit { get; set; } = "";
            /// <summary>
            /// Replace the page's dependencies only when the list is non-empty; each AutoInstall
            /// flag is read through Yes.
            /// </summary>
            public List<DependencyItem> Dependencies { get; set; } = new();
            public List<SupersedenceItem> Supersedences { get; set; } = new();
            /// <summary>
            /// Group names separated by ';' or ','; only the Available kind is stored for a saved
            /// entry.
            /// </summary>
            public string AssignmentsAvailable { get; set; } = "";
            public string AppOwnerEmail { get; set; } = "";
            public string SendMailToAppOwner { get; set; } = "";
            public string MailSubject { get; set; } = "";
            public string MailBody { get; set; } = "";
            /// <summary>The saved logo; <see cref="PkgLogoPath"/> wins over it when both are set.</summary>
            public string ExistingIconPath { get; set; } = "";
            public string PkgLogoPath { get; set; } = "";
        }
    }
}
