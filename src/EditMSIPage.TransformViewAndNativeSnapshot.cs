/*
 * Shows an MSI with a transform applied and finds which rows that transform added or changed. When
 * the user picks a transform, the original MSI is copied to a temp file. The transform is applied
 * to that copy on a worker thread. The editor is then switched onto the merged copy. Each table's
 * changed rows are found lazily by snapshotting that table in the original and in the merged file,
 * then comparing rows keyed by their primary-key values. Snapshots use the native Windows
 * Installer API first and fall back to the COM installer object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        private string RowKeySignature(TableState st, DataRow r)
        {
            var keys = st.KeyCols.Count > 0 ? st.KeyCols
                       : (st.Data.Columns.Count > 0 ? new List<string> { st.Data.Columns[0].ColumnName } : new List<string>());
            return string.Join("\u001F", keys.Where(k => st.Data.Columns.Contains(k))
                                             .Select(k => (r[k] ?? "").ToString()));
        }

        /// <summary>
        /// Does nothing when no MSI is loaded, when the user declines to save pending work, or when
        /// the grid fails validation.
        /// </summary>
        private void BtnViewMst_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_msiPath)) return;
            if (!ConfirmSaveBeforeLeaving("applying a transform")) return;
            if (!CommitGridAndValidate()) { return; }

            var dlg = new OpenFileDialog { Title = "Select transform to view", Filter = "Transform (*.mst)|*.mst" };
            if (dlg.ShowDialog() != true) return;

            // While a transform is already shown, _msiPath points at the merged temp copy. The
            // true original is taken from TxtMsiPath.Tag instead, so a new transform is applied to
            // the original rather than stacked on the previous one.
            string originalMsi = _viewingTransform
                ? ((TxtMsiPath.Tag as string) ?? _msiPath!)
                : _msiPath!;
            EnterTransformView(originalMsi, dlg.FileName);
        }

        // Apply `mstPath` onto a copy of `originalMsi` in the background and show the merged result.
        private void EnterTransformView(string originalMsi, string mstPath)
        {
            // A GUID in the file name keeps each view's merged copy separate from earlier ones.
            string temp = Path.Combine(Path.GetTempPath(), "SwiftPackMstView_" + Guid.NewGuid().ToString("N") + ".msi");
            SetTransformBusy(true);
            TxtStatus.Text = "Applying transform…";

            Task.Run(() =>
            {
                Exception? error = null;
                List<string>? vtables = null;
                List<TransformChange>? appliedChanges = null;
                dynamic? ins = null, db = null;
                try
                {
                    File.Copy(originalMsi, temp, true);
                    // The copy keeps the source's attributes, so read-only is cleared; otherwise
                    // opening the copy in transacted mode (1) for writing would fail.
                    File.SetAttributes(temp, File.GetAttributes(temp) & ~FileAttributes.ReadOnly);
                    ins = NewInstaller();
                    db = ins.OpenDatabase(temp, 1);
                    db.ApplyTransform(mstPath, 63);   // suppress all transform error conditions
                    db.Commit();
                    Release(db);
                    db = null;
                    Release(ins);
                    ins = null;
                    // Forces collection and finalizers after releasing the COM objects, so that no
                    // leftover wrapper keeps the temp file open when it is read again below.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    vtables = ReadTableNames(temp);
                    // The applied changes are computed against the untouched original, with the
                    // table names read from the merged copy.
                    appliedChanges = ComputeAppliedTransformChangesCore(originalMsi, temp, vtables);
                }
                catch (Exception ex)
                {
                    error = ex;
                    try { Release(db); Release(ins); } catch { }
                    // On failure the temp copy is removed. On success it is kept, because it
                    // becomes the file the editor works on.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }

                // Controls may only be touched on the UI thread, so the result is handed back
                // through the dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetTransformBusy(false);
                    if (error != null)
                    {
                        MstMessage("Could not apply the transform:\n\n" + error.Message, "Apply MST", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    ShowTransformResult(originalMsi, mstPath, temp, vtables!, appliedChanges ?? new List<TransformChange>());
                }));
            });
        }

        private void ShowTransformResult(string originalMsi, string mstPath, string temp, List<string> vtables, List<TransformChange> appliedChanges)
        {
            // Highlight what the transform changed (computed against the ORIGINAL MSI, lazily per table).
            _diffKeys = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            _diffComputed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Switch the editor to the merged temp so edits, validation and export all
            // operate on the transformed MSI. Track the original + mst for "Create MST".
            TxtMsiPath.Tag = originalMsi;             // remember the true original
            _transformOriginalMsi = originalMsi;
            _appliedMstPath = mstPath;
            // From here on, loading, validation and export read the merged temp file, while
            // _transformOriginalMsi keeps the baseline for diffs.
            _msiPath = temp;
            _viewingTransform = true;
            _watchedAddedRow = null;
            _tables.Clear();
            _changes.Clear();
            GridRows.ItemsSource = null;

            LstTables.ItemsSource = BuildTableListing(vtables);
            UpdateTablesHeader();
            LstTables.SelectedItem = null;
            _preloadComplete = true;

            // Opens the Property table if present, otherwise the first table; an empty table list
            // leaves nothing selected.
            string first = vtables.Contains("Property") ? "Property" : (vtables.FirstOrDefault() ?? "");
            if (first.Length > 0)
            {
                LstTables.SelectedItem = first;
                // Setting SelectedItem may already have loaded the grid through the selection
                // handler. The table is loaded directly only if the grid is still empty.
                if (GridRows.ItemsSource == null)
                {
                    _currentTable = first;
                    EnsureDiffForTable(first);
                    var ts = LoadTable(first);
                    if (ts != null) { _tables[first] = ts; GridRows.ItemsSource = ts.Data.DefaultView; }
                }
            }

            SetEditingLocked(false);
            BtnViewMst.IsEnabled = true; BtnValidate.IsEnabled = true;
            if (BtnViewChanges != null) BtnViewChanges.IsEnabled = true;
            BtnExportPanel.IsEnabled = true;
            ClearValidation();
            if (_formMode) ShowCategory();

            // Track the transform's changes as the baseline; new manual edits layer above this.
            _appliedTransformChanges = appliedChanges;
            ShowBottomPanel();
            if (_panelCollapsed) SetPanelCollapsed(false);
            if (TabTransform != null) TabTransform.IsChecked = true;
            RefreshTransformChanges();
            // Counts changes by their Action string for the summary line, for example "3 change(s)
            // · 1 add · 2 modify · 0 delete".
            int add = _transformChanges.Count(c => c.Action == "Add");
            int mod = _transformChanges.Count(c => c.Action == "Modify");
            int del = _transformChanges.Count(c => c.Action == "Delete");
            if (TxtPanelSummary != null)
                TxtPanelSummary.Text = _transformChanges.Count == 0
                    ? "No changes."
                    : $"{_transformChanges.Count} change(s) · {add} add · {mod} modify · {del} delete";
            DeferRefreshVisuals();

            TxtMsiPath.Text = originalMsi + "  +  " + Path.GetFileName(mstPath) + "   (transformed - editable)";
            TxtStatus.Text = "Transform applied. Yellow rows are the transform's changes; you can edit on top if you want. " +
                             "Save writes the transform (.mst) against the original MSI. " +
                             "Create MST is optional - it makes a separate second-layer transform of only your new edits. " +
                             "Browse the original MSI to start over.";
        }

        // Compute (and cache) the diff for ONE table: which primary keys the transform added or
        // modified. Run lazily when a table is first shown so a tall view appears quickly.
        private void EnsureDiffForTable(string table)
        {
            // Outside transform view there is no original to compare against, so no highlighting
            // is computed.
            if (!_viewingTransform) return;
            if (_diffComputed!.Contains(table)) return;
            _diffComputed.Add(table);              // mark first so a failure doesn't retry on every row
            try
            {
                var beforeRows = SnapshotOneTable(_transformOriginalMsi!, table);   // null if table doesn't exist there
                var afterRows = SnapshotOneTable(_msiPath!, table);                 // table should exist in merged temp
                // If the merged table cannot be read, the table stays marked as computed with no
                // highlights.
                if (afterRows == null) return;
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var kv in afterRows)
                {
                    if (beforeRows == null || !beforeRows.TryGetValue(kv.Key, out var bv) || bv != kv.Value)
                        set.Add(kv.Key);
                }
                if (set.Count > 0) _diffKeys![table] = set;
            }
            catch { /* best-effort - grid just won't highlight this table */ }
        }

        // Snapshot a single table's rows. Native MSI API first; COM fallback.
        private static Dictionary<string, string>? SnapshotOneTable(string msiPath, string table)
        {
            // Native failures return null, which triggers the COM path; a COM failure also yields
            // null.
            var r = SnapshotOneTableNative(msiPath, table);
            if (r != null) return r;
            dynamic? ins = null, db = null;
            try
            {
                ins = NewInstaller();
                // Opens read-only (mode 0), since the snapshot only reads.
                db = ins.OpenDatabase(msiPath, 0);
                return SnapshotTableFrom(db, table);
            }
            catch { return null; }
            finally
            {
                Release(db);
                Release(ins);
            }
        }

        /// <summary>
        /// Snapshots several tables over one database handle. Tables that fail are left out, and a
        /// failed open returns an empty dictionary rather than null.
        /// </summary>
        private static Dictionary<string, TableSnap> SnapshotDatabaseNative(string msiPath, IEnumerable<string> tables)
        {
            var result = new Dictionary<string, TableSnap>(StringComparer.OrdinalIgnoreCase);
            uint hDb = 0;
            try
            {
                uint openRc = MsiApi.MsiOpenDatabaseW(msiPath, IntPtr.Zero, out hDb);
                if (openRc != 0) return result;
                foreach (var t in tables)
                {
                    var snap = SnapshotTableOnDb(hDb, t);
                    if (snap != null) result[t] = snap;
                }
                return result;
            }
            catch { return result; }
            finally { if (hDb != 0) MsiApi.MsiCloseHandle(hDb); }
        }

        // Load one table's rows + columns + primary-key column info via the native MSI API.
        // Returns null on any native error.
        private static TableSnap? SnapshotTableOnDb(uint hDb, string table)
        {
            uint hView = 0, hNames = 0, hTypes = 0;
            try
            {
                // The table name is placed inside backtick-quoted SQL, so a name containing a
                // backtick is refused rather than queried.
                if (table.IndexOf('`') >= 0) return null;
                if (MsiApi.MsiDatabaseOpenViewW(hDb, "SELECT * FROM `" + table + "`", out hView) != 0) return null;
                if (MsiApi.MsiViewExecute(hView, 0) != 0) return null;
                if (MsiApi.MsiViewGetColumnInfo(hView, MsiApi.MSICOLINFO_NAMES, out hNames) != 0) return null;
                if (MsiApi.MsiViewGetColumnInfo(hView, MsiApi.MSICOLINFO_TYPES, out hTypes) != 0) return null;
                int ncol = (int)MsiApi.MsiRecordGetFieldCount(hNames);
                if (ncol <= 0) return null;
                var result = new TableSnap();
                // MSI record fields are numbered from 1, so the arrays get an extra slot and index
                // 0 goes unused.
                var names = new string[ncol + 1];
                var isBinary = new bool[ncol + 1];
                for (int i = 1; i <= ncol; i++)
                {
                    names[i] = MsiGetString(hNames, (uint)i);
                    result.Cols.Add(names[i]);
                    var t = MsiGetString(hTypes, (uint)i);
                    // The first letter of each column's type code decides handling. Columns typed
                    // v or o are treated as binary and stored as the placeholder "(binary)"
                    // instead of being read as text. An empty type is treated as a string column.
                    char ch = char.ToLowerInvariant(t.Length > 0 ? t[0] : 's');
                    isBinary[i] = ch == 'v' || ch == 'o';
                }

                // Primary key column indices (fall back to column 1)
                var keyIdx = new List<int>();
                uint hKeys = 0;
                // In the primary-key record, fields 1..n hold the key column names. Their
                // positions are then looked up among the view's columns so key values can be
                // picked out of each row.
                if (MsiApi.MsiDatabaseGetPrimaryKeysW(hDb, table, out hKeys) == 0 && hKeys != 0)
                {
                    int nk = (int)MsiApi.MsiRecordGetFieldCount(hKeys);
                    var keySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int k = 1; k <= nk; k++)
                    {
                        var kn = MsiGetString(hKeys, (uint)k);
                        result.KeyCols.Add(kn);
                        keySet.Add(kn);
                    }
                    MsiApi.MsiCloseHandle(hKeys);
                    for (int i = 1; i <= ncol; i++)
                        if (keySet.Contains(names[i])) keyIdx.Add(i);
                }
                // A table with no reported keys is keyed on its first column.
                if (keyIdx.Count == 0 && ncol >= 1) { keyIdx.Add(1); if (result.KeyCols.Count == 0) result.KeyCols.Add(names[1]); }

                while (true)
                {
                    uint hRow;
                    if (MsiApi.MsiViewFetch(hView, out hRow) != 0 || hRow == 0) break;  // ERROR_NO_MORE_ITEMS = 259
                    var keyParts = new List<string>();
                    var valParts = new List<string>();
                    for (int i = 1; i <= ncol; i++)
                    {
                        string fv = isBinary[i] ? "(binary)" : MsiGetString(hRow, (uint)i);
                        valParts.Add(fv);
                        if (keyIdx.Contains(i)) keyParts.Add(fv);
                    }
                    // Rows whose keys collide overwrite each other, so only the last fetched row
                    // per key is kept.
                    result.Rows[string.Join("\u001F", keyParts)] = string.Join("\u001F", valParts);
                    MsiApi.MsiCloseHandle(hRow);
                }
                return result;
            }
            catch { return null; }
            finally
            {
                if (hTypes != 0) MsiApi.MsiCloseHandle(hTypes);
                if (hNames != 0) MsiApi.MsiCloseHandle(hNames);
                // The view is closed before its handle is released; handles that were never opened
                // stay 0 and are skipped.
                if (hView != 0) { MsiApi.MsiViewClose(hView); MsiApi.MsiCloseHandle(hView); }
            }
        }

        // Open the MSI with the native Windows Installer API and snapshot a single table's rows.
        private static Dictionary<string, string>? SnapshotOneTableNative(string msiPath, string table)
        {
            uint hDb = 0;
            try
            {
                // Passing IntPtr.Zero as the persist mode opens the database read-only.
                uint openRc = MsiApi.MsiOpenDatabaseW(msiPath, IntPtr.Zero, out hDb);
                if (openRc != 0) return null;
                var snap = SnapshotTableOnDb(hDb, table);
                // Only the key-to-values map is returned; column and key metadata are dropped.
                return snap?.Rows;
            }
            catch { return null; }
            finally { if (hDb != 0) MsiApi.MsiCloseHandle(hDb); }
        }
    }
}
