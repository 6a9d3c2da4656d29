using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        /// <summary>
        /// Modal for one sequence entry. Returns the entered action, sequence and condition, or null on Cancel.
        /// </summary>
        private (string Action, string Sequence, string Condition)? EditSequenceAction(bool isNew, string action, string sequence, string condition)
        {
            var win = new Window
            {
                Title = isNew ? "Add Action" : "Edit Action",
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = ThemeBrushOrFallback("ThemeBackground"),
            };
            var lblFg = ThemeBrushOrFallback("ThemeTextMuted");

            var cg = new Grid { Margin = new Thickness(14, 10, 14, 12) };
            cg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int r = 0;

            void Field(string text, FrameworkElement field)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock
                {
                    Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0),
                };
                field.Margin = new Thickness(0, 6, 0, 0);
                Grid.SetRow(l, r); Grid.SetColumn(l, 0);
                Grid.SetRow(field, r); Grid.SetColumn(field, 1);
                cg.Children.Add(l);
                cg.Children.Add(field);
                r++;
            }

            string? PickAction() => PickFromPackage("Select an action", SeqActionChoices(), null, null, "");

            var acBox = CaTextBox(action);
            var seqBox = CaTextBox(sequence);
            var condBox = CaTextBox(condition);
            Field("Action", CaBrowseField(acBox, PickAction));
            Field("Sequence", seqBox);
            Field("Condition", condBox);

            (string Action, string Sequence, string Condition)? result = null;
            void Accept()
            {
                // The texts are returned untrimmed; the caller is responsible for any validation.
                result = (acBox.Text, seqBox.Text, condBox.Text);
                win.Close();
            }
            void Cancel()
            {
                result = null;
                win.Close();
            }

            var foot = CaDialogFooter(Accept, Cancel);
            var root = new DockPanel();
            DockPanel.SetDock(foot, Dock.Bottom);
            root.Children.Add(foot);
            root.Children.Add(cg);
            win.Content = root;
            win.Loaded += (s, e) => acBox.Focus();
            win.ShowDialog();
            return result;
        }
    }
}
