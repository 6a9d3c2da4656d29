/*
 * Builds the editor fields for a Registry detection rule and provides the row and button builders
 * used to lay out the detection and return-code panels. BuildRegistryRuleFields makes the key-path
 * and value-name rows through MakeInlineRowWithButton, then a detection-method combo and an
 * operator/value/32-bit row. Every edit writes straight back into the DetectionRule it was given,
 * so that object is the state all these controls share. Changing the method or operator reruns
 * ValidateWildcardControls over the whole page, and that method walks the logical tree to flag
 * wildcard text inside Registry rule cards. The other helpers build delete buttons, placeholders
 * and radio options, and handle the File rule's browse dialogs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage
    {
        /// <summary>
        /// Each row is appended to fields in display order and seeded from rule. Every change
        /// handler is attached after its control's initial value is set, so loading a stored rule
        /// does not feed back into it.
        /// </summary>
        private void BuildRegistryRuleFields(StackPanel fields, DetectionRule rule)
        {
            // These are declared up front because MakeInlineRowWithButton assigns them through
            // out. The Value name button's lambda reads keyBox, which is already set by the time
            // any click can happen.
            TextBox? keyBox;
            TextBox? valNameBox;

            // Both launcher calls return whether the Registry Editor came up, and a false result
            // from either leads to the same warning below.
            fields.Children.Add(MakeInlineRowWithButton("Key path", true, out keyBox, "🗝", "Open Registry Editor", tb =>
            {
                // Pre-navigate to the current key path if one is already entered
                bool started = string.IsNullOrWhiteSpace(tb.Text)
                    ? RegistryEditorLauncher.BringToFront()
                    : RegistryEditorLauncher.NavigateTo(tb.Text);

                if (!started)
                    ShowThemedMessage("Registry Editor", "⚠", "amber", "The Registry Editor could not be started.");
            }));
            // The hint text goes in Tag, as it does for the value box further down.
            keyBox.Tag = "e.g. HKEY_LOCAL_MACHINE\\SOFTWARE\\MyApp";
            if (!string.IsNullOrWhiteSpace(rule.RegKeyPath)) keyBox.Text = rule.RegKeyPath;
            // The value is trimmed on every keystroke, so the rule holds the trimmed text while
            // the box keeps what was typed. An emptied box stores "".
            keyBox.TextChanged += (_, __) => rule.RegKeyPath = keyBox?.Text?.Trim() ?? "";

            fields.Children.Add(MakeInlineRowWithButton("Value name", false, out valNameBox, "🗝", "Open Registry Editor", tb =>
            {
                // This is assigned only in the else branch; the early return keeps it from being
                // read unassigned.
                bool started;
                // The value lives under the key, so the editor opens at the key path. A blank key
                // path stops here, before any launch is attempted.
                if (string.IsNullOrWhiteSpace(keyBox.Text))
                {
                    // No registry key entered yet — show warning
                    ShowThemedMessage("Registry Editor", "⚠", "amber", "Enter a registry key path first.");
                    return;
                }
                else
                {
                    started = RegistryEditorLauncher.NavigateTo(keyBox.Text);
                }

                if (!started)
                    ShowThemedMessage("Registry Editor", "⚠", "amber", "The Registry Editor could not be started.");
            }));
            // A blank value name is meant to stand for a check on the key alone, as the hint says.
            valNameBox.Tag = "Leave blank to detect key existence";
            if (!string.IsNullOrWhiteSpace(rule.RegValue)) valNameBox.Text = rule.RegValue;
            // This follows the same trim-and-store rule as the key path, so clearing the box sets
            // RegValue to "".
            valNameBox.TextChanged += (_, __) => rule.RegValue = valNameBox?.Text?.Trim() ?? "";

            // ── Detection method ──────────────────────────────────────────────
            // Two-column grid with LABEL in col 0 and COMBO in col 1, combo is always visible
            var dmGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The fixed 200px first column matches MakeInlineRow, so this label lines up with the
            // text-box rows above it.
            dmGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            dmGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var dmLabel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var dmLabelText = new TextBlock { Text = "Detection method", FontSize = 11, Margin = new Thickness(0, 0, 3, 0) };
            dmLabelText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            dmLabel.Children.Add(dmLabelText);
            // The red asterisk marks the field as required, in the same colour the row helpers
            // use.
            dmLabel.Children.Add(new TextBlock { Text = "*", Foreground = new SolidColorBrush(Color.FromRgb(247, 88, 79)), FontSize = 11 });
            Grid.SetColumn(dmLabel, 0);

            var regDmCmb = new ComboBox { Height = 24, FontSize = 11, Style = (Style)Application.Current.TryFindResource("ModernComboBoxStyle") };
            // The label text is itself the stored value: RegCheck is saved as the item's text and
            // matched back case-insensitively. For example, a stored "key exists" selects "Key
            // exists".
            foreach (var lbl in new[] { "Key exists", "Key does not exist", "Value exists", "Value does not exist", "String comparison", "Integer comparison", "Version comparison" })
                regDmCmb.Items.Add(new ComboBoxItem { Content = lbl });
            // Index 0 stays selected when RegCheck is blank or matches no label. RegCheck is
            // written only by the SelectionChanged handler below, so the rule keeps its old value
            // until the user picks a method.
            regDmCmb.SelectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(rule.RegCheck))
                foreach (ComboBoxItem item in regDmCmb.Items)
                    if (string.Equals(item.Content?.ToString(), rule.RegCheck, StringComparison.OrdinalIgnoreCase)) { regDmCmb.SelectedItem = item; break; }
            Grid.SetColumn(regDmCmb, 1);

            dmGrid.Children.Add(dmLabel);
            dmGrid.Children.Add(regDmCmb);
            fields.Children.Add(dmGrid);

            // The test is a case-sensitive substring check. It is true for the last three labels,
            // such as "Integer comparison", and false for the four exists/does-not-exist choices.
            bool IsComparison(string? c) => c is not null && (c.Contains("comparison"));
            // Falls back to "" so IsComparison never sees null from an empty selection.
            string? initCheck = (regDmCmb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            bool initComp = IsComparison(initCheck);

            // Comparison grid — hidden for exists/does-not types
            var compGrid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            compGrid.Visibility = initComp ? Visibility.Visible : Visibility.Collapsed;
            compGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            compGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var regOpLabel = new TextBlock { Text = "Operator", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            regOpLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(regOpLabel, 0);

            var opValStack = new StackPanel { Orientation = Orientation.Horizontal };

            var regOpCmb = new ComboBox { Height = 24, FontSize = 11, Width = 200, Margin = new Thickness(0, 0, 8, 0), Style = (Style)Application.Current.TryFindResource("ModernComboBoxStyle") };
            foreach (var lbl in new[] { "Equal to", "Not equal to", "Greater than", "Greater than or equal to", "Less than", "Less than or equal to" })
                regOpCmb.Items.Add(new ComboBoxItem { Content = lbl });
            regOpCmb.SelectedIndex = 0;
            // The stored operator is matched to a label the same way as the method, and "Equal to"
            // is kept when nothing matches.
            if (!string.IsNullOrWhiteSpace(rule.RegOperator))
                foreach (ComboBoxItem item in regOpCmb.Items)
                    if (string.Equals(item.Content?.ToString(), rule.RegOperator, StringComparison.OrdinalIgnoreCase)) { regOpCmb.SelectedItem = item; break; }
            // After the operator is stored, the wildcard check runs with the whole page as its
            // root, not just this rule's fields.
            regOpCmb.SelectionChanged += (_, __) => { rule.RegOperator = SelName(regOpCmb); ValidateWildcardControls(this); };

            // The right padding of 20 keeps typed text clear of the ✕ button, which overlays the
            // box's right edge inside regValWrapper.
            var regValBox = new TextBox { Height = 24, FontSize = 11, Width = 130, Padding = new Thickness(4, 0, 20, 0), Style = (Style)Application.Current.TryFindResource("ModernTextBoxStyle"), Tag = "value" };
            if (!string.IsNullOrWhiteSpace(rule.RegValueData)) regValBox.Text = rule.RegValueData;
            regValBox.TextChanged += (_, __) => rule.RegValueData = regValBox?.Text?.Trim() ?? "";

            // Both children sit in the wrapper's single cell, so the clear button is drawn over
            // the text box. The box is 130 wide inside the 140 wrapper.
            var regValWrapper = new Grid { Width = 140 };
            var clrVal = new Button { Content = "✕", Width = 22, Height = 18, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Clear" };
            clrVal.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            // Clear empties Text, which raises TextChanged, so RegValueData becomes "" through the
            // handler above.
            clrVal.Click += (_, __) => { regValBox.Clear(); };
            regValWrapper.Children.Add(regValBox);
            regValWrapper.Children.Add(clrVal);

            // The initial check state comes from the rule before the Checked/Unchecked handlers
            // exist. This checkbox is not in the visibility toggling below, so it shows for every
            // detection method.
            var cbReg32 = new CheckBox { Content = "Associated with a 32-bit app on 64-bit clients", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), IsChecked = rule.Reg32Bit, Cursor = System.Windows.Input.Cursors.Hand };
            cbReg32.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            // The style is looked up from the page's resources and applied only when found;
            // otherwise the default checkbox look stays.
            var cbStyle = TryFindResource("RoundCheckBoxStyle") as Style;
            if (cbStyle != null) cbReg32.Style = cbStyle;
            cbReg32.Checked += (_, __) => rule.Reg32Bit = true;
            cbReg32.Unchecked += (_, __) => rule.Reg32Bit = false;

            opValStack.Children.Add(regOpCmb);
            opValStack.Children.Add(regValWrapper);
            opValStack.Children.Add(cbReg32);
            Grid.SetColumn(opValStack, 1);
            compGrid.Children.Add(regOpLabel);
            compGrid.Children.Add(opValStack);
            fields.Children.Add(compGrid);

            // The grid stays visible; the operator, value and wrapper are toggled individually
            compGrid.Visibility = Visibility.Visible;
            // The starting visibility follows the method selected when the fields were built. For
            // "String comparison" the operator, value and clear button start visible; for "Key
            // exists" they start collapsed.
            regOpLabel.Visibility = initComp ? Visibility.Visible : Visibility.Collapsed;
            regOpCmb.Visibility = initComp ? Visibility.Visible : Visibility.Collapsed;
            regValWrapper.Visibility = initComp ? Visibility.Visible : Visibility.Collapsed;

            // A null selection becomes "" before it is stored. Switching from a comparison back
            // to, say, "Value exists" only hides the operator and value; RegOperator and
            // RegValueData keep their earlier contents in the rule.
            regDmCmb.SelectionChanged += (_, __) =>
            {
                string? c = (regDmCmb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
                rule.RegCheck = c;
                bool comp = IsComparison(c);
                var vis = comp ? Visibility.Visible : Visibility.Collapsed;
                regOpLabel.Visibility = vis;
                regOpCmb.Visibility = vis;
                regValWrapper.Visibility = vis;
                // Validation runs again because it skips boxes that are not visible, and this
                // handler has just changed which boxes show.
                ValidateWildcardControls(this);
            };
        }
        // ── Inline UI Helpers ─────────────────────────────────────────────────

        /// <summary>Creates a label + control row that fits the 200px/flex-1 grid used by the Application section.</summary>
        private FrameworkElement MakeInlineRow(string label, bool required, out TextBox tb, int width = 0)
        {
            // The row is a 200px label column plus a star column that fills the rest of the width.
            // A width of 0 or less leaves the text box cell stretching across that column.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The 3px gap is added only when a required asterisk follows the label.
            var lblText = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, required ? 3 : 0, 0) };
            lblText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            labelPanel.Children.Add(lblText);
            if (required) labelPanel.Children.Add(new TextBlock { Text = "*", Foreground = new SolidColorBrush(Color.FromRgb(247, 88, 79)), FontSize = 11 });
            Grid.SetColumn(labelPanel, 0);

            var cell = new Grid();
            Grid.SetColumn(cell, 1);

            // Respect a caller-specified width, left-aligned
            if (width > 0)
            {
                cell.Width = width;
                cell.HorizontalAlignment = HorizontalAlignment.Left;
            }

            // The 24px right padding reserves space for the ✕ button, which shares the cell and
            // sits on the box's right edge.
            tb = new TextBox { Height = 24, FontSize = 11, Padding = new Thickness(6, 0, 24, 0), Style = (Style)Application.Current.TryFindResource("ModernTextBoxStyle") };
            var clearBtn = new Button { Content = "✕", Width = 20, Height = 16, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Clear" };
            clearBtn.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            // Capture tb in a local for the closure
            var capturedTb = tb;
            clearBtn.Click += (_, __) => { capturedTb.Clear(); };
            cell.Children.Add(tb);
            cell.Children.Add(clearBtn);

            g.Children.Add(labelPanel);
            g.Children.Add(cell);
            return g;
        }

        /// <summary>Like <see cref="MakeInlineRow"/> but appends an action button to the right of the textbox.</summary>
        private FrameworkElement MakeInlineRowWithButton(string label, bool required, out TextBox tb, string btnContent, string tooltip, Action<TextBox> onClick)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The Auto third column sizes itself to the 28px action button plus its left margin,
            // and the star column shrinks to make room.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // button column

            var labelPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var lblText2 = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, required ? 3 : 0, 0) };
            lblText2.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            labelPanel.Children.Add(lblText2);
            if (required) labelPanel.Children.Add(new TextBlock { Text = "*", Foreground = new SolidColorBrush(Color.FromRgb(247, 88, 79)), FontSize = 11 });
            Grid.SetColumn(labelPanel, 0);

            var cell = new Grid();
            Grid.SetColumn(cell, 1);

            tb = new TextBox { Height = 24, FontSize = 11, Padding = new Thickness(6, 0, 24, 0), Style = (Style)Application.Current.TryFindResource("ModernTextBoxStyle") };
            var clearBtn = new Button { Content = "✕", Width = 20, Height = 16, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Clear" };
            clearBtn.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            var capturedTb2 = tb;
            clearBtn.Click += (_, __) => { capturedTb2.Clear(); };
            cell.Children.Add(tb);
            cell.Children.Add(clearBtn);

            // Action button to the right of the textbox
            var actionBtn = new Button
            {
                Content = btnContent,
                Height = 24,
                Width = 28,
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = 13,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip,
            };
            // Match the footer element theme — same brush and text colour as Apply/Add buttons
            actionBtn.SetResourceReference(Control.BackgroundProperty, "FooterBgBrush");
            actionBtn.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            actionBtn.SetResourceReference(Control.BorderBrushProperty, "BorderInputBrush");

            // Give it a rounded corner template matching footer buttons
            var btnTemplate = new ControlTemplate(typeof(Button));
            // The Border binds its Background, BorderBrush and BorderThickness to the templated
            // button. Without those bindings, the theme resource references set on actionBtn above
            // would not reach anything drawn by the template.
            var btnBorder = new FrameworkElementFactory(typeof(Border));
            btnBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            btnBorder.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            btnBorder.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            // A fixed radius of 5 gives the button its rounded corners; the ContentPresenter
            // centres the icon glyph inside the border.
            btnBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            var btnContent2 = new FrameworkElementFactory(typeof(ContentPresenter));
            btnContent2.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            btnContent2.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            btnBorder.AppendChild(btnContent2);
            btnTemplate.VisualTree = btnBorder;
            actionBtn.Template = btnTemplate;

            var capturedTb = tb; // out parameters cannot be used inside a lambda
            // The caller's handler receives this row's text box, so it reads whatever text the box
            // holds at click time.
            actionBtn.Click += (_, __) => onClick(capturedTb);
            Grid.SetColumn(actionBtn, 2);

            g.Children.Add(labelPanel);
            g.Children.Add(cell);
            g.Children.Add(actionBtn);
            return g;
        }

        // ── Left panel button handlers ──────────────────────────────────────

        private void BtnAddReturnCode_Click(object sender, RoutedEventArgs e)
            => ReturnCodesPanel.Children.Add(MakeReturnCodeRow("", "Success"));

        /// <summary>
        /// Browse button of the File rule: folderMode picks the folder into box; otherwise a file
        /// is picked, its name goes into box and its folder becomes the rule's path.
        /// </summary>
        private void BrowseDetectionFile(TextBox box, bool folderMode)
        {
            // Environment variables are expanded first, so a box holding a path such as
            // %ProgramFiles%\App can seed the folder dialog as a real directory.
            string current = Environment.ExpandEnvironmentVariables(box.Text ?? "");
            if (folderMode)
            {
                using var dlg = new WinForms.FolderBrowserDialog { Description = "Select the install folder" };
                // The folder is preselected only if the expanded text names an existing directory;
                // otherwise the dialog opens at its own default.
                if (System.IO.Directory.Exists(current)) dlg.SelectedPath = current;
                // Folder mode writes only to the box. Cancelling either dialog leaves the box and
                // the rule unchanged.
                if (dlg.ShowDialog() == WinForms.DialogResult.OK) box.Text = dlg.SelectedPath;
                return;
            }
            var ofd = new Microsoft.Win32.OpenFileDialog { Title = "Select the file to detect", Filter = "All files (*.*)|*.*" };
            if (ofd.ShowDialog() != true) return;
            // Picking C:\App\bin\app.exe puts "app.exe" in the box, "C:\App\bin" in FilePath and
            // the full path in FileFullPath.
            box.Text = System.IO.Path.GetFileName(ofd.FileName);
            var rule = EnsureRule("File");
            rule.FilePath = System.IO.Path.GetDirectoryName(ofd.FileName) ?? "";
            rule.FileFullPath = ofd.FileName;
            // The rebuild follows the rule update because FilePath and FileFullPath were written
            // to the rule directly, not through any shown text box.
            RebuildDetectionRuleUI();
        }

        /// <summary>Shows the overlaid ✕ button only while the box holds text.</summary>
        private static void UpdateClearBtn(TextBox box, Button clear)
            => clear.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Registry rules take a literal key, value name and value: every shown text box of a
        /// Registry rule under root that holds a wildcard (* or ?) is outlined red with a tooltip;
        /// the others are reset.
        /// </summary>
        private void ValidateWildcardControls(DependencyObject root)
        {
            // The walk recurses through logical children. A TextBox inside a Registry card is
            // checked and not descended into, and every other child is searched further, so text
            // boxes outside Registry cards are never altered.
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                // A text box counts as belonging to a Registry rule when some Border in
                // DetectionRulesList holds a DetectionRule of type "Registry" in its Tag and
                // contains that box. Every card is scanned for each text box found.
                if (child is TextBox tb && DetectionRulesList.Children.OfType<Border>().Any(card =>
                        (card.Tag as DetectionRule)?.RuleType == "Registry" && card.IsAncestorOf(tb)))
                {
                    // A hidden box is never flagged, even if it holds "*". A visible key path such
                    // as HKEY_LOCAL_MACHINE\SOFTWARE\App* is outlined red, and one with no * or ?
                    // is reset.
                    bool bad = tb.IsVisible && tb.Text.IndexOfAny(new[] { '*', '?' }) >= 0;
                    if (bad) { tb.BorderBrush = Brushes.Red; tb.ToolTip = "Wildcards (* or ?) are not supported in registry detection rules."; }
                    else { tb.ClearValue(Control.BorderBrushProperty); tb.ClearValue(ToolTipProperty); }
                }
                else ValidateWildcardControls(child);
            }
        }

        /// <summary>A small ✕ button that runs onDelete when clicked.</summary>
        private static Button MakeDeleteButton(Action onDelete)
        {
            var btn = new Button
            {
                Content = "✕", Width = 20, Height = 20, FontSize = 10, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "Remove"
            };
            btn.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            // Each click runs onDelete once; the button itself does not remove anything.
            btn.Click += (_, _) => onDelete();
            return btn;
        }

        /// <summary>The muted "nothing here yet" line of a list.</summary>
        private static TextBlock MakePlaceholder(string text)
            => new TextBlock { Text = text, FontSize = 11, Foreground = ResourceBrush("TextMutedBrush"), Margin = new Thickness(8, 6, 8, 6) };

        /// <summary>A radio option whose Tag names the action it stands for.</summary>
        private static RadioButton MakeActionRadio(string label, string tag, bool isFirst)
        {
            // A radio starts checked only when its caller passes isFirst. Tag carries the action
            // name, so a handler can read which action the checked option stands for.
            var rb = new RadioButton
            {
                Content = label, Tag = tag, IsChecked = isFirst, FontSize = 11,
                Margin = new Thickness(0, 3, 0, 3), Cursor = System.Windows.Input.Cursors.Hand
            };
            rb.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            return rb;
        }
    }
}
