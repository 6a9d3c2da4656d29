/*
 * Exports validation results and staged transform changes to a CSV report, runs a data search
 * across every table with next and previous navigation and in-cell highlighting, and stages ribbon
 * edits to the Shortcut and Property tables. Tables are read through the shared _tables cache and
 * loaded with LoadTable only when missing. RunSearch fills _searchHits, and SelectHit then selects
 * the hit's table, scrolls the grid and queues HighlightCell at Background priority so that it
 * runs after the row has been realized. _lastHitText and _lastHitOriginal hold the single
 * highlighted cell, and RestoreLastHit must run before a new highlight or a reset. The Shortcut
 * and Property edits only change DataTable rows.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>Exports the validation results and the staged transform changes to a CSV report.</summary>
        private void BtnExportPanel_Click(object sender, RoutedEventArgs e)
        {
            // The report file name and the dialog's starting folder are both derived from
            // _msiPath, so an MSI must be open.
            if (string.IsNullOrWhiteSpace(_msiPath))
            {
                MstMessage("Open an MSI first.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The Changes tab is an overview of all tables; make sure it's up to date.
            if (!_viewingTransform)
            {
                // Outside transform view the change list is emptied and then rebuilt by
                // ComputeStagedChanges, so the export shows the current state. While a transform
                // is viewed, the list is exported as it stands.
                _transformChanges.Clear();
                ComputeStagedChanges();
            }
            // If both lists are empty, the report would contain only "(none)" rows, so it is
            // refused.
            if (_validation.Count == 0 && _transformChanges.Count == 0)
            {
                MstMessage("Nothing to export yet - run Validate and/or stage some changes first.",
                           "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // OverwritePrompt is off because ConfirmOverwrite asks the question after the dialog
            // closes.
            var dlg = new SaveFileDialog
            {
                Title = "Export validation & transform report",
                Filter = "CSV file (*.csv)|*.csv",
                FileName = Path.GetFileNameWithoutExtension(_msiPath) + "_report.csv",
                InitialDirectory = SafeDir(_msiPath),
                OverwritePrompt = false,
            };
            // ShowDialog returns a bool?, and only an explicit true continues; Cancel or null
            // stops here.
            if (dlg.ShowDialog() != true) return;
            if (!ConfirmOverwrite(dlg.FileName, "Export")) return;
            try
            {
                // The file has two sections separated by a blank line. Each section has a '#'
                // title line, a header row and its data rows. An empty section gets one "(none)"
                // row padded to the header's width.
                var sb = new StringBuilder();
                // Validation results
                sb.AppendLine("# Validation results");
                // The validation section has six columns and the changes section has five, so each
                // row is built to match its own header.
                sb.AppendLine(CsvRow("Severity", "Code", "Table", "Row", "Column", "Message"));
                if (_validation.Count == 0)
                    sb.AppendLine(CsvRow("(none)", "", "", "", "", ""));
                else foreach (var i in _validation)
                    sb.AppendLine(CsvRow(i.Severity, i.Code, i.Table, i.RowKey, i.Column, i.Message));
                // Transform changes (Changes tab content)
                sb.AppendLine();
                sb.AppendLine("# Transform changes");
                sb.AppendLine(CsvRow("Action", "Table", "Row/Key", "Column", "Old -> New"));
                if (_transformChanges.Count == 0)
                    sb.AppendLine(CsvRow("(none)", "", "", "", ""));
                else foreach (var c in _transformChanges)
                    sb.AppendLine(CsvRow(c.Action, c.Table, c.RowKey, c.Column, c.Change));
                // UTF8Encoding(true) writes a byte order mark, and WriteAllText replaces any
                // existing file. A write failure goes to the catch, so the status text is not
                // updated.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true)); // BOM => Excel-friendly
                TxtStatus.Text = $"Exported report to {dlg.FileName} " +
                                 $"({_validation.Count} validation row(s), {_transformChanges.Count} change(s)).";
            }
            catch (Exception ex) { MstMessage("Could not write the CSV file:\n" + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Returns "" when the path has no directory part or GetDirectoryName throws, so a bad path
        /// cannot break the export dialog.
        /// </summary>
        private static string SafeDir(string path)
        {
            try { return Path.GetDirectoryName(path) ?? ""; } catch { return ""; }
        }

        /// <summary>Joins fields into one CSV line, quoting/escaping per RFC 4180 (commas, quotes, newlines).</summary>
        private static string CsvRow(params string[] fields) => string.Join(",", fields.Select(CsvField));
        /// <summary>
        /// Null becomes "". A field containing a comma, quote, CR or LF is wrapped in quotes, with
        /// inner quotes doubled. For example, a"b,c becomes "a""b,c". All other fields, including
        /// ones with leading spaces, pass through unchanged.
        /// </summary>
        private static string CsvField(string f)
        {
            if (f == null) f = "";
            if (f.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                f = "\"" + f.Replace("\"", "\"\"") + "\"";
            return f;
        }

        #region Search (table data)

        /// <summary>Search text changed: every change runs a fresh search over the data of all tables.</summary>
        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The placeholder and the clear button follow the raw text length, but the search uses
            // trimmed text. A box holding only spaces hides the placeholder and still clears the
            // search state. The null checks cover controls that may not be assigned yet when the
            // event fires.
            string term = TxtSearch.Text ?? "";
            if (TxtSearchPlaceholder != null)
                TxtSearchPlaceholder.Visibility = term.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (BtnClearSearch != null)
                BtnClearSearch.Visibility = term.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Whitespace-only text counts as empty: the highlight and hits are dropped and the
            // counter is hidden.
            if (term.Trim().Length == 0)
            {
                ClearSearchState();
                return;
            }
            RunSearch(term.Trim(), resetIndex: true); // every keystroke is a fresh search: reset the index
        }

        /// <summary>Enter (shift = previous) navigates search results; Escape clears.</summary>
        private void TxtSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                // Shift+Enter moves to the previous hit (-1) and plain Enter moves to the next
                // (+1). Marking the event handled keeps the key from being processed further.
                NavigateSearch((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? -1 : 1);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape reuses the clear button. Clearing the text raises TextChanged with an
                // empty term, which calls ClearSearchState.
                BtnClearSearch_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>Clears the search box and returns focus to it.</summary>
        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            TxtSearch.Clear();
            TxtSearch.Focus();
        }

        /// <summary>Data matches across all tables are found once and navigated with Search/Search Prev
        /// (each selects the table + the exact cell). resetIndex=true (typing a new term) starts from
        /// the first match and updates the n/N counter; false keeps the cursor.</summary>
        private void RunSearch(string term, bool resetIndex)
        {
            // Saved for HighlightCell, which looks for this exact term inside the chosen cell.
            _lastSearchTerm = term;
            var hits = new List<(string Table, int Row, string Column)>();
            // Every table missing from _tables is loaded and cached, so one search can load the
            // whole MSI. A table for which LoadTable returns null is skipped. A finally block
            // always restores the cursor.
            if (_msiTableNames.Count > 0)   // ensure every table's data is loaded so the search can cover it
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    foreach (string name in _msiTableNames)
                    {
                        if (!_tables.TryGetValue(name, out TableState st))
                        {
                            st = LoadTable(name);
                            if (st == null) continue;
                            _tables[name] = st;
                        }
                        // Each hit stores an index into Rows, not into the view, and records only
                        // the first matching column in each row. For example, with the term
                        // "desk", a row whose Directory_ is "DesktopFolder" and whose later column
                        // is "Desk" gives one hit on Directory_. Deleted rows are skipped but keep
                        // their positions, so the indexes stay aligned with Rows.
                        for (int i = 0; i < st.Data.Rows.Count; i++)
                        {
                            DataRow r = st.Data.Rows[i];
                            if (r.RowState == DataRowState.Deleted) continue;
                            foreach (DataColumn dc in st.Data.Columns)
                                if (Cv(r[dc]).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                                { hits.Add((name, i, dc.ColumnName)); break; }
                        }
                    }
                }
                finally { Mouse.OverrideCursor = null; }
            }
            // The hit list is replaced wholesale. With resetIndex false, _searchIndex is kept as
            // it was.
            _searchHits = hits;
            if (resetIndex) _searchIndex = hits.Count > 0 ? 0 : -1;
            if (hits.Count == 0)
            {
                // With no hits, any old highlight is removed and the counter switches to the
                // orange 0/0 state.
                RestoreLastHit();
                UpdateSearchNavUI();
                TxtStatus.Text = $"“{term}” not found in any table.";
                return;
            }
            // The status groups hits per table, for example "File (3), Registry (1)". At most
            // eight tables are named, followed by an ellipsis if there are more.
            var tables = hits.GroupBy(h => h.Table).Select(g => $"{g.Key} ({g.Count()})").ToList();
            TxtStatus.Text = $"“{term}”: {hits.Count} row(s) in {tables.Count} table(s) - " +
                             string.Join(", ", tables.Take(8)) + (tables.Count > 8 ? ", …" : "");
            if (resetIndex) SelectHit(_searchIndex);
            else UpdateSearchNavUI();
        }

        /// <summary>direction: +1 = Search Next (downward) | -1 = Search Prev (upward).</summary>
        private void NavigateSearch(int direction)
        {
            // With no hits (after a miss or a reset), navigating reruns the search on the current
            // text instead of moving.
            if (_searchHits.Count == 0)
            {
                string term = (TxtSearch.Text ?? "").Trim();
                if (term.Length > 0) RunSearch(term, resetIndex: true);
                return;
            }
            // Example with 5 hits: from index 4 going down, next is 5, which is out of range, so
            // the dialog appears. Yes wraps to 0, and going up from 0 wraps to 4. No leaves the
            // index where it was.
            int next = _searchIndex + direction;
            if (next >= _searchHits.Count || next < 0)
            {
                bool again = ShowSearchWrapDialog("Search completed. Do you want to search again?");
                if (!again) return;
                next = direction > 0 ? 0 : _searchHits.Count - 1; // wrap around
            }
            _searchIndex = next;
            SelectHit(_searchIndex);
        }

        /// <summary>Selects the table of the current search hit in the list, scrolls the DataGrid to the
        /// hit's row + cell and highlights the matched text.</summary>
        private void SelectHit(int idx)
        {
            if (_searchHits.Count == 0) return;
            // The double modulo maps any idx into 0..Count-1, including negative ones. For
            // example, idx -1 with 5 hits gives (-1 % 5) = -1, then +5 = 4, then % 5 = 4.
            _searchIndex = ((idx % _searchHits.Count) + _searchHits.Count) % _searchHits.Count;
            var hit = _searchHits[_searchIndex];
            string table = hit.Item1;
            int rowIndex = hit.Item2;
            string colName = hit.Item3;
            LstTables.SelectedItem = table;
            LstTables.ScrollIntoView(table);              // make the focused table visible in the narrow list
            // The hit indexes Rows, which a sort or a deleted row does not keep in view order.
            if (_tables.TryGetValue(table, out TableState st) && rowIndex < st.Data.Rows.Count
                && st.Data.DefaultView.Cast<DataRowView>().FirstOrDefault(v => v.Row == st.Data.Rows[rowIndex]) is DataRowView rowView)
            {
                // Reached only when the row still exists at that index and is present in
                // DefaultView. The row is matched by reference, so a sorted view still finds the
                // right DataRowView, and a filtered-out row is not scrolled to.
                GridRows.UnselectAll();                    // drop the previous selection
                // The column is found by comparing string headers case-insensitively. If no header
                // matches, col is null and only the row is scrolled into view.
                var col = GridRows.Columns.FirstOrDefault(c =>
                    string.Equals(c.Header as string, colName, StringComparison.OrdinalIgnoreCase));
                if (col != null)
                {
                    GridRows.ScrollIntoView(rowView, col);
                    // The highlight is queued at Background priority so it runs after
                    // ScrollIntoView has generated the row and cell containers. Called directly,
                    // HighlightCell could find no container and silently do nothing.
                    Dispatcher.BeginInvoke(new Action(() => HighlightCell(rowView, col)), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    GridRows.ScrollIntoView(rowView);
                }
            }
            UpdateSearchNavUI();
        }

        /// <summary>
        /// The counter is 1-based, so index 2 of 7 hits shows "3/7". The accent brush comes from
        /// resources, with SteelBlue used when it is not found.
        /// </summary>
        private void UpdateSearchNavUI()
        {
            int total = _searchHits.Count;
            bool any = total > 0;
            if (BtnSearchPrev != null) BtnSearchPrev.IsEnabled = any;
            if (BtnSearchNext != null) BtnSearchNext.IsEnabled = any;
            if (TxtSearchCount == null) return;
            if (any)
            {
                TxtSearchCount.Text = $"{_searchIndex + 1}/{total}";
                TxtSearchCount.Visibility = Visibility.Visible;
                TxtSearchCount.Foreground = TryFindResource("AccentBlueBrush") as Brush ?? Brushes.SteelBlue;
            }
            else
            {
                // No matches still shows a visible "0/0" in orange-red, unlike ClearSearchState,
                // which hides the counter when the box is empty.
                TxtSearchCount.Text = "0/0";
                TxtSearchCount.Visibility = Visibility.Visible;
                TxtSearchCount.Foreground = Brushes.OrangeRed;        // search text but no matches
            }
        }

        /// <summary>
        /// The highlight is restored first, while _lastHitText still points at the cell, and the
        /// search state is reset afterwards. UpdateEditCount then puts the normal count text back.
        /// </summary>
        private void ClearSearchState()
        {
            RestoreLastHit();
            _searchHits.Clear();
            _searchIndex = -1;
            _lastSearchTerm = "";
            if (BtnSearchPrev != null) BtnSearchPrev.IsEnabled = false;
            if (BtnSearchNext != null) BtnSearchNext.IsEnabled = false;
            if (TxtSearchCount != null) TxtSearchCount.Visibility = Visibility.Collapsed;
            UpdateEditCount();   // search no longer overrides the edit count
        }

        /// <summary>Custom Yes/No dialog asking whether to search again from the start after reaching the last
        /// match (or the first one when navigating upward). Returns true for Yes.</summary>
        private bool ShowSearchWrapDialog(string message)
        {
            // The button closures set result. Closing the window any other way leaves it false,
            // which counts as No.
            bool result = false;
            var win = BuildNewDialog("Search");
            win.Width = 360; win.MaxWidth = 360;
            var (_, content, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, "Search");
            int r = 0;
            // r advances once per added row, so the status row, the spacer and the action row each
            // get their own grid row. The icon goes in column 0 and the buttons in column 1 of the
            // last row.
            NdAddRow(content, r++, "Status", message, lblFg, boxBg, boxBdr, valFg, false);
            NdAddSpacer(content, r++, 8);

            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // action row
            var decisionIcon = NdDecisionIcon();
            Grid.SetRow(decisionIcon, r); Grid.SetColumn(decisionIcon, 0);
            content.Children.Add(decisionIcon);

            var actions = NdMakeButtons(btnStyle, ("✔ Yes", () => { result = true; win.Close(); }),
                                                  ("✕ No", () => { result = false; win.Close(); }));
            Grid.SetRow(actions, r); Grid.SetColumn(actions, 1);
            content.Children.Add(actions);

            // ShowDialog blocks until the window closes, so result already holds the clicked
            // answer when it is returned.
            win.ShowDialog();
            return result;
        }

        /// <summary>Highlights the last search term inside the current hit's cell. Called once after
        /// the cell has been virtualized + rendered.</summary>
        private void HighlightCell(object item, DataGridColumn col)
        {
            try
            {
                // Only one cell is highlighted at a time, so the previous cell is restored before
                // any new lookup.
                RestoreLastHit();   // remove the previous highlight, if any
                if (string.IsNullOrEmpty(_lastSearchTerm)) return;
                // Find the hit's cell (TextBlock) and highlight only the matched string in the cell -
                // cell.Background would override the DataGrid's selection/focus highlight.
                var row = GridRows.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                // There is no container when the row is virtualized out of view, and the method
                // then leaves no highlight.
                if (row == null) return;
                var presenter = FindChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
                // The cell is taken by DisplayIndex, the column's current on-screen position,
                // rather than by its place in Columns.
                var cell = presenter?.ItemContainerGenerator.ContainerFromIndex(col.DisplayIndex) as DataGridCell;
                if (cell == null) return;
                // Only the first TextBlock in the cell is used; a cell without one is left alone.
                var tb = FindChild<TextBlock>(cell);
                if (tb == null) return;
                string t = tb.Text ?? "";
                // Only the first occurrence is highlighted. For example, with text "ProductName"
                // and term "name", i is 7 and end is 11, giving the runs "Product" and a
                // highlighted "Name". The cell's own casing is kept because the pieces are cut
                // from t.
                int i = t.IndexOf(_lastSearchTerm, StringComparison.OrdinalIgnoreCase);
                if (i < 0) return;
                // The cell and its text are saved before the inlines change, so RestoreLastHit can
                // put them back.
                _lastHitText = tb;
                _lastHitOriginal = t;
                int end = i + _lastSearchTerm.Length;
                tb.Inlines.Clear();
                if (i > 0) tb.Inlines.Add(new Run(t.Substring(0, i)));
                tb.Inlines.Add(new Run(t.Substring(i, _lastSearchTerm.Length))
                {
                    Background = new SolidColorBrush(Color.FromArgb(210, 255, 165, 0)),   // translucent orange over the theme colours
                    Foreground = Brushes.Black
                });
                if (end < t.Length) tb.Inlines.Add(new Run(t.Substring(end)));
            }
            catch { }
        }

        /// <summary>Restores the text of the previously highlighted cell and re-applies its binding.</summary>
        private void RestoreLastHit()
        {
            try
            {
                if (_lastHitText != null)
                {
                    // The runs are cleared and the saved text is set. UpdateTarget then pulls the
                    // bound value again if a binding expression remains, so the cell shows current
                    // data.
                    _lastHitText.Inlines.Clear();
                    _lastHitText.Text = _lastHitOriginal;
                    _lastHitText.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
                }
            }
            catch { }
            // The fields are reset even if restoring threw, so a failed cell is not retried later.
            _lastHitText = null;
            _lastHitOriginal = "";
        }

        /// <summary>Depth-first search of the visual tree for the first child of type T.</summary>
        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // The walk is depth-first pre-order, so a direct child of type T wins over deeper
            // matches. The result is null when nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                T nested = FindChild<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }

        #endregion

        /// <summary>Stages deletion of every Shortcut-table row whose Directory_ contains "Desktop".
        /// The deletion is included in the next Create MST / Save.</summary>
        private void BtnRemoveDesktop_Click(object sender, RoutedEventArgs e)
        {
            if (!CommitGridAndValidate()) return;

            // The Shortcut table is loaded and cached only if it is not already in _tables.
            if (!_tables.TryGetValue("Shortcut", out TableState st))
            {
                st = LoadTable("Shortcut");
                if (st == null)
                {
                    TxtStatus.Text = "This MSI has no Shortcut table.";
                    MstMessage("This MSI has no Shortcut table, so there are no desktop shortcuts to remove.",
                               "Remove Desktop Shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                _tables["Shortcut"] = st;

            }

            int count = 0;
            // A snapshot with ToList is needed because Delete on a newly added row removes it from
            // Rows, which would break enumeration over the live collection.
            foreach (DataRow r in st.Data.Rows.Cast<DataRow>().ToList())
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // The match is a case-insensitive substring test, so any Directory_ containing
                // "desktop" (for example "DesktopFolder") is deleted.
                if (Cv(r["Directory_"]).IndexOf("Desktop", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Delete only marks the row as Deleted in the DataTable; nothing is written to
                    // the MSI here.
                    r.Delete();
                    count++;
                }
            }

            if (count == 0)
            {
                TxtStatus.Text = "No desktop shortcut rows found.";
                MstMessage("No desktop shortcuts were found in this MSI - nothing to remove.",
                           "Remove Desktop Shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Selecting Shortcut in the list shows the table whose rows were just staged.
            LstTables.SelectedItem = "Shortcut";
            DeferRefreshVisuals();
            // The rows are staged for deletion - the next Create MST or Save applies them.
            TxtStatus.Text = $"{count} desktop shortcut row(s) staged for deletion - included in the next Create MST / Save.";
            MstMessage($"{count} desktop shortcut row(s) were removed (staged for deletion).\n\n" +
                       "The change is included in the next Create MST or Save.",
                       "Remove Desktop Shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Applies the properties configured in EditMSI.json to the Property table:
        /// adds properties missing from the MSI and updates differing values (the value
        /// comes from the configured default). Existing matches are not changed.</summary>
        private void BtnApplyProps_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_msiPath))
            {
                MstMessage("Open an MSI first.", "Apply Properties", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!CommitGridAndValidate()) return;

            // Only entries with a non-blank name and a non-blank value (Item2) are applied. The
            // others are skipped and counted as blank when the value is empty.
            LoadPropertyConfig();
            if (_propOptions.Count == 0)
            {
                TxtStatus.Text = "No properties are configured in EditMSI.json.";
                MstMessage("EditMSI.json has no Properties to apply.", "Apply Properties",
                           MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_tables.TryGetValue("Property", out TableState st))
            {
                st = LoadTable("Property");
                if (st == null)
                {
                    TxtStatus.Text = "This MSI has no Property table.";
                    MstMessage("This MSI has no Property table to apply properties to.", "Apply Properties",
                               MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                _tables["Property"] = st;
            }
            // If no column is named Property or Value, the first and second columns are used by
            // position. A table with too few columns leaves a name empty and stops below.
            string nameCol = st.Data.Columns.Contains("Property") ? "Property"
                            : (st.Data.Columns.Count > 0 ? st.Data.Columns[0].ColumnName : "");
            string valCol = st.Data.Columns.Contains("Value") ? "Value"
                           : (st.Data.Columns.Count > 1 ? st.Data.Columns[1].ColumnName : "");
            if (nameCol.Length == 0 || valCol.Length == 0)
            {
                MstMessage("Could not locate the Property and Value columns.", "Apply Properties",
                           MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The counters feed the summary, and lastTouched is the row scrolled to afterwards.
            int added = 0, updated = 0, unchanged = 0, blank = 0;
            DataRow lastTouched = null;
            foreach (var kv in _propOptions)
            {
                string prop = (kv.Key ?? "").Trim();
                string value = (kv.Value.Item2 ?? "").Trim();   // configured default value
                if (prop.Length == 0) continue;
                if (value.Length == 0) { blank++; continue; }   // no default to apply

                // The name match ignores case. Deleted rows and rows in st.MarkedDelete are
                // ignored, so a property marked for deletion gets a fresh row instead. If names
                // are duplicated, the first match is used.
                DataRow existing = st.Data.Rows.Cast<DataRow>().FirstOrDefault(r =>
                    r.RowState != DataRowState.Deleted &&
                    !st.MarkedDelete.Contains(r) &&
                    string.Equals((r[nameCol] ?? "").ToString(), prop, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // The value comparison is ordinal, so "Yes" and "yes" differ and trigger an
                    // update.
                    if (string.Equals((existing[valCol] ?? "").ToString(), value, StringComparison.Ordinal))
                        unchanged++;          // already matches: don't touch it (no value change, no modify flag)
                    else
                    {
                        existing[valCol] = value;
                        // If the row is Modified after the set but RowHasRealEdit reports no real
                        // edit, RejectChanges reverts the row's pending changes and it counts as
                        // unchanged.
                        if (existing.RowState == DataRowState.Modified && !RowHasRealEdit(st, existing))
                        {
                            existing.RejectChanges();   // set then reverted to the loaded value
                            unchanged++;
                        }
                        else { lastTouched = existing; updated++; }
                    }
                }
                else
                {
                    // Every column is set to "" first so the new row holds no DBNull, then the
                    // name and value are filled in and the row is added as Added.
                    var newRow = st.Data.NewRow();
                    foreach (DataColumn c in st.Data.Columns) newRow[c] = "";
                    newRow[nameCol] = prop;
                    newRow[valCol] = value;
                    st.Data.Rows.Add(newRow);
                    lastTouched = newRow;
                    added++;
                }
            }

            // The message separates the case where everything already matched from the case where
            // nothing was applicable (all names or values blank).
            if (added == 0 && updated == 0)
            {
                TxtStatus.Text = unchanged > 0
                    ? $"All {unchanged} configured propert(ies) already match EditMSI.json - nothing to change."
                    : "No properties from EditMSI.json were applicable.";
                MstMessage(unchanged > 0
                    ? $"All {unchanged} configured propert(ies) already match EditMSI.json, so nothing was changed."
                    : "No properties from EditMSI.json were applicable.",
                    "Apply Properties", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Show the Property table without validating it on the switch.
            if (!string.Equals(_currentTable, "Property", StringComparison.OrdinalIgnoreCase))
            {
                // The flag covers only the synchronous selection change, so switching to Property
                // skips table validation this once.
                _suppressTableValidation = true;
                LstTables.SelectedItem = "Property";
                _suppressTableValidation = false;
            }
            // Deferred to Background so the grid's ItemsSource reflects the Property table before
            // lastTouched is searched for by reference. A row missing from the view is simply not
            // selected.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Select and scroll to the last row that was added or updated.
                if (lastTouched != null && GridRows.ItemsSource is System.Data.DataView view)
                {
                    foreach (System.Data.DataRowView drv in view)
                    {
                        if (ReferenceEquals(drv.Row, lastTouched))
                        {
                            GridRows.SelectedItem = drv;
                            GridRows.ScrollIntoView(drv);
                            break;
                        }
                    }
                }
                DeferRefreshVisuals();
            }), System.Windows.Threading.DispatcherPriority.Background);

            // Status is staging, not a write: inclusion is confirmed by the next Create MST / Save.
            TxtStatus.Text = $"Apply Properties: {added} added, {updated} updated, {unchanged} unchanged"
                           + (blank > 0 ? $", {blank} skipped (no default)" : "") + " - included in the next Create MST / Save.";
            // The message repeats the counts from the status line and adds the unchanged and
            // skipped lines only when they are non-zero.
            MstMessage($"{added} added, {updated} updated from EditMSI.json (staged)."
                       + (unchanged > 0 ? $"\n{unchanged} already matched." : "")
                       + (blank > 0 ? $"\n{blank} skipped (no default value)." : "")
                       + "\n\nThe change is included in the next Create MST or Save.",
                       "Apply Properties", MessageBoxButton.OK, MessageBoxImage.Information);
        }


        /// <summary>
        /// Opens the EditMSI settings, the same source LoadPropertyConfig reads.
        /// </summary>
        private void BtnMsiSettings_Click(object sender, RoutedEventArgs e)
        {
            // Configure the paths / tables / properties EditMSI uses.
            OpenEditMsiSettings();
        }
    }
}
