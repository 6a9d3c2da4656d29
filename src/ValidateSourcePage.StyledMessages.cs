/*
 * Builds the borderless, themed modal dialogs the source-validation page shows: a Yes/No search
 * prompt and a single-OK message box. Colors come from application resources looked up on every
 * call, each with a hard-coded fallback, so the dialogs still render when a theme key is missing.
 * SvApplyPrimaryLook restyles a button with a rounded template and a hover fade, and
 * SvDecisionIcon supplies the question-mark glyph placed to the left of the buttons in both
 * dialogs. Each dialog method blocks in ShowDialog until the window closes.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Text.Json;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : Page
    {
        /// <summary>
        /// The template copies the brushes as fixed values instead of binding to the button's
        /// properties, so changing b.Background or b.Padding after this call does not change what
        /// is drawn.
        /// </summary>
        private static void SvApplyPrimaryLook(Button b)
        {
            var bg  = Application.Current.TryFindResource("DlgBtnBlueBgBrush")   as Brush
                      ?? new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5));
            var fg  = Application.Current.TryFindResource("DlgBtnBlueFgBrush")   as Brush
                      ?? Brushes.White;
            // A missing border key falls back to the background brush, so the outline blends into
            // the fill.
            var bdr = Application.Current.TryFindResource("DlgBtnBlueBorderBrush") as Brush ?? bg;

            // These properties are set for anything that reads them from the button; the visuals
            // come from the template built below.
            b.Background      = bg;
            b.Foreground      = fg;
            b.BorderBrush     = bdr;
            b.BorderThickness = new Thickness(1);
            b.Cursor          = Cursors.Hand;

            var t  = new ControlTemplate(typeof(Button));
            var fb = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            fb.SetValue(System.Windows.Controls.Border.BackgroundProperty,      bg);
            fb.SetValue(System.Windows.Controls.Border.BorderBrushProperty,     bdr);
            fb.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            fb.SetValue(System.Windows.Controls.Border.CornerRadiusProperty,    new CornerRadius(6));
            var fc = new FrameworkElementFactory(typeof(ContentPresenter));
            // The button's own Padding is ignored by this template: okBtn asks for 16 on each side
            // but gets this fixed 12.
            fc.SetValue(FrameworkElement.MarginProperty,          new Thickness(12, 0, 12, 0));
            fc.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fc.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
            fb.AppendChild(fc);
            t.VisualTree = fb;
            // A trigger setter with no TargetName applies to the templated Button itself, so the
            // whole button fades to 0.85 opacity on hover.
            var trig = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trig.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            t.Triggers.Add(trig);
            b.Template = t;
        }

        /// <summary>
        /// Returns a new TextBlock on each call because a WPF element can have only one parent, and
        /// each dialog needs its own instance.
        /// </summary>
        private static TextBlock SvDecisionIcon()
            => new TextBlock
            {
                Text = "❓", FontSize = 22,
                Foreground        = new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center
            };

        /// <summary>
        /// Returns true only when Yes is clicked; No, or closing the window any other way, leaves
        /// the result false.
        /// </summary>
        private bool SvShowSearchWrapDialog(string message)
        {
            // Captured by the button lambdas below and read after ShowDialog returns.
            bool result = false;
            var win = SvBuildDialog("Source Validation - Search");
            // Setting both Width and MaxWidth to 360 pins the dialog's width.
            win.Width = 360; win.MaxWidth = 360;
            var (_, body, boxBg, boxBdr, lblFg, valFg, btnStyle) = SvBuildDialogShell(win, "Source Validation - Search", "🔬");
            // Each helper call takes rowIdx++, so the status row gets 0, the spacer gets 1, and
            // the icon and buttons share the next index.
            int rowIdx = 0;
            SvAddRow(body, rowIdx++, "Status", message, lblFg, boxBg, boxBdr, valFg, false, false, 0, false);
            SvAddSpacer(body, rowIdx++, 8);
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var dIcon = SvDecisionIcon();
            // The icon and the button grid use the same row, in columns 0 and 1.
            Grid.SetRow(dIcon, rowIdx); Grid.SetColumn(dIcon, 0);
            body.Children.Add(dIcon);
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var btnGrid = SvMakeButtons(btnStyle, ("✔ Yes", () => { result = true; win.Close(); }),
                                                    ("✕ No",  () => { result = false; win.Close(); }));
            Grid.SetRow(btnGrid, rowIdx); Grid.SetColumn(btnGrid, 1);
            body.Children.Add(btnGrid);
            // Blocks until a button handler closes the window.
            win.ShowDialog();
            return result;
        }

        private void VsStyledMessage(Window owner, string title, string message, string icon)
        {
            // Dispatcher.Invoke is synchronous, so a background caller waits until the user
            // dismisses the dialog; the return stops the dialog from being built twice.
            if (!Dispatcher.CheckAccess())
            { Dispatcher.Invoke(() => VsStyledMessage(owner, title, message, icon)); return; }
            var winBg      = Application.Current.TryFindResource("WindowBgBrush")   as Brush ?? Brushes.White;
            var dlgBorder  = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.LightGray;
            var bodyBg     = Application.Current.TryFindResource("InputBgBrush")    as Brush ?? new SolidColorBrush(Color.FromRgb(0xF0,0xF1,0xF8));
            // Uses the same resource key as dlgBorder, but with a different fallback color.
            var bodyBorder = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xDD,0xDF,0xEA));
            var txtFg      = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            // May be null; any template it sets is replaced later by SvApplyPrimaryLook.
            var okStyle    = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;
            // The header color is fixed and does not follow the theme.
            var headerBg   = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
            // WindowStyle.None with AllowsTransparency and a transparent background removes the
            // system chrome so the rounded, shadowed border forms the visible frame. WPF requires
            // WindowStyle.None when AllowsTransparency is true. A null owner falls back to the
            // window that hosts this page.
            var win = new Window
            {
                Width                 = 420,
                SizeToContent         = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner                 = owner ?? Window.GetWindow(this),
                ResizeMode            = ResizeMode.NoResize,
                WindowStyle           = WindowStyle.None,
                AllowsTransparency    = true,
                Background            = Brushes.Transparent,
                FontFamily            = new FontFamily("Segoe UI"),
                ShowInTaskbar = false
            };
            var border = new System.Windows.Controls.Border
            {
                Background          = winBg,
                BorderBrush         = dlgBorder,
                BorderThickness     = new Thickness(1),
                CornerRadius        = new CornerRadius(10),
                Effect              = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18,
                    Color = System.Windows.Media.Colors.Black
                }
            };
            win.Content = border;
            var shell = new Grid();
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            border.Child = shell;
            var header = new System.Windows.Controls.Border
            {
                Background      = headerBg,
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(16, 6, 12, 6)
            };
            // With no title bar, dragging the header is the only way to move the window.
            header.MouseLeftButtonDown += (_, __) => win.DragMove();
            Grid.SetRow(header, 0);
            var hGrid = new Grid();
            // Three columns: icon, title taking the remaining width, and the close button.
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var emojiIcon = new TextBlock
            {
                Text = icon, FontSize = 13,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var titleTxt = new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
            };
            var closeBtn = new System.Windows.Controls.Button
            {
                Content = "✕", FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 2, 6, 2)
            };
            // Closing from the header behaves the same as OK; this dialog returns no result.
            closeBtn.Click += (_, __) => win.Close();
            Grid.SetColumn(emojiIcon, 0);
            Grid.SetColumn(titleTxt, 1);
            Grid.SetColumn(closeBtn, 2);
            hGrid.Children.Add(emojiIcon);
            hGrid.Children.Add(titleTxt);
            hGrid.Children.Add(closeBtn);
            header.Child = hGrid;
            shell.Children.Add(header);
            var body = new System.Windows.Controls.Border
            {
                Background      = bodyBg,
                BorderBrush     = bodyBorder,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(12, 10, 12, 10),
                Margin          = new Thickness(16, 14, 16, 6)
            };
            // The text wraps at the fixed 420 width, and SizeToContent.Height grows the window to
            // fit long messages.
            body.Child = new TextBlock
            {
                Text = message, FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = txtFg
            };
            Grid.SetRow(body, 1);
            shell.Children.Add(body);
            // The icon sits in the auto column, and the OK button is right-aligned in the star
            // column.
            var btnWrap = new Grid { Margin = new Thickness(16, 2, 16, 14) };
            btnWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(btnWrap, 2);
            var vsIcon = SvDecisionIcon();
            Grid.SetColumn(vsIcon, 0);
            btnWrap.Children.Add(vsIcon);
            var rightStack = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center
            };
            Grid.SetColumn(rightStack, 1);
            // IsDefault makes Enter activate OK.
            var okBtn = new System.Windows.Controls.Button
            {
                Content             = "✔  OK",
                Style               = okStyle,
                Height              = 30,
                Padding             = new Thickness(16, 0, 16, 0),
                VerticalAlignment   = VerticalAlignment.Center,
                IsDefault           = true
            };
            // Runs after Style is set, so its template takes precedence over one from okStyle.
            SvApplyPrimaryLook(okBtn);
            okBtn.Click += (_, __) => win.Close();
            rightStack.Children.Add(okBtn);
            btnWrap.Children.Add(rightStack);
            shell.Children.Add(btnWrap);
            // Blocks until OK, the close glyph, or Enter closes the window.
            win.ShowDialog();
        }
    }
}
