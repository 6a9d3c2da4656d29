/*
 * Defines the settings records for a software packaging and publishing workflow, and the runtime
 * records for download links found for an app. DownloadSourceEntry is the central record: most
 * settings are flat strings written to JSON as they are. Its dependency and supersedence entries
 * live in two JsonIgnore lists instead. The OnSerializing hook flattens those lists into numbered
 * keys in the Extra dictionary just before writing, and the OnDeserialized hook rebuilds the lists
 * from those keys just after reading. Extra is therefore state shared by both hooks, and it also
 * catches any JSON property that has no matching C# property. The other classes are plain data
 * holders with no behaviour.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SwiftPack.Views
{
    // ══════════════════════════════════════════════════════════════════════════
    //  DetectionRule — one detection rule in the Manual Rules list
    //    MSI Rule, File Rule, Registry Rule or Default Script
    // ══════════════════════════════════════════════════════════════════════════
    class DetectionRule
    {
        /// <summary>
        /// The class has no access modifier, so it is internal, unlike its public neighbours.
        /// RuleType names which of the field groups below the rule is meant to use, but nothing
        /// here stops other groups from holding values too.
        /// </summary>
        public string RuleType  { get; set; } = "File";  // MSI | File | Registry | Default Script
        public bool   IsDefault { get; set; } = false;
        /// <summary>
        /// There is no initializer, so a new rule starts with Enabled false, the same as the
        /// explicit default on IsDefault.
        /// </summary>
        public bool   Enabled   { get; set; }

        // MSI Rule
        public string MsiProductCode  { get; set; } = "";
        public string MsiVersion      { get; set; } = "";
        /// <summary>
        /// This defaults to "Not configured", while FileCheck and RegCheck default to an empty
        /// string even though their listed options include "Not configured".
        /// </summary>
        public string MsiCheck        { get; set; } = "Not configured"; // Not configured|Version check enabled|Skip version check
        public string MsiOperator     { get; set; } = "";

        // File Rule
        public string FilePath        { get; set; } = "";
        public string FileName        { get; set; } = "";
        public string FileCheck       { get; set; } = "";   // Not configured | Check version | Check date and time
        public string FileOperator    { get; set; } = "";
        public string FileValue       { get; set; } = "";
        public string FileFullPath    { get; set; } = "";
        public string FileTimeValue   { get; set; } = "";
        public bool   File32Bit       { get; set; } = false;

        // Registry Rule
        public string RegKeyPath      { get; set; } = "";
        /// <summary>
        /// This holds the registry value name; the data to compare against is kept separately in
        /// RegValueData.
        /// </summary>
        public string RegValue        { get; set; } = "";      // = regValueName
        public string RegCheck        { get; set; } = "";      // Not configured|String comparison|Integer comparison|Check existence
        public string RegOperator     { get; set; } = "";
        public string RegValueData    { get; set; } = "";
        public bool   Reg32Bit        { get; set; } = false;

        // Default Script
        public string ScriptPath         { get; set; } = "";
        public bool   ScriptEnforce      { get; set; } = false;
        public bool   ScriptRun32        { get; set; } = false;
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  DependencyItem — a single App Dependency entry
    // ══════════════════════════════════════════════════════════════════════════
    public class DependencyItem
    {
        public string AppName      { get; set; } = "";
        /// <summary>
        /// The GUID is kept as plain text and is not parsed or validated here.
        /// </summary>
        public string AppID        { get; set; } = "";   // GUID
        /// <summary>
        /// This is a "Yes"/"No" string, not a bool; OnSerializing writes "No" for any blank value,
        /// and OnDeserialized does the same when reading.
        /// </summary>
        public string AutoInstall  { get; set; } = "No";
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  SupersedenceItem — a single Supersedence entry
    // ══════════════════════════════════════════════════════════════════════════
    public class SupersedenceItem
    {
        public string AppName                  { get; set; } = "";
        public string AppID                    { get; set; } = "";   // GUID
        /// <summary>
        /// This follows the same "Yes"/"No" convention as AutoInstall, with blanks normalised to
        /// "No" in both hooks.
        /// </summary>
        public string UninstallPreviousVersion { get; set; } = "No";
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  DownloadSourceEntry — the full per-application configuration record
    //
    //  Fields without a named property are captured via JsonExtensionData
    //  so nothing is lost on round-trips.
    // ══════════════════════════════════════════════════════════════════════════
    public class DownloadSourceEntry : IJsonOnSerializing, IJsonOnDeserialized
    {
        // ════════════════════════════════════════════════════════════════════
        //  Source Application
        // ════════════════════════════════════════════════════════════════════
        public string SourceAppVendor { get; set; } = "";
        public string SourceAppName   { get; set; } = "";
        public string SourceAppVersion{ get; set; } = "";
        /// <summary>
        /// This defaults to winget, so a record read from JSON without an ApiType key keeps
        /// "winget" from the initializer.
        /// </summary>
        public string ApiType          { get; set; } = "winget"; // github|winget|vendor|webpage|static|manual
        public string GitHubRepo       { get; set; } = "";
        public string WingetPackageId  { get; set; } = "";
        public string VendorApiId      { get; set; } = "";
        public string DownloadPageUrl  { get; set; } = "";
        public string Category         { get; set; } = "";

        // Download preference & schedule
        public string DownloadPreference    { get; set; } = "EXE_x64";
        /// <summary>
        /// Switch-like settings throughout this record are "Yes"/"No" strings rather than bools, so
        /// the JSON holds them as text.
        /// </summary>
        public string LockDownloadPreference { get; set; } = "No";
        public string AutoDownloadSource     { get; set; } = "No";
        public string DownloadFrequency      { get; set; } = ""; // Daily|Weekly|Monthly|Yearly|Hours
        /// <summary>
        /// The schedule fields are free text in the formats shown; nothing in this class parses or
        /// checks them against DownloadFrequency.
        /// </summary>
        public string DownloadScheduleDays   { get; set; } = ""; // day name e.g. "Wednesday"
        public string DownloadScheduleDate   { get; set; } = ""; // dd e.g. "26"
        public string DownloadScheduleTime   { get; set; } = ""; // HH:mm e.g. "10:00"
        public string DownloadScheduleMonth  { get; set; } = ""; // Monthly download Month
        public string DownloadScheduleYear   { get; set; } = ""; // Yearly download Year
        public string DownloadScheduleHour   { get; set; } = ""; // Hours download Hour
        public string DownloadOccurrence     { get; set; } = ""; // First|Second|Third|Fourth|Every Week

        // Silent install/uninstall
        public string SilentInstallParameterMSI   { get; set; } = "";
        public string SilentUninstallParameterMSI { get; set; } = "";
        public string SilentInstallParameterEXE   { get; set; } = "";
        public string SilentUninstallParameterEXE { get; set; } = "";
        public string InstallSourceSilently       { get; set; } = "No";
        public string UninstallSourceSilently     { get; set; } = "No";
        public string CreateMST                   { get; set; } = "";
        public string RemoveDesktopShortcut       { get; set; } = "";
        public string CreatePackage               { get; set; } = "";
        /// <summary>
        /// This is a separate property from SourceDownloadConfig.PSADTTemplateFolder, and nothing
        /// here keeps the two in sync.
        /// </summary>
        public string PSADTTemplateFolder        { get; set; } = "";
        public string PackageTemplateFolder      { get; set; } = "";

        // ════════════════════════════════════════════════════════════════════
        //  Package
        // ════════════════════════════════════════════════════════════════════
        public string AppVendor              { get; set; } = "";
        public string AppName                { get; set; } = "";
        public string AppVersion             { get; set; } = "";
        public string CloseApps              { get; set; } = "";
        public string AddInstallName         { get; set; } = "";
        public string AddInstallTitle        { get; set; } = "";
        public string AddNoRemove            { get; set; } = "Yes";
        public string AddNoModify            { get; set; } = "Yes";
        public string AddNoRepair            { get; set; } = "Yes";
        public string InstallPackage         { get; set; } = "No";
        public string UninstallPackage       { get; set; } = "No";
        public string UninstallPath          { get; set; } = "";
        public string PSADTInstallCommand    { get; set; } = "";
        public string PSADTUninstallCommand  { get; set; } = "";
        public string SourceInstallCommand   { get; set; } = "";
        public string SourceUninstallCommand { get; set; } = "";
        public string ShowMessageBox         { get; set; } = "Yes";
        /// <summary>
        /// InstallBehaviour, spelt this way and defaulting to "System", is a different property
        /// from InstallBehavior in the Requirements group below, which defaults to empty. Each is
        /// written under its own JSON name.
        /// </summary>
        public string InstallBehaviour       { get; set; } = "System";
        // Intune Package Mode options
        public string CreateIntunewin        { get; set; } = "No";
        public string PublishSettings        { get; set; } = "No";

        // ════════════════════════════════════════════════════════════════════
        //  Intune Settings
        // ════════════════════════════════════════════════════════════════════
        public string PublishToIntune             { get; set; } = "No";
        public string AddSupersedenceAutomatically { get; set; } = "Yes";

        // Email
        public string AppOwnerEmail    { get; set; } = "";
        public string SendMailToAppOwner { get; set; } = "No";
        public string MailSubject      { get; set; } = "";
        public string MailBody         { get; set; } = "";

        // Intune-specific fields
        public string IntuneAppName    { get; set; } = "";   // App Name (IntuneAppName)
        public string IntuneAppVendor  { get; set; } = "";   // App Vendor (IntuneAppVendor)
        public string IntuneAppVersion { get; set; } = "";   // App Version (IntuneAppVersion)
        public string IntuneCategory   { get; set; } = "Business"; // App Category (IntuneCategory)
        public string FeaturedApp      { get; set; } = "";   // Featured?
        public string Description      { get; set; } = "";   // Description / "App Description"
        public string Developer        { get; set; } = "";
        public string Owner            { get; set; } = "";
        public string InformationURL   { get; set; } = "";
        public string PrivacyURL       { get; set; } = "";
        public string Notes            { get; set; } = "";
        public string Logo             { get; set; } = "";

        // Commands
        public string InstallCommand   { get; set; } = "";
        public string UninstallCommand { get; set; } = "";

        // Requirements
        public string AllowAvailableUninstall    { get; set; } = "";
        public string InstallBehavior            { get; set; } = "";
        /// <summary>
        /// This is a string like the others, so "60" is text, and any numeric use depends on the
        /// reader parsing it.
        /// </summary>
        public string InstallationTime           { get; set; } = "60";
        public string DeviceRestartBehaviour     { get; set; } = "";
        public string MinimumOperatingSystem     { get; set; } = "";
        public string OperatingSystemArchitecture { get; set; } = "";

        /// <summary>
        /// RulesFormat and the three DetectionType flags sit beside the flat Detection* fields
        /// below. These fields are strings, whereas the matching DetectionRule fields, such as
        /// File32Bit, are bools.
        /// </summary>
        public string RulesFormat               { get; set; } = "Manual detection rules";
        public string DetectionTypeMSI          { get; set; } = "No";
        public string DetectionTypeFile         { get; set; } = "No";
        public string DetectionTypeRegistry     { get; set; } = "No";
        public string DetectionMsiVersionCheck  { get; set; } = "";
        public string DetectionMsiOperator      { get; set; } = "";
        public string DetectionMsiValue         { get; set; } = "";
        public string DetectionMsiProductCode   { get; set; } = "";
        public string DetectionFileFolderPath   { get; set; } = "";
        public string DetectionFileFileName     { get; set; } = "";
        public string DetectionFileDetectionMethod { get; set; } = "";
        public string DetectionFileOperator     { get; set; } = "";
        public string DetectionFileValue        { get; set; } = "";
        public string DetectionFileSizeValue    { get; set; } = "";
        public string DetectionFileDateValue    { get; set; } = "";
        public string DetectionFileTimeValue    { get; set; } = "";
        /// <summary>
        /// These 32-bit and signature-check switches are strings here, unlike the bool fields on
        /// DetectionRule.
        /// </summary>
        public string DetectionFile32Bit        { get; set; } = "";
        public string DetectionRegKeyPath       { get; set; } = "";
        public string DetectionRegValueName     { get; set; } = "";
        public string DetectionRegDetectionMethod { get; set; } = "";
        public string DetectionRegOperator      { get; set; } = "";
        public string DetectionRegistryValue    { get; set; } = "";
        public string DetectionReg32Bit         { get; set; } = "";
        public string DetectionScriptFile       { get; set; } = "";
        public string DetectionScriptEnforceSignatureCheck { get; set; } = "";
        public string DetectionScriptRunAs32Bit { get; set; } = "";

        // Assignments
        public string GroupName               { get; set; } = "";
        public string AssignmentsAvailable    { get; set; } = "";

        // ════════════════════════════════════════════════════════════════════
        //  App Dependencies & Supersedence
        //  Stored in both fixed [JsonIgnore] slots and in the
        //  Dependencies/Supersedences lists.
        //
        //  On serialisation: the lists are projected into Extra as
        //  numbered keys.
        // ════════════════════════════════════════════════════════════════════

        // Fixed slots
        [JsonIgnore] public string Dependency1       { get; set; } = "";
        /// <summary>
        /// The fixed slots are JsonIgnore, and neither hook reads or writes them. Their values are
        /// therefore absent from the JSON written here, and after a read they hold only their
        /// initializer defaults.
        /// </summary>
        [JsonIgnore] public string Dependency2       { get; set; } = "";
        [JsonIgnore] public string Dependency3       { get; set; } = "";
        [JsonIgnore] public string Dependency4       { get; set; } = "";
        [JsonIgnore] public string AutoInstallDependency1 { get; set; } = "No";
        [JsonIgnore] public string AutoInstallDependency2 { get; set; } = "No";
        [JsonIgnore] public string AutoInstallDependency3 { get; set; } = "No";
        [JsonIgnore] public string AutoInstallDependency4 { get; set; } = "No";

        /// <summary>
        /// The key-cleaning regex also matches names shaped like these slots, such as Supersedence2
        /// or UninstallPreviousVersion4. Any such key sitting in Extra is therefore removed before
        /// each write.
        /// </summary>
        [JsonIgnore] public string Supersedence1             { get; set; } = "";
        [JsonIgnore] public string Supersedence2             { get; set; } = "";
        [JsonIgnore] public string Supersedence3             { get; set; } = "";
        [JsonIgnore] public string Supersedence4             { get; set; } = "";
        [JsonIgnore] public string UninstallPreviousVersion1 { get; set; } = "No";
        [JsonIgnore] public string UninstallPreviousVersion2 { get; set; } = "No";
        [JsonIgnore] public string UninstallPreviousVersion3 { get; set; } = "No";
        [JsonIgnore] public string UninstallPreviousVersion4 { get; set; } = "No";

        // List-based representation
        [JsonIgnore] public List<DependencyItem>  Dependencies  { get; set; } = new();
        /// <summary>
        /// The lists reach JSON only through OnSerializing, and OnDeserialized replaces them with
        /// new lists built from Extra.
        /// </summary>
        [JsonIgnore] public List<SupersedenceItem> Supersedences { get; set; } = new();

        // ════════════════════════════════════════════════════════════════════
        //  Extra — captures every other field that has no named C# property,
        //  preventing silent data loss.
        // ════════════════════════════════════════════════════════════════════
        [JsonExtensionData]
        public Dictionary<string, object> Extra { get; set; } = new();

        // Document copy options — not serialised
        [JsonIgnore] public string CopyLogsToDocuments  { get; set; } = "No";
        /// <summary>
        /// These copy options are JsonIgnore and are not touched by either hook, so they never
        /// round-trip and read back as "No".
        /// </summary>
        [JsonIgnore] public string CopyCSVToDocuments   { get; set; } = "No";
        [JsonIgnore] public string CopyHtmlToDocuments  { get; set; } = "No";
        [JsonIgnore] public string CopytxtToDocuments   { get; set; } = "No";
        [JsonIgnore] public string CopydocxToDocuments  { get; set; } = "No";

        // ── Serialisation hook ───────────────────────────────────────────────
        // Called by System.Text.Json before writing. Injects dynamic dep/sup
        // fields into Extra.
        // Clears any stale dep/sup keys in Extra first to avoid duplicates.
        void IJsonOnSerializing.OnSerializing()
        {
            // Extra has a public setter and may have been set to null, so it is recreated before
            // the indexer writes below. The removal that follows snapshots the matching keys with
            // ToList, because removing from a dictionary while enumerating its Keys throws.
            Extra ??= new();

            // Remove any previously-written dep/sup keys
            foreach (var k in Extra.Keys.Where(k => IsDynamicDepSupKey(k)).ToList())
                Extra.Remove(k);

            // Key numbers come from the list position, so skipped entries leave gaps. For example,
            // Dependencies [A, blank, C] writes keys 1 and 3 only. Reading that back yields [A,
            // C], so on the next write C becomes number 2.
            for (int i = 0; i < Dependencies.Count; i++)
            {
                var d = Dependencies[i];
                int n = i + 1;
                // An entry is written when either the name or the ID has visible text; an entry
                // where both are null, empty or whitespace-only produces no keys.
                if (!string.IsNullOrWhiteSpace(d.AppName) || !string.IsNullOrWhiteSpace(d.AppID))
                {
                    Extra[$"DependencyAppName{n}"]   = d.AppName ?? "";
                    Extra[$"DependencyAppID{n}"]      = d.AppID   ?? "";
                    // Unlike the name and ID, which are written as they are (null becomes ""), a
                    // blank AutoInstall is normalised to "No".
                    Extra[$"DependencyAutoInstall{n}"] = string.IsNullOrWhiteSpace(d.AutoInstall)
                                                          ? "No" : d.AutoInstall;
                }
            }
            // Supersedences follow the same pattern as dependencies: list position plus one gives
            // the key number, and blank entries leave gaps.
            for (int i = 0; i < Supersedences.Count; i++)
            {
                var s = Supersedences[i];
                int n = i + 1;
                if (!string.IsNullOrWhiteSpace(s.AppName) || !string.IsNullOrWhiteSpace(s.AppID))
                {
                    Extra[$"SupersedenceAppName{n}"]              = s.AppName ?? "";
                    Extra[$"SupersedenceAppID{n}"]                 = s.AppID   ?? "";
                    Extra[$"SupersedenceUninstallPreviousVersion{n}"] =
                        string.IsNullOrWhiteSpace(s.UninstallPreviousVersion) ? "No" : s.UninstallPreviousVersion;
                }
            }
        }

        // ── Deserialisation hook ─────────────────────────────────────────────
        // Called by System.Text.Json after reading. Pulls dep/sup lists out of
        // Extra.
        void IJsonOnDeserialized.OnDeserialized()
        {
            // Both lists are replaced before anything else, so the result reflects only what was
            // read into Extra, and they are non-null even when Extra is null.
            Dependencies  = new();
            Supersedences = new();
            if (Extra == null) return;

            // Helper: read a key that may be stored as string or any other type
            string ExtraText(string key)
            {
                // A missing key and a key holding JSON null both read as an empty string, so
                // either one counts as absent in the checks below.
                if (!Extra.TryGetValue(key, out var raw) || raw == null) return "";
                // Values captured during reading arrive as JsonElement. String values are
                // unwrapped with GetString so no quotes remain, and other kinds use ToString,
                // which returns the raw JSON text; for example, the number 5 becomes "5".
                if (raw is System.Text.Json.JsonElement je)
                    return je.ValueKind == System.Text.Json.JsonValueKind.String
                           ? je.GetString() ?? ""
                           : je.ToString();
                // Values that are not JsonElement, such as the plain strings OnSerializing stores
                // in Extra, fall back to ToString.
                return raw.ToString() ?? "";
            }

            // Only numbers 1 through 50 are read, and gaps are skipped. Keys numbered 1, 2 and 5
            // therefore give a three-item list in that order. The keys themselves stay in Extra
            // after this method.
            for (int i = 1; i <= 50; i++)
            {
                string name = ExtraText($"DependencyAppName{i}");
                string guid = ExtraText($"DependencyAppID{i}");
                string ai   = ExtraText($"DependencyAutoInstall{i}");
                // The test is on Length, not whitespace, so a whitespace-only name or ID is kept
                // here even though OnSerializing would not have written it.
                if (name.Length == 0 && guid.Length == 0) continue;
                Dependencies.Add(new DependencyItem
                {
                    AppName     = name,
                    AppID       = guid,
                    AutoInstall = string.IsNullOrWhiteSpace(ai) ? "No" : ai,
                });
            }
            // This uses the same 1 to 50 range, gap skipping and empty test as the dependency loop
            // above.
            for (int i = 1; i <= 50; i++)
            {
                string name = ExtraText($"SupersedenceAppName{i}");
                string guid = ExtraText($"SupersedenceAppID{i}");
                string up   = ExtraText($"SupersedenceUninstallPreviousVersion{i}");
                if (name.Length == 0 && guid.Length == 0) continue;
                Supersedences.Add(new SupersedenceItem
                {
                    AppName                  = name,
                    AppID                    = guid,
                    UninstallPreviousVersion = string.IsNullOrWhiteSpace(up) ? "No" : up,
                });
            }
        }

        /// <summary>
        /// The pattern is anchored at both ends and needs one or more trailing digits.
        /// "DependencyAppName3" and "Dependency3" both match, so the bare prefixes also remove
        /// fixed-slot style keys. "DependencyCount" does not match because it has no digits.
        /// </summary>
        private static bool IsDynamicDepSupKey(string k) =>
            System.Text.RegularExpressions.Regex.IsMatch(k,
                @"^(DependencyAppName|DependencyAppID|DependencyAutoInstall" +
                @"|SupersedenceAppName|SupersedenceAppID|SupersedenceUninstallPreviousVersion" +
                @"|Dependency|AutoInstallDependency|Supersedence|UninstallPreviousVersion)\d+$");
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  SourceDownloadConfig — shared paths used when downloading source files
    // ══════════════════════════════════════════════════════════════════════════
    public class SourceDownloadConfig
    {
        /// <summary>
        /// These are plain path strings with empty defaults; nothing here checks that they exist or
        /// are rooted.
        /// </summary>
        public string SourceDownloadPath     { get; set; } = "";
        public string PackageInputFolder     { get; set; } = "";
        public string PackageOutputFolder    { get; set; } = "";
        public string AppVersionReportPath   { get; set; } = "";
        public string PSADTTemplateFolder    { get; set; } = "";
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  DownloadLink — runtime model populated by the fetch/check logic
    // ══════════════════════════════════════════════════════════════════════════
    public class DownloadLink
    {
        /// <summary>
        /// Each link is a set of free-text labels plus a URL string; nothing here validates the URL
        /// or restricts Type and Arch.
        /// </summary>
        public string Label { get; set; } = "";
        public string Type  { get; set; } = "";
        public string Arch  { get; set; } = "";
        public string Url   { get; set; } = "";
    }

    /// <summary>
    /// This runtime record has no JSON hooks or ignored members, and Links starts as an empty
    /// non-null list, so callers can add to it directly.
    /// </summary>
    public class AppDownloadInfo
    {
        public string       SourceAppName    { get; set; } = "";
        public string       SourceAppVendor  { get; set; } = "";
        public string       Version          { get; set; } = "";
        /// <summary>
        /// The listed source values match ApiType's options except for "manual".
        /// </summary>
        public string       Source           { get; set; } = "";   // winget|github|vendor|webpage|static
        public List<DownloadLink> Links      { get; set; } = new();
        public string PageUrl               { get; set; } = "";
    }
}
