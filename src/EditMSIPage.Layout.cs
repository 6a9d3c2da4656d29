using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ShapePath = System.Windows.Shapes.Path;

namespace SwiftPack.Views
{
    /// <summary>
    /// Small builders that InitializeComponent uses to place the controls it creates: bars, search
    /// fields, form rows, split panes, menus, tree templates and grid columns.
    /// </summary>
    public partial class EditMSIPage
    {
        private static T Docked<T>(T element, Dock side) where T : UIElement
        {
            DockPanel.SetDock(element, side);
            return element;
        }

        // A horizontal bar of elements.
        private static StackPanel Bar(params UIElement[] items)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            foreach (UIElement item in items)
                bar.Children.Add(item);
            return bar;
        }

        private static Button Btn(Button button, string text, string tag = null)
        {
            button.Content = text;
            button.Margin = new Thickness(2);
            button.Padding = new Thickness(8, 2, 8, 2);
            if (tag != null) button.Tag = tag;
            return button;
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        }

        // A text box with its placeholder laid over it; the code shows and hides the placeholder.
        private static Grid SearchField(TextBox box, TextBlock placeholder, string hint, double width = 200)
        {
            box.Width = width;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            placeholder.Text = hint;
            placeholder.Margin = new Thickness(5, 0, 0, 0);
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            placeholder.IsHitTestVisible = false;
            placeholder.Foreground = Brushes.Gray;
            var grid = new Grid { Margin = new Thickness(4, 0, 4, 0) };
            grid.Children.Add(box);
            grid.Children.Add(placeholder);
            return grid;
        }

        // The header of a category panel with a search: count, search box, match counter, previous and next.
        private static StackPanel SearchBar(TextBlock count, TextBox box, TextBlock placeholder, TextBlock found, Button prev, Button next, string hint)
        {
            count.Margin = new Thickness(6, 0, 6, 0);
            count.VerticalAlignment = VerticalAlignment.Center;
            found.VerticalAlignment = VerticalAlignment.Center;
            return Bar(count, SearchField(box, placeholder, hint), found, Btn(prev, "▲"), Btn(next, "▼"));
        }

        // A labelled row of a form: the label, then the field, then an optional button.
        private static DockPanel Field(string label, UIElement field, Button button = null, string buttonText = null)
        {
            var row = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
            var text = Caption(label);
            text.Width = 170;
            row.Children.Add(Docked(text, Dock.Left));
            if (button != null)
                row.Children.Add(Docked(Btn(button, buttonText), Dock.Right));
            row.Children.Add(field);
            return row;
        }

