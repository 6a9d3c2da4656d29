/*
 * Builds this page's in-app modal dialogs in code instead of XAML. SvBuildDialog makes a
 * borderless, transparent, owned window whose content is a rounded, shadowed Border.
 * SvBuildDialogShell must run next: it casts that Border back out and fills it with a draggable
 * title bar and a two-column content grid. Callers lay content into that grid row by row, finish
 * with a button strip from SvMakeButtons, and block on ShowDialog; SvShowMessage and SvConfirm
 * follow this sequence. The rounded TextBox, icon button and ComboBox helpers build styled inputs
 * the same way.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SwiftPack.Views;

public partial class ValidateSourcePage : Page
{
    // ── In-app modal dialog: custom chrome window with SwiftPack icon ─────
    private Window SvBuildDialog(string title)
    {
        // The accent background comes from the NavBarBgBrush resource when present.
        // TryFindResource returns null when the resource is missing, and the `as` cast yields null
        // for a non-Brush value, so both cases fall back to a fixed light colour.
        var accentBrush = Application.Current.TryFindResource("NavBarBgBrush") as Brush
                          ?? new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xF5));
        var borderBrush = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
        // WindowStyle.None removes the system chrome, and AllowsTransparency with a transparent
        // background lets the Border's rounded corners and shadow show instead of a square frame.
        // SizeToContent.Height lets the rows set the height while the width stays pinned at 460.
        var win = new Window {
            Title              = title,
            Width              = 460, MaxWidth = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner              = Window.GetWindow(this),
            ResizeMode         = ResizeMode.NoResize,
            WindowStyle        = WindowStyle.None,
            AllowsTransparency = true,
            Background         = Brushes.Transparent,
            FontFamily         = new FontFamily("Segoe UI"),
            ShowInTaskbar      = false,
        };
        var shell = new Border {
            Background      = accentBrush,
            BorderBrush     = borderBrush,
            BorderThickness = new Thickness(1.5),
            CornerRadius    = new CornerRadius(10),
            Effect          = new System.Windows.Media.Effects.DropShadowEffect
                              { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35, Color = Colors.Black },
        };
        // The Border becomes the window's content; SvBuildDialogShell depends on this and casts
        // win.Content back to Border.
        win.Content = shell;
        // On close, focus is handed back to the owner window; any exception from Activate is
        // swallowed so closing never throws from here.
        win.Closed += (_, _) => { try { win.Owner?.Activate(); } catch { } };
        return win;
    }

    // Builds title bar + root grid; returns (root, contentPanel, boxBg, boxBdr, labelFg, valFg, sec)
    private (Grid root, Grid cp, Brush boxBg, Brush boxBdr, Brush lblFg, Brush valFg, Style sec)
        SvBuildDialogShell(Window win, string titleText, string titleIcon = "📦")
    {
        var borderBrush  = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
        var titleFg      = Brushes.White;
        var titleBtnFg   = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));

        // Precondition: win must come from SvBuildDialog, or this cast throws. Assigning
        // shell.Child below replaces whatever the Border held.
        var shell = (Border)win.Content;            // reuse the Border from BuildDialog

        // ── Root grid: 0=titlebar  1=content ──
        var root = new Grid();
        // Both rows are Auto, so the title bar and content stack at their natural heights and the
        // window's SizeToContent adds them up.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.Child = root;

        // ── Title bar ──
        var titleBar = new Border {
            Background      = borderBrush,
            BorderBrush     = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.LightGray,
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius    = new CornerRadius(10, 10, 0, 0),
            Padding         = new Thickness(16, 6, 12, 6),
        };
        // With no system title bar, a left-button press on the custom bar calls DragMove, so the
        // borderless window can still be moved.
        titleBar.MouseLeftButtonDown += (_, _) => win.DragMove();
        Grid.SetRow(titleBar, 0);

        // The icon and close button size to their content, and the title takes the width left
        // between them.
        var tbGrid = new Grid();
        tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tbIconTb = new TextBlock {
            Text = titleIcon, FontSize = 14, Foreground = titleFg,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        };
        var tbTitleTb = new TextBlock {
            Text = titleText, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = titleFg, VerticalAlignment = VerticalAlignment.Center
        };
        var tbClose = new Button {
            Content    = "✕", FontSize = 11, Foreground = titleBtnFg,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor     = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Padding    = new Thickness(6, 2, 6, 2)
        };
        // The ✕ button closes the window directly; SvConfirm relies on this leaving its result at
        // false.
        tbClose.Click += (_, _) => win.Close();
        Grid.SetColumn(tbIconTb, 0); Grid.SetColumn(tbTitleTb, 1); Grid.SetColumn(tbClose, 2);
        tbGrid.Children.Add(tbIconTb); tbGrid.Children.Add(tbTitleTb); tbGrid.Children.Add(tbClose);
        titleBar.Child = tbGrid;
        root.Children.Add(titleBar);

        // ── Content grid (2-col) ──
        var cp = new Grid {
            Margin                   = new Thickness(8),
            Background               = Brushes.Transparent
        };
        // Column 0 is a fixed 80 px label column and column 1 takes the rest. Rows added by
        // SvAddRow rely on this two-column layout.
        cp.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        cp.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(cp, 1);
        root.Children.Add(cp);

        // These brushes are handed back for value boxes and text, each resolved from an
        // application resource with a fixed fallback colour.
        var winBg  = Application.Current.TryFindResource("WindowBgBrush")  as Brush
                     ?? new SolidColorBrush(Color.FromRgb(0xFF,0xFF,0xFF));
        var bdrMain= Application.Current.TryFindResource("BorderMainBrush") as Brush
                     ?? new SolidColorBrush(Color.FromRgb(0xDD,0xDF,0xEA));
        var txtPri = Application.Current.TryFindResource("TextPrimaryBrush")  as Brush
                     ?? new SolidColorBrush(Color.FromRgb(0x1A,0x1D,0x2E));
        // The label and value foregrounds resolve from the same TextPrimaryBrush resource with the
        // same fallback, so they look alike unless SvAddRow's isOk replaces the value brush.
        var valFg  = Application.Current.TryFindResource("TextPrimaryBrush")  as Brush
                     ?? new SolidColorBrush(Color.FromRgb(0x1A,0x1D,0x2E));
        // The secondary button style may be absent, leaving sec null; the null-forgiving operator
        // on return only silences the compiler.
        var sec    = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

        // root is returned as well, but both dialogs below discard it and work only with cp.
        return (root, cp, winBg, bdrMain, txtPri, valFg, sec!);
    }

    /// <summary>
    /// Adds one labelled value row, with the caption in column 0 and a bordered value box in column
    /// 1. Each call appends one Auto row at the end of g, so row must equal g.RowDefinitions.Count
    /// before the call or the pair lands in another row. Example: on a grid that already has two
    /// rows, pass 2.
    /// </summary>
    private static void SvAddRow(Grid g, int row,
                                    string label, string value,
                                    Brush lblFg, Brush boxBg, Brush boxBdr, Brush valFg,
                                    bool mono = true, bool wrap = false, double maxHeight = 0,
                                    bool selectable = false, bool isOk = false)
    {
        // A success row (isOk) shows its value in green.
        if (isOk) valFg = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var lbl = new TextBlock {
            Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = lblFg, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var box = new Border {
            Background = boxBg, BorderBrush = boxBdr,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6)
        };

        // selectable picks a read-only TextBox, so the user can select and copy the value;
        // otherwise a plain TextBlock is used. Both wrap their text, and mono chooses Consolas
        // over Segoe UI.
        FrameworkElement inner;
        if (selectable) {
            // Read-only TextBox — mouse selectable, no interference with parent MouseDown handlers
            var tb = new TextBox {
                Text = value, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = valFg, FontFamily = new FontFamily(mono ? "Consolas" : "Segoe UI"),
                IsReadOnly = true, IsReadOnlyCaretVisible = false, AcceptsReturn = true,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                VerticalScrollBarVisibility   = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            inner = tb;
        } else {
            inner = new TextBlock {
                Text = value, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = valFg, FontFamily = new FontFamily(mono ? "Consolas" : "Segoe UI")
            };
        }

        // A ScrollViewer caps the box only when wrap is set and maxHeight is positive. wrap with
        // the default maxHeight of 0, or maxHeight without wrap, lets the box grow with its text.
        // Horizontal scrolling is disabled so the text keeps wrapping to the column width.
        if (wrap && maxHeight > 0) {
            var sv = new ScrollViewer {
                MaxHeight                    = maxHeight,
                VerticalScrollBarVisibility  = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility= ScrollBarVisibility.Disabled,
                Content                      = inner
            };
            box.Child = sv;
        } else {
            box.Child = inner;
        }
        Grid.SetRow(lbl, row);  Grid.SetColumn(lbl, 0);
        Grid.SetRow(box, row);  Grid.SetColumn(box, 1);
        g.Children.Add(lbl);    g.Children.Add(box);
    }

    // ── Custom in-app message dialog ──────────────────────────────────────
    private void SvShowMessage(string title, string message, string icon = "⚠️")
    {
        // The window comes first, then the shell, because the shell reuses the window's Border.
        var dlg = SvBuildDialog(title);
        var (_, cp, boxBg, boxBdr, lblFg, valFg, sec) = SvBuildDialogShell(dlg, title, icon);
        // r tracks the next row index: the message goes at 0, a 4 px spacer at 1, and the buttons
        // at 2.
        int r = 0;
        cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var msgBorder = new Border {
            Background = boxBg, BorderBrush = boxBdr,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8)
        };
        msgBorder.Child = new TextBlock {
            Text = message, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Foreground = valFg, FontFamily = new FontFamily("Segoe UI")
        };
        // Spanning both columns lets the message use the full width instead of only the value
        // column beside the 80 px label column.
        Grid.SetRow(msgBorder, r); Grid.SetColumn(msgBorder, 0); Grid.SetColumnSpan(msgBorder, 2);
        cp.Children.Add(msgBorder); r++;
        SvAddSpacer(cp, r++, 4);
        cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The decision icon sits in the label column, to the left of the buttons.
        var decIcon = SvDecisionIcon();
        Grid.SetRow(decIcon, r); Grid.SetColumn(decIcon, 0); cp.Children.Add(decIcon);
        // The single ✔ OK button is also the primary one, since it is the only button.
        var btns = SvMakeButtons(sec, ("✔ OK", () => dlg.Close()));
        Grid.SetRow(btns, r); Grid.SetColumn(btns, 1); cp.Children.Add(btns);
        // ShowDialog blocks until the dialog closes, so this method returns only after the user
        // dismisses it.
        dlg.ShowDialog();
    }

    // ── Confirm dialog: returns true = Continue, false = Cancel/Close ────
    private bool SvConfirm(string title, string message,
                           string continueLabel = "✔ Continue",
                           string cancelLabel   = "✖ Cancel",
                           string icon           = "⚠️")
    {
        // result starts false, so any close path other than the continue button, including ✕ in
        // the title bar, reports Cancel.
        bool result = false;
        var dlg = SvBuildDialog(title);
        var (_, cp, boxBg, boxBdr, lblFg, valFg, sec) = SvBuildDialogShell(dlg, title, icon);
        int r = 0;
        cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var msgBorder = new Border {
            Background = boxBg, BorderBrush = boxBdr,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8)
        };
        msgBorder.Child = new TextBlock {
            Text = message, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Foreground = valFg, FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetRow(msgBorder, r); Grid.SetColumn(msgBorder, 0); Grid.SetColumnSpan(msgBorder, 2);
        cp.Children.Add(msgBorder); r++;
        SvAddSpacer(cp, r++, 4);
        cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var decIcon = SvDecisionIcon();
        Grid.SetRow(decIcon, r); Grid.SetColumn(decIcon, 0); cp.Children.Add(decIcon);
        // Cancel is listed first, so it sits on the left. With the default labels the primary look
        // goes to Continue because only it holds ✔. If neither custom label holds ✔, the primary
        // look falls to Cancel at index 0.
        var btns = SvMakeButtons(sec,
            (cancelLabel,   () => { result = false; dlg.Close(); }),
            (continueLabel, () => { result = true;  dlg.Close(); }));
        Grid.SetRow(btns, r); Grid.SetColumn(btns, 1); cp.Children.Add(btns);
        // result is read after ShowDialog returns, once a button handler or the ✕ button has
        // closed the window.
        dlg.ShowDialog();
        return result;
    }

    /// <summary>
    /// Adds a fixed-height empty row as vertical spacing. The row is appended at the end of g, so
    /// callers must advance their own counter past it, as SvShowMessage does with r++.
    /// </summary>
    private static void SvAddSpacer(Grid g, int row, double h = 8)
    {
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h) });
    }

    // Caption in column 0 of an existing row; the caller adds the row with its input.
    private static void SvAddLabel(Grid g, int row, string text, Brush fg, double top)
    {
        // top sets the caption's top margin, so callers can line it up with the input beside it.
        // No row definition is added here.
        var lbl = new TextBlock {
            Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = fg, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, top, 0, 0)
        };
        Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
        g.Children.Add(lbl);
    }

    // ── Rounded TextBox with borders ──
    private static TextBox SvRoundedTextBox()
    {
        // The background and border set here reach the screen through the template bindings below.
        var tb = new TextBox {
            FontSize      = 12,
            BorderThickness = new Thickness(1),
            Padding       = new Thickness(8, 5, 8, 5),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background    = Brushes.White,
            BorderBrush   = new SolidColorBrush(Color.FromRgb(0xC2, 0xC6, 0xD6)),
        };
        // We use ControlTemplate for rounded corners on TextBox
        var ct = new System.Windows.Controls.ControlTemplate(typeof(TextBox));
        // The replacement template's Border binds Background, BorderBrush and BorderThickness to
        // the TextBox itself, so changing those properties later still restyles the box. Only the
        // 6 px corner radius is fixed.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty,    new System.Windows.Data.Binding("Background")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.BorderBrushProperty,   new System.Windows.Data.Binding("BorderBrush")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // TextBox hosts its editable text in the template element named PART_ContentHost; without
        // that name the box would show no text.
        var presenter = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        presenter.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(presenter);
        ct.VisualTree = bd;
        tb.Template = ct;
        return tb;
    }

    // ── Rounded icon Button ───────────────────────────────────────────────
    private static System.Windows.Controls.Button SvRoundedIconButton(string glyph, string tip)
    {
        // The fixed 32×30 size fits one glyph, and the 4 px left margin spaces the button from
        // whatever sits to its left.
        var btn = new System.Windows.Controls.Button {
            Content     = glyph,
            FontSize    = 13,
            Width       = 32, Height = 30,
            Margin      = new Thickness(4, 0, 0, 0),
            ToolTip     = tip,
            Cursor      = Cursors.Hand,
            Background  = new SolidColorBrush(Color.FromRgb(0xF0, 0xF1, 0xF7)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xC2, 0xC6, 0xD6)),
            BorderThickness = new Thickness(1),
        };
        // Rounded button chrome via ControlTemplate
        var ct = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        // These are the same pass-through bindings as the TextBox template. The template has no
        // triggers, so the button's look comes only from the bound properties.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty,    new System.Windows.Data.Binding("Background")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.BorderBrushProperty,   new System.Windows.Data.Binding("BorderBrush")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // A ContentPresenter centred in the Border renders the glyph set as Content.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
        bd.AppendChild(presenter);
        ct.VisualTree = bd;
        btn.Template = ct;
        return btn;
    }

    // ── Rounded ComboBox wrapped in a Border ──────────────────────────────
    private static (Border wrap, ComboBox cb) SvRoundedComboBox()
    {
        // The ComboBox's own border is removed and its background made transparent, so the
        // wrapping Border supplies the white fill and the rounded outline.
        var cb = new ComboBox {
            FontSize      = 12,
            Height        = 28,
            BorderThickness = new Thickness(0),
            Background    = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // cb already has wrap as its parent, so callers must place wrap in the layout and use cb
        // only for items and selection. Adding cb anywhere else would throw, because an element
        // can have only one parent.
        var wrap = new Border {
            Background      = Brushes.White,
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xC2, 0xC6, 0xD6)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(2, 0, 2, 0),
            Child           = cb,
        };
        return (wrap, cb);
    }

    // ── Button row ─────────────────────────────────────────────────────────
    // The first button whose label holds '✔' (else the first button) gets the primary look
    private static System.Windows.Controls.Primitives.UniformGrid SvMakeButtons(
        Style sec, params (string label, Action action)[] buttons)
    {
        // Scans for the first label containing ✔ using an ordinal comparison; if none does,
        // primaryIdx stays 0. Example: ("✖ Cancel", "✔ Continue") gives 1.
        int primaryIdx = 0;
        for (int i = 0; i < buttons.Length; i++)
            if (buttons[i].label.IndexOf('✔', StringComparison.Ordinal) >= 0) { primaryIdx = i; break; }

        // One row with one column per button gives every button the same width.
        var grid = new System.Windows.Controls.Primitives.UniformGrid {
            Rows    = 1,
            Columns = buttons.Length
        };
        for (int i = 0; i < buttons.Length; i++)
        {
            // The margins leave an 8 px gap between neighbours. The first button gets 4 on its
            // right, the last 4 on its left, and the middle ones 4 on both sides; a lone button
            // takes the first case.
            var btn = new System.Windows.Controls.Button {
                Content    = buttons[i].label,
                Style      = sec,
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Height     = 28,
                Padding    = new Thickness(6, 0, 6, 0),
                Margin     = i == 0 ? new Thickness(0, 0, 4, 0) :
                             i == buttons.Length - 1 ? new Thickness(4, 0, 0, 0) :
                             new Thickness(4, 0, 4, 0)
            };
            // Only the chosen button gets the primary treatment; the others keep the sec style.
            if (i == primaryIdx) SvApplyPrimaryLook(btn);
            // The action is copied into a local so each handler keeps its own delegate. Capturing
            // i would instead read buttons[i] at click time, after the loop has left i at
            // buttons.Length.
            var act = buttons[i].action;
            btn.Click += (_, _) => act();
            grid.Children.Add(btn);
        }
        return grid;
    }
}
