/*
 * Covers three pieces of the shortcut UI. One locates and selects the tree leaf for a given
 * Shortcut row. One is the inline editor, which reads its boxes into a ShortcutData and writes
 * them into the edited node's row on each commit. One is the modal dialog that gathers a new
 * shortcut. Both the editor and the dialog derive Advertise from Target and rewrite Target from
 * the shortcut's component when Advertise is switched. Each uses a flag (the page's
 * _scEditorLoading, or the dialog's advSyncing) so that setting the combo from code doesn't
 * trigger another rewrite. The dialog leaves its result null on cancel and refuses to close
 * without a component.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SwiftPack.Views;

// EditMSIPage — the editor page for the package's raw Windows Installer tables.
public partial class EditMSIPage
{
    // --- Shortcut tree selection ---

    // Finds the tree leaf for one Shortcut row and selects it once the tree has realized it.
    private sealed class ShortcutLeafScope
    {
        /// <summary>
        /// The row to look for; leaves are matched by reference, so a different DataRow holding the
        /// same values does not match.
        /// </summary>
        public DataRow row;
        public EditMSIPage page;
        /// <summary>
        /// The node SelectLeaf selects in the tree.
        /// </summary>
        public DirNode leaf;

        /// <summary>
        /// Depth-first and pre-order: a node is tested before its children, and the first match
        /// wins. Returns null when no leaf in the whole subtree holds the row.
        /// </summary>
        internal DirNode FindLeaf(IEnumerable<DirNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.IsShortcut && ReferenceEquals(node.ScRow, row)) return node;
                var found = FindLeaf(node.Children);
                if (found != null) return found;
            }
            return null;
        }

        internal void SelectLeaf()
        {
            try
            {
                // Forces layout first so the tree has generated item containers before looking for
                // the leaf's one. If no realized item comes back, the selection is left unchanged.
                page.ScTree.UpdateLayout();
                var item = FindRealizedTreeItem(page.ScTree, leaf);
                if (item != null)
                {
                    item.IsSelected = true;
                    item.BringIntoView();
                }
            }
            catch { /* the tree is being rebuilt; leave the selection as it is */ }
        }
    }

    // --- Shortcut editor wiring and commit ---

    // State of the inline shortcut editor: its rows, pickers and the write-back into the
    // Shortcut row being edited.
    private sealed class ShortcutEditorScope
    {
        public Brush lblFg;
        public Grid grid;
        /// <summary>
        /// Index of the next free grid row; AddRow places there and advances it, so it must start
        /// at the grid's first unused row.
        /// </summary>
        public int rr;
        public Brush valFg;
        public EditMSIPage page;
        public ShortcutData data;
        public TextBox nameBox;
        public TextBox tgtBox;
        public TextBox argBox;
        public TextBox descBox;
        public TextBox wkBox;
        public TextBox iconBox;
        public TextBox idxBox;
        public ComboBox showBox;
        public TextBox tgtPathBox;
        public ComboBox advBox;
        /// <summary>
        /// Component key of the shortcut being edited; OnAdvertiseChanged builds the replacement
        /// Target from it.
        /// </summary>
        public string scComp;
        public RoutedEventHandler commitHandler;

        internal TextBlock MakeLabel(string t) => new()
        {
            Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
            Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };

        /// <summary>
        /// Each call appends one Auto-height row, with the label in column 0 and the field in
        /// column 1, and overwrites the field's margin.
        /// </summary>
        internal void AddRow(string label, FrameworkElement field)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = MakeLabel(label);
            field.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(lbl, rr);   Grid.SetColumn(lbl, 0);
            Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(field);
            rr++;
        }

        // A read-only row; an empty value shows as "(none)".
        internal void AddInfo(string label, string text)
            => AddRow(label, new TextBlock { Text = text.Length > 0 ? text : "(none)", FontSize = 12,
                                             Foreground = valFg,
                                             VerticalAlignment = System.Windows.VerticalAlignment.Center });

        internal string PickTarget() => page.PickFileFromPackage("Select a file", data.Target);

        internal string PickWorkingDir() => page.PickDirectoryKey("Select a folder", data.WorkingDir);

        internal bool IsCurrentShowCmd((string, string) c) => c.Item1 == data.ShowCmd;

        internal string PickIcon()
            => page.PickFromPackage("Select an icon", page.PackageIcons(), page.AddIconFromDisk, page.IconPreview, data.Icon);

        /// <summary>
        /// With no Show selection, ShowCmd falls back to "1".
        /// </summary>
        internal ShortcutData ReadFields() => new()
        {
            Name = nameBox.Text, Target = tgtBox.Text, Arguments = argBox.Text, Description = descBox.Text,
            WorkingDir = wkBox.Text, Icon = iconBox.Text, IconIndex = idxBox.Text,
            ShowCmd = (showBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "1",
        };

        // Writes the editor's values to the row and renames its tree leaf to match.
        internal void Commit()
        {
            // Nothing is written while the editor is being filled from the row (loading flag set)
            // or when there is no edited node or row.
            if (page._scEditorLoading || page._scEditNode?.ScRow == null) return;
            var d = ReadFields();
            try
            {
                // A failed write is swallowed, yet the edit count and tree label below still
                // update.
                WriteShortcutData(page._scEditNode.ScRow, d);
            }
            catch { /* the row has been dropped; nothing to write into */ }
            page.UpdateEditCount();
            // An empty Name makes the leaf show the row's own display name instead.
            page._scEditNode.Display = d.Name.Length > 0 ? d.Name : ScDisplayName(page._scEditNode.ScRow);
        }

        internal void OnCommit(object sender, RoutedEventArgs e) => Commit();

        internal void OnShowChanged(object sender, SelectionChangedEventArgs e) => Commit();

        /// <summary>
        /// Only refreshes the read-only resolved-path box; it does not write anything to the row.
        /// </summary>
        internal void OnTargetChanged(object sender, TextChangedEventArgs e)
        {
            if (page._scEditNode?.ScRow == null) return;
            tgtPathBox.Text = page.ShortcutTargetPath(page._scEditNode.ScRow, tgtBox.Text);
        }

        // Advertise lives in Target: a feature name there means advertised, a [#file] means not.
        // Switching rewrites Target from the shortcut's component; when that isn't possible the
        // combo snaps back.
        internal void OnAdvertiseChanged(object sender, SelectionChangedEventArgs e)
        {
            if (page._scEditorLoading) return;
            // An item tagged "Yes" means advertised; any other tag, or no selection, means not
            // advertised.
            bool wantAdvertised = (advBox.SelectedItem as ComboBoxItem)?.Tag as string == "Yes";
            bool isAdvertised = page.IsFeatureName(tgtBox.Text);
            if (wantAdvertised == isAdvertised) return;
            string keyFile = page.ComponentKeyPathFile(scComp);
            // Advertised: Target becomes the feature that has the component. Not advertised: a key
            // file "app.exe" gives "[#app.exe]", and no key file gives "", which triggers the
            // snap-back.
            string target = wantAdvertised ? page.FeatureForComponent(scComp)
                          : keyFile.Length > 0 ? "[#" + keyFile + "]" : "";
            if (target.Length == 0)
            {
                // Setting the loading flag makes the re-entrant SelectionChanged return at once,
                // so resetting the combo neither recurses nor commits. Index 1 is advertised and 0
                // is not.
                page._scEditorLoading = true;
                try
                {
                    advBox.SelectedIndex = isAdvertised ? 1 : 0;
                }
                finally
                {
                    page._scEditorLoading = false;
                }
                return;
            }
            tgtBox.Text = target;
            // Commit stores the rewritten Target and refreshes the leaf label.
            Commit();
        }
    }

    // --- New shortcut dialog ---

    // State of the modal dialog that adds a shortcut. The result holds the entered data, or
    // null when cancelled.
    private sealed class ShortcutDialogScope
    {
        public Grid cg;
        public Brush lblFg;
        public int r;
        public ShortcutData init;
        public EditMSIPage page;
        public TextBox tgtBox;
        /// <summary>
        /// True while code sets advBox, so OnAdvertiseChanged ignores those changes.
        /// </summary>
        public bool advSyncing;
        public ComboBox advBox;
        public ComboBox compBox;
        public TextBox tpBox;
        /// <summary>
        /// The component last filled in automatically. compBox is only replaced while it still
        /// shows this value, so a component typed by the user survives later target edits.
        /// </summary>
        public string autoComp;
        public string title;
        public ShortcutData result;
        public TextBox nameBox;
        public TextBox argBox;
        public TextBox descBox;
        public TextBox wkBox;
        public TextBox iconBox;
        public TextBox idxBox;
        public ComboBox showBox;
        public ComboBox locBox;
        public Window win;

        // A label on its own row with the field spanning the row below it.
        internal void AddRow(string text, FrameworkElement field, bool first = false)
        {
            // Uses two grid rows per call, one for the label and one for the field below it, so r
            // advances by 2. first drops the label's top margin.
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                                      Margin = new Thickness(0, first ? 0 : 10, 0, 4) };
            Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0); Grid.SetColumnSpan(lbl, 2);
            cg.Children.Add(lbl);
            r++;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(field, r); Grid.SetColumn(field, 0); Grid.SetColumnSpan(field, 2);
            cg.Children.Add(field);
            r++;
        }

        /// <summary>
        /// Matches the initial Directory key case-insensitively.
        /// </summary>
        internal bool IsInitDirectory((string, string) k)
            => string.Equals(k.Item1, init.Directory, StringComparison.OrdinalIgnoreCase);

        internal string PickTarget() => page.PickFileFromPackage("Select a file", init.Target);

        // Keeps Advertise, the resolved target path and the component in step with Target.
        internal void OnTargetChanged(object sender, TextChangedEventArgs e)
        {
            string target = tgtBox.Text.Trim();
            bool advertised = page.IsFeatureName(target);
            advSyncing = true;
            try
            {
                advBox.SelectedIndex = advertised ? 1 : 0;
            }
            finally
            {
                advSyncing = false;
            }
            string path = "";
            // Recognises a file reference of the form [#key] or [!key] with a non-empty key. For
            // "[#app.exe]" (length 10), Substring(2, 7) gives "app.exe".
            if (target.Length > 3 && target[0] == '[' && target[target.Length - 1] == ']'
                && (target[1] == '#' || target[1] == '!'))
            {
                path = page.ResolveFilePath(target.Substring(2, target.Length - 3));
            }
            else if (advertised)
            {
                // An advertised target names a feature rather than a file, so the shown path comes
                // from the chosen component's key file instead.
                string keyFile = page.ComponentKeyPathFile(compBox.Text.Trim());
                if (keyFile.Length > 0) path = page.ResolveFilePath(keyFile);
            }
            tpBox.Text = path;
            // If the component box still holds the last automatic value, it takes the component
            // for the new target, and that becomes the new automatic value.
            string comp = page.ComponentForTarget(target);
            if (comp.Length > 0 && compBox.Text.Trim() == autoComp)
            {
                autoComp = comp;
                compBox.Text = comp;
            }
        }

        internal void OnAdvertiseChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made by OnTargetChanged or by the snap-back below.
            if (advSyncing) return;
            bool wantAdvertised = (advBox.SelectedItem as ComboBoxItem)?.Tag as string == "Yes";
            bool isAdvertised = page.IsFeatureName(tgtBox.Text.Trim());
            if (wantAdvertised == isAdvertised) return;
            string comp = compBox.Text.Trim();
            string keyFile = page.ComponentKeyPathFile(comp);
            // Same derivation as in the inline editor: the feature for the component,
            // "[#keyfile]", or "" when neither exists.
            string target = wantAdvertised ? page.FeatureForComponent(comp)
                          : keyFile.Length > 0 ? "[#" + keyFile + "]" : "";
            if (target.Length == 0)
            {
                // The warning names whichever input is missing: no component at all, no feature
                // for it, or no KeyPath file.
                string msg = comp.Length == 0
                    ? "Choose a target or a component first.\n\nAdvertise is stored in Target, so switching it has to rewrite Target from the component the shortcut installs with."
                    : wantAdvertised
                        ? "No feature in this package publishes “" + comp + "”, so there is no feature for Target to name."
                        : "“" + comp + "” has no KeyPath file, so there is no file for Target to point at.";
                page.MstMessage(msg, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                advSyncing = true;
                try
                {
                    advBox.SelectedIndex = isAdvertised ? 1 : 0;
                }
                finally
                {
                    advSyncing = false;
                }
                return;
            }
            // Only the dialog's box changes here; fields are gathered into result at Accept.
            tgtBox.Text = target;
        }

        internal string PickWorkingDir() => page.PickDirectoryKey("Select a folder", init.WorkingDir);

        internal bool IsInitShowCmd((string, string) c) => c.Item1 == init.ShowCmd;

        internal string PickIcon()
            => page.PickFromPackage("Select an icon", page.PackageIcons(), page.AddIconFromDisk, page.IconPreview, init.Icon);

        internal void Accept()
        {
            // An empty component keeps the dialog open after the warning, and result stays unset.
            if (compBox.Text.Trim().Length == 0)
            {
                page.MstMessage("Choose the component the shortcut installs with.\n\nWindows Installer creates a shortcut when its component installs and removes it when that component goes, so a shortcut has to name one. Choosing a target file fills it in by itself.",
                                title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            result = new ShortcutData
            {
                Name = nameBox.Text, Target = tgtBox.Text, Arguments = argBox.Text, Description = descBox.Text,
                WorkingDir = wkBox.Text, Icon = iconBox.Text, IconIndex = idxBox.Text,
                ShowCmd = (showBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "1",
                Directory = (locBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
                Component = compBox.Text.Trim(),
            };
            win.Close();
        }

        internal void Cancel()
        {
            // A null result is how the caller tells a cancel from an accepted dialog.
            result = null;
            win.Close();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            nameBox.SelectAll();
            nameBox.Focus();
        }
    }
}
