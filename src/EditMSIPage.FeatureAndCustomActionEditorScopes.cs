using System;
using System.Collections.Generic;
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
    // --- Feature editor wiring and commit ---

    // State of the inline feature editor: its rows, option combos and the write-back into the
    // Feature row being edited.
    private sealed class FeatureEditorScope
    {
        public Brush lblFg;
        public Grid grid;
        public int rr;
        public Brush boxBg;
        public Brush valFg;
        public Brush boxBdr;
        public EditMSIPage page;
        public FeatureData data;
        public TextBox titleBox;
        public TextBox descBox;
        public TextBox lvlBox;
        public TextBox dirBox;
        public ComboBox visCombo;
        public ComboBox instCombo;
        public RoutedEventHandler commitHandler;

        internal TextBlock MakeLabel(string t) => new()
        {
            Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
            Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };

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

        // Options are (tag, label) pairs; the one tagged sel is selected, else the first.
        internal ComboBox MakeCombo((string, string)[] opts, string sel)
        {
            // The combo is built with its selection already set, so any change handler attached
            // afterwards does not fire for it.
            var box = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                                     Background = boxBg, Foreground = valFg, BorderBrush = boxBdr };
            foreach (var (tag, text) in opts)
                box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
            // When sel matches no tag, including null, the first option is selected.
            int idx = Array.FindIndex(opts, o => o.Item1 == sel);
            box.SelectedIndex = idx >= 0 ? idx : 0;
            return box;
        }

        internal string PickDirectory() => page.PickDirectoryKey("Select a folder", data.Directory);

        internal FeatureData ReadFields() => new()
        {
            Title = titleBox.Text, Description = descBox.Text, Level = lvlBox.Text, Directory = dirBox.Text,
            Display = (visCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Expanded",
            Install = (instCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Local",
        };

        // Writes the editor's values to the row; the tree shows the title beside the key
        // whenever the two differ.
        internal void Commit()
        {
            // The loading flag keeps values being filled into the editor from writing back into
            // the row.
            if (page._featEditorLoading || page._featEditRow == null) return;
            var d = ReadFields();
            try
            {
                WriteFeatureData(page._featEditRow, d);
            }
            catch { /* the row has been dropped; nothing to write into */ }
            // The count and subtitle update even when the write failed.
            ShowCommitted(d.Title);
        }

        // Counts the edit and shows the title beside the key in the tree whenever the two differ.
        internal void ShowCommitted(string title)
        {
            page.UpdateEditCount();
            if (page._featEditNode != null)
                page._featEditNode.Subtitle = title.Length > 0 &&
                    !string.Equals(title, page._featEditNode.Key, StringComparison.Ordinal) ? title : "";
        }

        internal void OnCommit(object sender, RoutedEventArgs e) => Commit();

        internal void OnDisplayChanged(object sender, SelectionChangedEventArgs e) => Commit();

        internal void OnInstallChanged(object sender, SelectionChangedEventArgs e) => Commit();
    }

    // --- Custom action editor ---

    // The base type code carried in the selected item's Tag; 18 when nothing is chosen.
    private static int CaType(ComboBox typeBox)
        => (typeBox.SelectedItem as ComboBoxItem)?.Tag is int t ? t : 18;

    // Browses for a source of the kind the chosen type reads from; null for kinds
    // that have nothing to pick.
    private string PickCaSource(int baseType) => CaSourceKind(baseType) switch
    {
        "File"      => PickFromPackage("Select a file", KeysFrom("File", "File"), null, null, ""),
        "Directory" => PickFromPackage("Select a directory", PackageDirs(), null, null, ""),
        "Property"  => PickFromPackage("Select a property", KeysFrom("Property", "Property"), null, null, ""),
        "Binary"    => PickFromPackage("Select a binary", KeysFrom("Binary", "Name"), AddBinaryFromDisk, null, ""),
        _           => null,
    };

    // State of the inline custom action editor: type, source, execution, return handling,
    // scheduling and the action's place in the four sequence tables.
    private sealed partial class CustomActionEditorScope
    {
        public Brush lblFg;
        public Grid grid;
        public int rr;
        public CustomActionData data;
        public ComboBox typeBox;
        public EditMSIPage page;
        public ComboBox execBox;
        public (string, string, bool, bool)[] execOpts;
        public ComboBox retBox;
        public (string, bool, bool)[] retOpts;
        public bool seqSyncing;
        public Dictionary<string, ComboBox> seqCombos;
        public Dictionary<string, TextBox> seqConds;
        public TextBox acBox;
        public TextBox srcBox;
        public TextBox tgtBox;
        public ComboBox schedBox;
        public CheckBox c64;
        public CheckBox cHide;
        public CheckBox cPatch;
        public TextBlock srcTypeText;
        public TextBlock tgtLabel;
        public FrameworkElement schedWrap;
        public TextBlock typeNumText;
        public RoutedEventHandler commitHandler;
        public RoutedEventHandler checkHandler;

        internal TextBlock MakeLabel(string t) => new()
        {
            Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
            Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };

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

        /// <summary>
        /// Type options are matched on their integer code only, ignoring their two strings.
        /// </summary>
        internal bool IsCurrentType((int, string, string) x) => x.Item1 == data.BaseType;

        // The base type code carried in the selected item's Tag; 18 when nothing is chosen.
        internal int SelectedType() => CaType(typeBox);

        internal string PickSource() => page.PickCaSource(SelectedType());

        internal bool IsCurrentExec((string, string, bool, bool) x)
            => x.Item2 == data.Execution && x.Item3 == data.NoImpersonate && x.Item4 == data.TSAware;

        internal (string Execution, bool NoImpersonate, bool TSAware) SelectedExec()
        {
            // The Tag holds an index into execOpts, not the option itself, so execOpts must keep
            // the order the combo was filled in.
            if ((execBox.SelectedItem as ComboBoxItem)?.Tag is int i)
                return (execOpts[i].Item2, execOpts[i].Item3, execOpts[i].Item4);
            // Without a selection execution falls back to Immediate with both flags off.
            return ("Immediate", false, false);
        }

        internal bool IsCurrentReturn((string, bool, bool) x) => x.Item2 == data.Continue && x.Item3 == data.Async;

        internal (bool Continue, bool Async) SelectedReturn()
        {
            // As with execution, the Tag is an index into retOpts; no selection means neither
            // Continue nor Async.
            if ((retBox.SelectedItem as ComboBoxItem)?.Tag is int i)
                return (retOpts[i].Item2, retOpts[i].Item3);
            return (false, false);
        }

        internal bool IsCurrentScheduling((string, string) x) => x.Item1 == data.Scheduling;

        internal CheckBox MakeCheck(string label, bool on) => new()
        {
            Content = label, IsChecked = on, Foreground = lblFg, FontSize = 12,
            Margin = new Thickness(0, 4, 20, 4),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        };

        // Refreshes each sequence table's combo and condition box from the tables themselves,
        // without their change handlers writing anything back meanwhile.
        internal void ReflectSequences()
        {
            if (page._caEditRow == null) return;
            // seqSyncing marks the refresh so the sequence combos' and condition boxes' handlers
            // do not write the values they are shown back into the tables.
            seqSyncing = true;
            string action = Cv(page._caEditRow["Action"]);
            foreach (var (table, _) in CaSequenceTables)
                page.ReflectCaSequence(table, action, seqCombos[table], seqConds[table]);
            // The flag is not reset in a finally, so a throw from ReflectCaSequence leaves it set.
            seqSyncing = false;
        }

        internal CustomActionData ReadFields() => new()
        {
            Action = acBox.Text.Trim(), Source = srcBox.Text, Target = tgtBox.Text, BaseType = SelectedType(),
            Execution = SelectedExec().Execution, NoImpersonate = SelectedExec().NoImpersonate,
            TSAware = SelectedExec().TSAware,
            Scheduling = (schedBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Always",
            Continue = SelectedReturn().Continue, Async = SelectedReturn().Async,
            Bit64 = c64.IsChecked.GetValueOrDefault(), HideTarget = cHide.IsChecked.GetValueOrDefault(),
            PatchUninstall = cPatch.IsChecked.GetValueOrDefault(),
        };
    }
}
