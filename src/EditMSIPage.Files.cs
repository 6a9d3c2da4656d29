/*
 * Builds and edits the Files view. The Directory, Component and File tables are read into a tree
 * of DirNode folders. Each folder holds the File rows whose component points at it, and the tree
 * is cached in _dirRoots until the loaded MSI path changes. Selecting a folder turns its rows into
 * FileRow items in _dirFileRows, which the delete and key path handlers then edit alongside the
 * underlying DataRows. Key path actions from the file list, registry list and Component tab share
 * ConfirmReplaceKeyPath and ClearComponentKeyPath, then re-mark their own list. Folder rename and
 * create write DefaultDir or new Directory rows and update the tree nodes to match.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SwiftPack.Views;

// The Files view's folder/file tree and the component key path actions.
public partial class EditMSIPage
{
    // ----- Files edit form: folder/file tree -----
    private static string FriendlyDir(string key, string longName)
    {
        // Lookup order is the whole key, then the key cut at its first dot, then the long name,
        // then the key itself. For example, a key "DIR_App" with long name "." (and no table
        // entry) falls through to the last step and returns "App".
        if (StandardDirNames.TryGetValue(key, out var s)) return s;
        // Keys with a suffix after a dot fall back to the part before it.
        string k = key;
        // Only a dot after the first character cuts the key, so a key that starts with a dot keeps
        // its whole text.
        int dot = k.IndexOf('.');
        if (dot > 0) k = k.Substring(0, dot);
        if (StandardDirNames.TryGetValue(k, out var s2)) return s2;
        if (longName.Length > 0 && longName != ".") return longName;
        if (k.StartsWith("DIR_", StringComparison.OrdinalIgnoreCase) && k.Length > 4) k = k.Substring(4);
        // The raw key is returned only when nothing is left of k, which happens only for an empty
        // key.
        return k.Length > 0 ? k : key;
    }

    // Lays out the Directory table as a folder tree, files grouped into their folders.
    private void ShowFilesForm(TableState fileSt)
    {
        // Cell returns "" for a missing column or a DBNull, so every lookup below can test Length
        // instead of null.
        static string Cell(DataRow r, string c) => r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? r[c]!.ToString()! : "";

        // Cached across page switches: _dirTreeBuiltFor tells a tree built from the loaded
        // MSI from one built from anything else.
        if (_dirRoots != null && _dirTreeBuiltFor == _msiPath)
        {
            // Reusing the cached roots keeps expansion state and node edits. ItemsSource is
            // reattached only if it was cleared.
            if (DirTree != null && DirTree.ItemsSource == null) DirTree.ItemsSource = _dirRoots;
            if (FormFilesPanel != null) FormFilesPanel.Visibility = Visibility.Visible;
            return;
        }

        // Either table may be null. The tree is still built, and every file then lands in
        // (unknown).
        TableState? dirSt = EnsureTableCached("Directory");
        TableState? compSt = EnsureTableCached("Component");

        // Component -> Directory.
        var compDir = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (compSt != null)
            foreach (DataRow r in compSt.Data.Rows)
            {
                // Deleted rows are skipped because reading a deleted DataRow's current values
                // throws.
                if (r.RowState == DataRowState.Deleted) continue;
                string c = Cell(r, "Component");
                // The dictionary ignores case, and a later row with the same Component key
                // overwrites an earlier one.
                if (c.Length > 0) compDir[c] = Cell(r, "Directory_");
            }

        // The folder nodes. Directory_Parent is NOT always the folder that contains something:
        // a directory may name itself as its own parent (TARGETDIR, for one). Such nodes are
        // treated as having no parent and join the top of the tree.
        var dirNodes = new System.Collections.Generic.Dictionary<string, DirNode>(StringComparer.OrdinalIgnoreCase);
        if (dirSt != null)
            foreach (DataRow r in dirSt.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                string key = Cell(r, "Directory");
                if (key.Length == 0) continue;
                // A duplicate Directory key keeps only the last row's node.
                dirNodes[key] = new DirNode { Key = key, DefaultDir = Cell(r, "DefaultDir"),
                    ParentKey = Cell(r, "Directory_Parent"), DirRow = r };
            }

        // Resolve each file's folder; anything without one goes in the (unknown) folder.
        DirNode? unknown = null;
        int filesTotal = 0;
        foreach (DataRow r in fileSt.Data.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            // filesTotal counts every live file, including those that end up in (unknown).
            filesTotal++;
            string dirKey = compDir.TryGetValue(Cell(r, "Component_"), out var d) ? d : "";
            if (dirKey.Length > 0 && dirNodes.TryGetValue(dirKey, out var dn)) dn.Files.Add(r);
            else
            {
                // The (unknown) node has no DirRow, which is why rename and create-folder refuse
                // it.
                unknown ??= new DirNode { Key = "(unknown)" };
                unknown.Files.Add(r);
            }
        }

        // Nest children under parents; parentless nodes become roots.
        var roots = new System.Collections.ObjectModel.ObservableCollection<DirNode>();
        foreach (var node in dirNodes.Values)
        {
            node.Display = FriendlyDir(node.Key, node.LongName);
            // A node becomes a child only when its parent key is non-empty, differs from its own
            // key and names a loaded folder. A parent key naming a missing Directory row also
            // makes the node a root.
            if (node.ParentKey.Length > 0 && !string.Equals(node.ParentKey, node.Key, StringComparison.OrdinalIgnoreCase)
                && dirNodes.ContainsKey(node.ParentKey)
                && dirNodes.TryGetValue(node.ParentKey, out var parent) && !ReferenceEquals(parent, node))
            { parent.Children.Add(node); node.Parent = parent; }
            else roots.Add(node);
        }
        // (unknown) is added before sorting, so it is ordered by name along with the real roots.
        if (unknown != null) { unknown.Display = "(unknown)"; roots.Add(unknown); }

        // Sorted case-insensitively, folders everywhere. Only the roots are opened so the
        // structure reads at a glance and there is something to select.
        SortNodes(roots);
        foreach (DirNode root in roots) root.IsExpanded = true;

        _dirRoots = roots;
        // Recording _msiPath is what lets the early return above reuse this tree.
        _dirTreeBuiltFor = _msiPath;
        DirTree.ItemsSource = roots;
        // For example, 0 files shows "0 files" and 1 file shows "1 file".
        if (FileCount != null) FileCount.Text = filesTotal == 1 ? "1 file" : $"{filesTotal} files";

        // Fresh tree, so nothing is selected yet.
        _dirFileRows = null;
        // Clearing _dirFileRows keeps the file handlers from acting on rows of a folder no longer
        // shown.
        if (DirFileList != null) DirFileList.ItemsSource = null;
        if (DirFilesTitle != null) DirFilesTitle.Text = "Select a folder";

        if (FormFilesPanel != null) FormFilesPanel.Visibility = Visibility.Visible;
    }

    private static void SortNodes(ObservableCollection<DirNode> list)
    {
        // OrderBy is stable, so equal names keep their prior order. The list is refilled in place,
        // so the bound ObservableCollection stays the same instance. Each node's children are
        // sorted before it is re-added.
        var sorted = System.Linq.Enumerable.OrderBy(list, n => n.Display, StringComparer.OrdinalIgnoreCase).ToList();
        list.Clear();
        foreach (var n in sorted) { SortNodes(n.Children); list.Add(n); }
    }

    // Selecting a folder lists just that folder's own files on the right.
    private void DirTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        // Anything but a DirNode, including null when the selection clears, resets the right-hand
        // list and title.
        if (e.NewValue is not DirNode node) { _dirFileRows = null; if (DirFileList != null) DirFileList.ItemsSource = null; if (DirFilesTitle != null) DirFilesTitle.Text = "Select a folder"; return; }
        var rows = new ObservableCollection<FileRow>();
        // Deleted and Detached rows are filtered out here rather than removed from node.Files.
        foreach (DataRow file in node.Files)
            if (file.RowState != DataRowState.Deleted && file.RowState != DataRowState.Detached)
                rows.Add(new FileRow(file, UpdateEditCount));
        // Key path flags are set before the list is bound, so the first display already shows
        // them.
        MarkKeyPathFiles(rows);
        _dirFileRows = rows;
        DirFileList.ItemsSource = rows;
        UpdateDirTitle();
    }

    // Removes the selected file row from the folder it sits in.
    private void DirFileDelete_Click(object sender, RoutedEventArgs e)
    {
        if (DirFileList?.SelectedItem is not FileRow fr) return;
        // The key is read before the row is deleted, since a deleted row's values can no longer be
        // read.
        string fileKey = fr.Key;
        // The row leaves the shown list and the folder's Files list before the table row is
        // deleted.
        _dirFileRows?.Remove(fr);
        SelectedDir()?.Files.Remove(fr.Row);
        fr.Row.Delete();
        // Entries under this file key are also dropped from _addedFileSources and _addedFileMedia.
        if (fileKey.Length > 0) { _addedFileSources.Remove(fileKey); _addedFileMedia.Remove(fileKey); }
        UpdateEditCount();
        UpdateDirTitle();
    }

    // A right-click does not select the row it lands on, so without this the record menu acts
    // on whichever row was last clicked.
    private void DirFileList_RightDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element to its DataGridRow. A click outside
        // any row finds none and changes nothing.
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not DataGridRow) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        // Setting SelectedItem as well makes the grid's selection match before the menu opens.
        if (d is DataGridRow gr) { gr.IsSelected = true; if (DirFileList != null) DirFileList.SelectedItem = gr.Item; }
    }

    // A component has one key path at most, so setting one over an existing key has to be
    // asked for rather than silently done. True means carry on and replace it.
    private bool ConfirmReplaceKeyPath(DataRow componentRow, string caption)
    {
        // A missing KeyPath column counts as no key, so the change goes ahead without asking.
        string old = componentRow.Table.Columns.Contains("KeyPath") ? Cv(componentRow["KeyPath"]) : "";
        if (old.Length == 0) return true;
        // Only a Yes answer returns true.
        return MstMessage("You have already set a key file or a key path for this component. Do you want to replace the current key?", caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    // Empties a component's KeyPath and drops the attribute bits that give it a meaning
    // other than a file. False when there was nothing to clear.
    private bool ClearComponentKeyPath(DataRow cr, string comp, string caption)
    {
        if (!cr.Table.Columns.Contains("KeyPath"))
        {
            MstMessage("The Component table has no KeyPath column.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Nothing is changed when the key is already empty, so the edit count is not raised for a
        // no-op.
        if (Cv(cr["KeyPath"]).Length == 0)
        {
            MstMessage("“" + comp + "” has no key path set, so there is nothing to clear.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        cr["KeyPath"] = "";
        if (cr.Table.Columns.Contains("Attributes"))
        {
            // An empty or unparseable Attributes value is treated as 0 and written back as "0".
            // For example, 37 becomes 33 and then 1.
            int attrs = int.TryParse(Cv(cr["Attributes"]), out int parsed) ? parsed : 0;
            attrs &= ~4;    // registry key path
            attrs &= ~32;   // ODBC data source key path
            cr["Attributes"] = attrs.ToString();
        }
        UpdateEditCount();
        return true;
    }

    // Clears the explicit KeyPath of the selected file's component.
    private void FileClearKeyPath_Click(object sender, RoutedEventArgs e)
    {
        if (DirFileList?.SelectedItem is not FileRow fr) return;
        string comp = fr.Component;
        if (comp.Length == 0)
        {
            MstMessage("This file has no component to clear a key path on.", "Clear Key Path", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DataRow? cr = ComponentRow(comp);
        if (cr == null) { MstMessage("Component “" + comp + "” was not found.", "Clear Key Path", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!ClearComponentKeyPath(cr, comp, "Clear Key Path")) return;
        // Re-marking updates the key path flags on the shown file rows now that the key is gone.
        if (_dirFileRows != null) MarkKeyPathFiles(_dirFileRows);
        TxtStatus.Text = "Key path cleared for " + comp + ".";
    }

    /// <summary>
    /// Registry-value counterpart of FileClearKeyPath_Click: it makes the same checks and clearing,
    /// then re-marks _regValueRows instead of the file list.
    /// </summary>
    private void RegClearKeyPath_Click(object sender, RoutedEventArgs e)
    {
        if (RegValueList?.SelectedItem is not RegValueRow vr) return;
        string comp = vr.Component;
        if (comp.Length == 0)
        {
            MstMessage("This entry has no component to clear a key path on.", "Clear Key Path", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DataRow? cr = ComponentRow(comp);
        if (cr == null) { MstMessage("Component “" + comp + "” was not found.", "Clear Key Path", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!ClearComponentKeyPath(cr, comp, "Clear Key Path")) return;
        if (_regValueRows != null) MarkKeyPathReg(_regValueRows);
        TxtStatus.Text = "Key path cleared for " + comp + ".";
    }

    // Same action, reached from the Component tab instead; refreshes that component's page.
    private void CompClearKeyPath_Click(object sender, RoutedEventArgs e)
    {
        // An empty _detailComp means no component page is open. Unlike the list handlers, this one
        // returns silently on any failure.
        if (_detailComp.Length == 0) return;
        DataRow? cr = ComponentRow(_detailComp);
        if (cr == null) return;
        if (!ClearComponentKeyPath(cr, _detailComp, "Clear Keypath")) return;
        // Only "registry" redraws the registry page; any other _compDetailKind redraws the files
        // page.
        if (_compDetailKind == "registry") ShowComponentRegistry(_detailComp);
        else ShowComponentFiles(_detailComp);
        TxtStatus.Text = "Key path cleared for " + _detailComp + ".";
    }

    /// <summary>
    /// Makes the selected file its component's KeyPath after checking for an existing key and
    /// asking before replacing a different one.
    /// </summary>
    private void FileSetKeyPath_Click(object sender, RoutedEventArgs e)
    {
        if (DirFileList?.SelectedItem is not FileRow fr) return;
        string comp = fr.Component;
        string fileKey = fr.Key;
        if (comp.Length == 0 || fileKey.Length == 0) { MstMessage("This file has no component to set a key path on.", "Set Key Path", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        TableState? cst = EnsureTableCached("Component");
        if (cst == null || !cst.Data.Columns.Contains("KeyPath"))
        {
            MstMessage("The Component table has no KeyPath column.", "Set Key Path", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DataRow? cr = null;
        // The component row is found here by a case-insensitive match that skips deleted rows.
        foreach (DataRow r in cst.Data.Rows)
            if (r.RowState != DataRowState.Deleted && string.Equals(Cv(r["Component"]), comp, StringComparison.OrdinalIgnoreCase))
            { cr = r; break; }
        if (cr == null) { MstMessage("Component “" + comp + "” was not found.", "Set Key Path", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // This comparison is case-sensitive. A key already equal to this file ends the action with
        // a status note and no prompt.
        if (Cv(cr["KeyPath"]) == fileKey)
        { TxtStatus.Text = fr.LongName + " is already the key path for " + comp + "."; return; }
        // A different existing key must be confirmed, while an empty one passes straight through.
        if (!ConfirmReplaceKeyPath(cr, "Set Key Path")) return;
        cr["KeyPath"] = fileKey;
        // Bits 4 and 32 are cleared only when one of them is set, so an unparseable value is left
        // as it stands. For example, 36 becomes 0 and 5 becomes 1.
        if (cr.Table.Columns.Contains("Attributes")
            && int.TryParse(Cv(cr["Attributes"]), out int attrs) && (attrs & (4 | 32)) != 0)
            cr["Attributes"] = (attrs & ~4 & ~32).ToString();
        UpdateEditCount();
        if (_dirFileRows != null) { MarkKeyPathFiles(_dirFileRows); }
        TxtStatus.Text = $"Key path for {comp} set to {fr.LongName}.";
    }

    private void UpdateDirTitle()
    {
        if (DirFilesTitle == null) return;
        // This counts the shown FileRow list rather than node.Files, so the title drops right
        // after a delete.
        int n = _dirFileRows?.Count ?? 0;
        DirFilesTitle.Text = n == 1 ? "1 file" : $"{n} files";
    }

    private DirNode? SelectedDir() => DirTree?.SelectedItem as DirNode;

    private void DirTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var node = SelectedDir();
        // Rename and delete are disabled with no selection or on a folder that IsFixedFolder
        // reports.
        bool canEdit = node != null && !IsFixedFolder(node);
        SetMenuItemEnabled(MiDirRename, canEdit);
        SetMenuItemEnabled(MiDirDelete, canEdit);
    }

    private void DirTree_RightDown(object sender, MouseButtonEventArgs e)
    {
        // Selects and focuses the TreeViewItem under the pointer, so SelectedDir returns the
        // clicked folder when the menu acts.
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not TreeViewItem) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        if (d is TreeViewItem tvi) { tvi.IsSelected = true; tvi.Focus(); }
    }

    // Expand the selected folder and everything beneath it, or collapse it.
    private static void SetExpanded(DirNode n, bool ex)
    {
        // Recursion goes as deep as the folder nesting.
        n.IsExpanded = ex;
        foreach (DirNode c in n.Children) SetExpanded(c, ex);
    }

    private void DirExpand_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDir() is DirNode n) SetExpanded(n, true);
    }

    private void DirCollapse_Click(object sender, RoutedEventArgs e)
    {
        var n = SelectedDir();
        if (n == null) return;
        // Children are collapsed first, so reopening this folder later shows only one level.
        foreach (DirNode c in n.Children) SetExpanded(c, false);
        n.IsExpanded = false;   // leaves it visibly selected, just closed
    }

    private void DirRenameFolder_Click(object sender, RoutedEventArgs e)
    {
        var node = SelectedDir();
        // This covers (unknown) and any other node without a Directory row.
        if (node?.DirRow == null) { MstMessage("This folder cannot be renamed.", "Rename Folder", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (IsFixedFolder(node))
        {
            MstMessage("“" + node.Display + "” is a folder Windows Installer resolves for itself on the target machine, so it has no name of this package's to change.", "Rename Folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The current display name is offered as the starting text. Blank or cancelled input
        // leaves everything unchanged.
        string? name = PromptText("Rename Folder", "Name", node.Display);
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name!.Trim();
        if (node.DirRow.Table.Columns.Contains("DefaultDir"))
            node.DirRow["DefaultDir"] = MakeDefaultDir(name, node.DirRow["DefaultDir"]?.ToString() ?? "");
        // Display is set in place, and the node is not re-sorted among its siblings.
        node.Display = name;
        UpdateEditCount();
    }

    private void DirCreateFolder_Click(object sender, RoutedEventArgs e)
    {
        var parent = SelectedDir();
        if (parent == null) return;
        // Refuses (unknown) and any node not backed by a Directory row.
        if (parent.DirRow == null) { MstMessage("A folder cannot be created here.", "Create Folder", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        TableState? st = EnsureTableCached("Directory");
        if (st == null) { MstMessage("This MSI has no Directory table.", "Create Folder", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        string? name = PromptText("Create Folder", "Name", "New Folder");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name!.Trim();
        // The key is the sanitized name made unique against the Directory column, so two folders
        // with the same name get distinct keys.
        string key = UniqueKey(st.Data, "Directory", SanitizeKey(name));
        var row = st.Data.NewRow();
        row["Directory"] = key;
        // Columns missing from this table are left at their defaults.
        if (st.Data.Columns.Contains("Directory_Parent")) row["Directory_Parent"] = parent.Key;
        if (st.Data.Columns.Contains("DefaultDir")) row["DefaultDir"] = name;
        st.Data.Rows.Add(row);
        // The node is added by hand instead of rebuilding, so _dirRoots stays current and
        // expansion is kept.
        var node = new DirNode { Key = key, DefaultDir = name, ParentKey = parent.Key, DirRow = row, Display = name, Parent = parent };
        // Keep the child list sorted.
        var siblings = parent.Children;
        int i = 0;
        while (i < siblings.Count && string.Compare(siblings[i].Display, name, StringComparison.OrdinalIgnoreCase) < 0) i++;
        siblings.Insert(i, node);
        // Expanding the parent makes the new folder visible.
        parent.IsExpanded = true;
        UpdateEditCount();
    }

    /// <summary>
    /// Returns the root keyed TARGETDIR if there is one, else the first root backed by a Directory
    /// row, so never (unknown). It returns null before any tree has been built.
    /// </summary>
    private DirNode? TargetDirNode()
    {
        if (_dirRoots == null) return null;
        foreach (DirNode r in _dirRoots)
            if (string.Equals(r.Key, "TARGETDIR", StringComparison.OrdinalIgnoreCase)) return r;
        foreach (DirNode r in _dirRoots)
            if (r.DirRow != null) return r;
        return null;
    }
}
