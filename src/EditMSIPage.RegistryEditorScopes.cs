using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SwiftPack.Views;

// EditMSIPage — the editor page for the package's raw Windows Installer tables.
public partial class EditMSIPage
{
    // --- Registry editor wiring ---

    // State shared by the inline registry editor's handlers: its labels, and the write-back of
    // the Name and Data boxes into the row being edited.
    private sealed partial class RegEditorScope
    {
        internal TextBlock MakeLabel(string t)
        {
            var label = new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                                        Margin = new Thickness(0, 9, 8, 0),
                                        VerticalAlignment = System.Windows.VerticalAlignment.Top };
            ApplyLabelStyle(label);
            return label;
        }

        // Ties a label's colour to the theme's secondary text brush, so it follows a theme switch.
        private static void ApplyLabelStyle(TextBlock label) =>
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        // Writes the change back to the row — no separate save button.
        internal void UpdateRow()
        {
            // While the editor is filling its boxes from a row, their change events fire too; the
            // loading flag keeps those from writing the half-filled values back into the row.
            if (page._regEditorLoading || page._regEditRow == null) return;
            var row = page._regEditRow.Row;
            try
            {
                // Each column is checked first so a table without Name or Value is left alone
                // rather than throwing on the missing column.
                if (row.Table.Columns.Contains("Name"))  row["Name"]  = nameBox.Text;
                if (row.Table.Columns.Contains("Value")) row["Value"] = EncodeRegValue(curType, dataBox.Text);
            }
            catch { /* the row has been dropped or the schema changed; leave it as it is */ }
            // The edit count and the row's refresh run even when the write failed, so the page
            // always reflects whatever state the row ended up in.
            page.UpdateEditCount();
            page._regEditRow.Refresh();
        }

        internal void OnNameEdited(object sender, RoutedEventArgs e) => UpdateRow();

        internal void OnDataEdited(object sender, RoutedEventArgs e) => UpdateRow();
    }

    // --- Edit dialog ---

    // State of the modal editor for one registry value — name, type and data fields.
    // The result holds the edited strings, or null when cancelled.
    private sealed class RegEntryDialogScope
    {
        public Grid cg;
        public Brush lblFg;
        public int r;
        public string type;
        public ComboBox typeBox;
        public (string Name, string Type, string Value)? result;
        public TextBox nameBox;
        public TextBox dataBox;
        public Window win;

        /// <summary>
        /// Each call appends one Auto-height grid row, label in column 0 and field in column 1,
        /// then moves r on; fields appear in call order.
        /// </summary>
        internal void AddRow(string text, FrameworkElement field)
        {
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                                      Foreground = lblFg, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                                      Margin = new Thickness(0, 10, 0, 0) };
            field.Margin = new Thickness(0, 6, 0, 0);
            Grid.SetRow(lbl, r);   Grid.SetColumn(lbl, 0);
            Grid.SetRow(field, r); Grid.SetColumn(field, 1);
            cg.Children.Add(lbl);
            cg.Children.Add(field);
            r++;
        }

        // Type choices are (raw code, label) pairs; this picks out the one the value already has.
        internal bool IsCurrentType((string, string) t) => t.Item1 == type;

        internal void Accept()
        {
            // With nothing selected the value is saved as REG_SZ.
            var chosen = (typeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "REG_SZ";
            result = (nameBox.Text, chosen, dataBox.Text);
            win.Close();
        }

        internal void Cancel()
        {
            // A null result is how the caller tells a cancel from an accepted edit.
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
