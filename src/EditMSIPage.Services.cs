using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
#pragma warning disable CS0168, CS0219

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        // ── Service editor ───────────────────────────────────────────────────
        private sealed partial class ServiceEditor
        {
            /// <summary>
            /// The red asterisk only marks the label. It does not enforce any input.
            /// </summary>
            internal void F(string label, FrameworkElement field, bool required = false)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    TextWrapping = System.Windows.TextWrapping.Wrap };
                l.Inlines.Add(new Run(label));
                if (required)
                    l.Inlines.Add(new Run(" *") { Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), FontWeight = FontWeights.Bold });
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1); grid.Children.Add(l); grid.Children.Add(field); rr++;
            }

            /// <summary>
            /// Section heading spanning both columns. The first row gets no top margin.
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
            /// An unknown current value falls back to the first option.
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

            /// <summary>
            /// The fixed minimum width gives every checkbox the same width.
            /// </summary>
            internal CheckBox Chk(string label, bool on)
            {
                return new CheckBox { Content = label, IsChecked = on,
                    Foreground = valFg, FontSize = 12, MinWidth = 168, Margin = new Thickness(0, 5, 10, 5),
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            }

            internal void Apply()
            {
                // This prevents the change events raised while the form loads from writing into
                // the rows.
                if (dms._svcEditorLoading) return;

                // Without an install row, the control row keeps the loaded name.
                string name = item.Name;
                // The install row is only rewritten when both the row and its loaded data exist.
                if (item.InstallRow is not null && d0 is not null)
                {
                    // A blank service name keeps the loaded one.
                    name = svcNameBox.Text.Trim();
                    if (name.Length == 0) name = item.Name;

                    // Arguments, Password and Dependencies are kept untrimmed. With nothing
                    // selected, the defaults are own process (tag 16), StartType 3 and
                    // ErrorControl 1.
                    var data = new SvcData
                    {
                        Key = d0.Key,
                        Name = name,
                        DisplayName = dispBox.Text.Trim(),
                        Description = descBox.Text.Trim(),
                        Component = compBox.Text.Trim(),
                        Arguments = argBox.Text,
                        StartName = acctBox.Text.Trim(),
                        Password = pwdBox.Text,
                        LoadOrderGroup = grpBox.Text.Trim(),
                        Dependencies = depBox.Text,
                        OwnProcess = ((procBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 16) == 16,
                        Interactive = cInteractive.IsChecked == true,
                        StartType = (startBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 3,
                        ErrorControl = (errBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 1,
                        Vital = cVital.IsChecked == true,
                    };
                    WriteSvcRow(item.InstallRow, data);
                }

                // ServiceControl. If the service has none, one is created as soon as any
                // event is ticked; if every event is cleared, the existing row is removed.
                {
                    var ctl = new SvcCtlData
                    {
                        Key = c0.Key,
                        Name = name,
                        // With an install row the Component box above is the source of truth.
                        Component = item.InstallRow is not null && compBox is not null
                            ? compBox.Text.Trim() : c0.Component,
                        Arguments = ctlArgB.Text,
                        StartInstall   = cStartI.IsChecked == true, StopInstall   = cStopI.IsChecked == true, DeleteInstall   = cDelI.IsChecked == true,
                        StartUninstall = cStartU.IsChecked == true, StopUninstall = cStopU.IsChecked == true, DeleteUninstall = cDelU.IsChecked == true,
                        Wait = cWait.IsChecked == true,
                    };
                    // A row is only created when at least one event is ticked. If the table cannot
                    // be created, the ticks are not stored anywhere.
                    if (item.ControlRow is null && SvcCtlEvents(ctl) != 0)
                    {
                        var st = dms._svcCtlSt ?? dms.EnsureTableOrCreate("ServiceControl");
                        if (st is not null)
                        {
                            dms._svcCtlSt = st;
                            // The key base uses the loaded service name, not the edited one.
                            ctl.Key = UniqueKey(st.Data, "ServiceControl", SanitizeKey($"ctl_{item.Name}"));
                            // A control row needs a component, so the first component in the
                            // package fills a blank one.
                            if (ctl.Component.Length == 0) ctl.Component = dms.FirstComponentKey();
                            var row = st.Data.NewRow();
                            WriteSvcCtlRow(row, ctl);
                            st.Data.Rows.Add(row);
                            item.ControlRow = row;
                        }
                    }
                    else if (item.ControlRow is not null)
                    {
                        // Clearing every event deletes the row. Ticking one again later creates a
                        // new row with a new key.
                        if (SvcCtlEvents(ctl) == 0)
                        {
                            if (item.ControlRow.RowState != DataRowState.Deleted) item.ControlRow.Delete();
                            item.ControlRow = null;
                        }
                        else
                        {
                            // Keep the row's own key. If there is no key at all, fall back to
                            // a fresh one based on the service name.
                            string curKey = item.ControlRow.Table.Columns.Contains("ServiceControl")
                                ? Cv(item.ControlRow["ServiceControl"]) : "";
                            if (curKey.Length > 0)
                                ctl.Key = curKey;
                            else if (ctl.Key.Length == 0)
                            {
                                // Without a ServiceControl table, the sanitised key is used
                                // without a uniqueness check.
                                var st = dms._svcCtlSt ?? dms.EnsureTableOrCreate("ServiceControl");
                                ctl.Key = st is not null ? UniqueKey(st.Data, "ServiceControl", SanitizeKey($"ctl_{item.Name}"))
                                                         : SanitizeKey($"ctl_{item.Name}");
                            }
                            if (ctl.Component.Length == 0) ctl.Component = dms.FirstComponentKey();
                            WriteSvcCtlRow(item.ControlRow, ctl);
                        }
                    }
                }

                dms.UpdateEditCount();
                item.Update(name, SvcSummary(item));

                // The raw line is read back from the rows, so it shows what was actually written
                // rather than what the controls hold.
                string table = item.InstallRow is not null ? $"ServiceType {Cv(item.InstallRow["ServiceType"])}  StartType {Cv(item.InstallRow["StartType"])}  ErrorControl {Cv(item.InstallRow["ErrorControl"])}" : "no ServiceInstall row";
                rawText.Text = $"{table}\nEvent {(item.ControlRow is not null ? Cv(item.ControlRow["Event"]) : "no ServiceControl row")}";
            }

            internal void OnTextChanged(object s, TextChangedEventArgs a) => Apply();
            internal void OnSelectionChanged(object s, SelectionChangedEventArgs a) => Apply();
            internal void OnClick(object s, RoutedEventArgs a) => Apply();
            internal void OnCheckClick(object s, RoutedEventArgs a) => Apply();
            internal void OnToggleClick(object s, RoutedEventArgs a) => Apply();
        }
    }
}
