/*
 * Renders a report table into a shared panel of text cells, runs a highlighting search across
 * those cells, maps install states to labels and brushes, exports the device and user reports as
 * an .xlsx workbook, and adds group rows to assignment lists. DisplayReport registers every data
 * cell in _reportCells and keeps its raw value in Tag. ApplyReportSearch reads those tags,
 * rebuilds each cell's inlines, refills _searchMatches and resets _searchIdx, which the navigation
 * handlers then cycle. Export reuses the cached _deviceReport and _userReport or fetches them,
 * then hands both tables to WriteXlsx, which writes the workbook parts straight into a zip
 * archive.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage
    {
        // ── Report panel search + export ───────────────────────────────────────

        /// <summary>Fill the shared panel with a report and prep search.</summary>
        private void DisplayReport(IntuneAppItem app, ReportTable t)
        {
            // The panel, the cell list and the match state are reset together, so that cells from
            // a previous report are never searched or highlighted again.
            ReportRowsPanel.Children.Clear();
            _reportCells.Clear();
            _searchMatches.Clear();
            _searchIdx = -1;

            // The version is appended only when it is not blank, so "1.2" becomes " v1.2" and an
            // empty version adds nothing.
            string ver = string.IsNullOrWhiteSpace(app.Version) ? "" : " v" + app.Version;
            TxtReportSummary.Visibility = Visibility.Visible;
            // Produces text like "Device install status  -  App v1.2   |   3 rows", and uses the
            // singular "row" only when the count is exactly 1.
            TxtReportSummary.Text = $"{t.Title}  -  {app.Name}{ver}   |   {t.Rows.Count} {(t.Rows.Count == 1 ? "row" : "rows")}";

            // Header row
            var header = new Border
            {
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1), CornerRadius = new System.Windows.CornerRadius(6, 6, 0, 0),
            };
            header.SetResourceReference(Border.BackgroundProperty, "FooterBgBrush");
            header.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");
            // The header and each data row are built by BuildCols from the same column list, so
            // header cells and data cells share the same column layout.
            var hGrid = BuildCols(t.Columns);
            hGrid.Margin = new System.Windows.Thickness(12, 6, 12, 6);
            for (int i = 0; i < t.Columns.Count; i++)
            {
                // Header TextBlocks are never added to _reportCells, so the search never
                // highlights column titles.
                var tb = new TextBlock { Text = t.Columns[i], FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold,
                                          TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                System.Windows.Controls.Grid.SetColumn(tb, i);
                hGrid.Children.Add(tb);
            }
            header.Child = hGrid;
            ReportRowsPanel.Children.Add(header);

            // With no rows, only the header and a notice are shown, but the search is still
            // reapplied so the match list and the counter reflect the empty report.
            if (t.Rows.Count == 0)
            {
                var empty = new TextBlock { Text = "No records found for this app.", FontSize = 11, Margin = new System.Windows.Thickness(12, 10, 12, 10) };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                ReportRowsPanel.Children.Add(empty);
                ApplyReportSearch();
                AppendLog($"Report loaded: 0 records for {app.Name}.");
                return;
            }

            // IndexOf is an exact match; with no "Status" column it yields -1, no index equals it,
            // and no cell gets status colouring.
            int statusCol = t.Columns.IndexOf("Status");
            foreach (var r in t.Rows)
            {
                var rowBorder = new Border { BorderThickness = new System.Windows.Thickness(0, 0, 0, 1) };
                rowBorder.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");
                var rGrid = BuildCols(t.Columns);
                rGrid.Margin = new System.Windows.Thickness(12, 6, 12, 6);
                // The loop is bounded by both the column count and the row length, so a short row
                // leaves its trailing columns empty and extra values are not displayed.
                for (int i = 0; i < t.Columns.Count && i < r.Count; i++)
                {
                    // Blank values are shown as "-", and because Tag holds this same value, a
                    // search for "-" matches those placeholder cells.
                    string val = string.IsNullOrWhiteSpace(r[i]) ? "-" : r[i];
                    var tb = new TextBlock
                    {
                        Text = val, FontSize = 11,
                        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    };
                    tb.Tag = val;                       // raw text, for search
                    _reportCells.Add(tb);
                    if (i == statusCol)
                    {
                        // The brush is chosen from the raw value r[i], not the displayed "-", so a
                        // blank status falls through to the fallback brush.
                        tb.Foreground = StatusBrush(r[i]);
                        tb.FontWeight = System.Windows.FontWeights.SemiBold;
                    }
                    else tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    System.Windows.Controls.Grid.SetColumn(tb, i);
                    rGrid.Children.Add(tb);
                }
                rowBorder.Child = rGrid;
                ReportRowsPanel.Children.Add(rowBorder);
            }

            // Reapplying the search after building means a query already typed in the box is
            // applied to the new report at once.
            ApplyReportSearch();
            AppendLog($"Report loaded: {t.Rows.Count} records for {app.Name}.");
        }

        // ---- search (highlight across cells) ----
        private void TxtReportSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guards against the hint element not yet being assigned; the hint shows only while
            // the search box is empty.
            if (TxtReportSearchHint != null)
                TxtReportSearchHint.Visibility = string.IsNullOrEmpty(TxtReportSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplyReportSearch();
        }

        // Keyboard search: Enter = next match, Shift+Enter = previous match.
        private void TxtReportSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Modifiers is a bit mask, so Shift is detected even when other modifier keys are
                // held down as well.
                bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
                ReportSearchNav(shift ? -1 : 1);
                // Marking the event handled keeps Enter from being processed further once it has
                // been used for navigation.
                e.Handled = true;
            }
        }

        private void BtnReportSearchPrev_Click(object sender, System.Windows.RoutedEventArgs e) => ReportSearchNav(-1);
        private void BtnReportSearchNext_Click(object sender, System.Windows.RoutedEventArgs e) => ReportSearchNav(+1);

        private void ApplyReportSearch()
        {
            // Each call rebuilds every match from scratch, so any Run or index saved from an
            // earlier call is no longer valid afterwards.
            _searchMatches.Clear();
            _searchIdx = -1;
            string q = TxtReportSearch?.Text ?? "";
            var cmp = System.StringComparison.OrdinalIgnoreCase;
            foreach (var cell in _reportCells)
            {
                // Tag holds the original text, because Text and Inlines are rewritten on every
                // search and cannot serve as the source.
                string raw = cell.Tag as string ?? "";
                cell.Inlines.Clear();
                // An empty query restores the plain text and records no matches.
                if (string.IsNullOrEmpty(q)) { cell.Text = raw; continue; }
                int pos = 0;
                while (true)
                {
                    // Example: raw "Failed install", q "LL": the match is at 12, giving the Runs
                    // "Failed insta" and a highlighted "ll", and pos becomes 14; the next IndexOf
                    // returns -1 and nothing remains to append. Matches never overlap because pos
                    // jumps past each one, and highlighted text keeps the cell's own casing.
                    int idx = raw.IndexOf(q, pos, cmp);
                    if (idx < 0) { if (pos < raw.Length) cell.Inlines.Add(new System.Windows.Documents.Run(raw.Substring(pos))); break; }
                    if (idx > pos) cell.Inlines.Add(new System.Windows.Documents.Run(raw.Substring(pos, idx - pos)));
                    var hl = new System.Windows.Documents.Run(raw.Substring(idx, q.Length)) { Background = ReportHlBrush, Foreground = ReportHlFg };
                    cell.Inlines.Add(hl);
                    _searchMatches.Add((cell, hl));
                    pos = idx + q.Length;
                }
            }
            // When there is any match, the first one becomes current, is emphasized and is
            // scrolled into view.
            if (_searchMatches.Count > 0) { _searchIdx = 0; EmphasizeCurrentMatch(true); }
            UpdateSearchCount();
        }

        private void EmphasizeCurrentMatch(bool scroll)
        {
            // Every match is recoloured on each call, so the previously current match goes back to
            // the normal highlight brush.
            for (int i = 0; i < _searchMatches.Count; i++)
                _searchMatches[i].run.Background = i == _searchIdx ? ReportHlCurrentBrush : ReportHlBrush;
            if (scroll && _searchIdx >= 0 && _searchIdx < _searchMatches.Count)
                _searchMatches[_searchIdx].cell.BringIntoView();
        }

        private void ReportSearchNav(int dir)
        {
            if (_searchMatches.Count == 0) return;
            // Wraps around in both directions; with 5 matches, index 0 and dir -1 gives (0 - 1 +
            // 5) % 5 = 4, and index 4 and dir +1 gives 0. Adding Count keeps the left operand
            // non-negative, since C# % keeps the sign of the dividend.
            _searchIdx = (_searchIdx + dir + _searchMatches.Count) % _searchMatches.Count;
            EmphasizeCurrentMatch(true);
            UpdateSearchCount();
        }

        private void UpdateSearchCount()
        {
            if (TxtReportSearchCount == null) return;
            // The counter is empty when there is no query, "0/0" when a query has no hits, and
            // otherwise 1-based, for example "2/5".
            if (string.IsNullOrEmpty(TxtReportSearch?.Text)) { TxtReportSearchCount.Text = ""; return; }
            TxtReportSearchCount.Text = _searchMatches.Count == 0 ? "0/0" : $"{_searchIdx + 1}/{_searchMatches.Count}";
        }

        // ---- status helpers ----
        private static string NormState(string? s)
        {
            // Removes all whitespace and lowercases the rest, so "Not Installed" becomes
            // "notinstalled" and " Pending Install" becomes "pendinginstall".
            var chars = (s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray();
            return new string(chars).ToLowerInvariant();
        }

        /// <summary>
        /// Accepts state names or the numeric codes "1" to "6"; an unrecognised non-blank value is
        /// returned as the original string, not in its normalized form.
        /// </summary>
        private static string StatusText(string? s) => NormState(s) switch
        {
            "installed" or "1"              => "Installed",
            "failed" or "2"                 => "Failed",
            "notinstalled" or "3"           => "Not installed",
            "uninstallfailed" or "4"        => "Uninstall failed",
            "pending" or "pendinginstall" or "5" => "Pending",
            "notapplicable" or "6"          => "Not applicable",
            "unknown" or ""                 => "Unknown",
            _ => string.IsNullOrWhiteSpace(s) ? "Unknown" : s!
        };

        /// <summary>
        /// A new brush is made on each call: one for installed, one shared by failed and uninstall
        /// failed, one for pending, and a fallback for every other state, including not installed,
        /// not applicable, unknown and blank.
        /// </summary>
        private System.Windows.Media.Brush StatusBrush(string? s) => NormState(s) switch
        {
            "installed" or "1"              => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E,0xA0,0x43)),
            "failed" or "uninstallfailed" or "2" or "4" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5,0x35,0x35)),
            "pending" or "pendinginstall" or "5" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6,0x51,0x00)),
            _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x80,0x80,0x80)),
        };

        /// <summary>Export the report as a REAL .xlsx workbook (device report + user report as two sheets).
        /// Built in-code (OpenXML) — no Excel/Office or third-party library required.</summary>
        private async void BtnExportReport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // _reportApp is null until a report has been loaded, so there is no app to export for.
            if (_reportApp == null)
            {
                ShowThemedMessage("Nothing to export", "⚠", "amber",
                    "Load a report first (Device install status or User install status), then export.");
                return;
            }
            string baseName = _reportApp.Name ?? "install_status";
            // Each character that is invalid in a file name becomes '_', so "App: X" becomes "App_
            // X".
            foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export report",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = baseName + "_InstallStatus.xlsx",
                DefaultExt = ".xlsx",
            };
            // ShowDialog returns a bool?, so cancelling or closing the dialog (false or null)
            // exits before any fetching is done.
            if (dlg.ShowDialog() != true) return;
            // The button stays disabled while the awaits run, so it cannot be clicked again
            // mid-export; the finally block re-enables it even when the export fails.
            if (sender is System.Windows.Controls.Button b) b.IsEnabled = false;
            try
            {
                AppendLog("Preparing export (device + user)...");
                // Cached tables are used first; fetched tables that are not null are cached so a
                // later export can reuse them.
                var dev = _deviceReport ?? await FetchDeviceReportAsync(_reportApp);
                var usr = _userReport ?? await FetchUserReportAsync(_reportApp);
                if (dev != null) _deviceReport = dev;
                if (usr != null) _userReport = usr;
                // When a fetch yields null, an empty table with only a header row is used instead,
                // so the workbook always has both sheets.
                if (dev == null)
                {
                    dev = new ReportTable { Title = "Device install status" };
                    dev.Columns.AddRange(new[] { "User", "Device", "App Name", "Version", "Status", "Detail" });
                }
                if (usr == null)
                {
                    usr = new ReportTable { Title = "User install status" };
                    usr.Columns.AddRange(new[] { "User name", "User", "App Name", "Version", "Installed", "Failed", "Pending", "Not installed" });
                }

                // Sheet names come from the tuple titles, not from table.Title.
                WriteXlsx(dlg.FileName, ("Device install status", dev), ("User install status", usr));

                AppendLog("Report exported to: " + dlg.FileName);
                ShowThemedMessage("Exported", "✅", "blue", "Report saved to:\n" + dlg.FileName);
            }
            catch (System.Exception ex)
            {
                // Any exception from fetching or writing ends up here and is shown to the user
                // instead of being rethrown.
                ShowThemedMessage("Export failed", "⛔", "red", "Could not save the file:\n" + ex.Message);
            }
            finally
            {
                if (sender is System.Windows.Controls.Button b2) b2.IsEnabled = true;
            }
        }

        // ---------------- Minimal .xlsx writer (no external libraries) ----------------
        private static void WriteXlsx(string path, params (string Title, ReportTable Table)[] sheets)
        {
            // FileMode.Create overwrites an existing file; the using declarations dispose the zip
            // before the stream, which writes the archive directory before the file closes.
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Create);
            using var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create);

            // Each entry stream is written and disposed before the next CreateEntry, because a zip
            // archive in Create mode allows only one open entry at a time. UTF-8 without a BOM
            // matches the encoding declared in each XML header.
            void Put(string entry, string content)
            {
                using var w = new System.IO.StreamWriter(zip.CreateEntry(entry).Open(), new System.Text.UTF8Encoding(false));
                w.Write(content);
            }

            // [Content_Types].xml
            var ct = new System.Text.StringBuilder();
            // The content types list the rels and xml defaults, the workbook, and one override per
            // sheet, and these must match the part names written below.
            ct.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            ct.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
            ct.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
            ct.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
            ct.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            for (int i = 0; i < sheets.Length; i++)
                ct.Append($"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            ct.Append("</Types>");
            Put("[Content_Types].xml", ct.ToString());

            // _rels/.rels
            Put("_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                "</Relationships>");

            // xl/workbook.xml
            var wb = new System.Text.StringBuilder();
            wb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            wb.Append("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
            // Sheet i gets sheetId i+1 and r:id "rId{i+1}", which must match the relationship ids
            // in workbook.xml.rels and the part name sheet{i+1}.xml.
            for (int i = 0; i < sheets.Length; i++)
                wb.Append($"<sheet name=\"{XmlEsc(SheetName(sheets[i].Title))}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
            wb.Append("</sheets></workbook>");
            Put("xl/workbook.xml", wb.ToString());

            // xl/_rels/workbook.xml.rels
            var rels = new System.Text.StringBuilder();
            rels.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            rels.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            // Each relationship target is relative to the xl folder, pointing rId{i+1} at
            // worksheets/sheet{i+1}.xml.
            for (int i = 0; i < sheets.Length; i++)
                rels.Append($"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>");
            rels.Append("</Relationships>");
            Put("xl/_rels/workbook.xml.rels", rels.ToString());

            // worksheets
            for (int si = 0; si < sheets.Length; si++)
            {
                var (title, table) = sheets[si];
                var sb = new System.Text.StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                sb.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                // Row numbers are 1-based, so the header is row 1 and data starts at row 2.
                int row = 1;
                sb.Append($"<row r=\"{row}\">");                            // header
                for (int c = 0; c < table.Columns.Count; c++) Cell(sb, c, row, table.Columns[c]);
                sb.Append("</row>");
                foreach (var rw in table.Rows)
                {
                    row++;
                    sb.Append($"<row r=\"{row}\">");
                    // Data cells follow rw.Count rather than the column count, so a longer row
                    // writes cells past the last header column.
                    for (int c = 0; c < rw.Count; c++) Cell(sb, c, row, rw[c]);
                    sb.Append("</row>");
                }
                sb.Append("</sheetData></worksheet>");
                Put($"xl/worksheets/sheet{si + 1}.xml", sb.ToString());
            }
        }

        // Cells are left unstyled (no per-cell fills).
        private static void Cell(System.Text.StringBuilder sb, int col, int row, string val)
        {
            // Inline strings avoid the need for a shared strings part, so every value, numbers
            // included, is stored as text; xml:space="preserve" keeps leading and trailing spaces.
            sb.Append($"<c r=\"{ColRef(col)}{row}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{XmlEsc(val ?? "")}</t></is></c>");
        }

        private static string ColRef(int col)
        {
            // Converts a 0-based index to letters in bijective base 26: 0 is "A", 25 is "Z" and 26
            // is "AA". For 27, col becomes 28, m = 1 gives 'B', col becomes 1, m = 0 gives 'A',
            // and the result is "AB".
            string s = ""; col++;
            while (col > 0) { int m = (col - 1) % 26; s = (char)('A' + m) + s; col = (col - 1) / 26; }
            return s;
        }

        /// <summary>
        /// Ampersands are escaped first, so the entities added by the later replacements are not
        /// escaped a second time.
        /// </summary>
        private static string XmlEsc(string v) => (v ?? "")
            .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        private static string SheetName(string n)
        {
            // Characters that sheet names cannot contain become spaces, the name is cut to 31
            // characters, and an empty result falls back to "Sheet"; "Device install status" has
            // 21 characters and stays as it is.
            n = (n ?? "Sheet").Trim();
            foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' }) n = n.Replace(c, ' ');
            if (n.Length > 31) n = n.Substring(0, 31);
            return string.IsNullOrEmpty(n) ? "Sheet" : n;
        }

        private void AddAssignmentRow(StackPanel targetList, string assignType, bool fullCols, string? fixedName = null)
        {
            // fixedName set => use it as the group name. null => ask user for a group name.
            string groupName = fixedName
                            ?? Microsoft.VisualBasic.Interaction.InputBox(
                                "Enter the Entra ID group name:", $"Add {assignType} Group", "");
            // A blank name, including the empty result of a cancelled input box, adds nothing.
            if (string.IsNullOrWhiteSpace(groupName)) return;

            // Duplicate check: same group already listed under this assignment type
            bool duplicate = targetList.Children
                .OfType<Grid>()
                .Any(g => g.Children.OfType<StackPanel>()
                    .Any(sp => Grid.GetColumn(sp) == 0 &&
                               sp.Children.OfType<TextBlock>().Skip(1).FirstOrDefault()?.Text?.Trim()
                                   .Equals(groupName, StringComparison.OrdinalIgnoreCase) == true));
            // The duplicate check reads the second TextBlock of each row's column-0 StackPanel,
            // because the first one is the icon, and compares it trimmed and case-insensitively
            // with the new name.
            if (duplicate) return;

            // Remove placeholder
            var placeholder = targetList.Children.OfType<TextBlock>().FirstOrDefault();
            // Rows are Grids, so the first direct TextBlock child can only be the placeholder.
            if (placeholder != null) targetList.Children.Remove(placeholder);

            var row = new Grid { Margin = new System.Windows.Thickness(8, 5, 8, 5) };

            // The full layout has seven columns: name, mode, toast, start, deadline, display and
            // delete; the short layout keeps only name, mode and delete.
            if (fullCols)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(80) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(160) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(130) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(130) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(120) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(24) }); // delete

                var namePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                namePanel.Children.Add(new TextBlock { Text = "👥", FontSize = 11, Margin = new System.Windows.Thickness(0,0,6,0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                var nameTb = new TextBlock { Text = groupName, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                             TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
                nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                namePanel.Children.Add(nameTb);

                // Every combo starts at its first option.
                var modeBox   = MakeSmallCombo(new[] { "Included", "Excluded" }, 0);
                var toastBox  = MakeSmallCombo(new[] { "Show all toast notifications", "Show toast notifications for computer restarts", "Hide all toast notifications" }, 0);
                var startBox  = MakeSmallCombo(new[] { "As soon as possible", "Specific date/time" }, 0);
                var deadBox   = MakeSmallCombo(new[] { "As soon as possible", "Specific date/time" }, 0);
                var displayBox= MakeSmallCombo(new[] { "Background", "Foreground" }, 0);

                Grid.SetColumn(namePanel, 0);
                Grid.SetColumn(modeBox,   1);
                Grid.SetColumn(toastBox,  2);
                Grid.SetColumn(startBox,  3);
                Grid.SetColumn(deadBox,   4);
                Grid.SetColumn(displayBox,5);

                // Deleting the last row puts the "No groups added." placeholder back, so the list
                // is never left empty; either way an auto-save is requested.
                var deleteBtn = MakeDeleteButton(() => { targetList.Children.Remove(row); if (targetList.Children.Count == 0) targetList.Children.Add(MakePlaceholder("No groups added.")); RequestAutoSave(); });
                Grid.SetColumn(deleteBtn, 6);
                row.Children.Add(namePanel); row.Children.Add(modeBox); row.Children.Add(toastBox);
                row.Children.Add(startBox); row.Children.Add(deadBox); row.Children.Add(displayBox); row.Children.Add(deleteBtn);
            }
            else
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(80) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(24) });

                var namePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                namePanel.Children.Add(new TextBlock { Text = "👥", FontSize = 11, Margin = new System.Windows.Thickness(0,0,6,0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                var nameTb = new TextBlock { Text = groupName, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                             TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
                nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                namePanel.Children.Add(nameTb);

                var modeBox = MakeSmallCombo(new[] { "Included", "Excluded" }, 0);

                Grid.SetColumn(namePanel, 0);
                Grid.SetColumn(modeBox,   1);

                var deleteBtn = MakeDeleteButton(() => { targetList.Children.Remove(row); if (targetList.Children.Count == 0) targetList.Children.Add(MakePlaceholder("No groups added.")); RequestAutoSave(); });
                Grid.SetColumn(deleteBtn, 2);
                row.Children.Add(namePanel); row.Children.Add(modeBox); row.Children.Add(deleteBtn);
            }

            targetList.Children.Add(row);
            // Adding a row also requests an auto-save, just as deleting one does.
            RequestAutoSave();
        }

        private static ComboBox MakeSmallCombo(string[] items, int selectedIndex)
        {
            // TryFindResource returns null when the style is missing, and the combo then keeps its
            // default look.
            var cb = new ComboBox
            {
                Height   = 22, FontSize = 10,
                Margin   = new System.Windows.Thickness(0, 0, 4, 0),
                Style    = (System.Windows.Style)System.Windows.Application.Current.TryFindResource("ModernComboBoxStyle"),
            };
            foreach (var item in items)
                cb.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = item });
            cb.SelectedIndex = selectedIndex;
            return cb;
        }


    }
}
