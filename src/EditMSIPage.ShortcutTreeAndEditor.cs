/*
 * Builds the Shortcuts page of the MSI editor and a dialog that asks for one registry value.
 * Shortcut rows hang as leaves under the Directory-table folder named by their Directory_ column.
 * ShowShortcutsForm reuses the tree cached in _scRoots, or builds a new one with BuildScRoots,
 * which groups rows by folder, links folders to parents, prunes folders without shortcuts, adds
 * the standard destinations, sorts, and then appends the leaves. Selecting a leaf opens
 * ShowScEditor, which writes edits back to that row. Selecting a folder opens ShowScFolderState.
 * RebuildScTree clears the cache so the next call builds a fresh tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    /// <summary>
    /// Edit MSI: the Shortcuts page (tree of destination folders with their shortcuts and the
    /// shortcut editor) and the registry-value prompt.
    /// </summary>
    public partial class EditMSIPage
    {
        // Asks for the name, type and data of one registry value; null when cancelled.
        private (string name, string type, string data)? PromptRegValue(string title, string name, string type, string data)
        {
            var win = BuildNewDialog(title);
            var (_, cg, fieldBg, fieldBorder, lblFg, fg, btnStyle) = BuildNewDialogShell(win, title);

            // r is the next free grid row. AddRow puts the label in column 0 and the field in
            // column 1 of a new auto-height row, then advances r, so the rows appear in the order
            // of the calls.
            int r = 0;

            void AddRow(string label, UIElement field)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = label, FontSize = 12, Foreground = lblFg,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 10, 4)
                };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
                cg.Children.Add(lbl);
                Grid.SetRow(field, r); Grid.SetColumn(field, 1);
                cg.Children.Add(field);
                r++;
            }

            Border nameWrap; TextBox nameBox;
            (nameWrap, nameBox) = MakeRoundedField(name, fieldBg, fieldBorder, fg);
            AddRow("Name", nameWrap);

            // Type — single-select dropdown whose entries mirror the native Registry Type codes
            // (WiX RegistryValue@Type: string | expandable | integer | binary | multiString).
            var typeBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = fieldBg, Foreground = fg, BorderBrush = fieldBorder
            };
            (string code, string display)[] kinds =
            {
                ("REG_SZ",        "REG_SZ (String)"),
                ("REG_EXPAND_SZ", "REG_EXPAND_SZ (Expandable String)"),
                ("REG_DWORD",     "REG_DWORD (Number)"),
                ("REG_BINARY",    "REG_BINARY (Hex bytes)"),
                ("REG_MULTI_SZ",  "REG_MULTI_SZ (Multi-String)"),
            };
            // The position in kinds becomes the combo index. Content shows the long text and Tag
            // keeps the bare code that OK returns.
            foreach (var (code, display) in kinds)
                typeBox.Items.Add(new ComboBoxItem { Content = display, Tag = code });
            // The match ignores case, so "reg_dword" selects index 2. An empty or unknown type
            // gives -1 and falls back to index 0, REG_SZ.
            int kindIdx = Array.FindIndex(kinds, k => string.Equals(k.code, type, StringComparison.OrdinalIgnoreCase));
            typeBox.SelectedIndex = kindIdx >= 0 ? kindIdx : 0;
            AddRow("Type", RoundWrapControl(typeBox, fieldBg, fieldBorder));

            Border dataWrap; TextBox dataBox;
            (dataWrap, dataBox) = MakeRoundedField(data, fieldBg, fieldBorder, fg, true);
            AddRow("Data", dataWrap);

            // The spacer takes the current r through the post-increment, so the hint icon and the
            // button panel below share the row that follows it.
            NdAddSpacer(cg, r++, 8);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var regHint = NdDecisionIcon();
            Grid.SetRow(regHint, r); Grid.SetColumn(regHint, 0);
            cg.Children.Add(regHint);
            (string name, string type, string data)? popResult = null;
            // OK stores the tuple before closing, turning null texts into "" and a missing Tag
            // into REG_SZ. Cancel, or closing the window any other way, leaves popResult null, and
            // that null is how the caller sees a cancel.
            var bp = NdMakeButtons(btnStyle,
                ("✔ OK", () => { popResult = (nameBox.Text ?? "", (typeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "REG_SZ", dataBox.Text ?? ""); win.Close(); }),
                ("✕ Cancel", () => win.Close()));
            Grid.SetRow(bp, r); Grid.SetColumn(bp, 1);
            cg.Children.Add(bp);

            // Focus is set in Loaded because the box only accepts focus once it is in the shown
            // window. SelectAll lets typing replace the existing name.
            nameBox.Loaded += (_, _2) => { nameBox.Focus(); nameBox.SelectAll(); };
            // ShowDialog blocks until the window closes, so popResult already holds whatever the
            // button lambdas stored when it is returned.
            win.ShowDialog();
            return popResult;
        }

        // ==================================================================================
        // Shortcuts page — built from the Shortcut table of the open MSI: the Directory table
        // folders form the tree, each folder's shortcuts come from Shortcut.Directory_, and the
        // standard shell destinations are always offered so a new shortcut has somewhere to go.
        // ==================================================================================

        private ObservableCollection<DirNode> BuildScRoots(TableState scSt, string? componentFilter, out int total)
        {
            // Cell turns a missing column or DBNull into "", so the code below tests Length
            // instead of null.
            static string Cell(DataRow row, string col) =>
                !row.Table.Columns.Contains(col) || row[col] == DBNull.Value ? "" : row[col].ToString() ?? "";

            // When the Directory table is absent, nodes stays empty and every shortcut ends up in
            // the (unknown) bucket.
            var dirSt = EnsureTableCached("Directory");
            var nodes = new Dictionary<string, DirNode>(StringComparer.OrdinalIgnoreCase);
            if (dirSt != null)
            {
                foreach (DataRow dr in dirSt.Data.Rows)
                {
                    // Fields of a deleted DataRow cannot be read without an exception, so deleted
                    // rows are skipped here and in every loop below.
                    if (dr.RowState == DataRowState.Deleted) continue;
                    string key = Cell(dr, "Directory");
                    if (key.Length == 0) continue;
                    // Keys are compared without case, so a later row with the same key replaces
                    // the earlier node.
                    nodes[key] = new DirNode
                    {
                        Key = key,
                        DefaultDir = Cell(dr, "DefaultDir"),
                        ParentKey = Cell(dr, "Directory_Parent"),
                        DirRow = dr
                    };
                }
            }

            DirNode? unknown = null;
            total = 0;
            foreach (DataRow sr in scSt.Data.Rows)
            {
                if (sr.RowState == DataRowState.Deleted) continue;
                // The component filter only applies when the table has a Component_ column.
                // Otherwise every live row passes.
                if (componentFilter != null && scSt.Data.Columns.Contains("Component_")
                    && !string.Equals(Cell(sr, "Component_"), componentFilter, StringComparison.OrdinalIgnoreCase))
                    continue;
                // total counts each row that passes the filter, including rows that end up under
                // (unknown).
                total++;
                string dir = Cell(sr, "Directory_");
                if (dir.Length > 0 && nodes.TryGetValue(dir, out var owner))
                {
                    owner.Files.Add(sr);
                }
                else
                {
                    // The (unknown) bucket is created once, on the first row whose Directory_ is
                    // empty or names no known folder. It has no DirRow and no parent.
                    unknown ??= new DirNode { Key = "(unknown)" };
                    unknown.Files.Add(sr);
                }
            }

            var roots = new ObservableCollection<DirNode>();
            // A node becomes a child only when its parent key is non-empty, is not its own key,
            // and exists in nodes. For example, TARGETDIR with an empty Directory_Parent becomes a
            // root, and a folder whose parent is TARGETDIR becomes its child.
            foreach (var node in nodes.Values)
            {
                node.Display = FriendlyDir(node.Key, node.LongName);
                if (node.ParentKey.Length > 0
                    && !string.Equals(node.ParentKey, node.Key, StringComparison.OrdinalIgnoreCase)
                    && nodes.TryGetValue(node.ParentKey, out var parent)
                    && !ReferenceEquals(parent, node))
                {
                    parent.Children.Add(node);
                    node.Parent = parent;
                }
                else
                {
                    roots.Add(node);
                }
            }
            if (unknown != null)
            {
                unknown.Display = "(unknown)";
                roots.Add(unknown);
            }

            // The full view (no filter) keeps destination folders even when they are empty. A
            // component view keeps only branches that hold its shortcuts.
            bool keepDestinations = componentFilter == null;
            // The loop runs backwards so RemoveAt does not shift roots that have not been checked
            // yet.
            for (int i = roots.Count - 1; i >= 0; i--)
            {
                if (!PruneNoShortcuts(roots[i], keepDestinations))
                    roots.RemoveAt(i);
            }
            // When a filtered view matched nothing, a flat list of destinations replaces the
            // pruned roots, so a new shortcut still has a folder to go into.
            if (keepDestinations)
                AddMissingScDestinations(roots, nodes);
            else if (total == 0)
                roots = BuildScDestinationRoots(nodes);

            // Leaves are added after SortNodes, so within each folder they come after the sorted
            // subfolders, in their own name order.
            SortNodes(roots);
            foreach (var root in roots)
                AddShortcutLeaves(root);
            // Only the top level is expanded. Deeper folders open when a shortcut is revealed.
            foreach (var root in roots)
                root.IsExpanded = true;
            return roots;
        }

        /// <summary>
        /// Shows the tree for the whole package, building it only when no tree is cached for the
        /// current _msiPath.
        /// </summary>
        private void ShowShortcutsForm(TableState scSt)
        {
            // Cached path: the ItemsSource is rebound if it was cleared, and the count text is
            // left as it was when the tree was built.
            if (_scRoots != null && _scTreeBuiltFor == _msiPath)
            {
                if (ScTree != null && ScTree.ItemsSource == null)
                    ScTree.ItemsSource = _scRoots;
                if (FormShortcutsPanel != null)
                    FormShortcutsPanel.Visibility = Visibility.Visible;
                SelectFirstShortcut();
                return;
            }

            var roots = BuildScRoots(scSt, null, out int count);
            _scRoots = roots;
            _scTreeBuiltFor = _msiPath;
            ScTree.ItemsSource = roots;
            // For example, 1 gives "1 shortcut", and 0 or 5 give "0 shortcuts" or "5 shortcuts".
            if (ScCount != null)
                ScCount.Text = count == 1 ? "1 shortcut" : $"{count} shortcuts";
            if (FormShortcutsPanel != null)
                FormShortcutsPanel.Visibility = Visibility.Visible;
            // With no shortcuts, the folder state with a null folder shows "This MSI has no
            // shortcuts." and a New Shortcut button instead of an editor.
            if (count == 0)
            {
                ShowScFolderState(null);
                return;
            }
            SelectFirstShortcut();
        }

        /// <summary>
        /// Makes one root for each destination key. A key that exists as a Directory row reuses
        /// that node, detached from the tree. Any other key gets a new node with no DirRow.
        /// </summary>
        private ObservableCollection<DirNode> BuildScDestinationRoots(Dictionary<string, DirNode> nodes)
        {
            var roots = new ObservableCollection<DirNode>();
            foreach (string key in ScDestinationKeys)
            {
                if (nodes.TryGetValue(key, out var node) && node.DirRow != null)
                {
                    // Children and Parent are reset so the reused node shows as a bare root of
                    // this flat list, not as part of the hierarchy built earlier.
                    node.Children.Clear();
                    node.Parent = null;
                    node.Display = FriendlyDir(node.Key, node.LongName);
                    roots.Add(node);
                }
                else
                {
                    roots.Add(new DirNode { Key = key, Display = FriendlyDir(key, "") });
                }
            }
            SortNodes(roots);
            return roots;
        }

        /// <summary>
        /// Counts the live rows in a folder and all its descendants. Leaf nodes return 0, so the
        /// leaves added by AddShortcutLeaves are not counted a second time next to their rows in
        /// Files.
        /// </summary>
        private static int ScSubtreeShortcutCount(DirNode n)
        {
            if (n.IsShortcut) return 0;
            int count = 0;
            foreach (DataRow row in n.Files)
            {
                if (row.RowState != DataRowState.Deleted)
                    count++;
            }
            foreach (var child in n.Children)
                count += ScSubtreeShortcutCount(child);
            return count;
        }

        private void ShowScFolderState(DirNode? folder)
        {
            if (ScEditorHost == null) return;
            // Clearing first resets _scEditNode, so a lost-focus Apply from the previous editor
            // finds a different node and writes nothing.
            ClearScEditor();

            Brush secondary = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            Brush primary = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            // direct counts the folder's own live rows, and nested counts those in its subfolders.
            // Together they choose the heading and the hint.
            int direct = 0;
            int nested = 0;
            if (folder != null)
            {
                foreach (DataRow row in folder.Files)
                {
                    if (row.RowState != DataRowState.Deleted)
                        direct++;
                }
                foreach (var child in folder.Children)
                    nested += ScSubtreeShortcutCount(child);
            }

            // The first matching case wins. For example, a folder with 0 direct and 3 nested rows
            // reads "3 shortcuts in folders under …", and a tree with no leaf at all always reads
            // "This MSI has no shortcuts.", whatever is selected.
            string heading =
                _scRoots == null || !ScTreeHasShortcut(_scRoots) ? "This MSI has no shortcuts."
                : folder == null ? "No shortcut selected."
                : direct == 1 ? "1 shortcut in " + folder.Display + "."
                : direct > 1 ? $"{direct} shortcuts in {folder.Display}."
                : nested == 1 ? "1 shortcut in a folder under " + folder.Display + "."
                : nested > 1 ? $"{nested} shortcuts in folders under {folder.Display}."
                : "No shortcuts in " + folder.Display + ".";

            var panel = new StackPanel { Margin = new Thickness(16, 18, 16, 16) };
            panel.Children.Add(new TextBlock
            {
                Text = heading, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = primary
            });
            panel.Children.Add(new TextBlock
            {
                Text = direct + nested > 0
                    ? "Pick one on the left to edit it, or create another one here."
                    : "Pick a destination folder on the left, then create the shortcut. Its fields open for editing as soon as it exists.",
                FontSize = 11, Foreground = secondary, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 12)
            });

            var btn = new Button
            {
                Content = "➕ New Shortcut",
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            btn.Click += (_, _) =>
            {
                // With nothing selected, the first root is revealed before ScNewShortcut_Click
                // runs, so a folder is selected when the new shortcut is created.
                if (ScTree != null && ScTree.SelectedItem == null && _scRoots is { Count: > 0 })
                    RevealTreeNode(ScTree, _scRoots[0]);
                ScNewShortcut_Click(btn, new RoutedEventArgs());
            };
            panel.Children.Add(btn);
            ScEditorHost.Content = panel;
        }

        /// <summary>
        /// Depth-first search that stops at the first leaf carrying a row.
        /// </summary>
        private static bool ScTreeHasShortcut(IEnumerable<DirNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.IsShortcut && node.ScRow != null) return true;
                if (ScTreeHasShortcut(node.Children)) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the label of a leaf. The part after the first '|' of Name is used, so "SHORT|Long
        /// Name" gives "Long Name" and "Readme" stays "Readme". An empty name falls back to the
        /// Shortcut key, and a missing key gives "(shortcut)".
        /// </summary>
        private static string ScDisplayName(DataRow row)
        {
            string raw = !row.Table.Columns.Contains("Name") || row["Name"] == DBNull.Value
                ? ""
                : row["Name"].ToString() ?? "";
            int bar = raw.IndexOf('|');
            string longName = bar >= 0 ? raw.Substring(bar + 1) : raw;
            if (longName.Length > 0) return longName;
            if (!row.Table.Columns.Contains("Shortcut") || row["Shortcut"] == DBNull.Value)
                return "(shortcut)";
            return row["Shortcut"].ToString() ?? "(shortcut)";
        }

        /// <summary>
        /// Adds the leaves bottom-up. The subfolders are recursed first, over a ToList snapshot
        /// that excludes existing leaves, and then this folder's live rows are appended as sorted
        /// leaves.
        /// </summary>
        private void AddShortcutLeaves(DirNode node)
        {
            foreach (var child in node.Children.Where(c => !c.IsShortcut).ToList())
                AddShortcutLeaves(child);

            var leaves = new List<DirNode>();
            foreach (DataRow row in node.Files)
            {
                if (row.RowState != DataRowState.Deleted)
                    leaves.Add(new DirNode { IsShortcut = true, ScRow = row, Parent = node, Display = ScDisplayName(row) });
            }
            leaves.Sort((a, b) => string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase));
            foreach (var leaf in leaves)
                node.Children.Add(leaf);
        }

        /// <summary>
        /// Drops the cached tree and shows it again. A component view in the feature tree is
        /// refreshed instead when that tree is visible and a component is selected.
        /// </summary>
        private void RebuildScTree()
        {
            _scRoots = null;
            // "\0" never equals a real path, so the cache check in ShowShortcutsForm fails and the
            // tree is rebuilt.
            _scTreeBuiltFor = "\0";
            if (ScTree != null)
                ScTree.ItemsSource = null;
            if (FeatScTree is { IsVisible: true } && _detailComp.Length > 0)
            {
                ShowComponentShortcuts(_detailComp);
                return;
            }
            // The Shortcut table may be missing. Then nothing is shown and the tree stays unbound.
            var scSt = EnsureTableCached("Shortcut");
            if (scSt != null)
                ShowShortcutsForm(scSt);
        }

        /// <summary>
        /// Returns whether a folder stays. It stays if it has live rows. In the full view it also
        /// stays if it is a destination key or a Directory row added since the last AcceptChanges.
        /// It also stays if any child stays.
        /// </summary>
        private static bool PruneNoShortcuts(DirNode n, bool keepDestinations)
        {
            bool keep = n.Files.Any(f => f.RowState != DataRowState.Deleted)
                || (keepDestinations
                    && (ScDestinationKeys.Contains(n.Key, StringComparer.OrdinalIgnoreCase)
                        || (n.DirRow != null && n.DirRow.RowState == DataRowState.Added)));
            // Every child is visited, even when keep is already true, so unwanted branches are
            // removed at all depths. For example, an empty TARGETDIR whose child holds a shortcut
            // is kept, and its empty children are removed.
            for (int i = n.Children.Count - 1; i >= 0; i--)
            {
                if (PruneNoShortcuts(n.Children[i], keepDestinations))
                    keep = true;
                else
                    n.Children.RemoveAt(i);
            }
            return keep;
        }

        private void AddMissingScDestinations(ObservableCollection<DirNode> roots, Dictionary<string, DirNode> nodes)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walk collects every key in the pruned tree, so a destination that survived anywhere
            // is not added twice.
            void Walk(IEnumerable<DirNode> ns)
            {
                foreach (var n in ns)
                {
                    if (n.Key.Length > 0)
                        present.Add(n.Key);
                    Walk(n.Children);
                }
            }
            Walk(roots);

            DirNode? targetDir = null;
            foreach (var root in roots)
            {
                if (string.Equals(root.Key, "TARGETDIR", StringComparison.OrdinalIgnoreCase))
                {
                    targetDir = root;
                    break;
                }
            }
            // When no root is TARGETDIR but a Directory row exists for it, that node is detached
            // and added as a root, so the missing destinations can be placed under it.
            if (targetDir == null && nodes.TryGetValue("TARGETDIR", out var td))
            {
                targetDir = td;
                targetDir.Parent = null;
                targetDir.Display = FriendlyDir(targetDir.Key, targetDir.LongName);
                roots.Add(targetDir);
            }

            // Each missing destination becomes an empty folder under TARGETDIR, or a root when
            // there is no TARGETDIR.
            foreach (string key in ScDestinationKeys)
            {
                if (present.Contains(key)) continue;
                var dest = new DirNode { Key = key, Display = FriendlyDir(key, "") };
                if (targetDir != null)
                {
                    dest.Parent = targetDir;
                    targetDir.Children.Add(dest);
                }
                else
                {
                    roots.Add(dest);
                }
            }
        }

        /// <summary>
        /// The feature page's shortcut tree wins while it is visible. Otherwise the Shortcuts page
        /// tree is used.
        /// </summary>
        private TreeView ActiveScTree() => FeatScTree is { IsVisible: true } ? FeatScTree : ScTree;

        private DirNode? SelectedSc() => ActiveScTree()?.SelectedItem as DirNode;

        /// <summary>
        /// Gives the folder a new shortcut would go into. A selected leaf yields its parent folder,
        /// and a selected folder is returned as is.
        /// </summary>
        private DirNode? SelectedScFolder()
        {
            var sel = SelectedSc();
            if (sel == null) return null;
            return sel.IsShortcut ? sel.Parent : sel;
        }

        /// <summary>
        /// Only a leaf that carries a row opens the editor. Any other selection, including null,
        /// shows the folder summary.
        /// </summary>
        private void ScTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is DirNode node && node.IsShortcut && node.ScRow != null)
            {
                ShowScEditor(node);
                return;
            }
            ShowScFolderState(e.NewValue as DirNode);
        }

        /// <summary>
        /// Resetting _scEditNode makes any pending Apply of the old editor a no-op.
        /// </summary>
        private void ClearScEditor()
        {
            _scEditNode = null;
            if (ScEditorHost != null)
                ScEditorHost.Content = null;
        }

        /// <summary>
        /// Only the Shortcuts page tree is handled. When the feature tree is visible, nothing
        /// happens here.
        /// </summary>
        private void SelectFirstShortcut()
        {
            if (_scRoots == null || ScTree == null) return;
            if (FeatScTree is { IsVisible: true }) return;

            // Selecting the item that is already selected raises no SelectedItemChanged, so a
            // selected leaf gets its editor shown directly.
            if (ScTree.SelectedItem is DirNode sel && sel.IsShortcut && sel.ScRow != null)
            {
                ShowScEditor(sel);
                return;
            }
            var first = FindFirstShortcut(_scRoots);
            if (first == null)
            {
                ShowScFolderState(ScTree.SelectedItem as DirNode);
                return;
            }
            // Ancestors are expanded before revealing, since a TreeView creates item containers
            // for a node's children only once that node is expanded.
            for (var p = first.Parent; p != null; p = p.Parent)
                p.IsExpanded = true;
            RevealTreeNode(ScTree, first);
        }

        /// <summary>
        /// Finds the leaf whose ScRow is this exact row object and selects it in the Shortcuts page
        /// tree.
        /// </summary>
        private void SelectScLeaf(DataRow row)
        {
            if (_scRoots == null || ScTree == null) return;

            DirNode? Find(IEnumerable<DirNode> ns)
            {
                foreach (var n in ns)
                {
                    if (n.IsShortcut && ReferenceEquals(n.ScRow, row)) return n;
                    var hit = Find(n.Children);
                    if (hit != null) return hit;
                }
                return null;
            }

            var leaf = Find(_scRoots);
            if (leaf == null) return;
            for (var p = leaf.Parent; p != null; p = p.Parent)
                p.IsExpanded = true;
            // The reveal is queued at Background priority so it runs after layout has created the
            // containers of the folders just expanded.
            ScTree.Dispatcher.BeginInvoke(new Action(() => RevealTreeNode(ScTree, leaf)), DispatcherPriority.Background);
        }

        // ==================================================================================
        // Shortcut editor — the rounded input fields of the dialogs, laid out as a two-column
        // form (label | field) in the editor host; edits are written back to the Shortcut row.
        // ==================================================================================

        private void ShowScEditor(DirNode leaf)
        {
            if (ScEditorHost == null || leaf.ScRow == null) return;
            // The loading flag makes Apply ignore events raised while the form is being built. It
            // is cleared only after the form is placed in the host.
            _scEditorLoading = true;
            _scEditNode = leaf;
            DataRow row = leaf.ScRow;
            // data is filled from the row here. Apply later refills it from the boxes and writes
            // it back to the same row.
            var data = ReadShortcutData(row);

            Brush fieldBg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            Brush fieldBorder = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            Brush lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            Brush valFg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            // Labels get a fixed 110 px column, and the fields take the rest of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rr = 0;

            void AddLabel(string label)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = label, FontSize = 12, Foreground = lblFg,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 10, 4)
                };
                Grid.SetRow(lbl, rr); Grid.SetColumn(lbl, 0);
                grid.Children.Add(lbl);
            }

            void AddField(string label, UIElement field)
            {
                AddLabel(label);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
                grid.Children.Add(field);
                rr++;
            }

            void AddInfo(string label, string value)
            {
                AddLabel(label);
                var val = new TextBlock
                {
                    Text = value, FontSize = 12, Foreground = valFg,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 4)
                };
                Grid.SetRow(val, rr); Grid.SetColumn(val, 1);
                grid.Children.Add(val);
                rr++;
            }

            // The key name and component are shown as plain text, so they cannot be edited here.
            string keyName = row.Table.Columns.Contains("Shortcut") ? Cv(row["Shortcut"]) : "";
            string component = row.Table.Columns.Contains("Component_") ? Cv(row["Component_"]) : "";
            AddInfo("Key name", keyName);
            AddInfo("Component", component);

            var (nameWrap, nameBox) = MakeRoundedField(data.Name, fieldBg, fieldBorder, valFg);
            AddField("Display name", nameWrap);

            string scComp = row.Table.Columns.Contains("Component_") ? Cv(row["Component_"]) : "";
            // Advertise starts at Yes when IsFeatureName accepts the current Target, and at No
            // otherwise.
            bool advertised = IsFeatureName(data.Target);
            var advBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = fieldBg, Foreground = valFg, BorderBrush = fieldBorder
            };
            advBox.Items.Add(new ComboBoxItem { Content = "No", Tag = "No" });
            advBox.Items.Add(new ComboBoxItem { Content = "Yes", Tag = "Yes" });
            advBox.SelectedIndex = advertised ? 1 : 0;
            AddField("Advertise", RoundWrapControl(advBox, fieldBg, fieldBorder));

            // The picker of the Target box is limited to the files of this shortcut's component,
            // with a fallback to the whole package.
            var (tgtWrap, tgtBox) = MakeRoundedField(data.Target, fieldBg, fieldBorder, valFg, false, () => PickShortcutTarget(scComp));
            AddField("Target", tgtWrap);

            // Target path is read-only. It is recomputed on every TextChanged of the Target box
            // and is never written to the row.
            var (tgtPathWrap, tgtPathBox) = MakeRoundedField(ShortcutTargetPath(row, data.Target), fieldBg, fieldBorder, valFg);
            tgtPathBox.IsReadOnly = true;
            tgtPathBox.Cursor = Cursors.Arrow;
            AddField("Target path", tgtPathWrap);

            string dirKey = row.Table.Columns.Contains("Directory_") ? Cv(row["Directory_"]) : "";
            // Location is resolved once from Directory_ and is not refreshed by any edit in this
            // form.
            var (locWrap, locBox) = MakeRoundedField(ResolveDirectoryPath(dirKey), fieldBg, fieldBorder, valFg);
            locBox.IsReadOnly = true;
            locBox.Cursor = Cursors.Arrow;
            AddField("Location", locWrap);

            var (argWrap, argBox) = MakeRoundedField(data.Arguments, fieldBg, fieldBorder, valFg);
            AddField("Arguments", argWrap);

            var (descWrap, descBox) = MakeRoundedField(data.Description, fieldBg, fieldBorder, valFg);
            AddField("Description", descWrap);

            var (wkWrap, wkBox) = MakeRoundedField(data.WorkingDir, fieldBg, fieldBorder, valFg, false, () => PickDirectoryKey("Select a folder", data.WorkingDir));
            AddField("Working directory", wkWrap);

            var showBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = fieldBg, Foreground = valFg, BorderBrush = fieldBorder
            };
            (string code, string display)[] shows =
            {
                ("1", "Normal window"),
                ("3", "Maximized"),
                ("7", "Minimized"),
            };
            // The position in shows becomes the combo index, and Tag keeps the ShowCmd code.
            foreach (var (code, display) in shows)
                showBox.Items.Add(new ComboBoxItem { Content = display, Tag = code });
            // The match is an exact string compare. For example, "7" selects index 2 (Minimized),
            // while "" or an unknown code falls back to index 0, "1".
            int showIdx = Array.FindIndex(shows, s => s.code == data.ShowCmd);
            showBox.SelectedIndex = showIdx >= 0 ? showIdx : 0;
            AddField("Window", RoundWrapControl(showBox, fieldBg, fieldBorder));

            var (iconWrap, iconBox) = MakeRoundedField(data.Icon, fieldBg, fieldBorder, valFg, false, () => PickIconKey());
            AddField("Icon", iconWrap);

            var (idxWrap, idxBox) = MakeRoundedField(data.IconIndex, fieldBg, fieldBorder, valFg);
            AddField("Icon index", idxWrap);

            void Apply()
            {
                // Apply writes only to the node this editor was built for, and it does nothing
                // during loading, once the editor has been cleared, or after another node is shown.
                if (_scEditorLoading || !ReferenceEquals(_scEditNode, leaf) || _scEditNode?.ScRow == null) return;
                // Every field is copied, not only the one that changed, so the row always receives
                // the full set of values. A null text is stored as "".
                data.Name = nameBox.Text ?? "";
                data.Target = tgtBox.Text ?? "";
                data.Arguments = argBox.Text ?? "";
                data.Description = descBox.Text ?? "";
                data.WorkingDir = wkBox.Text ?? "";
                data.ShowCmd = (showBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "1";
                data.Icon = iconBox.Text ?? "";
                data.IconIndex = idxBox.Text ?? "";
                WriteShortcutData(_scEditNode.ScRow, data);
                // The leaf's label is refreshed from the row just written, so a new display name
                // shows in the tree.
                _scEditNode.Display = ScDisplayName(_scEditNode.ScRow);
            }

            // Text boxes write the row when they lose focus, not on each keystroke. The Window
            // combo writes as soon as its selection changes.
            RoutedEventHandler lostFocus = (_, _) => Apply();
            foreach (var box in new[] { nameBox, tgtBox, argBox, descBox, wkBox, iconBox, idxBox })
                box.LostFocus += lostFocus;
            showBox.SelectionChanged += (_, _) => Apply();
            // This handler only updates the read-only Target path box. The row is written by Apply
            // on lost focus.
            tgtBox.TextChanged += (_, _) => tgtPathBox.Text = ShortcutTargetPath(row, tgtBox.Text ?? "");
            // Changing Advertise rewrites Target (the feature, or [#keyfile]) and writes the row;
            // when that isn't possible the combo snaps back.
            var sc = new ShortcutEditorScope
            {
                page = this, data = data, nameBox = nameBox, tgtBox = tgtBox, argBox = argBox, descBox = descBox,
                wkBox = wkBox, iconBox = iconBox, idxBox = idxBox, showBox = showBox, tgtPathBox = tgtPathBox,
                advBox = advBox, scComp = scComp,
            };
            // The Advertise handler is attached only after SelectedIndex was set, so the initial
            // selection does not rewrite the row. The same holds for the Window combo.
            advBox.SelectionChanged += sc.OnAdvertiseChanged;

            ScEditorHost.Content = grid;
            _scEditorLoading = false;
        }

        // The target picker of a shortcut: the files of its own component, or every file of the
        // package when that component has none. Returns "[#key]", or null when cancelled.
        private string PickShortcutTarget(string component)
        {
            // Collects "[#File]" keys for the live File rows of this component, ignoring case. For
            // example, files A and B give {"[#A]", "[#B]"}.
            var ft = EnsureTableCached("File");
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ft != null && ft.Data.Columns.Contains("Component_"))
                foreach (DataRow r in ft.Data.Rows)
                    if (r.RowState != DataRowState.Deleted && string.Equals(Cv(r["Component_"]), component, StringComparison.OrdinalIgnoreCase))
                        own.Add("[#" + Cv(r["File"]) + "]");
            // When the File table is missing, has no Component_ column, or holds no file for this
            // component, the list is empty and the picker falls back to every file in the package.
            var files = PackageFiles().Where(f => own.Contains(f.key)).ToList();
            return files.Count > 0 ? PickFromPackage("Select a file", files, null, null, "") : PickFileFromPackage("Select a file", "");
        }

        // An Icon-table key, picked from the package's icons or added from disk.
        private string PickIconKey(string current = "") =>
            PickFromPackage("Select an icon", PackageIcons(), AddIconFromDisk, IconPreview, current);
    }
}
