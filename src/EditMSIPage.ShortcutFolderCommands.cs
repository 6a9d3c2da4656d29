/*
 * Drives the Shortcuts page of an MSI editor by editing the package's cached Shortcut and
 * Directory tables in place. Menu handlers add, rename, delete, copy and paste rows, then call
 * UpdateEditCount and RebuildScTree so the tree reflects the tables again. Helpers follow
 * Directory_Parent links to build labels, paths and ancestry checks, stopping after 64 steps or at
 * a row that is its own parent. Key lookups ignore case and skip deleted rows. Copy keeps a
 * reference to one live row in _scClipShortcut or _scClipFolder and clears the other, and paste
 * duplicates rows under fresh unique keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfTreeView = System.Windows.Controls.TreeView;
using WpfTreeViewItem = System.Windows.Controls.TreeViewItem;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ==================== Shortcuts page (build from the MSI's own tables) ====================

        private void ScTree_RightDown(object sender, WpfMouseButtonEventArgs e)
        {
            // Walks up the visual tree from the element actually hit, so a right-click on the text
            // or icon inside an item still finds the TreeViewItem that owns it.
            DependencyObject source = e.OriginalSource as DependencyObject;
            while (source != null && !(source is WpfTreeViewItem))
                source = VisualTreeHelper.GetParent(source);

            if (source is WpfTreeViewItem item)
            {
                // Selecting and focusing on button-down makes SelectedSc, which the context menu
                // and every command read, refer to the item under the mouse rather than the
                // previous selection.
                item.IsSelected = true;
                item.Focus();
            }
        }

        private void ScExpand_Click(object sender, RoutedEventArgs e)
        {
            DirNode node = SelectedSc();
            if (node != null)
                SetExpanded(node, true);
        }

        private void ScCollapse_Click(object sender, RoutedEventArgs e)
        {
            DirNode node = SelectedSc();
            if (node == null) return;
            // Each child's subtree is collapsed through SetExpanded, but the node itself is only
            // flagged collapsed, which leaves the work on its descendants to the loop.
            foreach (DirNode child in node.Children)
                SetExpanded(child, false);
            node.IsExpanded = false;
        }

        /// <summary>
        /// Prefers the Component_ of the first live, non-empty row in the folder's Files list, so a
        /// new shortcut joins the component its neighbours already use, and otherwise asks
        /// ComponentInDirectory, which may return null.
        /// </summary>
        private string ScComponentFor(DirNode node)
        {
            foreach (DataRow row in node.Files)
            {
                if (row.RowState != DataRowState.Deleted && row.Table.Columns.Contains("Component_"))
                {
                    string comp = Cv(row["Component_"]);
                    if (comp.Length > 0) return comp;
                }
            }
            return ComponentInDirectory(node.Key);
        }

        /// <summary>
        /// Only targets of the form [#key] or [!key] with a non-empty key qualify. For example,
        /// "[#app.exe]" has length 10, so Substring(2, 7) gives "app.exe", and that File row's
        /// Component_ is returned; anything else returns "".
        /// </summary>
        private string ComponentForTarget(string target)
        {
            string t = (target ?? "").Trim();
            if (t.Length <= 3 || t[0] != '[' || t[t.Length - 1] != ']' || (t[1] != '#' && t[1] != '!'))
                return "";
            DataRow fileRow = FindTableRow("File", "File", t.Substring(2, t.Length - 3));
            if (fileRow == null || !fileRow.Table.Columns.Contains("Component_"))
                return "";
            return Cv(fileRow["Component_"]);
        }

        /// <summary>
        /// Returns the existing Directory row for the key. It only creates a row for keys listed in
        /// ScDestinationKeys. It returns null for a blank key, an unknown non-standard key, or a
        /// Directory table without a Directory column.
        /// </summary>
        private DataRow EnsureDirectoryRow(string dirKey)
        {
            if (string.IsNullOrWhiteSpace(dirKey)) return null;

            DataRow existing = FindTableRow("Directory", "Directory", dirKey);
            if (existing != null) return existing;

            if (!ScDestinationKeys.Contains(dirKey, StringComparer.OrdinalIgnoreCase))
                return null;

            TableState dirState = EnsureTableCached("Directory");
            if (dirState == null || !dirState.Data.Columns.Contains("Directory"))
                return null;

            // A created standard folder hangs off TARGETDIR with DefaultDir ".", which in Windows
            // Installer means no subdirectory of its own, so the folder resolves to the standard
            // location itself. The caller is left to update the edit count.
            DataRow row = dirState.Data.NewRow();
            row["Directory"] = dirKey;
            if (dirState.Data.Columns.Contains("Directory_Parent"))
                row["Directory_Parent"] = "TARGETDIR";
            if (dirState.Data.Columns.Contains("DefaultDir"))
                row["DefaultDir"] = ".";
            dirState.Data.Rows.Add(row);
            return row;
        }

        private void ScNewShortcut_Click(object sender, RoutedEventArgs e)
        {
            TableState scState = EnsureTableCached("Shortcut");
            if (scState == null)
            {
                MstMessage("This MSI has no Shortcut table.", "New Shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With no folder selected, the dialog starts on DesktopFolder and an empty component.
            DirNode folder = SelectedScFolder();
            ShortcutData initial = new ShortcutData
            {
                Name = "New Shortcut",
                Directory = folder?.Key ?? "DesktopFolder",
                Component = (folder != null ? ScComponentFor(folder) : null) ?? ""
            };

            ShortcutData data = PromptShortcut("New Shortcut", initial);
            if (data == null) return;

            // A blank directory from the dialog falls back to the selected folder's key. If that
            // is missing too, the empty key makes EnsureDirectoryRow return null and the warning
            // below is shown.
            string dirKey = data.Directory.Length > 0 ? data.Directory : (folder?.Key ?? "");
            // The shortcut's Directory_ must name a real Directory row. For a standard destination
            // that the package lacks, this call adds the row before the shortcut references it.
            if (EnsureDirectoryRow(dirKey) == null)
            {
                MstMessage("The folder “" + dirKey + "” is not defined in this package and is not a standard shortcut location.", "New Shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string component = data.Component.Trim();
            // When the dialog leaves the component blank, the code tries the component that
            // installs into the chosen directory before giving up.
            if (component.Length == 0)
                component = ComponentInDirectory(dirKey) ?? "";
            if (component.Length == 0)
            {
                MstMessage("Choose the component the shortcut installs with.\n\nWindows Installer creates a shortcut when its component installs and removes it when that component goes, so a shortcut has to name one. Choosing a target file fills it in by itself.", "New Shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The typed component is checked against the Component table, ignoring case, so a
            // shortcut can never reference a component that does not exist.
            if (FindTableRow("Component", "Component", component) == null)
            {
                MstMessage("“" + component + "” is not a component in this package.\n\nPick one from the list.", "New Shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DataRow row = scState.Data.NewRow();
            string name = data.Name.Length > 0 ? data.Name : "Shortcut";
            // The primary key is derived from the display name with an "sc_" prefix, then passed
            // through SanitizeKey and UniqueKey so it differs from every key already in the
            // Shortcut column.
            row["Shortcut"] = UniqueKey(scState.Data, "Shortcut", SanitizeKey("sc_" + name));
            if (scState.Data.Columns.Contains("Directory_"))
                row["Directory_"] = dirKey;
            if (scState.Data.Columns.Contains("Component_"))
                row["Component_"] = component;
            // Key, directory and component are set here, and WriteShortcutData fills the remaining
            // columns from the dialog data before the row joins the table.
            WriteShortcutData(row, data);
            scState.Data.Rows.Add(row);

            // RebuildScTree creates new node objects, so the new leaf can only be selected after
            // the rebuild has run.
            UpdateEditCount();
            RebuildScTree();
            SelectScLeaf(row);
        }

        // ---- Folders ----

        private void ScNewFolder_Click(object sender, RoutedEventArgs e)
        {
            DirNode parent = SelectedScFolder();
            if (parent == null)
            {
                MstMessage("Select the folder to create the new one inside.", "New Folder", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            TableState dirState = EnsureTableCached("Directory");
            if (dirState == null || !dirState.Data.Columns.Contains("Directory"))
            {
                MstMessage("This MSI has no Directory table.", "New Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string input = PromptText("New Folder", "Name", "New Folder");
            if (string.IsNullOrWhiteSpace(input)) return;
            string name = input.Trim();

            // The parent must exist as a Directory row, created here if it is a standard
            // destination, so the new row's Directory_Parent points at something real.
            if (EnsureDirectoryRow(parent.Key) == null)
            {
                MstMessage("The folder “" + parent.Key + "” is not defined in this package and is not a standard shortcut location, so nothing can be nested inside it.", "New Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The key comes from the typed name, made valid and unique within the Directory
            // column. The display name goes into DefaultDir separately.
            string key = UniqueKey(dirState.Data, "Directory", SanitizeKey(name));
            DataRow row = dirState.Data.NewRow();
            row["Directory"] = key;
            if (dirState.Data.Columns.Contains("Directory_Parent"))
                row["Directory_Parent"] = parent.Key;
            if (dirState.Data.Columns.Contains("DefaultDir"))
                row["DefaultDir"] = MakeDefaultDir(name, "");
            dirState.Data.Rows.Add(row);

            UpdateEditCount();
            RebuildScTree();
            // The folder is found again by key after the rebuild, because the old nodes no longer
            // exist.
            SelectScFolder(key);
        }

        private void SelectScFolder(string dirKey)
        {
            // Without a built tree, or with an empty key, there is nothing to find.
            if (_scRoots == null || ScTree == null || dirKey.Length == 0) return;

            // A depth-first search that matches only folder nodes, so a shortcut leaf whose key
            // happens to equal the directory key is never picked.
            DirNode FindFolder(IEnumerable<DirNode> nodes)
            {
                foreach (DirNode n in nodes)
                {
                    if (!n.IsShortcut && string.Equals(n.Key, dirKey, StringComparison.OrdinalIgnoreCase))
                        return n;
                    DirNode hit = FindFolder(n.Children);
                    if (hit != null) return hit;
                }
                return null;
            }

            DirNode node = FindFolder(_scRoots);
            if (node == null) return;

            // Every ancestor is expanded first, so the node's container exists and can be revealed
            // and selected.
            for (DirNode p = node.Parent; p != null; p = p.Parent)
                p.IsExpanded = true;
            RevealTreeNode(ScTree, node);
        }

        /// <summary>
        /// Builds the location choices. Each standard destination is listed as itself, followed by
        /// each other Directory row whose parent chain reaches a standard destination, labelled
        /// with the path from that destination.
        /// </summary>
        private List<(string Key, string Label)> ScLocationKeys()
        {
            var result = new List<(string Key, string Label)>();
            foreach (string key in ScDestinationKeys)
                result.Add((key, key));

            TableState dirState = EnsureTableCached("Directory");
            // Without a Directory_Parent column no chain can be followed, so only the standard
            // destinations are offered.
            if (dirState == null || !dirState.Data.Columns.Contains("Directory") || !dirState.Data.Columns.Contains("Directory_Parent"))
                return result;

            var parent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var label = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // For example, with B (DefaultDir "Sub", parent A) and A (DefaultDir "TOOLS|Tools",
            // parent DesktopFolder), B's path grows from "Sub" to "Tools\Sub" and returns
            // "DesktopFolder\Tools\Sub". A broken chain, a self-parent or 64 steps give "".
            string PathFromDestination(string key)
            {
                string path = "";
                for (int i = 0; i < 64; i++)
                {
                    if (!parent.TryGetValue(key, out string up) || up.Length == 0)
                        return "";
                    if (string.Equals(up, key, StringComparison.OrdinalIgnoreCase))
                        return "";
                    path = path.Length == 0 ? label[key] : label[key] + "\\" + path;
                    if (ScDestinationKeys.Contains(up, StringComparer.OrdinalIgnoreCase))
                        return up + "\\" + path;
                    key = up;
                }
                return "";
            }

            foreach (DataRow row in dirState.Data.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                string key = Cv(row["Directory"]);
                // If a key appears more than once, the first live row wins. The parent and label
                // maps always receive the same keys, so label[key] inside PathFromDestination
                // cannot miss.
                if (key.Length == 0 || parent.ContainsKey(key)) continue;
                parent[key] = Cv(row["Directory_Parent"]);
                string name = MsiLongDirName(dirState.Data.Columns.Contains("DefaultDir") ? Cv(row["DefaultDir"]) : "");
                label[key] = name.Length > 0 ? name : key;
            }

            foreach (string key in parent.Keys)
            {
                // Standard destinations were already added with their own key as label, so they
                // are skipped here to avoid listing them twice.
                if (ScDestinationKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) continue;
                string path = PathFromDestination(key);
                if (path.Length > 0)
                    result.Add((key, path));
            }
            return result;
        }

        // What a context menu should offer depends on what was right-clicked, because some of
        // these folders belong to Windows Installer rather than to the package and renaming
        // them - or worse, deleting one and taking the rest of the path with it - would be
        // wrong rather than a no-op.

        private static bool IsFixedFolder(DirNode n)
        {
            // A node with no Directory row counts as fixed, and so does any key in
            // MsiSystemFolders, even when the package has its own row for it.
            return n.DirRow == null || MsiSystemFolders.Contains(n.Key);
        }

        private void ScTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            DirNode node = SelectedSc();
            if (node == null)
            {
                // With nothing selected, marking the event handled stops the menu from opening at
                // all.
                e.Handled = true;
                return;
            }

            static void Show(UIElement item, bool visible)
            {
                item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            // Folders split into editable and fixed, and shortcuts are always editable. For
            // example, on a fixed folder such as DesktopFolder, New Folder, New Shortcut, Expand
            // and Collapse show while Rename, Delete and Copy hide. On a shortcut only Rename,
            // Delete, Copy and possibly Paste show.
            bool editableFolder = !node.IsShortcut && !IsFixedFolder(node);
            bool isFolder = !node.IsShortcut;
            bool editable = node.IsShortcut | editableFolder;
            bool fixedFolder = !node.IsShortcut && !editableFolder;
            // Paste needs both a live clipboard row and a folder to paste into, as ScPaste_Click
            // requires.
            bool canPaste = ScClipboardHasItem && SelectedScFolder() != null;

            Show(ScMenuNewFolder, isFolder);
            Show(ScMenuNewShortcut, isFolder);
            Show(ScMenuRename, editable);
            Show(ScMenuDelete, editable);
            Show(ScMenuCopy, editable);
            Show(ScMenuPaste, canPaste);
            Show(ScMenuExpand, fixedFolder);
            Show(ScMenuCollapse, fixedFolder);
            // The first separator appears only on folders that have a Rename/Delete/Copy or Paste
            // group after the New items. The second appears only on fixed folders, ahead of Expand
            // and Collapse.
            Show(ScMenuSep1, isFolder && (editable | canPaste));
            Show(ScMenuSep2, (isFolder | editable | canPaste) & fixedFolder);
        }

        private void ScRename_Click(object sender, RoutedEventArgs e)
        {
            DirNode node = SelectedSc();
            if (node == null) return;

            if (node.IsShortcut && node.ScRow != null)
            {
                string input = PromptText("Rename Shortcut", "Name", node.Display);
                if (string.IsNullOrWhiteSpace(input)) return;
                string name = input.Trim();
                if (!node.ScRow.Table.Columns.Contains("Name")) return;
                // The Name column receives whatever FileNameField makes of the typed name, while
                // the tree shows the plain name. The node is updated in place without a rebuild,
                // so the selection and expansion stay as they are.
                node.ScRow["Name"] = FileNameField(name);
                node.Display = name;
                UpdateEditCount();
                return;
            }

            // Folders Windows Installer resolves itself have no package-owned name, so renaming is
            // refused.
            if (node.DirRow == null || IsFixedFolder(node))
            {
                MstMessage("“" + node.Display + "” is a folder Windows Installer resolves for itself, so it has no name of this package's to change.", "Rename", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string folderInput = PromptText("Rename Folder", "Name", node.Display);
            if (string.IsNullOrWhiteSpace(folderInput)) return;
            string folderName = folderInput.Trim();
            if (node.DirRow.Table.Columns.Contains("DefaultDir"))
                node.DirRow["DefaultDir"] = MakeDefaultDir(folderName, Cv(node.DirRow["DefaultDir"]));
            node.Display = folderName;
            UpdateEditCount();
        }

        private void ScDelete_Click(object sender, RoutedEventArgs e)
        {
            DirNode node = SelectedSc();
            if (node == null) return;

            if (node.IsShortcut && node.ScRow != null)
            {
                if (MstMessage("Delete shortcut “" + node.Display + "”?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // DataRow.Delete marks a loaded row as Deleted but detaches a row added in this
                // session, so the state check avoids deleting a row twice.
                if (node.ScRow.RowState != DataRowState.Deleted)
                    node.ScRow.Delete();
                UpdateEditCount();
                RebuildScTree();
                return;
            }

            if (node.DirRow == null || IsFixedFolder(node))
            {
                MstMessage("“" + node.Display + "” is a standard destination, not a folder this package created, so it cannot be deleted here.", "Delete", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The subtree is the selected folder plus every folder below it, in parent-first
            // order. Shortcut nodes are left out because they are handled through each folder's
            // Files list.
            List<DirNode> subtree = ScFolderSubtree(node);
            // If any folder in the subtree is a component's install directory, the whole delete is
            // refused, because removing that Directory row would leave the component pointing at a
            // missing row.
            foreach (DirNode folder in subtree)
            {
                string comp = ComponentInDirectory(folder.Key);
                if (comp != null && comp.Length > 0)
                {
                    MstMessage($"“{folder.Display}” is where component “{comp}” installs, so it holds more than shortcuts and cannot be deleted from this view.", "Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Live shortcut rows across the whole subtree are counted for the prompt. For example,
            // 3 gives "Delete folder “X” and the 3 shortcuts in it?" and 0 gives the plain
            // question.
            int count = 0;
            foreach (DirNode folder in subtree)
                count += folder.Files.Count(f => f.RowState != DataRowState.Deleted);

            string question = count == 0
                ? "Delete folder “" + node.Display + "”?"
                : count == 1
                    ? "Delete folder “" + node.Display + "” and the 1 shortcut in it?"
                    : $"Delete folder “{node.Display}” and the {count} shortcuts in it?";

            if (MstMessage(question, "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Each folder's shortcuts go before its own Directory row. Both checks skip rows
            // already deleted, or detached because they were added and then removed in this
            // session.
            foreach (DirNode folder in subtree)
            {
                foreach (DataRow row in folder.Files)
                {
                    if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                        row.Delete();
                }
                if (folder.DirRow != null && folder.DirRow.RowState != DataRowState.Deleted && folder.DirRow.RowState != DataRowState.Detached)
                    folder.DirRow.Delete();
            }

            UpdateEditCount();
            RebuildScTree();
        }

        // ---- Copy / Paste ----

        private static bool ScClipLive(DataRow r)
        {
            // A clipped row that has since been deleted or detached no longer counts, so Paste
            // disappears from the menu instead of copying a dead row.
            return r != null && r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached;
        }

        private bool ScClipboardHasItem => ScClipLive(_scClipShortcut) || ScClipLive(_scClipFolder);

        private void ScCopy_Click(object sender, RoutedEventArgs e)
        {
            DirNode node = SelectedSc();
            if (node == null) return;

            if (node.IsShortcut && node.ScRow != null)
            {
                // The clipboard holds a reference to the row, not a snapshot, so a later paste
                // copies the row's current values. Only one of the two slots is set at a time.
                _scClipShortcut = node.ScRow;
                _scClipFolder = null;
                return;
            }

            // Standard destinations cannot be copied, because a copy would be a second Directory
            // row for the same system folder.
            if (node.DirRow == null || IsFixedFolder(node))
            {
                MstMessage("“" + node.Display + "” is a standard destination, so a copy of it would be a second name for the same folder.", "Copy", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _scClipFolder = node.DirRow;
            _scClipShortcut = null;
        }

        private void ScPaste_Click(object sender, RoutedEventArgs e)
        {
            if (!ScClipboardHasItem) return;

            DirNode target = SelectedScFolder();
            if (target == null) return;

            TableState scState = EnsureTableCached("Shortcut");
            TableState dirState = EnsureTableCached("Directory");
            // Both tables are required even for a shortcut paste, since pasting may need to create
            // the target's Directory row.
            if (scState == null || dirState == null) return;

            // The target must exist as a Directory row, or be created here as a standard
            // destination, before pasted rows can reference it.
            if (EnsureDirectoryRow(target.Key) == null)
            {
                MstMessage("The folder “" + target.Key + "” is not defined in this package and is not a standard shortcut location, so nothing can be pasted into it.", "Paste", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DataTable scData = scState.Data;
            DataTable dirData = dirState.Data;

            // Copies one folder row with a fresh unique key under the given parent and the given
            // name. It then copies the folder's live shortcuts into the new key and recurses into
            // each child folder, so the whole branch is duplicated.
            string PasteFolder(DataRow src, string parentKey, string name)
            {
                string newKey = UniqueKey(dirData, "Directory", SanitizeKey(name));
                DataRow copy = dirData.NewRow();
                foreach (DataColumn col in dirData.Columns)
                    copy[col.ColumnName] = src[col.ColumnName];
                copy["Directory"] = newKey;
                if (dirData.Columns.Contains("Directory_Parent"))
                    copy["Directory_Parent"] = parentKey;
                if (dirData.Columns.Contains("DefaultDir"))
                    copy["DefaultDir"] = MakeDefaultDir(name, dirData.Columns.Contains("DefaultDir") ? Cv(src["DefaultDir"]) : "");
                dirData.Rows.Add(copy);

                string srcKey = Cv(src["Directory"]);
                // Copies are added under newKey, never srcKey, so this query and the child query
                // below cannot pick up rows this paste has just added.
                foreach (DataRow sc in ScRowsIn(srcKey))
                {
                    DataRow scCopy = scData.NewRow();
                    foreach (DataColumn col in scData.Columns)
                        scCopy[col.ColumnName] = sc[col.ColumnName];
                    if (scData.Columns.Contains("Shortcut"))
                        scCopy["Shortcut"] = UniqueKey(scData, "Shortcut", SanitizeKey("sc_" + ScDisplayName(sc)));
                    if (scData.Columns.Contains("Directory_"))
                        scCopy["Directory_"] = newKey;
                    scData.Rows.Add(scCopy);
                }

                foreach (DataRow child in ScChildDirRows(srcKey))
                {
                    string childName = MsiLongDirName(dirData.Columns.Contains("DefaultDir") ? Cv(child["DefaultDir"]) : "");
                    if (childName.Length == 0)
                        childName = Cv(child["Directory"]);
                    PasteFolder(child, newKey, childName);
                }
                return newKey;
            }

            // A clipped shortcut takes precedence. Its name is made unique among the shortcuts
            // already in the target, so pasting "App" where "App" exists gives "App (2)".
            if (ScClipLive(_scClipShortcut))
            {
                DataRow src = _scClipShortcut;
                if (src != null)
                {
                    DataRow copy = scData.NewRow();
                    foreach (DataColumn col in scData.Columns)
                        copy[col.ColumnName] = src[col.ColumnName];
                    string name = UniqueNameIn(ScNamesIn(target.Key), ScDisplayName(src));
                    if (scData.Columns.Contains("Shortcut"))
                        copy["Shortcut"] = UniqueKey(scData, "Shortcut", SanitizeKey("sc_" + name));
                    if (scData.Columns.Contains("Directory_"))
                        copy["Directory_"] = target.Key;
                    if (scData.Columns.Contains("Name"))
                        copy["Name"] = FileNameField(name);
                    scData.Rows.Add(copy);
                    UpdateEditCount();
                    RebuildScTree();
                    SelectScLeaf(copy);
                    return;
                }
            }

            DataRow folderRow = _scClipFolder;
            if (folderRow == null) return;

            string folderKey = Cv(folderRow["Directory"]);
            // Pasting a folder into itself or a descendant would put the copy inside the source
            // branch, and the recursive copy would then keep finding its own output.
            if (ScIsSelfOrDescendant(target.Key, folderKey))
            {
                MstMessage("A folder cannot be pasted into itself or into one of its own subfolders.", "Paste", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The label shown is the long part of DefaultDir, falling back to the key when that is
            // empty or ".", and then made unique among the target's subfolder names.
            string folderName = MsiLongDirName(dirData.Columns.Contains("DefaultDir") ? Cv(folderRow["DefaultDir"]) : "");
            if (folderName.Length == 0)
                folderName = folderKey;

            string pastedKey = PasteFolder(folderRow, target.Key, UniqueNameIn(ScDirNamesIn(target.Key), folderName));
            UpdateEditCount();
            RebuildScTree();
            SelectScFolder(pastedKey);
        }

        private bool ScIsSelfOrDescendant(string dirKey, string ancestorKey)
        {
            // Walks up from dirKey through Directory_Parent. It returns true on reaching
            // ancestorKey. It stops with false at a missing row, whose empty parent ends the loop,
            // at a row that is its own parent, or after 64 steps. For example, B under A under
            // DesktopFolder, with ancestor A: B fails the match, then A matches.
            string key = dirKey;
            for (int i = 0; i < 64 && key.Length > 0; i++)
            {
                if (string.Equals(key, ancestorKey, StringComparison.OrdinalIgnoreCase))
                    return true;
                DataRow row = FindTableRow("Directory", "Directory", key);
                string up = row != null && row.Table.Columns.Contains("Directory_Parent") ? Cv(row["Directory_Parent"]) : "";
                if (string.Equals(up, key, StringComparison.OrdinalIgnoreCase))
                    return false;
                key = up;
            }
            return false;
        }

        private List<DataRow> ScRowsIn(string dirKey)
        {
            var rows = new List<DataRow>();
            TableState scState = EnsureTableCached("Shortcut");
            if (scState == null || !scState.Data.Columns.Contains("Directory_"))
                return rows;
            foreach (DataRow row in scState.Data.Rows)
            {
                // The key comparison ignores case, matching the lookups used everywhere else on
                // this page.
                if (row.RowState != DataRowState.Deleted && string.Equals(Cv(row["Directory_"]), dirKey, StringComparison.OrdinalIgnoreCase))
                    rows.Add(row);
            }
            return rows;
        }

        private List<DataRow> ScChildDirRows(string dirKey)
        {
            var rows = new List<DataRow>();
            TableState dirState = EnsureTableCached("Directory");
            if (dirState == null || !dirState.Data.Columns.Contains("Directory_Parent") || !dirState.Data.Columns.Contains("Directory"))
                return rows;
            foreach (DataRow row in dirState.Data.Rows)
            {
                // A row whose parent is itself is excluded, so a self-parented root is never
                // treated as its own child.
                if (row.RowState != DataRowState.Deleted
                    && !string.Equals(Cv(row["Directory"]), dirKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Cv(row["Directory_Parent"]), dirKey, StringComparison.OrdinalIgnoreCase))
                    rows.Add(row);
            }
            return rows;
        }

        private HashSet<string> ScNamesIn(string dirKey)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in ScRowsIn(dirKey))
                names.Add(ScDisplayName(row));
            return names;
        }

        private HashSet<string> ScDirNamesIn(string dirKey)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in ScChildDirRows(dirKey))
                names.Add(MsiLongDirName(row.Table.Columns.Contains("DefaultDir") ? Cv(row["DefaultDir"]) : ""));
            return names;
        }

        private static List<DirNode> ScFolderSubtree(DirNode root)
        {
            var outp = new List<DirNode>();
            // Walks in preorder, so parents come before their children. A shortcut node is skipped
            // together with anything beneath it.
            void Walk(DirNode d)
            {
                if (d.IsShortcut) return;
                outp.Add(d);
                foreach (DirNode c in d.Children)
                    Walk(c);
            }
            Walk(root);
            return outp;
        }

        private static string UniqueNameIn(HashSet<string> used, string name)
        {
            // An empty name becomes "Item". Clashes get " (2)" up to " (999)", and if every
            // candidate is taken the original name is returned unchanged.
            if (name.Length == 0) name = "Item";
            if (!used.Contains(name)) return name;
            for (int i = 2; i < 1000; i++)
            {
                string candidate = name + " (" + i + ")";
                if (!used.Contains(candidate)) return candidate;
            }
            return name;
        }

        private static string MsiLongDirName(string defaultDir)
        {
            if (string.IsNullOrEmpty(defaultDir)) return "";
            // DefaultDir is "target:source", and each half may be "short|long". For example,
            // "PROGRA~1|Program Files:Src" keeps "PROGRA~1|Program Files" and returns "Program
            // Files". A "." result, meaning no subdirectory, becomes "".
            int colon = defaultDir.IndexOf(':');
            string target = colon >= 0 ? defaultDir.Substring(0, colon) : defaultDir;
            int bar = target.IndexOf('|');
            string longName = bar >= 0 ? target.Substring(bar + 1) : target;
            return longName == "." ? "" : longName;
        }

        private DataRow FindTableRow(string table, string keyCol, string keyValue)
        {
            // An empty key matches nothing. Otherwise the first live row whose key column equals
            // the value, ignoring case, is returned.
            if (string.IsNullOrEmpty(keyValue)) return null;
            TableState state = EnsureTableCached(table);
            if (state == null || !state.Data.Columns.Contains(keyCol)) return null;
            foreach (DataRow row in state.Data.Rows)
            {
                if (row.RowState != DataRowState.Deleted && string.Equals(Cv(row[keyCol]), keyValue, StringComparison.OrdinalIgnoreCase))
                    return row;
            }
            return null;
        }

        private string ResolveDirectoryPath(string dirKey)
        {
            if (string.IsNullOrWhiteSpace(dirKey)) return "";

            var parts = new List<string>();
            string key = dirKey;
            string top = dirKey;
            // Climbs until the row's parent is empty, TARGETDIR or itself, or until a key has no
            // row. The top row's own name is not added. For example, B (Sub) under A (Tools) under
            // DesktopFolder, whose parent is TARGETDIR, gives "[DesktopFolder]Tools\Sub". An
            // unknown key gives "[key]".
            for (int i = 0; i < 64 && key.Length > 0; i++)
            {
                DataRow row = FindTableRow("Directory", "Directory", key);
                if (row == null) break;
                top = key;
                string up = row.Table.Columns.Contains("Directory_Parent") ? Cv(row["Directory_Parent"]) : "";
                if (up.Length == 0
                    || string.Equals(up, "TARGETDIR", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(up, key, StringComparison.OrdinalIgnoreCase))
                    break;
                string name = MsiLongDirName(row.Table.Columns.Contains("DefaultDir") ? Cv(row["DefaultDir"]) : "");
                if (name.Length > 0)
                    parts.Insert(0, name);
                key = up;
            }

            string path = string.Join("\\", parts);
            return path.Length > 0 ? "[" + top + "]" + path : "[" + top + "]";
        }

        private string ResolveFilePath(string fileKey)
        {
            DataRow fileRow = FindTableRow("File", "File", fileKey);
            if (fileRow == null) return "";

            string fileName = fileRow.Table.Columns.Contains("FileName") ? Cv(fileRow["FileName"]) : "";
            // FileName may be "short|long", and only the long part is kept. For example,
            // "APP~1.EXE|App.exe" becomes "App.exe".
            int bar = fileName.IndexOf('|');
            if (bar >= 0)
                fileName = fileName.Substring(bar + 1);

            string comp = fileRow.Table.Columns.Contains("Component_") ? Cv(fileRow["Component_"]) : "";
            DataRow compRow = FindTableRow("Component", "Component", comp);
            string dir = compRow != null && compRow.Table.Columns.Contains("Directory_") ? Cv(compRow["Directory_"]) : "";
            // The file's folder is the Directory_ of its component, so a file in a component
            // installing to B from the example above becomes "[DesktopFolder]Tools\Sub\App.exe".
            string dirPath = ResolveDirectoryPath(dir);

            if (dirPath.Length == 0) return fileName;
            if (fileName.Length <= 0) return dirPath;
            return dirPath + "\\" + fileName;
        }

        private bool IsFeatureName(string name)
        {
            return name.Length > 0 && FindTableRow("Feature", "Feature", name) != null;
        }

        private string ComponentKeyPathFile(string compKey)
        {
            DataRow compRow = FindTableRow("Component", "Component", compKey);
            // KeyPath counts only when it names a File row, since it can also point at other
            // tables or be empty.
            if (compRow == null || !compRow.Table.Columns.Contains("KeyPath")) return "";
            string keyPath = Cv(compRow["KeyPath"]);
            if (FindTableRow("File", "File", keyPath) == null) return "";
            return keyPath;
        }

        private string FeatureForComponent(string compKey)
        {
            if (compKey.Length == 0) return "";
            TableState fcState = EnsureTableCached("FeatureComponents");
            if (fcState == null || !fcState.Data.Columns.Contains("Feature_") || !fcState.Data.Columns.Contains("Component_"))
                return "";
            foreach (DataRow row in fcState.Data.Rows)
            {
                // When a component belongs to several features, the first live FeatureComponents
                // row decides.
                if (row.RowState != DataRowState.Deleted && string.Equals(Cv(row["Component_"]), compKey, StringComparison.OrdinalIgnoreCase))
                    return Cv(row["Feature_"]);
            }
            return "";
        }

        private string ShortcutTargetPath(DataRow scRow, string target)
        {
            target = (target ?? "").Trim();
            // A [#key] or [!key] target resolves straight to that file's path when the file is
            // found.
            if (target.Length > 3 && target[0] == '[' && target[target.Length - 1] == ']'
                && (target[1] == '#' || target[1] == '!'))
            {
                string fileKey = target.Substring(2, target.Length - 3);
                string filePath = ResolveFilePath(fileKey);
                if (filePath.Length > 0) return filePath;
            }

            string comp = scRow.Table.Columns.Contains("Component_") ? Cv(scRow["Component_"]) : "";
            // A Feature name or an empty target is how Windows Installer describes an advertised
            // shortcut, which opens its component's key path. In that case the component's key
            // file is resolved instead.
            if (IsFeatureName(target) || target.Length == 0)
            {
                string keyFile = ComponentKeyPathFile(comp);
                if (keyFile.Length > 0)
                {
                    string keyPath = ResolveFilePath(keyFile);
                    if (keyPath.Length > 0) return keyPath;
                }
            }
            return "";
        }

        private static ShortcutData ReadShortcutData(DataRow row)
        {
            string Get(string col)
            {
                // Missing columns and DBNull values both read as "", so callers never see null.
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return "";
                return row[col].ToString() ?? "";
            }

            string name = Get("Name");
            // Only the long part of a "short|long" Name is shown, and an empty ShowCmd defaults to
            // "1".
            int bar = name.IndexOf('|');
            return new ShortcutData
            {
                Name = bar >= 0 ? name.Substring(bar + 1) : name,
                Target = Get("Target"),
                Arguments = Get("Arguments"),
                Description = Get("Description"),
                WorkingDir = Get("WkDir"),
                Icon = Get("Icon_"),
                IconIndex = Get("IconIndex"),
                ShowCmd = Get("ShowCmd").Length > 0 ? Get("ShowCmd") : "1"
            };
        }
    }
}
