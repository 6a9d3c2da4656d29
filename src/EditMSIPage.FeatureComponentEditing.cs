/*
 * Edits the feature tree of an open MSI package and the Feature, Component, FeatureComponents and
 * File tables behind it. Each click handler first resolves the selected tree node, looks up or
 * creates the tables it needs, prompts the user, and then changes DataRows. It updates the
 * matching tree nodes in place and finishes with UpdateEditCount and a selection refresh. Renames
 * go through AskNewKey for validation and RenameKeyCascade, which repoints every column whose
 * schema references the renamed key. ReadComponentData and WriteComponentData, and ReadFeatureData
 * and WriteFeatureData, convert between table rows and the dialog models. They unpack and pack the
 * Attributes and Display numbers bit by bit.
 */
using Microsoft.Win32;
using SwiftPack.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ---- Feature & component table editors ---------------------------------------
        // Deleting a feature also removes the rows that depend on it: its subtree's
        // FeatureComponents rows and its Feature rows.
        private static void DeleteFeatureSubtree(FeatureNode n, TableState? fcSt)
        {
            // FeatureComponents rows that link this feature are deleted. The ToList snapshot is
            // needed because deleting a row still in the Added state removes it from Rows, which
            // would break a live enumeration.
            if (fcSt != null)
                foreach (DataRow r in fcSt.Data.Rows.Cast<DataRow>().ToList())
                    if (r.RowState != DataRowState.Deleted &&
                        string.Equals(Cv(r["Feature_"]), n.Key, StringComparison.OrdinalIgnoreCase))
                        r.Delete();
            // Each child recurses and clears its own FeatureComponents rows, so every feature in
            // the subtree rescans the table once. The parent's Feature row is deleted only after
            // all of its descendants.
            foreach (var c in n.Children) DeleteFeatureSubtree(c, fcSt);
            if (n.FeatRow != null && n.FeatRow.RowState != DataRowState.Deleted) n.FeatRow.Delete();
        }

        // Renames a key and repoints every column that references it.
        // Returns the number of references repointed.
        private int RenameKeyCascade(string table, string keyColumn, string oldKey, string newKey)
        {
            // Reference definitions from ParseTableSchema take the form "Table.Column". For
            // example, renaming a feature looks for columns whose definition equals
            // "Feature.Feature", matched case-insensitively.
            string target = table + "." + keyColumn;
            int n = 0;
            foreach (var name in _msiTableNames)
            {
                // Tables without a known schema cannot declare references, so they are skipped.
                if (!MsiTableSchemas.TryGetValue(name, out var schema)) continue;
                TableState? st = null;
                // Only the fourth element of each parsed schema tuple, the reference definition,
                // decides whether a column is scanned. The column name picks the cell to rewrite.
                foreach (var (cn, _, _, refrDef) in ParseTableSchema(schema))
                {
                    if (!string.Equals(refrDef, target, StringComparison.OrdinalIgnoreCase)) continue;
                    // The table is loaded only once one of its columns turns out to reference the
                    // target, so unrelated tables are never cached by a rename.
                    st ??= EnsureTableCached(name);
                    if (st == null || !st.Data.Columns.Contains(cn)) continue;
                    // Deleted rows are skipped. The old key must match exactly, case included,
                    // even though the table and column match above ignores case.
                    foreach (DataRow r in st.Data.Rows)
                        if (r.RowState != DataRowState.Deleted &&
                            string.Equals(Cv(r[cn]), oldKey, StringComparison.Ordinal))
                        { r[cn] = newKey; n++; }
                }
            }
            // This counts cells, not rows, so a row with two referencing columns that both hold
            // the old key adds 2.
            return n;
        }

        // Prompts for a new key and validates it against the table. Returns "" if the
        // edit was cancelled, left unchanged or the key is already taken.
        private string AskNewKey(string title, string oldKey, TableState st, string keyColumn)
        {
            // A null or blank answer means the prompt was dismissed or left empty. Both are
            // reported as "", the same as no change.
            string? raw = PromptText(title, "Name", oldKey);
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // The trimmed text is sanitized before any comparison, so input that sanitizes to the
            // old key counts as unchanged.
            string newKey = SanitizeKey(raw.Trim());
            // The comparison is ordinal, so a rename that changes only letter case passes this
            // check and goes on to the duplicate lookup.
            if (string.Equals(newKey, oldKey, StringComparison.Ordinal)) return "";
            // A clash with another live row is refused with a warning, which keeps the key column
            // unique before any reference is touched.
            if (FindLiveRow(st, keyColumn, newKey) != null)
            {
                MstMessage(newKey + " is already used by another row in the " + keyColumn + " table.",
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return "";
            }
            return newKey;
        }

        /// <summary>
        /// Renames the selected feature. It writes the new key into its Feature row, repoints every
        /// referencing column, and updates the tree node and its child feature nodes to match.
        /// </summary>
        private void FeatRenameFeature_Click(object sender, RoutedEventArgs e)
        {
            var node = SelectedFeat();
            // Only feature nodes backed by a Feature row can be renamed. Component and category
            // nodes are refused here.
            if (node == null || node.Kind != FeatNodeKind.Feature || node.FeatRow == null)
            { MstMessage("Select a feature to rename.", "Rename Feature", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var st = EnsureTableCached("Feature");
            if (st == null) return;
            string oldKey = node.Key;
            string newKey = AskNewKey("Rename Feature", oldKey, st, "Feature");
            if (newKey.Length == 0) return;
            // The row's own key is changed before the cascade runs. This way the cascade's oldKey
            // match cannot hit this row's key cell even if that column appears as a reference.
            node.FeatRow["Feature"] = newKey;
            int refs = RenameKeyCascade("Feature", "Feature", oldKey, newKey);
            node.Key = newKey; node.Display = newKey;
            // Only child feature nodes carry ParentKey. Component children are linked through
            // FeatureComponents rows, which the cascade has already repointed.
            foreach (var sub in node.Children)
                if (sub.Kind == FeatNodeKind.Feature) sub.ParentKey = newKey;
            UpdateEditCount();
            RefreshFeatSelection();
            if (TxtStatus != null) TxtStatus.Text = $"Renamed feature {oldKey} to {newKey}, repointing {refs} reference(s).";
        }

        /// <summary>
        /// Renames the selected component's Component row, cascades the new key into referencing
        /// columns, and pushes it down to the node's children.
        /// </summary>
        private void FeatRenameComponent_Click(object sender, RoutedEventArgs e)
        {
            var node = SelectedFeat();
            if (node == null || node.Kind != FeatNodeKind.Component || node.ComponentKey.Length == 0)
            { MstMessage("Select a component to rename.", "Rename Component", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var st = EnsureTableCached("Component");
            if (st == null) return;
            string oldKey = node.ComponentKey;
            // The component must still have a live row. A node whose row was deleted or never
            // existed gets a warning instead of a rename.
            DataRow? cr = FindLiveRow(st, "Component", oldKey);
            if (cr == null)
            { MstMessage(oldKey + " is not in the Component table.", "Rename Component", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            string newKey = AskNewKey("Rename Component", oldKey, st, "Component");
            if (newKey.Length == 0) return;
            cr["Component"] = newKey;
            int refs = RenameKeyCascade("Component", "Component", oldKey, newKey);
            node.ComponentKey = newKey; node.Display = newKey;
            // Every child (the Files, Registry and Shortcuts category nodes) copies the component
            // key, since SelectedComponentKey reads the key from those nodes too.
            foreach (var sub in node.Children) sub.ComponentKey = newKey;
            UpdateEditCount();
            RefreshFeatSelection();
            if (TxtStatus != null) TxtStatus.Text = $"Renamed component {oldKey} to {newKey}, repointing {refs} reference(s).";
        }

        /// <summary>
        /// Creates a Component row and links it to the nearest feature of the selection with a new
        /// FeatureComponents row. It then inserts a tree node in sorted position.
        /// </summary>
        private void FeatNewComponent_Click(object sender, RoutedEventArgs e)
        {
            // NearestFeature lets the user start from a component or category node as well as from
            // a feature itself.
            var feat = NearestFeature(SelectedFeat());
            if (feat == null)
            { MstMessage("Select a feature first.", "New Component", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Both tables are created if the package lacks them. A Component table without a
            // Component column is still treated as unusable.
            var compSt = EnsureTableOrCreate("Component");
            var fcSt = EnsureTableOrCreate("FeatureComponents");
            if (compSt == null || fcSt == null || !compSt.Data.Columns.Contains("Component"))
            { MstMessage("This MSI has no Component table.", "New Component", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var raw = PromptText("New Component", "Name", "NewComponent");
            if (string.IsNullOrWhiteSpace(raw)) return;
            // The sanitized name goes through UniqueKey, so a taken name is adjusted rather than
            // refused as it is in a rename.
            string key = UniqueKey(compSt.Data, "Component", SanitizeKey(raw.Trim()));
            // The defaults are prefilled for the dialog: the detected install directory, and a
            // fresh GUID in upper case inside braces, the form the Component table uses for
            // ComponentId.
            var data = new ComponentData
            {
                Directory = DetectInstallDirectoryKey(),
                ComponentId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"
            };
            var picked = PromptComponent("New Component  -  " + key, data);
            // A cancelled dialog returns before any row is created, so nothing is left half added.
            if (picked == null) return;
            var row = compSt.Data.NewRow();
            row["Component"] = key;
            WriteComponentData(row, picked);
            compSt.Data.Rows.Add(row);
            var fcRow = fcSt.Data.NewRow();
            if (fcSt.Data.Columns.Contains("Feature_")) fcRow["Feature_"] = feat.Key;
            if (fcSt.Data.Columns.Contains("Component_")) fcRow["Component_"] = key;
            fcSt.Data.Rows.Add(fcRow);
            var node = MakeComponentNode(feat, key);
            // Child features come first, then components sorted by Display without regard to case.
            // For example, with children [FeatA, CompA, CompC] and key CompB, idx skips FeatA to
            // 1, passes CompA to 2, stops at CompC, and inserts at 2.
            int idx = 0; while (idx < feat.Children.Count && feat.Children[idx].Kind == FeatNodeKind.Feature) idx++;
            while (idx < feat.Children.Count && feat.Children[idx].Kind == FeatNodeKind.Component &&
                   string.Compare(feat.Children[idx].Display, key, StringComparison.OrdinalIgnoreCase) < 0) idx++;
            feat.Children.Insert(idx, node);
            feat.IsExpanded = true;
            UpdateEditCount();
            RefreshFeatSelection();
            if (TxtStatus != null) TxtStatus.Text = $"Added component {key} to {feat.Key}.";
        }

        /// <summary>
        /// Links an existing component to the nearest feature. It adds only a FeatureComponents row
        /// and leaves the Component table unchanged.
        /// </summary>
        private void FeatAddComponent_Click(object sender, RoutedEventArgs e)
        {
            var feat = NearestFeature(SelectedFeat());
            if (feat == null)
            { MstMessage("Select a feature first.", "Add Component", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var fc = EnsureTableCached("FeatureComponents");
            if (fc == null)
            { MstMessage("This MSI has no FeatureComponents table.", "Add Component", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // These are the component keys already linked to this feature, compared without regard
            // to case, so the picker cannot offer a duplicate link.
            var inFeat = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in fc.Data.Rows)
                if (r.RowState != DataRowState.Deleted && string.Equals(Cv(r["Feature_"]), feat.Key, StringComparison.OrdinalIgnoreCase))
                    inFeat.Add(Cv(r["Component_"]));
            var all = ComponentInfoMap();
            var items = new List<(string Value, string Label)>();
            // Each candidate shows its directory in brackets when it has one. The sort uses this
            // label, so keys order first and directories only break ties.
            foreach (var kv in all)
                if (!inFeat.Contains(kv.Key))
                    items.Add((kv.Key, kv.Value.Directory.Length > 0 ? kv.Key + "   (" + kv.Value.Directory + ")" : kv.Key));
            items.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            string? picked = PickFromPackage("Add a component to the feature", items, null, null, "");
            // A null pick means the chooser was cancelled.
            if (picked == null) return;
            var row = fc.Data.NewRow();
            if (fc.Data.Columns.Contains("Feature_")) row["Feature_"] = feat.Key;
            if (fc.Data.Columns.Contains("Component_")) row["Component_"] = picked;
            fc.Data.Rows.Add(row);
            var node = MakeComponentNode(feat, picked);
            // This uses the same placement as for a new component: after all child features, in
            // case-insensitive alphabetical order among the components.
            int idx = 0; while (idx < feat.Children.Count && feat.Children[idx].Kind == FeatNodeKind.Feature) idx++;
            while (idx < feat.Children.Count && feat.Children[idx].Kind == FeatNodeKind.Component &&
                   string.Compare(feat.Children[idx].Display, picked, StringComparison.OrdinalIgnoreCase) < 0) idx++;
            feat.Children.Insert(idx, node);
            feat.IsExpanded = true;
            UpdateEditCount();
            RefreshFeatSelection();
        }

        /// <summary>
        /// Unlinks a component from its parent feature by deleting the matching FeatureComponents
        /// rows. The Component row and its files stay in the package.
        /// </summary>
        private void FeatRemoveComponent_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedFeat();
            // A selected Files, Registry or Shortcuts category node resolves to its parent
            // component node.
            var compNode = sel != null && sel.Kind == FeatNodeKind.Component ? sel
                         : (sel != null && (sel.Kind == FeatNodeKind.FilesCat || sel.Kind == FeatNodeKind.RegistryCat || sel.Kind == FeatNodeKind.ShortcutsCat)
                               ? sel.Parent : null);
            // A component node without a parent has no feature to unlink from, so it is handled
            // like an empty selection.
            if (compNode?.Parent == null)
            { MstMessage("Select a component to remove from its feature.", "Remove Component", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var feat = compNode.Parent;
            var fc = EnsureTableCached("FeatureComponents");
            // Both the feature and the component key must match, without regard to case. Links of
            // the same component to other features are kept. The ToList snapshot allows deleting
            // while iterating.
            if (fc != null)
                foreach (DataRow r in fc.Data.Rows.Cast<DataRow>().ToList())
                    if (r.RowState != DataRowState.Deleted &&
                        string.Equals(Cv(r["Feature_"]), feat.Key, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Cv(r["Component_"]), compNode.ComponentKey, StringComparison.OrdinalIgnoreCase))
                        r.Delete();
            feat.Children.Remove(compNode);
            // The removed node may have been the one on display, so the detail pane is cleared and
            // its title reset.
            ClearDetail();
            if (FeatCompTitle != null) FeatCompTitle.Text = "Select a feature";
            UpdateEditCount();
        }

        /// <summary>
        /// Opens the component dialog on the selected component's Component row and writes back
        /// whatever the user confirms.
        /// </summary>
        private void FeatEditComponent_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedFeat();
            var compNode = sel != null && sel.Kind == FeatNodeKind.Component ? sel
                         : (sel != null && (sel.Kind == FeatNodeKind.FilesCat || sel.Kind == FeatNodeKind.RegistryCat || sel.Kind == FeatNodeKind.ShortcutsCat)
                               ? sel.Parent : null);
            if (compNode == null)
            { MstMessage("Select a component to edit.", "Edit Component", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var compSt = EnsureTableCached("Component");
            DataRow? cr = null;
            // The first live row whose key matches without regard to case is used.
            if (compSt != null)
                foreach (DataRow r in compSt.Data.Rows)
                    if (r.RowState != DataRowState.Deleted &&
                        string.Equals(Cv(r["Component"]), compNode.ComponentKey, StringComparison.OrdinalIgnoreCase))
                    { cr = r; break; }
            if (cr == null)
            { MstMessage("That component was not found in the Component table.", "Edit Component", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The dialog starts from the row's current values. Attribute bits it has no checkbox
            // for come back unchanged through init.
            var picked = PromptComponent("Edit Component  -  " + compNode.ComponentKey, ReadComponentData(cr));
            if (picked == null) return;
            WriteComponentData(cr, picked);
            UpdateEditCount();
            RefreshFeatSelection();
        }

        /// <summary>
        /// Handles a double click on a row of the component property list for _propsComp. It either
        /// prompts for a column value or flips bits of Attributes, then redraws the list.
        /// </summary>
        private void FeatProps_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_propsComp == null) return;
            if (FeatCompList?.SelectedItem is not SetupRow sr) return;
            // C0 holds the property label. The switch below maps each label to a column or an
            // Attributes bit.
            string prop = sr.C0;
            var st = EnsureTableCached("Component");
            DataRow? cr = null;
            if (st != null)
                foreach (DataRow r in st.Data.Rows)
                    if (r.RowState != DataRowState.Deleted &&
                        string.Equals(Cv(r["Component"]), _propsComp, StringComparison.OrdinalIgnoreCase))
                    { cr = r; break; }
            if (cr == null) return;
            // An Attributes value that does not parse as an integer is treated as 0.
            int attr = int.TryParse(Cv(cr["Attributes"]), out var av) ? av : 0;

            // Reads a column as text, giving "" when the column is missing or the cell is NULL.
            string Get(string c) => cr.Table.Columns.Contains(c) && cr[c] != DBNull.Value ? cr[c].ToString() ?? "" : "";

            // A null result from PromptText means cancel. An empty answer writes NULL unless the
            // column is required, in which case it is stored as "".
            void EditColumn(string col, bool required)
            {
                string title = col switch
                {
                    "Directory_" => "Edit Destination",
                    "ComponentId" => "Edit Component GUID",
                    "KeyPath" => "Edit Key path",
                    _ => "Edit Condition"
                };
                string? v = PromptText(title, col, Get(col));
                if (v == null || !cr.Table.Columns.Contains(col)) return;
                cr[col] = v.Length > 0 || required ? v : DBNull.Value;
            }

            // Flips one bit with XOR and keeps the local attr in step with the stored text.
            void ToggleAttr(int bit)
            {
                attr ^= bit;
                if (cr.Table.Columns.Contains("Attributes")) cr["Attributes"] = attr.ToString();
            }

            switch (prop)
            {
                // Destination is the only column edited as required, so it is never set to NULL.
                case "Destination": EditColumn("Directory_", true); break;
                case "Component GUID": EditColumn("ComponentId", false); break;
                case "Key path": EditColumn("KeyPath", false); break;
                case "Condition": EditColumn("Condition", false); break;
                case "Install location":
                {
                    // Cycles Local, then Source, then Optional, then back to Local. Bit 2 is read
                    // before bit 1, so a value holding both counts as Optional. For example, attr
                    // 17 (Source plus Permanent) gives loc 1, the low two bits are cleared to 16,
                    // and 2 is added for 18 (Optional).
                    int loc = (attr & 2) != 0 ? 2 : (attr & 1) != 0 ? 1 : 0;
                    attr &= ~3; attr |= loc == 1 ? 2 : (loc == 0 ? 1 : 0);
                    if (cr.Table.Columns.Contains("Attributes")) cr["Attributes"] = attr.ToString();
                    break;
                }
                // The bits are Permanent 16, Never overwrite 128, 64-bit 256, Uninstall on
                // supersedence 1024 and Shared 2048. Each double click flips one on or off.
                case "Permanent": ToggleAttr(16); break;
                case "Never overwrite": ToggleAttr(128); break;
                case "64-bit": ToggleAttr(256); break;
                case "Uninstall on supersedence": ToggleAttr(1024); break;
                case "Shared component": ToggleAttr(2048); break;
                case "Attributes (raw value)":
                {
                    // The raw value is offered as its current decimal form. Text that is not an
                    // integer is ignored, but the edit count and redraw still run.
                    string? v = PromptText("Edit raw Attributes", "Attributes", attr.ToString());
                    if (v == null) return;
                    if (int.TryParse(v.Trim(), out int nv) && cr.Table.Columns.Contains("Attributes"))
                        cr["Attributes"] = nv.ToString();
                    break;
                }
                // Any other label, including read-only rows, returns without counting an edit or
                // redrawing.
                default: return;
            }
            UpdateEditCount();
            ShowComponentProperties(_propsComp);
        }

        /// <summary>
        /// Returns the component key of the selection, accepting a component node or any of its
        /// three category nodes. It gives null for features or for nodes with an empty key.
        /// </summary>
        private string? SelectedComponentKey()
        {
            var node = SelectedFeat();
            if (node == null) return null;
            if (node.Kind == FeatNodeKind.Component || node.Kind == FeatNodeKind.FilesCat ||
                node.Kind == FeatNodeKind.RegistryCat || node.Kind == FeatNodeKind.ShortcutsCat)
                return node.ComponentKey.Length > 0 ? node.ComponentKey : null;
            return null;
        }

        private void FeatAddFiles_Click(object sender, RoutedEventArgs e)
        {
            // Adds files to the selected component as new File rows, remembering each
            // file's source path and media choice.
            var key = SelectedComponentKey();
            if (key == null)
            { MstMessage("Select a component to add files to.", "Add Files", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var st = EnsureTableCached("File");
            if (st == null)
            { MstMessage("This MSI has no File table.", "Add Files", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Several files may be chosen in one go. AskFileMedia then asks once for the media
            // choice that applies to all of them.
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Add Files", Multiselect = true };
            if (dlg.ShowDialog() != true) return;
            var media = AskFileMedia(dlg.FileNames.Length);
            if (media == null) return;
            // Sequence numbers continue from NextSequence. The pre-increment below gives the first
            // file that value plus one and each later file one more.
            int seq = NextSequence(st.Data);
            int added = 0; string lastName = ""; string lastKey = "";
            foreach (var path in dlg.FileNames)
            {
                try
                {
                    var fi = new FileInfo(path);
                    string fileName = fi.Name;
                    // UniqueKey checks the rows already in the table, including those added
                    // earlier in this loop, so two files with the same name get different keys.
                    string fileKey = UniqueKey(st.Data, "File", FileKeyFromName(fileName));
                    string ver = "";
                    // A file whose version cannot be read keeps an empty version, and then no
                    // Version cell is written.
                    try { ver = FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""; } catch { }
                    var row = st.Data.NewRow();
                    row["File"] = fileKey;
                    if (st.Data.Columns.Contains("Component_")) row["Component_"] = key;
                    if (st.Data.Columns.Contains("FileName")) row["FileName"] = FileNameField(fileName);
                    if (st.Data.Columns.Contains("FileSize")) row["FileSize"] = fi.Length.ToString();
                    if (st.Data.Columns.Contains("Version") && ver.Length > 0) row["Version"] = ver;
                    if (st.Data.Columns.Contains("Attributes")) row["Attributes"] = FileAttrsFor(media.Value);
                    if (st.Data.Columns.Contains("Sequence")) row["Sequence"] = (++seq).ToString();
                    st.Data.Rows.Add(row);
                    // The source path and media choice are kept per file key, outside the table,
                    // because the File table has no columns for them.
                    _addedFileSources[fileKey] = path;
                    _addedFileMedia[fileKey] = media.Value;
                    added++; lastName = fileName; lastKey = fileKey;
                }
                catch { }
            }
            // With nothing added, no edit is counted and the status line is left as it was.
            if (added > 0)
            {
                UpdateEditCount();
                RefreshFeatSelection();
                if (TxtStatus != null)
                    TxtStatus.Text = added == 1
                        ? $"Added {lastName} (File key {lastKey}) to {key}."
                        : $"Added {added} files to {key}.";
            }
        }

        /// <summary>
        /// Unpacks the Attributes number into the model, bit by bit. For example, 273 (1 + 16 +
        /// 256) gives Location Source, Permanent and Bit64.
        /// </summary>
        private static ComponentData ReadComponentData(DataRow cr)
        {
            string Get(string c) => cr.Table.Columns.Contains(c) && cr[c] != DBNull.Value ? cr[c]!.ToString() ?? "" : "";
            // Attributes that are missing or not numeric read as 0, which means Local with no
            // flags.
            int attrV = int.TryParse(Get("Attributes"), out var av) ? av : 0;
            return new ComponentData
            {
                Directory = Get("Directory_"),
                ComponentId = Get("ComponentId"),
                KeyPath = Get("KeyPath"),
                Condition = Get("Condition"),
                Location = (attrV & 2) != 0 ? "Optional" : ((attrV & 1) != 0 ? "Source" : "Local"),
                RegKeyPath = (attrV & 4) != 0,
                SharedDll = (attrV & 8) != 0,
                Permanent = (attrV & 0x10) != 0,
                Odbc = (attrV & 0x20) != 0,
                Transitive = (attrV & 0x40) != 0,
                NeverOverwrite = (attrV & 0x80) != 0,
                Bit64 = (attrV & 0x100) != 0,
                DisableReflection = (attrV & 0x200) != 0,
                UninstallOnSupersede = (attrV & 0x400) != 0,
                Shared = (attrV & 0x800) != 0
            };
        }

        /// <summary>
        /// Writes the model back to a Component row. Attributes is rebuilt from scratch out of the
        /// Location choice and the ten flags, and stored as decimal text.
        /// </summary>
        private static void WriteComponentData(DataRow cr, ComponentData d)
        {
            void Set(string c, string v, bool required)
            {
                if (!cr.Table.Columns.Contains(c)) return;
                cr[c] = v.Length > 0 || required ? v : System.DBNull.Value;
            }
            // Directory_ is required, so an empty destination is stored as "" rather than NULL.
            Set("Directory_", d.Directory, true);
            // Optional columns left blank are written as NULL, not as empty strings.
            Set("ComponentId", d.ComponentId, false);
            Set("KeyPath", d.KeyPath, false);
            Set("Condition", d.Condition, false);
            // This is the inverse of ReadComponentData: Source is 1, Optional is 2 and Local is 0.
            // For example, Optional with Shared gives 2 | 2048 = 2050.
            int attr = (d.Location == "Source" ? 1 : d.Location == "Optional" ? 2 : 0);
            if (d.RegKeyPath) attr |= 4;
            if (d.SharedDll) attr |= 8;
            if (d.Permanent) attr |= 16;
            if (d.Odbc) attr |= 32;
            if (d.Transitive) attr |= 64;
            if (d.NeverOverwrite) attr |= 128;
            if (d.Bit64) attr |= 256;
            if (d.DisableReflection) attr |= 512;
            if (d.UninstallOnSupersede) attr |= 1024;
            if (d.Shared) attr |= 2048;
            if (cr.Table.Columns.Contains("Attributes")) cr["Attributes"] = attr.ToString();
        }

        // Dialog for a new component or for editing one.
        private ComponentData? PromptComponent(string title, ComponentData init)
        {
            // The dialog lays out one grid row per field. r counts rows as AddField, the spacer
            // and the button row use them.
            var win = BuildNewDialog(title);
            var (_, cg, fieldBg, fieldBorder, lblFg, fieldFg, btnStyle) = BuildNewDialogShell(win, title);
            win.Width = 520; win.MaxWidth = 520;
            int r = 0;
            ComponentData? result = null;

            // Adds a label in column 0 and the control in column 1 on a new auto-height row,
            // marking required fields with " *".
            void AddField(string label, UIElement control, bool required)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = required ? label + " *" : label,
                    Foreground = lblFg,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 4, 12, 4)
                };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
                Grid.SetRow(control, r); Grid.SetColumn(control, 1);
                cg.Children.Add(lbl);
                cg.Children.Add(control);
                r++;
            }

            CheckBox NewChk(string text, bool isChecked) =>
                new CheckBox { Content = text, IsChecked = isChecked, Foreground = lblFg, Margin = new Thickness(0, 2, 14, 2) };

            // dirBx is declared ahead of the deconstruction because the browse callback inside the
            // same call refers to it.
            TextBox dirBx = null!;
            Border dirFieldBd;
            (dirFieldBd, dirBx) = MakeRoundedField(init.Directory, fieldBg, fieldBorder, fieldFg, false, () =>
            {
                var dirSt = EnsureTableCached("Directory");
                var pick = Utils.RowListPicker.Pick(win, "Select Directory",
                    dirSt == null ? null : dirSt.Data, "Directory", "DefaultDir", dirBx.Text.Trim(),
                    dirSt == null ? null : () => NewTableRow("Directory")?["Directory"]?.ToString(),
                    () => RowCount("Directory"));
                return pick ?? dirBx.Text.Trim();
            }, "📁", "Browse");
            AddField("Destination", dirFieldBd, true);
            var (idFieldBd, idBx) = MakeRoundedField(init.ComponentId, fieldBg, fieldBorder, fieldFg, false, null, "📁", "Browse");
            AddField("Component GUID", idFieldBd, false);
            var (kpFieldBd, kpBx) = MakeRoundedField(init.KeyPath, fieldBg, fieldBorder, fieldFg, false, null, "📁", "Browse");
            AddField("Key path", kpFieldBd, false);
            var (condFieldBd, condBx) = MakeRoundedField(init.Condition, fieldBg, fieldBorder, fieldFg, false, null, "📁", "Browse");
            AddField("Condition (optional)", condFieldBd, false);
            var locBox = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = fieldBg, Foreground = fieldFg, BorderBrush = fieldBorder };
            foreach (var (val, disp) in new[] { ("Local", "Run local"), ("Source", "Run from source"), ("Optional", "Optional (local or source)") })
                locBox.Items.Add(new ComboBoxItem { Content = disp, Tag = val });
            // An unknown Location falls back to the first item, Run local.
            int li = Array.FindIndex(new[] { "Local", "Source", "Optional" }, v => v == init.Location);
            locBox.SelectedIndex = li >= 0 ? li : 0;
            AddField("Install location", RoundWrapControl(locBox, fieldBg, fieldBorder), false);
            var cPerm = NewChk("Permanent", init.Permanent);
            var cNever = NewChk("Never overwrite", init.NeverOverwrite);
            var c64 = NewChk("64-bit", init.Bit64);
            var cUninst = NewChk("Uninstall on supersedence", init.UninstallOnSupersede);
            var cShared = NewChk("Shared component", init.Shared);
            // Only five attribute flags get checkboxes. The other five are carried over from init
            // when OK builds the result.
            var opts = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var o in new[] { cPerm, cNever, c64, cUninst, cShared }) opts.Children.Add(o);
            AddField("Options", opts, false);
            NdAddSpacer(cg, r++, 8);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon();
            Grid.SetRow(icon, r);
            Grid.SetColumn(icon, 0);
            cg.Children.Add(icon);
            // result stays null unless OK is pressed, so both Cancel and closing the window make
            // the method return null.
            result = null;
            var btns = NdMakeButtons(btnStyle, new (string, Action)[]
            {
                ("✔ OK", () =>
                {
                    result = new ComponentData
                    {
                        Directory = dirBx.Text.Trim(),
                        ComponentId = idBx.Text.Trim(),
                        KeyPath = kpBx.Text.Trim(),
                        Condition = condBx.Text.Trim(),
                        Location = (locBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Local",
                        RegKeyPath = init.RegKeyPath,
                        SharedDll = init.SharedDll,
                        Permanent = cPerm.IsChecked == true,
                        Odbc = init.Odbc,
                        Transitive = init.Transitive,
                        NeverOverwrite = cNever.IsChecked == true,
                        Bit64 = c64.IsChecked == true,
                        DisableReflection = init.DisableReflection,
                        UninstallOnSupersede = cUninst.IsChecked == true,
                        Shared = cShared.IsChecked == true,
                    };
                    win.Close();
                }),
                ("✕ Cancel", () => win.Close())
            });
            Grid.SetRow(btns, r);
            Grid.SetColumn(btns, 0);
            Grid.SetColumnSpan(btns, 2);
            cg.Children.Add(btns);
            // Focus goes to the destination box once it is loaded, since it is the one required
            // field.
            dirBx.Loaded += (_, _) => dirBx.Focus();
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Maps a Feature row to the dialog model. Display 0 reads as Hidden, an odd value as
        /// Expanded and any other as Collapsed. An unparsable Display counts as 1, that is
        /// Expanded.
        /// </summary>
        private static FeatureData ReadFeatureData(DataRow row)
        {
            string Get(string f) => row.Table.Columns.Contains(f) && row[f] != DBNull.Value ? row[f]!.ToString() ?? "" : "";
            int dispVal = int.TryParse(Get("Display"), out var dv) ? dv : 1;
            int attrVal = int.TryParse(Get("Attributes"), out var av) ? av : 0;
            return new FeatureData
            {
                Title = Get("Title"),
                Description = Get("Description"),
                Level = Get("Level").Length > 0 ? Get("Level") : "1",
                Directory = Get("Directory_"),
                Display = dispVal == 0 ? "Hidden" : (dispVal % 2 == 1 ? "Expanded" : "Collapsed"),
                Install = (attrVal & 1) != 0 ? "Source" : ((attrVal & 4) != 0 ? "Advertise" : "Local"),
            };
        }

        /// <summary>
        /// Writes the model to a Feature row. Display and Attributes are merged with the current
        /// cell so that unrelated information survives.
        /// </summary>
        private static void WriteFeatureData(DataRow row, FeatureData d)
        {
            void Set(string f, string v, bool required)
            {
                if (!row.Table.Columns.Contains(f)) return;
                row[f] = v.Length > 0 || required ? v : System.DBNull.Value;
            }
            Set("Title", d.Title, false);
            Set("Description", d.Description, false);
            Set("Directory_", d.Directory, false);
            if (row.Table.Columns.Contains("Level"))
                row["Level"] = int.TryParse(d.Level, out int lv) ? lv.ToString() : "1";
            if (row.Table.Columns.Contains("Display"))
            {
                int curDv = int.TryParse(row["Display"] == System.DBNull.Value ? "" : row["Display"]?.ToString(), out var c) ? c : 0;
                // The current number is kept when its parity already matches the choice, which
                // preserves its value. For example, 6 with Collapsed stays 6, 6 with Expanded
                // becomes 1, 5 with Collapsed becomes 2, and Hidden is always 0.
                int newDv = d.Display == "Hidden" ? 0 : (d.Display == "Collapsed" ? (curDv > 1 && curDv % 2 == 0 ? curDv : 2) : (curDv > 0 && curDv % 2 == 1 ? curDv : 1));
                row["Display"] = newDv.ToString();
            }
            if (row.Table.Columns.Contains("Attributes"))
            {
                // Only bits 1 and 4 are cleared and replaced. For example, current 6 with Install
                // Source gives 6 & ~5 = 2, then 2 | 1 = 3.
                int curAv = (int.TryParse(row["Attributes"] == System.DBNull.Value ? "" : row["Attributes"]?.ToString(), out var a) ? a : 0) & ~(1 | 4);
                int newAv = curAv | (d.Install == "Source" ? 1 : (d.Install == "Advertise" ? 4 : 0));
                row["Attributes"] = newAv.ToString();
            }
        }

        // Adds a row to a table of the package, creating the table when it is missing, and returns
        // it. Its first key column gets a key no other row uses; the other columns start empty, as
        // a row added in the grid does. Null when the table cannot be had.
        private DataRow? NewTableRow(string table)
        {
            // A table that ends up with no columns is treated as unavailable.
            var st = EnsureTableOrCreate(table);
            if (st == null || st.Data.Columns.Count == 0) return null;
            var row = st.Data.NewRow();
            // Every cell starts as "" rather than NULL before the key is set.
            foreach (DataColumn col in st.Data.Columns) row[col] = "";
            // The key goes into the first declared key column, or into the first column when no
            // key columns are known. For example, on Directory it starts from "NewDirectory" and
            // UniqueKey makes it unused.
            string keyCol = st.KeyCols.Count > 0 ? st.KeyCols[0] : st.Data.Columns[0].ColumnName;
            row[keyCol] = UniqueKey(st.Data, keyCol, "New" + table);
            st.Data.Rows.Add(row);
            UpdateEditCount();
            return row;
        }

        // Live rows of a table (those not deleted in this session); 0 when the package lacks it.
        private int RowCount(string table)
        {
            var st = EnsureTableCached(table);
            // Rows marked deleted but not yet removed are excluded from the count.
            return st == null ? 0 : st.Data.Rows.Cast<DataRow>().Count(r => r.RowState != DataRowState.Deleted);
        }
    }
}
