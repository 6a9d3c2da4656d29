/*
 * Builds and shows a borderless modal window, entirely in code, that asks whether an existing
 * folder should be overwritten, and returns the user's answer to the page. Colours come from
 * application theme resources, each with a hard-coded fallback. The button handlers record the
 * answer in a local variable and close the window, and the method reads that variable after the
 * blocking ShowDialog call returns. Only the Yes button produces true; every other way of closing
 * gives false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using IOPath = System.IO.Path;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        /// <summary>
        /// Shows the folder path and a Yes/No choice, and returns true only when Yes is clicked.
        /// The title-bar close button, the No button and Enter (No is the default button) all
        /// return false.
        /// </summary>
        private bool ShowFolderExistsDialog(string folderPath)
        {
            // Captured by the button lambdas below. It starts false, so any close that does not go
            // through Yes reports false.
            bool result = false;
            // WPF only allows AllowsTransparency when WindowStyle is None. The transparent
            // background lets the rounded corners of outerBorder show through. Width is fixed at
            // 460 and the height follows the content.
            var win = new Window
            {
                Title = "Auto Package - Folder Exists",
                Width = 460, MaxWidth = 460, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this), ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, FontFamily = new FontFamily("Segoe UI"),
                ShowInTaskbar = false
            };

            // TryFindResource returns null for a missing key, and the "as" cast gives null for a
            // non-brush value, so the ?? fallback covers both cases.
            var windowBg = Application.Current.TryFindResource("WindowBgBrush") as Brush ?? Brushes.White;
            var windowBorder = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.LightGray;

            // With no system chrome and a transparent window, this border draws the visible frame,
            // the rounded corners and the shadow.
            var outerBorder = new Border
            {
                Background = windowBg, BorderBrush = windowBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18, Color = Colors.Black }
            };
            win.Content = outerBorder;

            var outerGrid = new Grid();
            // Row 0 holds the custom title bar and row 1 holds the body, and both are sized to
            // their content.
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerBorder.Child = outerGrid;

            // Title bar
            var titleBrush = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
            // Only the bottom edge is drawn, to separate the bar from the body. The top corners
            // use the same radius of 10 as outerBorder so the two shapes line up.
            var titleBorder = new Border
            {
                Background = titleBrush, BorderBrush = windowBorder, BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(16, 6, 12, 6)
            };
            // Without system chrome the window cannot be dragged, so pressing the left mouse
            // button on the title bar starts DragMove.
            titleBorder.MouseLeftButtonDown += (_, _) => win.DragMove();
            Grid.SetRow(titleBorder, 0);

            // The three columns hold the icon, the title (which takes the remaining width) and the
            // close button.
            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleBorder.Child = titleGrid;

            var lightning = new TextBlock
            {
                Text = "⚡", FontSize = 14, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            };
            var titleText = new TextBlock
            {
                Text = "Auto Package - Folder Exists", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
            };
            var closeBtn = new Button
            {
                Content = "✕", FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 2, 6, 2)
            };
            // Closes the window without touching result, so the answer stays false.
            closeBtn.Click += (_, _) => win.Close();

            Grid.SetColumn(lightning, 0);
            Grid.SetColumn(titleText, 1);
            Grid.SetColumn(closeBtn, 2);
            titleGrid.Children.Add(lightning);
            titleGrid.Children.Add(titleText);
            titleGrid.Children.Add(closeBtn);

            outerGrid.Children.Add(titleBorder);

            // Body
            var body = new Grid { Margin = new Thickness(8) };
            Grid.SetRow(body, 1);
            outerGrid.Children.Add(body);

            // These fallbacks use explicit colours. BorderMainBrush is looked up again here with a
            // different fallback from the one on the window border.
            var inputBg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xF0, 0xF1, 0xF8));
            var borderMain = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xDD, 0xDF, 0xEA));
            var textSecondary = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0x55, 0x5C, 0x7A));
            var textPrimary = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x2E));

            // The 62-pixel first column holds the labels and the star column holds the content.
            // Rows are added as the layout grows: 0 is the path, 1 is an 8-pixel spacer, 2 is the
            // action, 3 is a spacer and 4 holds the buttons.
            var bodyGrid = new Grid();
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var pathLabel = new TextBlock
            {
                Text = "Path", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center
            };
            var pathBox = new Border
            {
                Background = inputBg, BorderBrush = borderMain, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6)
            };
            // The Consolas font and wrapping let a long path break across lines inside the fixed
            // 460 width instead of widening the window.
            pathBox.Child = new TextBlock
            {
                Text = folderPath, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = textPrimary, FontFamily = new FontFamily("Consolas")
            };
            Grid.SetRow(pathLabel, 0); Grid.SetColumn(pathLabel, 0);
            Grid.SetRow(pathBox, 0); Grid.SetColumn(pathBox, 1);
            bodyGrid.Children.Add(pathLabel);
            bodyGrid.Children.Add(pathBox);

            // These add spacer row 1 and the auto-height row 2 for the action text.
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var actionLabel = new TextBlock
            {
                Text = "Action", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center
            };
            var actionBox = new Border
            {
                Background = inputBg, BorderBrush = borderMain, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6)
            };
            actionBox.Child = new TextBlock
            {
                Text = "Folder already exists. Do you want to overwrite it?",
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = textPrimary
            };
            // The action goes in row 2 because row 1 is the spacer.
            Grid.SetRow(actionLabel, 2); Grid.SetColumn(actionLabel, 0);
            Grid.SetRow(actionBox, 2); Grid.SetColumn(actionBox, 1);
            bodyGrid.Children.Add(actionLabel);
            bodyGrid.Children.Add(actionBox);

            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // This can be null if the resource is missing, and the buttons then keep their default
            // style.
            var secondaryStyle = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

            // UniformGrid gives both buttons equal width. Their inner margins of 4 each leave an
            // 8-pixel gap between them.
            var btnPanel = new UniformGrid { Rows = 1, Columns = 2 };

            var yesBtn = new Button { Content = "✔ Yes", Style = secondaryStyle, FontSize = 11, FontWeight = FontWeights.SemiBold, Height = 28, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 0) };
            // Only Yes goes through ApApplyPrimaryLook, and the call comes after Style has been
            // assigned in the initializer.
            ApApplyPrimaryLook(yesBtn);
            yesBtn.Click += (_, _) => { result = true; win.Close(); };

            // IsDefault makes Enter click No, so confirming with the keyboard picks the answer
            // that does not overwrite.
            var noBtn = new Button { Content = "✕ No", Style = secondaryStyle, FontSize = 11, FontWeight = FontWeights.SemiBold, Height = 28, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0), IsDefault = true };
            noBtn.Click += (_, _) => { result = false; win.Close(); };

            btnPanel.Children.Add(yesBtn);
            btnPanel.Children.Add(noBtn);

            Grid.SetRow(btnPanel, 4); Grid.SetColumn(btnPanel, 1);
            bodyGrid.Children.Add(btnPanel);

            // The icon sits in the label column of the button row (row 4, column 0).
            var decisionIcon = ApDecisionIcon();
            Grid.SetRow(decisionIcon, 4); Grid.SetColumn(decisionIcon, 0);
            bodyGrid.Children.Add(decisionIcon);

            body.Children.Add(bodyGrid);
            // ShowDialog blocks until the window closes, so result already holds whatever the last
            // handler set when it is returned.
            win.ShowDialog();
            return result;
        }
    }
}
