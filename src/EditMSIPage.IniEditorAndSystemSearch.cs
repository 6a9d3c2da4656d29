/*
 * Edits two groups of installer-table rows from tree views: INI entries kept in the IniFile and
 * RemoveIniFile tables, and system searches assembled from AppSearch, a locator table, Signature
 * and CCPSearch rows that share one Signature value. Each tree item holds references to its
 * DataRows, so edits write straight into the cached tables. After each change UpdateEditCount runs
 * and the tree is rebuilt from the tables, and then the edited item is selected again by name. The
 * INI editor moves a row between IniFile and RemoveIniFile when its action switches between
 * writing and removing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>
        /// Renames the selected file, section or key by overwriting one column in every row under
        /// the selected node. The tree is then rebuilt and the new name is selected.
        /// </summary>
        private void IniRename_Click(object sender, RoutedEventArgs e)
        {
            var it = IniTree?.SelectedItem as IniItem;
            if (it == null || it.Level == IniLevel.Root) return;

            // The IniFile table state is only checked for existence here. It is passed to
            // ShowIniForm afterwards so the tree can be rebuilt.
            var st = _iniSt ?? EnsureTableCached("IniFile");
            if (st == null) return;

            // Each level keeps its name in a different column.
            var (label, cur, col) = it.Level switch
            {
                IniLevel.File    => ("File name", it.FileName, "FileName"),
                IniLevel.Section => ("Section",   it.Section,  "Section"),
                _                => ("Key",        it.Name,     "Key"),
            };

            var val = PromptText("Rename", label, cur);
            // Cancelling the prompt or entering only whitespace leaves everything unchanged. A
            // name equal to the current one after trimming is also a no-op.
            if (string.IsNullOrWhiteSpace(val)) return;
            var newName = val.Trim();
            if (newName == cur) return;

            // Two keys with one name would both write a line.
            // Sections are allowed to repeat.
            if (it.Level == IniLevel.Entry
                && IniNamesInUse("Key", it.FileName, it.Section)
                       .Contains(newName)
                && !string.Equals(newName, cur, StringComparison.OrdinalIgnoreCase))
            {
                MstMessage(
                    $"[{it.Section}] already has a key called “{newName}” in {it.FileName}. "
                    + "Two entries for one key write the same line twice.",
                    "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // For a file or section node this returns several rows, and all of them get the new
            // name. Rows whose table lacks the column are skipped.
            var rows = IniRowsFor(it);
            if (rows.Count == 0) return;
            foreach (var row in rows)
                if (row.Table.Columns.Contains(col))
                    row[col] = newName;
            UpdateEditCount();
            ShowIniForm(st);
            // This runs after ShowIniForm so the search walks the rebuilt tree. For file or
            // section renames the key is "", so the matching nodes are only expanded.
            SelectIniEntry(
                it.Level == IniLevel.File ? newName : it.FileName,
                it.Level == IniLevel.Section ? newName : it.Section,
                it.Level == IniLevel.Entry ? newName : "");
        }

        /// <summary>
        /// Deletes every row under the selected node after a Yes/No confirmation. No rows means no
        /// prompt and no change.
        /// </summary>
        private void IniDelete_Click(object sender, RoutedEventArgs e)
        {
            var it = IniTree?.SelectedItem as IniItem;
            if (it == null || it.Level == IniLevel.Root) return;

            var st = _iniSt ?? EnsureTableCached("IniFile");
            if (st == null) return;

            var rows = IniRowsFor(it);
            if (rows.Count == 0) return;

            var what = it.Level switch
            {
                IniLevel.File    => $"INI file “{it.Name}”",
                IniLevel.Section => $"section “{it.Section}”",
                _                => $"INI entry “{it.Name}”",
            };
            // A single entry, or a node with one row, gets a short question. A section with 3 rows
            // reads "Delete section “X” and the 3 entries in it?".
            if (MstMessage(
                    it.Level == IniLevel.Entry || rows.Count == 1
                        ? $"Delete {what}?"
                        : $"Delete {what} and the {rows.Count} entries in it?",
                    "Delete", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Rows that are already deleted or detached are skipped, because calling Delete twice
            // on one DataRow throws.
            foreach (var row in rows)
                if (row.RowState != DataRowState.Deleted
                    && row.RowState != DataRowState.Detached)
                    row.Delete();
            UpdateEditCount();
            ShowIniForm(st);
        }

        /// <summary>
        /// Walks root, then file, then section, then entry, comparing names case-insensitively.
        /// Every matching file and section on the way is expanded, even if no entry matches. The
        /// walk stops at the first matching entry.
        /// </summary>
        private void SelectIniEntry(string fileName, string section, string key)
        {
            var roots = IniTree?.ItemsSource as System.Collections.IEnumerable;
            if (roots == null) return;
            foreach (var r in roots)
            {
                if (r is not IniItem root) continue;
                foreach (var f in root.Children)
                {
                    if (!string.Equals(f.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    f.IsExpanded = true;
                    foreach (var s in f.Children)
                    {
                        if (!string.Equals(s.Section, section, StringComparison.OrdinalIgnoreCase))
                            continue;
                        s.IsExpanded = true;
                        foreach (var en in s.Children)
                            if (string.Equals(en.Name, key, StringComparison.OrdinalIgnoreCase))
                            {
                                en.IsSelected = true;
                                return;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a two-column form for one INI row in IniEditorHost. Its text boxes and combo
        /// boxes write back to the row on every change and refresh a one-line preview.
        /// </summary>
        private void ShowIniEditor(IniItem item)
        {
            if (IniEditorHost == null || item.Row == null) return;

            // While this flag is true, IniField_Changed ignores events. It is cleared only after
            // the grid is in place, so building the controls never writes to the row.
            _iniEditorLoading = true;
            var d = ReadIniRow(item.Row, item.InRemoveTable);

            // Theme brushes come from application resources. Hard-coded colours are used when a
            // resource is missing.
            var bg   = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            var brd  = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            var lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var fg   = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            // Labels get a fixed 112-pixel column and fields take the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int r = 0;

            var (fileCell, fileB) = MakeRoundedField(d.FileName, bg, brd, fg,
                false, null, "📁", "Browse");
            AddRow(grid, ref r, "File name", fileCell);

            var dirBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                IsEditable = true, Background = bg, Foreground = fg, BorderBrush = brd,
                Text = d.DirProperty,
            };
            // Only the first item of each PackageDirs tuple is listed. Because the box is
            // editable, any other directory property can be typed.
            foreach (var dp in PackageDirs())
                dirBox.Items.Add(dp.Item1);
            dirBox.ToolTip =
                "Directory the file lives in. Blank puts it in the Windows folder.";
            AddRow(grid, ref r, "In directory", RoundWrapControl(
                dirBox, bg, brd));

            var (secCell, secB) = MakeRoundedField(d.Section, bg, brd, fg,
                false, null, "📁", "Browse");
            AddRow(grid, ref r, "Section", secCell);

            var (keyCell, keyB) = MakeRoundedField(d.Name, bg, brd, fg,
                false, null, "📁", "Browse");
            AddRow(grid, ref r, "Key", keyCell);

            var (valCell, valB) = MakeRoundedField(d.Value, bg, brd, fg,
                true, null, "📁", "Browse");
            AddRow(grid, ref r, "Value", valCell);

            var actBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = bg, Foreground = fg, BorderBrush = brd,
            };
            // The list order differs from the action values, so the position in the list is not
            // the action. ReadData reads the value back from each item's Tag.
            var actions = new[]
            {
                (0, "Set the value, replacing any existing entry"),
                (1, "Write it only if the entry is not there already"),
                (3, "Append a comma-separated tag to the entry"),
                (2, "Remove the entry"),
                (4, "Remove one comma-separated tag from the entry"),
            };
            foreach (var (v, t) in actions)
                actBox.Items.Add(new ComboBoxItem { Content = t, Tag = v });
            // Maps the stored action to its list position, so action 2 selects index 3. A value
            // not in the list falls back to the first item, action 0.
            int actionIdx = Array.FindIndex(actions, a => d.Action == a.Item1);
            actBox.SelectedIndex = actionIdx >= 0 ? actionIdx : 0;
            AddRow(grid, ref r, "Action", RoundWrapControl(actBox, bg, brd));

            var compBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                IsEditable = true, Background = bg, Foreground = fg, BorderBrush = brd,
                Text = d.Component,
            };
            foreach (var (v, _) in KeysFrom("Component", "Component"))
                compBox.Items.Add(v);
            AddRow(grid, ref r, "Component", RoundWrapControl(
                compBox, bg, brd));

            // What the entry will amount to, in one line.
            var previewText = new TextBlock
            {
                FontSize = 11, FontFamily = new FontFamily("Consolas"),
                Foreground = lblFg, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            };
            AddRow(grid, ref r, "Result", previewText);

            // Text boxes raise TextChanged on every keystroke. Typed text in an editable combo box
            // raises no SelectionChanged, so LostFocus is hooked as well.
            foreach (var tb in new[] { fileB, secB, keyB, valB })
                tb.TextChanged += IniField_Changed;
            dirBox.LostFocus += IniField_Changed;
            dirBox.SelectionChanged += IniField_Changed;
            compBox.LostFocus += IniField_Changed;
            compBox.SelectionChanged += IniField_Changed;
            actBox.SelectionChanged += IniField_Changed;

            IniEditorHost.Content = grid;
            _iniEditorLoading = false;
            // The first preview is drawn explicitly, because the handlers were ignoring events
            // while the form was built.
            RefreshIniPreview();

            // Appends one auto-height grid row with the label in column 0 and the field in column
            // 1, then advances the shared row counter. It replaces any margin the field already
            // had.
            void AddRow(Grid grid, ref int rr, string label, FrameworkElement field)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
                grid.Children.Add(l); grid.Children.Add(field); rr++;
            }

            // Snapshots the form as an IniData. The original row Key is kept, and all fields
            // except Value are trimmed, so leading and trailing spaces in a value survive.
            IniData ReadData()
            {
                return new IniData
                {
                    Key = d.Key,
                    FileName = fileB.Text.Trim(),
                    DirProperty = dirBox.Text.Trim(),
                    Section = secB.Text.Trim(),
                    Name = keyB.Text.Trim(),
                    Value = valB.Text,
                    Component = compBox.Text.Trim(),
                    Action = (actBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0,
                };
            }

            // Writes the form back to the row, but only once both a key name and a section are
            // filled in. Until then the row keeps its previous values.
            void IniField_Changed(object s, RoutedEventArgs a)
            {
                if (_iniEditorLoading || item.Row == null) return;
                var data = ReadData();
                if (data.Name.Length == 0 || data.Section.Length == 0) return;   // a key and a section are the minimum

                bool wantsRemove = IniActionRemoves(data.Action);
                // Write actions live in IniFile and remove actions in RemoveIniFile, so a change
                // of action that crosses that line means the row must move tables.
                if (wantsRemove != item.InRemoveTable)
                {
                    // The action crossed the IniFile/RemoveIniFile boundary, so the row has to move tables.
                    string newTable = IniTableFor(data.Action);
                    var st = EnsureTableOrCreate(newTable);
                    // If the target table cannot be obtained, the old row is left untouched,
                    // because the delete below has not run yet.
                    if (st is null)
                    {
                        MstMessage($"This package has no {newTable} table and SwiftPack could not create one.",
                            "INI Entry", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (item.Row.RowState != DataRowState.Deleted) item.Row.Delete();
                    // The moved row gets a fresh key based on "ini_" plus the key name, made
                    // unique within the target table. Its old key stays with the deleted row.
                    data.Key = UniqueKey(st.Data, newTable, SanitizeKey($"ini_{data.Name}"));
                    var row = st.Data.NewRow();
                    WriteIniRow(row, data, wantsRemove);
                    st.Data.Rows.Add(row);
                    // The tree item is pointed at the new row and table, so later edits and
                    // deletes act on the row that now holds the data.
                    item.Row = row;
                    item.InRemoveTable = wantsRemove;
                    // Caches the table state the row moved into, so later lookups that prefer the
                    // cached state find it.
                    if (wantsRemove) _iniRemoveSt = st; else _iniSt = st;
                }
                else
                {
                    WriteIniRow(item.Row, data, item.InRemoveTable);
                }
                UpdateEditCount();

                // The tree label shows the action text, followed by the value when there is one.
                item.Update(data.Name.Length > 0 ? data.Name : "(no key)",
                    $"{IniActionText(data.Action)}{(data.Value.Length > 0 ? "  ·  " + data.Value : "")}");
                RefreshIniPreview();
            }

            // Renders what the row will do in INI form. Action 0 with file app.ini, section
            // Settings, key Path and value C:\x shows "[WindowsFolder]app.ini", then "[Settings]",
            // then "Path=C:\x".
            void RefreshIniPreview()
            {
                var data = ReadData();
                string effect = data.Action switch
                {
                    2 => $"[{data.Section}]\n{data.Name}=          (entry removed)",
                    4 => $"[{data.Section}]\n{data.Name}=...       (tag “{data.Value}” removed)",
                    3 => $"[{data.Section}]\n{data.Name}=...,{data.Value}",
                    _ => $"[{data.Section}]\n{data.Name}={data.Value}",
                };
                // A blank directory is shown as WindowsFolder, matching the tooltip. The last line
                // names the table and action number the row currently has.
                previewText.Text = $"{(data.DirProperty.Length > 0 ? "[" + data.DirProperty + "]" : "[WindowsFolder]")}{data.FileName}\n{effect}\n\nRow lives in {(item.InRemoveTable ? "RemoveIniFile" : "IniFile")}, Action {data.Action}";
            }
        }

        // ── System Search ───────────────────────────────────────────────────────────

        private static string Col(DataRow r, string c)
            => r.Table.Columns.Contains(c) ? Cv(r[c]) : "";

        /// <summary>Read one search's bricks from the cache.</summary>
        private SearchData ReadSearch(SearchItem it)
        {
            // Copies one search's rows into a flat SearchData. A missing AppSearch, locator or
            // Signature row leaves the matching fields at their defaults.
            var d = new SearchData { Signature = it.Signature, Kind = it.LocatorKind };
            if (it.AppSearchRow is { } a) d.Property = Col(a, "Property");
            d.Ccp = it.CcpRow != null;

            if (it.LocatorRow is { } l)
            {
                switch (it.LocatorKind)
                {
                    case "reg":
                        // Unparsable numbers come out as 0, because TryParse sets its out value to
                        // 0 on failure.
                        int.TryParse(Col(l, "Root"), out var root);
                        d.RegRoot = root; d.RegKey = Col(l, "Key"); d.RegName = Col(l, "Name");
                        int.TryParse(Col(l, "Type"), out var type);
                        // Bit 16 of a RegLocator Type is the Windows Installer 64-bit flag, so it
                        // is split off. Type 18 gives Reg64 true and RegType 2.
                        d.Reg64 = (type & 16) != 0; d.RegType = type & ~16;
                        break;
                    case "ini":
                        d.IniFile = Col(l, "FileName"); d.IniSection = Col(l, "Section");
                        d.IniKey = Col(l, "Key");
                        // Unlike the registry case, a missing or unparsable ini or component Type
                        // defaults to 1, not 0.
                        d.IniType = int.TryParse(Col(l, "Type"), out var iniType) ? iniType : 1;
                        d.IniField = Col(l, "Field");
                        break;
                    case "comp":
                        d.CompId = Col(l, "ComponentId");
                        d.CompType = int.TryParse(Col(l, "Type"), out var compType) ? compType : 1;
                        break;
                    // Any kind other than reg, ini or comp is read through its Parent, Path and
                    // Depth columns.
                    default:
                        d.DrParent = Col(l, "Parent"); d.DrPath = Col(l, "Path");
                        d.DrDepth  = Col(l, "Depth");
                        break;
                }
            }

            if (it.SignatureRow is { } s)
            {
                d.HasSignature = true;
                d.FileName   = Col(s, "FileName");
                d.MinVersion = Col(s, "MinVersion");  d.MaxVersion = Col(s, "MaxVersion");
                d.MinSize    = Col(s, "MinSize");     d.MaxSize    = Col(s, "MaxSize");
                d.Languages  = Col(s, "Languages");
            }
            return d;
        }

        /// <summary>
        /// The one line shown for a search in the tree. Tells you first whether the
        /// search does anything at all.
        /// </summary>
        private static string SearchSummary(SearchItem it, SearchData d)
        {
            // When no SearchKinds entry matches, Array.Find returns the default tuple. Its null
            // third item gives "no locator".
            var via = Array.Find(SearchKinds, k => k.Item1 == it.LocatorKind).Item3 ?? "no locator";
            if (it.LocatorRow == null) via = "no locator row, so nothing is searched for";
            return d.Property.Length == 0
                ? $"no property set, so this search has no effect  ·  {via}"
                : $"sets {d.Property}  ·  {via}";
        }

        /// <summary>
        /// Build the view from AppSearch and every locator, Signature and CCPSearch
        /// row, so a search that is only half there still shows.
        /// </summary>
        private void ShowSearchForm(TableState appSt)
        {
            // Remembers the AppSearch state so New and Delete can reuse it without looking it up
            // again.
            _srchAppSt = appSt;
            // Rows from all tables are merged into one SearchItem per Signature, compared
            // case-insensitively. Node creates an item the first time a Signature appears.
            var byName = new Dictionary<string, SearchItem>(StringComparer.OrdinalIgnoreCase);
            SearchItem Node(string sig)
            {
                if (!byName.TryGetValue(sig, out var node))
                    byName[sig] = node = new SearchItem(sig, "");
                return node;
            }

            // A search can be keyed only by its AppSearch row — no locator table
            // names it, so iterate AppSearch as well as the locator tables.
            foreach (DataRow ar in appSt.Data.Rows)
            {
                // Deleted rows are skipped so a removed search does not reappear after the
                // rebuild.
                if (ar.RowState == DataRowState.Deleted) continue;
                var sig = Col(ar, "Signature_");
                if (sig.Length > 0) Node(sig).AppSearchRow = ar;
            }
            // One pass per kind. The first locator table a search appears in names
            // its kind; any further table with the same Signature is just left over.
            foreach (var (kind, table, _) in SearchKinds)
            {
                // Locator tables the package lacks are skipped.
                var st = EnsureTableCached(table);
                if (st == null) continue;
                foreach (DataRow lr in st.Data.Rows)
                {
                    if (lr.RowState == DataRowState.Deleted) continue;
                    var sig = Col(lr, "Signature_");
                    if (sig.Length == 0) continue;
                    var n = Node(sig);
                    // The first locator row wins, in SearchKinds order. A later row with the same
                    // Signature in another table is not shown.
                    if (n.LocatorRow == null) { n.LocatorRow = lr; n.LocatorKind = kind; }
                }
            }

            // The Signature table keys rows by a column named Signature, not Signature_ as in the
            // other tables. A repeated Signature here overwrites the earlier row.
            var sigSt = EnsureTableCached("Signature");
            if (sigSt != null)
                foreach (DataRow sr in sigSt.Data.Rows)
                {
                    if (sr.RowState == DataRowState.Deleted) continue;
                    var sig = Col(sr, "Signature");
                    if (sig.Length > 0) Node(sig).SignatureRow = sr;
                }

            // A search with a CCPSearch row is flagged in ReadSearch through CcpRow.
            var ccpSt = EnsureTableCached("CCPSearch");
            if (ccpSt != null)
                foreach (DataRow cr in ccpSt.Data.Rows)
                {
                    if (cr.RowState == DataRowState.Deleted) continue;
                    var sig = Col(cr, "Signature_");
                    if (sig.Length > 0) Node(sig).CcpRow = cr;
                }

            // Searches are listed alphabetically by Signature, ignoring case.
            var all = byName.Values
                            .OrderBy(x => x.Signature, StringComparer.OrdinalIgnoreCase)
                            .ToList();
            foreach (var it in all)
                it.Update(it.Signature, SearchSummary(it, ReadSearch(it)));

            // The root line reads "1 search" or, for example, "3 searches".
            var root = new SearchItem("System Search",
                                      all.Count == 1 ? "1 search" : $"{all.Count} searches")
            {
                IsRoot = true, IsExpanded = true,
            };
            foreach (var it in all) root.Children.Add(it);

            if (SrchTree != null)
                SrchTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<SearchItem> { root };
            if (SrchCount != null) SrchCount.Text = root.Summary;
            // The editor is cleared before the first child is selected, so a stale form never
            // stays up when the tree is empty.
            ClearSearchEditor();
            if (FormSearchPanel != null) FormSearchPanel.Visibility = Visibility.Visible;
            if (root.Children.Count > 0) root.Children[0].IsSelected = true;
        }

        private void SrchTree_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            // Selecting the root, or clearing the selection, empties the editor.
            if (e.NewValue is SearchItem it && !it.IsRoot) ShowSearchEditor(it);
            else ClearSearchEditor();
        }

        private void ClearSearchEditor()
        {
            if (SrchEditorHost != null) SrchEditorHost.Content = null;
        }

        /// <summary>
        /// New is enabled only when nothing or the root is selected. Delete is enabled only when a
        /// search is selected.
        /// </summary>
        private void SrchMenu_Opened(object sender, RoutedEventArgs e)
        {
            var it = SrchTree?.SelectedItem as SearchItem;
            bool editing = it != null && !it.IsRoot;
            SetMenuItemEnabled(MiSrchNew, !editing);
            SetMenuItemEnabled(MiSrchDelete, editing);
        }

        private void SrchNew_Click(object sender, RoutedEventArgs e)
        {
            // Creates the AppSearch and RegLocator tables if the package lacks them. Each new
            // search starts as a registry search.
            var appSt = _srchAppSt ?? EnsureTableOrCreate("AppSearch");
            var loc = EnsureTableOrCreate("RegLocator");
            if (appSt == null || loc == null)
            {
                MstMessage("This MSI has no AppSearch table.", "New Search",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var name = PromptText("New System Search", "Property to set", "MYSEARCH");
            if (string.IsNullOrWhiteSpace(name)) return;

            // Upper-cased so the property is a public one.
            var property = SanitizeKey(name.Trim()).ToUpperInvariant();

            // The Signature value is what ties the three bricks together. Reusing an
            // existing Signature row would write to a value another search depends on.
            var sig = UniqueKey(loc.Data, "Signature_", SanitizeKey("sig_" + property));

            var ar = appSt.Data.NewRow();
            ar["Property"] = property; ar["Signature_"] = sig;
            appSt.Data.Rows.Add(ar);

            // A blank registry search under HKLM\Software.
            var lr = loc.Data.NewRow();
            lr["Signature_"] = sig;
            // Columns are filled only where the RegLocator table has them. Root 2 is
            // HKEY_LOCAL_MACHINE, and Type 2 reads the value raw, as the Windows Installer defines
            // them.
            if (loc.Data.Columns.Contains("Root")) lr["Root"] = "2";
            if (loc.Data.Columns.Contains("Key"))  lr["Key"]  = @"Software\";
            if (loc.Data.Columns.Contains("Type")) lr["Type"] = "2";
            loc.Data.Rows.Add(lr);

            UpdateEditCount();
            // Rebuilding and then selecting by Signature opens the new search in the rebuilt tree.
            ShowSearchForm(appSt);
            SelectSearchBySignature(sig);
        }

        private void SrchDelete_Click(object sender, RoutedEventArgs e)
        {
            var it = SrchTree?.SelectedItem as SearchItem;
            if (it == null || it.IsRoot) return;

            var appSt = _srchAppSt ?? EnsureTableCached("AppSearch");
            if (appSt == null) return;

            if (MstMessage(
                    $"Delete the search “{it.Signature}” and everything that refers to it?",
                    "Delete Search", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;

            // Only the rows held by the item are deleted. A second locator row with the same
            // Signature in another table stays.
            foreach (var r in new[] { it.AppSearchRow, it.LocatorRow, it.SignatureRow, it.CcpRow })
                if (r != null && r.RowState != DataRowState.Deleted) r.Delete();

            UpdateEditCount();
            ShowSearchForm(appSt);
        }

        /// <summary>
        /// Expands each root and selects the first child whose Signature matches, ignoring case.
        /// </summary>
        private void SelectSearchBySignature(string sig)
        {
            var roots = SrchTree?.ItemsSource as System.Collections.IEnumerable;
            if (roots == null) return;
            foreach (var r in roots)
            {
                if (r is not SearchItem root) continue;
                root.IsExpanded = true;
                foreach (var child in root.Children)
                    if (string.Equals(child.Signature, sig, StringComparison.OrdinalIgnoreCase))
                    { child.IsSelected = true; return; }
            }
        }
    }
}
