using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using WinPoint = System.Windows.Point;

namespace SwiftPack.Views;

public partial class CreatePackagePage : Page
{
    // Executable extensions used when auto-selecting the installer in the Launcher Packager
    private static readonly HashSet<string> _scriptFileExts = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".msi", ".mst", ".reg", ".bat", ".cmd", ".inf", ".iss", ".cer", ".msp", ".ps1" };

    // Shared HttpClient for silent-switch lookups.
    private static readonly HttpClient _swHttp = CreateSwitchHttpClient();

    // JSON read options for SilentSwitches.json: comments are skipped and trailing commas allowed.
    private static readonly JsonSerializerOptions _swReadOptions = new JsonSerializerOptions
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
    /// <summary>
    /// Same reader rules as _swReadOptions, for code that parses the file as a JsonDocument rather
    /// than deserializing.
    /// </summary>
    private static readonly JsonDocumentOptions _swDocOptions = new()
    {
        CommentHandling    = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    // Timestamp and lock guarding the cached SilentSwitches.json data.
    private static DateTime _silentSwitchesStamp = DateTime.MinValue;
    /// <summary>
    /// Static, so the cached data and its stamp are shared by every page instance.
    /// </summary>
    private static readonly object _silentSwitchesLock = new();

    // Generic single-word application names that are too vague to be used as a match on their own.
    private static readonly HashSet<string> GenericAppNames = new(StringComparer.Ordinal)
    {
        "setup", "install", "installer", "update", "updater", "upgrade", "launcher",
        "client", "tools", "toolkit", "driver", "drivers", "app", "application",
        "software", "program", "package", "main",
    };

    // PSADT functions whose "File or folder" browse button should open a file picker rather than
    // a folder picker.
    private static readonly HashSet<string> _fileOrFolderFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Add-ADTFont",
        "Copy-ADTFile",
        "Copy-ADTFileToUserProfiles",
        "Remove-ADTFileFromUserProfiles",
        "Remove-ADTFolder",
    };

    // PSADT functions that always take a directory path; when the matching "File or folder" button
    // is clicked, force a folder picker so the shared button behaves like the Folder button.
    private static readonly HashSet<string> _folderOnlyBrowseFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Copy-ADTContentToCache",
        "Dismount-ADTWimFile",
        "Mount-ADTWimFile",
        "New-ADTFolder",
        "New-ADTMsiTransform",
        "Remove-ADTContentFromCache",
    };

    // PSADT functions whose "Registry Key" browse button should launch the Windows Registry Editor
    // (regedit.exe) so the user can navigate to a key visually, then paste the copied key path back.
    private static readonly HashSet<string> _registryBrowseFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Get-ADTRegistryKey",
        "Remove-ADTRegistryKey",
        "Set-ADTRegistryKey",
    };

    // Param + function combinations that should never get a Browse button, even
    // though the generic keyword detector would otherwise offer one.
    private static readonly HashSet<(string Function, string Param)> _noBrowseParams =
        new(new TupleIgnoreCaseComparer())
        {
            ("Invoke-ADTAllUsersRegistryAction", "UserProfiles"),
            ("Start-ADTMsiProcess",              "LogFileName"),
            ("Start-ADTMsiProcessAsUser",        "LogFileName"),
        };

    // -- Installer / folder detection helpers ---------------------------------

    /// <summary>
    /// Pick the best installer in a folder. Prefers the first MSI (alphabetical order), then
    /// falls back to the first EXE if no MSI is present. Returns null when neither exists.
    /// </summary>
    internal static string? FindBestInstaller(string dir)
    {
        // Ordinal sort by full path, so of several MSIs the first by name wins; the EXE list is
        // built even when an MSI is found, but only used when there is no MSI.
        var msi = Directory.GetFiles(dir, "*.msi", SearchOption.TopDirectoryOnly).OrderBy(f => f).ToArray();
        var exe = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly).OrderBy(f => f).ToArray();
        if (msi.Length > 0) return msi[0];
        if (exe.Length > 0) return exe[0];
        return null;
    }

    /// <summary>
    /// Given a selected folder, return the path to Files\ if the folder is a PSADT template.
    /// A valid template has Invoke-AppDeployToolkit.ps1 directly inside it AND a Files\ subfolder.
    /// Returns null when either condition is not met.
    /// </summary>
    internal static string? FindPsadtFilesFolder(string dir)
    {
        if (!Directory.Exists(dir)) return null;

        // The second scan walks every subfolder yet keeps only hits whose parent is exactly dir,
        // so a script nested deeper never makes the folder a template; the compare is
        // case-insensitive but not slash-normalized, so a dir with a trailing separator will not
        // match here.
        bool hasDeployScript = Directory.GetFiles(dir, "Invoke-AppDeployToolkit.ps1", SearchOption.TopDirectoryOnly).Length > 0
            || Directory.GetFiles(dir, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)
                .Any(f => string.Equals(Path.GetDirectoryName(f), dir, StringComparison.OrdinalIgnoreCase));

        var filesDir = Path.Combine(dir, "Files");
        // Both checks are required; a folder with the script but no Files\ subfolder returns null.
        if (!hasDeployScript || !Directory.Exists(filesDir)) return null;

        return filesDir;
    }

    // -- Value / display helpers ----------------------------------------------

    /// <summary>
    /// Converts a JsonNode value to a display string: the string value when the node holds one,
    /// otherwise its JSON text with surrounding quotes trimmed, or "" when both fail.
    /// </summary>
    internal static string JsonNodeToString(JsonNode? n)
    {
        if (n is null) return "";

        // Try direct string extraction (fast path).
        try { return n.GetValue<string>(); } catch { }

        // Fallback: serialize the node to JSON and strip quotes only.
        try
        {
            var s = n.ToJsonString();
            // Trim strips every leading and trailing quote, so a number 5 gives "5" and an object
            // gives its raw JSON text.
            return s.Trim('"');
        }
        catch { }

        return "";
    }

    // -- Installed application lookup -----------------------------------------

    /// <summary>
    /// Reads the EXE's version info, looks up the matching installed application and builds the
    /// comment line for it. When an installed entry is found, its (quiet) uninstall string is split
    /// into the executable path and its arguments; MSI (msiexec) uninstall strings are left out.
    /// </summary>
    private static (string CommentText, string UninstallExe, string UninstallArgs, CpInstalledInfo? Info) LookupInstalledByExe(string exePath)
    {
        // 1) Publisher, product and version from the EXE's version info.
        string exeComment      = "";
        string exePublisherRaw = "";
        string exeProductRaw   = "";
        string exeVersionRaw   = "";

        if (File.Exists(exePath))
        {
            try
            {
                // GetVersionInfo throws on unreadable files; the catch leaves all three values
                // empty and the name falls back to the file name below.
                var vi = FileVersionInfo.GetVersionInfo(exePath);
                exePublisherRaw = vi.CompanyName?.Trim()     ?? "";
                exeProductRaw   = vi.ProductName?.Trim()     ?? "";
                exeVersionRaw   = vi.ProductVersion?.Trim()  ?? "";
                // ProductName and ProductVersion are preferred; FileDescription and FileVersion
                // fill in only when those are blank.
                if (string.IsNullOrWhiteSpace(exeProductRaw)) exeProductRaw = vi.FileDescription?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(exeVersionRaw))  exeVersionRaw  = vi.FileVersion?.Trim() ?? "";
            }
            catch { }
        }

        // App name used for the lookup: product name, or the file name without setup/version suffixes.
        string exeAppName = string.IsNullOrWhiteSpace(exeProductRaw)
            ? Regex.Replace(Path.GetFileNameWithoutExtension(exePath), @"[-_.\s]?(setup|install|installer|win\d+|x64|x86|\d[\d.\-]*).*$", "", RegexOptions.IgnoreCase).Trim()
            : exeProductRaw;

        // Short results such as "7" from "7z2301-x64" are too weak to match, so the full file name
        // is used instead.
        if (exeAppName.Length < 3)
            exeAppName = Path.GetFileNameWithoutExtension(exePath);

        // 2) Installed application lookup.
        var installed = LookupInstalledByExe(exePath, exeAppName);
        if (installed is not null)
        {
            exeComment = BuildAppComment("", installed.Publisher, installed.DisplayName, installed.DisplayVersion);
            // If registry lacks the version, the version-info value is still better than nothing.
            if (!string.IsNullOrWhiteSpace(exeComment) && string.IsNullOrWhiteSpace(installed.DisplayVersion) && !string.IsNullOrWhiteSpace(exeVersionRaw))
                exeComment = BuildAppComment("", installed.Publisher, installed.DisplayName, exeVersionRaw);
        }
        else
        {
            // No installed entry found -> EXE version-info is all we have.
            exeComment = BuildAppComment("", exePublisherRaw, exeProductRaw, exeVersionRaw);
        }

        // Always provide at least a filename-based comment.
        if (string.IsNullOrWhiteSpace(exeComment))
            exeComment = "# " + Path.GetFileName(exePath);

        // 3) Split the uninstall command, preferring QuietUninstallString.
        string uninstallExe  = "";
        string uninstallArgs = "";
        if (installed is not null)
        {
            string raw = !string.IsNullOrWhiteSpace(installed.QuietUninstallString)
                ? installed.QuietUninstallString
                : (installed.UninstallString ?? "");
            // MSI uninstall strings are skipped entirely, leaving both outputs empty.
            if (!raw.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
            {
                if (raw.StartsWith("\""))
                {
                    int end = raw.IndexOf('"', 1);
                    // end > 1 rejects an empty pair of quotes and a missing closing quote, leaving
                    // both outputs empty.
                    if (end > 1)
                    {
                        uninstallExe  = raw[1..end];
                        uninstallArgs = raw[(end + 1)..].Trim();
                    }
                }
                else
                {
                    // Unquoted form splits just after the first ".exe", so a folder name
                    // containing ".exe" would cut there; a command with no ".exe" leaves both
                    // outputs empty.
                    int exeIdx = raw.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeIdx >= 0)
                    {
                        uninstallExe  = raw[..(exeIdx + 4)];
                        uninstallArgs = raw[(exeIdx + 4)..].Trim();
                    }
                }
            }
        }

        return (exeComment, uninstallExe, uninstallArgs, installed);
    }

    internal static Button MakeTopBarButton(string txt, int w = 36)
    {
        // ResourceBrush resolves a themed brush by resource key; the button is transparent and borderless so
        // only its text shows on the bar.
        var b = new Button
        {
            Content         = txt,
            Width           = w,
            Height          = 30,
            FontSize        = 14,
            Background      = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground      = ResourceBrush("TextSecondaryBrush"),
            Cursor          = System.Windows.Input.Cursors.Hand,
            FontWeight      = System.Windows.FontWeights.Bold,
        };
        return b;
    }

    // -- Installed-app registry info (for PSADT comment + silent switch detection) --

    private record CpInstalledInfo(
        string DisplayName,
        string Publisher,
        string DisplayVersion,
        string InstallLocation,
        string MainExePath,
        string MainExeVersion,
        string UninstallString,
        string QuietUninstallString,
        string RegKeyPath,
        bool   Is32Bit);

    // -- Silent switch file entries -------------------------------------------

    private sealed class SwitchFileEntry
    {
        /// <summary>
        /// Property names here are matched to the JSON keys, so renaming install or uninstall
        /// changes which keys are read unless the options make matching case-insensitive.
        /// </summary>
        public string ApplicationName { get; set; } = "";
        public string install         { get; set; } = "";
        public string uninstall       { get; set; } = "";
    }

    private sealed class SilentSwitchEntry
    {
        public string Vendor    { get; init; } = "";
        public string App       { get; init; } = "";
        public string Install   { get; init; } = "";
        public string Uninstall { get; init; } = "";
    }

    // Case-insensitive comparer for (function, parameter) pairs.
    private sealed class TupleIgnoreCaseComparer : IEqualityComparer<(string, string)>
    {
        /// <summary>
        /// Both parts compare with OrdinalIgnoreCase, so the hash below must use the same comparer
        /// to keep equal pairs in the same bucket.
        /// </summary>
        public bool Equals((string, string) x, (string, string) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Item1, y.Item1) &&
            StringComparer.OrdinalIgnoreCase.Equals(x.Item2, y.Item2);

        public int GetHashCode((string, string) obj) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1),
                             StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
    }

    // Hosts a single Visual as the only child of a FrameworkElement.
    private sealed class OverlayVisualHost : FrameworkElement
    {
        private readonly Visual _visual;

        public OverlayVisualHost(Visual v)
        {
            _visual = v;
            // Registering as both visual and logical child lets the hosted visual render, receive
            // hit tests and inherit properties and resources.
            AddVisualChild(v);
            AddLogicalChild(v);
        }

        /// <summary>
        /// Exactly one child, so GetVisualChild ignores the index and always returns the hosted
        /// visual.
        /// </summary>
        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _visual;
    }
}
