/*
 * Provides a find-and-replace dialog over the page's in-memory table data, together with the
 * busy-state toggling and keyboard shortcuts for the table view. OpenFindReplaceDialog builds a
 * modeless window in code and keeps its controls in fields that the Fr* methods read. Search Next
 * flattens the tables into an ordered list of (table, row, column) cells and steps forward from
 * the last hit, wrapping around the end. Replace changes the last hit and then searches again,
 * while Replace All edits every matching cell directly. The last hit is stored in _frTable, _frRow
 * and _frColName, and these are reset each time the dialog opens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>
        /// Enabled states of Save and Create, recorded when busy begins. Before the first busy call
        /// they are null, so the buttons' current state is used instead.
        /// </summary>
        private bool? _saveEnabledBeforeBusy, _createEnabledBeforeBusy;

        /// <summary>
        /// Calls should alternate between true and false. The disabling of Add Row and Delete Row
        /// is not undone here, so leaving busy keeps them disabled.
        /// </summary>
        private void SetTransformBusy(bool busy)
        {
            AppBusy.SetManual("Edit MSI (transform)", busy);
            // The states are recorded only on entering busy. A second true call while already busy
            // would record the already-disabled buttons.
            if (busy) { _saveEnabledBeforeBusy = BtnSaveMsi.IsEnabled; _createEnabledBeforeBusy = BtnCreateMst.IsEnabled; }
            BtnOpenMsi.IsEnabled = !busy;
            BtnViewMst.IsEnabled = !busy;
            // While busy, every button below is disabled. When busy ends, Save and Create go back
            // to the state they had before busy began, unless a transform is being viewed, in which
            // case they are enabled.
            BtnSaveMsi.IsEnabled = !busy && (_viewingTransform || (_saveEnabledBeforeBusy ?? BtnSaveMsi.IsEnabled));
            BtnCreateMst.IsEnabled = !busy && (_viewingTransform || (_createEnabledBeforeBusy ?? BtnCreateMst.IsEnabled));
            BtnAddRow.IsEnabled = !busy && BtnAddRow.IsEnabled;
            BtnDeleteRow.IsEnabled = !busy && BtnDeleteRow.IsEnabled;
            LstTables.IsEnabled = !busy;
            GridRows.IsEnabled = !busy;
            // Setting null removes the override, so each element shows its own cursor again.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        // Build the SQL literal for a cell value. kind: 'i' integer, else string.
        private static string SqlVal(char kind, string v)
        {
            // Example: kind 'i' with " 5 " gives 5, and with "" or "  " gives NULL. Non-blank
            // integer text is inserted unquoted, exactly as trimmed.
            if (kind == 'i')
            {
                return string.IsNullOrWhiteSpace(v) ? "NULL" : v.Trim();
            }
            // Every non-'i' kind is quoted, so this branch never yields NULL, even for empty
            // input.
            return "'" + Esc(v) + "'";
        }

        /// <summary>
        /// Ctrl+F and Ctrl+H work whenever form mode is off. Copy, paste, add and delete need
        /// unlocked editing, a writable grid and no focused TextBox. Each one fires only if its
        /// button is enabled, so the shortcuts follow the same rules as the buttons.
        /// </summary>
        private void TablesViewRoot_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // Ctrl+H opens the dialog in replace mode and Ctrl+F opens it in search-only mode.
            if (ctrl && !_formMode && (e.Key == Key.H || e.Key == Key.F))
            {
                OpenFindReplaceDialog(e.Key == Key.H); e.Handled = true; return;
            }
            if (_formMode || !_editingUnlocked || GridRows.IsReadOnly) return;
            if (Keyboard.FocusedElement is TextBox) return;  // let the inline editor keep these keys
            if (ctrl && e.Key == Key.C)
            {
                if (BtnCopyRow.IsEnabled) { BtnCopyRow_Click(BtnCopyRow, new RoutedEventArgs()); e.Handled = true; }
            }
            else if (ctrl && e.Key == Key.V)
            {
                if (BtnPasteRow.IsEnabled) { BtnPasteRow_Click(BtnPasteRow, new RoutedEventArgs()); e.Handled = true; }
            }
            else if (ctrl && e.Key == Key.N)
            {
                if (BtnAddRow.IsEnabled) { BtnAddRow_Click(BtnAddRow, new RoutedEventArgs()); e.Handled = true; }
            }
            else if (e.Key == Key.Delete && BtnDeleteRow.IsEnabled && GridRows.SelectedItem is DataRowView)
            {
                BtnDeleteRow_Click(BtnDeleteRow, new RoutedEventArgs()); e.Handled = true;
            }
        }

        // ===================== Find / Replace dialog =====================
        private void OpenFindReplaceDialog(bool replaceMode)
        {
            // Only one dialog exists at a time. Asking for the same mode brings the open dialog
            // forward and selects its search text. Asking for the other mode closes it, and its
            // Closed handler clears _replaceWin before a new one is built.
            if (_replaceWin != null)
            {
                if (_frReplaceMode == replaceMode)
                {
                    try { _replaceWin.Activate(); _frFind?.Focus(); _frFind?.SelectAll(); } catch { }
                    return;
                }
                try { _replaceWin.Close(); } catch { }
            }

            _frReplaceMode = replaceMode;
            // Clearing the last-hit position makes the first Search Next start at the first cell.
            _frTable = ""; _frRow = -1; _frColName = "";

            // The button, text box and check box templates are parsed from XAML strings each time
            // the dialog opens.
            var secondaryTpl = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType=\"Button\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
                "<Border x:Name=\"bd\" CornerRadius=\"6\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\"" +
                " BorderThickness=\"{TemplateBinding BorderThickness}\" SnapsToDevicePixels=\"True\"><ContentPresenter HorizontalAlignment=\"Center\"" +
                " VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></Border><ControlTemplate.Triggers>" +
                "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#E8ECF3\"/></Trigger>" +
                "<Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#D5DBE6\"/></Trigger>" +
                "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"bd\" Property=\"Opacity\" Value=\"0.5\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");

            var flatTpl = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType=\"TextBox\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
                "<Border CornerRadius=\"6\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\"" +
                " BorderThickness=\"{TemplateBinding BorderThickness}\" SnapsToDevicePixels=\"True\">" +
                "<ScrollViewer x:Name=\"PART_ContentHost\" Margin=\"6,0\" VerticalAlignment=\"Center\"/></Border></ControlTemplate>");

            var flatCheckTpl = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType=\"CheckBox\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
                "<StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">" +
                "<Border x:Name=\"box\" Width=\"16\" Height=\"16\" CornerRadius=\"4\" BorderBrush=\"#888888\" BorderThickness=\"1\" Background=\"White\"" +
                " VerticalAlignment=\"Center\" SnapsToDevicePixels=\"True\"><TextBlock x:Name=\"chk\" Text=\"&#x2714;\" FontSize=\"11\" Foreground=\"White\"" +
                " HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Visibility=\"Collapsed\"/></Border>" +
                "<ContentPresenter Margin=\"7,0,0,0\" VerticalAlignment=\"Center\"/></StackPanel>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"chk\" Property=\"Visibility\" Value=\"Visible\"/>" +
                "<Setter TargetName=\"box\" Property=\"Background\" Value=\"#2D6CDF\"/><Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"#2D6CDF\"/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>");

            var borderCol = new SolidColorBrush(Color.FromRgb(170,170,170));
            var fillCol = new SolidColorBrush(Color.FromRgb(243,245,249));

            _frFind = new TextBox { Width = 210, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,0,6), Background = Brushes.White, BorderBrush = borderCol, BorderThickness = new Thickness(1), Template = flatTpl };
            // In search-only mode the replace box and replace buttons stay null, and the code
            // below checks for that.
            _frReplace = replaceMode ? new TextBox { Width = 210, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Background = Brushes.White, BorderBrush = borderCol, BorderThickness = new Thickness(1), Template = flatTpl } : null;
            _frWhole = new CheckBox { Content = "Match whole word only", Margin = new Thickness(0,12,0,4), Template = flatCheckTpl };
            _frCase = new CheckBox { Content = "Match case", Margin = new Thickness(0,0,0,4), Template = flatCheckTpl };
            _frCurrentOnly = new CheckBox { Content = "Search in current table only", Margin = new Thickness(0,0,0,2), Template = flatCheckTpl };

            var lblFind = new TextBlock { Text = "Search:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,6) };
            var lblRep = replaceMode ? new TextBlock { Text = "Replace with:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0) } : null;

            // IsDefault makes Enter run Search Next. IsCancel on the Cancel button makes Escape
            // close the window.
            _frNext = new Button { Content = "Search Next", Width = 100, Height = 28, Margin = new Thickness(0,0,0,6), IsDefault = true, Background = fillCol, BorderBrush = borderCol, BorderThickness = new Thickness(1), Template = secondaryTpl, Cursor = Cursors.Hand };
            _frRep = replaceMode ? new Button { Content = "Replace", Width = 100, Height = 28, Margin = new Thickness(0,0,0,6), Background = fillCol, BorderBrush = borderCol, BorderThickness = new Thickness(1), Template = secondaryTpl, Cursor = Cursors.Hand } : null;
            _frRepAll = replaceMode ? new Button { Content = "Replace All", Width = 100, Height = 28, Margin = new Thickness(0,0,0,6), Background = fillCol, BorderBrush = borderCol, BorderThickness = new Thickness(1), Template = secondaryTpl, Cursor = Cursors.Hand } : null;
            var frCancel = new Button { Content = "Cancel", Width = 100, Height = 28, IsCancel = true, Background = fillCol, BorderBrush = borderCol, BorderThickness = new Thickness(1), Template = secondaryTpl, Cursor = Cursors.Hand };

            _frNext.Click += (s,ev) => FrFindNext();
            if (_frRep != null) _frRep.Click += (s,ev) => FrReplace();
            if (_frRepAll != null) _frRepAll.Click += (s,ev) => FrReplaceAll();
            frCancel.Click += (s,ev) => { try { _replaceWin?.Close(); } catch { } };
            // Typing re-evaluates the buttons, so they are enabled only while the search text is
            // non-empty.
            _frFind.TextChanged += (s,ev) => FrUpdateButtons();

            var form = new Grid { Margin = new Thickness(0,0,18,0) };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // fr is the next grid row. AddRow is called before each placement so that a row
            // definition exists for it.
            int fr = 0;
            void AddRow() { form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            AddRow();
            Grid.SetRow(lblFind, fr); Grid.SetColumn(lblFind, 0); form.Children.Add(lblFind);
            Grid.SetRow(_frFind, fr); Grid.SetColumn(_frFind, 1); form.Children.Add(_frFind);
            fr++;
            if (replaceMode && lblRep != null && _frReplace != null)
            {
                AddRow();
                Grid.SetRow(lblRep, fr); Grid.SetColumn(lblRep, 0); form.Children.Add(lblRep);
                Grid.SetRow(_frReplace, fr); Grid.SetColumn(_frReplace, 1); form.Children.Add(_frReplace);
                fr++;
            }
            AddRow(); Grid.SetRow(_frWhole, fr); Grid.SetColumnSpan(_frWhole, 2); form.Children.Add(_frWhole); fr++;
            AddRow(); Grid.SetRow(_frCase, fr); Grid.SetColumnSpan(_frCase, 2); form.Children.Add(_frCase); fr++;
            AddRow(); Grid.SetRow(_frCurrentOnly, fr); Grid.SetColumnSpan(_frCurrentOnly, 2); form.Children.Add(_frCurrentOnly); fr++;

            var btnCol = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Top };
            btnCol.Children.Add(_frNext);
            if (_frRep != null) btnCol.Children.Add(_frRep);
            if (_frRepAll != null) btnCol.Children.Add(_frRepAll);
            btnCol.Children.Add(frCancel);

            var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16) };
            content.Children.Add(form);
            content.Children.Add(btnCol);

            // The window is owned by the page's window and shown modeless with Show, so the grid
            // stays usable while the dialog is open.
            _replaceWin = new Window
            {
                Title = replaceMode ? "Replace" : "Search",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false,
                Content = content
            };
            // Clearing _replaceWin lets the next open build a fresh dialog, and focus goes back to
            // the grid.
            _replaceWin.Closed += (s,ev) => { _replaceWin = null; try { GridRows.Focus(); } catch { } };
            FrUpdateButtons();
            _replaceWin.Show();
            _frFind.Focus();
        }

        private void FrUpdateButtons()
        {
            // Any character counts, including spaces, so whitespace-only text still enables
            // searching.
            bool has = (_frFind?.Text ?? "").Length > 0;
            if (_frNext != null) _frNext.IsEnabled = has;
            if (_frRep != null) _frRep.IsEnabled = has;
            if (_frRepAll != null) _frRepAll.IsEnabled = has;
        }

        /// <summary>
        /// The search text is escaped, so it matches literally. Case is ignored unless Match case
        /// is checked. Whole word adds lookarounds that forbid an ASCII letter, digit or underscore
        /// on either side. Example: with whole word, "Dir" does not match inside "TARGETDIR"
        /// (preceded by T) or "Dir_x", but does match "Dir.1". Empty text returns null and callers
        /// do nothing.
        /// </summary>
        private Regex? FrRegex()
        {
            string find = _frFind?.Text ?? "";
            if (find.Length == 0) return null;
            var opts = RegexOptions.None;
            if (!(_frCase?.IsChecked == true)) opts |= RegexOptions.IgnoreCase;
            string pat = Regex.Escape(find);
            if (_frWhole?.IsChecked == true) pat = @"(?<![A-Za-z0-9_])" + pat + @"(?![A-Za-z0-9_])";
            try { return new Regex(pat, opts); } catch { return null; }
        }

        private static List<string> FrSearchableCols(DataTable dt)
        {
            var cols = new List<string>();
            // Only string or object columns are searched, so typed numeric columns are never
            // matched or replaced.
            foreach (DataColumn c in dt.Columns) if (c.DataType == typeof(string) || c.DataType == typeof(object)) cols.Add(c.ColumnName);
            return cols;
        }

        // Table names to search: only the current table when scoped, otherwise the list's
        // displayed order, then any table not in the list so nothing is skipped.
        private List<string> FrTables()
        {
            var t = new List<string>();
            // In current-table mode the list is empty when no table is selected or the selected
            // name has no data.
            if (_frCurrentOnly?.IsChecked == true) { if (_currentTable.Length > 0 && _tables.ContainsKey(_currentTable)) t.Add(_currentTable); return t; }
            foreach (var it in LstTables.Items)
            {
                // Items that are not strings are skipped.
                string tn = it as string;
                if (tn != null && _tables.ContainsKey(tn) && !t.Contains(tn)) t.Add(tn);
            }
            foreach (var k in _tables.Keys) if (!t.Contains(k)) t.Add(k);
            return t;
        }

        /// <summary>
        /// Cells are ordered by table, then by row index, then by column. Example: one table with 3
        /// rows and 2 searchable columns, plus one with 1 row and 1 column, gives 7 entries. Row
        /// indexes include deleted rows, and the callers skip them.
        /// </summary>
        private List<(string Table, int Row, string Col)> FrAllCells()
        {
            var all = new List<(string, int, string)>();
            foreach (var tn in FrTables())
            {
                if (!_tables.TryGetValue(tn, out var st)) continue;
                var cols = FrSearchableCols(st.Data);
                int rc = st.Data.Rows.Count;
                for (int r = 0; r < rc; r++)
                    foreach (string cn in cols) all.Add((tn, r, cn));
            }
            return all;
        }

        private void FrFindNext()
        {
            var rx = FrRegex(); if (rx == null) return;
            var cells = FrAllCells();
            if (cells.Count == 0){ FrInfo("Nothing to search."); return; }
            // If the last hit is not in the list (just reset, or its table is now out of scope),
            // cur stays -1 and scanning starts at index 0.
            int cur = -1;
            for (int i = 0; i < cells.Count; i++)
                if (cells[i].Row == _frRow && cells[i].Col == _frColName && string.Equals(cells[i].Table, _frTable, StringComparison.OrdinalIgnoreCase)) { cur = i; break; }
            for (int step = 1; step <= cells.Count; step++)
            {
                // Steps 1 through Count visit every cell once, and the current cell comes last, so
                // a lone match is found again. Example: with 7 cells and cur=5 the order is
                // 6,0,1,2,3,4,5, and with cur=-1 it is 0 through 6.
                int idx = (((cur < 0 ? -1 : cur) + step) % cells.Count); if (idx < 0) idx += cells.Count;
                var c = cells[idx];
                // Coordinates can be stale if rows or tables changed since the list was built, so
                // missing rows are skipped.
                if (!_tables.TryGetValue(c.Table, out var st) || c.Row >= st.Data.Rows.Count) continue;
                var dr = st.Data.Rows[c.Row];
                if (dr.RowState == DataRowState.Deleted || !st.Data.Columns.Contains(c.Col)) continue;
                string v = Cv(dr[c.Col]);
                // Empty values never count as matches. The position is stored before navigating,
                // so the next search continues after this cell.
                if (v.Length > 0 && rx.IsMatch(v)) { _frTable = c.Table; _frRow = c.Row; _frColName = c.Col; FrNavigate(c.Table, c.Row, c.Col); return; }
            }
            // Reached only when no cell in the whole cycle matched.
            FrInfo("Cannot find \"" + (_frFind?.Text) + "\".");
        }

        /// <summary>
        /// Edits only the last found cell, and only if it still matches, then moves on to the next
        /// hit. With no stored hit it just searches. Every occurrence inside that one cell is
        /// replaced.
        /// </summary>
        private void FrReplace()
        {
            var rx = FrRegex(); if (rx == null) return;
            if (_frTable.Length > 0 && _frRow >= 0 && _frColName.Length > 0 && _tables.TryGetValue(_frTable, out var st) && _frRow < st.Data.Rows.Count && st.Data.Columns.Contains(_frColName))
            {
                var dr = st.Data.Rows[_frRow];
                if (dr.RowState != DataRowState.Deleted)
                {
                    string v = Cv(dr[_frColName]);
                    if (rx.IsMatch(v))
                    {
                        string repl = _frReplace?.Text ?? "";
                        // Using a match evaluator inserts the replacement text literally, so
                        // sequences like $1 are not treated as group references.
                        string nv = rx.Replace(v, m => repl);
                        // A rejected assignment is ignored, and the edit count and refresh still
                        // run once the new text differs.
                        if (nv != v) { try { dr[_frColName] = nv; } catch { } UpdateEditCount(); DeferRefreshVisuals(); }
                    }
                }
            }
            FrFindNext();
        }

        /// <summary>
        /// Walks each table's rows directly instead of the flattened cell list and leaves the
        /// last-hit position unchanged. Occurrences are counted before replacing, so finding "a" in
        /// "banana" adds 3. A cell counts toward the total only if its assignment succeeds. The
        /// edit count and refresh run even when nothing changed.
        /// </summary>
        private void FrReplaceAll()
        {
            var rx = FrRegex(); if (rx == null) return;
            string repl = _frReplace?.Text ?? "";
            int total = 0;
            foreach (var tn in FrTables())
            {
                if (!_tables.TryGetValue(tn, out var st)) continue;
                var cols = FrSearchableCols(st.Data);
                foreach (DataRow dr in st.Data.Rows)
                {
                    if (dr.RowState == DataRowState.Deleted) continue;
                    foreach (string cn in cols)
                    {
                        string v = Cv(dr[cn]);
                        if (v.Length == 0) continue;
                        int n = rx.Matches(v).Count; if (n == 0) continue;
                        string nv = rx.Replace(v, m => repl);
                        if (nv != v) { try { dr[cn] = nv; total += n; } catch { } }
                    }
                }
            }
            UpdateEditCount();
            DeferRefreshVisuals();
            FrInfo(total == 0 ? "Nothing to replace." : "Replaced " + total.ToString() + " occurrence(s).");
        }

        /// <summary>
        /// Switches the table list to the hit's table with validation suppressed, then finds the
        /// view row that wraps the same DataRow object. It selects that row, scrolls to it and
        /// makes the named column the current cell. It relies on the grid's ItemsSource at that
        /// moment, and any exception leaves the selection as it was.
        /// </summary>
        private void FrNavigate(string table, int rowIdx, string col)
        {
            try
            {
                if (!string.Equals(_currentTable, table, StringComparison.OrdinalIgnoreCase))
                {
                    _suppressTableValidation = true;
                    LstTables.SelectedItem = table;
                    _suppressTableValidation = false;
                }
                if (!_tables.TryGetValue(table, out var st)) return;
                if (rowIdx < 0 || rowIdx >= st.Data.Rows.Count) return;
                var dr = st.Data.Rows[rowIdx];
                if (GridRows.ItemsSource is DataView dv)
                {
                    foreach (DataRowView drv in dv)
                        if (ReferenceEquals(drv.Row, dr))
                        {
                            GridRows.SelectedItem = drv;
                            GridRows.ScrollIntoView(drv);
                            // The column is found by comparing the header's text with the column
                            // name, case-sensitively.
                            var gc = GridRows.Columns.FirstOrDefault(cc => string.Equals(Cv(cc.Header), col, StringComparison.Ordinal));
                            if (gc != null) GridRows.CurrentCell = new DataGridCellInfo(drv, gc);
                            break;
                        }
                }
            }
            catch { }
        }

        /// <summary>
        /// The message is owned by the dialog when it is open and by the page's window otherwise,
        /// so it appears over whichever window is in use.
        /// </summary>
        private void FrInfo(string msg) { try { MessageBox.Show(_replaceWin ?? Window.GetWindow(this), msg, "Replace", MessageBoxButton.OK, MessageBoxImage.Information); } catch { } }

        // null-safe ToString(): returns "" for null/DBNull instead of throwing.
        private static string Cv(object? o) => o == null || o is System.DBNull ? "" : (o.ToString() ?? "");
    }
}
