/*
 * Defines the JSON-bound models for an automated packaging run: a top-level package config, MST
 * name/value pairs, a block of Intune settings, a flat all-string override of those settings, and
 * a per-app entry. The two converters let loosely typed JSON ("yes", "587") bind to bool and int
 * properties. They are attached per property through attributes, so a bool without the attribute
 * still uses the serializer's strict default handling. Several JsonIgnore getters compute an
 * effective value from a pair of fields: the editor-facing field wins, then the older field, then
 * a fixed default.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace SwiftPack.Views;

/// <summary>
/// Accepts both bool (true/false) and string ("yes"/"true"/"no"/"false") from JSON.
/// </summary>
internal class YesNoBoolConverter : JsonConverter<bool>
{
    /// <summary>
    /// Reads the current token as a bool without ever throwing for a scalar. JSON true and false
    /// pass straight through. A string counts as true only when it is "yes" or "true" in any letter
    /// case, so "YES" gives true while "Y" or "1" give false. The loose match means a typo in the
    /// file quietly turns a flag off instead of failing the load.
    /// </summary>
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.True) return true;
        if (reader.TokenType == JsonTokenType.False) return false;
        if (reader.TokenType == JsonTokenType.String)
        {
            string? val = reader.GetString();
            if (string.Equals(val, "yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(val, "true", StringComparison.OrdinalIgnoreCase)) return true;
            return false; // "no", "false", or anything else
        }
        // Number tokens such as 1 end up here and read as false, as do any other non-string,
        // non-boolean tokens.
        return false;
    }

    /// <summary>
    /// Always writes a real JSON boolean, so a file loaded with "yes" is saved back as true and the
    /// string form does not survive a round trip.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        writer.WriteBooleanValue(value);
    }
}

/// <summary>
/// Accepts both int and string ("587") from JSON.
/// </summary>
internal class FlexibleIntConverter : JsonConverter<int>
{
    /// <summary>
    /// A number token is returned only if it fits in Int32. A string token goes through
    /// int.TryParse, which uses the current culture and allows surrounding whitespace, so " 587 "
    /// gives 587. "587.0", "abc" and 3000000000 all fail both checks.
    /// </summary>
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int i)) return i;
        if (reader.TokenType == JsonTokenType.String && int.TryParse(reader.GetString(), out int s)) return s;
        // Any value that cannot be read gives 0, not the property's initializer. An absent key
        // keeps 587 for SmtpPort, because the converter is not called, but "SmtpPort": "abc"
        // yields 0.
        return 0;
    }
    /// <summary>
    /// Writes a plain number, so a port stored as the string "587" is saved back as 587.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}

/// <summary>
/// Top-level settings for a packaging run. Only the bool properties go through YesNoBoolConverter.
/// String switches such as InstallPackage or CopyLogsToDocuments keep their text exactly as written
/// in the file, defaulting to "No", so any code comparing them has to deal with letter case itself.
/// </summary>
internal class AutoPackageConfig
{
    /// <summary>
    /// Each bool carries its own converter attribute. Without it, System.Text.Json's default
    /// options reject a string like "yes" for a bool property with a JsonException.
    /// </summary>
    [JsonPropertyName("CreateMST"), JsonConverter(typeof(YesNoBoolConverter))] public bool CreateMST { get; set; } = false;
    [JsonPropertyName("RemoveDesktopShortcut"), JsonConverter(typeof(YesNoBoolConverter))] public bool RemoveDesktopShortcut { get; set; } = false;
    [JsonPropertyName("PackageOutputFolder")] public string PackageOutputFolder { get; set; } = "";
    /// <summary>
    /// The default "C:\Temp" doubles as the marker that ResolvedPackageOutputFolder treats as "not
    /// set".
    /// </summary>
    [JsonPropertyName("PackageRootPath")] public string PackageRootPath { get; set; } = @"C:\Temp";
    /// <summary>
    /// The JSON key PSADTTemplateFolder differs from the C# name, so the C# property can be renamed
    /// freely, but changing the attribute breaks existing files.
    /// </summary>
    [JsonPropertyName("PSADTTemplateFolder")] public string TemplateFolderPath { get; set; } = "";
    [JsonPropertyName("InstallPackage")] public string InstallPackage { get; set; } = "No";
    [JsonPropertyName("UninstallPackage")] public string UninstallPackage { get; set; } = "No";
    [JsonPropertyName("CopytxtToDocuments")] public string CopytxtToDocuments { get; set; } = "No";
    [JsonPropertyName("CopydocxToDocuments")] public string CopydocxToDocuments { get; set; } = "No";
    [JsonPropertyName("CopyLogsToDocuments")] public string CopyLogsToDocuments { get; set; } = "No";
    [JsonPropertyName("InstallBehaviour")] public string InstallBehaviour { get; set; } = "System";
    /// <summary>
    /// Picks the output folder in priority order: PackageOutputFolder if non-blank, else
    /// PackageRootPath unless it is exactly "C:\Temp", else "C:\Temp\Auto Package". With
    /// PackageOutputFolder "" and PackageRootPath "D:\Pkgs" the result is "D:\Pkgs". The comparison
    /// is ordinal and case-sensitive, so "c:\temp" or "C:\Temp\" count as custom and are returned
    /// as they are. JsonIgnore keeps this derived value out of saved JSON.
    /// </summary>
    [JsonIgnore]
    public string ResolvedPackageOutputFolder
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PackageOutputFolder)) return PackageOutputFolder;
            if (!string.IsNullOrWhiteSpace(PackageRootPath) && PackageRootPath != @"C:\Temp") return PackageRootPath;
            return @"C:\Temp\Auto Package";
        }
    }
    [JsonPropertyName("CreateIntunewin"), JsonConverter(typeof(YesNoBoolConverter))] public bool CreateIntunewin { get; set; } = false;
    [JsonPropertyName("AddNoModify"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddNoModify { get; set; } = false;
    [JsonPropertyName("AddNoRepair"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddNoRepair { get; set; } = false;
    [JsonPropertyName("AddNoRemove"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddNoRemove { get; set; } = false;
    [JsonPropertyName("AddInstallName"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddInstallName { get; set; } = false;
    [JsonPropertyName("AddInstallTitle"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddInstallTitle { get; set; } = false;
    [JsonPropertyName("DeployGroupName")] public string DeployGroupName { get; set; } = "";
    [JsonPropertyName("PublishToIntune"), JsonConverter(typeof(YesNoBoolConverter))] public bool PublishToIntune { get; set; } = false;
    [JsonPropertyName("AssignToGroup"), JsonConverter(typeof(YesNoBoolConverter))] public bool AssignToGroup { get; set; } = false;
    [JsonPropertyName("CreateDocument"), JsonConverter(typeof(YesNoBoolConverter))] public bool CreateDocument { get; set; } = false;
    /// <summary>
    /// Starts as an empty list so callers can iterate without a check when the key is missing. An
    /// explicit JSON null replaces it with null.
    /// </summary>
    [JsonPropertyName("MSTProperties")] public System.Collections.Generic.List<AutoMstProperty> MSTProperties { get; set; } = new();
    /// <summary>
    /// The nested object is created up front, so a config file with no IntuneSettings key still
    /// gets every default in AutoIntuneSettings.
    /// </summary>
    [JsonPropertyName("IntuneSettings")] public AutoIntuneSettings IntuneSettings { get; set; } = new();
    [JsonPropertyName("AnthropicApiKey")] public string AnthropicApiKey { get; set; } = "";
    [JsonPropertyName("IntuneAuthPath")] public string IntuneAuthPath { get; set; } = "";
    [JsonPropertyName("MailMode")] public string MailMode { get; set; } = "Graph";
    [JsonPropertyName("MailSenderAddress")] public string MailSenderAddress { get; set; } = "";
    [JsonPropertyName("SmtpServer")] public string SmtpServer { get; set; } = "smtp.office365.com";
    /// <summary>
    /// The flexible converter lets the port be written as either 587 or "587". See
    /// FlexibleIntConverter for how unreadable values become 0.
    /// </summary>
    [JsonPropertyName("SmtpPort"), JsonConverter(typeof(FlexibleIntConverter))] public int SmtpPort { get; set; } = 587;
    [JsonPropertyName("SmtpUsername")] public string SmtpUsername { get; set; } = "";
    [JsonPropertyName("SmtpAppPasswordEncrypted")] public string SmtpAppPasswordEncrypted { get; set; } = "";
    [JsonPropertyName("MailSubject")] public string MailSubject { get; set; } = "";
    [JsonPropertyName("MailBody")] public string MailBody { get; set; } = "";

    // Source install command generation checkboxes
    [JsonPropertyName("AddMsiCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddMsiCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddMstCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddMstCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddMspCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddMspCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddExeCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddExeCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddBatCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddBatCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddIssCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddIssCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddRegCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddRegCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddCerCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddCerCommandToPs1 { get; set; } = true;
    [JsonPropertyName("AddInfCommandToPs1"), JsonConverter(typeof(YesNoBoolConverter))] public bool AddInfCommandToPs1 { get; set; } = true;
}

/// <summary>
/// One name/value pair from the MSTProperties list. Both parts default to empty strings rather than
/// null.
/// </summary>
internal class AutoMstProperty
{
    [JsonPropertyName("Property")] public string Property { get; set; } = "";
    [JsonPropertyName("Value")] public string Value { get; set; } = "";
}

/// <summary>
/// Mirrors many AutoIntuneSettings fields as plain strings. It has no JsonPropertyName attributes,
/// so its JSON keys are the C# names ("DetectionMsiOperator"), whereas AutoIntuneSettings uses
/// dotted keys ("Detection.MSI.Operator"). It also uses four DetectionType* Yes/No strings where
/// AutoIntuneSettings keeps a DetectionTypes list. Nearly every field defaults to empty, which
/// reads as "not set". The exceptions are RulesFormat and the detection type switches.
/// </summary>
public class AutoIntuneSettingsOverride
{
    public string InstallCommand { get; set; } = "";
    public string UninstallCommand { get; set; } = "";
    public string AllowAvailableUninstall { get; set; } = "";
    public string InstallBehavior { get; set; } = "";
    public string DeviceRestartBehaviour { get; set; } = "";
    public string MinimumOperatingSystem { get; set; } = "";
    public string OperatingSystemArchitecture { get; set; } = "";
    public string AssignmentsRequired { get; set; } = "";
    public string AssignmentsAvailable { get; set; } = "";
    public string AssignmentsUninstall { get; set; } = "";
    public string RulesFormat { get; set; } = "Manual detection rules";
    public string DetectionTypeMSI { get; set; } = "No";
    public string DetectionTypeFile { get; set; } = "No";
    public string DetectionTypeRegistry { get; set; } = "No";
    public string DetectionTypeScript { get; set; } = "No";
    public string DetectionMsiVersionCheck { get; set; } = "";
    public string DetectionMsiOperator { get; set; } = "";
    public string DetectionFileFolderPath { get; set; } = "";
    public string DetectionFileFileName { get; set; } = "";
    public string DetectionFileDetectionMethod { get; set; } = "";
    public string DetectionFileOperator { get; set; } = "";
    public string DetectionFileValue { get; set; } = "";
    public string DetectionFileSizeValue { get; set; } = "";
    public string DetectionFileDateValue { get; set; } = "";
    public string DetectionFileTimeValue { get; set; } = "";
    public string DetectionFile32Bit { get; set; } = "";
    public string DetectionRegKeyPath { get; set; } = "";
    public string DetectionRegValueName { get; set; } = "";
    public string DetectionRegDetectionMethod { get; set; } = "";
    public string DetectionRegOperator { get; set; } = "";
    public string DetectionReg32Bit { get; set; } = "";
    public string DetectionScriptFile { get; set; } = "";
    public string DetectionScriptEnforceSignatureCheck { get; set; } = "";
    public string DetectionScriptRunAs32Bit { get; set; } = "";
    public string Developer { get; set; } = "";
    public string Owner { get; set; } = "";
    public string FeaturedApp { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string IntuneAppName { get; set; } = "";
    public string IntuneAppVendor { get; set; } = "";
    public string IntuneAppVersion { get; set; } = "";
    public string InformationURL { get; set; } = "";
    public string PrivacyURL { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Logo { get; set; } = "";
    public string InstallationTime { get; set; } = "";
    public string UATUsers { get; set; } = "";
}

/// <summary>
/// Holds the Intune app settings as stored, plus three JsonIgnore getters that reconcile
/// overlapping fields. Each getter prefers the friendly field, falls back to the older field, and
/// ends on a fixed default where the code gives one.
/// </summary>
public class AutoIntuneSettings
{
    /// <summary>
    /// If InstallBehavior is non-blank, only "User" in any case maps to "user", and every other
    /// value, "Users" included, maps to "system". InstallBehavior defaults to "System", so
    /// InstallExperience is reached only when a file sets InstallBehavior to blank. It is then
    /// returned verbatim, without lowercasing.
    /// </summary>
    [JsonIgnore]
    public string ResolvedInstallBehavior
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(InstallBehavior))
                return InstallBehavior.Equals("User", StringComparison.OrdinalIgnoreCase) ? "user" : "system";
            if (!string.IsNullOrWhiteSpace(InstallExperience))
                return InstallExperience;
            return "system";
        }
    }

    /// <summary>
    /// A non-blank DeviceRestartBehaviour is translated by MapRestartBehavior. Otherwise
    /// RestartBehavior is returned unchanged; it defaults to "suppress" but is not checked. The
    /// final "suppress" applies only when both are blank.
    /// </summary>
    [JsonIgnore]
    public string ResolvedRestartBehavior
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DeviceRestartBehaviour))
                return MapRestartBehavior(DeviceRestartBehaviour);
            if (!string.IsNullOrWhiteSpace(RestartBehavior))
                return RestartBehavior;
            return "suppress";
        }
    }

    /// <summary>
    /// MinimumOperatingSystem wins when non-blank. Otherwise MinimumOs is returned even if blank;
    /// this getter has no final default, so a file with "MinimumOs": "" yields "".
    /// </summary>
    [JsonIgnore]
    public string ResolvedMinimumOs
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(MinimumOperatingSystem))
                return MinimumOperatingSystem;
            return MinimumOs;
        }
    }

    /// <summary>
    /// Maps the friendly restart text by case-insensitive substring checks in a fixed order. "No
    /// specific action" gives "suppress", "App install may force a device restart" gives
    /// "basedOnReturnCode", and "Intune will force a mandatory device restart" gives "force". The
    /// order decides mixed text: anything containing "No specific" wins even if it also says
    /// "mandatory". Unmatched text falls to "basedOnReturnCode", not "suppress". The caller has
    /// already ruled out null and blank input.
    /// </summary>
    private static string MapRestartBehavior(string friendly)
    {
        string f = friendly;
        if (f.Contains("No specific", StringComparison.OrdinalIgnoreCase)) return "suppress";
        if (f.Contains("may force", StringComparison.OrdinalIgnoreCase)) return "basedOnReturnCode";
        if (f.Contains("mandatory", StringComparison.OrdinalIgnoreCase)) return "force";
        return "basedOnReturnCode";
    }

    [JsonPropertyName("TenantId")] public string TenantId { get; set; } = "";
    [JsonPropertyName("ClientId")] public string ClientId { get; set; } = "";
    [JsonPropertyName("Publisher")] public string Publisher { get; set; } = "";
    [JsonPropertyName("IntuneAppName")] public string IntuneAppName { get; set; } = "";
    [JsonPropertyName("IntuneAppVendor")] public string IntuneAppVendor { get; set; } = "";
    [JsonPropertyName("IntuneAppVersion")] public string IntuneAppVersion { get; set; } = "";
    [JsonPropertyName("InformationURL")] public string InformationURL { get; set; } = "";
    [JsonPropertyName("PrivacyURL")] public string PrivacyURL { get; set; } = "";
    [JsonPropertyName("Notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("Logo")] public string Logo { get; set; } = "";
    [JsonPropertyName("InstallationTime")] public string InstallationTime { get; set; } = "";
    [JsonPropertyName("UATUsers")] public string UATUsers { get; set; } = "";
    [JsonPropertyName("Description")] public string Description { get; set; } = "";
    [JsonPropertyName("Category")] public string Category { get; set; } = "";
    [JsonPropertyName("Developer")] public string Developer { get; set; } = "";
    [JsonPropertyName("Owner")] public string Owner { get; set; } = "";
    [JsonPropertyName("FeaturedApp")] public string FeaturedApp { get; set; } = "No";
    [JsonPropertyName("InstallCommand")] public string InstallCommand { get; set; } = "";
    [JsonPropertyName("UninstallCommand")] public string UninstallCommand { get; set; } = "";
    [JsonPropertyName("AllowAvailableUninstall")] public string AllowAvailableUninstall { get; set; } = "No";
    /// <summary>
    /// Its non-blank default is what makes ResolvedInstallBehavior normally ignore
    /// InstallExperience.
    /// </summary>
    [JsonPropertyName("InstallBehavior")] public string InstallBehavior { get; set; } = "System";
    [JsonPropertyName("InstallExperience")] public string InstallExperience { get; set; } = "";
    // DeviceRestartBehaviour takes the editor's friendly values (No specific action|App install may force a device restart|Intune will force a mandatory device restart);
    // RestartBehavior holds the enum value directly and is used when DeviceRestartBehaviour is empty
    [JsonPropertyName("DeviceRestartBehaviour")] public string DeviceRestartBehaviour { get; set; } = "";
    [JsonPropertyName("RestartBehavior")] public string RestartBehavior { get; set; } = "suppress";
    [JsonPropertyName("MinimumOperatingSystem")] public string MinimumOperatingSystem { get; set; } = "";
    /// <summary>
    /// Used by ResolvedMinimumOs only when MinimumOperatingSystem is blank.
    /// </summary>
    [JsonPropertyName("MinimumOs")] public string MinimumOs { get; set; } = "Windows 10 21H2";
    [JsonPropertyName("OperatingSystemArchitecture")] public string OperatingSystemArchitecture { get; set; } = "";
    /// <summary>
    /// System.Text.Json replaces this list rather than appending to it, so "Architecture": ["x64"]
    /// leaves only x64, and the two defaults apply only when the key is absent.
    /// </summary>
    [JsonPropertyName("Architecture")] public System.Collections.Generic.List<string> Architecture { get; set; } = new() { "x64", "x86" };
    /// <summary>
    /// Dotted names are literal keys on this object, not nested paths, so the JSON needs a flat
    /// "Detection.Types": [...] property.
    /// </summary>
    [JsonPropertyName("Detection.Types")] public System.Collections.Generic.List<string> DetectionTypes { get; set; } = new();
    [JsonPropertyName("Detection.MSI.VersionCheck")] public string DetectionMsiVersionCheck { get; set; } = "No";
    [JsonPropertyName("Detection.MSI.Operator")] public string DetectionMsiOperator { get; set; } = "Equal to";
    [JsonPropertyName("Detection.File.FolderPath")] public string DetectionFileFolderPath { get; set; } = "";
    [JsonPropertyName("Detection.File.FileName")] public string DetectionFileFileName { get; set; } = "";
    /// <summary>
    /// The C# name says DetectionMethod but the JSON key is CheckType. The same pattern holds for
    /// DetectionRegDetectionMethod below.
    /// </summary>
    [JsonPropertyName("Detection.File.CheckType")] public string DetectionFileDetectionMethod { get; set; } = "File or folder exists";
    [JsonPropertyName("Detection.File.Operator")] public string DetectionFileOperator { get; set; } = "Equal to";
    [JsonPropertyName("Detection.File.SizeValue")] public string DetectionFileSizeValue { get; set; } = "";
    [JsonPropertyName("Detection.File.Check32BitAppOn64BitClients")] public string DetectionFile32Bit { get; set; } = "Uncheck";
    [JsonPropertyName("Detection.Registry.KeyPath")] public string DetectionRegKeyPath { get; set; } = "";
    /// <summary>
    /// DisplayVersion is the default registry value name, while the key path itself defaults to
    /// empty.
    /// </summary>
    [JsonPropertyName("Detection.Registry.ValueName")] public string DetectionRegValueName { get; set; } = "DisplayVersion";
    [JsonPropertyName("Detection.Registry.CheckType")] public string DetectionRegDetectionMethod { get; set; } = "Key exists";
    [JsonPropertyName("Detection.Registry.Operator")] public string DetectionRegOperator { get; set; } = "Equal to";
    [JsonPropertyName("Detection.Registry.Check32BitAppOn64BitClients")] public string DetectionReg32Bit { get; set; } = "Uncheck";
    [JsonPropertyName("Detection.Script.ScriptFile")] public string DetectionScriptFile { get; set; } = "";
    [JsonPropertyName("Detection.Script.EnforceScriptSignatureCheck")] public string DetectionScriptEnforceSignatureCheck { get; set; } = "No";
    [JsonPropertyName("Detection.Script.RunScriptAs32BitProcessOn64BitClient")] public string DetectionScriptRunAs32Bit { get; set; } = "No";
    [JsonPropertyName("Assignments.Required")] public string AssignmentsRequired { get; set; } = "";
    [JsonPropertyName("Assignments.Available")] public string AssignmentsAvailable { get; set; } = "";
    [JsonPropertyName("Assignments.Uninstall")] public string AssignmentsUninstall { get; set; } = "";
}

    /// <summary>
    /// Per-app record in which every persisted field is a string, with C# names used directly as
    /// JSON keys. Yes/No switches default to "No" unless noted. The five JsonIgnore fields at the
    /// top are run state only; they are never saved and are reset to null or false on every load.
    /// The fixed numbered slots (Dependency1–4, Supersedence1–4) sit beside the Dependencies and
    /// Supersedences lists, and nothing in this class keeps the two forms in step.
    /// </summary>
    public class AutoPackageAppEntry
    {
        // — Run state of an Auto Package sequence that opened Publish (not part of the entry's JSON) —
        [JsonIgnore] public bool PublishOpenedFromAutoPackage { get; set; }
        /// <summary>
        /// Nullable, so a freshly deserialized entry has no expiry here, because JsonIgnore fields
        /// always come back at their defaults.
        /// </summary>
        [JsonIgnore] public DateTime? PublishAutoSequenceExpiresAt { get; set; }
        [JsonIgnore] public string? PublishPackageRootPath { get; set; }
        [JsonIgnore] public string? PublishPackageDisplayHintPath { get; set; }
        [JsonIgnore] public string? PackagingSetupPath { get; set; }

        // — Source metadata —
        public string Description { get; set; } = "";
        public string Developer { get; set; } = "";
        public string Owner { get; set; } = "";
        public string InformationURL { get; set; } = "";
        public string PrivacyURL { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Logo { get; set; } = "";
        public string IntuneCategory { get; set; } = "";
        public string FeaturedApp { get; set; } = "";

        // — Source app info —
        public string IntuneAppName { get; set; } = "";
        public string IntuneAppVendor { get; set; } = "";
        public string IntuneAppVersion { get; set; } = "";

        // — Source install config —
        public string InstallCommand { get; set; } = "";
        public string UninstallCommand { get; set; } = "";
        public string AllowAvailableUninstall { get; set; } = "";
        public string InstallBehavior { get; set; } = "";
        public string InstallationTime { get; set; } = "";
        public string DeviceRestartBehaviour { get; set; } = "";
        public string MinimumOperatingSystem { get; set; } = "";
        public string OperatingSystemArchitecture { get; set; } = "";

        // — Source detection rules —
        public string RulesFormat { get; set; } = "";
        /// <summary>
        /// These four switches start at "No" while the detection details below start empty, so a
        /// new entry has no detection type enabled.
        /// </summary>
        public string DetectionTypeMSI { get; set; } = "No";
        public string DetectionTypeFile { get; set; } = "No";
        public string DetectionTypeRegistry { get; set; } = "No";
        public string DetectionTypeScript { get; set; } = "No";
        public string DetectionMsiVersionCheck { get; set; } = "";
        public string DetectionMsiOperator { get; set; } = "";
        public string DetectionMsiValue { get; set; } = "";
        public string DetectionMsiProductCode { get; set; } = "";
        public string DetectionFileFolderPath { get; set; } = "";
        public string DetectionFileFileName { get; set; } = "";
        public string DetectionFileDetectionMethod { get; set; } = "";
        public string DetectionFileOperator { get; set; } = "";
        public string DetectionFileValue { get; set; } = "";
        public string DetectionFileSizeValue { get; set; } = "";
        public string DetectionFileDateValue { get; set; } = "";
        public string DetectionFileTimeValue { get; set; } = "";
        public string DetectionFile32Bit { get; set; } = "";
        public string DetectionRegKeyPath { get; set; } = "";
        public string DetectionRegValueName { get; set; } = "";
        public string DetectionRegDetectionMethod { get; set; } = "";
        public string DetectionRegOperator { get; set; } = "";
        public string DetectionRegistryValue { get; set; } = "";
        public string DetectionReg32Bit { get; set; } = "";
        public string DetectionScriptFile { get; set; } = "";
        public string DetectionScriptEnforceSignatureCheck { get; set; } = "";
        public string DetectionScriptRunAs32Bit { get; set; } = "";

        // — Source deployment info —
        public string DeploymentType { get; set; } = "";
        public string AssignmentsRequired { get; set; } = "";
        public string AssignmentsAvailable { get; set; } = "";
        public string AssignmentsUninstall { get; set; } = "";
        public string UATUsers { get; set; } = "";
        public string AppOwnerEmail { get; set; } = "";
        public string SendMailToAppOwner { get; set; } = "";
        public string MailSubject { get; set; } = "";
        public string MailBody { get; set; } = "";
        /// <summary>
        /// The same key names exist on AutoPackageConfig, but they are separate values with no link
        /// in this class.
        /// </summary>
        public string CopytxtToDocuments { get; set; } = "No";
        public string CopydocxToDocuments { get; set; } = "No";
        public string Dependency1 { get; set; } = "";
        /// <summary>
        /// Each numbered dependency slot pairs a name with its own Yes/No auto-install switch.
        /// </summary>
        public string AutoInstallDependency1 { get; set; } = "No";
        public string Dependency2 { get; set; } = "";
        public string AutoInstallDependency2 { get; set; } = "No";
        public string Dependency3 { get; set; } = "";
        public string AutoInstallDependency3 { get; set; } = "No";
        public string Dependency4 { get; set; } = "";
        public string AutoInstallDependency4 { get; set; } = "No";
        /// <summary>
        /// Both lists start empty, and an explicit JSON null replaces them with null.
        /// </summary>
        public System.Collections.Generic.List<DependencyItem> Dependencies { get; set; } = new();
        public System.Collections.Generic.List<SupersedenceItem> Supersedences { get; set; } = new();
        public string Supersedence1 { get; set; } = "";
        public string UninstallPreviousVersion1 { get; set; } = "No";
        public string Supersedence2 { get; set; } = "";
        public string UninstallPreviousVersion2 { get; set; } = "No";
        public string Supersedence3 { get; set; } = "";
        public string UninstallPreviousVersion3 { get; set; } = "No";
        public string Supersedence4 { get; set; } = "";
        public string UninstallPreviousVersion4 { get; set; } = "No";
        /// <summary>
        /// Unlike the other switches here, this one defaults to "Yes".
        /// </summary>
        public string AddSupersedenceAutomatically { get; set; } = "Yes";
        public string SilentInstallParameterEXE { get; set; } = "";
        public string SilentUninstallParameterEXE { get; set; } = "";
        public string SilentInstallParameterMSI { get; set; } = "";
        public string SilentUninstallParameterMSI { get; set; } = "";
        public string UninstallPath { get; set; } = "";

        // — Source packaging info —
        public string PSADTTemplateFolder { get; set; } = "";
        public string PSADTInstallCommand { get; set; } = "";
        public string PSADTUninstallCommand { get; set; } = "";
        public string SourceInstallCommand { get; set; } = "";
        public string SourceUninstallCommand { get; set; } = "";
        public string DownloadPreference { get; set; } = "";
        public string InstallPackage { get; set; } = "";
        public string UninstallPackage { get; set; } = "";

        // — Original source app details —
        public string SourceAppName { get; set; } = "";
        public string SourceAppVendor { get; set; } = "";
        public string SourceAppVersion { get; set; } = "";

        // — Source flags —
        public string CreateIntunewin { get; set; } = "";
        public string PublishToIntune { get; set; } = "";
        public string PublishSettings { get; set; } = "";
    }
