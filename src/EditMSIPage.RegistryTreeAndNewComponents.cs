/*
 * Lets the user edit a package's Registry table as a hive/key tree, and picks or creates the
 * Component and Feature rows that new entries attach to. BuildRegRoots turns non-deleted Registry
 * rows into RegNode trees. A key selected in the active tree fills a value list through
 * RefreshRegValues, and the selected value row fills an inline editor built in ShowRegValueEditor.
 * Adding or deleting a value changes the cached DataTable and the node's Values list together, and
 * RegRefreshAfterEdit then updates the edit count and, in the feature view, drops the cached tree.
 * Page fields such as _regRoots, _regTreeBuiltFor, _regValueRows and _regEditRow carry this state
 * between handlers. The permission handlers pass a table name and a row key to a shared
 * permissions dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        /// <summary>Open the permissions editor for a Registry key. The key's row is given a LockObject anchor
        /// if it doesn't have one.</summary>
        private void RegKeyPermissions_Click(object sender, RoutedEventArgs e)
        {
            RegNode? node = SelectedReg();
            // A hive node has no Registry row of its own, so it has nothing to secure; a null
            // selection takes the same exit.
            if (node == null || node.IsHive)
            {
                MstMessage("Select a key rather than a hive. A hive is not created by the package, so there is nothing for it to secure.",
                    "Permissions", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An empty string from EnsureRegistryLockObject means no Registry row exists or could
            // be made for this key, so the dialog is not opened.
            var lockKey = EnsureRegistryLockObject(node);
            if (lockKey.Length == 0)
            {
                MstMessage("This key could not be given a Registry-table row to secure, because no component is available to attach it to.",
                    "Permissions", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The Registry row key and the table name "Registry" together name the object the
            // permissions apply to.
            ShowPermissionsDialog(lockKey, "Registry", node.Display);
        }

        private void DirFolderPermissions_Click(object sender, RoutedEventArgs e)
        {
            DirNode? d = SelectedDir();
            // Only a tree node backed by a Directory row has a package key; other nodes have a
            // null DirRow and are refused.
            if (d == null || d.DirRow == null)
            {
                MstMessage("Permissions can only be set on a folder the package defines.", "Permissions", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Folders are secured under the table name "CreateFolder", using the node's Directory
            // key.
            ShowPermissionsDialog(d.Key, "CreateFolder", d.Display);
        }

        private void FilePermissions_Click(object sender, RoutedEventArgs e)
        {
            FileRow? fr = DirFileList?.SelectedItem as FileRow;
            // A file row with an empty key has no File-table identity to secure.
            if (fr == null || fr.Key.Length == 0)
            {
                MstMessage("Select a file first.", "Permissions", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Files are secured under the "File" table with the file's key; the long name is only
            // used for display.
            ShowPermissionsDialog(fr.Key, "File", fr.LongName);
        }

        /// <summary>Component_ used by the first existing File row in <paramref name="n"/>, if any.</summary>
        private static string? ExistingFileComponent(DirNode n)
        {
            // Rows are checked in the order they appear in n.Files, and the first non-empty
            // Component_ wins.
            foreach (DataRow r in n.Files)
            {
                // Deleted rows are skipped, and so are rows added since the table last accepted
                // changes. Only rows that were already in the table can supply the component.
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Added) continue;
                if (!r.Table.Columns.Contains("Component_")) continue;
                if (r["Component_"] == DBNull.Value) continue;
                var c = r["Component_"]!.ToString() ?? "";
                if (c.Length > 0) return c;
            }
            return null;
        }

        /// <summary>Finds a Component that already installs into <paramref name="dirKey"/>, or <c>null</c>.</summary>
        private string? ComponentInDirectory(string dirKey)
        {
            // Returns null when the Component table is not cached or lacks either column. A row
            // only counts when its Directory_ matches case-insensitively and its key is non-empty,
            // and the first such row in table order is used.
            var comp = EnsureTableCached("Component")?.Data;
            if (comp == null || !comp.Columns.Contains("Component") || !comp.Columns.Contains("Directory_")) return null;
            foreach (DataRow r in comp.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                if (!string.Equals(Cv(r["Directory_"]), dirKey, StringComparison.OrdinalIgnoreCase)) continue;
                var k = Cv(r["Component"]);
                if (k.Length > 0) return k;
            }
            return null;
        }

        /// <summary>Component key to put a new file in. Reuses a Component already installing into that folder; only
        /// makes a new one when the folder has none yet. The new Component joins an existing Feature too, otherwise
        /// nothing on the Features page would install it.</summary>
        private string? FindOrCreateComponent(string dirKey)
        {
            // With no Component table nothing can be created, so callers get null.
            var compSt = EnsureTableCached("Component");
            if (compSt == null) return null;
            var t = compSt.Data;

            // Reuse comes first, so a folder that already has a Component gets no second one.
            var existing = ComponentInDirectory(dirKey);
            if (existing != null) return existing;

            // For example, dirKey "INSTALLDIR" gives "comp_INSTALLDIR", and UniqueKey changes it
            // further if that key is already taken.
            string key = UniqueKey(t, "Component", SanitizeKey("comp_" + dirKey));
            var row = t.NewRow();
            if (t.Columns.Contains("Component")) row["Component"] = key;
            // Each new Component gets a freshly generated upper-case GUID in braces as its
            // ComponentId.
            if (t.Columns.Contains("ComponentId")) row["ComponentId"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            if (t.Columns.Contains("Directory_")) row["Directory_"] = dirKey;
            // Attributes is stored as the string "0", and every column is written only if the
            // table has it.
            if (t.Columns.Contains("Attributes")) row["Attributes"] = "0";
            t.Rows.Add(row);

            var feat = EnsureTableCached("Feature");
            var fcTs = EnsureTableCached("FeatureComponents");
            string? featKey = null;
            // The first non-deleted Feature row is taken. Unlike CreateComponentForFile, this does
            // not look for a Feature that already covers the folder.
            if (feat != null && feat.Data.Columns.Contains("Feature"))
            {
                foreach (DataRow fr in feat.Data.Rows)
                    if (fr.RowState != DataRowState.Deleted) { featKey = fr["Feature"]?.ToString(); break; }
            }
            // With no Feature or no usable FeatureComponents table, the Component is still added
            // and returned, but no Feature links it.
            if (featKey != null && fcTs != null
                && fcTs.Data.Columns.Contains("Feature_") && fcTs.Data.Columns.Contains("Component_"))
            {
                var fc = fcTs.Data.NewRow();
                fc["Feature_"] = featKey; fc["Component_"] = key;
                fcTs.Data.Rows.Add(fc);
            }
            return key;
        }

        /// <summary>Creates a Component for a new file, keyed after the file name, and joins it to the Feature that
        /// already installs into that folder, or else to the first Feature.</summary>
        private string? CreateComponentForFile(string fileName, string dirKey)
        {
            var compSt = EnsureTableCached("Component");
            if (compSt == null || !compSt.Data.Columns.Contains("Component")) return null;
            var t = compSt.Data;

            // A case-insensitive check over non-deleted rows, used only to decide whether to add
            // the "_comp" suffix.
            bool Taken(string k)
            {
                foreach (DataRow r in t.Rows)
                    if (r.RowState != DataRowState.Deleted
                        && string.Equals(Cv(r["Component"]), k, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            string key = FileKeyFromName(fileName);
            // For example, file "app.exe" gives key "app.exe". If a Component already has that
            // key, it becomes "app.exe_comp", and UniqueKey then makes sure that result is free
            // too.
            if (Taken(key)) key += "_comp";
            key = UniqueKey(t, "Component", key);

            var row = t.NewRow();
            row["Component"] = key;
            if (t.Columns.Contains("ComponentId")) row["ComponentId"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            if (t.Columns.Contains("Directory_")) row["Directory_"] = dirKey;
            if (t.Columns.Contains("Attributes")) row["Attributes"] = "0";
            t.Rows.Add(row);

            // A Component on its own would not be installed; join the Feature that already installs into this folder.
            var feat = EnsureTableCached("Feature");
            var fcTs = EnsureTableCached("FeatureComponents");
            // The Feature already installing into the folder is preferred, and the first
            // non-deleted Feature is the fallback.
            var existingFeat = FeatureForDirectory(dirKey);
            if (existingFeat == null && feat != null && feat.Data.Columns.Contains("Feature"))
            {
                foreach (DataRow fr in feat.Data.Rows)
                    if (fr.RowState != DataRowState.Deleted) { existingFeat = Cv(fr["Feature"]); break; }
            }
            // An empty Feature name is treated like none, and then no FeatureComponents link is
            // written.
            if (existingFeat != null && existingFeat.Length > 0 && fcTs != null
                && fcTs.Data.Columns.Contains("Feature_") && fcTs.Data.Columns.Contains("Component_"))
            {
                var fc = fcTs.Data.NewRow();
                fc["Feature_"] = existingFeat; fc["Component_"] = key;
                fcTs.Data.Rows.Add(fc);
            }
            return key;
        }

        /// <summary>A Feature that installs something into <paramref name="dirKey"/> already, so a new file lands in
        /// the same one instead of being invisible to Features.</summary>
        private string? FeatureForDirectory(string dirKey)
        {
            // All four columns must exist; otherwise no Feature can be matched and null is
            // returned.
            var comp = EnsureTableCached("Component");
            var fc = EnsureTableCached("FeatureComponents");
            if (comp == null || fc == null) return null;
            if (!comp.Data.Columns.Contains("Component") || !comp.Data.Columns.Contains("Directory_")) return null;
            if (!fc.Data.Columns.Contains("Feature_") || !fc.Data.Columns.Contains("Component_")) return null;

            // Components in the folder are checked in table order, and the first one that any
            // Feature links to decides the result. The cost grows with Components times links.
            foreach (DataRow fr in comp.Data.Rows)
            {
                if (fr.RowState == DataRowState.Deleted) continue;
                if (!string.Equals(Cv(fr["Directory_"]), dirKey, StringComparison.OrdinalIgnoreCase)) continue;
                var ck = Cv(fr["Component"]);
                if (ck.Length == 0) continue;
                foreach (DataRow ftr in fc.Data.Rows)
                {
                    if (ftr.RowState == DataRowState.Deleted) continue;
                    if (!string.Equals(Cv(ftr["Component_"]), ck, StringComparison.OrdinalIgnoreCase)) continue;
                    var f = Cv(ftr["Feature_"]);
                    if (f.Length > 0) return f;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the largest Sequence value that parses as an integer, not that value plus one.
        /// It returns 0 when there is no Sequence column, no rows, or no value that parses.
        /// </summary>
        private static int NextSequence(DataTable t)
        {
            int m = 0;
            if (t.Columns.Contains("Sequence"))
                foreach (DataRow r in t.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (r["Sequence"] != DBNull.Value && int.TryParse(r["Sequence"].ToString(), out int n) && n > m) m = n;
                }
            return m;
        }

        /// <summary>
        /// Keeps the text before the bar and everything from the first colon on, and puts newName
        /// in place of the rest. For example, "PROGRA~1|Program Files:src" with newName "Tools"
        /// becomes "PROGRA~1|Tools:src", and "Data" becomes just "Tools".
        /// </summary>
        private static string MakeDefaultDir(string newName, string old)
        {
            int colon = old.IndexOf(':');
            string tp = colon >= 0 ? old.Substring(0, colon) : old;
            string pf = colon >= 0 ? old.Substring(colon) : "";
            int bar = tp.IndexOf('|');
            string src = bar >= 0 ? tp.Substring(0, bar) : "";
            return (src.Length > 0 ? src + "|" + newName : newName) + pf;
        }

        /// <summary>
        /// Each character that is not a letter or digit becomes '_', and then outer underscores are
        /// trimmed. For example, "reg_1st key" stays "reg_1st_key", "1st key" becomes "_1st_key",
        /// and "---" becomes "Dir".
        /// </summary>
        private static string SanitizeKey(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            string k = sb.ToString().Trim('_');
            if (k.Length == 0) k = "Dir";
            if (!char.IsLetter(k[0]) && k[0] != '_') k = "_" + k;
            return k;
        }

        /// <summary>
        /// Like SanitizeKey, but dots and underscores are kept, so "my file.txt" becomes
        /// "my_file.txt". "7zip.dll" gets a leading underscore and becomes "_7zip.dll", and an
        /// empty result becomes "File".
        /// </summary>
        private static string FileKeyFromName(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name) sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '_' ? c : '_');
            string k = sb.ToString().Trim('_');
            if (k.Length == 0) k = "File";
            if (!char.IsLetter(k[0]) && k[0] != '_') k = "_" + k;
            return k;
        }

        // ---------------- Registry tree ----------------------------------

        private static string RootHiveName(int root) => root switch
        {
            0 => "HKEY_CLASSES_ROOT", 1 => "HKEY_CURRENT_USER", 2 => "HKEY_LOCAL_MACHINE",
            3 => "HKEY_USERS", -1 => "HKLM/HKCU", _ => "HKEY_LOCAL_MACHINE"
        };

        /// <summary>
        /// An empty or non-numeric Root is read as 2, which is shown as HKEY_LOCAL_MACHINE.
        /// </summary>
        private static int ParseRoot(string s) => int.TryParse(s, out int r) ? r : 2;

        /// <summary>Builds the hive/key tree from Registry rows. Only rows of <paramref name="componentFilter"/> when set.</summary>
        private ObservableCollection<RegNode> BuildRegRoots(TableState regSt, string? componentFilter, out int total)
        {
            // Nodes are indexed by "root|path", compared case-insensitively, so "2|Software\App"
            // and "2|SOFTWARE\app" share one node. A hive uses the key "root|" with an empty path.
            var hives = new Dictionary<int, RegNode>();
            var byPath = new Dictionary<string, RegNode>(StringComparer.OrdinalIgnoreCase);
            var roots = new ObservableCollection<RegNode>();

            RegNode HiveNode(int root)
            {
                if (!hives.TryGetValue(root, out var h))
                {
                    h = new RegNode { Root = root, FullPath = "", IsHive = true, Display = RootHiveName(root) };
                    hives[root] = h; byPath[root + "|"] = h; roots.Add(h);
                }
                return h;
            }
            RegNode KeyNode(int root, string path)
            {
                // Leading and trailing backslashes are trimmed, so "\Software\App\" and
                // "Software\App" land on the same node.
                path = path.Trim('\\');
                if (path.Length == 0) return HiveNode(root);
                string key = root + "|" + path;
                if (byPath.TryGetValue(key, out var existing)) return existing;
                int cut = path.LastIndexOf('\\');
                string parentPath = cut >= 0 ? path.Substring(0, cut) : "";
                string name = cut >= 0 ? path.Substring(cut + 1) : path;
                // Missing ancestors are created recursively. For example, root 2 with
                // "Software\Vendor\App" creates "Software", then "Vendor", then "App", and
                // attaches only the last one to the row.
                var parent = parentPath.Length == 0 ? HiveNode(root) : KeyNode(root, parentPath);
                var n = new RegNode { Root = root, FullPath = path, Display = name, Parent = parent };
                parent.Children.Add(n); byPath[key] = n;
                return n;
            }

            total = 0;
            // The four standard hives always appear, even with no rows. Root -1 or any other root
            // gets a hive only when a row uses it.
            foreach (int r in new[] { 0, 1, 2, 3 }) HiveNode(r);
            foreach (DataRow r in regSt.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // The component filter is applied only when the table has a Component_ column;
                // otherwise every row is kept.
                if (componentFilter != null && regSt.Data.Columns.Contains("Component_")
                    && !string.Equals(Cv(r["Component_"]), componentFilter, StringComparison.OrdinalIgnoreCase)) continue;
                int root = ParseRoot(Cv(r["Root"]));
                var keyNode = KeyNode(root, Cv(r["Key"]));
                keyNode.Values.Add(r);
                // Key-operation rows are counted here too, because RefreshRegValues is the step
                // that hides them.
                total++;
            }
            // After sorting, the hives read HKEY_CLASSES_ROOT, HKEY_CURRENT_USER,
            // HKEY_LOCAL_MACHINE, HKEY_USERS, then HKLM/HKCU, because 'E' sorts before 'L'.
            SortRegNodes(roots);
            return roots;
        }

        /// <summary>Show the full Registry tree. Rebuilt when the MSI changes.</summary>
        private void ShowRegistryForm(TableState regSt)
        {
            // The tree is reused while it was built for the same MSI path. ItemsSource is put back
            // only if something cleared it.
            if (_regRoots != null && _regTreeBuiltFor == _msiPath)
            {
                if (RegTree != null && RegTree.ItemsSource == null) RegTree.ItemsSource = _regRoots;
                if (FormRegistryPanel != null) FormRegistryPanel.Visibility = Visibility.Visible;
                return;
            }
            var roots = BuildRegRoots(regSt, null, out int total);
            // Only the hives are collapsed here; nodes below them keep whatever IsExpanded value
            // they were created with.
            foreach (var r in roots) r.IsExpanded = false;
            _regRoots = roots;
            _regTreeBuiltFor = _msiPath;
            RegTree.ItemsSource = roots;
            // The count covers all rows placed in the tree, for example "1 entry" or "12 entries".
            if (RegCount != null) RegCount.Text = total == 1 ? "1 entry" : total + " entries";
            // A new tree means any earlier value list and selection no longer apply, so they are
            // cleared.
            _regValueRows = null;
            if (RegValueList != null) RegValueList.ItemsSource = null;
            if (RegValuesTitle != null) RegValuesTitle.Text = "Select a key";
            if (FormRegistryPanel != null) FormRegistryPanel.Visibility = Visibility.Visible;
        }

        private static void SortRegNodes(ObservableCollection<RegNode> list)
        {
            // Hives come before keys, and then nodes are ordered by display name ignoring case.
            // Each child list is sorted recursively before its parent is added back.
            var sorted = list.OrderBy(n => n.IsHive ? 0 : 1).ThenBy(n => n.Display, StringComparer.OrdinalIgnoreCase).ToList();
            list.Clear();
            foreach (var n in sorted) { SortRegNodes(n.Children); list.Add(n); }
        }

        /// <summary>
        /// When the feature page's registry tree is visible, it is the one the shared handlers act
        /// on; otherwise the main tree is used.
        /// </summary>
        private TreeView? ActiveRegTree() => FeatRegTree is { IsVisible: true } ? FeatRegTree : RegTree;

        private RegNode? SelectedReg() => ActiveRegTree()?.SelectedItem as RegNode;

        /// <summary>After a registry change: update the edit count and, when the feature view is showing, drop the
        /// cached registry tree and refill the component's registry view.</summary>
        private void RegRefreshAfterEdit(RegNode node)
        {
            UpdateEditCount();
            var ft = FeatRegTree;
            // In the main tree the node was already changed in place, so only the edit count needs
            // updating.
            if (ft == null || !ft.IsVisible) return;
            _regRoots = null; // force rebuild
            // With _regRoots cleared and this path marker matching no real MSI path, the next
            // ShowRegistryForm always rebuilds the tree.
            _regTreeBuiltFor = "\0";
            if (_detailComp.Length == 0) return;
            int total = 0;
            // The total given to FillComponentRegistry is summed over all hives of the feature
            // view's tree.
            if (_featRegRoots != null) foreach (var h in _featRegRoots) total += CountRegRows(h);
            FillComponentRegistry(_detailComp, node, total);
        }

        private void RegTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null or non-RegNode selection clears the value list, the title and the editor.
            if (e.NewValue is not RegNode n)
            {
                _regValueRows = null;
                if (RegValueList != null) RegValueList.ItemsSource = null;
                if (RegValuesTitle != null) RegValuesTitle.Text = "Select a key";
                ClearRegValueEditor();
                return;
            }
            RefreshRegValues(n);
        }

        private void RefreshRegValues(RegNode node)
        {
            var rows = new ObservableCollection<RegValueRow>();
            foreach (DataRow r in node.Values)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                var vr = new RegValueRow(r);
                // Rows whose IsKeyOp is true stay on the node for the tree but are left out of the
                // value list.
                if (vr.IsKeyOp) continue; // key operations are not values
                rows.Add(vr);
            }
            MarkKeyPathReg(rows);
            _regValueRows = rows;
            if (RegValueList != null) RegValueList.ItemsSource = rows;
            if (RegValuesTitle != null)
            {
                // For example, root 2 and "Software\App" with three values gives the title
                // "HKEY_LOCAL_MACHINE\Software\App  ·  3 value(s)".
                string path = node.IsHive ? node.Display : RootHiveName(node.Root) + "\\" + node.FullPath;
                RegValuesTitle.Text = $"{path}  ·  {rows.Count} value(s)";
            }
            ClearRegValueEditor();
            // Selecting the first row raises SelectionChanged, which opens the editor for it.
            if (RegValueList != null && RegValueList.Items.Count > 0 && RegValueList.SelectedItem == null)
                RegValueList.SelectedIndex = 0;
        }

        /// <summary>Select the TreeView item under the mouse, like a file explorer.</summary>
        private void RegTree_RightDown(object sender, MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not TreeViewItem) dep = VisualTreeHelper.GetParent(dep);
            if (dep is TreeViewItem tvi) { tvi.IsSelected = true; tvi.Focus(); }
        }

        /// <summary>Select the value row under the mouse, like a file explorer.</summary>
        private void RegValueList_RightDown(object sender, MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not DataGridRow) dep = VisualTreeHelper.GetParent(dep);
            if (dep is DataGridRow row)
            {
                row.IsSelected = true;
                if (RegValueList != null) RegValueList.SelectedItem = row.Item;
            }
        }

        private static void SetRegExpanded(RegNode n, bool ex)
        {
            n.IsExpanded = ex;
            foreach (var c in n.Children) SetRegExpanded(c, ex);
        }
        private void RegExpand_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedReg(); if (sel == null) return;
            SetRegExpanded(sel, true);
        }
        private void RegCollapse_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedReg(); if (sel == null) return;
            // Descendants are collapsed before the node itself, so reopening it later does not
            // show an expanded subtree.
            foreach (var c in sel.Children) SetRegExpanded(c, false);
            sel.IsExpanded = false;
        }

        /// <summary>Component for a new registry value: the one the key's values already use, else that of any
        /// Registry row, else the first Component.</summary>
        private string? RegComponentFor(RegNode node)
        {
            // Tried in order: a Component already used by this key's rows, then the first Registry
            // row with any Component, then the first Component in the table.
            foreach (DataRow r in node.Values)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                var c = Cv(r["Component_"]);
                if (c.Length > 0) return c;
            }
            var ts = EnsureTableCached("Registry");
            if (ts != null)
                foreach (DataRow r in ts.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    var c = Cv(r["Component_"]);
                    if (c.Length > 0) return c;
                }
            var compTs = EnsureTableCached("Component");
            if (compTs != null)
                foreach (DataRow r in compTs.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    var c = Cv(r["Component"]);
                    if (c.Length > 0) return c;
                }
            return null;
        }

        private void RegAddValue_Click(object sender, RoutedEventArgs e)
        {
            var node = SelectedReg();
            if (node == null) return;
            // Values belong to a key path, and a hive has an empty FullPath, so it is refused.
            if (node.IsHive) { MstMessage("Select a key under the hive to add a value.", "New Value", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var regTs = EnsureTableCached("Registry");
            if (regTs == null) { MstMessage("This MSI has no Registry table.", "New Value", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            string? comp = RegComponentFor(node);
            if (comp == null) { MstMessage("No component is available to attach the value to.", "New Value", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var prompt = PromptRegValue("New Value", "", "REG_SZ", "");
            // A null prompt means the user cancelled, and no row is created.
            if (prompt == null) return;
            string name = prompt.Value.Item1;
            string type = prompt.Value.Item2;
            string dataText = prompt.Value.Item3;

            var row = regTs.Data.NewRow();
            // For example, name "Version" gives "reg_Version". An empty name gives "reg_" plus the
            // key's display name, such as "reg_App".
            string rk = SanitizeKey("reg_" + (name.Length > 0 ? name : node.Display));
            row["Registry"] = UniqueKey(regTs.Data, "Registry", rk);
            // Root is stored as the node's integer root written as a string, matching what
            // ParseRoot reads back.
            if (regTs.Data.Columns.Contains("Root")) row["Root"] = node.Root.ToString();
            if (regTs.Data.Columns.Contains("Key")) row["Key"] = node.FullPath;
            if (regTs.Data.Columns.Contains("Name")) row["Name"] = name;
            if (regTs.Data.Columns.Contains("Value")) row["Value"] = EncodeRegValue(type, dataText);
            if (regTs.Data.Columns.Contains("Component_")) row["Component_"] = comp;
            regTs.Data.Rows.Add(row);
            // Adding the row to node.Values as well keeps the displayed tree current without
            // rebuilding it.
            node.Values.Add(row);
            RegRefreshAfterEdit(node);
            // The value list is refilled here only when the main tree has this node selected.
            if (RegTree?.SelectedItem == node)
            {
                RefreshRegValues(node);
                SelectRegValueRow(row);
            }
        }

        private void RegValueList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any change that leaves no RegValueRow selected empties the editor.
            if (RegValueList?.SelectedItem is RegValueRow vr) ShowRegValueEditor(vr);
            else ClearRegValueEditor();
        }

        private void ClearRegValueEditor()
        {
            _regEditRow = null;
            if (RegValueEditorHost != null) RegValueEditorHost.Content = null;
        }

        private void ShowRegValueEditor(RegValueRow vr)
        {
            if (RegValueEditorHost == null) return;
            // _regEditorLoading is true while the editor is being built and is reset on both exit
            // paths below.
            _regEditorLoading = true;
            _regEditRow = vr;
            var row = vr.Row;
            // Fallback brushes are used when a theme resource cannot be found.
            var inputBg = TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            var inputBorder = TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            var lblFg = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var inputFg = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            // Key-operation rows get a read-only note instead of fields.
            if (vr.IsKeyOp)
            {
                var note = new TextBlock
                {
                    Text = "This row is a key operation (+, -, or *) and has no editable value.",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = lblFg,
                    Margin = new Thickness(12, 12, 12, 12)
                };
                ThemeFloatContent(note);
                RegValueEditorHost.Content = note;
                _regEditorLoading = false;
                return;
            }

            // The stored Value text is split into a type and the data shown in the Data field.
            var (curType, curData) = DecodeRegValue(Cv(row["Value"]));

            TextBlock FieldLabel(string text) => new TextBlock
            {
                Text = text,
                Foreground = lblFg,
                VerticalAlignment = VerticalAlignment.Center
            };

            void ThemeField(Border field, TextBox box)
            {
                // Resource references replace the brushes passed at creation, so the fields follow
                // a later theme switch.
                field.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
                field.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");
                box.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
                box.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextPrimaryBrush");
            }

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            // The label column is a fixed 46 pixels wide, and the field column takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lName = FieldLabel("Name");
            var (bNameField, bName) = MakeRoundedField(Cv(row["Name"]), inputBg, inputBorder, inputFg, false, null, "📁", "Browse");
            ThemeField(bNameField, bName);
            bNameField.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(lName, 0); Grid.SetColumn(lName, 0); Grid.SetRow(bNameField, 0); Grid.SetColumn(bNameField, 1);
            grid.Children.Add(lName); grid.Children.Add(bNameField);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lData = FieldLabel("Data");
            var (bDataField, bData) = MakeRoundedField(curData, inputBg, inputBorder, inputFg, true, null, "📁", "Browse");
            ThemeField(bDataField, bData);
            bDataField.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(lData, 1); Grid.SetColumn(lData, 0); Grid.SetRow(bDataField, 1); Grid.SetColumn(bDataField, 1);
            grid.Children.Add(lData); grid.Children.Add(bDataField);

            // The editor's state, shared with the write-back handlers.
            var reg = new RegEditorScope { page = this, lblFg = lblFg, nameBox = bName, dataBox = bData, curType = curType };
            // Edits are written back when a box loses focus, not on each keystroke.
            bName.LostFocus += reg.OnNameEdited;
            bData.LostFocus += reg.OnDataEdited;

            RegValueEditorHost.Content = grid;
            _regEditorLoading = false;
        }

        // Ties the text colour of content shown on its own in the editor host to the theme, so it
        // follows a theme switch.
        private static void ThemeFloatContent(FrameworkElement content) =>
            content.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextSecondaryBrush");

        private void RegDeleteValue_Click(object sender, RoutedEventArgs e)
        {
            var vr = RegValueList?.SelectedItem as RegValueRow;
            if (vr == null) return;
            var node = SelectedReg();
            // The check skips rows that are already deleted. A row added since the last accept is
            // removed from the table by Delete rather than marked as deleted.
            if (vr.Row.RowState != DataRowState.Deleted) vr.Row.Delete();
            // The row is also removed from the node, so the tree and value list no longer show it.
            node?.Values.Remove(vr.Row);
            // Without a selected key, only the edit count is updated and the value list is not
            // refilled.
            if (node != null) RegRefreshAfterEdit(node); else UpdateEditCount();
            if (node != null) RefreshRegValues(node);
        }
    }
}
