/*
 * Holds the MSI editing page's static lookup data and no methods. The data covers column schemas
 * for the standard installer tables, translucent highlight brushes, reference pairs and patterns
 * for structural checks, and label lists for dialogs, controls, tasks, stores, drivers, firewall
 * profiles, directories, custom actions, conditions and Summary Information. Every member is
 * static, so field initializers build each one once for the type, and all page instances share
 * those objects. The readonly keyword fixes only the field reference, so adding to a collection
 * here changes it for every page. The dictionaries and the set compare keys ordinally, ignoring
 * case, while the arrays keep the exact casing written here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

using Microsoft.Win32;

// WPF and WinForms both define these; this page uses the WPF ones.
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace SwiftPack.Views;

/// <summary>
/// Edit or inspect an existing .msi/.msm – its tables and Summary Information
/// stream – in place.
/// </summary>
public partial class EditMSIPage
{
    // Column schemas of the standard tables, keyed by table name: column name,
    // type code, '*' for a primary-key column and '>' for a foreign reference.
    private static readonly Dictionary<string, string> MsiTableSchemas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["_Validation"] = "Table s32*|Column s32*|Nullable s4|MinValue I4|MaxValue I4|KeyTable S255|KeyColumn I2|Category S32|Set S255|Description S255",
        ["ActionText"] = "Action s72*|Description L0|Template L0",
        ["AdminExecuteSequence"] = "Action s72*|Condition S255|Sequence I2",
        ["AdminUISequence"] = "Action s72*|Condition S255|Sequence I2",
        ["AdvtExecuteSequence"] = "Action s72*|Condition S255|Sequence I2",
        ["AdvtUISequence"] = "Action s72*|Condition S255|Sequence I2",
        ["AppId"] = "AppId s38*|RemoteServerName S255|LocalService S255|ServiceParameters S255|DllSurrogate S255|ActivateAtStorage I2|RunAsInteractiveUser I2",
        ["AppSearch"] = "Property s72*|Signature_ s72*",
        ["BBControl"] = "Billboard_ s50*>Billboard.Billboard|BBControl s50*|Type s50|X i2|Y i2|Width i2|Height i2|Attributes I4|Text L50",
        ["Billboard"] = "Billboard s50*|Feature_ s38>Feature.Feature|Action S50|Ordering I2",
        ["Binary"] = "Name s72*|Data v0",
        ["BindImage"] = "File_ s72*>File.File|Path S255",
        ["CCPSearch"] = "Signature_ s72*",
        ["CheckBox"] = "Property s72*|Value S64",
        ["Class"] = "CLSID s38*|Context s32*|Component_ s72*>Component.Component|ProgId_Default S255>ProgId.ProgId|Description L255|AppId_ S38>AppId.AppId|FileTypeMask S255|Icon_ S72>Icon.Name|IconIndex I2|DefInprocHandler S32|Argument S255|Feature_ s38>Feature.Feature|Attributes I2",
        ["ComboBox"] = "Property s72*|Order i2*|Value s64|Text L64",
        ["CompLocator"] = "Signature_ s72*|ComponentId s38|Type I2",
        ["Complus"] = "Component_ s72*>Component.Component|ExpType I2",
        ["Component"] = "Component s72*|ComponentId S38|Directory_ s72>Directory.Directory|Attributes i2|Condition S255|KeyPath S72",
        ["Condition"] = "Feature_ s38*>Feature.Feature|Level i2*|Condition S255",
        ["Control"] = "Dialog_ s72*>Dialog.Dialog|Control s50*|Type s20|X i2|Y i2|Width i2|Height i2|Attributes I4|Property S72|Text L0|Control_Next S50>Control.Control|Help L50",
        ["ControlCondition"] = "Dialog_ s72*>Dialog.Dialog|Control_ s50*>Control.Control|Action s50*|Condition s255*",
        ["ControlEvent"] = "Dialog_ s72*>Dialog.Dialog|Control_ s50*>Control.Control|Event s50*|Argument s255*|Condition S255*|Ordering I2",
        ["CreateFolder"] = "Directory_ s72*>Directory.Directory|Component_ s72*>Component.Component",
        ["CustomAction"] = "Action s72*|Type i2|Source S72|Target S255|ExtendedType I4",
        ["Dialog"] = "Dialog s72*|HCentering i2|VCentering i2|Width i2|Height i2|Attributes I4|Title L128|Control_First s50>Control.Control|Control_Default S50>Control.Control|Control_Cancel S50>Control.Control",
        ["Directory"] = "Directory s72*|Directory_Parent S72>Directory.Directory|DefaultDir l255",
        ["DrLocator"] = "Signature_ s72*|Parent S72*|Path S255*|Depth I2",
        ["DuplicateFile"] = "FileKey s72*|Component_ s72>Component.Component|File_ s72>File.File|DestName L255|DestFolder S72",
        ["Environment"] = "Environment s72*|Name l255|Value L255|Component_ s72>Component.Component",
        ["Error"] = "Error i2*|Message L0",
        ["EventMapping"] = "Dialog_ s72*>Dialog.Dialog|Control_ s50*>Control.Control|Event s50*|Attribute s50",
        ["Extension"] = "Extension s255*|Component_ s72*>Component.Component|ProgId_ S255>ProgId.ProgId|MIME_ S64>MIME.ContentType|Feature_ s38>Feature.Feature",
        ["Feature"] = "Feature s38*|Feature_Parent S38>Feature.Feature|Title L64|Description L255|Display I2|Level i2|Directory_ S72>Directory.Directory|Attributes i2",
        ["FeatureComponents"] = "Feature_ s38*>Feature.Feature|Component_ s72*>Component.Component",
        ["File"] = "File s72*|Component_ s72>Component.Component|FileName l255|FileSize i4|Version S72>File.File|Language S20|Attributes I2|Sequence i4",
        ["FileSFPCatalog"] = "File_ s72*>File.File|SFPCatalog_ s255*>SFPCatalog.SFPCatalog",
        ["Font"] = "File_ s72*>File.File|FontTitle S128",
        ["Icon"] = "Name s72*|Data v0",
        ["IniFile"] = "IniFile s72*|FileName l255|DirProperty S72|Section l96|Key l128|Value l255|Action i2|Component_ s72>Component.Component",
        ["IniLocator"] = "Signature_ s72*|FileName s255|Section s96|Key s128|Field I2|Type I2",
        ["InstallExecuteSequence"] = "Action s72*|Condition S255|Sequence I2",
        ["InstallUISequence"] = "Action s72*|Condition S255|Sequence I2",
        ["IsolatedComponent"] = "Component_Shared s72*>Component.Component|Component_Application s72*>Component.Component",
        ["LaunchCondition"] = "Condition s255*|Description l255",
        ["ListBox"] = "Property s72*|Order i2*|Value s64|Text L64",
        ["ListView"] = "Property s72*|Order i2*|Value s64|Text L64|Binary_ S72>Binary.Name",
        ["LockPermissions"] = "LockObject s72*|Table s32*|Domain S255*|User s255*|Permission I4",
        ["Media"] = "DiskId i2*|LastSequence i4|DiskPrompt L64|Cabinet S255|VolumeLabel S32|Source S72",
        ["MIME"] = "ContentType s64*|Extension_ s255>Extension.Extension|CLSID S38",
        ["ModuleComponents"] = "Component s72*>Component.Component|ModuleID s72*>ModuleSignature.ModuleID|Language i2*>ModuleSignature.Language",
        ["MoveFile"] = "FileKey s72*|Component_ s72>Component.Component|SourceName L255|DestName L255|SourceFolder S72|DestFolder s72|Options i2",
        ["MsiAssembly"] = "Component_ s72*>Component.Component|Feature_ s38>Feature.Feature|File_Manifest S72>File.File|File_Application S72>File.File|Attributes I2",
        ["MsiAssemblyName"] = "Component_ s72*>Component.Component|Name s255*|Value s255",
        ["MsiDigitalCertificate"] = "DigitalCertificate s72*|CertData v0",
        ["MsiDigitalSignature"] = "Table s32*|SignObject s72*|DigitalCertificate_ s72>MsiDigitalCertificate.DigitalCertificate|Hash V0",
        ["MsiEmbeddedChainer"] = "MsiEmbeddedChainer s72*|Condition S255|CommandLine S255|Source s72|Type i2",
        ["MsiEmbeddedUI"] = "MsiEmbeddedUI s72*|FileName l255|Attributes i2|MessageFilter I4|Data v0",
        ["MsiFileHash"] = "File_ s72*>File.File|Options i2|HashPart1 i4|HashPart2 i4|HashPart3 i4|HashPart4 i4",
        ["MsiLockPermissionsEx"] = "MsiLockPermissionsEx s72*|LockObject s72|Table s32|SDDLText s0|Condition S255",
        ["MsiPackageCertificate"] = "PackageCertificate s72*|DigitalCertificate_ s72*>MsiDigitalCertificate.DigitalCertificate",
        ["MsiPatchCertificate"] = "PatchCertificate s72*|DigitalCertificate_ s72*>MsiDigitalCertificate.DigitalCertificate",
        ["MsiPatchHeaders"] = "StreamRef s38*|Header v0",
        ["MsiPatchMetadata"] = "Company S72*|Property s72*|Value l0",
        ["MsiPatchOldAssemblyFile"] = "File_ s72*>File.File|Assembly_ s72*>MsiPatchOldAssemblyName.Assembly",
        ["MsiPatchOldAssemblyName"] = "Assembly s72*|Name s255*|Value s255",
        ["MsiPatchSequence"] = "PatchFamily s72*|ProductCode S38*|Sequence s72|Attributes I4",
        ["MsiServiceConfig"] = "MsiServiceConfig s72*|Name l255|Event i2|ConfigType i4|Argument S0|Component_ s72>Component.Component",
        ["MsiServiceConfigFailureActions"] = "MsiServiceConfigFailureActions s72*|Name l255|Event i2|ResetPeriod I4|RebootMessage L255|Command L255|Actions S0|DelayActions S0|Component_ s72>Component.Component",
        ["MsiShortcutProperty"] = "MsiShortcutProperty s72*|Shortcut_ s72>Shortcut.Shortcut|PropertyKey s0|PropVariantValue s0",
        ["ODBCAttribute"] = "Driver_ s72*>ODBCDriver.Driver|Attribute s40*|Value L255",
        ["ODBCDataSource"] = "DataSource s72*|Component_ s72>Component.Component|Description s255|DriverDescription s255|Registration i2",
        ["ODBCDriver"] = "Driver s72*|Component_ s72>Component.Component|Description s255|File_ s72>File.File|File_Setup S72>File.File",
        ["ODBCSourceAttribute"] = "DataSource_ s72*>ODBCDataSource.DataSource|Attribute s32*|Value L255",
        ["ODBCTranslator"] = "Translator s72*|Component_ s72>Component.Component|Description s255|File_ s72>File.File|File_Setup S72>File.File",
        ["Patch"] = "File_ s72*|Sequence i4*|PatchSize i4|Attributes i2|Header V0|StreamRef_ S38",
        ["PatchPackage"] = "PatchId s38*|Media_ i2",
        ["ProgId"] = "ProgId s255*|ProgId_Parent S255>ProgId.ProgId|Class_ S38>Class.CLSID|Description L255|Icon_ S72>Icon.Name|IconIndex I2",
        ["Property"] = "Property s72*|Value l0",
        ["PublishComponent"] = "ComponentId s38*|Qualifier s255*|Component_ s72*>Component.Component|AppData L0|Feature_ s38>Feature.Feature",
        ["RadioButton"] = "Property s72*|Order i2*|Value s64|X i2|Y i2|Width i2|Height i2|Text L0|Help L50",
        ["Registry"] = "Registry s72*|Root i2|Key l255|Name L255|Value L0|Component_ s72>Component.Component",
        ["RegLocator"] = "Signature_ s72*|Root i2|Key s255|Name S255|Type I2",
        ["RemoveFile"] = "FileKey s72*|Component_ s72>Component.Component|FileName L255|DirProperty s72|InstallMode i2",
        ["RemoveIniFile"] = "RemoveIniFile s72*|FileName l255|DirProperty S72|Section l96|Key l128|Value L255|Action i2|Component_ s72>Component.Component",
        ["RemoveRegistry"] = "RemoveRegistry s72*|Root i2|Key l255|Name L255|Component_ s72>Component.Component",
        ["ReserveCost"] = "ReserveKey s72*|Component_ s72>Component.Component|ReserveFolder S72|ReserveLocal i4|ReserveSource i4",
        ["SelfReg"] = "File_ s72*>File.File|Cost I2",
        ["ServiceControl"] = "ServiceControl s72*|Name l255|Event i2|Arguments L255|Wait I2|Component_ s72>Component.Component",
        ["ServiceInstall"] = "ServiceInstall s72*|Name s255|DisplayName L255|ServiceType i4|StartType i4|ErrorControl i4|LoadOrderGroup S255|Dependencies S255|StartName S255|Password S255|Arguments S255|Component_ s72>Component.Component|Description L255",
        ["SFPCatalog"] = "SFPCatalog s255*|Catalog v0|Dependency S0",
        ["Shortcut"] = "Shortcut s72*|Directory_ s72>Directory.Directory|Name l128|Component_ s72>Component.Component|Target s72|Arguments S255|Description L255|Hotkey I2|Icon_ S72>Icon.Name|IconIndex I2|ShowCmd I2|WkDir S72|DisplayResourceDLL S255|DisplayResourceId I2|DescriptionResourceDLL S255|DescriptionResourceId I2",
        ["Signature"] = "Signature s72*|FileName s255|MinVersion S20|MaxVersion S20|MinSize I4|MaxSize I4|MinDate I4|MaxDate I4|Languages S255",
        ["TextStyle"] = "TextStyle s72*|FaceName s32|Size i2|Color I4|StyleBits I2",
        ["TypeLib"] = "LibID s38*|Language i2*|Component_ s72*>Component.Component|Version I4|Description L128|Directory_ S72>Directory.Directory|Feature_ s38>Feature.Feature|Cost I4",
        ["UIText"] = "Key s72*|Text L255",
        ["Upgrade"] = "UpgradeCode s38*|VersionMin S20*|VersionMax S20*|Language S255*|Attributes i4*|Remove S255|ActionProperty s72",
        ["Verb"] = "Extension_ s255*>Extension.Extension|Verb s32*|Sequence I2|Command L255|Argument L255"
    };

    /// <summary>
    /// Color.FromArgb takes alpha first, so 0x3C gives 60 of 255, about 24% opacity, and whatever
    /// is drawn beneath shows through the amber fill. Because the field is static, every element
    /// given this brush holds the same instance. Changing its Color property instead of assigning a
    /// new brush would recolour all of those elements at once, on every open page.
    /// </summary>
    private static readonly Brush AmberBrush = new SolidColorBrush(Color.FromArgb(0x3C, 0xFF, 0xC4, 0x00));
    /// <summary>
    /// Alpha 0x37 is 55 of 255, about 22% opacity. That is the same strength as DeleteBrush, so the
    /// added and deleted fills look equally heavy and differ only in hue. If one alpha changes
    /// without the other, the two highlights will no longer read as a matched pair.
    /// </summary>
    private static readonly Brush AddBrush = new SolidColorBrush(Color.FromArgb(0x37, 0x43, 0xA0, 0x47));
    /// <summary>
    /// Alpha 0x46 is 70 of 255, about 27% opacity. That is a little denser than the 55 used by the
    /// add and delete fills. Where this brush and those fills appear side by side, it therefore
    /// reads slightly stronger than either of them.
    /// </summary>
    private static readonly Brush DiffBrush = new SolidColorBrush(Color.FromArgb(0x46, 0xFF, 0xD6, 0x0A));
    /// <summary>
    /// Alpha 0x37 again gives 55 of 255, about 22%, matching AddBrush. The colour channels 0xE2,
    /// 0x4B, 0x4A make this fill red-dominant, where the add fill is green-dominant, so the hue
    /// alone tells the two apart.
    /// </summary>
    private static readonly Brush DeleteBrush = new SolidColorBrush(Color.FromArgb(0x37, 0xE2, 0x4B, 0x4A));
    /// <summary>
    /// Alpha 0xC8 is 200 of 255, about 78% opacity, far denser than the four fills above. With
    /// channels 0xC8, 0x3C, 0x3C the red component dominates. The result renders as a nearly solid
    /// red rather than a faint tint over the content beneath it.
    /// </summary>
    private static readonly Brush DeleteTextBrush = new SolidColorBrush(Color.FromArgb(0xC8, 0xC8, 0x3C, 0x3C));

    // ── database structural validation ───

    // Column references that should resolve to a row of the target table.
    // (sourceTable, column, targetTable, targetColumn).
    private static readonly (string fromTable, string fromColumn, string keyTable, string keyColumn)[] _foreignKeys =
    {
        ("Component", "Directory_", "Directory", "Directory"),
        ("Directory", "Directory_Parent", "Directory", "Directory"),
        ("File", "Component_", "Component", "Component"),
        ("Shortcut", "Component_", "Component", "Component"),
        ("Shortcut", "Directory_", "Directory", "Directory"),
        ("Registry", "Component_", "Component", "Component"),
        ("RemoveFile", "Component_", "Component", "Component"),
        ("RemoveRegistry", "Component_", "Component", "Component"),
        ("ServiceInstall", "Component_", "Component", "Component"),
        ("ServiceControl", "Component_", "Component", "Component"),
        ("Class", "Component_", "Component", "Component"),
        ("Extension", "Component_", "Component", "Component"),
        ("ProgId", "Class_", "Class", "CLSID"),
        ("FeatureComponents", "Feature_", "Feature", "Feature"),
        ("FeatureComponents", "Component_", "Component", "Component"),
        ("Feature", "Feature_Parent", "Feature", "Feature"),
        ("Condition", "Feature_", "Feature", "Feature"),
        ("Icon", "", "", ""),
    };

    // Tables whose Sequence column drives installer ordering.
    private static readonly string[] _sequenceTables =
    {
        "InstallExecuteSequence", "InstallUISequence", "AdminExecuteSequence",
        "AdminUISequence", "AdvtExecuteSequence",
    };

    // GUID check — a braced registry GUID.
    private static readonly Regex _reGuid = new(@"^\{[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}\}$",
                                                RegexOptions.Compiled);
    // Language code: a comma-separated list of LCIDs, e.g. "1033" or "1031,1033".
    private static readonly Regex _reLanguage = new(@"^\d+(,\d+)*$", RegexOptions.Compiled);

    /// <summary>
    /// Tables that belong to a category, with the note shown for them.
    /// </summary>
    private static readonly Dictionary<string, (string[] tables, string note)> CategoryTableGroups =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["mergemod"] = (
                new[] { "ModuleSignature", "ModuleComponents", "ModuleDependency",
                        "ModuleExclusion", "ModuleIgnoreTable", "ModuleSubstitution" },
                "These tables live in a merge module (.msm), not in the MSI built from one. Merging "
                + "happens at build time, so a finished package keeps the merged rows but no record of "
                + "the module they came from."
            ),
        };

    // (kind, locator table, label) for system searches.
    private static readonly (string, string, string)[] SearchKinds =
    {
        ("reg",  "RegLocator",  "Registry value"),
        ("ini",  "IniLocator",  "INI file entry"),
        ("comp", "CompLocator", "Installed component"),
        ("dir",  "DrLocator",   "Directory or file on disk"),
    };

    // Dialog attribute bits.
    private static readonly (int, string)[] DlgAttrBits =
    {
        (1, "Visible"), (2, "Modal"), (4, "Minimize button"), (8, "System modal"),
        (16, "Keep modeless dialogs alive"), (32, "Track disk space"),
        (64, "Use custom palette"), (65536, "Error dialog"),
    };

    // Control attribute bits shared by all control types.
    private static readonly (int, string)[] CtlCommonBits =
    {
        (1, "Visible"), (2, "Enabled"), (4, "Sunken"), (8, "Indirect property"),
        (16, "Integer property"), (32, "Right to left reading"), (64, "Right aligned"),
        (128, "Left scrollbar"),
    };

    /// <summary>
    /// Holds 22 control type names in ordinal alphabetical order. A name added out of order will
    /// appear out of order in anything that lists this array as it stands. The longest entry,
    /// VolumeSelectCombo, has 17 characters, which fits the s20 Type column declared for the
    /// Control table in MsiTableSchemas. Array and LINQ Contains compare with the default,
    /// case-sensitive string equality unless a comparer is passed, so "pushbutton" does not match
    /// "PushButton".
    /// </summary>
    private static readonly string[] CtlTypes =
    {
        "Billboard", "Bitmap", "CheckBox", "ComboBox", "DirectoryCombo", "DirectoryList",
        "Edit", "GroupBox", "Icon", "Line", "ListBox", "ListView", "MaskedEdit", "PathEdit",
        "ProgressBar", "PushButton", "RadioButtonGroup", "ScrollableText", "SelectionTree",
        "Text", "VolumeCostList", "VolumeSelectCombo",
    };

    // Scheduled task triggers: (schedule, label, has interval, has start time).
    private static readonly (string Code, string Label, bool HasMod, bool HasStart)[] TaskSchedules =
    {
        ("ONCE", "Once", false, true),
        ("DAILY", "Daily", true, true),
        ("WEEKLY", "Weekly", true, true),
        ("MONTHLY", "Monthly", true, true),
        ("ONSTART", "When Windows starts", false, false),
        ("ONLOGON", "When a user logs on", false, false),
        ("ONIDLE", "When the machine is idle", false, false),
    };

    // Certificate stores: (store name, label).
    private static readonly (string, string)[] CertStores =
    {
        ("Root", "Trusted Root Certification Authorities"),
        ("CA", "Intermediate Certification Authorities"),
        ("My", "Personal"),
        ("TrustedPublisher", "Trusted Publishers"),
        ("TrustedPeople", "Trusted People"),
        ("AuthRoot", "Third-Party Root Certification Authorities"),
        ("Disallowed", "Untrusted Certificates"),
    };

    // Driver install flag bits.
    private static readonly (int, string)[] DrvFlagBits =
    {
        (1, "Force install even when a better driver is present"),
        (2, "Do not prompt to connect the device"),
        (4, "Hide the driver from Add/Remove Programs"),
        (8, "Legacy driver (not Plug and Play)"),
        (16, "Delete the driver files on uninstall"),
    };

    // Firewall profiles: (bit, label, keyword).
    private static readonly (int Bit, string Name, string Keyword)[] FwProfiles =
    {
        (1, "Domain", "domain"),
        (2, "Private", "private"),
        (4, "Public", "public"),
    };

    // Predefined directory names.
    private static readonly Dictionary<string, string> StandardDirNames =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["TARGETDIR"] = "Target Computer",
        ["ProgramFilesFolder"] = "Program Files",
        ["ProgramFiles64Folder"] = "Program Files 64",
        ["CommonFilesFolder"] = "Common Files",
        ["CommonFiles64Folder"] = "Common Files 64",
        ["DesktopFolder"] = "Desktop",
        ["StartMenuFolder"] = "Start Menu",
        ["ProgramMenuFolder"] = "Programs",
        ["StartupFolder"] = "Startup",
        ["AppDataFolder"] = "Roaming AppData",
        ["LocalAppDataFolder"] = "Local AppData",
        ["CommonAppDataFolder"] = "ProgramData",
        ["PersonalFolder"] = "Documents",
        ["MyPicturesFolder"] = "Pictures",
        ["FavoritesFolder"] = "Favorites",
        ["NetHoodFolder"] = "Network Shortcuts",
        ["PrintHoodFolder"] = "Printer Shortcuts",
        ["RecentFolder"] = "Recent Items",
        ["SendToFolder"] = "Send To",
        ["TemplateFolder"] = "Templates",
        ["FontsFolder"] = "Fonts",
        ["SystemFolder"] = "System32",
        ["System64Folder"] = "System64",
        ["System16Folder"] = "System",
        ["WindowsFolder"] = "Windows",
        ["WindowsVolume"] = "Windows Volume",
        ["TempFolder"] = "Temp",
        ["AdminToolsFolder"] = "Administrative Tools",
        ["UserProfile"] = "User Profile",
        ["PUBLIC"] = "Public",
        ["GAC"] = "Global Assembly Cache",
        ["GlobalAssemblyCache"] = "Global Assembly Cache",
    };

    // Standard directory keys in display order; empty strings separate the groups.
    private static readonly string[] PredefinedDirKeys = new[]
    {
        // Program Files
        "ProgramFilesFolder", "ProgramFiles64Folder", "CommonFilesFolder", "CommonFiles64Folder",
        "",
        // App data
        "CommonAppDataFolder", "AppDataFolder", "LocalAppDataFolder", "PersonalFolder", "MyPicturesFolder",
        "",
        // Start menu / desktop
        "DesktopFolder", "ProgramMenuFolder", "StartMenuFolder", "StartupFolder", "AdminToolsFolder",
        "",
        // System
        "WindowsFolder", "SystemFolder", "System64Folder", "FontsFolder", "TempFolder",
        "",
        // Special locations
        "UserProfile", "PUBLIC", "TemplateFolder", "FavoritesFolder",
    };

    // Standard destination keys for shortcuts.
    private static readonly string[] ScDestinationKeys = new[]
    {
        "DesktopFolder", "ProgramMenuFolder", "StartMenuFolder", "StartupFolder",
    };

    // ══════════════════════════════════════════════════════════════
    //   Add custom action
    // ══════════════════════════════════════════════════════════════

    // (type value, display text, required-table hint).
    private static readonly (int BaseType, string Label, string Sub)[] CaTemplates =
    {
        (2,  "EXE - command line (stored in Binary table)",     "Binary"),
        (18, "EXE - command line (installed with product)",     "File"),
        (34, "EXE - command line (path referencing a directory)", "Directory"),
        (50, "EXE - command line (path in property value)",     "Property"),
        (1,  "DLL function (stored in Binary table)",            "Binary"),
        (17, "DLL function (installed with product)",            "File"),
        (5,  "JScript (stored in Binary table)",                 "Binary"),
        (21, "JScript (installed with product)",                 "File"),
        (37, "JScript (stored in custom action)",                "None"),
        (53, "JScript (stored in property value)",               "Property"),
        (6,  "VBScript (stored in Binary table)",                "Binary"),
        (22, "VBScript (installed with product)",                "File"),
        (38, "VBScript (stored in custom action)",               "None"),
        (54, "VBScript (stored in property value)",              "Property"),
        (51, "Set property",                                     "Property"),
        (35, "Set directory",                                    "Directory"),
        (19, "Display error / abort",                            "None"),
        (7,  "Nested install (inside this package)",             "None"),
        (23, "Nested install (on source location)",              "None"),
        (39, "Nested install (advertised or installed)",         "None"),
    };

    // (table, label) of the sequence tables a custom action can be scheduled in.
    private static readonly (string table, string label)[] CaSequenceTables =
    {
        ("InstallUISequence",  "Install UI"),
        ("InstallExecuteSequence", "Install Exec"),
        ("AdvtExecuteSequence", "Advertise"),
        ("AdminUISequence", "Admin UI"),
        ("AdminExecuteSequence", "Admin Exec"),
    };

    /// <summary>
    /// Lists the same five table names, in the same order, as _sequenceTables. The two arrays are
    /// separate objects, so editing one does not update the other. CaSequenceTables holds the same
    /// five names in a different order, with InstallUISequence first. MsiTableSchemas gives all
    /// five the schema Action s72*|Condition S255|Sequence I2, in which Action is the only column
    /// marked '*', so in each table a row is identified by its action name alone.
    /// </summary>
    private static readonly string[] SequenceTables =
        { "InstallExecuteSequence", "InstallUISequence",
          "AdminExecuteSequence", "AdminUISequence", "AdvtExecuteSequence" };

    // Directory keys that suggest an install folder, in priority order.
    private static readonly string[] InstallDirKeys =
        { "INSTALLDIR", "INSTALLFOLDER", "INSTALLLOCATION", "APPLICATIONFOLDER", "APPDIR",
          "TARGETDIR" };

    /// <summary>
    /// Holds 28 folder keys: exactly the keys of StandardDirNames except UserProfile, PUBLIC, GAC
    /// and GlobalAssemblyCache. So a key can have a display name there without being a member here.
    /// UserProfile and PUBLIC also appear in PredefinedDirKeys, yet Contains returns false for
    /// them. The comparer is OrdinalIgnoreCase, so "targetdir" and "TARGETDIR" are both members,
    /// and a membership check is a hash lookup rather than a scan.
    /// </summary>
    private static readonly HashSet<string> MsiSystemFolders =
        new(StringComparer.OrdinalIgnoreCase)
    {
        "TARGETDIR", "WindowsVolume",
        "ProgramFilesFolder", "ProgramFiles64Folder", "CommonFilesFolder", "CommonFiles64Folder",
        "AppDataFolder", "LocalAppDataFolder", "CommonAppDataFolder",
        "DesktopFolder", "StartMenuFolder", "ProgramMenuFolder", "StartupFolder",
        "PersonalFolder", "MyPicturesFolder", "FavoritesFolder", "TemplateFolder",
        "AdminToolsFolder", "FontsFolder", "SystemFolder", "System64Folder", "System16Folder",
        "WindowsFolder", "TempFolder", "NetHoodFolder", "PrintHoodFolder", "RecentFolder", "SendToFolder",
    };

    // Properties the Windows Installer sets — offered as condition operands.
    private static readonly string[] MsiConditionProperties =
    {
        "AdminUser", "ALLUSERS", "ComputerName", "Installed", "Intel", "Intel64",
        "LogonUser", "MsiNTProductType", "MsiNTSuitePersonal", "MsiNetAssemblySupport",
        "MsiSystemRebootPending", "MsiWin32AssemblySupport", "OriginalDatabase",
        "PhysicalMemory", "Privileged", "REINSTALL", "REMOVE", "RemoveExistingProducts",
        "ScreenX", "ScreenY", "ServicePackLevel", "SystemLanguageID", "TARGETDIR",
        "TerminalServer", "UILevel", "UpgradingProductCode", "Version9X", "VersionMsi",
        "VersionNT", "VersionNT64", "WindowsBuild",
    };

    // Condition operators with their descriptions.
    private static readonly string[] MsiConditionOperators =
    {
        "=  equal", "<>  not equal", ">  greater than", ">=  greater than or equal",
        "<  less than", "<=  less than or equal", "><  contains", "<<  starts with",
        ">>  ends with", "~=  equal, ignoring case", "AND", "OR", "NOT", "XOR",
        "EQV  equivalent", "IMP  implies", "(  open bracket", ")  close bracket",
    };

    // ── Summary Information ─────────────────
    private static readonly (int lcid, string name)[] SummaryLanguages =
    {
        (0, "Language neutral"),
        (1025, "Arabic - Saudi Arabia"), (1026, "Bulgarian"), (1027, "Catalan"),
        (1028, "Chinese - Taiwan"), (1029, "Czech"), (1030, "Danish"),
        (1031, "German - Germany"), (1032, "Greek"), (1033, "English - United States"),
        (1034, "Spanish - Spain (Traditional Sort)"), (1035, "Finnish"),
        (1036, "French - France"), (1037, "Hebrew"), (1038, "Hungarian"),
        (1039, "Icelandic"), (1040, "Italian - Italy"), (1041, "Japanese"),
        (1042, "Korean"), (1043, "Dutch - Netherlands"), (1044, "Norwegian - Bokmal"),
        (1045, "Polish"), (1046, "Portuguese - Brazil"), (1048, "Romanian"),
        (1049, "Russian"), (1050, "Croatian"), (1051, "Slovak"), (1052, "Albanian"),
        (1053, "Swedish"), (1054, "Thai"), (1055, "Turkish"), (1056, "Urdu"),
        (1057, "Indonesian"), (1058, "Ukrainian"), (1059, "Belarusian"),
        (1060, "Slovenian"), (1061, "Estonian"), (1062, "Latvian"), (1063, "Lithuanian"),
        (1065, "Persian"), (1066, "Vietnamese"), (1067, "Armenian"),
        (1068, "Azerbaijani - Latin"), (1069, "Basque"), (1071, "Macedonian"),
        (1078, "Afrikaans"), (1079, "Georgian"), (1081, "Hindi"),
        (1086, "Malay - Malaysia"), (1087, "Kazakh"), (1091, "Uzbek - Latin"),
        (1092, "Tatar"), (1097, "Tamil"), (1098, "Telugu"), (1099, "Kannada"),
        (1102, "Marathi"), (1110, "Galician"), (1124, "Filipino"),
        (2052, "Chinese - PRC, Simplified"), (2057, "English - United Kingdom"),
        (2058, "Spanish - Mexico"), (2068, "Norwegian - Nynorsk"),
        (2070, "Portuguese - Portugal"), (2074, "Serbian - Latin"),
        (3076, "Chinese - Hong Kong"), (3082, "Spanish - Spain (Modern Sort)"),
        (3084, "French - Canada"),
    };

    /// <summary>
    /// Holds 18 code pages in ascending numeric order, from 0 for neutral ASCII up to 65001 for
    /// UTF-8. The Windows Installer Summary Information stream keeps the codepage as property 1,
    /// and SummaryPids includes that ID. Being an array rather than a dictionary, finding a name
    /// means a linear scan. A code page outside this list, such as 1200, has no entry here, so its
    /// label must come from elsewhere.
    /// </summary>
    private static readonly (int cp, string name)[] SummaryCodePages =
    {
        (0, "Neutral, ASCII only"), (437, "OEM United States"),
        (850, "OEM Multilingual Latin 1"), (874, "ANSI/OEM Thai"),
        (932, "ANSI/OEM Japanese, Shift-JIS"), (936, "ANSI/OEM Simplified Chinese, GBK"),
        (949, "ANSI/OEM Korean"), (950, "ANSI/OEM Traditional Chinese, Big5"),
        (1250, "ANSI Central European"), (1251, "ANSI Cyrillic"),
        (1252, "ANSI Latin 1, Western European"), (1253, "ANSI Greek"),
        (1254, "ANSI Turkish"), (1255, "ANSI Hebrew"), (1256, "ANSI Arabic"),
        (1257, "ANSI Baltic"), (1258, "ANSI/OEM Vietnamese"), (65001, "UTF-8"),
    };

    /// <summary>
    /// Holds six platform entries whose codes keep the casing written here, such as x64 and Arm64.
    /// In the Windows Installer Template summary property (property 7, which SummaryPids includes),
    /// the platform is the part before the semicolon. For example, in "x64;1033" the code x64 comes
    /// from this list. The language part after the semicolon has the comma-separated LCID form that
    /// _reLanguage accepts, such as "1031,1033".
    /// </summary>
    private static readonly (string code, string name)[] SummaryPlatforms =
    {
        ("Intel", "Intel - 32-bit (x86)"), ("x64", "x64 - 64-bit"),
        ("Arm64", "Arm64 - 64-bit ARM"), ("Arm", "Arm - 32-bit ARM"),
        ("Intel64", "Intel64 - Itanium"), ("", "(unspecified) - runs as 32-bit"),
    };

    // Summary Information property IDs.
    private static readonly uint[] SummaryPids = new uint[] { 1, 2, 3, 4, 5, 6, 7, 9, 14, 15 };
}
