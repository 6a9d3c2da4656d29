/*
 * Builds and shows a modal, borderless validation dialog owned by the page's window, with a title,
 * a wrapped message and an OK button. A transparent window hosts a rounded, shadowed Border whose
 * two-row grid holds a custom titlebar (drag and close) and a body. The body grid pairs a
 * fixed-width left column with a stretching right column. Each brush is looked up in application
 * resources and falls back to a hard-coded colour. The decision icon and the primary button look
 * come from CreatePackagePage helpers.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Win32 = Microsoft.Win32;

namespace SwiftPack.Views
{
    /// <summary>
    /// Navigation page for Auto Package feature.
    /// </summary>
    public partial class AutoPackagePage : Page
    {
        // Themed in-app dialog for validation popups (no native Windows MessageBox chrome).
        private void ShowValidationDialog(string title, string message, string icon = "\u26A0\uFE0F")
        {
            // WPF only allows AllowsTransparency together with WindowStyle.None. Both are needed
            // so the rounded corners and shadow of the inner Border show through. The width is
            // fixed at 460 and SizeToContent lets the height follow the wrapped message.
            Window win = new Window
            {
                Title = title,
                Width = 460,
                MaxWidth = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Segoe UI"),
                ShowInTaskbar = false,
            };

            // TryFindResource returns null for a missing key, and the 'as' cast gives null for a
            // non-brush value, so either case falls back to the default colour.
            Brush winBg = (Application.Current.TryFindResource("WindowBgBrush") as Brush) ?? Brushes.White;
            Brush border = (Application.Current.TryFindResource("BorderMainBrush") as Brush) ?? Brushes.LightGray;

            // The window background is transparent, so this Border is the whole visible surface of
            // the dialog.
            Border bg = new Border
            {
                Background = winBg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18, Color = Colors.Black }
            };
            win.Content = bg;

            // Row 0 takes the titlebar and row 1 the body, each sized to its content.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bg.Child = root;

            // -- Titlebar --
            SolidColorBrush titleBg = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
            // Only the top corners are rounded, matching the outer radius of 10 so the titlebar
            // does not stick out past the Border's corners.
            Border titlebar = new Border
            {
                Background = titleBg,
                BorderBrush = border,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(16, 6, 12, 6)
            };
            // With no native chrome this is the only way to move the window. DragMove needs the
            // left button held, which this event guarantees.
            titlebar.MouseLeftButtonDown += (_, _) => win.DragMove();
            Grid.SetRow(titlebar, 0);

            // The auto columns keep the icon at the left and the close button at the right, while
            // the star column gives the title the width in between.
            Grid titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock boltIcon = new TextBlock
            {
                Text = "\u26A1",
                FontSize = 14,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            TextBlock titleLabel = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Alpha 204 of 255 makes the cross about 80% opaque white on the dark titlebar.
            Button closeBtn = new Button
            {
                Content = "\u2715",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 2, 6, 2),
            };
            // The close button, the OK button and Enter all end the dialog the same way. No result
            // is set.
            closeBtn.Click += (_, _) => win.Close();

            Grid.SetColumn(boltIcon, 0);
            Grid.SetColumn(titleLabel, 1);
            Grid.SetColumn(closeBtn, 2);
            titleGrid.Children.Add(boltIcon);
            titleGrid.Children.Add(titleLabel);
            titleGrid.Children.Add(closeBtn);
            titlebar.Child = titleGrid;
            root.Children.Add(titlebar);

            // -- Body (icon + message + OK) --
            Grid body = new Grid { Margin = new Thickness(8) };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // Hard-coded fallbacks keep the panel readable when the theme resources are missing.
            Brush panelBg = (Application.Current.TryFindResource("InputBgBrush") as Brush)
                            ?? new SolidColorBrush(Color.FromRgb(0xF0, 0xF1, 0xF8));
            Brush panelBorder = (Application.Current.TryFindResource("BorderMainBrush") as Brush)
                                ?? new SolidColorBrush(Color.FromRgb(0xDD, 0xDF, 0xEA));
            // The small "Message" label uses the TextSecondaryBrush resource, and the message text
            // uses TextPrimaryBrush.
            Brush textPrimary = (Application.Current.TryFindResource("TextSecondaryBrush") as Brush)
                                ?? new SolidColorBrush(Color.FromRgb(0x55, 0x5C, 0x7A));
            Brush textStrong = (Application.Current.TryFindResource("TextPrimaryBrush") as Brush)
                               ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x2E));

            // Column 0 is a fixed 62 px and holds the label above the icon. Column 1 stretches and
            // holds the message box above the OK button.
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock msgLabel = new TextBlock
            {
                Text = "Message",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = textPrimary,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Border msgBorder = new Border
            {
                Background = panelBg,
                BorderBrush = panelBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6)
            };
            // Wrapping works because the star column is bounded by the 460 px window, so long
            // messages grow the dialog downwards.
            msgBorder.Child = new TextBlock
            {
                Text = message,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = textStrong,
            };
            Grid.SetRow(msgLabel, 0); Grid.SetColumn(msgLabel, 0);
            Grid.SetRow(msgBorder, 0); Grid.SetColumn(msgBorder, 1);
            content.Children.Add(msgLabel);
            content.Children.Add(msgBorder);

            // These rows are added after the row-0 children, which a Grid allows. Row 1 is an 8 px
            // spacer and row 2 holds the icon and the OK button.
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A missing resource leaves this null, and assigning a null Style leaves the button
            // with its default style.
            Style? secondaryStyle = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

            // Left-side icon slot.
            TextBlock decisionImage = ApDecisionIcon();
            // The icon sits in the same row as the OK button, below the "Message" label.
            Grid.SetRow(decisionImage, 2);
            Grid.SetColumn(decisionImage, 0);
            content.Children.Add(decisionImage);

            // Single OK button aligned with the message box
            Button okBtn = new Button
            {
                Content = "\u2714 OK",
                Style = secondaryStyle,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Height = 28,
                Padding = new Thickness(6, 0, 6, 0),
                IsDefault = true // Triggered by Enter
            };
            // This runs on the button after its Style is already assigned.
            ApApplyPrimaryLook(okBtn);
            // IsDefault lets Enter trigger this handler, so pressing Enter closes the dialog just
            // like a click.
            okBtn.Click += (_, _) => win.Close();
            Grid.SetRow(okBtn, 2); Grid.SetColumn(okBtn, 1);
            content.Children.Add(okBtn);

            body.Children.Add(content);
            // ShowDialog blocks the caller until the window closes. Its return value is not used.
            win.ShowDialog();
        }

        // The decision-prompt icon and the primary button look are the Create Package page's.
        private static TextBlock ApDecisionIcon() => CreatePackagePage.NdDecisionIcon();

        /// <summary>
        /// Static pass-through to CreatePackagePage, so both pages share one primary-button look.
        /// </summary>
        private static void ApApplyPrimaryLook(Button b) => CreatePackagePage.NdApplyPrimaryLook(b);
    }
}
