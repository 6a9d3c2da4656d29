// Dialog helpers shared by the pages (CreatePackagePage, PublishPackagePage, EditMSIPage):
// one definition each, reached from every file through the global using below.
global using static SwiftPack.Views.DialogHelpers;

using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// Every helper resolves its brushes through Application.Current, so they need a running WPF
    /// Application.
    /// </summary>
    internal static class DialogHelpers
    {
        /// <summary>Border thickness of the dialog card (EditMSIPage's default dialog unit scale).</summary>
        private const double CardBorderThickness = 1.5;

        /// <summary>Gets a SolidColorBrush from app resources, with a gray fallback.</summary>
        internal static System.Windows.Media.SolidColorBrush ResourceBrush(string key)
            => Application.Current.TryFindResource(key) as System.Windows.Media.SolidColorBrush
               ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);

        /// <summary>
        /// Picks three resource keys by style name; any other name, such as "purple" or a different
        /// letter case like "Blue", falls to the neutral keys. The 8-unit right margin spaces
        /// buttons placed in a row, and the height is fixed at 32 whatever width the caller passes.
        /// </summary>
        internal static Button DlgBtnStyled(string text, string style, double width)
        {
            var (bg, fg, border) = style switch
            {
                "blue"  => ("DlgBtnBlueBgBrush",    "DlgBtnBlueFgBrush",    "DlgBtnBlueBorderBrush"),
                "green" => ("DlgBtnGreenBgBrush",   "DlgBtnGreenFgBrush",   "DlgBtnGreenBorderBrush"),
                "red"   => ("DlgBtnRedBgBrush",     "DlgBtnRedFgBrush",     "DlgBtnRedBorderBrush"),
                "amber" => ("DlgBtnAmberBgBrush",   "DlgBtnAmberFgBrush",   "DlgBtnAmberBorderBrush"),
                _       => ("DlgBtnNeutralBgBrush", "DlgBtnNeutralFgBrush", "DlgBtnNeutralBorderBrush"),
            };
            var btn = new Button
            {
                Content           = text,
                Width             = width,
                Height            = 32,
                Margin            = new Thickness(0, 0, 8, 0),
                Background        = ResourceBrush(bg),
                Foreground        = ResourceBrush(fg),
                BorderBrush       = ResourceBrush(border),
                BorderThickness   = new Thickness(1),
                FontSize          = 12,
                FontWeight        = System.Windows.FontWeights.SemiBold,
                Cursor            = System.Windows.Input.Cursors.Hand,
            };
            // The template replaces the default chrome with a 6-radius rounded Border around
            // centred content. Its brushes are fixed values resolved at this moment, not bound to
            // the button's properties, so changing btn.Background later does not change what is
            // drawn. A key missing from the resources at call time gives gray through
            // ResourceBrush.
            var tmpl = new ControlTemplate(typeof(Button));
            var borderEl = new FrameworkElementFactory(typeof(Border));
            borderEl.SetValue(Border.BackgroundProperty, ResourceBrush(bg));
            borderEl.SetValue(Border.BorderBrushProperty, ResourceBrush(border));
            borderEl.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borderEl.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(6));
            var cpEl = new FrameworkElementFactory(typeof(ContentPresenter));
            cpEl.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cpEl.SetValue(ContentPresenter.VerticalAlignmentProperty,   System.Windows.VerticalAlignment.Center);
            borderEl.AppendChild(cpEl);
            tmpl.VisualTree = borderEl;
            // While the mouse is over the button, its opacity drops to 0.85; it returns to full
            // when the mouse leaves.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            tmpl.Triggers.Add(hover);
            btn.Template = tmpl;
            return btn;
        }

        /// <summary>
        /// The window's content is an empty card Border; callers reach it through dlg.Content and
        /// set its Child. Width is fixed at 460 and height follows the content. Owner is the window
        /// that holds the owner element, and the dialog centres on it.
        /// </summary>
        internal static Window BuildNewDialog(FrameworkElement owner, string title)
        {
            // This is cast to Brush, so any brush type under that key is accepted, unlike
            // ResourceBrush, which accepts only a SolidColorBrush.
            var appBg = Application.Current.TryFindResource("NavBarBgBrush") as System.Windows.Media.Brush
                        ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xEA, 0xF5));
            // The card border colour is fixed here and is not read from resources, so it does not
            // follow resource changes.
            var border = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x53, 0x56, 0x63));

            // WPF allows AllowsTransparency only with WindowStyle.None, so the two settings must
            // stay together; with the transparent background, only the rounded card and its shadow
            // are visible.
            var dlg = new Window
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
                Background = System.Windows.Media.Brushes.Transparent,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                ShowInTaskbar = false
            };
            // Share the owner page's resources so its styles resolve inside the dialog too.
            dlg.Resources.MergedDictionaries.Add(owner.Resources);
            // The card's corner radius of 10 is shown because the window behind it is transparent;
            // the border thickness comes from CardBorderThickness.
            var card = new Border
            {
                Background = appBg,
                BorderBrush = border,
                BorderThickness = new Thickness(CardBorderThickness),
                CornerRadius = new CornerRadius(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 24,
                    ShadowDepth = 4,
                    Opacity = 0.35,
                    Color = System.Windows.Media.Colors.Black,
                },
            };
            // Returned without being shown, so the caller fills the card and then calls Show or
            // ShowDialog.
            dlg.Content = card;
            return dlg;
        }
    }
}
