using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
#pragma warning disable CS0168, CS0219

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        // ── INI editor ───────────────────────────────────────────────────────
        private sealed class IniEditor
        {
            /// <summary>
            /// State for one INI entry form. Apply reads the controls back and writes them into
            /// item.Row, which may sit in either IniFile or RemoveIniFile.
            /// </summary>
            public Grid grid;
            public Brush lblFg;
            public int rr;
            public IniData d0;
            public TextBox fileB;
            public ComboBox dirBox;
            public TextBox secB;
            public TextBox keyB;
            public TextBox valB;
            public ComboBox compBox;
            public ComboBox actBox;
            public EditMSIPage page;
            public IniItem item;
            public TextBlock previewText;
            public TextChangedEventHandler textHandler;

            /// <summary>
            /// Each call appends an auto-height row with the label in column 0 and the field in
            /// column 1, so call order sets the visual order.
            /// </summary>
            internal void F(string label, FrameworkElement field)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
                grid.Children.Add(l); grid.Children.Add(field); rr++;
            }

            internal bool IsCurrentAction((int Val, string Text) x) => x.Val == d0.Action;

            /// <summary>
            /// Key always comes from the loaded entry. Value is not trimmed because spaces in an
            /// INI value are kept. With no action selected, Action is 0.
            /// </summary>
            internal IniData ReadData()
            {
                return new IniData
                {
                    Key = d0.Key,
                    FileName = fileB.Text.Trim(),
                    DirProperty = dirBox.Text.Trim(),
                    Section = secB.Text.Trim(),
                    Name = keyB.Text.Trim(),
                    Value = valB.Text,
                    Component = compBox.Text.Trim(),
                    Action = (actBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0,
                };
            }

            internal void Apply()
            {
                // Setting up the controls fires change events. This guard stops those events from
                // writing half-loaded values back into the row.
                if (page._iniEditorLoading || item.Row == null) return;
                var data = ReadData();
                // An incomplete entry leaves the row and the preview as they were.
                if (data.Name.Length == 0 || data.Section.Length == 0) return;   // a key and a section are the minimum

                bool wantsRemove = IniActionRemoves(data.Action);
                if (wantsRemove != item.InRemoveTable)
                {
                    // The action crossed the IniFile/RemoveIniFile boundary, so the row has to move tables.
                    string newTable = IniTableFor(data.Action);
                    var st = page.EnsureTableOrCreate(newTable);
                    // The old row is only deleted after the target table exists. If creation
                    // fails, the entry stays in its current table untouched.
                    if (st is null)
                    {
                        page.MstMessage($"This package has no {newTable} table and SwiftPack could not create one.",
                            "INI Entry", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // The row may already be deleted, so it is only deleted once before the
                    // replacement is added.
                    if (item.Row.RowState != DataRowState.Deleted) item.Row.Delete();
                    // A moved row gets a new key. For example, Name "Port" gives a base of
                    // ini_Port, which is sanitised and then made unique within the target table.
                    data.Key = UniqueKey(st.Data, newTable, SanitizeKey($"ini_{data.Name}"));
                    var row = st.Data.NewRow();
                    WriteIniRow(row, data, wantsRemove);
                    st.Data.Rows.Add(row);
                    // Later edits must go to the new row and table, so the item and the page are
                    // repointed to them.
                    item.Row = row;
                    item.InRemoveTable = wantsRemove;
                    if (wantsRemove) page._iniRemoveSt = st; else page._iniSt = st;
                }
                else
                {
                    WriteIniRow(item.Row, data, item.InRemoveTable);
                }
                page.UpdateEditCount();

                item.Update(data.Name.Length > 0 ? data.Name : "(no key)",
                    $"{IniActionText(data.Action)}{(data.Value.Length > 0 ? "  ·  " + data.Value : "")}");
                // The preview follows the action. 2 removes the whole entry, 4 removes one tag, 3
                // appends a tag, and any other action writes the value.
                string effect = data.Action switch
                {
                    2 => $"[{data.Section}]\n{data.Name}=          (entry removed)",
                    4 => $"[{data.Section}]\n{data.Name}=...       (tag “{data.Value}” removed)",
                    3 => $"[{data.Section}]\n{data.Name}=...,{data.Value}",
                    _ => $"[{data.Section}]\n{data.Name}={data.Value}",
                };
                // A blank directory property is previewed as [WindowsFolder].
                previewText.Text = $"{(data.DirProperty.Length > 0 ? "[" + data.DirProperty + "]" : "[WindowsFolder]")}{data.FileName}\n{effect}\n\nRow lives in {(item.InRemoveTable ? "RemoveIniFile" : "IniFile")}, Action {data.Action}";
            }

            /// <summary>
            /// Every control change rewrites the row immediately. There is no separate save step.
            /// </summary>
            internal void OnTextChanged(object s, TextChangedEventArgs a) => Apply();
            internal void OnClick(object s, RoutedEventArgs a) => Apply();
            internal void OnSelectionChanged(object s, SelectionChangedEventArgs a) => Apply();
            internal void OnCheckClick(object s, RoutedEventArgs a) => Apply();
            internal void OnDirSelectionChanged(object s, SelectionChangedEventArgs a) => Apply();
            internal void OnActSelectionChanged(object s, SelectionChangedEventArgs a) => Apply();
        }

        // ── Search-signature editor ──────────────────────────────────────────
        private sealed partial class SearchEditor
        {
            public Grid grid;
            public Brush lblFg;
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

            /// <summary>
            /// A field given a group is recorded in rowsFor so Sync can show or hide it. Fields
            /// without a group are always visible.
            /// </summary>
            internal void F(string label, FrameworkElement field, string group = null)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
                grid.Children.Add(l); grid.Children.Add(field);
                if (group != null)
                {
                    if (!rowsFor.TryGetValue(group, out var g)) rowsFor[group] = g = new List<FrameworkElement>();
                    g.Add(l); g.Add(field);
                }
                rr++;
            }

            /// <summary>
            /// Section heading spanning both columns. Only the first row has no top gap.
            /// </summary>
            internal void Y(string text)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var h = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = valFg,
                    Margin = new Thickness(0, rr == 0 ? 0 : 14, 0, 2) };
                Grid.SetRow(h, rr); Grid.SetColumn(h, 0); Grid.SetColumnSpan(h, 2);
                grid.Children.Add(h); rr++;
            }

            /// <summary>
            /// If the current value is not among the options, the first option is selected. For
            /// example, current 7 with options 0, 1 and 2 shows option 0.
            /// </summary>
            internal ComboBox Combo((int Val, string Text)[] opts, int current)
            {
                var c = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr };
                foreach (var (val, text) in opts)
                    c.Items.Add(new ComboBoxItem { Content = text, Tag = val });
                int idx2 = Array.FindIndex(opts, x => x.Val == current);
                c.SelectedIndex = idx2 >= 0 ? idx2 : 0;
                return c;
            }

            internal bool IsCurrentKind((string Kind, string Text, string Group) x) => x.Kind == d0.Kind;

            /// <summary>
            /// With no selection, the kind is treated as "reg".
            /// </summary>
            internal string CurrentKind() => (kindBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "reg";

            // Only the rows that belong to the selected kind stay visible.
            internal void Sync()
            {
                string kind = CurrentKind();
                // Only groups named in SearchKinds are toggled. Rows registered under any other
                // group name keep their visibility.
                foreach (var k in SearchKinds)
                {
                    string g = k.Item1;
                    if (rowsFor.TryGetValue(g, out var lst))
                        foreach (var fe in lst) fe.Visibility = g == kind ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }
}
