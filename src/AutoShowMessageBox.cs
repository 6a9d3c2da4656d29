/*
 * Shows a modal result window for an automation step, drawn in code with no XAML. The window is
 * frameless and transparent around a rounded shell that holds a draggable title bar and a body
 * grid. The body has label and detail rows, then a button strip with optional Open Path and Open
 * Log buttons and an always-present Close. Theme brushes and the button style come from
 * application resources, each with a fallback if missing. The first button in the strip gets a
 * replacement template so it reads as the primary action. Show blocks until the window closes.
 * AutoShowMessageBox.Value is a settable global flag that nothing in this file reads.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views
{
    /// <summary>
    /// Global setting: when true, the app shows a popup after each
    /// automation step succeeds or fails. Defaults to true.
    /// </summary>
    public static class AutoShowMessageBox
    {
        public static bool Value { get; set; } = true;
    }

    /// <summary>
    /// Stylized auto-status popup. Replaces WPF MessageBox for automation
    /// outcomes (package created, settings published, Intune publish, etc.)
    /// with a themed window that uses green / red for success / failure.
    /// Use alongside AutoFlowStatus.Set to also mark the wizard timeline.
    /// </summary>
    public static class AutoStatusDialog
    {
        /// <summary>
        /// The owner is resolved to its containing Window for centering. Rows with a blank Detail
        /// are dropped. pathToOpen is handed to explorer as given, while logToOpen gets a button
        /// only if the file exists when the dialog is built.
        /// </summary>
        public static void Show(DependencyObject owner, string title, string icon, bool success,
            IEnumerable<(string Label, string Detail, bool Highlight)> rows, string pathToOpen = null, string logToOpen = null)
        {
            // If a key is missing, or its resource is not a Brush, the fallback is used instead,
            // so the dialog still renders without the theme dictionaries.
            Brush Res(string key, Brush fallback)
            {
                object r = System.Windows.Application.Current.TryFindResource(key);
                return r as Brush ?? fallback;
            }
            Brush windowBg   = Res("WindowBgBrush", Brushes.White);
            Brush borderBrush = Res("BorderMainBrush", Brushes.LightGray);
            Brush inputBg     = Res("InputBgBrush", new SolidColorBrush(Color.FromRgb(0xF0, 0xF1, 0xF8)));
            Brush textSecondary = Res("TextSecondaryBrush", new SolidColorBrush(Color.FromRgb(0x55, 0x5C, 0x7A)));
            Brush textPrimary = Res("TextPrimaryBrush", new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x2E)));
            // Despite the name, this brush takes one colour on success and another on failure. It
            // is only applied to detail text whose row is marked Highlight.
            SolidColorBrush greenFg = success
                ? new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32))
                : new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));

            // WindowStyle None with AllowsTransparency and a transparent background hides the
            // system frame, so the rounded Border below forms the visible outline. Width stays
            // fixed at 460 while height follows the content.
            var win = new Window
            {
                Title = title,
                Width = 460,
                MaxWidth = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(owner),
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Segoe UI"),
                ShowInTaskbar = false,
            };

            // Rounded shell with a light drop shadow.
            var shell = new Border
            {
                Background = windowBg,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18, Color = Colors.Black },
            };
            win.Content = shell;

            var outerGrid = new Grid();
            // Row 0 holds the title bar and row 1 the body; both are sized to their content.
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.Child = outerGrid;

            // Title bar
            // Neutral dark title bar with a thin bottom stroke in the primary
            // border colour; dragging it moves the window.
            var titleBar = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63)),
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(16, 6, 12, 6),
            };
            // Pressing the title bar drags the whole window. Any exception from DragMove is
            // ignored, so a failed drag does nothing.
            titleBar.MouseLeftButtonDown += (_, _) => { try { win.DragMove(); } catch { } };
            Grid.SetRow(titleBar, 0);
            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star column takes the leftover width, which pushes the close glyph in the auto
            // column against the right edge.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var iconText = new TextBlock { Text = icon, FontSize = 14, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,8,0) };
            var titleText = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            var closeButton = new Button
            {
                Content = "✕",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 2, 6, 2),
            };
            closeButton.Click += (_, _) => win.Close();
            Grid.SetColumn(iconText, 0);
            Grid.SetColumn(titleText, 1);
            Grid.SetColumn(closeButton, 2);
            titleGrid.Children.Add(iconText);
            titleGrid.Children.Add(titleText);
            titleGrid.Children.Add(closeButton);
            titleBar.Child = titleGrid;
            outerGrid.Children.Add(titleBar);

            // Body panel
            var bodyPanel = new Grid { Margin = new Thickness(8) };
            Grid.SetRow(bodyPanel, 1);
            outerGrid.Children.Add(bodyPanel);

            // Rows — each row is label-on-left, value-on-right with theme brushes.
            var rowList = new List<(string Label, string Detail, bool Highlight)>(rows);
            // Filtering happens before layout, so a dropped row loses both its label and its
            // detail and takes no grid rows.
            rowList.RemoveAll(r => string.IsNullOrWhiteSpace(r.Detail));
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int ri = 0; ri < rowList.Count; ri++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Spacer rows sit only between content rows. For 3 rows this yields content at 0,
                // 2 and 4, spacers at 1 and 3, and five row definitions in all.
                if (ri < rowList.Count - 1) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
                // Each content row index is twice the loop index, skipping over the spacer rows
                // between them.
                int rIdx = ri * 2;
                var labelTb = new TextBlock
                {
                    Text = rowList[ri].Label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center,
                };
                var detailBorderRow = new Border
                {
                    Background = inputBg,
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                };
                detailBorderRow.Child = new TextBlock
                {
                    Text = rowList[ri].Detail, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = rowList[ri].Highlight ? greenFg : textPrimary,
                    FontWeight = rowList[ri].Highlight ? FontWeights.Bold : FontWeights.Normal,
                    FontFamily = new FontFamily("Consolas"),
                };
                Grid.SetRow(labelTb, rIdx);
                Grid.SetColumn(labelTb, 0);
                Grid.SetRow(detailBorderRow, rIdx);
                Grid.SetColumn(detailBorderRow, 1);
                grid.Children.Add(labelTb);
                grid.Children.Add(detailBorderRow);
            }

            // Button row — sits as the last row of `grid`, after a spacer row,
            // in the value column.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int buttonRowIdx = rowList.Count * 2;

            // If the style resource is missing this is null, and the buttons keep the default
            // button style.
            var ghostStyle = System.Windows.Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

            bool hasPath = !string.IsNullOrWhiteSpace(pathToOpen);
            // The path button only needs a non-blank string, but the log button also needs the
            // file to exist at the moment the dialog is built.
            bool hasLog  = !string.IsNullOrWhiteSpace(logToOpen) && File.Exists(logToOpen);
            // From 1 to 3 equal columns, one per button shown. Example: a path but no log gives 2
            // columns.
            int btnCols  = 1 + (hasPath ? 1 : 0) + (hasLog ? 1 : 0);
            var buttonStrip = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = btnCols };

            if (hasPath)
            {
                var pathBtn = new Button
                {
                    Content = "📁 Open Path",
                    Style = ghostStyle,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Height = 28,
                    Padding = new Thickness(6, 0, 6, 0),
                    Margin = new Thickness(0, 0, 4, 0),
                };
                // The argument is copied into a local that the click handler captures.
                string path = pathToOpen;
                pathBtn.Click += (_, _) =>
                {
                    // The path is passed to explorer.exe as its argument. If launching fails, the
                    // click does nothing.
                    try { Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true }); }
                    catch { /* ignore */ }
                };
                buttonStrip.Children.Add(pathBtn);
            }

            if (hasLog)
            {
                var logBtn = new Button
                {
                    Content = "📄 Open Log",
                    Style = ghostStyle,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Height = 28,
                    Padding = new Thickness(6, 0, 6, 0),
                    Margin = new Thickness(4, 0, 4, 0),
                };
                string logPath = logToOpen;
                logBtn.Click += (_, _) =>
                {
                    // With shell execute on, the log opens in whatever application is associated
                    // with its file type. Failures are ignored.
                    try { Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true }); }
                    catch { /* ignore */ }
                };
                buttonStrip.Children.Add(logBtn);
            }

            var closeBtn = new Button
            {
                Content = "✕ Close",
                Style = ghostStyle,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Height = 28,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(4, 0, 0, 0),
                IsDefault = true,
            };
            closeBtn.Click += (_, _) => win.Close();
            buttonStrip.Children.Add(closeBtn);

            // Highlight the first button in the strip as the primary action.
            if (buttonStrip.Children[0] is Button firstBtn)
                ApplyPrimaryLook(firstBtn);

            Grid.SetRow(buttonStrip, buttonRowIdx);
            Grid.SetColumn(buttonStrip, 1);
            grid.Children.Add(buttonStrip);

            // Decision icon (❓) in the label column of the button row.
            var decisionIcon = DecisionIcon();
            Grid.SetRow(decisionIcon, buttonRowIdx);
            Grid.SetColumn(decisionIcon, 0);
            grid.Children.Add(decisionIcon);

            bodyPanel.Children.Add(grid);
            // Returns only after the window is closed by either close button.
            win.ShowDialog();
        }

        /// <summary>
        /// Sets the colours on the button and also writes them straight into a new template's
        /// Border, not bound to the button. Changing the button's Background later therefore does
        /// not change what is drawn. The border falls back to the background brush.
        /// </summary>
        private static void ApplyPrimaryLook(Button b)
        {
            // Blue background with white foreground by default, so the
            // primary action stands out against the ghost secondaries.
            Brush bg   = System.Windows.Application.Current.TryFindResource("DlgBtnBlueBgBrush") as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5));
            Brush fg   = System.Windows.Application.Current.TryFindResource("DlgBtnBlueFgBrush") as Brush
                         ?? Brushes.White;
            Brush bdr  = System.Windows.Application.Current.TryFindResource("DlgBtnBlueBorderBrush") as Brush
                         ?? bg;
            b.Background      = bg;
            b.Foreground      = fg;
            b.BorderBrush     = bdr;
            b.BorderThickness = new Thickness(1);
            b.Cursor          = Cursors.Hand;
            // Replace the template with a plain opaque rounded rect.
            var tpl = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, bg);
            border.SetValue(Border.BorderBrushProperty, bdr);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(cp);
            tpl.VisualTree = border;
            // Slight fade on hover.
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // While the pointer is over the button its opacity drops to 0.85, and it returns to
            // normal when the pointer leaves.
            hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            tpl.Triggers.Add(hoverTrigger);
            b.Template = tpl;
        }

        /// <summary>
        /// Builds a new element on every call, because a WPF element can belong to only one parent.
        /// </summary>
        private static TextBlock DecisionIcon() => new TextBlock
        {
            Text = "❓",
            FontSize = 22,
            Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