        private static TextBlock Heading(string text)
        {
            return new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(4, 12, 4, 4) };
        }

        // Two panes side by side, the left one of a fixed starting width, with a splitter between.
        private static Grid Split(UIElement left, UIElement right, double leftWidth = 300)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(splitter, 1);
            Grid.SetColumn(right, 2);
            grid.Children.Add(left);
            grid.Children.Add(splitter);
            grid.Children.Add(right);
            return grid;
        }

        // Elements stacked in one grid cell; the code shows one at a time.
        private static Grid Overlay(params UIElement[] items)
        {
            var grid = new Grid();
            foreach (UIElement item in items)
                grid.Children.Add(item);
            return grid;
        }

        // Fills a category panel: the header on top, the list on the left and its detail on the right.
        private static void CategoryPanel(DockPanel panel, UIElement header, UIElement list, UIElement detail)
        {
            panel.Children.Add(Docked(header, Dock.Top));
            panel.Children.Add(Split(list, detail));
        }

        // Puts the items into a menu; a null header leaves a separator, or an item whose header
        // the code sets, as it is.
        private static T Menu<T>(T menu, params (Control Item, string Header)[] items) where T : ItemsControl
        {
            foreach (var (item, header) in items)
            {
                if (item is MenuItem menuItem && header != null) menuItem.Header = header;
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Gives a tree the template its nodes need: the children under Children, the text (and
        /// an optional dimmer summary and icon) in the header, and the node's IsExpanded and, where
        /// it has one, IsSelected bound both ways to the tree item, since the code expands and
        /// selects nodes through them.
        /// </summary>
        private static void TreeTemplate(TreeView tree, string text, string summary, bool selectable, bool icon = false)
        {
            var header = new FrameworkElementFactory(typeof(StackPanel));
            header.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            if (icon)
            {
                var path = new FrameworkElementFactory(typeof(ShapePath));
                path.SetBinding(ShapePath.DataProperty, new Binding("IconGeometry"));
                path.SetBinding(ShapePath.StrokeProperty, new Binding("IconBrush") { FallbackValue = Brushes.SteelBlue });
                path.SetValue(ShapePath.StrokeThicknessProperty, 1.5);
                path.SetValue(ShapePath.StretchProperty, Stretch.Uniform);
                path.SetValue(FrameworkElement.WidthProperty, 14.0);
                path.SetValue(FrameworkElement.HeightProperty, 14.0);
                path.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 5, 0));
                header.AppendChild(path);
            }
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding(text));
            header.AppendChild(name);
            if (summary != null)
            {
                var sub = new FrameworkElementFactory(typeof(TextBlock));
                sub.SetBinding(TextBlock.TextProperty, new Binding(summary));
                sub.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
                sub.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
                header.AppendChild(sub);
            }
            tree.ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding("Children"), VisualTree = header };
            var style = new Style(typeof(TreeViewItem));
            style.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
            if (selectable)
                style.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay }));
            tree.ItemContainerStyle = style;
        }

        // Text columns of a grid of row objects; only the named editable paths accept edits.
        private static void TextColumns(DataGrid grid, string editable, params (string Header, string Path)[] columns)
        {
            grid.AutoGenerateColumns = false;
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            foreach (var (header, path) in columns)
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    Binding = new Binding(path),
                    IsReadOnly = path != editable,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                });
        }

        // A grid over a DataView: its columns are generated from the table, rows are added and
        // deleted only through the code's own buttons.
        private static DataGrid TableGrid(DataGrid grid)
        {
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            return grid;
        }

        private static ListView ListColumns(ListView list, params (string Header, string Path)[] columns)
        {
            var view = new GridView();
            foreach (var (header, path) in columns)
                view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path) });
            list.View = view;
            return list;
        }

        /// <summary>
        /// One row of the Property list: the name, the value and a delete button, over the row's
        /// DataRowView. The name is shown one way, because PropName_Lost checks and writes the new
        /// key itself; the value is bound both ways and written when the box loses focus.
        /// </summary>
        private DataTemplate PropertyRowTemplate()
        {
            var row = new FrameworkElementFactory(typeof(DockPanel));
            var delete = new FrameworkElementFactory(typeof(Button));
            delete.SetValue(ContentControl.ContentProperty, "✕");
            delete.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
            delete.SetValue(DockPanel.DockProperty, Dock.Right);
            delete.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PropDelete_Click));
            row.AppendChild(delete);
            var name = new FrameworkElementFactory(typeof(TextBox));
            name.SetBinding(TextBox.TextProperty, new Binding("Property") { Mode = BindingMode.OneWay });
            name.SetValue(FrameworkElement.WidthProperty, 260.0);
            name.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            name.SetValue(DockPanel.DockProperty, Dock.Left);
            name.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(PropName_Lost));
            name.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(PropName_KeyDown));
            row.AppendChild(name);
            var value = new FrameworkElementFactory(typeof(TextBox));
            value.SetBinding(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            value.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(PropValue_Lost));
            row.AppendChild(value);
            return new DataTemplate { VisualTree = row };
        }

        // One Upgrade entry: its arrow, title and range.
        private static DataTemplate UpgradeItemTemplate()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetBinding(TextBlock.TextProperty, new Binding("Arrow"));
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            row.AppendChild(arrow);
            var text = new FrameworkElementFactory(typeof(StackPanel));
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding("Title"));
            text.AppendChild(title);
            var sub = new FrameworkElementFactory(typeof(TextBlock));
            sub.SetBinding(TextBlock.TextProperty, new Binding("Sub"));
            sub.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
            text.AppendChild(sub);
            row.AppendChild(text);
            return new DataTemplate { VisualTree = row };
        }

        // Gives a custom action "new" item the type of the templates whose label starts with the
        // prefix, as its Tag (CaNewTyped_Click reads the type from it); an item with sub-items
        // gives each of them one matching template, its label as the header.
        private static void TypedActionItems(MenuItem menu, string header, string prefix)
        {
            menu.Header = header;
            int i = 0;
            foreach (var template in CaTemplates)
            {
                if (!template.Item2.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (menu.Items.Count == 0) { menu.Tag = template.Item1.ToString(); return; }
                if (i == menu.Items.Count) return;
                var item = (MenuItem)menu.Items[i++];
                item.Header = template.Item2;
                item.Tag = template.Item1.ToString();
            }
        }
    }
}
