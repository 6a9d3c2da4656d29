/*
 * Builds the page's new-style dialogs entirely in code, with no markup. A window from
 * DialogHelpers gets a dark title bar and a two-column body grid. Label and value boxes, spacers,
 * icons and a single-row button bar are then appended row by row into that body. The brushes and
 * button style that BuildNewDialogShell returns as a tuple are handed on to every row helper.
 * Calls must run in order: create the window, build the shell, append rows with indexes that match
 * the rows already defined, then show the window modally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;
using Button  = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// BuildNewDialogShell casts this window's Content straight to a Border, so the window
        /// returned here has to carry a Border as its content.
        /// </summary>
        private Window BuildNewDialog(string title) => DialogHelpers.BuildNewDialog(this, title);

        // ═══════════════════════════════════════════════════════════════════
        // NEW-STYLE DIALOG SHELL BUILDER
        // Returns (content, bodyGrid, boxBg, boxBdr, lblFg, valFg, secBtn)
        // ═══════════════════════════════════════════════════════════════════
        private (Grid content, Grid bodyGrid, Brush boxBg, Brush boxBdr, Brush lblFg, Brush valFg, Style secBtn)
            BuildNewDialogShell(Window win, string titleText)
        {
            // TryFindResource yields null when the key is missing, and `as Brush` yields null when
            // the resource is some other type, so either case falls back to the fixed brush.
            var borderMain  = Application.Current.TryFindResource("BorderMainBrush")  as Brush ?? Brushes.LightGray;
            var accentFg    = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
            var txtPrimary  = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            var txtSecond   = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var accentHdr   = Brushes.White;     // title bar text on dark background → white
            var subHdrFg    = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)); // 80% white

            // Throws InvalidCastException if the content is not a Border; assigning Child below
            // replaces whatever the border held before.
            var outerBorder = (Border)win.Content;
            var content = new Grid();
            // Row 0 holds the title bar and row 1 holds the body; both size to their content, so
            // the dialog's height follows what gets added to the body.
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerBorder.Child = content;

            // ── Title bar ──────────────────────────────────────────────────
            var titleBar = new Border
            {
                Background      = accentFg,
                BorderBrush     = borderMain,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(16, 6, 12, 6),
            };
            // DragMove must be called while the left button is down, which holds inside this
            // handler, so dragging the title bar moves the whole window.
            titleBar.MouseLeftButtonDown += (_, _) => win.DragMove();
            Grid.SetRow(titleBar, 0);

            // Icon and close button take only their own width, and the star column between them
            // pushes the close button to the right edge.
            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleIco = new TextBlock { Text = "📦", FontSize = 14,
                Foreground = accentHdr, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0) };
            var titleTxt = new TextBlock { Text = titleText, FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = accentHdr, VerticalAlignment = VerticalAlignment.Center };
            var titleCls = new Button
            {
                Content = "✕", FontSize = 11,
                Foreground = subHdrFg,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 2, 6, 2),
            };
            // Closing here runs no button callback, so a caller's result keeps whatever default it
            // started with.
            titleCls.Click += (_, _) => win.Close();

            Grid.SetColumn(titleIco, 0); Grid.SetColumn(titleTxt, 1); Grid.SetColumn(titleCls, 2);
            titleGrid.Children.Add(titleIco);
            titleGrid.Children.Add(titleTxt);
            titleGrid.Children.Add(titleCls);
            titleBar.Child = titleGrid;
            content.Children.Add(titleBar);

            // ── Body: 2-column grid ────────────────────────────────────────
            var bodyGrid = new Grid
            {
                Margin     = new Thickness(8, 8, 8, 8),
                Background = Brushes.Transparent,
            };
            // Column 0 is a fixed 72 px for labels or icons, and column 1 stretches for the value
            // boxes and buttons.
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(bodyGrid, 1);
            content.Children.Add(bodyGrid);

            // Light panel colours
            var boxBg  = Application.Current.TryFindResource("WindowBgBrush")     as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            // Same resource key as borderMain above, but with its own fallback colour when the key
            // is missing.
            var boxBdr = Application.Current.TryFindResource("BorderMainBrush")   as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0xDD, 0xDF, 0xEA));
            var lblFg  = Application.Current.TryFindResource("TextPrimaryBrush")  as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x2E));
            var valFg  = Application.Current.TryFindResource("TextPrimaryBrush")  as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x2E));  // dark text on white
            // Null when the style is missing; buttons given a null Style fall back to the default
            // WPF button look.
            var secBtn = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

            return (content, bodyGrid, boxBg, boxBdr, lblFg, valFg, secBtn);
        }

        // ── Helpers shared by all dialogs ─────────────────────────────────
        private static void NdAddRow(Grid g, int row, string label, string value,
            Brush lblFg, Brush boxBg, Brush boxBdr, Brush valFg, bool isMono = true, bool bold = false, bool wrap = true)
        {
            // Each call appends exactly one row definition, whatever row is passed. Callers must
            // therefore pass the index the new row receives: the first call on an empty grid
            // passes 0, the next 1, and so on.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center };
            var box = new Border { Background = boxBg, BorderBrush = boxBdr,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6) };
            // With the defaults, the value is shown in Consolas and wraps; pass isMono false to
            // get Segoe UI instead.
            box.Child = new TextBlock { Text = value, FontSize = 11,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = valFg,
                FontFamily = new FontFamily(isMono ? "Consolas" : "Segoe UI") };
            Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
            Grid.SetRow(box, row); Grid.SetColumn(box, 1);
            g.Children.Add(lbl); g.Children.Add(box);
        }

        private static void NdAddSpacer(Grid g, int row, double h = 8)
        {
            // The spacer is an empty row of h pixels, 8 by default. It still takes up the next row
            // index, so callers advance their counter past it.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h) });
        }

        // For question dialogs: add icon on its own row
        private static void NdAddIconRow(Grid g, int row, string icon)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var iconTxt = new TextBlock { Text = icon, FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4) };
            // Column 1 lines the icon up with the value boxes rather than the label column.
            Grid.SetRow(iconTxt, row); Grid.SetColumn(iconTxt, 1);
            g.Children.Add(iconTxt);
        }

        // Action buttons in a single row
        private static UniformGrid NdMakeButtons(Style sec, params (string label, Action click)[] buttons)
        {
            // find primary index
            int primaryIdx = 0;
            // The first label containing '✔' becomes the primary button; with none, button 0 does.
            // For example ("✔ Yes", "✕ No") gives 0 and ("Cancel", "✔ Continue") gives 1.
            for (int i = 0; i < buttons.Length; i++)
                if (buttons[i].label.IndexOf('✔') >= 0) { primaryIdx = i; break; }

            // One row with one column per button gives every button the same width.
            var ug = new UniformGrid { Rows = 1, Columns = buttons.Length };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Inner edges get 4 px each, so neighbours sit 8 px apart while the outer edges
                // stay flush. A single button counts as i == 0 and gets only the right margin.
                var m = i == 0 ? new Thickness(0,0,4,0)
                      : i == buttons.Length-1 ? new Thickness(4,0,0,0)
                      : new Thickness(4,0,4,0);
                var btn = new Button { Content = buttons[i].label, Style = sec,
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Height = 28, Padding = new Thickness(6,0,6,0), Margin = m };
                if (i == primaryIdx) NdApplyPrimaryLook(btn);
                // Copied into a local so each handler keeps its own delegate. A lambda reading
                // buttons[i] would see i equal to buttons.Length by click time and throw.
                var cb = buttons[i].click;
                btn.Click += (_, _) => cb();
                ug.Children.Add(btn);
            }
            return ug;
        }

        // Blue primary fill button for Yes/Continue — uses DlgBtn blue colours
        internal static void NdApplyPrimaryLook(Button b)
        {
            // Missing keys fall back to a fixed blue, and the border falls back to the background
            // brush.
            var blueBg     = Application.Current.TryFindResource("DlgBtnBlueBgBrush")     as Brush
                             ?? new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5));
            var blueFg     = Application.Current.TryFindResource("DlgBtnBlueFgBrush")     as Brush
                             ?? Brushes.White;
            var blueBdr    = Application.Current.TryFindResource("DlgBtnBlueBorderBrush") as Brush
                             ?? blueBg;

            b.Background      = blueBg;
            b.Foreground      = blueFg;
            b.BorderBrush     = blueBdr;
            b.BorderThickness = new Thickness(1);
            b.Cursor          = System.Windows.Input.Cursors.Hand;

            // This template replaces any template the style supplied. Its Border takes the brushes
            // as fixed values rather than template bindings, so later changes to b.Background do
            // not show.
            var tpl = new ControlTemplate(typeof(Button));
            var brd = new FrameworkElementFactory(typeof(Border));
            brd.SetValue(Border.BackgroundProperty,      blueBg);
            brd.SetValue(Border.BorderBrushProperty,     blueBdr);
            brd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            brd.SetValue(Border.CornerRadiusProperty,    new CornerRadius(6));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.MarginProperty,              new Thickness(12,0,12,0));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
            brd.AppendChild(cp);
            tpl.VisualTree = brd;
            // Hovering dims the whole button to 0.85 opacity.
            var trig = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trig.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            tpl.Triggers.Add(trig);
            b.Template = tpl;
        }

        /// <summary>
        /// Builds a fresh TextBlock on every call, because a WPF element can only have one visual
        /// parent.
        /// </summary>
        internal static TextBlock NdDecisionIcon() => new TextBlock
        {
            Text = "❓", FontSize = 22,
            Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment   = VerticalAlignment.Center,
        };

        // ── ShowSearchWrapDialog — new style ─────────────────────────────
        private bool ShowSearchWrapDialog(string message)
        {
            // Stays false unless Yes runs, which covers No and the title bar's close button.
            bool result = false;
            var win = BuildNewDialog("Create Package - Search");
            // Setting MaxWidth to the same value pins the width, so long messages wrap inside the
            // Status box instead of widening the dialog.
            win.Width = win.MaxWidth = 360;
            var (content, bodyGrid, boxBg, boxBdr, lblFg, valFg, secBtn) =
                BuildNewDialogShell(win, "Create Package - Search");

            int row = 0;
            // Passing false for isMono shows the message in Segoe UI; it takes row 0 and the
            // spacer takes row 1.
            NdAddRow(bodyGrid, row++, "Status", message, lblFg, boxBg, boxBdr, valFg, false);
            NdAddSpacer(bodyGrid, row++);
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = NdDecisionIcon();
            Grid.SetRow(decIcon, row); Grid.SetColumn(decIcon, 0);
            bodyGrid.Children.Add(decIcon);
            // row is not advanced after the icon, so the button bar shares row 2 with it, sitting
            // in column 1. This extra Auto row holds nothing and takes no height.
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The null-forgiving operator only quiets the compiler; a null style still reaches the
            // buttons and leaves them with the default look.
            var btnBar = NdMakeButtons(secBtn!,
                ("✔ Yes", () => { result = true;  win.Close(); }),
                ("✕ No",  () => { result = false; win.Close(); }));
            Grid.SetRow(btnBar, row); Grid.SetColumn(btnBar, 1);
            bodyGrid.Children.Add(btnBar);

            // ShowDialog blocks until the window closes, and each button sets result before
            // calling Close, so the value read here is final.
            win.ShowDialog();
            return result;
        }
    }
}
