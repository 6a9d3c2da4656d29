using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        /// <summary>
        /// Inline editor for the selected Upgrade row; every change is written back and the list entry refreshed.
        /// </summary>
        private Grid BuildUpgradeEditor(UpgItem item, UpgradeData init)
        {
            var lblFg = ThemeBrushOrFallback("ThemeTextMuted");
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rr = 0;

            TextBlock Label(string t) => new TextBlock
            {
                Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = VerticalAlignment.Top,
            };

            void Row(string label, FrameworkElement field)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = Label(label);
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
                grid.Children.Add(l);
                grid.Children.Add(field);
                rr++;
            }

            CheckBox MakeCheck(string label, bool on) => new CheckBox
            {
                Content = label, IsChecked = on, Foreground = lblFg, FontSize = 12,
                Width = 230, Margin = new Thickness(0, 4, 12, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
            };

            var codeBox = CaTextBox(init.UpgradeCode);
            var apBox = CaTextBox(init.ActionProperty);
            var minBox = CaTextBox(init.VersionMin);
            var maxBox = CaTextBox(init.VersionMax);
            var langBox = CaTextBox(init.Language);
            var remBox = CaTextBox(init.Remove);
            Row("UpgradeCode", codeBox);
            Row("ActionProperty", apBox);
            Row("VersionMin", minBox);
            Row("VersionMax", maxBox);
            Row("Language", langBox);
            Row("Remove", remBox);

            var cMig = MakeCheck("Migrate features from the prior version", init.MigrateFeatures);
            var cDet = MakeCheck("Detect only (don't remove the prior product)", init.OnlyDetect);
            var cIgn = MakeCheck("Ignore failures while removing the prior", init.IgnoreRemoveFailure);
            var cMinI = MakeCheck("VersionMin is inclusive (>=)", init.MinInclusive);
            var cMaxI = MakeCheck("VersionMax is inclusive (<=)", init.MaxInclusive);
            var cLangX = MakeCheck("LanguagesExclusive (excludes the listed languages)", init.LanguagesExclusive);
            var flags = new WrapPanel();
            // The checkbox arrays here and in the handlers below must list the same controls, or a
            // flag can be shown but never written.
            foreach (var cb in new[] { cMig, cDet, cIgn, cMinI, cMaxI, cLangX })
                flags.Children.Add(cb);
            Row("Behaviour", flags);

            UpgradeData Read() => new UpgradeData
            {
                UpgradeCode = codeBox.Text.Trim(),
                ActionProperty = apBox.Text.Trim(),
                VersionMin = minBox.Text.Trim(),
                VersionMax = maxBox.Text.Trim(),
                Language = langBox.Text.Trim(),
                Remove = remBox.Text.Trim(),
                MigrateFeatures = cMig.IsChecked == true,
                OnlyDetect = cDet.IsChecked == true,
                IgnoreRemoveFailure = cIgn.IsChecked == true,
                MinInclusive = cMinI.IsChecked == true,
                MaxInclusive = cMaxI.IsChecked == true,
                LanguagesExclusive = cLangX.IsChecked == true,
            };

            void Write() => WriteUpgEditor(item, Read());

            foreach (var tb in new[] { codeBox, apBox, minBox, maxBox, langBox, remBox })
                tb.LostFocus += (s, e) => Write();
            foreach (var cb in new[] { cMig, cDet, cIgn, cMinI, cMaxI, cLangX })
            {
                cb.Checked += (s, e) => Write();
                cb.Unchecked += (s, e) => Write();
            }
            return grid;
        }

        // Writes the upgrade editor's values to the row being edited and refreshes its list entry.
        private void WriteUpgEditor(UpgItem item, UpgradeData d)
        {
            // Skipped while the editor is being filled, so loading a row doesn't count as an
            // edit.
            if (_upgEditorLoading || _upgEditRow == null) return;
            // A failed write is reported, and the edit count and list entry are left as they
            // were.
            try { WriteUpgradeData(_upgEditRow, d); }
            catch (Exception ex)
            {
                MstMessage("The change could not be stored:\n" + ex.Message, "Upgrade", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UpdateEditCount();
            // The title prefers ActionProperty, then UpgradeCode, then "(upgrade)". The code
            // is added to the detail only when both exist.
            string title = d.ActionProperty.Length > 0 ? d.ActionProperty
                         : d.UpgradeCode.Length > 0 ? d.UpgradeCode : "(upgrade)";
            // Range text and arrow are read from the row, not the form, so they show whatever
            // was actually stored.
            string detail = UpgRangeText(_upgEditRow)
                          + (d.ActionProperty.Length > 0 && d.UpgradeCode.Length > 0 ? "   ·   " + d.UpgradeCode : "");
            item.Update(title, detail, UpgArrow(_upgEditRow));
        }

        /// <summary>
        /// A dialog field. Each call adds two grid rows, one for the label and one for the field,
        /// so r advances by two. A required field's label is marked with an asterisk.
        /// </summary>
        private static void AddNewRow(Grid cg, ref int r, string text, FrameworkElement field, bool required = false)
        {
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = required ? text + " *" : text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                                    Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
                                    Margin = new Thickness(0, r == 0 ? 0 : 10, 0, 4) };
            Grid.SetRow(l, r); Grid.SetColumn(l, 0); Grid.SetColumnSpan(l, 2); cg.Children.Add(l);
            r++;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(field, r); Grid.SetColumn(field, 0); Grid.SetColumnSpan(field, 2); cg.Children.Add(field);
            r++;
        }

        // An Upgrade attribute flag as a checkbox.
        private static CheckBox MakeUpgCheck(string label, bool on) => new CheckBox
        {
            Content = label, IsChecked = on, FontSize = 12,
            Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
            Width = 230, Margin = new Thickness(0, 4, 12, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // One labelled row of the inline upgrade editor, appended below the rows already there.
        private static void DockRow(Grid grid, string label, FrameworkElement field)
        {
            int rr = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock
            {
                Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray,
                Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = VerticalAlignment.Top,
            };
            field.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
            Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
            grid.Children.Add(l);
            grid.Children.Add(field);
        }

        // State of the major-upgrade modal.
        private sealed partial class UpgradeDialogState
        {
            public UpgradeData? result;
            public TextBox codeBox;
            public TextBox apBox;
            public TextBox minBox;
            public TextBox maxBox;
            public TextBox langBox;
            public TextBox remBox;
            public CheckBox cMig;
            public CheckBox cDet;
            public CheckBox cIgn;
            public CheckBox cMinI;
            public CheckBox cMaxI;
            public CheckBox cLangX;
            public Window win;
        }
    }
}
