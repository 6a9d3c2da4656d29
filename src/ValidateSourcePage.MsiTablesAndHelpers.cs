/*
 * Supplies fixed data and small helpers used when building a Windows Installer (MSI) database and
 * the steps around it. One iterator yields CREATE TABLE statements for standard tables that start
 * empty, and two others yield (Action, Condition, Sequence) tuples for the install sequences. The
 * remaining static helpers are pure conversions: they clean directory and file names, map a
 * service start-type string to its MSI code, map an absolute folder to a standard-folder property,
 * and reduce a version string to dotted digits. RunProcess runs an external tool and reports only
 * success or failure. SetFooterStatus routes a status message to the page's footer through the
 * dispatcher, so any thread can call it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : Page
    {
        // ---- MSI standard table fixtures ------------------------------
        //
        // CREATE TABLE statements for the standard MSI tables that the
        // source-only build creates empty.
        private static IEnumerable<string> MsiStandardEmptyTablesDdl()
        {
            // Each statement uses MSI SQL: names are quoted in backticks, CHAR(n) is a string
            // column limited to n characters, INT is a 16-bit integer, LONG is a 32-bit integer,
            // OBJECT is a binary stream, and PRIMARY KEY follows the last column. The four
            // sequence tables share the same three-column shape and are keyed on Action.
            yield return "CREATE TABLE `AdminExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` INT PRIMARY KEY `Action`)";
            yield return "CREATE TABLE `AdminUISequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` INT PRIMARY KEY `Action`)";
            yield return "CREATE TABLE `AdvtExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` INT PRIMARY KEY `Action`)";
            yield return "CREATE TABLE `AdvtUISequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` INT PRIMARY KEY `Action`)";
            // OBJECT columns such as Data hold streams rather than strings. That is why Binary,
            // SFPCatalog, MsiDigitalCertificate and MsiEmbeddedUI carry their payload in a column
            // of this type.
            yield return "CREATE TABLE `Binary` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)";
            yield return "CREATE TABLE `CustomAction` (`Action` CHAR(72) NOT NULL, `Type` INT NOT NULL, `Source` CHAR(72), `Target` CHAR(255), `ExtendedType` LONG PRIMARY KEY `Action`)";
            yield return "CREATE TABLE `LaunchCondition` (`Condition` CHAR(255) NOT NULL, `Description` CHAR(255) NOT NULL LOCALIZABLE PRIMARY KEY `Condition`)";
            // A primary key can span several columns, listed comma-separated after PRIMARY KEY.
            // Here a row is unique per Feature_/Level pair, so one feature can have several
            // conditions at different levels.
            yield return "CREATE TABLE `Condition` (`Feature_` CHAR(38) NOT NULL, `Level` INT NOT NULL, `Condition` CHAR(255) PRIMARY KEY `Feature_`, `Level`)";
            // Columns ending in an underscore name keys of other tables by MSI convention. The DDL
            // declares no constraint linking them, so these statements do not depend on each other
            // and can run in any order.
            yield return "CREATE TABLE `AppSearch` (`Property` CHAR(72) NOT NULL, `Signature_` CHAR(72) NOT NULL PRIMARY KEY `Property`, `Signature_`)";
            yield return "CREATE TABLE `CCPSearch` (`Signature_` CHAR(72) NOT NULL PRIMARY KEY `Signature_`)";
            yield return "CREATE TABLE `Signature` (`Signature` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL, `MinVersion` CHAR(20), `MaxVersion` CHAR(20), `MinSize` LONG, `MaxSize` LONG, `MinDate` LONG, `MaxDate` LONG, `Languages` CHAR(255) PRIMARY KEY `Signature`)";
            yield return "CREATE TABLE `RegLocator` (`Signature_` CHAR(72) NOT NULL, `Root` INT NOT NULL, `Key` CHAR(255) NOT NULL, `Name` CHAR(255), `Type` INT PRIMARY KEY `Signature_`)";
            yield return "CREATE TABLE `CompLocator` (`Signature_` CHAR(72) NOT NULL, `ComponentId` CHAR(38) NOT NULL, `Type` INT PRIMARY KEY `Signature_`)";
            yield return "CREATE TABLE `DrLocator` (`Signature_` CHAR(72) NOT NULL, `Parent` CHAR(72), `Path` CHAR(255), `Depth` INT PRIMARY KEY `Signature_`, `Parent`, `Path`)";
            yield return "CREATE TABLE `IniLocator` (`Signature_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL, `Section` CHAR(96) NOT NULL, `Key` CHAR(128) NOT NULL, `Field` INT, `Type` INT PRIMARY KEY `Signature_`)";
            yield return "CREATE TABLE `CreateFolder` (`Directory_` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Directory_`, `Component_`)";
            yield return "CREATE TABLE `RemoveFile` (`FileKey` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) LOCALIZABLE, `DirProperty` CHAR(72) NOT NULL, `InstallMode` INT NOT NULL PRIMARY KEY `FileKey`)";
            yield return "CREATE TABLE `MoveFile` (`FileKey` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `SourceName` CHAR(255) LOCALIZABLE, `DestName` CHAR(255) LOCALIZABLE, `SourceFolder` CHAR(72), `DestFolder` CHAR(72) NOT NULL, `Options` INT NOT NULL PRIMARY KEY `FileKey`)";
            yield return "CREATE TABLE `DuplicateFile` (`FileKey` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `File_` CHAR(72) NOT NULL, `DestName` CHAR(255) LOCALIZABLE, `DestFolder` CHAR(72) PRIMARY KEY `FileKey`)";
            yield return "CREATE TABLE `ReserveCost` (`ReserveKey` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `ReserveFolder` CHAR(72), `ReserveLocal` LONG NOT NULL, `ReserveSource` LONG NOT NULL PRIMARY KEY `ReserveKey`)";
            yield return "CREATE TABLE `BindImage` (`File_` CHAR(72) NOT NULL, `Path` CHAR(255) PRIMARY KEY `File_`)";
            yield return "CREATE TABLE `Font` (`File_` CHAR(72) NOT NULL, `FontTitle` CHAR(128) PRIMARY KEY `File_`)";
            yield return "CREATE TABLE `SelfReg` (`File_` CHAR(72) NOT NULL, `Cost` INT PRIMARY KEY `File_`)";
            yield return "CREATE TABLE `IsolatedComponent` (`Component_Shared` CHAR(72) NOT NULL, `Component_Application` CHAR(72) NOT NULL PRIMARY KEY `Component_Shared`, `Component_Application`)";
            yield return "CREATE TABLE `RemoveRegistry` (`RemoveRegistry` CHAR(72) NOT NULL, `Root` INT NOT NULL, `Key` CHAR(255) NOT NULL LOCALIZABLE, `Name` CHAR(255) LOCALIZABLE, `Component_` CHAR(72) NOT NULL PRIMARY KEY `RemoveRegistry`)";
            yield return "CREATE TABLE `IniFile` (`IniFile` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL LOCALIZABLE, `DirProperty` CHAR(72), `Section` CHAR(96) NOT NULL LOCALIZABLE, `Key` CHAR(128) NOT NULL LOCALIZABLE, `Value` CHAR(255) NOT NULL LOCALIZABLE, `Action` INT NOT NULL, `Component_` CHAR(72) NOT NULL PRIMARY KEY `IniFile`)";
            yield return "CREATE TABLE `RemoveIniFile` (`RemoveIniFile` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL LOCALIZABLE, `DirProperty` CHAR(72), `Section` CHAR(96) NOT NULL LOCALIZABLE, `Key` CHAR(128) NOT NULL LOCALIZABLE, `Value` CHAR(255) LOCALIZABLE, `Action` INT NOT NULL, `Component_` CHAR(72) NOT NULL PRIMARY KEY `RemoveIniFile`)";
            yield return "CREATE TABLE `Environment` (`Environment` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL LOCALIZABLE, `Value` CHAR(255) LOCALIZABLE, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Environment`)";
            yield return "CREATE TABLE `LockPermissions` (`LockObject` CHAR(72) NOT NULL, `Table` CHAR(32) NOT NULL, `Domain` CHAR(255) LOCALIZABLE, `User` CHAR(255) NOT NULL LOCALIZABLE, `Permission` LONG PRIMARY KEY `LockObject`, `Table`, `Domain`, `User`)";
            yield return "CREATE TABLE `AppId` (`AppId` CHAR(38) NOT NULL, `RemoteServerName` CHAR(255), `LocalService` CHAR(255), `ServiceParameters` CHAR(255), `DllSurrogate` CHAR(255), `ActivateAtStorage` INT, `RunAsInteractiveUser` INT PRIMARY KEY `AppId`)";
            yield return "CREATE TABLE `Class` (`CLSID` CHAR(38) NOT NULL, `Context` CHAR(32) NOT NULL, `Component_` CHAR(72) NOT NULL, `ProgId_Default` CHAR(255), `Description` CHAR(255) LOCALIZABLE, `AppId_` CHAR(38), `FileTypeMask` CHAR(255), `Icon_` CHAR(72), `IconIndex` INT, `DefInprocHandler` CHAR(32), `Argument` CHAR(255), `Feature_` CHAR(38) NOT NULL, `Attributes` INT PRIMARY KEY `CLSID`, `Context`, `Component_`)";
            yield return "CREATE TABLE `ProgId` (`ProgId` CHAR(255) NOT NULL, `ProgId_Parent` CHAR(255), `Class_` CHAR(38), `Description` CHAR(255) LOCALIZABLE, `Icon_` CHAR(72), `IconIndex` INT PRIMARY KEY `ProgId`)";
            yield return "CREATE TABLE `Extension` (`Extension` CHAR(255) NOT NULL, `Component_` CHAR(72) NOT NULL, `ProgId_` CHAR(255), `MIME_` CHAR(64), `Feature_` CHAR(38) NOT NULL PRIMARY KEY `Extension`, `Component_`)";
            yield return "CREATE TABLE `Verb` (`Extension_` CHAR(255) NOT NULL, `Verb` CHAR(32) NOT NULL, `Sequence` INT, `Command` CHAR(255) LOCALIZABLE, `Argument` CHAR(255) LOCALIZABLE PRIMARY KEY `Extension_`, `Verb`)";
            yield return "CREATE TABLE `MIME` (`ContentType` CHAR(64) NOT NULL, `Extension_` CHAR(255) NOT NULL, `CLSID` CHAR(38) PRIMARY KEY `ContentType`)";
            yield return "CREATE TABLE `TypeLib` (`LibID` CHAR(38) NOT NULL, `Language` INT NOT NULL, `Component_` CHAR(72) NOT NULL, `Version` LONG, `Description` CHAR(128) LOCALIZABLE, `Directory_` CHAR(72), `Feature_` CHAR(38) NOT NULL, `Cost` LONG PRIMARY KEY `LibID`, `Language`, `Component_`)";
            yield return "CREATE TABLE `Complus` (`Component_` CHAR(72) NOT NULL, `ExpType` INT PRIMARY KEY `Component_`)";
            yield return "CREATE TABLE `PublishComponent` (`ComponentId` CHAR(38) NOT NULL, `Qualifier` CHAR(255) NOT NULL, `Component_` CHAR(72) NOT NULL, `AppData` CHAR(255) LOCALIZABLE, `Feature_` CHAR(38) NOT NULL PRIMARY KEY `ComponentId`, `Qualifier`, `Component_`)";
            yield return "CREATE TABLE `MsiAssembly` (`Component_` CHAR(72) NOT NULL, `Feature_` CHAR(38) NOT NULL, `File_Manifest` CHAR(72), `File_Application` CHAR(72), `Attributes` INT PRIMARY KEY `Component_`)";
            yield return "CREATE TABLE `MsiAssemblyName` (`Component_` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL, `Value` CHAR(255) NOT NULL PRIMARY KEY `Component_`, `Name`)";
            yield return "CREATE TABLE `MsiServiceConfig` (`MsiServiceConfig` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL LOCALIZABLE, `Event` INT NOT NULL, `ConfigType` INT NOT NULL, `Argument` CHAR(255) LOCALIZABLE, `Component_` CHAR(72) NOT NULL PRIMARY KEY `MsiServiceConfig`)";
            yield return "CREATE TABLE `MsiServiceConfigFailureActions` (`MsiServiceConfigFailureActions` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL LOCALIZABLE, `Event` INT NOT NULL, `ResetPeriod` LONG, `RebootMessage` CHAR(255) LOCALIZABLE, `Command` CHAR(255) LOCALIZABLE, `Actions` CHAR(255), `DelayActions` CHAR(255), `Component_` CHAR(72) NOT NULL PRIMARY KEY `MsiServiceConfigFailureActions`)";
            yield return "CREATE TABLE `MsiSFCBypass` (`File_` CHAR(72) NOT NULL PRIMARY KEY `File_`)";
            // CHAR(0) declares a string column with no fixed length limit. It appears here and in
            // Control.Text, BBControl.Text and Error.Message, where values can be longer than 255
            // characters.
            yield return "CREATE TABLE `SFPCatalog` (`SFPCatalog` CHAR(255) NOT NULL, `Catalog` OBJECT NOT NULL, `Dependency` CHAR(0) PRIMARY KEY `SFPCatalog`)";
            yield return "CREATE TABLE `FileSFPCatalog` (`File_` CHAR(72) NOT NULL, `SFPCatalog_` CHAR(255) NOT NULL PRIMARY KEY `File_`, `SFPCatalog_`)";
            yield return "CREATE TABLE `ODBCDriver` (`Driver` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `Description` CHAR(255) NOT NULL, `File_` CHAR(72) NOT NULL, `File_Setup` CHAR(72) PRIMARY KEY `Driver`)";
            yield return "CREATE TABLE `ODBCTranslator` (`Translator` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `Description` CHAR(255) NOT NULL, `File_` CHAR(72) NOT NULL, `File_Setup` CHAR(72) PRIMARY KEY `Translator`)";
            yield return "CREATE TABLE `ODBCDataSource` (`DataSource` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `Description` CHAR(255) NOT NULL, `DriverDescription` CHAR(255) NOT NULL, `Registration` INT NOT NULL PRIMARY KEY `DataSource`)";
            yield return "CREATE TABLE `ODBCAttribute` (`Driver_` CHAR(72) NOT NULL, `Attribute` CHAR(40) NOT NULL, `Value` CHAR(255) LOCALIZABLE PRIMARY KEY `Driver_`, `Attribute`)";
            yield return "CREATE TABLE `ODBCSourceAttribute` (`DataSource_` CHAR(72) NOT NULL, `Attribute` CHAR(32) NOT NULL, `Value` CHAR(255) LOCALIZABLE PRIMARY KEY `DataSource_`, `Attribute`)";
            yield return "CREATE TABLE `MsiShortcutProperty` (`MsiShortcutProperty` CHAR(72) NOT NULL, `Shortcut_` CHAR(72) NOT NULL, `PropertyKey` CHAR(255) NOT NULL, `PropVariantValue` CHAR(255) NOT NULL PRIMARY KEY `MsiShortcutProperty`)";
            yield return "CREATE TABLE `MsiDigitalCertificate` (`DigitalCertificate` CHAR(72) NOT NULL, `CertData` OBJECT NOT NULL PRIMARY KEY `DigitalCertificate`)";
            yield return "CREATE TABLE `MsiDigitalSignature` (`Table` CHAR(32) NOT NULL, `SignObject` CHAR(72) NOT NULL, `DigitalCertificate_` CHAR(72) NOT NULL, `Hash` OBJECT PRIMARY KEY `Table`, `SignObject`)";
            yield return "CREATE TABLE `MsiPackageCertificate` (`PackageCertificate` CHAR(72) NOT NULL, `DigitalCertificate_` CHAR(72) NOT NULL PRIMARY KEY `PackageCertificate`)";
            yield return "CREATE TABLE `MsiPatchCertificate` (`PatchCertificate` CHAR(72) NOT NULL, `DigitalCertificate_` CHAR(72) NOT NULL PRIMARY KEY `PatchCertificate`)";
            yield return "CREATE TABLE `MsiEmbeddedChainer` (`MsiEmbeddedChainer` CHAR(72) NOT NULL, `Condition` CHAR(255), `CommandLine` CHAR(255), `Source` CHAR(72) NOT NULL, `Type` INT NOT NULL PRIMARY KEY `MsiEmbeddedChainer`)";
            yield return "CREATE TABLE `MsiEmbeddedUI` (`MsiEmbeddedUI` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL, `Attributes` INT NOT NULL, `MessageFilter` LONG, `Data` OBJECT PRIMARY KEY `MsiEmbeddedUI`)";
            yield return "CREATE TABLE `MsiFileHash` (`File_` CHAR(72) NOT NULL, `Options` INT NOT NULL, `HashPart1` LONG NOT NULL, `HashPart2` LONG NOT NULL, `HashPart3` LONG NOT NULL, `HashPart4` LONG NOT NULL PRIMARY KEY `File_`)";
            yield return "CREATE TABLE `Patch` (`File_` CHAR(72) NOT NULL, `Sequence` INT NOT NULL, `PatchSize` LONG NOT NULL, `Attributes` INT NOT NULL, `Header` OBJECT, `StreamRef_` CHAR(72) PRIMARY KEY `File_`, `Sequence`)";
            yield return "CREATE TABLE `PatchPackage` (`PatchId` CHAR(38) NOT NULL, `Media_` INT NOT NULL PRIMARY KEY `PatchId`)";
            yield return "CREATE TABLE `Dialog` (`Dialog` CHAR(72) NOT NULL, `HCentering` INT NOT NULL, `VCentering` INT NOT NULL, `Width` INT NOT NULL, `Height` INT NOT NULL, `Attributes` LONG, `Title` CHAR(128) LOCALIZABLE, `Control_First` CHAR(50) NOT NULL, `Control_Default` CHAR(50), `Control_Cancel` CHAR(50) PRIMARY KEY `Dialog`)";
            // Control is keyed on Dialog_ plus Control, so control names only need to be unique
            // within one dialog.
            yield return "CREATE TABLE `Control` (`Dialog_` CHAR(72) NOT NULL, `Control` CHAR(50) NOT NULL, `Type` CHAR(20) NOT NULL, `X` INT NOT NULL, `Y` INT NOT NULL, `Width` INT NOT NULL, `Height` INT NOT NULL, `Attributes` LONG, `Property` CHAR(72), `Text` CHAR(0) LOCALIZABLE, `Control_Next` CHAR(50), `Help` CHAR(50) LOCALIZABLE PRIMARY KEY `Dialog_`, `Control`)";
            yield return "CREATE TABLE `ControlCondition` (`Dialog_` CHAR(72) NOT NULL, `Control_` CHAR(50) NOT NULL, `Action` CHAR(50) NOT NULL, `Condition` CHAR(255) NOT NULL PRIMARY KEY `Dialog_`, `Control_`, `Action`, `Condition`)";
            yield return "CREATE TABLE `ControlEvent` (`Dialog_` CHAR(72) NOT NULL, `Control_` CHAR(50) NOT NULL, `Event` CHAR(50) NOT NULL, `Argument` CHAR(255) NOT NULL, `Condition` CHAR(255) NOT NULL, `Ordering` INT PRIMARY KEY `Dialog_`, `Control_`, `Event`, `Argument`, `Condition`)";
            yield return "CREATE TABLE `EventMapping` (`Dialog_` CHAR(72) NOT NULL, `Control_` CHAR(50) NOT NULL, `Event` CHAR(50) NOT NULL, `Attribute` CHAR(50) NOT NULL PRIMARY KEY `Dialog_`, `Control_`, `Event`)";
            yield return "CREATE TABLE `CheckBox` (`Property` CHAR(72) NOT NULL, `Value` CHAR(64) PRIMARY KEY `Property`)";
            yield return "CREATE TABLE `ComboBox` (`Property` CHAR(72) NOT NULL, `Order` INT NOT NULL, `Value` CHAR(64) NOT NULL, `Text` CHAR(64) LOCALIZABLE PRIMARY KEY `Property`, `Order`)";
            yield return "CREATE TABLE `ListBox` (`Property` CHAR(72) NOT NULL, `Order` INT NOT NULL, `Value` CHAR(64) NOT NULL, `Text` CHAR(64) LOCALIZABLE PRIMARY KEY `Property`, `Order`)";
            yield return "CREATE TABLE `ListView` (`Property` CHAR(72) NOT NULL, `Order` INT NOT NULL, `Value` CHAR(64) NOT NULL, `Text` CHAR(64) LOCALIZABLE, `Binary_` CHAR(72) PRIMARY KEY `Property`, `Order`)";
            yield return "CREATE TABLE `RadioButton` (`Property` CHAR(72) NOT NULL, `Order` INT NOT NULL, `Value` CHAR(64) NOT NULL, `X` INT NOT NULL, `Y` INT NOT NULL, `Width` INT NOT NULL, `Height` INT NOT NULL, `Text` CHAR(64) LOCALIZABLE, `Help` CHAR(50) LOCALIZABLE PRIMARY KEY `Property`, `Order`)";
            yield return "CREATE TABLE `Billboard` (`Billboard` CHAR(50) NOT NULL, `Feature_` CHAR(38) NOT NULL, `Action` CHAR(50), `Ordering` INT PRIMARY KEY `Billboard`)";
            yield return "CREATE TABLE `BBControl` (`Billboard_` CHAR(50) NOT NULL, `BBControl` CHAR(50) NOT NULL, `Type` CHAR(50) NOT NULL, `X` INT NOT NULL, `Y` INT NOT NULL, `Width` INT NOT NULL, `Height` INT NOT NULL, `Attributes` LONG, `Text` CHAR(0) LOCALIZABLE PRIMARY KEY `Billboard_`, `BBControl`)";
            yield return "CREATE TABLE `TextStyle` (`TextStyle` CHAR(72) NOT NULL, `FaceName` CHAR(32) NOT NULL, `Size` INT NOT NULL, `Color` LONG, `StyleBits` INT PRIMARY KEY `TextStyle`)";
            yield return "CREATE TABLE `UIText` (`Key` CHAR(72) NOT NULL, `Text` CHAR(255) LOCALIZABLE PRIMARY KEY `Key`)";
            yield return "CREATE TABLE `ActionText` (`Action` CHAR(72) NOT NULL, `Description` CHAR(64) LOCALIZABLE, `Template` CHAR(128) LOCALIZABLE PRIMARY KEY `Action`)";
            // The iterator is lazy, so the caller receives these statements one at a time in the
            // order listed. Enumerating it twice yields the same statements again.
            yield return "CREATE TABLE `Error` (`Error` INT NOT NULL, `Message` CHAR(0) LOCALIZABLE PRIMARY KEY `Error`)";
        }

        // The InstallExecuteSequence and InstallUISequence rows. The
        // list is restricted to built-in actions only, so no row
        // references a custom action.
        private static IEnumerable<(string Action, string Condition, int Sequence)>
            InstallExecuteSequenceRows()
        {
            // A null Condition means the action runs unconditionally. Sequence numbers rise
            // strictly through the list, and the gaps between them (for example 1000 to 1400)
            // leave room to place other actions in between.
            yield return ("FindRelatedProducts", null, 200);
            yield return ("CostInitialize", null, 800);
            yield return ("FileCost", null, 900);
            yield return ("CostFinalize", null, 1000);
            yield return ("InstallValidate", null, 1400);
            yield return ("InstallInitialize", null, 1500);
            // Numbered 1525, this row falls between InstallInitialize (1500) and ProcessComponents
            // (1600), so removal of related products is ordered after the install transaction
            // begins.
            yield return ("RemoveExistingProducts", null, 1525);
            yield return ("ProcessComponents", null, 1600);
            yield return ("UnpublishFeatures", null, 1800);
            yield return ("StopServices", null, 1900);
            yield return ("DeleteServices", null, 2000);
            yield return ("RemoveRegistryValues", null, 2600);
            yield return ("RemoveShortcuts", null, 3200);
            yield return ("RemoveFiles", null, 3500);
            yield return ("InstallFiles", null, 4000);
            yield return ("CreateShortcuts", null, 4500);
            yield return ("WriteRegistryValues", null, 5000);
            yield return ("InstallServices", null, 5800);
            yield return ("StartServices", null, 5900);
            yield return ("RegisterProduct", null, 6100);
            yield return ("PublishFeatures", null, 6300);
            yield return ("PublishProduct", null, 6400);
            // InstallFinalize carries the highest number (6600), so it is the last action in this
            // sequence.
            yield return ("InstallFinalize", null, 6600);
        }

        /// <summary>
        /// Yields a much shorter UI sequence: the costing actions, then ExecuteAction. It contains
        /// no dialog actions, so this sequence shows no installer UI of its own.
        /// </summary>
        private static IEnumerable<(string Action, string Condition, int Sequence)>
            InstallUISequenceRows()
        {
            // The first four rows repeat the execute sequence's numbers (200 to 1000), so costing
            // happens in the same order in both sequences.
            yield return ("FindRelatedProducts", null, 200);
            yield return ("CostInitialize", null, 800);
            yield return ("FileCost", null, 900);
            yield return ("CostFinalize", null, 1000);
            // ExecuteAction hands control from the UI sequence to InstallExecuteSequence. At 1300
            // it follows CostFinalize (1000), so costing has finished before the execute sequence
            // begins.
            yield return ("ExecuteAction", null, 1300);
        }

        // Strips characters that are not allowed in a Directory
        // DefaultDir value; falls back to "DIR" when nothing is left.
        private static string MsiSafeDefaultDir(string longName)
        {
            // Filters characters one at a time and keeps the original order. For example,
            // "My:App?" becomes "MyApp". Unlike MsiSafeFileName, this also removes ':'.
            string safe = new string(longName.Where(c => c != '?' &&
                c != '<' && c != '>' && c != '|' && c != '*' && c != ':').ToArray());
            // IsNullOrWhiteSpace also catches a result made only of spaces. So "  " and "?*" both
            // become "DIR", and the column never gets an empty value.
            if (string.IsNullOrWhiteSpace(safe)) safe = "DIR";
            return safe;
        }

        // Strips characters that are not allowed in a File name;
        // falls back to "file.dat" when nothing is left.
        private static string MsiSafeFileName(string longName)
        {
            // Uses the same filter as MsiSafeDefaultDir but keeps ':'. For example, "a:b*.txt"
            // becomes "a:b.txt".
            string safe = new string(longName.Where(c => c != '?' &&
                c != '<' && c != '>' && c != '|' && c != '*').ToArray());
            // When nothing usable is left, as with "***" or "<>", the name becomes "file.dat".
            if (string.IsNullOrWhiteSpace(safe)) safe = "file.dat";
            return safe;
        }

        // ---- ServiceInstall.StartType mapping -------------------------
        // MSI service StartType values:
        //   0 = Boot
        //   1 = System
        //   2 = Automatic   (also used for the delayed-start variant)
        //   3 = Manual
        //   4 = Disabled
        // Any unrecognised string falls back to 3 (Manual).
        private static int MapServiceStart(string startType)
        {
            // The null guard plus ToLowerInvariant make the match case-insensitive and never throw
            // on null. "Automatic (Delayed Start)" lowers to a listed key and gives 2, while null
            // becomes "" and falls through to 3.
            return (startType ?? "").ToLowerInvariant() switch
            {
                "automatic"                         => 2,
                "automatic (delayed start)"         => 2,
                "boot"                              => 0,
                "system"                            => 1,
                "disabled"                          => 4,
                _ /* Manual & unknown -> default */ => 3,
            };
        }

        // ---- File-system helpers -------------------------------------

        // Map an absolute folder path to the matching MSI standard-folder
        // Property + root prefix. Program Files (x86) is checked before
        // Program Files, since the latter is a prefix of the former.
        // Returns (null, null) for any path that doesn't sit under one of
        // the well-known roots.
        private static (string Property, string Root) MapToStandardDir(string absoluteFolder)
        {
            // GetFolderPath returns the path for the current machine and process, and returns an
            // empty string when a folder is not available. That is why empty roots are skipped
            // below.
            string pf        = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            string pfx86     = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
            string localAppD = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string roamApp   = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string common    = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

            ( string Root, string Property )[] candidates =
            {
                (localAppD, "LocalAppDataFolder"),
                (roamApp,   "AppDataFolder"),
                (common,    "CommonAppDataFolder"),
                (pfx86,     "ProgramFilesFolder"),
                (pf,        "ProgramFiles64Folder"),
            };
            // The first matching candidate wins, so the order of the array decides the result. The
            // three application-data roots are tested before the two Program Files roots.
            foreach ((string root, string property) in candidates)
            {
                // Skipping empty roots matters because StartsWith("") is always true. An empty
                // root would otherwise claim every path for its property.
                if (string.IsNullOrEmpty(root)) continue;
                // The comparison is ordinal and ignores case, so "c:\program files (x86)\tool"
                // matches a root of "C:\Program Files (x86)" and returns ("ProgramFilesFolder",
                // that root). The caller can then strip the returned root to get the remainder.
                if (absoluteFolder.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
                    return (property, root);
            }
            // No root matched, for example a path on another drive. Callers must handle both parts
            // being null.
            return (null, null);
        }

        // ---- MSI Version sanitiser ----------------------------------
        // MSI Version property: take the first four digit-groups and
        // re-express them in dotted form. Empty / no-digit inputs
        // collapse to "1.0.0".
        private static string SanitiseMsiVersion(string raw)
        {
            // Each run of consecutive digits is one group, and at most the first four are kept.
            // For example, "v2.3.4-beta5.6" yields 2, 3, 4, 5, and a null input is treated as "".
            string[] digits = System.Text.RegularExpressions.Regex.Matches(raw ?? "", @"\d+")
                                  .Select(m => m.Value).Take(4).ToArray();
            // Input with no digits, such as "beta" or null, falls back to a fixed three-part
            // version.
            if (digits.Length == 0) return "1.0.0";
            return string.Join(".", digits);
        }

        // ---- Subprocess wrapper (signtool, primarily) ----------------
        // Thin, blocking Process wrapper. UseShellExecute=false so we
        // can wire standard streams; CreateNoWindow so no console window
        // flashes on screen. Stdout/stderr are read and discarded; only
        // the exit code counts. The timeout kills the whole process tree
        // so a hung subprocess cannot block the caller permanently.
        private static bool RunProcess(string exe, string args, string workDir,
                                        int timeoutMs = 300_000)
        {
            // The catch below turns every exception into false, including a missing executable or
            // a bad working directory. Callers therefore see only success or failure, never an
            // exception.
            try
            {
                // The default timeout of 300_000 ms is five minutes. Both output streams are
                // redirected so that they can be drained below.
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute        = false,
                    WorkingDirectory       = workDir,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                };
                // The using declaration disposes the Process handle on every return path,
                // including the timeout branch.
                using var p = Process.Start(psi);
                // Process.Start can return null. That case is reported as a failure instead of
                // causing a null dereference on the next line.
                if (p == null) return false;
                // The empty handlers discard each line. Reading asynchronously keeps the
                // redirected pipes drained, so a child that writes a lot of output does not stall
                // on a full pipe buffer.
                p.OutputDataReceived += (_, _) => { };
                p.ErrorDataReceived  += (_, _) => { };
                // Asynchronous reading begins only after the handlers are attached, so every line
                // reaches a handler.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // WaitForExit returns false when the timeout elapses before the process exits.
                // Only that case enters the kill branch.
                if (!p.WaitForExit(timeoutMs))
                {
                    // Kill can throw if the process exits between the wait and this call. The
                    // exception is ignored because the result is false either way.
                    try { p.Kill(entireProcessTree: true); } catch {}
                    return false;
                }
                // Only exit code 0 counts as success. Any nonzero code returns false, and output
                // is never checked.
                return p.ExitCode == 0;
            }
            catch { return false; }
        }

        // ---- Footer status mirror --------------------------------------
        // Updates the footer TextBlock on the UI thread, so it can be
        // called from a background thread as well as from the UI thread.
        private void SetFooterStatus(string msg)
        {
            // Dispatcher.Invoke is synchronous, so a background caller blocks until the UI thread
            // has applied the text. When called on the UI thread, it runs the delegate directly.
            Dispatcher.Invoke(() =>
            {
                // The null check skips the update when the TextBlock field is not set, instead of
                // throwing inside the dispatcher call.
                if (TxtFooterStatus != null)
                    TxtFooterStatus.Text = msg;
            });
        }
    }
}
