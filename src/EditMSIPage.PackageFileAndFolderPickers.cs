/*
 * Builds the modal pickers that an MSI editing page uses to choose a File-table file or a
 * Directory-table key, and adds Icon or Binary rows for files picked from disk. The two tree
 * pickers follow one flow. BuildInstallDirTree supplies the folder nodes. AddInstallDirNode turns
 * them into nested TreeViewItems and also fills a flat list in display order, which drives
 * preselection from the field's current value. When the tree is empty, both pickers fall back to
 * the flat PickFromPackage list, fed by PackageFiles or PackageDirs. Each result comes back
 * through a local that the OK, Cancel and double-click handlers capture, and it stays null on
 * cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>
        /// A two-pane file chooser: the package's install folders on the left,
        /// and the File-table rows that land in the selected folder on the
        /// right. File rows that resolve to no folder are gathered under
        /// "(no folder)". Returns "[#key]" for the chosen file, or null.
        /// </summary>
        private string PickFileFromPackage(string title, string current)
        {
            // Returns the File column of a row, or an empty string for a deleted or detached row,
            // a table without that column, or a DBNull value. Callers treat the empty string as
            // "no key".
            string FileKeyOf(System.Data.DataRow fr)
            {
                if (fr.RowState == System.Data.DataRowState.Deleted || fr.RowState == System.Data.DataRowState.Detached
                    || !fr.Table.Columns.Contains("File") || fr["File"] == DBNull.Value) return "";
                return fr["File"].ToString() ?? "";
            }
            // An empty folder tree leaves nothing to hang files on, so the flat, sorted file list
            // is shown instead, and its "[#key]" value is returned as picked.
            var tree = BuildInstallDirTree();
            if (tree.Count == 0) return PickFromPackage(title, PackageFiles(), null, null, "");

            // Every File row that sits under a folder of the tree is recorded
            // as placed; the rest go under "(no folder)".
            var placed = new HashSet<System.Data.DataRow>();
            // Attach walks each root depth-first, filling placed and writing the per-node counts.
            // It must run before the unplaced scan below, which relies on placed being complete.
            foreach (var t in tree) Attach(t);
            var unplaced = new InstallDirNode { Key = "(no folder)", Display = "(no folder)" };
            var fileTbl = EnsureTableCached("File");
            if (fileTbl != null && fileTbl.Data.Columns.Contains("File"))
                foreach (System.Data.DataRow fr in fileTbl.Data.Rows)
                {
                    // A row already claimed by a folder is left out here, so no row is listed both
                    // in a folder and under "(no folder)".
                    if (fr.RowState != System.Data.DataRowState.Deleted && !placed.Contains(fr)) unplaced.FileRows.Add(fr);
                }
            // The pseudo-folder has no children, so its count is just its own row count. It is
            // appended only when non-empty, so a package whose files are all placed shows no empty
            // "(no folder)" entry.
            unplaced.Files = unplaced.FileRows.Count;
            if (unplaced.Files > 0) tree.Add(unplaced);

            // Rendered through the App's resource + OS theme dictionaries.
            var win = BuildNewDialog(title);
            // The shell returns the content grid plus the theme brushes and the button style, and
            // every control below is coloured from these. In this layout, column 0 carries labels
            // and the icon, and column 1 carries values and buttons.
            var (_, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);
            win.Width = 760; win.MaxWidth = 760;

            // r is the next free grid row. Each block adds a RowDefinition, places its controls at
            // r and then increments r, so the blocks appear in the order they are built here.
            int r = 0;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var guide = new TextBlock { Text = "Pick the folder on the left, then the file inside it. The number beside a folder is how many files land in it and everything under it.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = valFg, Margin = new Thickness(0, 2, 0, 8) };
            Grid.SetRow(guide, r); Grid.SetColumn(guide, 0); Grid.SetColumnSpan(guide, 2); grid.Children.Add(guide); r++;

            // Semi-transparent accent for the selection highlight.
            var selBg = new SolidColorBrush(Color.FromArgb(0x55, 0x6C, 0x63, 0xFF));

            var treeView = new TreeView();
            treeView.FontSize = 12;
            treeView.Foreground = valFg;
            treeView.Background = Brushes.Transparent;
            treeView.BorderThickness = new Thickness(0);
            treeView.Padding = new Thickness(4);
            treeView.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            // Both panes override the system highlight keys in their own resources. Selected rows
            // then use selBg with white text whether or not the pane has focus.
            NeutralizeWinDefaults(treeView);
            var list = new ListView();
            list.FontSize = 12; list.Foreground = valFg;
            list.Background = Brushes.Transparent; list.BorderThickness = new Thickness(0);
            NeutralizeWinDefaults(list);
            var view = new GridView();
            // The columns bind to FileRow properties by name. Renaming LongName, SizeText or
            // Component on FileRow would leave these columns blank without any build error.
            view.Columns.Add(new GridViewColumn { Header = "Name", Width = 220, DisplayMemberBinding = new System.Windows.Data.Binding("LongName") });
            view.Columns.Add(new GridViewColumn { Header = "Size", Width = 80, DisplayMemberBinding = new System.Windows.Data.Binding("SizeText") });
            view.Columns.Add(new GridViewColumn { Header = "Component", Width = 160, DisplayMemberBinding = new System.Windows.Data.Binding("Component") });
            list.View = view;

            var iconBrush = new SolidColorBrush(Color.FromRgb(76, 154, 255));
            var items = new List<TreeViewItem>();
            // items receives every TreeViewItem, nested ones included, in the order they join the
            // tree. The preselection loops below search this flat list instead of walking the
            // tree.
            foreach (var n in tree) AddInstallDirNode(n, treeView.Items, items, iconBrush);

            // The fixed 320-pixel height keeps both panes scrolling inside the dialog. The tree
            // gets 300 pixels, then an 8-pixel gap, and the file list takes the remaining width.
            var pickGrid = new Grid { Height = 320 };
            pickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            pickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            pickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var treeCard = RoundWrapControl(treeView, boxBg, boxBdr);
            var listCard = RoundWrapControl(list, boxBg, boxBdr);
            Grid.SetColumn(treeCard, 0); Grid.SetColumn(listCard, 2);
            pickGrid.Children.Add(treeCard); pickGrid.Children.Add(listCard);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(pickGrid, r); Grid.SetColumn(pickGrid, 0); Grid.SetColumnSpan(pickGrid, 2);
            grid.Children.Add(pickGrid); r++;

            NdAddSpacer(grid, r++, 8);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var valLabel = new TextBlock { Text = "Target", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox();
            box.FontSize = 12; box.Padding = new Thickness(8, 5, 8, 5);
            // The Target box only echoes the key of the file selected in the list. The value
            // returned is taken from the selection, not from this text.
            box.IsReadOnly = true;
            box.Background = Brushes.Transparent; box.Foreground = valFg; box.BorderThickness = new Thickness(0);
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.Cursor = Cursors.Arrow;
            box.ToolTip = "The File-table key of the selected file. This is what the shortcut points at.";
            var valCard = new Border { Background = boxBg, BorderBrush = boxBdr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), SnapsToDevicePixels = true, Child = box };
            Grid.SetRow(valLabel, r); Grid.SetColumn(valLabel, 0);
            Grid.SetRow(valCard, r); Grid.SetColumn(valCard, 1);
            grid.Children.Add(valLabel); grid.Children.Add(valCard); r++;

            // Changing folder rebuilds the file list from that node's FileRows. A null or non-node
            // selection just empties the list.
            treeView.SelectedItemChanged += (_, _) => ShowFiles((treeView.SelectedItem as TreeViewItem)?.Tag as InstallDirNode);
            // A selection that is not a FileRow, such as one in an emptied list, leaves the box
            // text as it was.
            list.SelectionChanged += (_, _) => { if (list.SelectedItem is FileRow fr) box.Text = fr.Key; };

            // The value is the formatted reference "[#file_key]" (or "[!file_key]").
            // Preselect the folder and file it names, else the first folder
            // that has files.
            var cur = (current ?? "").Trim();
            // Only a bracketed reference with # or ! after the opening bracket yields a key. For
            // example, "[#App.exe]" has length 10, so Substring(2, 7) gives "App.exe". "[#]" is
            // too short and a bare "App.exe" has no brackets, so both give an empty key and go
            // straight to the fallback folder.
            string targetKey = cur.Length > 3 && cur[0] == '[' && cur[cur.Length - 1] == ']' && (cur[1] == '#' || cur[1] == '!')
                ? cur.Substring(2, cur.Length - 3) : "";
            TreeViewItem start = null;
            if (targetKey.Length > 0)
                foreach (var n in items)
                {
                    // Folders are searched in display order, and the search stops at the first
                    // whose FileRows holds the key, compared case-insensitively. The inner break
                    // only leaves the row loop, so the check after it ends the folder loop.
                    if (n.Tag is InstallDirNode node)
                    {
                        foreach (var fr in node.FileRows) if (string.Equals(FileKeyOf(fr), targetKey, StringComparison.OrdinalIgnoreCase)) { start = n; break; }
                        if (start != null) break;
                    }
                }
            // With no key, or a key that no folder holds, the start falls back to the first folder
            // in display order that directly holds files. That folder can be a nested one or "(no
            // folder)".
            if (start == null)
                foreach (var n in items) if (n.Tag is InstallDirNode node && node.FileRows.Count > 0) { start = n; break; }

            // Only top-level items are expanded here. Deeper levels open just along the path up
            // from the start node.
            foreach (var n in treeView.Items.OfType<TreeViewItem>()) n.IsExpanded = true;
            if (start != null)
            {
                // Parents are expanded from the start node upward so that it is visible. ShowFiles
                // is then called directly, so the list is filled before the file search that
                // follows and does not depend on the selection event.
                for (var p = start.Parent as TreeViewItem; p != null; p = p.Parent as TreeViewItem) p.IsExpanded = true;
                start.IsSelected = true;
                ShowFiles(start.Tag as InstallDirNode);
                // Selecting the matching list row also writes its key into the Target box, through
                // the list's selection handler.
                if (targetKey.Length > 0)
                    foreach (var fr in list.Items.OfType<FileRow>()) if (string.Equals(fr.Key, targetKey, StringComparison.OrdinalIgnoreCase)) { list.SelectedItem = fr; break; }
                // Scroll the start node into view once the dialog's layout has run.
                var focusOn = start;
                // Any exception from BringIntoView or Focus is swallowed, so a failure to scroll
                // or focus leaves the dialog usable.
                win.ContentRendered += (_, __) => { try { focusOn.BringIntoView(); focusOn.Focus(); } catch { } };
            }

            NdAddSpacer(grid, r++, 8);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The icon shares the last row with the buttons, in column 0 beside them, so r is not
            // advanced here.
            var icon = NdDecisionIcon();
            Grid.SetRow(icon, r); Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            // result stays null unless OK or a double-click sets it, so Cancel, closing the
            // window, or pressing OK with nothing picked all return null.
            string result = null;
            var row = NdMakeButtons(btnStyle,
                ("✔ OK", () => {
                    // A selected folder holding exactly one file is enough on its own: OK returns
                    // that file even when nothing is selected in the list. Otherwise the selected
                    // list row decides. With neither, a message is shown and the early return
                    // keeps the dialog open. The result is always written with #, so a current
                    // value in "[!key]" form comes back as "[#key]".
                    if (treeView.SelectedItem is TreeViewItem ti && ti.Tag is InstallDirNode n1 && n1.FileRows.Count == 1)
                        result = "[#" + FileKeyOf(n1.FileRows[0]) + "]";
                    else if (list.SelectedItem is FileRow fr && fr.Key != null) result = "[#" + fr.Key + "]";
                    else { MstMessage("Pick a file first.", title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    win.DialogResult = true; win.Close();
                }),
                ("✕ Cancel", () => { win.DialogResult = false; win.Close(); }));
            Grid.SetRow(row, r); Grid.SetColumn(row, 1);
            grid.Children.Add(row);

            // Double-clicking commits the selected list row at once, in the same "[#key]" form as
            // OK, without the one-file folder rule.
            list.MouseDoubleClick += (_, _) => {
                if (list.SelectedItem is FileRow fr && fr.Key != null) { result = "[#" + fr.Key + "]"; win.DialogResult = true; win.Close(); }
            };
            // ShowDialog blocks until a handler closes the window, and by then those handlers have
            // set result.
            win.ShowDialog();
            return result;

            // Returns how many rows in and below node were first met there, and stores that count
            // in node.Files. A row already in placed adds nothing a second time. For example, a
            // folder with 2 rows and one child with 3 rows gets Files = 5, and the child gets 3.
            int Attach(InstallDirNode node)
            {
                int count = 0;
                foreach (var fr in node.FileRows) if (placed.Add(fr)) count++;
                foreach (var child in node.Children) count += Attach(child);
                node.Files = count;
                return count;
            }

            void NeutralizeWinDefaults(Control control)
            {
                control.Resources[SystemColors.HighlightBrushKey] = selBg;
                control.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = selBg;
                control.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
                control.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
            }


            // Rows with an empty key, whether deleted, detached or keyless, are skipped, so the
            // list offers only rows that the OK handler can turn into "[#key]".
            void ShowFiles(InstallDirNode node)
            {
                list.Items.Clear();
                if (node == null) return;
                foreach (var fr in node.FileRows)
                {
                    string key = FileKeyOf(fr);
                    if (key.Length == 0) continue;
                    // A FileName value in "short|long" form shows only its long part (FileRow.LongName).
                    // For example "APP~1.EXE|Application.exe" shows "Application.exe". A value
                    // without a bar is shown as it is. Nothing is edited here.
                    list.Items.Add(new FileRow(fr, () => { }));
                }
            }
        }

        /// <summary>
        /// Pick a folder the MSI already declares: one click shows that
        /// Directory's full path and writes its key. A tree follows the
        /// Directory table's own parent links.
        /// </summary>
        private string PickDirectoryKey(string title, string current)
        {
            // This is the same empty-tree fallback as in the file picker, but the flat list comes
            // from PackageDirs, whose values are bare Directory keys.
            var tree = BuildInstallDirTree();
            if (tree.Count == 0) return PickFromPackage(title, PackageDirs(), null, null, "");
            // A compact tree picker, like PickFileFromPackage's: an inset pane
            // it scrolls within, not a full-width gallery.
            // Rendered through the App's resource + OS theme dictionaries.
            var win = BuildNewDialog(title);
            var (_, cg, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);
            // The dialog is narrower than the file picker because it has a single pane.
            win.Width = 560; win.MaxWidth = 560;
            int r = 0;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var guide = new TextBlock { Text = "The package's folders. The number beside each one is how many files land in it and everything under it.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = valFg, Margin = new Thickness(0, 2, 0, 8) };
            Grid.SetRow(guide, r); Grid.SetColumn(guide, 0); Grid.SetColumnSpan(guide, 2); cg.Children.Add(guide); r++;

            // Semi-transparent accent for the selection, so the label text
            // stays readable.
            var folderTree = new TreeView();
            folderTree.Height = 300; folderTree.FontSize = 12; folderTree.Foreground = valFg;
            folderTree.Background = Brushes.Transparent; folderTree.BorderThickness = new Thickness(0); folderTree.Padding = new Thickness(4);
            folderTree.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            var selBg = new SolidColorBrush(Color.FromArgb(0x55, 0x6C, 0x63, 0xFF));
            folderTree.Resources[SystemColors.HighlightBrushKey] = selBg;
            folderTree.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = selBg;
            folderTree.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
            folderTree.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
            var iconBrush = new SolidColorBrush(Color.FromRgb(76, 154, 255));
            var items = new List<TreeViewItem>();
            foreach (var n in tree) AddInstallDirNode(n, folderTree.Items, items, iconBrush);
            var treeCard = RoundWrapControl(folderTree, boxBg, boxBdr);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(treeCard, r); Grid.SetColumn(treeCard, 0); Grid.SetColumnSpan(treeCard, 2); cg.Children.Add(treeCard); r++;

            NdAddSpacer(cg, r++, 8);
            // NdBind adds a label and a read-only box on the next row and advances r, so the call
            // order sets their order: Folder above Resolves to.
            var keyBox = NdBind("Folder", "The Directory-table key, which is the value this field takes.");
            var pathBox = NdBind("Resolves to", "Where that key installs to.");
            // Selecting a folder fills both boxes: the key that will be returned, and the node's
            // Bracketed form as where it resolves.
            folderTree.SelectedItemChanged += (_, _) => {
                if (folderTree.SelectedItem is TreeViewItem ti && ti.Tag is InstallDirNode n) { keyBox.Text = n.Key; pathBox.Text = n.Bracketed; }
            };

            // The current value is a plain Directory key, matched case-insensitively against node
            // keys. When nothing matches, nothing is preselected, unlike the file picker, which
            // falls back to a folder with files.
            var cur = (current ?? "").Trim();
            TreeViewItem start = null;
            if (cur.Length > 0)
                foreach (var n in items) if (n.Tag is InstallDirNode node && string.Equals(node.Key, cur, StringComparison.OrdinalIgnoreCase)) { start = n; break; }
            foreach (var n in folderTree.Items.OfType<TreeViewItem>()) n.IsExpanded = true;
            if (start != null)
            {
                for (var p = start.Parent as TreeViewItem; p != null; p = p.Parent as TreeViewItem) p.IsExpanded = true;
                start.IsSelected = true;
                // The boxes are filled directly, so they show the start folder without depending
                // on the selection event having run.
                if (start.Tag is InstallDirNode node) { keyBox.Text = node.Key; pathBox.Text = node.Bracketed; }
                // Scroll the start node into view once the dialog's layout has run.
                var focusOn = start;
                win.ContentRendered += (_, __) => { try { focusOn.BringIntoView(); focusOn.Focus(); } catch { } };
            }

            NdAddSpacer(cg, r++, 8);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon();
            Grid.SetRow(icon, r); Grid.SetColumn(icon, 0);
            cg.Children.Add(icon);

            // result is the bare Directory key, not a bracketed reference, and it stays null on
            // Cancel or when the window is closed.
            string result = null;
            var row = NdMakeButtons(btnStyle,
                ("✔ OK", () => {
                    if (folderTree.SelectedItem is TreeViewItem ti && ti.Tag is InstallDirNode n) { result = n.Key; win.DialogResult = true; win.Close(); }
                    else MstMessage("Pick a folder first.", title, MessageBoxButton.OK, MessageBoxImage.Information);
                }),
                ("✕ Cancel", () => { win.DialogResult = false; win.Close(); }));
            Grid.SetRow(row, r); Grid.SetColumn(row, 1);
            cg.Children.Add(row);
            // double-click is a valid tree gesture for picking
            folderTree.MouseDoubleClick += (_, _) => { if (folderTree.SelectedItem is TreeViewItem ti && ti.Tag is InstallDirNode n) { result = n.Key; win.DialogResult = true; win.Close(); } };
            win.ShowDialog();
            return result;

            // Adds one label-and-value row at r in the content grid and advances the shared r. It
            // returns the box so the selection handler can write to it.
            TextBox NdBind(string label, string tip)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center };
                var tb = new TextBox
                {
                    FontSize = 12, Padding = new Thickness(8, 5, 8, 5), IsReadOnly = true,
                    Background = Brushes.Transparent, Foreground = valFg, BorderThickness = new Thickness(0),
                    VerticalContentAlignment = VerticalAlignment.Center, ToolTip = tip
                };
                var card = new Border { Background = boxBg, BorderBrush = boxBdr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), SnapsToDevicePixels = true, Margin = new Thickness(0, 0, 0, 6), Child = tb };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
                Grid.SetRow(card, r); Grid.SetColumn(card, 1);
                cg.Children.Add(lbl); cg.Children.Add(card);
                r++;
                return tb;
            }
        }

        /// <summary>Every file this MSI's File table lists, as the key plus its display text. The File table is the source
        /// of truth for what is in the package.</summary>
        private List<(string key, string display)> PackageFiles()
        {
            // Each value is "[#key]", and the display joins the long name, the reference and the
            // component. For example, FileName "APP~1.EXE|Application.exe" with key "app_exe" and
            // component "Main" gives "Application.exe   [#app_exe]   Main". A row with no FileName
            // text shows its key instead.
            var outList = new List<(string key, string display)>();
            var ft = EnsureTableCached("File");
            // The component column is checked once, up front. Without it, the display simply ends
            // after the reference.
            bool hasComp = ft != null && ft.Data.Columns.Contains("Component_");
            if (ft != null)
                foreach (System.Data.DataRow r in ft.Data.Rows)
                {
                    if (r.RowState == System.Data.DataRowState.Deleted) continue;
                    string key = Cv(r["File"]);
                    // Rows without a key are dropped because they cannot be referenced.
                    if (key.Length == 0) continue;
                    string fn = Cv(r["FileName"]);
                    int bar = fn.IndexOf('|');
                    string longName = bar >= 0 ? fn.Substring(bar + 1) : fn;
                    string comp = hasComp ? Cv(r["Component_"]) : "";
                    string disp = (longName.Length > 0 ? longName : key) + "   [#" + key + "]" + (comp.Length > 0 ? "   " + comp : "");
                    outList.Add(("[#" + key + "]", disp));
                }
            // Sorting is by display text, case-insensitively, so the order follows long names
            // rather than keys.
            outList.Sort((a, b) => string.Compare(a.display, b.display, StringComparison.OrdinalIgnoreCase));
            return outList;
        }

        /// <summary>Every directory the MSI declares, by its key. So the Directory table is
        /// what decides this list - not whether a folder happens to exist on disk.</summary>
        private List<(string bracketed, string display)> PackageDirs()
        {
            var outList = new List<(string bracketed, string display)>();
            var dt = EnsureTableCached("Directory");
            if (dt != null)
                foreach (System.Data.DataRow r in dt.Data.Rows)
                {
                    if (r.RowState == System.Data.DataRowState.Deleted) continue;
                    string k = Cv(r["Directory"]);
                    if (k.Length == 0) continue;
                    // Value and display are the same bare key, and no path is resolved for this
                    // flat fallback list.
                    outList.Add((k, k));
                }
            outList.Sort((a, b) => string.Compare(a.display, b.display, StringComparison.OrdinalIgnoreCase));
            return outList;
        }

        /// <summary>
        /// Picks a file off disk and turns it into a keyed row in <paramref name="table"/>, remembering its path in
        /// <paramref name="pending"/> - the Icon/Binary equivalent of ADD FILE: choosing the file and the reference that
        /// names it is one action now. The key is the file's own name (sanitised) so the value reads naturally wherever
        /// it is used.
        /// <para/>Returns the key, or null if the package has no such table or the picker was cancelled.
        /// </summary>
        private string AddStreamRowFromDisk(string title, string filter, string table, string keyCol, string fallbackName, Dictionary<string, string> pending)
        {
            var dlg = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
            // A cancelled dialog returns before the table is looked up or created, so cancelling
            // leaves the package untouched.
            if (dlg.ShowDialog() != true) return null;

            var tbl = EnsureTableOrCreate(table);
            // A table that exists but lacks the key column is refused in the same way as a missing
            // table.
            if (tbl == null || !tbl.Data.Columns.Contains(keyCol))
            {
                MstMessage($"This package has no {table} table and one could not be created, so there is nowhere for the file to go.",
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            string fileName = System.IO.Path.GetFileName(dlg.FileName);
            // The key starts from the picked file's name, or from fallbackName when the path has
            // no file part. It then goes through FileKeyFromName and then UniqueKey against the
            // table's existing rows.
            string key = UniqueKey(tbl.Data, keyCol, FileKeyFromName(fileName.Length > 0 ? fileName : fallbackName));

            // Only the key column is set, so the new row's other columns keep their DataTable
            // defaults, and the file's content is not read here. pending maps the key to the full
            // disk path.
            var rw = tbl.Data.NewRow();
            rw[keyCol] = key;
            tbl.Data.Rows.Add(rw);
            pending[key] = dlg.FileName;
            // UpdateEditCount runs only once both the row and the pending entry exist.
            UpdateEditCount();
            return key;
        }

        /// <summary>
        /// Icon rows are keyed in their Name column, and their disk paths are recorded in
        /// _addedIconSources.
        /// </summary>
        private string AddIconFromDisk() => AddStreamRowFromDisk("Select an icon",
            "Icon files (*.ico)|*.ico|Programs and libraries (*.exe;*.dll)|*.exe;*.dll|All files (*.*)|*.*",
            "Icon", "Name", "Icon.ico", _addedIconSources);

        /// <summary>
        /// Binary rows are also keyed in Name, and their disk paths are recorded in
        /// _addedBinarySources, a dictionary separate from the icon one.
        /// </summary>
        private string AddBinaryFromDisk() => AddStreamRowFromDisk("Select a binary",
            "Programs and libraries (*.dll;*.exe)|*.dll;*.exe|Scripts (*.vbs;*.js)|*.vbs;*.js|All files (*.*)|*.*",
            "Binary", "Name", "Binary.dll", _addedBinarySources);

        /// <summary>Names in the Icon table - every one is a value the source grid can be pointed at - sorted
        /// case-insensitively.</summary>
        private List<(string value, string display)> PackageIcons()
        {
            // Value and display are the same Name. Deleted rows and empty names are dropped, and a
            // null table gives an empty list.
            var outList = new List<(string value, string display)>();
            var tbl = EnsureTableCached("Icon");
            if (tbl != null)
                foreach (System.Data.DataRow r in tbl.Data.Rows)
                {
                    if (r.RowState == System.Data.DataRowState.Deleted) continue;
                    string nm = Cv(r["Name"]);
                    if (nm.Length == 0) continue;
                    outList.Add((nm, nm));
                }
            outList.Sort((a, b) => string.Compare(a.display, b.display, StringComparison.OrdinalIgnoreCase));
            return outList;
        }

        /// <summary>One tree item per install folder, with the number of files in and below it.</summary>
        private static void AddInstallDirNode(InstallDirNode node, ItemCollection into, List<TreeViewItem> items, Brush iconBrush)
        {
            // The header holds an icon glyph and the folder label, which is Display, or Key when
            // Display is empty. When Files is above zero, the count follows at 0.6 opacity, so
            // folders with no files show no number.
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = "\uE8B7", FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = iconBrush, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(node.Display) ? node.Key : node.Display, VerticalAlignment = VerticalAlignment.Center });
            if (node.Files > 0) header.Children.Add(new TextBlock { Text = "  " + node.Files, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center });
            // Tag holds the node itself. Every handler in both pickers reads the node back from
            // Tag, so it must stay an InstallDirNode.
            var item = new TreeViewItem { Header = header, Tag = node };
            // The flat list is filled depth-first in tree order. The callers' preselection
            // searches rely on that order, so "first folder with files" means the first one in
            // display order.
            items.Add(item);
            into.Add(item);
            // Children recurse into item.Items after their parent has joined items, which gives
            // the depth-first pre-order that the comment above relies on.
            foreach (var child in node.Children) AddInstallDirNode(child, item.Items, items, iconBrush);
        }
    }
}
