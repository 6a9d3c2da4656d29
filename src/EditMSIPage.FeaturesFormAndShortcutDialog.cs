using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using DColor = System.Drawing.Color;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Documents; // For TextDecorations
using System.Data.Common;
using System.Windows.Input;
using System.Xml.XPath;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        private static void WriteShortcutData(DataRow row, ShortcutData d)
        {
            void Set(string c, string v, bool required)
            {
                if (!row.Table.Columns.Contains(c)) return;
                // An empty optional value is stored as DBNull, so the column is null rather than
                // an empty string. Target is NOT NULL, so it keeps the empty string. Columns
                // missing from this table are skipped.
                row[c] = v.Length > 0 || required ? (object)v : DBNull.Value;
            }
            if (row.Table.Columns.Contains("Name"))
                row["Name"] = FileNameField(d.Name.Length > 0 ? d.Name : "Shortcut");
            Set("Target", d.Target, required: true);                  // NOT NULL
            Set("Arguments", d.Arguments, false);
            Set("Description", d.Description, false);
            Set("WkDir", d.WorkingDir, false);
            Set("Icon_", d.Icon, false);
            Set("IconIndex", d.IconIndex, false);
            Set("ShowCmd", d.ShowCmd, false);
        }

        // Form-style shortcut dialog: Name, Location, Target, Advertise, Target
        // path, Component, Arguments, Description, Working directory, Window,
        // Icon and Icon index. Returns the edited ShortcutData, or null on cancel.
        private ShortcutData? PromptShortcut(string title, ShortcutData init)
        {
            var win = BuildNewDialog(title);

            // The shared dialog shell supplies the content grid, the theme's
            // field / border / label / value brushes and the button style.
            var (_, cg, itemBrush, bdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);

            // ---- The Shortcut Details form ----
            win.Width = win.MaxWidth = 480;
            int r = 0;

            // One labelled row, separated from the previous one by a spacer.
            void AddDlgRow(string label, UIElement field, bool first = false)
            {
                if (!first) NdAddSpacer(cg, r++, 8);
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = lblFg, Margin = new Thickness(0, 0, 0, 4) });
                panel.Children.Add(field);
                Grid.SetRow(panel, r++); Grid.SetColumn(panel, 0); Grid.SetColumnSpan(panel, 2);
                cg.Children.Add(panel);
            }

            // Name (author name, no extension, never "/").
            var (nameBrd, nameBox) = MakeRoundedField(init.Name, itemBrush, bdr,
                valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            AddDlgRow("Name", nameBrd, first: true);

            // Location (folder the shortcut is INSTALLED in — a directory
            // key): combo of the destination folders.
            var locBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = itemBrush, Foreground = valFg, BorderBrush = bdr,
            };
            var locKeys = ScLocationKeys();
            foreach (var (Key, Label) in locKeys)
                locBox.Items.Add(new ComboBoxItem { Content = Label, Tag = Key });
            // A Folder that is not among the location keys selects the first entry.
            int li = locKeys.FindIndex(k => k.Item1 == init.Directory);
            locBox.SelectedIndex = li >= 0 ? li : 0;            // TARGETDIR default
            AddDlgRow("Location (folder the shortcut is created in)", RoundWrapControl(locBox, itemBrush, bdr));

            // Target + Browse pick the file (or feature) to shortcut.
            var (tgtBrd, tgtBox) = MakeRoundedField(init.Target, itemBrush, bdr,
                valFg, readOnly: false, picker: () => PickFileFromPackage("Select a file", init.Target),
                pickerGlyph: "📁");
            AddDlgRow("Target (e.g. [#FileKey] or a feature name)", tgtBrd);

            // Advertise auto-follows: a Target naming a feature means an
            // advertised shortcut.
            bool advSyncing = false;
            var advBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = itemBrush, Foreground = valFg, BorderBrush = bdr,
            };
            advBox.Items.Add(new ComboBoxItem { Content = "No", Tag = "No" });
            advBox.Items.Add(new ComboBoxItem { Content = "Yes", Tag = "Yes" });
            advBox.SelectedIndex = IsFeatureName(init.Target) ? 1 : 0;
            AddDlgRow("Advertise (Yes when Target names a feature)", RoundWrapControl(advBox, itemBrush, bdr));

            // Target path — auto-filled from the selected target file.
            var (tpBrd, tpBox) = MakeRoundedField("", itemBrush, bdr,
                valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            tpBox.IsReadOnly = true;
            tpBox.Cursor = Cursors.Arrow;
            AddDlgRow("Target path", tpBrd);

            // Component pick: an editable dropdown of the components in the
            // Component table. Initial = existing value; choosing a file target
            // fills in that file's component while the value is still the automatic one.
            string autoComp = init.Component;
            var compBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                IsEditable = true, Background = itemBrush, Foreground = valFg, BorderBrush = bdr,
                Text = init.Component,
                ToolTip = "The component the shortcut is installed and uninstalled with. Choosing a target fills this in from the file's own component.",
            };
            foreach (var (key, _) in KeysFrom("Component", "Component"))
                compBox.Items.Add(key);
            AddDlgRow("Component (the shortcut installs and uninstalls with it)", RoundWrapControl(compBox, itemBrush, bdr));

            // A Target naming a feature selects Advertise; a [#File] target fills
            // in the target path and that file's component.
            void TargetEdited()
            {
                var target = tgtBox.Text.Trim();
                // While the target drives Advertise, advSyncing stops the Advertise handler from
                // rewriting Target. Without it, each edit would feed back into the
                // other.
                advSyncing = true;
                advBox.SelectedIndex = IsFeatureName(target) ? 1 : 0;
                advSyncing = false;

                // Only a target of the form "[#key]" is looked up in the File table. For "[#App]"
                // the key is "App". Anything else leaves the target path and component as they
                // are.
                var fileKey = target.StartsWith("[#") && target.EndsWith("]") ? target[2..^1] : "";
                if (fileKey.Length == 0) return;
                var file = EnsureTableCached("File");
                if (file is null) return;
                foreach (DataRow row in file.Data.Rows)
                {
                    if (row.RowState == DataRowState.Deleted || Cv(row["File"]) != fileKey) continue;
                    var comp = Cv(row["Component_"]);
                    var name = Cv(row["FileName"]);
                    // A FileName of the form "short|long" is cut to the part after the bar. For
                    // "APP~1.EXE|App.exe" the result is "App.exe".
                    if (name.Contains('|')) name = name[(name.IndexOf('|') + 1)..];
                    var dir = ComponentInfoMap().TryGetValue(comp, out var inf) ? inf.Directory : "";
                    // With the component's directory known, the path reads "[dir]name", for
                    // example "[INSTALLDIR]App.exe". Otherwise it is just the name.
                    tpBox.Text = dir.Length > 0 ? $"[{dir}]{name}" : name;
                    if (comp.Length > 0 && (compBox.Text.Trim().Length == 0 || compBox.Text == autoComp))
                    {
                        compBox.Text = comp;
                        autoComp = comp;
                    }
                    // Only the first live row with the matching key is used.
                    return;
                }
            }

            // Switching Advertise by hand rewrites Target from the chosen component: "Yes" names
            // the feature that installs it, "No" its key file as [#key]; when neither is found the
            // scope warns and the combo snaps back.
            var advScope = new ShortcutDialogScope { page = this, title = title, advBox = advBox, tgtBox = tgtBox, compBox = compBox };

            tgtBox.TextChanged += (_, __) => TargetEdited();
            advBox.SelectionChanged += (s, e) => { if (!advSyncing) advScope.OnAdvertiseChanged(s, e); };

            // Shared with the new page: Arguments / Description / WorkingDir.
            var (argBrd, argBox) = MakeRoundedField(init.Arguments, itemBrush, bdr,
                valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            AddDlgRow("Arguments", argBrd);
            var (descBrd, descBox) = MakeRoundedField(init.Description, itemBrush, bdr,
                valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            AddDlgRow("Description (tooltip)", descBrd);
            // The box is declared before the call because the Browse lambda reads it. The lambda
            // runs only after the assignment.
            TextBox wkBox = null!;
            Border wkBrd;
            (wkBrd, wkBox) = MakeRoundedField(init.WorkingDir, itemBrush, bdr,
                valFg, readOnly: false,
                picker: () => PickDirectoryKey("Select a folder", wkBox.Text),
                pickerGlyph: "📁");
            AddDlgRow("Working directory (a directory key or property)", wkBrd);

            // Window modes (ShortcutProp.ShowCmd): Normal / Maximized / Minimized.
            var showBox = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = itemBrush, Foreground = valFg, BorderBrush = bdr,
            };
            var showModes = new (string Data, string Display)[]
            {
                ("1", "Normal window"), ("3", "Maximized"), ("7", "Minimized"),
            };
            foreach (var (d, txt) in showModes)
                showBox.Items.Add(new ComboBoxItem { Content = txt, Tag = d });
            // A ShowCmd other than 1, 3 or 7, including empty, shows as "Normal window".
            int showIdx = Array.FindIndex(showModes, m => m.Data == init.ShowCmd);
            showBox.SelectedIndex = showIdx >= 0 ? showIdx : 0;
            AddDlgRow("Window", RoundWrapControl(showBox, itemBrush, bdr));

            // Icon + index (ShortcutProp.Icon_ / IconIndex; Browse picks the icon).
            TextBox iconBox = null!;
            Border iconBrd;
            (iconBrd, iconBox) = MakeRoundedField(init.Icon, itemBrush, bdr,
                valFg, readOnly: false,
                picker: () => PickIconKey(iconBox.Text),
                pickerGlyph: "📁");
            AddDlgRow("Icon (Icon-table key, optional)", iconBrd);
            var (idxBrd, idxBox) = MakeRoundedField(init.IconIndex, itemBrush, bdr,
                valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            AddDlgRow("Icon index (optional)", idxBrd);

            // The decision icon and the buttons share this last row, so r is not advanced after
            // it.
            NdAddSpacer(cg, r++, 8);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = NdDecisionIcon();
            Grid.SetRow(decIcon, r); Grid.SetColumn(decIcon, 0);
            cg.Children.Add(decIcon);

            ShortcutData? result = null;
            // result stays null unless OK is pressed. Cancel or closing the window returns null.
            var btns = NdMakeButtons(btnStyle, ("✔ OK", () => {
                result = new ShortcutData {
                    Name = nameBox.Text,
                    Directory = (locBox.SelectedItem as ComboBoxItem)?.Tag as string ?? init.Directory,
                    Target = tgtBox.Text,
                    Arguments = argBox.Text,
                    Component = compBox.Text,
                    Description = descBox.Text,
                    WorkingDir = wkBox.Text,
                    Icon = iconBox.Text,
                    IconIndex = idxBox.Text,
                    ShowCmd = (showBox.SelectedItem as ComboBoxItem)?.Tag as string ?? init.ShowCmd };
                win.Close();
            }), ("✕ Cancel", () => win.Close()));
            Grid.SetRow(btns, r); Grid.SetColumn(btns, 0); Grid.SetColumnSpan(btns, 2);
            cg.Children.Add(btns);

            // Focus is set on Loaded because the box can't take focus before the dialog is shown.
            nameBox.Loaded += (_, __) => { nameBox.Focus(); nameBox.SelectAll(); };
            win.ShowDialog();

            return result;
        }

        // Features card: flip from grid to form.
        //
        // The tree is built once per open package (cached on _featTreeBuiltFor);
        // re-entering the page for the same package only re-attaches it.
        private void ShowFeaturesForm(TableState featSt)
        {
            // Already built for this MSI — just make sure the tree is attached
            // and re-show the form.
            if (_featRoots is not null && _featTreeBuiltFor == _msiPath)
            {
                // The tree can lose its ItemsSource while the page is away. The cached roots are
                // attached again without rebuilding.
                if (FeatTree is not null && FeatTree.ItemsSource is null)
                    FeatTree.ItemsSource = _featRoots;
                if (FormFeaturesPanel is not null) FormFeaturesPanel.Visibility = Visibility.Visible;
                SelectFirstFeature();
                return;
            }

            var byName = new Dictionary<string, FeatureNode>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in featSt.Data.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                var key = Cv(row["Feature"]);
                if (key.Length == 0) continue;
                // Feature keys compare case-insensitively. For a duplicate key the later row
                // replaces the earlier one.
                byName[key] = new FeatureNode { Key = key, ParentKey = Cv(row["Feature_Parent"]), FeatRow = row };
            }

            // Group the FeatureComponents link table by parent Feature.
            var compsByFeature = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var fc = EnsureTableCached("FeatureComponents");
            if (fc is not null)
                foreach (DataRow row in fc.Data.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    var f = Cv(row["Feature_"]); var c = Cv(row["Component_"]);
                    if (f.Length == 0 || c.Length == 0) continue;
                    if (!compsByFeature.TryGetValue(f, out var list))
                        compsByFeature[f] = list = new List<string>();
                    list.Add(c);
                }

            // A Feature's title is shown under its name.
            foreach (var node in byName.Values)
            {
                var title = Cv(node.FeatRow!["Title"]);
                // Display is always the key. The title is shown as a subtitle only when it is
                // non-empty and differs from the key.
                node.Display = node.Key;   // ReadFeatureData's "Name" falls back to the key
                node.Subtitle = title.Length > 0 && !string.Equals(title, node.Key, StringComparison.Ordinal) ? title : "";
            }

            // Nest each Feature under its parent; collect the roots (empty or
            // self-referential Feature_Parent, or a parent that isn't in the table).
            var roots = new ObservableCollection<FeatureNode>();
            foreach (var node in byName.Values)
            {
                var parentKey = node.ParentKey;
                // A parent equal to the node's own key, or one missing from the table, makes the
                // node a root, so no feature is lost. A longer cycle, such as A under B and B
                // under A, is attached and reaches no root.
                if (parentKey.Length > 0 && !string.Equals(parentKey, node.Key, StringComparison.OrdinalIgnoreCase)
                    && byName.TryGetValue(parentKey, out var parent) && !ReferenceEquals(parent, node))
                {
                    parent.Children.Add(node);
                    node.Parent = parent;
                }
                else
                {
                    roots.Add(node);
                }
            }
            // Sorting happens before components are added, so component nodes stay after
            // sub-features in key order rather than mixed in by name.
            SortFeatNodes(roots);

            // Each feature's components follow its sub-features, sorted by key.
            foreach (var node in byName.Values)
                if (compsByFeature.TryGetValue(node.Key, out var names))
                {
                    // The names are sorted in place, which reorders the lists in compsByFeature.
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                    foreach (var comp in names)
                        node.Children.Add(MakeComponentNode(node, comp));
                }

            foreach (var r in roots)
                r.IsExpanded = true;
            _featRoots = roots;
            _featTreeBuiltFor = _msiPath;
            FeatTree.ItemsSource = roots;
            var total = byName.Count;
            // The count covers every feature, nested or not, and uses the singular for exactly
            // one.
            if (FeatCount is not null) FeatCount.Text = total == 1 ? "1 feature" : $"{total} features";

            if (FormFeaturesPanel is not null) FormFeaturesPanel.Visibility = Visibility.Visible;

            SelectFirstFeature();
        }

        /// <summary>Select the first feature and refresh the lists, or re-show the
        /// feature that is already selected.</summary>
        private void SelectFirstFeature()
        {
            if (_featRoots is null || FeatTree is null) return;

            // Coming back to the Features page keeps the feature you last had selected
            // (with its detail on the right) instead of resetting to the first feature.
            if (FeatTree.SelectedItem is FeatureNode)
            {
                RefreshFeatSelection();
                return;
            }

            var first = _featRoots.FirstOrDefault();
            if (first is null)
            {
                ClearDetail();
                if (FeatCompTitle is not null) FeatCompTitle.Text = "Select a feature";
                return;
            }
            RevealTreeNode(FeatTree, first);
        }

        private static void SortFeatNodes(ObservableCollection<FeatureNode> list)
        {
            // The sort recurses into each node's children before re-adding it, so the whole tree
            // is ordered by Display.
            var sorted = list.OrderBy(n => n.Display, StringComparer.OrdinalIgnoreCase).ToList();
            list.Clear();
            // The sorted list is materialised before Clear, because OrderBy is lazy and would read
            // an emptied list.
            foreach (var n in sorted) { SortFeatNodes(n.Children); list.Add(n); }
        }

        private FeatureNode? SelectedFeat() => FeatTree?.SelectedItem as FeatureNode;

        /// <summary>The nearest enclosing Feature node, or null.</summary>
        private static FeatureNode? NearestFeature(FeatureNode? n)
        {
            while (n is not null && n.Kind != FeatNodeKind.Feature) n = n.Parent;
            return n;
        }

        private static FeatureNode MakeComponentNode(FeatureNode feature, string comp)
        {
            var node = new FeatureNode
            {
                Kind = FeatNodeKind.Component,
                ComponentKey = comp,
                Display = comp,
                Parent = feature,
            };
            // Category children are fixed; the data lists are built on demand.
            node.Children.Add(new FeatureNode { Kind = FeatNodeKind.FilesCat, ComponentKey = comp, Display = "Files", Parent = node });
            node.Children.Add(new FeatureNode { Kind = FeatNodeKind.RegistryCat, ComponentKey = comp, Display = "Registry Data", Parent = node });
            node.Children.Add(new FeatureNode { Kind = FeatNodeKind.ShortcutsCat, ComponentKey = comp, Display = "Shortcuts", Parent = node });
            return node;
        }

        private void FeatTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is FeatureNode node) ShowFeatNode(node);
            else { ClearDetail(); if (FeatCompTitle is not null) FeatCompTitle.Text = "Select a feature"; }
        }

        // Reset the detail panel to an empty data grid. `_propsComp` is the
        // component the Properties sub-tree is built for (null = collapsed).
        private void ClearDetail()
        {
            // Clearing _propsComp drops the Properties sub-tree, so it is rebuilt for the next
            // component.
            _propsComp = null;
            ShowGridView();                          // back to the data grid
            if (FeatCompList is null) return;
            FeatCompList.Columns.Clear();
            FeatCompList.ItemsSource = null;
        }

        /// <summary>Re-render the currently selected node (e.g. after a Tables-view
        /// edit like Feature Width, which can change what the node shows).</summary>
        private void RefreshFeatSelection()
        {
            if (FeatTree?.SelectedItem is FeatureNode node) ShowFeatNode(node);
            else ClearDetail();
        }

        private void ShowFeatNode(FeatureNode node)
        {
            switch (node.Kind)
            {
                case FeatNodeKind.Feature:       ShowFeatureEditor(node); return;
                case FeatNodeKind.Component:     ShowComponentForm(node.ComponentKey); return;
                case FeatNodeKind.FilesCat:
                    // Files uses the plain grid, so the side tree is hidden. The registry and
                    // shortcut views switch their own layout.
                    ShowGridView();
                    ShowComponentFiles(node.ComponentKey); return;
                case FeatNodeKind.RegistryCat:   ShowComponentRegistry(node.ComponentKey); return;
                case FeatNodeKind.ShortcutsCat:  ShowComponentShortcuts(node.ComponentKey); return;
            }
        }

        /// <summary>
        /// Show or hide the middle tree column (and its splitter) with the fixed
        /// 250px Registry Data / Shortcuts layout. Collapsing it gives the other
        /// columns back the width.
        /// </summary>
        private void SetFeatSideTree(string kind)
        {
            bool reg = kind == "registry", sc = kind == "shortcuts";
            bool shown = reg || sc;
            // A width of 0 collapses the column and its splitter, so the other columns take the
            // space.
            if (FeatSideCol is not null) FeatSideCol.Width = new GridLength(shown ? 250 : 0);
            if (FeatSideSplitCol is not null) FeatSideSplitCol.Width = new GridLength(shown ? 4 : 0);
            if (FeatSideSplit is not null) FeatSideSplit.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (FeatRegTree is not null) FeatRegTree.Visibility = reg ? Visibility.Visible : Visibility.Collapsed;
            if (FeatScTree is not null) FeatScTree.Visibility = sc ? Visibility.Visible : Visibility.Collapsed;
        }

        // Show the data grid form (instead of the Component form).
        private void ShowGridView()
        {
            SetFeatSideTree("");
            if (FeatCompForm is not null) FeatCompForm.Visibility  = Visibility.Collapsed;
            if (FeatFeatureForm is not null) FeatFeatureForm.Visibility = Visibility.Collapsed;
            if (FeatCompList is not null) FeatCompList.Visibility  = Visibility.Visible;
        }

        /// <summary>Show the middle tree column (registry/shortcuts) next to the
        /// data grid; both forms are collapsed.</summary>
        private void ShowSideTreeView(string kind)
        {
            if (FeatCompForm is not null) FeatCompForm.Visibility    = Visibility.Collapsed;
            if (FeatFeatureForm is not null) FeatFeatureForm.Visibility = Visibility.Collapsed;
            if (FeatCompList is not null) FeatCompList.Visibility    = Visibility.Visible;
            SetFeatSideTree(kind);
        }
        private void ShowRegTreeView() => ShowSideTreeView("registry");
        private void ShowScTreeView() => ShowSideTreeView("shortcuts");

        // Show the Component form (instead of the data grid).
        private void ShowFormView()
        {
            SetFeatSideTree("");
            if (FeatCompList is not null) FeatCompList.Visibility    = Visibility.Collapsed;
            if (FeatFeatureForm is not null) FeatFeatureForm.Visibility = Visibility.Collapsed;
            if (FeatCompForm is not null) FeatCompForm.Visibility    = Visibility.Visible;
        }

        // Show the Feature form (instead of the data grid) — sibling of ShowFormView.
        private void ShowFeatFormView()
        {
            SetFeatSideTree("");
            if (FeatCompList is not null) FeatCompList.Visibility    = Visibility.Collapsed;
            if (FeatCompForm is not null) FeatCompForm.Visibility    = Visibility.Collapsed;
            if (FeatFeatureForm is not null) FeatFeatureForm.Visibility = Visibility.Visible;
        }

        private void SetDetailColumns(params (string Header, string Path, double Width)[] cols)
        {
            if (FeatCompList is null) return;
            FeatCompList.Columns.Clear();
            foreach (var (header, path, width) in cols)
                FeatCompList.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    Binding = new Binding(path),
                    Width = new DataGridLength(width, DataGridLengthUnitType.Star),
                });
        }

        // Flag the rows in `rows` that are their component's KeyPath.
        private void MarkKeyPathFiles(IEnumerable<FileRow> rows)
        {
            var map = ComponentInfoMap();
            foreach (var r in rows)
                r.IsKeyPath = map.TryGetValue(r.Component, out var inf)
                              && inf.KeyPath.Length > 0
                              && string.Equals(inf.KeyPath, r.Key, StringComparison.Ordinal);
        }
        private void MarkKeyPathReg(IEnumerable<RegValueRow> rows)
        {
            var map = ComponentInfoMap();
            foreach (var r in rows)
                r.IsKeyPath = map.TryGetValue(r.Component, out var inf)
                              && inf.KeyPath.Length > 0
                              && string.Equals(inf.KeyPath, r.Key, StringComparison.Ordinal);
        }
        // Component-table key → (Directory_, KeyPath), for the rows above.
        private Dictionary<string, (string Directory, string KeyPath)> ComponentInfoMap()
        {
            // Component keys match case-insensitively. A duplicate key keeps the last row's
            // values.
            var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
            var comp = EnsureTableCached("Component");
            if (comp is not null)
                foreach (DataRow row in comp.Data.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    var k = Cv(row["Component"]);
                    if (k.Length > 0) map[k] = (Cv(row["Directory_"]), Cv(row["KeyPath"]));
                }
            return map;
        }

        // Build the Feature form (a sibling of the Component form) for a Feature node,
        // imperatively into FeatFeatureForm (the ScrollViewer hosts it).
        private void ShowFeatureEditor(FeatureNode node)
        {
            // Without the feature form host or a Feature row, the node is shown as a summary in
            // the grid.
            if (FeatFeatureForm is null || node.FeatRow is null) { ShowGridView(); ShowFeatureSummary(node); return; }

            // This flag has to be set before any widget is created or filled and cleared only
            // after the form is shown. Otherwise CommitFeature can run against a half-filled form.
            _featEditorLoading = true;              // suppress commits while filling the widgets
            _featEditNode = node;
            // Edits go straight into the table's own DataRow, not a copy. Every commit therefore
            // changes the package data at once.
            _featEditRow  = node.FeatRow;           // bind to the REAL feature row (live edits)
            var d = ReadFeatureData(node.FeatRow);

            var boxBg  = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            var boxBdr = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            var lblFg  = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var valFg  = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            // One underlined row — label on the left, field on the right (same shape as the Component form).
            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rr = 0;
            void AddDlgRow(string label, UIElement valueEl)
            {
                if (rr > 0) NdAddSpacer(grid, rr++, 8);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lb = new TextBlock { Text = label.ToUpperInvariant(), FontSize = 11, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                Grid.SetRow(lb, rr); Grid.SetColumn(lb, 0); grid.Children.Add(lb);
                Grid.SetRow(valueEl, rr); Grid.SetColumn(valueEl, 1); grid.Children.Add(valueEl);
                // Each row is followed by a 1px divider row, so the counter moves by two.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
                var div = new Border { Background = boxBdr, Opacity = 0.4 }; Grid.SetRow(div, rr + 1); Grid.SetColumn(div, 0); Grid.SetColumnSpan(div, 2); grid.Children.Add(div);
                rr += 2;
            }
            // A closed dropdown of (value, label) items with `selected` picked.
            ComboBox AddItemCombo((string Value, string Label)[] items, string selected)
            {
                var cb = new ComboBox
                {
                    FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr,
                };
                foreach (var (value, label) in items)
                    cb.Items.Add(new ComboBoxItem { Content = label, Tag = value });
                int i = Array.FindIndex(items, it => string.Equals(it.Value, selected, StringComparison.OrdinalIgnoreCase));
                cb.SelectedIndex = i >= 0 ? i : 0;
                return cb;
            }

            var (titleBrd, titleBox) = MakeRoundedField(d.Title, boxBg, boxBdr, valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            AddDlgRow("Title", titleBrd);
            var (descBrd, descBox) = MakeRoundedField(d.Description, boxBg, boxBdr, valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            AddDlgRow("Description", descBrd);
            // Level (install level).
            var (lvlBrd, lvlBox) = MakeRoundedField(d.Level, boxBg, boxBdr, valFg, readOnly: false, picker: null, pickerGlyph: "📁");
            AddDlgRow("Install level", lvlBrd);
            // Display (visibility): Hidden, Collapsed or Expanded.
            var visCombo = AddItemCombo(new (string, string)[] {
                ("Hidden", "Hidden"), ("Collapsed", "Collapsed"), ("Expanded", "Expanded"),
            }, d.Display);
            AddDlgRow("Visibility", RoundWrapControl(visCombo, boxBg, boxBdr));
            // Directory — typed or picked with Browse.
            TextBox dirBox = null!;
            Border dirBrd;
            (dirBrd, dirBox) = MakeRoundedField(d.Directory, boxBg, boxBdr, valFg, readOnly: false,
                picker: () => PickDirectoryKey("Select a folder", dirBox.Text), pickerGlyph: "📁");
            AddDlgRow("Directory", dirBrd);
            var instCombo = AddItemCombo(new (string, string)[] {
                ("Local", "Install locally"), ("Source", "Run from source"), ("Advertise", "Advertised (install on demand)"),
            }, d.Install);
            AddDlgRow("Install option", RoundWrapControl(instCombo, boxBg, boxBdr));

            // Write the form back into the live Feature row (ignored while filling).
            void CommitFeature()
            {
                // Filling the widgets raises SelectionChanged and LostFocus. Without the loading
                // flag, that would write the form back into the row before the user has changed
                // anything.
                if (_featEditorLoading || _featEditRow is null) return;
                var row = _featEditRow;
                void SetText(string col, string v)
                {
                    if (row.Table.Columns.Contains(col)) row[col] = v.Length > 0 ? (object)v : DBNull.Value;
                }
                SetText("Title", titleBox.Text);
                SetText("Description", descBox.Text);
                SetText("Directory_", dirBox.Text.Trim());
                // A Level that doesn't parse as an integer is left as it was rather than cleared.
                if (row.Table.Columns.Contains("Level") && int.TryParse(lvlBox.Text.Trim(), out var lvl))
                    row["Level"] = lvl;
                if (row.Table.Columns.Contains("Display"))
                {
                    // 0 = hidden, odd = expanded, even = collapsed.
                    int.TryParse(Cv(row["Display"]), out var disp);
                    // Display keeps its current number where it already fits the chosen mode, so
                    // the feature's place in the list is not moved. Expanded turns an even value
                    // into the next odd one, so 4 becomes 5 and 3 stays 3. Collapsed keeps a
                    // positive even value, turns 0 into 2, and turns an odd value into the next
                    // even one, so 5 becomes 6.
                    row["Display"] = ((visCombo.SelectedItem as ComboBoxItem)?.Tag as string) switch
                    {
                        "Hidden" => 0,
                        "Expanded" => disp % 2 == 1 ? disp : disp + 1,
                        _ => disp > 0 && disp % 2 == 0 ? disp : disp == 0 ? 2 : disp + 1,
                    };
                }
                if (row.Table.Columns.Contains("Attributes"))
                {
                    // FavorSource = 1, FavorAdvertise = 4; neither = favor local.
                    int.TryParse(Cv(row["Attributes"]), out var attr);
                    // Clear both favor bits before setting one, so "Install locally" leaves
                    // neither set. Other attribute bits are kept. Example: 7 becomes 2, then
                    // "Source" gives 3.
                    attr &= ~(1 | 4);
                    var inst = (instCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                    if (inst == "Source") attr |= 1;
                    else if (inst == "Advertise") attr |= 4;
                    row["Attributes"] = attr;
                }
                // The pending-edit count and the tree's subtitle follow the row at once.
                new FeatureEditorScope { page = this }.ShowCommitted(titleBox.Text);
            }

            // Edit IN PLACE on the real Feature row, committing on focus loss
            // or a dropdown change.
            foreach (var tb in new[] { titleBox, descBox, lvlBox, dirBox })
                tb.LostFocus += (_, __) => CommitFeature();
            visCombo.SelectionChanged += (_, __) => CommitFeature();
            instCombo.SelectionChanged += (_, __) => CommitFeature();

            FeatFeatureForm.Content = grid;
            // The title falls back to the key when Display is empty.
            if (FeatCompTitle is not null) FeatCompTitle.Text = (node.Display.Length > 0 ? node.Display : node.Key) + "  ·  feature";
            ShowFeatFormView();
            _featEditorLoading = false;
        }
    }
}
