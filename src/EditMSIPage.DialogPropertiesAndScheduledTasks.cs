/*
 * Builds the editor panel for a selected dialog or control row and writes each edit straight back
 * into that DataRow. It also lists the ControlEvent, ControlCondition or EventMapping rows that
 * belong to the selection. A second part handles scheduled tasks that are stored as pairs of
 * create and remove custom actions: it parses their schtasks command lines into TaskData, rebuilds
 * them, shows them in a tree, and adds or deletes each pair together with its
 * InstallExecuteSequence rows. Shared state ties the calls together: _dlgEditorLoading blocks
 * Apply while the editor is built, _dlgSubTab chooses the sub-table, and _taskCaSt keeps the
 * CustomAction table that was last listed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        void ShowDlgEditor(DlgItem item)
        {
            // Leaves the current editor as it is when there is no host or the item has no row
            // behind it.
            if (DlgEditorHost == null || item.Row == null) return;
            _dlgEditorLoading = true;
            var row = item.Row;

            // Each brush comes from the application's resources, with a fixed colour when the key
            // is not found.
            Brush boxBg  = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            Brush boxBdr = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            Brush lblFg  = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            Brush valFg  = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            // The left column has a fixed width of 112 for labels, and the star column gives the
            // fields the rest of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rr = 0;
            var attrBoxes = new List<(CheckBox cb, int bit)>();
            // An empty or non-numeric Attributes value counts as 0, so every flag box starts
            // unticked.
            int rawAttr = int.TryParse(Col(row, "Attributes"), out int parsedAttr) ? parsedAttr : 0;
            // Only the fields for the item's kind are created. Apply reads the same set because it
            // branches on the same Kind.
            TextBox? titleB = null, wB = null, hB = null, hcB = null, vcB = null, xB = null, yB = null, cwB = null, chB = null, propB = null, textB = null, nextB = null, helpB = null;
            ComboBox? typeBox = null, firstBox = null, defBox = null, cancelBox = null;

            var rawText = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = lblFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            List<string> names;

            if (item.Kind == DlgKind.Dialog)
            {
                var trow = MakeRoundedField(Col(row, "Title"), boxBg, boxBdr, valFg);
                titleB = trow.box;
                AddLabeled("Title", trow.wrap);

                wB = AddInt("Width", "Width");
                hB = AddInt("Height", "Height");
                hcB = AddInt("HCentering", "Centre across");
                vcB = AddInt("VCentering", "Centre down");

                AddLabeled("Attributes", MakeAttrList(DlgAttrBits));

                // The focus and button combos list the dialog's child control names. SetCombo
                // reads this list, so it must be filled before SetCombo is called.
                names = item.Children.Select(c => c.Name).ToList();
                firstBox = SetCombo("Control_First", "First control", "Takes focus when the dialog opens. Required.");
                defBox   = SetCombo("Control_Default", "Default", "Activated by Enter.");
                cancelBox= SetCombo("Control_Cancel", "Cancel", "Activated by Escape.");
            }
            else
            {
                // The combo is editable, so a type that is not in CtlTypes can still be typed in.
                typeBox = new ComboBox
                {
                    FontSize = 12, Padding = new Thickness(8, 4, 8, 4), IsEditable = true,
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr,
                    Text = Col(row, "Type")
                };
                foreach (var t in CtlTypes) typeBox.Items.Add(t);
                AddLabeled("Type", RoundWrapControl(typeBox, boxBg, boxBdr));

                xB = AddInt("X", "X");
                yB = AddInt("Y", "Y");
                cwB = AddInt("Width", "Width");
                chB = AddInt("Height", "Height");

                var prow = MakeRoundedField(Col(row, "Property"), boxBg, boxBdr, valFg);
                propB = prow.box;
                prow.box.ToolTip = "The property this control reads and writes.";
                AddLabeled("Property", prow.wrap);

                var trow2 = MakeRoundedField(Col(row, "Text"), boxBg, boxBdr, valFg, true);
                textB = trow2.box;
                AddLabeled("Text", trow2.wrap);

                var nrow = MakeRoundedField(Col(row, "Control_Next"), boxBg, boxBdr, valFg);
                nextB = nrow.box;
                nrow.box.ToolTip = "Next control in the tab order.";
                AddLabeled("Next control", nrow.wrap);

                var hrow = MakeRoundedField(Col(row, "Help"), boxBg, boxBdr, valFg);
                helpB = hrow.box;
                AddLabeled("Help", hrow.wrap);

                AddLabeled("Attributes", MakeAttrList(CtlCommonBits));
                // The type-specific flags come from the Type the row had when it was opened.
                // Changing the type in the combo does not rebuild this list until the editor is
                // opened again.
                var typeBits = CtlTypeBits(Col(row, "Type"));
                if (typeBits.Length > 0) AddLabeled("For this type", MakeAttrList(typeBits));
                else AddLabeled("For this type", new TextBlock { Text = "No type-specific flags are documented for this control type. Any set on it are left as they are.", FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap });
            }

            // Raw attribute
            AddLabeled("Raw", rawText);

            // Handlers are attached only after every field holds its starting value, so filling
            // the fields does not cause a write.
            foreach (var t in new[] { titleB, wB, hB, hcB, vcB, xB, yB, cwB, chB, propB, textB, nextB, helpB })
                if (t != null) t.TextChanged += (s, e) => Apply();
            foreach (var cb in new[] { firstBox, defBox, cancelBox })
                if (cb != null) { cb.SelectionChanged += (s, e) => Apply(); cb.LostFocus += (s, e) => Apply(); }
            foreach (var (cb, _) in attrBoxes) { cb.Checked += (s, e) => Apply(); cb.Unchecked += (s, e) => Apply(); }
            if (typeBox != null) { typeBox.SelectionChanged += (s, e) => Apply(); typeBox.LostFocus += (s, e) => Apply(); }

            // Swaps in the new grid, which replaces the editor of the previous selection along
            // with its handlers.
            DlgEditorHost.Content = grid;
            _dlgEditorLoading = false;
            RefreshAttrFlags();

            // Refreshes the sub-table grid for the same item, so it follows the tree selection.
            BindDlgSubTable(item);

            // Each call adds one Auto-height row, puts the label in column 0 and the control in
            // column 1, then moves rr on to the next row.
            void AddLabeled(string label, FrameworkElement ctrl)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = lblFg, Margin = new Thickness(0, 0, 0, 10) };
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0); grid.Children.Add(l);
                Grid.SetRow(ctrl, rr); Grid.SetColumn(ctrl, 1); grid.Children.Add(ctrl);
                rr++;
            }

            ComboBox SetCombo(string name, string label, string tip)
            {
                var cb = new ComboBox
                {
                    FontSize = 12, Padding = new Thickness(8, 4, 8, 4), IsEditable = true,
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr,
                    Text = Col(row, name), ToolTip = tip
                };
                // Lists the captured child names. The current column value is kept as Text even
                // when it is not one of those names.
                foreach (var n in names) cb.Items.Add(n);
                AddLabeled(label, RoundWrapControl(cb, boxBg, boxBdr));
                return cb;
            }

            TextBox AddInt(string col, string label)
            {
                var r = MakeRoundedField(Col(row, col), boxBg, boxBdr, valFg);
                AddLabeled(label, r.wrap);
                return r.box;
            }

            // Every box is registered in attrBoxes with its bit mask. Both Apply and
            // RefreshAttrFlags work through that list.
            UniformGrid MakeAttrList((int Bit, string Name)[] bits)
            {
                var pnl = new UniformGrid { Columns = 2, Margin = new Thickness(0, 2, 0, 10) };
                foreach (var (bit, name) in bits)
                {
                    var cb = new CheckBox
                    {
                        FontSize = 12, Margin = new Thickness(0, 0, 0, 4),
                        Content = new TextBlock { Text = $"{name}", ToolTip = name }
                    };
                    attrBoxes.Add((cb, bit));
                    pnl.Children.Add(cb);
                }
                return pnl;
            }

            void Apply()
            {
                // Ignores events raised while the editor is still being built.
                if (_dlgEditorLoading)
                {
                    return;
                }
                // Builds the mask of every bit that has a checkbox. It is rebuilt on each commit
                // from attrBoxes, so it stays in step with whatever MakeAttrList added.
                int known = 0;
                foreach ((System.Windows.Controls.CheckBox _, int bit) in attrBoxes)
                {
                    known |= bit;
                }
                // Bits that have no checkbox are carried over from the opening value. For example,
                // rawAttr 0x43 with known 0x07 keeps 0x40, and ticking the boxes for 0x1 and 0x4
                // gives 0x45.
                int attrs = rawAttr & ~known;
                foreach ((System.Windows.Controls.CheckBox check, int bit) in attrBoxes)
                {
                    if (check.IsChecked.GetValueOrDefault())
                    {
                        attrs |= bit;
                    }
                }
                // Attributes is always written, even when it is 0.
                Set("Attributes", attrs.ToString(), true);
                if (item.Kind == DlgKind.Dialog)
                {
                    // Title and, below, Text are written untrimmed, so leading and trailing
                    // spaces in shown text are kept.
                    Set("Title", titleB.Text, false);
                    Set("Width", wB.Text.Trim(), true);
                    Set("Height", hB.Text.Trim(), true);
                    Set("HCentering", hcB.Text.Trim(), true);
                    Set("VCentering", vcB.Text.Trim(), true);
                    // Control_First is required, so an empty entry is stored as an empty string.
                    // Default and Cancel become DBNull when they are empty.
                    Set("Control_First", firstBox.Text.Trim(), true);
                    Set("Control_Default", defBox.Text.Trim(), false);
                    Set("Control_Cancel", cancelBox.Text.Trim(), false);
                    // The tree label becomes something like "Welcome  ·  370 x 270", or just "370
                    // x 270" when the title is empty.
                    item.Update(item.Name, (titleB.Text.Length > 0 ? titleB.Text + "  ·  " : "") + wB.Text + " x " + hB.Text);
                }
                else
                {
                    Set("Type", typeBox.Text.Trim(), true);
                    Set("X", xB.Text.Trim(), true);
                    Set("Y", yB.Text.Trim(), true);
                    Set("Width", cwB.Text.Trim(), true);
                    Set("Height", chB.Text.Trim(), true);
                    Set("Property", propB.Text.Trim(), false);
                    Set("Text", textB.Text, false);
                    Set("Control_Next", nextB.Text.Trim(), false);
                    Set("Help", helpB.Text.Trim(), false);
                    // A control's tree label shows its type.
                    item.Update(item.Name, typeBox.Text.Trim());
                }
                UpdateEditCount();
                // The second line appears only when a bit outside the checkbox mask is set. With
                // kept bits 0x40, the raw line reads "Attributes 69  (0x45)" followed by "kept
                // from the original: 0x40".
                rawText.Text = $"Attributes {attrs}  (0x{attrs:X})" + (attrs != (attrs & known) ? $"\nkept from the original: 0x{rawAttr & ~known:X}" : "");
            }

            void Set(string col, string value, bool @required = false)
            {
                // A table that lacks the column is left untouched.
                if (!row.Table.Columns.Contains(col))
                {
                    return;
                }
                // An empty value becomes DBNull unless the column is marked as required.
                row[col] = value.Length > 0 || @required ? value : System.DBNull.Value;
            }

            // Ticks each flag box whose bit is set in the Attributes value the row opened with.
            void RefreshAttrFlags()
            {
                rawText.Text = $"Attributes {rawAttr}  (0x{rawAttr:X})";
                // A box is ticked only when all of the bits in its mask are set in the opening
                // value.
                foreach ((CheckBox check, int bit) in attrBoxes) check.IsChecked = (rawAttr & bit) == bit;
            }
        }

        void DlgSubTab_Click(object sender, RoutedEventArgs e)
        {
            // The button's string Tag picks the sub-table, and the grid is rebound only when a
            // dialog item is selected.
            if (sender is Button b && b.Tag is string t) _dlgSubTab = t;
            if (DlgTree?.SelectedItem is DlgItem it) BindDlgSubTable(it);
        }

        void BindDlgSubTable(DlgItem item)
        {
            if (DlgSubGrid == null || item.Row == null) return;

            // "conditions" and "mapping" choose their own tables. Any other value, including an
            // unset one, falls back to ControlEvent.
            var (table, cols) = _dlgSubTab switch
            {
                "conditions" => ("ControlCondition", new[] { "Control_", "Action", "Condition" }),
                "mapping" => ("EventMapping", new[] { "Control_", "Event", "Attribute" }),
                _ => ("ControlEvent", new[] { "Control_", "Event", "Argument", "Condition", "Ordering" }),
            };
            // When the table cannot be obtained or created, the grid is emptied.
            var st = EnsureTableOrCreate(table);
            if (st == null) { DlgSubGrid.ItemsSource = null; return; }

            // A dialog matches on Dialog_ only, so it lists the rows of all its controls. A
            // control also has to match on Control_.
            string filter = "Dialog_ = " + SqlLit(item.DialogName);
            if (item.Kind == DlgKind.Control) filter += " AND Control_ = " + SqlLit(item.Name);

            // Sorting by Control_ groups the rows by control when a whole dialog is shown.
            var view = new DataView(st.Data) { RowFilter = filter, Sort = "Control_" };
            DlgSubGrid.Columns.Clear();
            // Only the columns that exist in the table get a grid column. Condition and Argument
            // are given a wider share of the width.
            foreach (var name in cols)
                if (st.Data.Columns.Contains(name))
                    DlgSubGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = name,
                        Binding = new System.Windows.Data.Binding(name),
                        Width = (name is "Condition" or "Argument") ? new DataGridLength(1.6, DataGridLengthUnitType.Star)
                                                                    : new DataGridLength(1, DataGridLengthUnitType.Star),
                    });
            DlgSubGrid.ItemsSource = view;
            // The count is taken from the filtered view, so it matches what the grid shows.
            if (DlgSubTitle != null) DlgSubTitle.Text = $"{table}  ({view.Count})" + (item.Kind == DlgKind.Dialog ? "  for the whole dialog" : "  for this control");
        }

        void DlgSubAdd_Click(object sender, RoutedEventArgs e)
        {
            if (DlgTree?.SelectedItem is not DlgItem item || item.Row == null) return;
            string table = _dlgSubTab switch { "conditions" => "ControlCondition", "mapping" => "EventMapping", _ => "ControlEvent" };
            var st = EnsureTableOrCreate(table);
            if (st == null) return;
            var row = st.Data.NewRow();
            if (st.Data.Columns.Contains("Dialog_")) row["Dialog_"] = item.DialogName;
            // A row added under a dialog is given the dialog's first control, or an empty name
            // when the dialog has no controls.
            if (st.Data.Columns.Contains("Control_")) row["Control_"] = item.Kind == DlgKind.Control ? item.Name : (item.Children.FirstOrDefault()?.Name ?? "");
            st.Data.Rows.Add(row);
            UpdateEditCount();
            BindDlgSubTable(item);
        }

        void DlgSubDel_Click(object sender, RoutedEventArgs e)
        {
            if (DlgSubGrid?.SelectedItem is not DataRowView drv) return;
            if (DlgTree?.SelectedItem is not DlgItem item) return;
            // A deleted row drops out of the rebound view, and a row that was only added is
            // removed from the table altogether.
            if (drv.Row.RowState != DataRowState.Deleted) drv.Row.Delete();
            UpdateEditCount();
            BindDlgSubTable(item);
        }

        /// <summary>
        /// Returns the value after the first case-insensitive match of the flag followed by a
        /// space, skipping any extra spaces. A quoted value runs to the next quote that has no
        /// backslash before it, and inner \" become ". For `/tn "My Task" /sc DAILY`, /tn gives My
        /// Task. Without quotes, the value ends at the next space.
        /// </summary>
        static string TaskFlag(string cmd, string flag)
        {
            int p = cmd.IndexOf(flag + " ", StringComparison.OrdinalIgnoreCase);
            if (p < 0) return "";
            int start = p + flag.Length + 1;
            while (start < cmd.Length && cmd[start] == ' ') start++;
            if (start >= cmd.Length) return "";
            if (cmd[start] == '"')
            {
                int end = start + 1;
                while (end < cmd.Length && (cmd[end] != '"' || cmd[end - 1] == '\\')) end++;
                // When there is no closing quote, end stops at the end of the string and the rest
                // of the string is returned.
                return cmd.Substring(start + 1, Math.Max(0, end - start - 1)).Replace("\\\"", "\"");
            }
            int sp = cmd.IndexOf(' ', start);
            return sp < 0 ? cmd.Substring(start) : cmd.Substring(start, sp - start);
        }

        /// <summary>
        /// For a /tr value written as `"\"C:\p.exe\" -x"`, TaskFlag returns `"C:\p.exe" -x`, which
        /// splits into Program C:\p.exe and Arguments -x.
        /// </summary>
        static TaskData ParseTaskCommand(string key, string cmd)
        {
            var d = new TaskData { Key = key, TaskName = TaskFlag(cmd, "/tn") };
            var tr = TaskFlag(cmd, "/tr").Trim();
            if (tr.StartsWith("\"", StringComparison.Ordinal))
            {
                int q = tr.IndexOf('"', 1);
                // With no closing quote, the whole value with its quotes stripped becomes the
                // program and no arguments are set.
                if (q > 0) { d.Program = tr.Substring(1, q - 1); d.Arguments = tr.Substring(q + 1).Trim(); }
                else d.Program = tr.Trim('"');
            }
            else
            {
                // An unquoted /tr value is split at its first space into program and arguments.
                int sp = tr.IndexOf(' ');
                d.Program = sp < 0 ? tr : tr.Substring(0, sp);
                d.Arguments = sp < 0 ? "" : tr.Substring(sp + 1).Trim();
            }
            var sc = TaskFlag(cmd, "/sc").ToUpperInvariant();
            // Schedule, Interval, StartTime and RunAs keep the TaskData values when their flag is
            // absent. StartDate and Password become empty strings instead.
            if (sc.Length > 0) d.Schedule = sc;
            var mo = TaskFlag(cmd, "/mo"); if (mo.Length > 0) d.Interval = mo;
            var st = TaskFlag(cmd, "/st"); if (st.Length > 0) d.StartTime = st;
            d.StartDate = TaskFlag(cmd, "/sd");
            var ru = TaskFlag(cmd, "/ru"); if (ru.Length > 0) d.RunAs = ru;
            d.Password = TaskFlag(cmd, "/rp");
            // Highest is true only for /rl HIGHEST, in any letter case.
            d.Highest = TaskFlag(cmd, "/rl").Equals("HIGHEST", StringComparison.OrdinalIgnoreCase);
            return d;
        }

        static string BuildTaskCreate(TaskData d)
        {
            var sch = TaskSchedules.FirstOrDefault(x => x.Code == d.Schedule);
            // With arguments, or when the program contains a space, the program is wrapped in \"
            // inside the outer quotes, so schtasks receives "prog" args as one /tr value. Otherwise
            // the program is simply quoted. Quotes inside Arguments are written as \".
            string args = d.Arguments.Trim().Replace("\"", "\\\"");
            // Program C:\Tools\run.exe with argument -q gives `"\"C:\Tools\run.exe\" -q"`, while
            // [INSTALLDIR] with no arguments gives `"[INSTALLDIR]"`. ParseTaskCommand reads both
            // forms back.
            string cmd = args.Length > 0 || d.Program.Contains(' ')
                ? "\"\\\"" + d.Program + "\\\"" + (args.Length > 0 ? " " + args : "") + "\""
                : "\"" + d.Program + "\"";
            // /f makes schtasks replace a task of the same name without asking.
            var b = new StringBuilder("schtasks.exe /create /f");
            b.Append(" /tn \"").Append(d.TaskName).Append('"');
            b.Append(" /tr ").Append(cmd);
            // /sc is always written, but /mo, /st and /sd appear only when the chosen schedule
            // allows them and the field is not blank.
            b.Append(" /sc ").Append(d.Schedule);
            if (sch.HasMod && d.Interval.Trim().Length > 0) b.Append(" /mo ").Append(d.Interval.Trim());
            if (sch.HasStart && d.StartTime.Trim().Length > 0) b.Append(" /st ").Append(d.StartTime.Trim());
            if (sch.HasStart && d.StartDate.Trim().Length > 0) b.Append(" /sd ").Append(d.StartDate.Trim());
            if (d.RunAs.Trim().Length > 0) b.Append(" /ru \"").Append(d.RunAs.Trim()).Append('"');
            // Unlike RunAs, the password is written without being trimmed.
            if (d.Password.Length > 0) b.Append(" /rp \"").Append(d.Password).Append('"');
            if (d.Highest) b.Append(" /rl HIGHEST");
            return b.ToString();
        }

        static string BuildTaskRemove(TaskData d)
            => "schtasks.exe /delete /f /tn \"" + d.TaskName + "\"";

        void ShowTasksForm(TableState caSt)
        {
            _taskCaSt = caSt;
            var managed = new List<TaskItem>();
            var custom = new List<TaskItem>();
            // Rows whose Action starts with the create prefix are managed tasks, and the rest of
            // the Action is their key. Other rows that mention schtasks in Target, except remove
            // actions, are listed without being parsed.
            foreach (DataRow row in caSt.Data.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                string action = Col(row, "Action"), target = Col(row, "Target");
                if (action.StartsWith(TaskCreatePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var d = ParseTaskCommand(action.Substring(TaskCreatePrefix.Length), target);
                    var sch = TaskSchedules.FirstOrDefault(x => x.Code == d.Schedule);
                    // A task with no /tn is labelled by its action name, and an unknown schedule
                    // is labelled by its raw code.
                    managed.Add(new TaskItem(d.TaskName.Length > 0 ? d.TaskName : action, sch.Label ?? d.Schedule)
                    { CreateRow = row, Key = d.Key, Managed = true });
                }
                else if (!action.StartsWith(TaskRemovePrefix, StringComparison.OrdinalIgnoreCase)
                         && target.IndexOf("schtasks", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    custom.Add(new TaskItem(action, "custom action written elsewhere") { CreateRow = row });
                }
            }
            // Each managed task is paired with the first live row whose Action is the remove
            // prefix plus its key, compared without regard to case. RemoveRow stays null when no
            // such row exists.
            foreach (var m in managed)
                foreach (DataRow r in caSt.Data.Rows)
                    if (r.RowState != DataRowState.Deleted && string.Equals(Col(r, "Action"), TaskRemovePrefix + m.Key, StringComparison.OrdinalIgnoreCase)) { m.RemoveRow = r; break; }

            // Managed tasks are sorted by name. The custom group is added after them, so it is
            // always the last child of the root.
            managed.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            var root = new TaskItem("Scheduled Tasks", managed.Count == 1 ? "1 task" : managed.Count + " tasks") { IsRoot = true, IsExpanded = true };
            foreach (var m in managed) root.Children.Add(m);
            if (custom.Count > 0)
            {
                var grp = new TaskItem("Other schtasks custom actions", custom.Count + " found, not written by SwiftPack") { IsExpanded = true };
                foreach (var c in custom) grp.Children.Add(c);
                root.Children.Add(grp);
            }
            if (TaskTree != null) TaskTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<TaskItem> { root };
            if (TaskCount != null) TaskCount.Text = root.Summary;
            ClearTaskEditor();
            if (FormTasksPanel != null) FormTasksPanel.Visibility = Visibility.Visible;
            // Nothing is selected when the first child is the custom group, which happens when
            // there are no managed tasks.
            if (root.Children.Count > 0 && root.Children[0].Managed) root.Children[0].IsSelected = true;
        }

        void TaskTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The root and the custom group have no CreateRow, so selecting them clears the
            // editor. Custom items do have a CreateRow and open the editor.
            if (e.NewValue is TaskItem t && t.CreateRow != null) ShowTaskEditor(t); else ClearTaskEditor();
        }

        void ClearTaskEditor() { if (TaskEditorHost != null) TaskEditorHost.Content = null; }

        void TaskMenu_Opened(object sender, RoutedEventArgs e)
        {
            var t = TaskTree?.SelectedItem as TaskItem;
            // New is enabled with nothing selected or with the root selected, and Delete is
            // enabled only on a managed task.
            SetMenuItemEnabled(MiTaskNew, t == null || t.IsRoot);
            SetMenuItemEnabled(MiTaskDelete, t?.Managed ?? false);
        }

        void PlaceTaskAction(string action, string after, string condition)
        {
            // The condition can be set only after ScheduleCa has placed the row. When no sequence
            // row is found, no condition is written.
            ScheduleCa("InstallExecuteSequence", action, after);
            var seq = EnsureTableCached("InstallExecuteSequence");
            var row = seq == null ? null : FindCaSeqRow(seq, action);
            if (row != null && row.Table.Columns.Contains("Condition")) row["Condition"] = condition;
        }

        void TaskNew_Click(object sender, RoutedEventArgs e)
        {
            var st = _taskCaSt ?? EnsureTableOrCreate("CustomAction");
            if (st == null) return;
            string name = PromptText("New Scheduled Task", "Task name", "My Task");
            if (string.IsNullOrWhiteSpace(name)) return;

            // UniqueKey makes the prefixed action name unique in the table, and stripping the
            // prefix again leaves the bare key used for both actions.
            var d = new TaskData { Key = UniqueKey(st.Data, "Action", TaskCreatePrefix + SanitizeKey(name.Trim())).Replace(TaskCreatePrefix, ""), TaskName = name.Trim(), Program = "[INSTALLDIR]" };

            void MakeCa(string action, string target)
            {
                var row = st.Data.NewRow();
                row["Action"] = action;
                if (st.Data.Columns.Contains("Type")) row["Type"] = TaskCaType.ToString();
                // Source names the SystemFolder directory, and Target holds the schtasks command
                // line.
                if (st.Data.Columns.Contains("Source")) row["Source"] = "SystemFolder";
                if (st.Data.Columns.Contains("Target")) row["Target"] = target;
                st.Data.Rows.Add(row);
            }
            MakeCa(TaskCreatePrefix + d.Key, BuildTaskCreate(d));
            MakeCa(TaskRemovePrefix + d.Key, BuildTaskRemove(d));
            // The create action runs after InstallFiles, and only on first install. The remove
            // action runs after InstallInitialize, and only when the whole product is being
            // removed.
            PlaceTaskAction(TaskCreatePrefix + d.Key, "InstallFiles", "NOT Installed");
            PlaceTaskAction(TaskRemovePrefix + d.Key, "InstallInitialize", "REMOVE=\"ALL\"");
            UpdateEditCount();
            // Rebuilding the tree replaces its items, so the new task can only be selected
            // afterwards, by name.
            ShowTasksForm(st);
            SelectTaskByName(d.TaskName);
        }

        void TaskDelete_Click(object sender, RoutedEventArgs e)
        {
            if (TaskTree?.SelectedItem is not TaskItem t || !t.Managed) return;
            var st = _taskCaSt ?? EnsureTableCached("CustomAction");
            if (st == null) return;
            if (MstMessage("Delete the task “" + t.Name + "” and both of its custom actions?", "Delete Task", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Sequence rows are found by action name, so they are deleted whether or not a paired
            // CustomAction row exists.
            foreach (string action in new[] { TaskCreatePrefix + t.Key, TaskRemovePrefix + t.Key })
            {
                var seq = EnsureTableCached("InstallExecuteSequence");
                var row = seq == null ? null : FindCaSeqRow(seq, action);
                if (row != null && row.RowState != DataRowState.Deleted) row.Delete();
            }
            // RemoveRow is skipped when no remove action was paired with the task.
            foreach (var row in new[] { t.CreateRow, t.RemoveRow })
            {
                if (row == null) continue;
                if (row.RowState != DataRowState.Deleted) row.Delete();
            }
            UpdateEditCount();
            ShowTasksForm(st);
        }

        void SelectTaskByName(string name)
        {
            var roots = TaskTree?.ItemsSource as System.Collections.IEnumerable;
            if (roots == null) return;
            foreach (var r in roots) if (r is TaskItem root)
                {
                    root.IsExpanded = true;
                    // Only direct children of the root are searched. The first match by
                    // case-insensitive name wins, so when two tasks share a name the one that
                    // sorts first is selected.
                    foreach (var c in root.Children) if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) { c.IsSelected = true; return; }
                }
        }
    }
}
