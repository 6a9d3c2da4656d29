using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SwiftPack.Views;

public partial class EditMSIPage
{
    private string _msiPath = "";
    private readonly ObservableCollection<PropChange> _changes = new();
    private readonly Dictionary<string, TableState> _tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Table of a copied row payload (so Paste can validate references against the destination).</summary>
    private string _copiedRowTable = "";

    /// <summary>Sources of files newly added this session: File key -> full source path.</summary>
    private readonly Dictionary<string, string> _addedFileSources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sources of icon cells newly pasted this session: Icon key -> source path.</summary>
    private readonly Dictionary<string, string> _addedIconSources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sources of binary cells newly pasted this session: Name key -> source path.</summary>
    private readonly Dictionary<string, string> _addedBinarySources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Binary images cached this session, keyed by Name.</summary>
    private readonly Dictionary<string, (ImageSource img, string desc)> _binaryImages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>File keys added this session -> the media they belong to.</summary>
    private readonly Dictionary<string, FileMedia> _addedFileMedia = new(StringComparer.OrdinalIgnoreCase);

    private string _currentTable = "";

    // Standard installer properties with the values their pickers offer. "" = the empty option every value list can choose.
    private readonly Dictionary<string, (List<string> values, string def)> _propOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ALLUSERS"] = (new() { "1", "2", "" }, "1"),
        ["REBOOT"] = (new() { "ReallySuppress", "Suppress", "Force", "" }, "ReallySuppress"),
        ["ARPNOMODIFY"] = (new() { "1", "0", "" }, "1"),
        ["ARPNOREPAIR"] = (new() { "1", "0", "" }, "1"),
        ["ARPNOREMOVE"] = (new() { "1", "0", "" }, "1"),
        ["REINSTALLMODE"] = (new() { "omus", "vomus", "" }, "omus"),
    };
    /// <summary>What has been written to disk (saved or loaded) - tables, properties and summary.</summary>
    private string _savedEditMark = "";
    /// <summary>The opened MSI's table names.</summary>
    private List<string> _msiTableNames = new();
    // --- Validation ---
    private readonly ObservableCollection<ValidationIssue> _validation = new();
    // --- MST Changes ---
    private readonly ObservableCollection<TransformChange> _transformChanges = new();
    private List<TransformChange> _appliedTransformChanges = new();
    // --- Find-and-Replace ---
    /// <summary>Cells matching the last find: (table, row index, column name).</summary>
    private List<(string table, int row, string col)> _searchHits = new();
    /// <summary>Cursor into <see cref="_searchHits"/>; -1 before the first hit of a fresh search.</summary>
    private int _searchIndex = -1;
    /// <summary>The term of the last find.</summary>
    private string _lastSearchTerm = "";
    /// <summary>The raw text the last hit was showing.</summary>
    private string _lastHitOriginal = "";

    /// <summary>The placeholder banner's table.</summary>
    private string _placeholderTable = "";
    /// <summary>The table the form's edit grid is bound to.</summary>
    private string _formGridTable = "";

    // --- Dialog Preview ---
    private string _dlgSubTab = "events";
    private double _dlgScale = 1.5;
    private readonly Dictionary<FrameworkElement, DlgItem> _dlgVisuals = new();

    // --- Tree caches: the MSI each tree was built for ("\0" = never built) ---
    private string _dirTreeBuiltFor = "\0";
    private string _regTreeBuiltFor = "\0";
    private string _scTreeBuiltFor = "\0";
    private string _featTreeBuiltFor = "\0";
    private string _detailComp = "";
    private string _compDetailKind = "";
    private string _seqComboBuiltFor = "\0";
    private readonly FindNav _caFind = new();
    private readonly FindNav _seqFind = new();
    private readonly FindNav _featFind = new();
    private readonly FindNav _regFind = new();
    private readonly FindNav _fileFind = new();
    private readonly FindNav _propFind = new();
    private string _featTypeBuf = "";
    private DateTime _featTypeAt = DateTime.MinValue;
    private string _compDirsBuiltFor = "\0";

    // --- Summary information ---
    private readonly Dictionary<uint, string> _summaryEdits = new();
    private readonly Dictionary<uint, string> _summaryOriginal = new();
    private readonly List<string> _platformValues = new();

    // --- Applied transform ---
    private string _transformOriginalMsi = "";
    private string _appliedMstPath = "";
    private Dictionary<string, HashSet<string>> _diffKeys = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _diffComputed = new(StringComparer.OrdinalIgnoreCase);

    // --- Find-and-Replace bar position ---
    private string _frTable = "";
    private int _frRow = -1;
    private string _frColName = "";
    private bool _frReplaceMode = true;

    public EditMSIPage()
    {
        InitializeComponent();
        Loaded += EditMSIPage_Loaded;
        PreviewMouseWheel += OnPreviewMouseWheel;
        LstValidation.ItemsSource = _validation;
        LstTransform.ItemsSource = _transformChanges;
        LoadPropertyConfig();
        FsUac.Items.Add("Required");
        FsUac.Items.Add("Not required");
        GridRows.LoadingRow += (_, a) => PaintRow(a.Row);
        GridRows.AutoGeneratedColumns += GridRows_AutoGeneratedColumns;
        GridRows.SizeChanged += (_, _) => ScheduleFitLastColumn();
        FormGrid.AutoGeneratedColumns += FormGrid_AutoGeneratedColumns;
        FormGrid.RowEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(UpdateEditCount), DispatcherPriority.Background);
        GridRows.RowEditEnding += (_, _) => DeferRefreshVisuals();
        GridRows.CurrentCellChanged += GridRows_CurrentCellChanged;
        GridRows.SelectionChanged += (_, _) => UpdateRowButtonState();
        // Rows marked for deletion are not editable.
        GridRows.BeginningEdit += (_, a) =>
        {
            // The row's marked-delete check uses the table currently shown, as the grid only ever
            // displays that table.
            if (a.Row?.Item is DataRowView view && _tables.TryGetValue(_currentTable, out var st) && st.MarkedDelete.Contains(view.Row))
                a.Cancel = true;
        };
        SetEditingLocked(true);
        SetViewMode(true);
    }

    /// <summary>When the current cell moves off a newly added row that is still incomplete, asks about it once the move settles.</summary>
    private void GridRows_CurrentCellChanged(object? sender, EventArgs e)
    {
        DeferRefreshVisuals();
        if (_promptingIncomplete) return;
        if (!_tables.TryGetValue(_currentTable, out var st)) return;
        DataRow? current = (GridRows.CurrentItem as DataRowView)?.Row;
        DataRow? incomplete = null;
        foreach (DataRow r in st.Data.Rows)
        {
            // Only the first incomplete added row other than the new current one is reported, one
            // prompt per move.
            if (r.RowState == DataRowState.Added && r != current && IsRowIncomplete(st, r))
            {
                incomplete = r;
                break;
            }
        }
        if (incomplete != null)
        {
            // The check is deferred to Background priority so it runs after the grid has finished
            // moving the current cell, not in the middle of the change.
            Dispatcher.BeginInvoke(new Action(() => CheckRowOnLeave(incomplete)), DispatcherPriority.Background);
        }
        // The watched row is the current one only while it is still a new, added row.
        _watchedAddedRow = current != null && current.RowState == DataRowState.Added ? current : null;
    }

    /// <summary>An added row is incomplete when it holds no value at all, or a required key column is blank.</summary>
    private static bool IsRowIncomplete(TableState st, DataRow r)
    {
        if (r.RowState != DataRowState.Added) return false;
        // With no declared key columns the first column stands in as the key; a table with no
        // columns has no key to be missing.
        List<string> keys = st.KeyCols.Count > 0
            ? st.KeyCols
            : st.Data.Columns.Count > 0 ? new List<string> { st.Data.Columns[0].ColumnName } : new List<string>();
        bool anyValue = st.Data.Columns.Cast<DataColumn>()
            .Any(c => !string.IsNullOrWhiteSpace((r[c] ?? "").ToString()));
        // A key column that allows nulls may stay blank without making the row incomplete.
        bool missingKey = keys.Any(k => st.Data.Columns.Contains(k) && !st.NullableCols.Contains(k)
                                        && string.IsNullOrWhiteSpace((r[k] ?? "").ToString()));
        return !anyValue || missingKey;
    }

    private void CheckRowOnLeave(DataRow row)
    {
        // The flag keeps a second prompt from opening while this one is up, since the message box
        // lets further cell changes arrive.
        if (_promptingIncomplete) return;
        if (!_tables.TryGetValue(_currentTable, out var st)) return;
        // The row may have been committed or deleted between the deferral and now, so its state is
        // checked again.
        if (row.RowState != DataRowState.Added) return;
        if (!IsRowIncomplete(st, row)) return;
        _promptingIncomplete = true;
        try
        {
            string keys = st.KeyCols.Count > 0 ? string.Join(", ", st.KeyCols) : "the required";
            var answer = MstMessage($"A newly added row in “{_currentTable}” is incomplete - {keys} value(s) must be filled in.\n\n" +
                                    "Click Yes to delete this empty row, or No to go back and fill it in.",
                                    "Incomplete row", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Yes)
            {
                // The state is checked again because the row may have been deleted while the
                // prompt was open.
                if (row.RowState != DataRowState.Deleted) row.Delete();
                DeferRefreshVisuals();
                return;
            }
            if (GridRows.ItemsSource is DataView view)
            {
                foreach (DataRowView v in view)
                {
                    if (v.Row == row)
                    {
                        GridRows.SelectedItem = v;
                        GridRows.ScrollIntoView(v);
                        // Going back to the row sets it as the watched added row again, so leaving
                        // it later asks once more.
                        _watchedAddedRow = row;
                        return;
                    }
                }
            }
        }
        finally
        {
            _promptingIncomplete = false;
        }
    }

    private static object NewInstaller()
    {
        var type = Type.GetTypeFromProgID("WindowsInstaller.Installer")
                   ?? throw new InvalidOperationException("Windows Installer COM is not available.");
        // Late-bound COM creation; the caller owns the returned object and frees it through
        // Release.
        return Activator.CreateInstance(type)!;
    }

    private static void Release(object? com)
    {
        try
        {
            // Failures during release are swallowed so cleanup cannot raise out of a finally or
            // teardown path.
            if (com != null && Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
        }
        catch
        {
        }
    }

    /// <summary>Escapes a value for a quoted Windows Installer SQL literal.</summary>
    private static string Esc(string? s) => (s ?? "").Replace("'", "''");

    /// <summary>Fingerprint of the whole session (pending edits + accepted data): the change detector.</summary>
    private string EditStateMark()
    {
        // DataRowState alone misses a table or summary cell toggled back to its original value (Unchanged again),
        // which would drop that table or summary edit from an export/transform.
        var sb = new System.Text.StringBuilder();
        // The change count leads the mark so that adding or undoing a property change alters it
        // even when no table row differs; '\x1e' and '\x1f' separate records and fields so
        // adjacent values cannot run together into the same text.
        sb.Append(_changes.Count).Append('\x1e');
        // Summary edits are written in property-id order so two identical edit sets always yield
        // the same mark, whatever order they were made in.
        foreach (uint pid in _summaryEdits.Keys.OrderBy(x => x)) sb.Append(pid).Append('=').Append(_summaryEdits[pid]).Append('\x1f');
        sb.Append('\x1e');
        // Tables are walked in ordinal name order for the same reason: the dictionary's own order
        // is not something the comparison may depend on.
        foreach (var tname in _tables.Keys.OrderBy(x => x, StringComparer.Ordinal))
        {
            var st = _tables[tname];
            foreach (DataRow r in st.Data.Rows)
            {
                bool marked = st.MarkedDelete.Contains(r);
                // Untouched rows add nothing, so the mark grows only with edits; a row marked for
                // deletion is still written even while Unchanged, because the mark is its only
                // edit.
                if (r.RowState == DataRowState.Unchanged && !marked) continue;
                // The '!' versus ':' after the row state keeps a marked row distinct from the same
                // row unmarked, so toggling the delete mark counts as a change.
                sb.Append(tname).Append(':').Append((int)r.RowState).Append(marked ? "!" : ":");
                if (r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
                    foreach (DataColumn c in st.Data.Columns) sb.Append(Cv(r[c])).Append('\x1f');
                sb.Append('\x1e');
            }
        }
        return sb.ToString();
    }

    /// <summary>True when the open MSI holds in-memory edits that have not been written to disk.</summary>
    private bool HasUnsavedEdits()
    {
        if (_msiPath.Length == 0) return false;
        // A quick exit before building the mark: with no property change, no pending row edit and
        // no summary edit there is nothing that could differ from what was saved.
        if (_changes.Count == 0 && PendingEditCount() == 0 && _summaryEdits.Count == 0) return false;
        // Comparing against the saved mark rather than trusting the counts lets an edit made and
        // then reverted read as unsaved-free.
        return EditStateMark() != _savedEditMark;
    }

    /// <summary>Treat the current in-memory state as written (after a save or a fresh load), so no prompt fires for it.</summary>
    private void AcceptSavedEdits()
    {
        // Delete marks are cleared before AcceptChanges so no row stays flagged once its state is
        // committed.
        foreach (var st in _tables.Values) { st.MarkedDelete.Clear(); st.Data.AcceptChanges(); }
        _changes.Clear();
        // Accepted summary values become the new originals before the edit list is emptied, so
        // later edits compare against what is now on disk.
        foreach (var kv in _summaryEdits) _summaryOriginal[kv.Key] = kv.Value;
        _summaryEdits.Clear();
        _addedFileSources.Clear(); _addedFileMedia.Clear();
        _addedIconSources.Clear(); _addedBinarySources.Clear(); _binaryImages.Clear();
        // UpdateEditCount runs last, after every collection it counts has been cleared.
        _watchedAddedRow = null; UpdateEditCount();
    }

    /// <summary>A native three-button question asking whether to save before the page moves on.
    /// True when it is safe to proceed (saved, discarded or nothing pending); false cancels the
    /// calling action. Saving runs the ordinary save path, which reports its own outcome.</summary>
    private bool ConfirmSaveBeforeLeaving(string action)
    {
        if (!HasUnsavedEdits()) return true;
        string what = _viewingTransform ? "transform" : "MSI";
        var answer = AskSaveDiscardCancel("The open " + what + " has unsaved changes.\n\n" +
                                          "Save them before " + action + "?", "Unsaved changes");
        // Cancel stops the caller; No discards by simply letting it proceed.
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.No) return true;
        BtnSaveMsi_Click(this, new RoutedEventArgs());
        // Proceeding after Yes depends on the save actually succeeding, so a failed save keeps the
        // caller from throwing the edits away.
        return _saveSucceeded;
    }

    // ---------- Start another ----------
    private void BtnMsiNew_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmSaveBeforeLeaving("starting over")) return;
        _msiPath = ""; _viewingTransform = false; TxtMsiPath.Tag = null;
        // Fresh collections replace the diff sets rather than clearing them, so any holder of the
        // old instances keeps its own copy.
        _transformOriginalMsi = ""; _appliedMstPath = ""; _diffKeys = new(StringComparer.OrdinalIgnoreCase); _diffComputed = new(StringComparer.OrdinalIgnoreCase);
        _appliedTransformChanges = new(); _watchedAddedRow = null;
        ClearValidation(); ClearTransformChanges(); _transformAutoShown = false;
        TxtMsiPath.Text = "";
        LstTables.ItemsSource = null;
        UpdateTablesHeader();
        LstTables.SelectedItem = null;
        GridRows.ItemsSource = null;
        _changes.Clear();
        _savedEditMark = "";
        _tables.Clear();
        _currentTable = "";
        _addedFileSources.Clear();
        _addedIconSources.Clear(); _addedBinarySources.Clear(); _binaryImages.Clear(); _addedFileMedia.Clear();
        _msiTableNames.Clear();
        // Resetting each tree's built-for marker to "\0" forces a rebuild, since no real path
        // equals it.
        _dirRoots = null; _dirTreeBuiltFor = "\0"; _regRoots = null; _regTreeBuiltFor = "\0"; _scRoots = null; _scTreeBuiltFor = "\0"; _featRoots = null; _featTreeBuiltFor = "\0";
        _preloadComplete = false;
        _preloadTimer?.Stop();
        // Bumping the generation makes any preload still running for the discarded package
        // recognise itself as stale.
        _preloadGeneration++;
        SetEditingLocked(true);
        BtnViewMst.IsEnabled = false;
        UpdateSearchEnabled();
        UpdateEditCount();
        PopulateProductInfo();
        PopulateSummaryInfo(false);
        if (LstCategories is { } cat) cat.SelectedIndex = 0;
        ShowCategory();
        TxtStatus.Text = "Ready. Browse for an MSI to edit.";
    }

    // ---------- MSI Mode ----------
    private void BtnOpenMsi_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmSaveBeforeLeaving("opening another package")) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select MSI file",
            Filter = "Windows Installer Database (*.msi)|*.msi",
        };
        if (dlg.ShowDialog() != true) return;

        OpenMsiAt(dlg.FileName);
    }

    /// <summary>Opens <paramref name="path"/> as the working MSI - the body of the Browse button.</summary>
    private void OpenMsiAt(string path)
    {
        try
        {
            // Table names are read before any state is touched, so a package that cannot be opened
            // throws into the catch and leaves the current session as it was.
            var tableNames = ReadTableNames(path);
            _msiPath = path;
            _viewingTransform = false;
            TxtMsiPath.Tag = null;
            _transformOriginalMsi = ""; _appliedMstPath = ""; _diffKeys = new(StringComparer.OrdinalIgnoreCase); _diffComputed = new(StringComparer.OrdinalIgnoreCase);
            _appliedTransformChanges = new(); _watchedAddedRow = null;
            ClearValidation(); ClearTransformChanges(); _transformAutoShown = false;
            if (TabValidation is { } validationTab) validationTab.IsChecked = true;   // Open always returns to Validation.
            TxtMsiPath.Text = _msiPath;
            LstTables.ItemsSource = BuildTableListing(tableNames);

            UpdateTablesHeader();
            GridRows.ItemsSource = null;
            _changes.Clear();
            // An empty saved mark never equals a real fingerprint; it is replaced once the package
            // is ready.
            _savedEditMark = "";
            _tables.Clear();
            _currentTable = "";
            _addedFileSources.Clear();
            _addedIconSources.Clear(); _addedBinarySources.Clear(); _binaryImages.Clear(); _addedFileMedia.Clear();
            _dirRoots = null; _dirTreeBuiltFor = "\0"; _regRoots = null; _regTreeBuiltFor = "\0"; _scRoots = null; _scTreeBuiltFor = "\0"; _featRoots = null; _featTreeBuiltFor = "\0";
            _preloadComplete = false;
            // Editing stays locked until the package is ready.
            SetEditingLocked(true);
            BtnViewMst.IsEnabled = false;
            UpdateSearchEnabled();

            // A new generation: loads still running for the previous package see themselves superseded.
            var myGen = ++_preloadGeneration;
            // The timer is stopped after the generation bump so nothing it fires can pass for the
            // new package.
            _preloadTimer?.Stop();

            TxtStatus.Text = "Opening MSI…";

            LstTables.SelectedItem = null;
            // Property is preferred as the first table; otherwise the first listed name, or none
            // for a package with no tables.
            string first = tableNames.Contains("Property")
                           ? "Property"
                           : tableNames.FirstOrDefault() ?? "";
            if (first.Length > 0)
            {
                LstTables.SelectedItem = first;
                // Selecting the table can already have set the grid's source through the selection
                // handler; the table is loaded here only if it did not.
                if (GridRows.ItemsSource == null)
                {
                    // The first table is loaded right away so the grid is not empty.
                    _currentTable = first;
                    var firstState = LoadTable(first);
                    if (firstState != null) { _tables[first] = firstState; GridRows.ItemsSource = firstState.Data.DefaultView; }
                }
            }

            OnMsiReady(myGen, tableNames.Count);
            if (_formMode) ShowCategory();
        }
        catch (Exception ex)
        {
            MstMessage("Could not open the MSI:\n\n" + ex.Message, "Create MST",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- Merge modules form: target directory, feature and media pickers plus the modules already recorded.
    private void ShowMergeModulesForm()
    {
        if (FormMergeModPanel == null) return;
        FormMergeModPanel.Visibility = Visibility.Visible;
        if (MmDirectory is { } dir)
        {
            // The previous choice is kept across rebuilds, falling back to TARGETDIR, then to the
            // first entry, then to nothing when the list is empty.
            var keep = dir.SelectedItem as string ?? "TARGETDIR";
            dir.Items.Clear();
            foreach (var d in PackageDirs()) dir.Items.Add(d.Item1);
            int di = dir.Items.IndexOf(keep);
            if (di < 0) di = dir.Items.IndexOf("TARGETDIR");
            dir.SelectedIndex = di >= 0 ? di : dir.Items.Count > 0 ? 0 : -1;
        }
        if (MmFeature is { } feat)
        {
            var keep = feat.SelectedItem as string ?? "";
            feat.Items.Clear();
            var featTable = EnsureTableCached("Feature");
            if (featTable != null && featTable.Data.Columns.Contains("Feature"))
                foreach (DataRow r in featTable.Data.Rows)
                    if (r.RowState != DataRowState.Deleted)
                    {
                        string f = Cv(r["Feature"]);
                        if (!string.IsNullOrEmpty(f)) feat.Items.Add(f);
                    }
            // An empty previous choice picks the first feature rather than searching for "".
            int fi = keep.Length > 0 ? feat.Items.IndexOf(keep) : -1;
            feat.SelectedIndex = fi >= 0 ? fi : feat.Items.Count > 0 ? 0 : -1;
        }
        // The media choices are fixed, so they are filled only the first time the panel is shown.
        if (MmMedia is { Items.Count: 0 })
        {
            MmMedia.Items.Add("Embed a cabinet inside the MSI");
            MmMedia.Items.Add("Cabinet file next to the MSI");
            MmMedia.SelectedIndex = 0;
        }
        // What the MSI already imports - one row per ModuleSignature entry
        var rows = new List<SetupRow>();
        var sig = EnsureTableCached("ModuleSignature");
        if (sig != null && sig.Data.Columns.Contains("ModuleID"))
            foreach (DataRow r in sig.Data.Rows)
                if (r.RowState != DataRowState.Deleted)
                    rows.Add(new SetupRow(Cv(r["ModuleID"]), sig.Data.Columns.Contains("Language") ? Cv(r["Language"]) : "",
                        sig.Data.Columns.Contains("Version") ? Cv(r["Version"]) : "", "") { Row = r });
        if (MmList != null) MmList.ItemsSource = rows;
        if (MmCount != null) MmCount.Text = rows.Count == 0 ? "no modules recorded"
            : rows.Count == 1 ? "1 module recorded" : $"{rows.Count} modules recorded";
        // Merging writes the whole open database, so the controls only arm once there is an MSI and it is not a view
        bool editable = _msiPath.Length > 0 && !_viewingTransform;
        foreach (UIElement control in new UIElement[] { MmBrowse, MmDirectory, MmFeature, MmMedia, MmLanguage, MmMerge })
            if (control != null) control.IsEnabled = editable;
    }

    private void MmBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select a merge module",
            Filter = "Merge modules (*.msm)|*.msm|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (dlg.ShowDialog() == true && MmPath != null) MmPath.Text = dlg.FileName;
    }
}
