/*
 * Wraps rows of MSI tables, held as ADO.NET DataRow objects, in objects that WPF can bind to, and
 * declares the msi.dll functions used to read and write a package. DirNode and RegNode form trees
 * through their Children collections and Parent links, and each node carries a plain list of the
 * file or registry rows beneath it. FileRow and RegValueRow read every value straight from their
 * DataRow on each access, so they hold no copies. FileRow writes edits back to the row, calls its
 * edit callback and then raises PropertyChanged. RegValueRow changes nothing and relies on Refresh
 * to signal that its row changed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IoDirectory = System.IO.Directory;
using IoFile = System.IO.File;
using IoPath = System.IO.Path;
using DiagnosticsProcess = System.Diagnostics.Process;
using LinqEnum = System.Linq.Enumerable;
using IoPathClass = System.IO.Path;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfGrid = System.Windows.Controls.Grid;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using RegistryKey = Microsoft.Win32.RegistryKey;
using RegistryValueKind = Microsoft.Win32.RegistryValueKind;
using Microsoft.Win32;

namespace SwiftPack.Views;

/// <summary>
/// A directory node in the tree. Key, DefaultDir, ParentKey, DirRow and Parent are plain fields, so
/// only Display and IsExpanded raise change notifications.
/// </summary>
public sealed class DirNode : INotifyPropertyChanged
{
    public string Key = "";
    public string DefaultDir = "";
    public string ParentKey = "";
    public DataRow? DirRow;
    /// <summary>
    /// Files is a plain list, so adding to it does not update bound views, while changes to
    /// Children do.
    /// </summary>
    public List<DataRow> Files { get; } = new();
    public ObservableCollection<DirNode> Children { get; } = new();
    public DirNode? Parent;

    private string _display = "";
    /// <summary>
    /// The setter compares before raising, so assigning the same text raises nothing.
    /// </summary>
    public string Display { get => _display; set { if (_display != value) { _display = value; OnChanged("Display"); } } }

    // Shortcut entry that represents this destination (if any).
    public bool IsShortcut;
    /// <summary>
    /// Holds the shortcut row that goes with IsShortcut; the two are not checked against each other
    /// here.
    /// </summary>
    public DataRow? ScRow;

    private bool _isExpanded;
    public bool IsExpanded { get => _isExpanded; set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }

    /// <summary>
    /// Shows the folder icon unless IsShortcut is set.
    /// </summary>
    public Geometry IconGeometry =>
        !IsShortcut ? MsiIcons.Folder : MsiIcons.Shortcut;

    // Long name of this directory: the PART AFTER '|' in DefaultDir (if present),
    // then trimmed to the part BEFORE ':' if a target path follows.
    public string LongName
    {
        get
        {
            // For example, "APPDIR~1|App Dir:SRC" is cut at the colon to "APPDIR~1|App Dir" and
            // gives "App Dir". "Docs" comes back unchanged, and ":x" gives "".
            var dd = DefaultDir;
            if (string.IsNullOrEmpty(dd)) return "";
            // Cutting at the colon first means a '|' after the colon is never taken as the
            // short/long split.
            int colon = dd.IndexOf(':');
            string leftSide = colon >= 0 ? dd.Substring(0, colon) : dd;
            int bar = leftSide.IndexOf('|');
            return bar >= 0 ? leftSide.Substring(bar + 1) : leftSide;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// A view of one File table row; each getter reads the row again, so outside changes to the row
/// appear only when PropertyChanged is raised.
/// </summary>
public sealed class FileRow : INotifyPropertyChanged
{
    private readonly DataRow _row;
    /// <summary>
    /// Called after each write made through Version or Rename, before PropertyChanged is raised.
    /// </summary>
    private readonly Action _onEdited;

    public FileRow(DataRow row, Action onEdited)
    {
        _row = row;
        _onEdited = onEdited;
    }

    public DataRow Row => _row;
    public string Key => Get("File");

    private bool _isKeyPath;
    public bool IsKeyPath
    {
        get => _isKeyPath;
        // Only KeyPathGlyph is announced as changed, not IsKeyPath, so bindings should target the
        // glyph.
        set { if (_isKeyPath != value) { _isKeyPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeyPathGlyph))); } }
    }
    public string KeyPathGlyph => IsKeyPath ? "🔑" : "";

    private string Get(string c)
    {
        // Returns "" for detached or deleted rows, for a missing column and for DBNull, so bound
        // properties always get a string.
        if (_row.RowState == DataRowState.Detached || _row.RowState == DataRowState.Deleted) return "";
        return _row.Table.Columns.Contains(c) && _row[c] != DBNull.Value ? _row[c]?.ToString() ?? "" : "";
    }

    // Long name = part after '|' in FileName if present else FileName.
    public string LongName
    {
        get
        {
            // For example, "ABC~1.TXT|Abc file.txt" gives "Abc file.txt", and a name without '|'
            // comes back whole.
            var fn = Get("FileName");
            var bar = fn.IndexOf('|');
            return bar >= 0 ? fn.Substring(bar + 1) : fn;
        }
    }

    public string Component => Get("Component_");

    public string SizeText => FormatSize(Get("FileSize"));
    public string Attributes => Get("Attributes");

    public string Meta
    {
        get
        {
            var comp = Component;
            var size = FormatSize(Get("FileSize"));
            // The separator is added only when both parts are non-empty. With "Comp1" and "2 KB"
            // the result is "Comp1  ·  2 KB", and with only a size it is just "2 KB".
            if (comp.Length > 0 && size.Length > 0) return comp + "  ·  " + size;
            return comp.Length > 0 ? comp : size;
        }
    }

    private static string FormatSize(string raw)
    {
        // Empty, non-numeric or negative sizes give "".
        if (!long.TryParse(raw, out var n) || n < 0) return "";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = n;
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or the scale reaches TB. For example,
        // 1536 gives 1.5 KB, and 2^50 stays at "1024 TB".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // Below 1024, the raw integer is printed, as in "500 B". Larger values are rounded to one
        // optional decimal.
        return i == 0 ? $"{n} B" : $"{v:0.#} {units[i]}";
    }

    public string Version
    {
        get => Get("Version");
        set
        {
            var nv = value ?? "";
            // Null becomes "". When the column is missing or the value is unchanged, nothing is
            // written and the edit callback is not called.
            if (!_row.Table.Columns.Contains("Version") || Get("Version") == nv) return;
            _row["Version"] = nv;
            _onEdited();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Version)));
        }
    }

    // Rename the long name while keeping the 8.3 short name part before '|'.
    public void Rename(string newLong)
    {
        // Does nothing when there is no FileName column.
        if (!_row.Table.Columns.Contains("FileName")) return;
        var fn = Get("FileName");
        var bar = fn.IndexOf('|');
        string prefix = bar >= 0 ? fn.Substring(0, bar) : "";
        // For example, "ABC~1.TXT|Old.txt" renamed to "New.txt" becomes "ABC~1.TXT|New.txt", while
        // "plain.txt" becomes "New.txt" with no short name added. There is no check for an
        // unchanged name, so the callback always runs.
        _row["FileName"] = prefix.Length > 0 ? prefix + "|" + newLong : newLong;
        _onEdited();
        // Only LongName is announced as changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LongName)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// A registry tree node. Root holds the root as an integer, and IsHive only chooses the icon.
/// FullPath and the other fields do not raise notifications.
/// </summary>
public sealed class RegNode : INotifyPropertyChanged
{
    public int Root;
    public string FullPath = "";
    public bool IsHive;
    public List<DataRow> Values { get; } = new();
    public ObservableCollection<RegNode> Children { get; } = new();
    public RegNode? Parent;

    public Geometry IconGeometry =>
        !IsHive ? MsiIcons.Folder :
        MsiIcons.Registry;

    private string _display = "";
    public string Display { get => _display; set { if (_display != value) { _display = value; OnChanged("Display"); } } }

    private bool _isExpanded;
    public bool IsExpanded { get => _isExpanded; set { if (_isExpanded != value) { _isExpanded = value; OnChanged("IsExpanded"); } } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// A read-only view of one Registry table row. It has no edit callback, and its owner calls Refresh
/// after changing the row.
/// </summary>
public sealed class RegValueRow : INotifyPropertyChanged
{
    private readonly DataRow _row;
    public RegValueRow(DataRow row) { _row = row; }
    public DataRow Row => _row;

    private bool _isKeyPath;
    public bool IsKeyPath
    {
        get => _isKeyPath;
        set { if (_isKeyPath != value) { _isKeyPath = value; OnChanged(nameof(KeyPathGlyph)); } }
    }
    public string KeyPathGlyph => IsKeyPath ? "🔑" : "";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    private string Get(string c)
    {
        if (_row.RowState == DataRowState.Detached || _row.RowState == DataRowState.Deleted) return "";
        return _row.Table.Columns.Contains(c) && _row[c] != DBNull.Value ? _row[c]?.ToString() ?? "" : "";
    }

    /// <summary>
    /// Announces the four displayed text properties; KeyPathGlyph and Key are not included.
    /// </summary>
    public void Refresh() { OnChanged(nameof(NameDisplay)); OnChanged(nameof(TypeText)); OnChanged(nameof(DataText)); OnChanged(nameof(Component)); }

    private string RawName => Get("Name");
    private string RawValue => Get("Value");

    /// <summary>
    /// A Name of "+", "-" or "*" marks an entry for the key itself rather than for a value. For
    /// such entries, NameDisplay shows "(key)" and DataText is empty.
    /// </summary>
    public bool IsKeyOp => RawName == "+" || RawName == "-" || RawName == "*";
    public string Key => Get("Registry");

    /// <summary>
    /// An empty name stands for the key's default value.
    /// </summary>
    public string NameDisplay => IsKeyOp ? "(key)" : (RawName.Length == 0 ? "(Default)" : RawName);
    public string Component => Get("Component_");

    public string TypeText
    {
        get
        {
            if (IsKeyOp)
            {
                // Any key entry other than "+" or "-", so "*" here, is shown as create+remove.
                return RawName == "+" ? "Key (create)"
                     : RawName == "-" ? "Key (remove)"
                     : "Key (create+remove)";
            }
            return DecodeType(RawValue);
        }
    }

    public string DataText
    {
        get
        {
            if (IsKeyOp) return "";
            return DecodeData(RawValue);
        }
    }

    // MSI registry encoding prefixes the value:
    //  '#x'  -> REG_BINARY (bytes in hex, e.g. "#x01000000")
    //  '#%'  -> REG_EXPAND_SZ (e.g. "#%%SystemRoot%\...")
    //  '#'   -> REG_DWORD (decimal number)
    //  '##'  -> REG_SZ starting with a literal '#' (so '#x' stays a string)
    //  '[~]' -> REG_MULTI_SZ separator between strings
    //  else  -> REG_SZ
    private static string DecodeType(string v)
    {
        // The order matters. "#x" and "#%" must be tested before "#", and "##" before "#", or
        // "##x" would read as REG_DWORD. For example, "#x0100" is REG_BINARY, "#42" is REG_DWORD
        // and "##x" is REG_SZ.
        if (v.StartsWith("#x", StringComparison.Ordinal)) return "REG_BINARY";
        if (v.StartsWith("#%", StringComparison.Ordinal)) return "REG_EXPAND_SZ";
        if (v.StartsWith("##", StringComparison.Ordinal)) return "REG_SZ";
        if (v.StartsWith("#", StringComparison.Ordinal)) return "REG_DWORD";
        // The "[~]" test comes after the '#' prefixes, so "#%a[~]b" is still REG_EXPAND_SZ.
        if (v.Contains("[~]")) return "REG_MULTI_SZ";
        return "REG_SZ";
    }

    /// <summary>
    /// Follows the same test order as DecodeType. For example, "#x0100" gives "0100", "#42" gives
    /// "42" and "a[~]b" gives "a  ·  b". The content after a prefix is not validated.
    /// </summary>
    private static string DecodeData(string v)
    {
        if (v.StartsWith("#x", StringComparison.Ordinal)) return v.Substring(2);
        if (v.StartsWith("#%", StringComparison.Ordinal)) return v.Substring(2);
        // The doubled '#' is turned back into the single literal '#'.
        if (v.StartsWith("##", StringComparison.Ordinal)) return "#" + v.Substring(2);
        if (v.StartsWith("#", StringComparison.Ordinal)) return v.Substring(1);
        if (v.Contains("[~]")) return v.Replace("[~]", "  ·  ");
        return v;
    }
}

public partial class EditMSIPage : Page
{
    // How the files of a package are stored.
    private enum FileMedia
    {
        StreamedCab = 0,
        ExternalCab = 1,
        Uncompressed = 2,
    }

    // ---------- msi.dll interop ----------
    private static class MsiApi
    {
        public const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// String getters return this when the buffer is too small, and they set the count argument
        /// to the length needed.
        /// </summary>
        public const uint ERROR_MORE_DATA = 234;

        /// <summary>
        /// Selects whether MsiViewGetColumnInfo returns a record of column names or one of column
        /// type codes.
        /// </summary>
        public const int MSICOLINFO_NAMES = 0;
        public const int MSICOLINFO_TYPES = 1;

        // Summary information property ids
        public const uint PID_CODEPAGE = 1;
        public const uint PID_TITLE = 2;
        public const uint PID_SUBJECT = 3;
        public const uint PID_AUTHOR = 4;
        public const uint PID_KEYWORDS = 5;
        public const uint PID_COMMENTS = 6;
        public const uint PID_TEMPLATE = 7;
        public const uint PID_REVNUMBER = 9;
        public const uint PID_PAGECOUNT = 14;
        public const uint PID_WORDCOUNT = 15;

        public const int SUMINFO_NO_ELEVATE = 8;

        // Variant types of summary information values
        public const uint VT_I2 = 2;
        public const uint VT_I4 = 3;
        public const uint VT_LPSTR = 30;

        /// <summary>
        /// szPersist is a pointer-sized value because it takes either a pointer to an output path
        /// or one of the predefined open-mode constants. Handles are 32-bit unsigned values.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint MsiOpenDatabaseW(string szDatabasePath, nint szPersist, out uint phDatabase);

        [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint MsiDatabaseOpenViewW(uint hDatabase, string szQuery, out uint phView);

        /// <summary>
        /// A record handle of 0 runs the view without parameters.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiViewExecute", ExactSpelling = true)]
        public static extern uint MsiViewExecute(uint hView, uint hRecord);

        /// <summary>
        /// Returns ERROR_NO_MORE_ITEMS once every row has been fetched.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiViewFetch", ExactSpelling = true)]
        public static extern uint MsiViewFetch(uint hView, out uint phRecord);

        [DllImport("msi.dll", EntryPoint = "MsiViewGetColumnInfo", ExactSpelling = true)]
        public static extern uint MsiViewGetColumnInfo(uint hView, int eColumnInfo, out uint phRecord);

        [DllImport("msi.dll", EntryPoint = "MsiViewClose", ExactSpelling = true)]
        public static extern uint MsiViewClose(uint hView);

        [DllImport("msi.dll", EntryPoint = "MsiRecordGetFieldCount", ExactSpelling = true)]
        public static extern uint MsiRecordGetFieldCount(uint hRecord);

        /// <summary>
        /// pcchValueBuf goes in as the buffer's capacity in characters and comes back as the number
        /// copied or needed, not counting the terminator.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint MsiRecordGetStringW(uint hRecord, uint iField, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", EntryPoint = "MsiDatabaseGetPrimaryKeysW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint MsiDatabaseGetPrimaryKeysW(uint hDatabase, string szTableName, out uint phRecord);

        /// <summary>
        /// Reads a stream field in chunks; pcbDataBuf goes in as the buffer size and comes back as
        /// the number of bytes read.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiRecordReadStream", ExactSpelling = true)]
        public static extern uint MsiRecordReadStream(uint hRecord, uint iField, byte[] szDataBuf, ref uint pcbDataBuf);

        [DllImport("msi.dll", EntryPoint = "MsiRecordDataSize", ExactSpelling = true)]
        public static extern uint MsiRecordDataSize(uint hRecord, uint iField);

        /// <summary>
        /// Releases database, view, record and summary handles. MsiViewClose ends a view's
        /// execution but does not free its handle.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiCloseHandle", ExactSpelling = true)]
        public static extern uint MsiCloseHandle(uint hAny);

        /// <summary>
        /// A uiUpdateCount of 0 opens the summary stream read-only, and a nonzero count allows up
        /// to that many property changes.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiGetSummaryInformationW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint MsiGetSummaryInformationW(uint hDatabase, string szDatabasePath, uint uiUpdateCount, out uint phSummaryInfo);

        /// <summary>
        /// Which output is filled depends on puiDataType: piValue for VT_I2 and VT_I4, the buffer
        /// for VT_LPSTR, or pftValue for a file time.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiSummaryInfoGetPropertyW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint MsiSummaryInfoGetPropertyW(uint hSummaryInfo, uint uiProperty, out uint puiDataType, out int piValue, ref long pftValue, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", EntryPoint = "MsiSummaryInfoSetPropertyW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint MsiSummaryInfoSetPropertyW(uint hSummaryInfo, uint uiProperty, uint uiDataType, int iValue, ref long pftValue, string szValue);

        /// <summary>
        /// Property changes are written to the database only by this call, and the database must
        /// still be committed afterwards.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiSummaryInfoPersist", ExactSpelling = true)]
        public static extern uint MsiSummaryInfoPersist(uint hSummaryInfo);

        /// <summary>
        /// Changes to a database opened for writing are not saved until this succeeds.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiDatabaseCommit", ExactSpelling = true)]
        public static extern uint MsiDatabaseCommit(uint hDatabase);
    }
}
