/*
 * Nested editor state for one search signature. It keeps the target grid, the brushes that style
 * its text and boxes, and many input controls and change handlers. Headings are appended to the
 * shared grid at row counter rr, which each heading then advances. Combo builds styled combo boxes
 * whose items carry integer values, so a chosen item can be mapped back to a number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        // ── Search-signature editor ──────────────────────────────────────────
        private sealed partial class SearchEditor
        {
            public Grid grid;
            public Brush lblFg;
            /// <summary>
            /// Index of the next grid row to fill; AddHeading places its heading at rr and then
            /// increments it.
            /// </summary>
            public int rr;
            public Dictionary<string, List<FrameworkElement>> rowsFor;
            public Brush valFg;
            public Brush boxBg;
            public Brush boxBdr;
            public SearchData d0;
            public ComboBox kindBox;
            public EditMSIPage page;
            public SearchItem item;
            public ComboBox rootBox;
            public TextBox rkeyB;
            public TextBox rnameB;
            public ComboBox rtypeBox;
            public CheckBox cReg64;
            public TextBox ifileB;
            public TextBox isecB;
            public TextBox ikeyB;
            public TextBox ifldB;
            public ComboBox itypeBox;
            public TextBox cidB;
            public ComboBox ctypeBox;
            public TextBox dparB;
            public TextBox dpathB;
            public TextBox ddepB;
            public TextBox propB;
            public TextBox sfnB;
            public TextBox minvB;
            public TextBox maxvB;
            public TextBox minsB;
            public TextBox maxsB;
            public TextBox langB;
            public CheckBox cCcp;
            public TextBlock rawText;
            public TextChangedEventHandler textHandler;
            public SelectionChangedEventHandler selectionHandler;
            public RoutedEventHandler clickHandler;
            public RoutedEventHandler checkHandler;

            internal void AddHeading(string text)
            {
                // An Auto-height row is added before the heading is placed at rr, so the grid has
                // a row to hold it.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var h = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = valFg,
                    Margin = new Thickness(0, rr == 0 ? 0 : 14, 0, 2) };
                // The heading spans columns 0 and 1, across the full width of the two-column
                // layout.
                Grid.SetRow(h, rr); Grid.SetColumn(h, 0); Grid.SetColumnSpan(h, 2);
                grid.Children.Add(h); rr++;
            }

            internal ComboBox Combo((int Val, string Text)[] opts, int current)
            {
                var c = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr };
                foreach (var (val, text) in opts)
                    c.Items.Add(new ComboBoxItem { Content = text, Tag = val });
                int idx = Array.FindIndex(opts, x => x.Val == current);
                // When no option matches, the first item is selected; for example, with values {0,
                // 1, 2} and current 5, FindIndex gives -1, so SelectedIndex becomes 0.
                c.SelectedIndex = idx >= 0 ? idx : 0;
                return c;
            }
        }
    }
}
