using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SwiftPack.Views;

/// <summary>
/// Validate Source – a snapshot of the current machine that serves as the source for SwiftPack builds.
///
///   Every entry carries an Include flag (checkbox). Rows can be included or excluded from the context
///   menu, sorted by any column header, or filtered by a search box.
/// </summary>
public partial class ValidateSourcePage : Page
{
    // =====================================================================================
    //  Path to the JSON resources
    // =====================================================================================
    // The same file EtwQaCapture reads at capture time (<exe>\Templates\), so settings saved here
    // reach the next capture.
    private static readonly string SourceValidationConfigPath = File.Exists(@"C:\Program Files\Solvelix\SwiftPack Studio\Templates\ValidateSource.json") ? @"C:\Program Files\Solvelix\SwiftPack Studio\Templates\ValidateSource.json"
        : Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "", "Templates", "ValidateSource.json");

    private static readonly string DriverStoreRepo =
        Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\DriverStore\FileRepository");

    // Highlight brushes for match highlighting
    private static readonly Brush _hlOrange = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
    private static readonly Brush _hlYellow = new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0x76));

    /// <summary>
    /// One entry per ODBC data source scope; the 64-bit and 32-bit machine views read the same key
    /// path through different registry views.
    /// </summary>
    private static readonly (string Label, RegistryHive Hive, RegistryView View, string KeyPath)[] OdbcScopes =
    {
        ("User DSN",            RegistryHive.CurrentUser,  RegistryView.Default,    @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources"),
        ("System DSN (64-bit)", RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources"),
        ("System DSN (32-bit)", RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources"),
    };

    private static readonly (string Label, RegistryHive Hive, RegistryView View)[] AppScopes =
    {
        ("Machine (64-bit)", RegistryHive.LocalMachine, RegistryView.Registry64),
        ("Machine (32-bit)", RegistryHive.LocalMachine, RegistryView.Registry32),
        ("Current user",     RegistryHive.CurrentUser,  RegistryView.Default),
    };

    private static readonly SolidColorBrush HighlightBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x90, 0xC5));

    // Exclusions and manual entries of the loaded .svr (LoadSnapItems fills them).
    private HashSet<string> _excludedKeys = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _manualFileSrc = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _manualRegKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers the item under its Category|DisplayPath|Value key, so a later item with the same
    /// key replaces an earlier one. Manual items skip the exclusion filter; everything else is
    /// dropped when IsExcluded says so. At a capture's stop the rows take the live rules of
    /// AddItemIfNew instead, so the rows shown during the run and the user's choices on them stay.
    /// </summary>
    private void AddSafe(SnapItem item)
    {
        if (_loadingStopSnapshot) { AddItemIfNew(item); return; }
        bool isManualFile = item.Category == "File" && _manualFileSrc.ContainsKey(item.DisplayPath);
        string manualKey = $"{item.Category}|{item.DisplayPath}|{item.Value}";
        bool isManualReg = item.Category == "Registry" && _manualRegKeys.Contains(manualKey);

        if (!isManualFile && !isManualReg && IsExcluded(item)) return;

        if (isManualFile)
        {
            // Manual files take their source path from the cached map and are not enriched from
            // disk.
            item.SourceOnDisk = _manualFileSrc[item.DisplayPath];
            item.IsManual     = true;
        }
        else
        {
            item.EnrichFromDisk();
        }

        // Mark cached manual registry keys
        if (isManualReg) item.IsManual = true;

        // Same composite key as manualKey, and the same key used for _allItems and excludedKeys,
        // so an exclusion made earlier still applies to the re-captured row.
        string key = $"{item.Category}|{item.DisplayPath}|{item.Value}";
        if (_excludedKeys.Contains(key)) item.IsIncluded = false;
        _allItems[key] = item;
    }
    /// <summary>
    /// Stuffs spare width into one column so the header and the cell content underneath stretch together.
    /// </summary>
    internal static void FitListViewColumn(ListView? lv, GridViewColumn? absorb)
    {
        if (lv?.View is not GridView grid || absorb is null) return;
        double viewport = lv.ActualWidth;
        // Widths of 50 or less mean the list has not been measured yet; resizing now would use a
        // meaningless width.
        if (viewport <= 50) return;       // not measured yet – let the layout pass give us a real width

        double fixedWidth = 0;
        foreach (var col in grid.Columns)
            if (!ReferenceEquals(col, absorb)) fixedWidth += col.ActualWidth;

        // Leaves room for the vertical scroll bar so the stretched column does not push a
        // horizontal scroll bar into view.
        double scrollBar = ScrollBarAllowance(lv);
        double available = viewport - fixedWidth - scrollBar;
        // Below 80 the column is left at its current width rather than squeezed to an unreadable
        // size, e.g. viewport 600, fixed 480, scroll bar 30 leaves 90 and is applied.
        if (available >= 80) absorb.Width = available;
    }
    private static void AddShellFolder(Environment.SpecialFolder sf, List<string> list)
    {
        try
        {
            string path = Environment.GetFolderPath(sf);
            // Skips empty results, since unsupported special folders return an empty path, and
            // avoids adding the same folder twice when two enums resolve to one path.
            if (!string.IsNullOrEmpty(path) && !list.Contains(path))
                list.Add(path);
        }
        catch { }
    }

    internal static string JsonStr(JsonNode? n)
    {
        if (n == null) return "";
        // Non-string values such as numbers or booleans throw here, so the raw JSON text with its
        // quotes trimmed is used instead.
        try { return n.GetValue<string>(); } catch { }
        try { return n.ToJsonString(null).Trim('"'); } catch { }
        return "";
    }

    // -----------------------------------------------------------------
    //  MSI parsing helpers
    // -----------------------------------------------------------------

    private sealed class MsiFileRow
    {
        public string Key = "";
        public string SourceAbs = "";
        public int SizeBytes;
        public string FileName = "";
        public string Folder = "";
    }
}
