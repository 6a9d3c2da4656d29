/*
 * Fills one shared detail grid (FeatCompList with its title FeatCompTitle) with a feature's
 * components, a component's properties, files, registry values or shortcuts, and runs the custom
 * action list and its rename command. Each Show method first records which view is active in
 * _compDetailKind and _detailComp. The tree selection handlers and the context-menu commands read
 * those fields to decide whether and how to act. The registry and shortcut views also build a tree
 * whose selected node narrows the grid. Edits change DataRows in cached tables, call
 * UpdateEditCount, then rebuild the current view.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>
        /// Lists each live FeatureComponents row whose Feature_ matches the node key, ignoring
        /// case, and fills Directory and Key Path from ComponentInfoMap; a component missing from
        /// that map shows empty columns.
        /// </summary>
        private void ShowFeatureSummary(FeatureNode node)
        {
            // Clearing _detailComp and using kind "feature" makes the registry and shortcut
            // selection handlers return early, and hides the file and registry context menu.
            _propsComp = null;
            _detailComp = "";
            _compDetailKind = "feature";

            SetDetailColumns(("Component", "C0", 1.2), ("Directory", "C1", 1.0),
                ("Key Path", "C2", 1.4));

            var compInfo = ComponentInfoMap();
            // A null table state leaves the list empty, so the title reads "0 component(s)".
            TableState fc = EnsureTableCached("FeatureComponents");
            var rows = new List<SetupRow>();
            if (fc != null)
            {
                foreach (DataRow fr in fc.Data.Rows)
                {
                    // Deleted rows stay in the DataTable until changes are accepted, and reading
                    // their fields throws, so they are skipped to match the pending edits.
                    if (fr.RowState == DataRowState.Deleted) continue;
                    if (!string.Equals(Cv(fr["Feature_"]), node.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    string comp = Cv(fr["Component_"]);
                    (string dir, string key) = compInfo.TryGetValue(comp, out var info) ? info : ("", "");
                    rows.Add(new SetupRow(comp, dir, key, ""));
                }
            }
            if (FeatCompList != null) FeatCompList.ItemsSource = rows;
            // The subtitle is preferred when it is non-empty; otherwise the display text names the
            // feature.
            string title = node.Subtitle.Length > 0 ? node.Subtitle : node.Display;
            if (FeatCompTitle != null) FeatCompTitle.Text = $"{title}  ·  {rows.Count} component(s)";
        }

        /// <summary>
        /// Shows the first live Component row whose name matches, ignoring case, as Property/Value
        /// pairs, with flags decoded from Attributes; if no row matches, the grid is empty but the
        /// title and _propsComp are still set.
        /// </summary>
        private void ShowComponentProperties(string comp)
        {
            static string YN(bool f) => f ? "Yes" : "No";

            SetDetailColumns(("Property", "C0", 1.0), ("Value", "C1", 1.6));
            var rows = new List<SetupRow>();

            TableState cst = EnsureTableCached("Component");
            DataRow crow = null;
            if (cst != null)
            {
                foreach (DataRow r in cst.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (string.Equals(Cv(r["Component"]), comp, StringComparison.OrdinalIgnoreCase)) { crow = r; break; }
                }
            }

            if (crow != null)
            {
                // An empty or non-numeric Attributes value counts as 0, so every flag reads No and
                // the location reads "Run local".
                int attrs = int.TryParse(Cv(crow["Attributes"]), out int v) ? v : 0;
                // Bit 0x2 is tested before 0x1, so a value of 3 reads "Optional (local or
                // source)"; for example 257 (0x101) reads "Run from source" with 64-bit Yes.
                string installWhere = (attrs & 0x2) != 0 ? "Optional (local or source)" :
                                      (attrs & 0x1) != 0 ? "Run from source" : "Run local";
                string dir = Cv(crow["Directory_"]);
                rows.Add(new SetupRow("Destination", dir, "", ""));
                rows.Add(new SetupRow("Destination path", DirectoryKeyPath(dir), "", ""));
                rows.Add(new SetupRow("Component GUID", Cv(crow["ComponentId"]), "", ""));
                rows.Add(new SetupRow("Key path", Cv(crow["KeyPath"]), "", ""));
                rows.Add(new SetupRow("Condition", Cv(crow["Condition"]), "", ""));
                rows.Add(new SetupRow("Install location", installWhere, "", ""));
                rows.Add(new SetupRow("Permanent", YN((attrs & 0x10) != 0), "", ""));
                rows.Add(new SetupRow("Never overwrite", YN((attrs & 0x80) != 0), "", ""));
                rows.Add(new SetupRow("64-bit", YN((attrs & 0x100) != 0), "", ""));
                rows.Add(new SetupRow("Uninstall on supersedence", YN((attrs & 0x400) != 0), "", ""));
                rows.Add(new SetupRow("Shared component", YN((attrs & 0x800) != 0), "", ""));
                // The raw number is listed as well, so bits without a row of their own stay
                // visible.
                rows.Add(new SetupRow("Attributes (raw value)", attrs.ToString(), "", ""));
            }

            // Remember which component the properties view shows.
            _propsComp = comp;

            if (FeatCompList != null) FeatCompList.ItemsSource = rows;
            if (FeatCompTitle != null) FeatCompTitle.Text = $"{comp}  ·  component";
        }

        /// <summary>
        /// Lists the component's live File rows with a formatted size, the component's directory,
        /// and the file key, marking the key-path file.
        /// </summary>
        private void ShowComponentFiles(string comp)
        {
            _propsComp = null;
            _detailComp = comp;
            _compDetailKind = "files";
            SetDetailColumns(("Name", "C0", 1.4), ("Size", "C1", 0.6),
                ("Destination", "C2", 1.0), ("Key", "C3", 1.0));

            // A component missing from ComponentInfoMap yields empty strings, and the next line
            // also turns null parts into empty strings, so later Length checks never meet null.
            var (dir, key) = ComponentInfoMap().TryGetValue(comp, out var info) ? info : ("", "");
            string destDir = dir ?? "", keyFile = key ?? "";
            var rows = new List<SetupRow>();

            TableState fst = EnsureTableCached("File");
            if (fst != null)
            {
                foreach (DataRow r in fst.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (!string.Equals(Cv(r["Component_"]), comp, StringComparison.OrdinalIgnoreCase)) continue;
                    string fkey = Cv(r["File"]);
                    string rawdesc = Cv(r["FileName"]);
                    // Only the text after the first '|' is shown: "a|b" gives "b", text without a
                    // bar is kept whole, and an empty result falls back to the File key.
                    int bar = rawdesc.IndexOf('|');
                    string display = bar >= 0 ? rawdesc.Substring(bar + 1) : rawdesc;
                    string name = display.Length > 0 ? display : fkey;
                    // A file is marked only when the component has a key path and it equals this
                    // file's key, ignoring case.
                    bool isKey = keyFile.Length > 0 && string.Equals(fkey, keyFile, StringComparison.OrdinalIgnoreCase);
                    // Row keeps the DataRow so Set Keypath and Delete can act on the item the user
                    // picked.
                    rows.Add(new SetupRow((isKey ? "🔑 " : "") + name, FmtSize(Cv(r["FileSize"])), destDir, fkey) { Row = r });
                }
            }
            if (FeatCompList != null) FeatCompList.ItemsSource = rows;
            if (FeatCompTitle != null) FeatCompTitle.Text = $"{comp}  ·  {rows.Count} file(s)";
        }

        // ---- Features ▸ component Registry: registry tree + filtered values ----
        private void ShowComponentRegistry(string comp)
        {
            // Kind "registry" lets FeatRegTree_SelectionChanged, the context menu and
            // CompSetKeyPath_Click treat the grid rows as Registry rows.
            _propsComp = null;
            _detailComp = comp;
            _compDetailKind = "registry";
            SetDetailColumns(("Name", "C0", 1.0), ("Type", "C1", 0.8),
                ("Data", "C2", 1.6));

            // The component's registry tree from the Registry table; the key path is flagged in the details below.
            TableState rst = EnsureTableCached("Registry");
            int total;
            // A missing Registry table gives an empty tree; the total used for the title is
            // counted from the tree, so deleted rows and key operations are left out.
            _featRegRoots =
                rst == null ? new ObservableCollection<RegNode>() : BuildRegRoots(rst, comp, out total);
            int anyTotal = 0;
            foreach (RegNode root in _featRegRoots) anyTotal += CountRegRows(root);

            // Root nodes start collapsed.
            foreach (RegNode root in _featRegRoots) root.IsExpanded = false;
            if (FeatRegTree != null)
            {
                // The Components tree's menu is borrowed only while FeatRegTree has none of its
                // own.
                if (FeatRegTree.ContextMenu == null && RegTree != null)
                    FeatRegTree.ContextMenu = RegTree.ContextMenu; // same right-click menu as Components
                // Setting null first makes the TreeView drop its old items before the new root
                // collection is bound.
                FeatRegTree.ItemsSource = null;
                FeatRegTree.ItemsSource = _featRegRoots;
            }
            ShowRegTreeView();

            // With no key selected the grid starts empty and the title gives the component's total
            // and asks for a key.
            FillComponentRegistry(comp, null, anyTotal);
        }

        /// <summary>Detail list for a component's registry, optionally scoped to one key node</summary>
        private void FillComponentRegistry(string comp, RegNode scope, int totalWhenUnscoped)
        {
            // The component's key path marks the value whose Registry key matches it; an unknown
            // component gives no marker.
            var (_, key) = ComponentInfoMap().TryGetValue(comp, out var info) ? info : ("", "");
            string keyPath = key ?? "";
            var raw = new List<DataRow>();
            // Only value rows attached directly to the scoped node are listed, not those of its
            // child keys; a null scope lists nothing. Deleted rows and "+", "-", "*" key
            // operations are dropped.
            foreach (DataRow r in scope?.Values ?? Enumerable.Empty<DataRow>())
                if (r.RowState != DataRowState.Deleted && !IsRegKeyOp(r)) raw.Add(r);

            var rows = new List<SetupRow>();
            foreach (DataRow r in raw)
            {
                string rkey = Cv(r["Registry"]);
                // An empty Name is the key's default value, shown as "(Default)".
                string rawName = Cv(r["Name"]), nm = rawName.Length == 0 ? "(Default)" : rawName;
                // DecodeRegValue gives the type name and text; newlines are joined with "  ·  " so
                // a value such as "a\nb" fits on one grid line as "a  ·  b".
                var (typeName, value) = DecodeRegValue(Cv(r["Value"]));
                string valueFlat = value.Replace("\n", "  ·  ");
                bool isKey = keyPath.Length > 0 && string.Equals(rkey, keyPath, StringComparison.OrdinalIgnoreCase);
                rows.Add(new SetupRow((isKey ? "🔑 " : "") + nm, typeName, valueFlat, "") { Row = r });
            }
            if (FeatCompList != null) FeatCompList.ItemsSource = rows;
            // Three title forms: a scoped key shows hive, path and value count; unscoped shows
            // either "no registry values" or the total with a prompt to pick a key.
            if (FeatCompTitle != null)
                FeatCompTitle.Text = scope != null
                    ? $"{comp}  ·  {RootHiveName(scope.Root)}{(scope.FullPath.Length > 0 ? "\\" + scope.FullPath : "")}  ·  {rows.Count} value(s)"
                    : totalWhenUnscoped == 0
                        ? $"{comp}  ·  no registry values"
                        : $"{comp}  ·  {totalWhenUnscoped} registry value(s)" + "  ·  " + "select a key to see them";
        }

        /// <summary>
        /// Acts only while the registry view of a component is shown; the total is counted from the
        /// tree again on each change, so deletions made since the build are left out.
        /// </summary>
        private void FeatRegTree_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_compDetailKind != "registry" || _detailComp.Length == 0) return;
            RegNode n = FeatRegTree?.SelectedItem as RegNode;
            int tot = 0;
            if (_featRegRoots != null) foreach (RegNode r in _featRegRoots) tot += CountRegRows(r);
            FillComponentRegistry(_detailComp, n, tot);
        }

        /// <summary>
        /// Rows named "+", "-" or "*" are key operations rather than values and are kept out of
        /// lists and counts. Deleted or detached rows return false before their fields are read,
        /// and a table without a Name column has no key operations.
        /// </summary>
        private static bool IsRegKeyOp(DataRow r)
        {
            if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) return false;
            if (!r.Table.Columns.Contains("Name")) return false;
            string n = Cv(r["Name"]);
            return n == "+" || n == "-" || n == "*";
        }

        /// <summary>
        /// Counts the node's live value rows and, recursively, those of every child key, with the
        /// same filter as FillComponentRegistry uses.
        /// </summary>
        private static int CountRegRows(RegNode n)
        {
            int c = 0;
            foreach (DataRow r in n.Values) if (r.RowState != DataRowState.Deleted && !IsRegKeyOp(r)) c++;
            foreach (RegNode ch in n.Children) c += CountRegRows(ch);
            return c;
        }

        // ---- Features ▸ component Shortcuts: shortcut tree + shortcut rows ----
        private void ShowComponentShortcuts(string comp)
        {
            // Kind "shortcuts" lets FeatScTree_SelectionChanged react, while the context menu
            // stays suppressed for this view.
            _propsComp = null;
            _detailComp = comp;
            _compDetailKind = "shortcuts";
            SetDetailColumns(("Name", "C0", 1.0), ("Target", "C1", 1.4),
                ("Arguments", "C2", 1.0));

            // The component's Shortcut rows and the directory subtree holding them
            TableState sst = EnsureTableCached("Shortcut");
            int total = 0;
            // The total comes out of BuildScRoots and stays 0 when the Shortcut table is missing.
            _featScRoots =
                sst == null ? new ObservableCollection<DirNode>() : BuildScRoots(sst, comp, out total);

            if (FeatScTree != null)
            {
                if (FeatScTree.ContextMenu == null && ScTree != null)
                    FeatScTree.ContextMenu = ScTree.ContextMenu; // same right-click menu as Components
                FeatScTree.ItemsSource = null;
                FeatScTree.ItemsSource = _featScRoots;
            }
            ShowScTreeView();
            // Unlike the registry view, a null scope lists every shortcut from all roots at once.
            FillComponentShortcuts(comp, null, total);
        }

        /// <summary>Collect a (sub)tree's live shortcut rows for the detail list</summary>
        private static void CollectScRows(DirNode n, List<DataRow> into)
        {
            // Live rows from the node's Files are gathered, then only child nodes not marked
            // IsShortcut are walked; CountScRows follows the same rule, so unscoped totals match
            // what this collects.
            foreach (DataRow r in n.Files)
                if (r.RowState != DataRowState.Deleted) into.Add(r);
            foreach (DirNode ch in n.Children)
                if (!ch.IsShortcut) CollectScRows(ch, into);
        }

        /// <summary>Detail grid for a component's shortcuts, optionally scoped to a folder subtree</summary>
        private void FillComponentShortcuts(string comp, DirNode scope, int totalWhenUnscoped)
        {
            var sel = new List<DataRow>();
            // A selected shortcut node shows just its own ScRow, a folder node shows all rows in
            // its subtree, and no selection shows every root.
            if (scope != null && scope.IsShortcut)
            {
                if (scope.ScRow != null) sel.Add(scope.ScRow);
            }
            else if (scope != null) CollectScRows(scope, sel);
            else if (_featScRoots != null) foreach (DirNode r in _featScRoots) CollectScRows(r, sel);

            var rows = new List<SetupRow>();
            foreach (DataRow r in sel)
            {
                // As with file names, only the text after the first '|' is shown.
                string rawdesc = Cv(r["Name"]);
                int bar = rawdesc.IndexOf('|');
                string display = bar >= 0 ? rawdesc.Substring(bar + 1) : rawdesc;
                rows.Add(new SetupRow(display, Cv(r["Target"]), Cv(r["Arguments"]), "") { Row = r });
            }
            if (FeatCompList != null) FeatCompList.ItemsSource = rows;
            // The unscoped title uses the passed total rather than rows.Count, and a scoped title
            // names the selected node.
            if (FeatCompTitle != null)
                FeatCompTitle.Text = scope == null
                    ? $"{comp}  ·  {totalWhenUnscoped} shortcut(s)"
                    : $"{comp}  ·  {scope.Display}  ·  {rows.Count} shortcut(s)";
        }

        /// <summary>
        /// Returns unless the shortcuts view of a component is shown; the total is recounted so the
        /// title stays current after edits.
        /// </summary>
        private void FeatScTree_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_compDetailKind != "shortcuts" || _detailComp.Length == 0) return;
            int tot = 0;
            if (_featScRoots != null) foreach (DirNode r in _featScRoots) tot += CountScRows(r);
            FillComponentShortcuts(_detailComp, FeatScTree?.SelectedItem as DirNode, tot);
        }

        /// <summary>
        /// Counts live shortcut rows in a node and its non-shortcut children, mirroring
        /// CollectScRows.
        /// </summary>
        private static int CountScRows(DirNode n)
        {
            int c = 0;
            foreach (DataRow r in n.Files) if (r.RowState != DataRowState.Deleted) c++;
            foreach (DirNode ch in n.Children) if (!ch.IsShortcut) c += CountScRows(ch);
            return c;
        }

        // ============================================================
        // Feature components right-click menu (right-click selects the DataGrid row under the mouse)
        // ============================================================
        private void FeatCompList_RightDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element to its DataGridRow; a click
            // outside any row leaves the selection as it was.
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is DataGridRow)) d = VisualTreeHelper.GetParent(d);
            if (d is DataGridRow gr)
            {
                gr.IsSelected = true;
                if (FeatCompList != null) FeatCompList.SelectedItem = gr.Item;
            }
        }

        /// <summary>
        /// The menu opens only on the files or registry view with a SetupRow selected; setting
        /// Handled stops it opening otherwise.
        /// </summary>
        private void FeatCompList_MenuOpening(object sender, ContextMenuEventArgs e)
        {
            bool onFiles = _compDetailKind == "files";
            bool onReg = _compDetailKind == "registry";
            // && binds tighter than ||, so this reads as (neither view) or (no row selected).
            if (!onFiles && !onReg || !(FeatCompList?.SelectedItem is SetupRow)) { e.Handled = true; return; }
            if (MiCompDelete != null) MiCompDelete.Header = onFiles ? "Delete File" : "Delete Value";
        }

        /// <summary>
        /// Makes the selected file or registry value the component's key path after confirmation
        /// and brings the Attributes bits in line.
        /// </summary>
        private void CompSetKeyPath_Click(object sender, RoutedEventArgs e)
        {
            if (!(FeatCompList?.SelectedItem is SetupRow row) || row.Row == null || _detailComp.Length == 0) return;
            DataRow crow = ComponentRow(_detailComp);
            if (crow == null || !crow.Table.Columns.Contains("KeyPath"))
            {
                MstMessage("The Component table has no KeyPath column.", "Set Keypath", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            bool isReg = _compDetailKind == "registry";
            // Registry rows are keyed by the Registry column and file rows by File; an empty key
            // aborts without a message.
            string keyVal = isReg ? Cv(row.Row["Registry"]) : Cv(row.Row["File"]);
            if (keyVal.Length == 0) return;
            // Exact ordinal match here: a change that differs only in case still proceeds to the
            // confirmation.
            if (Cv(crow["KeyPath"]) == keyVal)
            {
                TxtStatus.Text = $"{keyVal} is already the key path for {_detailComp}."; return;
            }
            // A false result from ConfirmReplaceKeyPath leaves KeyPath and Attributes unchanged.
            if (!ConfirmReplaceKeyPath(crow, "Set Keypath")) return;
            crow["KeyPath"] = keyVal;
            // Keep the Component row's bit consistent: a file key path needs no bit,
            // a registry key path is msidbComponentAttributesRegistryKeyPath (value 4)
            if (crow.Table.Columns.Contains("Attributes"))
            {
                // Example: 0 with a registry key gives 4; 36 with a file key gives 36 & ~4 & ~32 =
                // 0. Non-numeric values count as 0.
                int attrs = int.TryParse(Cv(crow["Attributes"]), out int v) ? v : 0;
                attrs = isReg ? attrs | 4 : attrs & ~4 & ~32;
                crow["Attributes"] = attrs.ToString();
            }
            UpdateEditCount();
            // Rebuilding the view moves the key marker to the new key-path row.
            if (isReg) ShowComponentRegistry(_detailComp); else ShowComponentFiles(_detailComp);
            TxtStatus.Text = $"Key path for {_detailComp} set to {keyVal}.";
        }

        /// <summary>
        /// Deletes the selected File or Registry row after a Yes/No prompt, then rebuilds the view.
        /// </summary>
        private void CompDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(FeatCompList?.SelectedItem is SetupRow row) || row.Row == null) return;
            bool onFiles = _compDetailKind == "files";
            bool onReg = _compDetailKind == "registry";
            if (!onFiles && !onReg) return;
            string what;
            if (onFiles)
            {
                // The prompt names a file by the part after '|' and a nameless registry value as
                // "(Default)", as in the grid.
                string rawdesc = Cv(row.Row["FileName"]);
                int bar = rawdesc.IndexOf('|');
                what = bar >= 0 ? rawdesc.Substring(bar + 1) : rawdesc;
            }
            else
            {
                string rawName = Cv(row.Row["Name"]);
                what = rawName.Length == 0 ? "(Default)" : rawName;
            }
            if (MstMessage($"Delete {(onFiles ? "file" : "registry value")} “{what}”?", onFiles ? "Delete File" : "Delete Value",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // DataRow.Delete marks the row deleted (an added row is removed outright); the
            // RowState check skips a row already deleted.
            if (row.Row.RowState != DataRowState.Deleted) row.Row.Delete();
            UpdateEditCount();
            // The main registry tree may still list the deleted row, so it is rebuilt when next shown.
            if (onReg) { _regRoots = null; _regTreeBuiltFor = "\0"; }
            if (onFiles) ShowComponentFiles(_detailComp); else ShowComponentRegistry(_detailComp);
            TxtStatus.Text = onFiles ? "Deleted file." : "Deleted registry value.";
        }

        /// <summary>
        /// Returns "" for non-numeric or negative input; 500 gives "500 B", 1536 gives "1.5 KB",
        /// and sizes stop growing units at TB.
        /// </summary>
        private static string FmtSize(string raw)
        {
            if (!long.TryParse(raw, out long b) || b < 0) return "";
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = b;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return i == 0 ? $"{b} B" : $"{v:0.#} {units[i]}";
        }

        /// <summary>
        /// First CaTemplates entry with this base type supplies the label; an unknown base type
        /// reads "Type n".
        /// </summary>
        private static string CaTemplateLabel(int baseType)
        {
            foreach (var t in CaTemplates) if (t.BaseType == baseType) return t.Label;
            return $"Type {baseType}";
        }

        /// <summary>
        /// Returns the matching template's Sub text, or "" when no template matches.
        /// </summary>
        private static string CaSourceKind(int baseType)
        {
            foreach (var t in CaTemplates) if (t.BaseType == baseType) return t.Sub;
            return "";
        }

        // When/how an action runs, read from the Type bits
        private static string CaExecution(int type)
        {
            // With 0x400 clear the action is Immediate whatever the other bits; 0x600 gives
            // "Deferred (commit)", 0x500 "Deferred (rollback)".
            if ((type & 0x400) == 0) return "Immediate";
            if ((type & 0x100) == 0) // not rollback: plain deferred or commit
            {
                return (type & 0x200) == 0 ? "Deferred" : "Deferred (commit)";
            }
            return "Deferred (rollback)";
        }

        // "Template  ·  when/how" for the list rows
        private static string CaKindShort(int type)
        {
            // The low six bits are the base type: 0x422 uses base 0x22, and being deferred gives
            // "label  ·  deferred"; immediate actions show the label alone.
            string label = CaTemplateLabel(type & 0x3F);
            string when = CaExecution(type);
            return when == "Immediate" ? label : label + "  ·  " + when.ToLowerInvariant();
        }

        /// <summary>
        /// Builds the custom action tree under one expanded root, resets the editor, shows the
        /// panel and selects the first action.
        /// </summary>
        private void ShowCustomActionsForm(TableState caSt)
        {
            _caSt = caSt;
            var raw = new List<CaItem>();
            foreach (DataRow r in caSt.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                string nm = Cv(r["Action"]);
                // Rows with an empty Action are skipped, so they are neither listed nor counted.
                if (nm.Length == 0) continue;
                int ty = int.TryParse(Cv(r["Type"]), out int v) ? v : 0;
                raw.Add(new CaItem(r, nm, CaKindShort(ty)));
            }
            // Actions are listed by name under a single root node.
            raw.Sort((a, b) => string.Compare(a.Action, b.Action, StringComparison.OrdinalIgnoreCase));
            // The root's Kind text holds the count ("1 action" or "n actions") and also fills
            // CaCount.
            var root = new CaItem(null, "Custom Actions", raw.Count == 1 ? "1 action" : $"{raw.Count} actions")
            { IsRoot = true, IsExpanded = true };
            foreach (var r in raw) root.Children.Add(r);
            // _caAll is the root's own Children collection, so both refer to the same sorted
            // items.
            _caAll = root.Children;
            if (CaList != null)
                CaList.ItemsSource = new ObservableCollection<CaItem> { root };
            if (CaCount != null) CaCount.Text = root.Kind;
            ApplyCaFind();

            // The editor is cleared before the first action, if any, is marked selected.
            ClearCaEditor();
            if (FormCustomActionsPanel != null) FormCustomActionsPanel.Visibility = Visibility.Visible;
            if (root.Children.Count > 0) root.Children[0].IsSelected = true;
        }

        /// <summary>
        /// Only a real action with a row opens the editor; the root or an empty item clears it.
        /// </summary>
        private void CaTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is CaItem it && !it.IsRoot && it.Row != null) ShowCaEditor(it.Row);
            else ClearCaEditor();
        }

        /// <summary>
        /// Create items show on the root or empty space; Rename and Delete show only on an action.
        /// </summary>
        private void CaMenu_Opened(object sender, RoutedEventArgs e)
        {
            CaItem it = CaList?.SelectedItem as CaItem;
            bool onAction = it != null && !it.IsRoot;
            // New-action items show when no action is selected; rename/delete need a selected action
            SetMenuItemVisible(MiCaNewExe, !onAction);
            SetMenuItemVisible(MiCaNewDll, !onAction);
            SetMenuItemVisible(MiCaNewVbs, !onAction);
            SetMenuItemVisible(MiCaNewJs, !onAction);
            SetMenuItemVisible(MiCaNewSetProp, !onAction);
            SetMenuItemVisible(MiCaNewSetDir, !onAction);
            SetMenuItemVisible(MiCaNewNested, !onAction);
            SetMenuItemVisible(MiCaNewError, !onAction);
            SetMenuItemVisible(MiCaNewChoose, !onAction);
            if (SepCaNew != null) SepCaNew.Visibility = onAction ? Visibility.Collapsed : Visibility.Visible;
            SetMenuItemVisible(MiCaRename, onAction);
            SetMenuItemVisible(MiCaDelete, onAction);
        }

        /// <summary>
        /// Renames the selected action, rejecting names used by a live row, and moves its rows in
        /// the sequence tables to the new name.
        /// </summary>
        private void CaRename_Click(object sender, RoutedEventArgs e)
        {
            if (!(CaList?.SelectedItem is CaItem it) || it.IsRoot || it.Row == null) return;
            TableState caSt = _caSt ?? EnsureTableCached("CustomAction");
            if (caSt == null) return;
            string oldAction = Cv(it.Row["Action"]);
            string typed = PromptText("Rename Custom Action", "Name", oldAction);
            if (string.IsNullOrWhiteSpace(typed)) return;
            // The trimmed input goes through SanitizeKey; if the result equals the old name
            // exactly, nothing changes.
            string na = SanitizeKey(typed.Trim());
            if (string.Equals(na, oldAction, StringComparison.Ordinal)) return;
            if (FindLiveRow(caSt, "Action", na) != null)
            {
                MstMessage(na + " is already used by another custom action.", "Rename Custom Action", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string oldKey = Cv(it.Row["Action"]);
            it.Row["Action"] = na;
            // Each sequence table that exists has its row for the old name renamed so the action
            // keeps its schedule; tables that are missing are skipped.
            foreach (var (seqTable, _) in CaSequenceTables)
            {
                TableState seqSt = EnsureTableCached(seqTable);
                DataRow seqRow = seqSt == null ? null : FindCaSeqRow(seqSt, oldKey);
                if (seqRow != null) seqRow["Action"] = na;
            }
            UpdateEditCount();
            // The list is rebuilt from the table, so the renamed item is selected again by its new
            // name.
            ShowCustomActionsForm(caSt);
            SelectCaByAction(na);
        }

        private void ClearCaEditor()
        {
            // Dropping _caEditRow and the host content leaves no editor bound to a row.
            _caEditRow = null;
            if (CaEditorHost != null) CaEditorHost.Content = null;
        }
    }
}
