/*
 * Checks table snapshots against per-column constraints (required values, foreign-key lookups,
 * numeric ranges, allowed value sets, GUID and language formats) and appends warnings or errors to
 * a shared issue list. One bottom panel shows either those issues or a list of transform changes,
 * and BottomView_Changed switches between them and rewrites the summary line. The change list is
 * rebuilt from a stored list of applied changes plus the edits staged in the in-memory tables,
 * then sorted by action and table. Row keys are key-column values joined with '/', which lets a
 * double-clicked issue be matched back to its grid row.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        // ── Catalog-driven structural checks ──
        private static void CheckFromValidationTable(List<ColConstraint> constraints,
                                              Func<string, TableSnapshot> get,
                                              List<ValidationIssue> issues, CancellationToken token)
        {
            // Each constraint is skipped when its table or column name is empty, when the table
            // name begins with an underscore, or when the snapshot lacks that table or column.
            foreach (var con in constraints)
            {
                // Cancellation is checked once per constraint, not per row, so a large table's row
                // loop runs to the end before the token is seen.
                token.ThrowIfCancellationRequested();
                if (con.Table.Length == 0 || con.Column.Length == 0) continue;
                if (con.Table[0] == '_') continue;
                var t = get(con.Table); if (t == null || !t.HasColumn(con.Column)) continue;
                int idx = t.ColIndex(con.Column);
                // Only a Nullable value of "N" (any case) marks the column as required; any other
                // value, including an empty one, leaves it optional.
                bool nullable = string.Equals(con.Nullable, "N", StringComparison.OrdinalIgnoreCase);
                // Primary-key columns are exempt from the empty-value warning, though a non-empty
                // key value still goes through every later check.
                bool primaryKey = t.KeyCols.Any(k => string.Equals(k, con.Column, StringComparison.OrdinalIgnoreCase));
                bool numeric = (t.ColKind.TryGetValue(con.Column, out var kind) && kind == 'i') ||
                               string.Equals(con.Category, "Integer", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(con.Category, "DoubleInteger", StringComparison.OrdinalIgnoreCase);
                // Each bound is active only if it parses as a long, so MinValue "0" with an empty
                // MaxValue checks only the lower bound.
                bool hasMin = long.TryParse(con.MinValue, out var minV);
                bool hasMax = long.TryParse(con.MaxValue, out var maxV);
                // The set is split on ';' and compared ordinally, so "a;b" accepts exactly "a" and
                // "b", and "A" is rejected.
                var allowed = con.Set.Length > 0 ? new HashSet<string>(con.Set.Split(';'), StringComparer.Ordinal) : null;
                List<HashSet<string>> keyTables = null;
                bool keysOk = true;
                if (con.KeyTable.Length > 0 && !IsNonKeyCategory(con.Category))
                {
                    // KeyColumn is a 1-based column index into each referenced table and defaults
                    // to 1 when it is missing or not positive; "2" collects the second cell of
                    // every row.
                    int kc = int.TryParse(con.KeyColumn, out var kci) && kci > 0 ? kci : 1;
                    keyTables = new List<HashSet<string>>();
                    foreach (var kt in con.KeyTable.Split(';'))
                    {
                        var k = kt.Trim(); if (k.Length == 0) continue;
                        var target = get(k);
                        // A missing, capped or too-narrow referenced table clears keysOk, which
                        // turns off the not-found error for this whole constraint.
                        if (target == null) { keysOk = false; continue; }
                        if (target.Capped) keysOk = false;
                        if (kc > target.Columns.Count) { keysOk = false; continue; }
                        var hs = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var row in target.Rows) hs.Add(row[kc - 1]);
                        keyTables.Add(hs);
                    }
                    // With no usable referenced table, the foreign-key check is dropped entirely.
                    if (keyTables.Count == 0) keyTables = null;
                }
                var category = con.Category;
                foreach (var row in t.Rows)
                {
                    // A row shorter than the column index counts as having an empty value.
                    var val = idx < row.Length ? row[idx] : "";
                    if (nullable && !primaryKey && string.IsNullOrEmpty(val))
                        issues.Add(new ValidationIssue { Severity = "Warning", Code = "ICE-null", Table = con.Table, RowKey = RowKeyOf(t, row), Column = con.Column, Message = "Required column (Nullable=N) is empty." });
                    // Empty values stop here, so they are never also reported as missing keys, out
                    // of range or outside the allowed set.
                    if (string.IsNullOrEmpty(val)) continue;
                    // A value passes if any one of the referenced tables contains it.
                    if (keyTables != null && keysOk && !keyTables.Any(s => s.Contains(val)))
                        issues.Add(new ValidationIssue { Severity = "Error", Code = "ICE03-like", Table = con.Table, RowKey = RowKeyOf(t, row), Column = con.Column, Message = $"“{Trunc(val)}” does not exist in {con.KeyTable}." });
                    // The value is trimmed before parsing, and a value that does not parse is not
                    // range-checked; with range 0 to 100, "150" gives a warning showing "[0,
                    // 100]", and with no maximum it shows "[0, *]".
                    if (numeric && (hasMin || hasMax) && long.TryParse(val.Trim(), out var iv) &&
                        ((hasMin && iv < minV) || (hasMax && iv > maxV)))
                        issues.Add(new ValidationIssue { Severity = "Warning", Code = "ICE-range", Table = con.Table, RowKey = RowKeyOf(t, row), Column = con.Column, Message = $"Value {iv} is outside the declared range [{(hasMin ? minV.ToString() : "*")}, {(hasMax ? maxV.ToString() : "*")}]." });
                    if (allowed != null && !allowed.Contains(val))
                        issues.Add(new ValidationIssue { Severity = "Warning", Code = "ICE-set", Table = con.Table, RowKey = RowKeyOf(t, row), Column = con.Column, Message = $"Value “{Trunc(val)}” is not one of: {Trunc(con.Set)}." });
                    // Only the GUID and Language categories get a format check, each against its
                    // own regular expression.
                    if ((string.Equals(category, "GUID", StringComparison.OrdinalIgnoreCase) && !_reGuid.IsMatch(val)) ||
                        (string.Equals(category, "Language", StringComparison.OrdinalIgnoreCase) && !_reLanguage.IsMatch(val)))
                        issues.Add(new ValidationIssue { Severity = "Warning", Code = "ICE-fmt", Table = con.Table, RowKey = RowKeyOf(t, row), Column = con.Column, Message = $"Value “{Trunc(val)}” is not a valid {category}." });
                }
            }
        }

        // ── Panel ───────────────────────────────────────────────
        private void ShowBottomPanel()
        {
            if (BottomPanel != null) BottomPanel.Visibility = Visibility.Visible;
            // Showing the panel also expands its body if it had been collapsed.
            if (_panelCollapsed) SetPanelCollapsed(false);
        }

        private void BtnViewChanges_Click(object sender, RoutedEventArgs e)
        {
            ShowBottomPanel();
            if (TabTransform == null) return;
            // If the Changes tab is already checked, setting IsChecked again would not raise the
            // event, so the handler is called directly to refresh the list.
            if (TabTransform.IsChecked == true) BottomView_Changed(TabTransform, new RoutedEventArgs());
            else TabTransform.IsChecked = true;
        }

        private void BtnPanelClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing hides the whole panel but keeps the collapsed flag, so the panel comes back
            // in the same state.
            if (BottomPanel != null) BottomPanel.Visibility = Visibility.Collapsed;
        }

        private void BtnPanelToggle_Click(object sender, RoutedEventArgs e)
        {
            SetPanelCollapsed(!_panelCollapsed);
        }

        /// <summary>
        /// Collapsing hides only the panel body; the toggle glyph shows the current state.
        /// </summary>
        private void SetPanelCollapsed(bool collapsed)
        {
            _panelCollapsed = collapsed;
            if (PanelBody != null) PanelBody.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            if (BtnPanelToggle != null) BtnPanelToggle.Content = collapsed ? "▸" : "▾";
        }

        private void LstValidation_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens unless the selection is an issue that names a table.
            if (LstValidation.SelectedItem is not ValidationIssue issue) return;
            if (string.IsNullOrEmpty(issue.Table)) return;

            // Select the owning table first, then find and scroll to the row in the DataGrid.
            if (!string.Equals(_currentTable, issue.Table, StringComparison.OrdinalIgnoreCase))
                LstTables.SelectedItem = issue.Table;

            // Deferred at Background priority so it runs after higher-priority dispatcher work
            // queued by the table selection above.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (GridRows.ItemsSource is not DataView dv) return;
                if (!_tables.TryGetValue(issue.Table, out var st)) return;

                // A linear scan that selects and scrolls to the first row whose key matches
                // exactly.
                foreach (DataRowView drv in dv)
                {
                    var r = drv.Row;
                    if (string.Equals(RowKeyOfState(st, r), issue.RowKey, StringComparison.Ordinal))
                    {
                        GridRows.SelectedItem = drv;
                        GridRows.ScrollIntoView(drv);
                        break;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // Compute the same row key format as the validation engine.
        private static string RowKeyOfState(TableState st, DataRow r)
        {
            // Keys fall back from the declared key columns to the first column to none, and key
            // columns absent from the data are skipped; a row with Component "C1" and Feature "F1"
            // as keys yields "C1/F1".
            var keyCols = st.KeyCols.Count > 0 ? st.KeyCols
                        : st.Data.Columns.Count > 0 ? new List<string> { st.Data.Columns[0].ColumnName }
                        : new List<string>();
            return string.Join("/", keyCols.Where(k => st.Data.Columns.Contains(k)).Select(k => (r[k] ?? "").ToString()));
        }

        private void ClearValidation()
        {
            _validation.Clear();
            // The summary is cleared only while the validation view is showing, so a change
            // summary stays as it is.
            if (TxtPanelSummary != null && TabValidation?.IsChecked == true) TxtPanelSummary.Text = "";
        }

        private void BottomView_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early when either view is still null, as when the handler fires before all
            // named elements are assigned.
            if (ViewValidation == null || ViewTransform == null) return;
            bool showChanges = TabTransform.IsChecked == true;
            ViewValidation.Visibility = showChanges ? Visibility.Collapsed : Visibility.Visible;
            ViewTransform.Visibility = showChanges ? Visibility.Visible : Visibility.Collapsed;
            if (showChanges)
            {
                RefreshTransformChanges();
                // Two adds and one modify give "3 change(s) · 2 add · 1 modify · 0 delete".
                int n = _transformChanges.Count(c => c.Action == "Add"), m = _transformChanges.Count(c => c.Action == "Modify"), d = _transformChanges.Count(c => c.Action == "Delete");
                TxtPanelSummary.Text = _transformChanges.Count == 0 ? "No changes." : $"{_transformChanges.Count} change(s) · {n} add · {m} modify · {d} delete";
            }
            else
            {
                // Only "Error" and "Warning" severities are counted, and an empty issue list
                // leaves the summary blank.
                int err = _validation.Count(i => i.Severity == "Error"), warn = _validation.Count(i => i.Severity == "Warning");
                TxtPanelSummary.Text = _validation.Count == 0 ? "" : $"{err} error(s), {warn} warning(s).";
            }
        }

        // ── Transform changes (applied changes + staged edits) ──────────────────
        private void RefreshTransformChanges()
        {
            // Pending cell and row edits are committed first so that they appear in the row states
            // read below; a failure to commit is ignored.
            try { GridRows.CommitEdit(DataGridEditingUnit.Cell, true); GridRows.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            _transformChanges.Clear();
            // Applied changes come first, staged edits are appended after them, and the combined
            // list is then sorted.
            foreach (var ch in _appliedTransformChanges)
                _transformChanges.Add(ch);
            ComputeStagedChanges();
        }

        /// <summary>
        /// Both databases are snapshotted for the listed tables, with row keys and row values
        /// joined by the \x1F separator. A table present on only one side is diffed against an
        /// empty map, so all its rows become adds or deletes. Column names come from the
        /// transformed side when it has the table.
        /// </summary>
        static List<TransformChange> ComputeAppliedTransformChangesCore(string origMsi, string tranMsi, List<string> tableList)
        {
            var changes = new List<TransformChange>();
            var orig = SnapshotDatabaseNative(origMsi, tableList);
            var tran = SnapshotDatabaseNative(tranMsi, tableList);
            foreach (var t in tableList)
            {
                orig.TryGetValue(t, out var o); tran.TryGetValue(t, out var n);
                if (o == null && n == null) continue;
                var oMap = o?.Rows ?? new Dictionary<string, string>(StringComparer.Ordinal);
                var nMap = n?.Rows ?? new Dictionary<string, string>(StringComparer.Ordinal);
                var src = n ?? o;
                var cols = src!.Cols; var keyCols = src!.KeyCols;
                foreach (var kv in nMap)
                {
                    // A new row is summarised by its first non-key value, while a changed row gets
                    // one Modify entry for each differing column.
                    if (!oMap.TryGetValue(kv.Key, out var ov)) changes.Add(new TransformChange { Action = "Add", Table = t, RowKey = kv.Key.Replace('\x1F', '/'), Column = "", Change = "(new) " + FirstNonKeyValue(kv.Value, cols, keyCols) });
                    else if (ov != kv.Value) AddModifyRows(changes, t, kv.Key, ov, kv.Value, cols);
                }
                foreach (var kv in oMap)
                    if (!nMap.ContainsKey(kv.Key)) changes.Add(new TransformChange { Action = "Delete", Table = t, RowKey = kv.Key.Replace('\x1F', '/'), Column = "", Change = "(removed)" });
            }
            // Sorted as adds, then modifies, then deletes, and then by table name ignoring case;
            // the original order is kept within a table because OrderBy is stable.
            return changes.OrderBy(c => c.Action == "Add" ? 0 : c.Action == "Modify" ? 1 : 2)
                          .ThenBy(c => c.Table, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void ComputeStagedChanges()
        {
            foreach (var (tname, st) in _tables.Select(kv => (kv.Key, kv.Value)))
            {
                var cols = st.Data.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                foreach (DataRow r in st.Data.Rows)
                {
                    // Rows marked for deletion are reported as deletes whatever their row state
                    // and are not examined further.
                    if (st.MarkedDelete.Contains(r))
                    {
                        _transformChanges.Add(new TransformChange { Action = "Delete", Table = tname, RowKey = RowKeyOfState(st, r), Column = "", Change = "(removed)" });
                        continue;
                    }
                    switch (r.RowState)
                    {
                        case DataRowState.Added:
                            _transformChanges.Add(new TransformChange { Action = "Add", Table = tname, RowKey = RowKeyOfState(st, r), Column = "", Change = "(new) " + FirstCellValue(r, st) });
                            break;
                        case DataRowState.Deleted:
                            // A deleted DataRow's current values cannot be read, so its key is
                            // built by the separate deleted-row helper.
                            _transformChanges.Add(new TransformChange { Action = "Delete", Table = tname, RowKey = RowKeyOfStateDeleted(st, r), Column = "", Change = "(removed)" });
                            break;
                        case DataRowState.Modified:
                            // Each column whose original and current text differ yields one Modify
                            // entry, and a row with no differing column yields nothing.
                            foreach (var c in cols)
                            {
                                var ov = (r[c, DataRowVersion.Original] ?? "").ToString();
                                var nv = (r[c, DataRowVersion.Current] ?? "").ToString();
                                if (ov != nv) _transformChanges.Add(new TransformChange { Action = "Modify", Table = tname, RowKey = RowKeyOfState(st, r), Column = c, Change = Trunc(ov) + " → " + Trunc(nv) });
                            }
                            break;
                    }
                }
            }

            SortTransformChanges();
        }

        static void AddModifyRows(List<TransformChange> changes, string table, string key, string origRow, string tranRow, List<string> cols)
        {
            // The shorter row is padded with empty strings, and columns with no known name are
            // labelled with a 1-based "colN"; "a␟b" against "a␟c" yields one change "b → c" for
            // the second column.
            var o = origRow.Split('\x1F'); var n = tranRow.Split('\x1F');
            int len = Math.Max(o.Length, n.Length);
            for (int i = 0; i < len; i++)
            {
                var ov = i < o.Length ? o[i] : ""; var nv = i < n.Length ? n[i] : "";
                if (ov != nv) changes.Add(new TransformChange { Action = "Modify", Table = table, RowKey = key.Replace('\x1F', '/'), Column = i < cols.Count ? cols[i] : $"col{i + 1}", Change = Trunc(ov) + " → " + Trunc(nv) });
            }
        }

        private void SortTransformChanges()
        {
            // Uses the same ordering as the applied changes, so staged and applied entries
            // interleave by action and then by table.
            var sorted = _transformChanges.OrderBy(c => c.Action == "Add" ? 0 : c.Action == "Modify" ? 1 : 2)
                          .ThenBy(c => c.Table, StringComparer.OrdinalIgnoreCase).ToList();
            _transformChanges.Clear();
            foreach (var ch in sorted)
                _transformChanges.Add(ch);
        }

        /// <summary>
        /// Strings longer than 60 characters keep their first 57 characters plus an ellipsis, so an
        /// 80-character value becomes 58 characters.
        /// </summary>
        private static string Trunc(string s) => s.Length > 60 ? s.Substring(0, 57) + "…" : s;
    }
}
