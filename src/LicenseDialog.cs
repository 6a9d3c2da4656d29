/*
 * Builds and shows a modal message window assembled entirely in code: a transparent, chrome-less
 * window hosts a white rounded card with a soft shadow, which stacks a brand row, a round status
 * badge, the heading, the wrapped body text and one OK button. The fatal flag switches the palette
 * to red with a cross glyph, otherwise amber with an exclamation mark. Show blocks until the
 * window closes, which the OK button does through its Click handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SwiftPack.Views;

// Frameless, rounded "SwiftPack Studio" message card. Informational only; the only
// button is OK.
internal static class LicenseDialog
{
    /// <summary>
    /// Must run on the WPF UI thread because it creates a Window; fatal changes only colours and
    /// the glyph, not behaviour.
    /// </summary>
    public static void Show(string heading, string body, bool fatal)
    {
        var dlg = new Window
        {
            Title = "SwiftPack Studio - " + heading,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,        // shadow lives on the card so it's
            ResizeMode = ResizeMode.NoResize,      // visible despite the no-chrome,
            AllowsTransparency = true,             // transparent window
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        // Owner is set only when the main window is loaded, because WPF rejects an owner that has
        // not been shown. If the app has no main window yet, WPF makes the first window created
        // the main one, so main can be dlg itself, which the reference check excludes.
        var main = Application.Current?.MainWindow;
        if (main is { IsLoaded: true } && !ReferenceEquals(main, dlg))
        {
            dlg.Owner = main;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // The 14-unit margin leaves transparent space around the card, so the 18-unit blur of the
        // shadow renders instead of being clipped at the window edge.
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Opacity = 0.18, Color = Color.FromRgb(0x3B, 0x3B, 0x4F) },
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xF0)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(14)
        };

        var stack = new StackPanel { Margin = new Thickness(28, 26, 28, 26) };

        // Brand row — app icon + "SwiftPack Studio"
        var brand = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
        // When no main window icon exists, for example when main is this unshown dialog, the brand
        // row holds text alone.
        var ic = Application.Current?.MainWindow?.Icon;
        if (ic != null)
            brand.Children.Add(new Image { Source = ic, Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        brand.Children.Add(new TextBlock { Text = "SwiftPack Studio", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x3B, 0x3B, 0x4F)), VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(brand);

        // accent colours the glyph stroke and the OK button; tint fills the badge behind the
        // glyph.
        var accent = fatal ? Color.FromRgb(0xD1, 0x43, 0x43) : Color.FromRgb(0xE0, 0x8A, 0x00);
        var tint = fatal ? Color.FromRgb(0xFD, 0xEC, 0xEC) : Color.FromRgb(0xFE, 0xF4, 0xE3);

        // Circular status badge with a vector glyph — crisp at any DPI (X for error, ! for warning)
        var badge = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
            Background = new SolidColorBrush(tint),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        };
        // Coordinates lie in a 22 by 22 box and Stretch.None keeps them unscaled, so the cross
        // runs from 6 to 16 on both axes. The exclamation dot is a 0.4-long segment from 16.8 to
        // 17.2 that the round caps widen into a dot.
        var glyph = new Path
        {
            Data = Geometry.Parse(fatal ? "M6,6 L16,16 M16,6 L6,16" : "M11,4 L11,13 M11,16.8 L11,17.2"),
            Stroke = new SolidColorBrush(accent),
            StrokeThickness = 2.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 22, Height = 22,
            Stretch = Stretch.None
        };
        badge.Child = glyph;
        stack.Children.Add(badge);

        stack.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x3A)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        stack.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x6B)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 22)
        });

        // IsDefault makes Enter raise Click, so the keyboard closes the card too.
        var ok = new Button
        {
            Content = "OK",
            Height = 40,
            Background = new SolidColorBrush(accent),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsDefault = true
        };

        // Rounded button with its own template.
        var tmpl = new ControlTemplate(typeof(Button));
        // The replacement template draws only a rounded Border around the content, so none of the
        // standard button chrome or its state visuals appear. Background is bound to the templated
        // button, so the accent colour set above still shows.
        var rt = new FrameworkElementFactory(typeof(Border));
        rt.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        rt.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        rt.AppendChild(cp);
        tmpl.VisualTree = rt;
        ok.Template = tmpl;

        ok.Click += (_, _) => dlg.Close();
        stack.Children.Add(ok);

        card.Child = stack;
        dlg.Content = card;
        // ShowDialog blocks here until Close runs; its result is not read.
        dlg.ShowDialog();
    }
}
