/*
 * Builds the package page's modal dialogs and switches the page between its new and modify states.
 * A message window with a single OK button is built entirely in code from application theme
 * brushes, with a hard-coded colour used whenever a brush is absent. The refresh path first asks
 * for confirmation through a dialog assembled by the shared Nd helpers. Once confirmed, it blanks
 * every field, calls ApplyCreatePackageConfig, and then leaves modify mode. Modify mode blanks the
 * same fields, disables Create and Modify, renames the folder label and locks the source,
 * main-file and output inputs until ExitModifyMode reverses it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using WA = System.Windows.Automation;

using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Effect = System.Windows.Media.Effects.Effect;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using RowDefinition = System.Windows.Controls.RowDefinition;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Style = System.Windows.Style;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        // Shows a styled modal message with a single OK button.
        private void PkgStyledMessage(Window owner, string title, string message, string icon)
        {
            // Each lookup yields null when the key is missing or the resource is not a Brush, and
            // the ?? fallback then supplies a fixed colour, so the dialog still renders without a
            // theme.
            var windowBg = Application.Current.TryFindResource("WindowBgBrush")
                               as Brush ?? Brushes.White;
            var outerBdr = Application.Current.TryFindResource("BorderMainBrush")
                               as Brush ?? Brushes.LightGray;
            var msgBg = Application.Current.TryFindResource("InputBgBrush")
                               as Brush ?? new SolidColorBrush(Color.FromRgb(240, 241, 248));
            // BorderMainBrush is looked up a second time here, but with a different fallback
            // colour from the outer border's.
            var msgBdr = Application.Current.TryFindResource("BorderMainBrush")
                               as Brush ?? new SolidColorBrush(Color.FromRgb(221, 223, 234));
            var msgFg = Application.Current.TryFindResource("TextPrimaryBrush")
                               as Brush ?? Brushes.Black;
            // A null style here leaves the OK button with its default WPF style.
            var secBtnStyle = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

            // The header colour is fixed and does not come from any theme resource.
            var hdrBg = new SolidColorBrush(Color.FromRgb(83, 86, 99));

            // With WindowStyle.None and AllowsTransparency, the window has no system chrome, so
            // the border's rounded corners and shadow define its shape. Owner falls back to the
            // window hosting this page when null is passed, and CenterOwner centres on that
            // window.
            var win = new Window
            {
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner ?? Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Segoe UI"),
                ShowInTaskbar = false,
            };

            var outerBorder = new Border
            {
                Background = windowBg,
                BorderBrush = outerBdr,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.18,
                    Color = System.Windows.Media.Colors.Black,
                },
            };
            win.Content = outerBorder;

            var outerGrid = new Grid();
            // The three auto-height rows hold, top to bottom, the header, the message box and the
            // button row.
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerBorder.Child = outerGrid;

            var header = new Border
            {
                Background = hdrBg,
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(16, 6, 12, 6),
            };
            // The window has no title bar, so dragging the header is the only way to move it.
            header.MouseLeftButtonDown += (_, __) => win.DragMove();
            Grid.SetRow(header, 0);

            var hdrGrid = new Grid();
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star column lets the title take the remaining width, pushing the close button to
            // the right edge.
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var hdrIcon = new TextBlock
            {
                Text = icon,
                FontSize = 13,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            var hdrTitle = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // An alpha of 204 out of 255 gives the close glyph about 80 percent opacity.
            var closeBtn = new Button
            {
                Content = "✕",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 2, 6, 2),
            };
            // Both the close button and OK simply close the window, so the caller gets no
            // indication of which one was used.
            closeBtn.Click += (_, __) => win.Close();
            Grid.SetColumn(hdrIcon, 0);
            Grid.SetColumn(hdrTitle, 1);
            Grid.SetColumn(closeBtn, 2);
            hdrGrid.Children.Add(hdrIcon);
            hdrGrid.Children.Add(hdrTitle);
            hdrGrid.Children.Add(closeBtn);
            header.Child = hdrGrid;
            outerGrid.Children.Add(header);

            var msgBorder = new Border
            {
                Background = msgBg,
                BorderBrush = msgBdr,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(16, 14, 16, 6),
            };
            msgBorder.Child = new TextBlock
            {
                Text = message,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = msgFg,
            };
            Grid.SetRow(msgBorder, 1);
            outerGrid.Children.Add(msgBorder);

            var btnRow = new Grid { Margin = new Thickness(16, 2, 16, 14) };
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(btnRow, 2);

            // The left auto column holds the icon from NdDecisionIcon, and the star column holds
            // the right-aligned OK button.
            TextBlock okListImg = NdDecisionIcon();
            Grid.SetColumn(okListImg, 0);
            btnRow.Children.Add(okListImg);

            var rightPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(rightPanel, 1);
            // With IsDefault set, pressing Enter triggers the OK button's click.
            var okBtn = new Button
            {
                Content = "✔  OK",
                Style = secBtnStyle,
                Height = 30,
                Padding = new Thickness(16, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsDefault = true,
            };
            // NdApplyPrimaryLook runs after the style has been assigned in the initializer.
            NdApplyPrimaryLook(okBtn);
            okBtn.Click += (_, __) => win.Close();

            rightPanel.Children.Add(okBtn);
            btnRow.Children.Add(rightPanel);
            outerGrid.Children.Add(btnRow);

            // ShowDialog blocks until the window closes and the result is ignored, so the method
            // returns only after the user dismisses the message.
            win.ShowDialog();
        }

        /// <summary>
        /// Returns true only when Yes is clicked. Any other way of closing the window leaves
        /// confirmed at its initial false.
        /// </summary>
        private bool ShowNewConfirmDialog()
        {
            // The button lambdas capture this local, which is read after ShowDialog returns.
            bool confirmed = false;

            var win = BuildNewDialog("Create Package - New");
            win.Width = 440;
            // Setting MaxWidth to the same 440 keeps the dialog from growing wider than its set
            // width.
            win.MaxWidth = 440;

            // The first tuple element from the shell builder is discarded. The grid, brushes and
            // button style come out in that fixed order.
            var (_, contentGrid, boxBg, boxBdr, lblFg, valFg, secBtn) =
                BuildNewDialogShell(win, "Create Package - New");

            // The post-increment places Status in row 0 and the 8-unit spacer in row 1, leaving
            // row at 2. The icon and the button bar then both go in row 2, in columns 0 and 1.
            int row = 0;
            NdAddRow(contentGrid, row++, "Status",
                "This will clear all fields and start a new package, restoring default settings from CreatePackage.json. Continue?",
                lblFg, boxBg, boxBdr, valFg, false);

            NdAddSpacer(contentGrid, row++, 8);

            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var newConfirmImg = NdDecisionIcon();
            Grid.SetRow(newConfirmImg, row);
            Grid.SetColumn(newConfirmImg, 0);
            contentGrid.Children.Add(newConfirmImg);

            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each tuple pairs a caption with its action. Yes and No both close the window and
            // differ only in the value they store.
            var btnBar = NdMakeButtons(secBtn, new[]
            {
                ("✔ Yes", (Action)(() => { confirmed = true;  win.Close(); })),
                ("✕ No",  (Action)(() => { confirmed = false; win.Close(); })),
            });
            Grid.SetRow(btnBar, row);
            Grid.SetColumn(btnBar, 1);
            contentGrid.Children.Add(btnBar);

            win.ShowDialog();
            return confirmed;
        }

        // ── Refresh ───────────────────────────────────────────────────────────

        private void BtnRefreshConfig_Click(object sender, RoutedEventArgs e)
        {
            // If the user declines, nothing is cleared and the mode is unchanged.
            if (!ShowNewConfirmDialog()) return;

            TxtTemplatePath.Text = string.Empty;
            TxtOutputPath.Text = string.Empty;
            TxtSourcePath.Text = string.Empty;
            TxtMainFile.Text = string.Empty;

            TxtAppVendor.Clear();
            TxtAppName.Clear();
            TxtAppVersion.Clear();
            TxtAppArch.Clear();
            TxtAppLang.Clear();
            TxtAppRevision.Clear();
            TxtSuccessExitCodes.Clear();
            TxtRebootExitCodes.Clear();
            TxtAppProcesses.Clear();
            TxtScriptVersion.Clear();
            TxtScriptDate.Clear();
            TxtScriptAuthor.Clear();
            TxtRequireAdmin.Clear();
            TxtInstallName.Clear();
            TxtInstallTitle.Clear();
            TxtPackageName.Clear();

            // The config is applied after the clearing so the values it sets are not wiped
            // afterwards.
            ApplyCreatePackageConfig();

            // ExitModifyMode is called on every confirmed refresh, even outside modify mode, so
            // the script state is reset each time.
            ExitModifyMode();
        }

        // ── Enter modify mode ─────────────────────────────────────────────────

        private void BtnModify_Click(object sender, RoutedEventArgs e)
        {
            EnterModifyMode();
        }

        private void EnterModifyMode()
        {
            // The flag is set before the fields are cleared. Unlike the refresh path, no
            // configuration is reapplied, so the fields stay empty.
            _modifyMode = true;

            TxtTemplatePath.Clear();
            TxtSourcePath.Clear();
            TxtMainFile.Clear();
            TxtOutputPath.Clear();

            TxtAppVendor.Clear();
            TxtAppName.Clear();
            TxtAppVersion.Clear();
            TxtAppArch.Clear();
            TxtAppLang.Clear();
            TxtAppRevision.Clear();
            TxtSuccessExitCodes.Clear();
            TxtRebootExitCodes.Clear();
            TxtAppProcesses.Clear();
            TxtScriptVersion.Clear();
            TxtScriptDate.Clear();
            TxtScriptAuthor.Clear();
            TxtRequireAdmin.Clear();
            TxtInstallName.Clear();
            TxtInstallTitle.Clear();
            TxtPackageName.Clear();

            // Each control is null-checked before use. Create and Modify stay disabled until
            // ExitModifyMode, which only the refresh path calls here.
            if (BtnCreate != null) BtnCreate.IsEnabled = false;
            if (BtnModify != null) BtnModify.IsEnabled = false;

            if (LblTemplateFolder != null) LblTemplateFolder.Text = "Package Folder";

            // Source, main file and output are locked, which leaves the relabelled package folder
            // as the path to fill in, as the status message asks.
            SetModifyFieldsDisabled(true);

            FlashStatus("✏ Modify mode - browse to an existing package folder", "#5AA9E6");
        }

        // ── Exit modify mode (called from Refresh) ────────────────────────────

        private void ExitModifyMode()
        {
            // Reverses each change made by EnterModifyMode and also discards any loaded or created
            // script state.
            _modifyMode = false;

            if (BtnCreate != null) BtnCreate.IsEnabled = true;
            if (BtnModify != null) BtnModify.IsEnabled = true;

            if (LblTemplateFolder != null) LblTemplateFolder.Text = "PSADT Template Folder";

            SetModifyFieldsDisabled(false);

            // Clearing the created script path and the dirty flag together keeps the unsaved
            // marker, which is hidden just below, consistent with having no script.
            _createdScriptPath = null;
            _scriptDirty = false;

            // IsReadOnly is lifted only for the Clear and then set to true, so the script box
            // always ends up read-only whatever its state was before.
            if (TxtScript != null) { TxtScript.IsReadOnly = false; TxtScript.Clear(); TxtScript.IsReadOnly = true; }
            if (TxtScriptDirty != null) TxtScriptDirty.Visibility = Visibility.Collapsed;
            // With the script text cleared, the no-script panel is shown and the file name is
            // reset to the default script name.
            if (PanelNoScript != null) PanelNoScript.Visibility = Visibility.Visible;
            if (TxtScriptFileName != null) TxtScriptFileName.Text = "Invoke-AppDeployToolkit.ps1";

            SetScriptTabEnabled(false);

            // Info saving is disabled, along with the script tab, until a script is available
            // again.
            if (BtnInfoSave != null) BtnInfoSave.IsEnabled = false;

            ActivateTab(false);
        }

        // ── Disable / enable modify-mode fields ───────────────────────────────

        private void SetModifyFieldsDisabled(bool disabled)
        {
            // The parameter is inverted: true disables the three path boxes and their three browse
            // buttons, and false re-enables all six.
            bool enabled = !disabled;

            if (TxtSourcePath != null) TxtSourcePath.IsEnabled = enabled;
            if (BtnBrowseSource != null) BtnBrowseSource.IsEnabled = enabled;
            if (TxtMainFile != null) TxtMainFile.IsEnabled = enabled;
            if (BtnBrowseMainFile != null) BtnBrowseMainFile.IsEnabled = enabled;
            if (TxtOutputPath != null) TxtOutputPath.IsEnabled = enabled;
            if (BtnBrowseOutput != null) BtnBrowseOutput.IsEnabled = enabled;
        }
    }
}
