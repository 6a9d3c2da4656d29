/*
 * Builds the dialogs that edit an installer package's install folder and its launch conditions,
 * plus small helpers for buttons, inputs and wheel scrolling that the dialogs share. The folder
 * picker shows a tree of the package's directories, preselects the current or detected install
 * folder, and returns the text in its box, or null on Cancel. For launch conditions,
 * LaunchConditionRows reads the cached LaunchCondition table and leaves out deleted rows and rows
 * in MarkedDelete. The page field shows a count of those rows, the editing dialog writes each
 * keystroke back into its row through LaunchCondSet, and LaunchCondCommitOk checks the rows for
 * blank or repeated keys. Both condition editors take property names from ConditionProperties and
 * operators from MsiConditionOperators and put them in at the caret.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        //  Lets the user pick the install folder from the package's Directory tree, or type one.
        private string PickInstallDirectory(string current)
        {
            // An empty tree ends the picker with null after a warning, which is the same value
            // Cancel returns, so a caller sees both cases alike.
            var dirs = BuildInstallDirTree();
            if (dirs.Count == 0) {
                MstMessage("This package has no Directory table, so there are no install folders to choose from.",
                           "Select install folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            var win = BuildNewDialog("Select install folder"); //Create Dialog
            // host is the dialog's content grid: column 0 holds labels and icons, column 1 holds
            // values, and full-width rows span both.
            var (_, host, boxBg, boxBdr, lblFg, valFg, secondary) = BuildNewDialogShell(win, "Select install folder");//Create Dialog
            win.Width = 560; //Custom width
            win.MaxWidth = 560;

            // r is the next free host row; each block adds a RowDefinition, places its controls at
            // r, then increments it, so the code order is the order shown on screen.
            int r = 0;
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var note = new TextBlock {
                Text = "Folders this package installs to. The number beside each one is how many files land in it and everything under it.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = valFg, Margin = new Thickness(0, 2, 0, 8)
            };
            Grid.SetRow(note, r); Grid.SetColumn(note, 0); Grid.SetColumnSpan(note, 2);
            host.Children.Add(note);
            r++;

            var tree = new TreeView {
                Height = 300, FontSize = 12, Foreground = valFg,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4)
            };
            tree.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            // The same translucent brush is set for the active and inactive highlight keys, so the
            // chosen folder stays tinted after focus moves to the text box below.
            var selBg = new SolidColorBrush(Color.FromArgb(0x55, 0x6C, 0x63, 0xFF));
            tree.Resources[SystemColors.HighlightBrushKey] = selBg;
            tree.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = selBg;
            tree.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
            tree.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;

            var iconBrush = new SolidColorBrush(Color.FromRgb(0x4C, 0x9A, 0xFF));

            var items = new List<TreeViewItem>();
            // The flat list keeps the items in display order for the preselection below.
            foreach (var node in dirs) AddInstallDirNode(node, tree.Items, items, iconBrush);
            var treeView = RoundWrapControl(tree, boxBg, boxBdr);
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(treeView, r); Grid.SetColumn(treeView, 0); Grid.SetColumnSpan(treeView, 2);
            host.Children.Add(treeView);
            r++;

            NdAddSpacer(host, r++, 8);

            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = "Folder", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox {
                FontSize = 12, Padding = new Thickness(8, 5, 8, 5), Background = Brushes.Transparent, Foreground = valFg,
                BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Where the package installs. Add a name onto the end to install into a subfolder of the selected folder."
            };
            var boxWrap = new Border { Background = boxBg, BorderBrush = boxBdr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = box };
            boxWrap.SnapsToDevicePixels = true;
            Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
            Grid.SetRow(boxWrap, r); Grid.SetColumn(boxWrap, 1);
            host.Children.Add(lbl);
            host.Children.Add(boxWrap);
            r++;

            // Picking a folder overwrites whatever is in the box with that node's bracketed form.
            // Typing in the box never changes the tree selection, so the box text is what OK
            // returns.
            tree.SelectedItemChanged += (_, e) => {
                if (tree.SelectedItem is not TreeViewItem nodeItem) return;
                if (nodeItem.Tag is not InstallDirNode node) return;
                box.Text = node.Bracketed;
            };

            //Pre-select the row already stored in Directory.DefaultDir.
            string norm = (current ?? "").Trim();
            // First choice is an exact, case-insensitive match of the trimmed current value
            // against each node's bracketed form, in display order. The first match wins.
            TreeViewItem found = null;
            foreach (var it in items) {
                if (it.Tag is InstallDirNode n && string.Equals(n.Bracketed, norm, StringComparison.OrdinalIgnoreCase)) { found = it; break; }
            }
            if (found == null) {
                string sysKey = "";
                // Any exception from detection leaves sysKey empty, which skips the fallback match
                // on Key and leaves nothing selected.
                try { sysKey = DetectInstallDirectoryKey(); } catch { }
                if (sysKey.Length > 0) {
                    foreach (var it in items) {
                        if (it.Tag is InstallDirNode n && string.Equals(n.Key, sysKey, StringComparison.OrdinalIgnoreCase)) { found = it; break; }
                    }
                }
            }

            // Only the top level is expanded by default; deeper levels open only along the path to
            // the preselected item.
            foreach (var root in tree.Items.OfType<TreeViewItem>()) root.IsExpanded = true;
            if (found != null) {
                // A top-level item's Parent is the TreeView itself, not a TreeViewItem, so the
                // climb stops there after expanding each ancestor.
                var anc = found.Parent as TreeViewItem;
                while (anc != null) { anc.IsExpanded = true; anc = anc.Parent as TreeViewItem; }
                found.IsSelected = true;
                //Scroll to that row on open rather than leaving it off-screen.
                var hit = found;
                // Scrolling waits for ContentRendered, when the items have a layout to scroll to.
                // A failure there only leaves the row where it is.
                win.ContentRendered += (_, _) => { try { hit.BringIntoView(); hit.Focus(); } catch { } };
            }
            // This runs after the preselection so the caller's own text stays in the box, even
            // when selecting a node has just written that node's bracketed form. For example, a
            // current value with a subfolder name added does not match any node exactly, so the
            // folder may be found through the detected key, but the box still shows the full
            // current value.
            if (norm.Length > 0) box.Text = norm;

            NdAddSpacer(host, r++, 8);

            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon(); Grid.SetRow(icon, r); Grid.SetColumn(icon, 0); host.Children.Add(icon);

            // result stays null unless OK is pressed, so closing from the title bar counts as
            // Cancel. OK returns the trimmed text, which may be an empty string, and that is
            // distinct from null.
            string result = null;

            var btns = NdMakeButtons(secondary,
                ("✔ OK",      () => { result = (box.Text ?? "").Trim(); win.Close(); }),
                ("✕ Cancel",  () => { result = null; win.Close(); }));
            Grid.SetRow(btns, r); Grid.SetColumn(btns, 1); host.Children.Add(btns);

            // Escape in the box cancels just as the Cancel button does.
            box.KeyDown += (_, e) => { if (e.Key == Key.Escape) { result = null; win.Close(); } };
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Returns the live condition rows in table order, which is also the numbering the dialog
        /// shows. The list is empty when the table is not cached or has no Condition column. Rows
        /// that are Deleted, or queued in MarkedDelete until commit, are left out.
        /// </summary>
        private List<DataRow> LaunchConditionRows()
        {
            var rv = new List<DataRow>();
            var st = EnsureTableCached("LaunchCondition");
            if (st == null || !st.Data.Columns.Contains("Condition")) return rv;
            foreach (DataRow row in st.Data.Rows) {
                if (row.RowState == DataRowState.Deleted || st.MarkedDelete.Contains(row)) continue;
                rv.Add(row);
            }
            return rv;
        }

        //Shows the install conditions as a count. The full list is edited in its own dialog.
        private void RefreshLaunchConditionField()
        {
            // With no field to update there is nothing to do.
            if (FpLaunchCond == null) return;
            int n = 0;
            // Any failure while counting shows "None".
            try { n = LaunchConditionRows().Count; } catch { }
            // Worked cases: 0 rows gives "None", 1 gives "1 condition", 3 gives "3 conditions".
            FpLaunchCond.Text = n == 0 ? "None" : (n == 1 ? "1 condition" : $"{n} conditions");
        }

        /// <summary>
        /// Writes one cell of a condition row and counts it as an edit. Deleted rows and columns
        /// the table lacks are ignored.
        /// </summary>
        private void LaunchCondSet(DataRow row, string column, string value)
        {
            if (row.RowState == DataRowState.Deleted || !row.Table.Columns.Contains(column)) return;
            // Null counts as empty and the comparison is exact and ordinal. A TextChanged that
            // brings back the stored text changes nothing and adds no edit, while a change of case
            // does count.
            if (Cv(row[column]) == (value ?? "")) return;
            row[column] = value ?? "";
            UpdateEditCount();
        }

        //Condition is the table's primary key, so two blank rows, or two rows carrying the same
        //expression, cannot be allowed to reach the database and throw at commit instead.
        private bool LaunchCondCommitOk()
        {
            // Expressions are trimmed and compared without case, so " VersionNT" and "versionnt"
            // count as the same key. Only rows LaunchConditionRows returns are checked, so queued
            // deletions cannot clash. An empty list passes, and only the first problem found is
            // reported.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in LaunchConditionRows()) {
                string expr = Cv(row["Condition"]).Trim();
                if (expr.Length == 0) {
                    MstMessage("One of the conditions is blank. Fill it in, or remove that row.",
                               "Install condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                if (!seen.Add(expr)) {
                    MstMessage("Two rows carry the condition:\n\n" + expr
                               + "\n\nThe condition is the table's key, so it has to be unique.",
                               "Install condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            return true;
        }

        //Property names a condition can reference: the standard Windows Installer ones plus any
        //the package defines in its Property table.
        private List<string> ConditionProperties()
        {
            // A case-insensitive sorted set removes duplicates and orders names alphabetically.
            // The standard names go in first, so their spelling is kept when the Property table
            // repeats one in another case.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in MsiConditionProperties) names.Add(x);
            var st = EnsureTableCached("Property");
            if (st != null && st.Data.Columns.Contains("Property")) {
                foreach (DataRow row in st.Data.Rows) {
                    // Blank property names are skipped so they never appear as choices.
                    if (row.RowState == DataRowState.Deleted) continue;
                    string p = Cv(row["Property"]);
                    if (p.Length > 0) names.Add(p);
                }
            }
            return new List<string>(names);
        }

        private void BtnEditLaunchCond_Click(object sender, RoutedEventArgs e)
        {
            // With no package open the button does nothing.
            if (_msiPath.Length == 0) return;
            var st = EnsureTableCached("LaunchCondition");
            // Both columns are needed because each card binds one box to Condition and one to
            // Description.
            if (st == null || !st.Data.Columns.Contains("Condition") || !st.Data.Columns.Contains("Description")) {
                MstMessage("This package has no LaunchCondition table, so it has no install condition to edit. "
                           + "Conditions can be edited in packages that already define the table.",
                           "Install condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ShowLaunchConditionDialog(st);
            // Runs after the modal dialog closes, so the page field shows the final count.
            RefreshLaunchConditionField();
        }

        private void ShowLaunchConditionDialog(TableState st)
        {
            var win = BuildNewDialog("Install condition");
            win.Width = 720;
            win.MaxWidth = 720;
            // Same layout as the folder picker: labels in host column 0, values in column 1.
            var (_, host, boxBg, boxBdr, lblFg, valFg, secondary) = BuildNewDialogShell(win, "Install condition");

            int r = 0;
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var note = new TextBlock {
                Text = "The install stops when one of these evaluates to false, and that row's message is shown. "
                       + "An empty list lets the package install unconditionally.",
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = lblFg, Margin = new Thickness(0, 2, 0, 8)
            };
            Grid.SetRow(note, r); Grid.SetColumn(note, 1);
            host.Children.Add(note);
            r++;

            var list = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock {
                Text = "Conditions", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = lblFg, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 8, 0)
            };
            var scroll = new ScrollViewer {
                Content = list, MaxHeight = 340, Margin = new Thickness(0, 0, 0, 8),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
            Grid.SetRow(scroll, r); Grid.SetColumn(scroll, 1);
            host.Children.Add(lbl);
            host.Children.Add(scroll);
            r++;

            // One entry per displayed row, in order. It pairs each card's border with its
            // condition box so Highlight can restyle the borders and Insert can fall back to the
            // first box.
            var cards = new List<(Border card, TextBox cond)>();
            // active is the card drawn with the accent border; lastCond is the box that last had
            // keyboard focus. Insert tries lastCond first.
            TextBox active = null;
            //Last condition the caret was in. Properties and operators go in at its caret.
            TextBox lastCond = null;
            var accent = Application.Current.TryFindResource("DlgBtnBlueBorderBrush") as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5));

            void RebuildList()
            {
                // Every card is rebuilt from the table, so the old boxes are gone and lastCond is
                // cleared with them. active is not cleared, but each AddRow highlights its own
                // box, so after a rebuild the last card is the highlighted one.
                list.Children.Clear();
                cards.Clear();
                lastCond = null;

                //Each row gets its own number and its own delete button, so a long list can still
                //be walked one condition at a time without losing track of which message belongs
                //to which expression.
                void AddRow(DataRow row)
                {
                    // Numbers run from 1 in list order. After a delete the rebuild numbers the
                    // rows again from 1.
                    int n = cards.Count + 1;

                    var tag = new TextBlock {
                        Text = n.ToString(), FontSize = 10, FontWeight = FontWeights.Bold,
                        Foreground = accent, Opacity = 0.8,
                        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
                    };
                    var tagWrap = new Border {
                        Width = 22, MinHeight = 26, BorderBrush = accent, BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 8, 0),
                        Child = tag, VerticalAlignment = VerticalAlignment.Top
                    };
                    tagWrap.SnapsToDevicePixels = true;

                    // A row added in this session is removed at once; any other is only marked for
                    // deletion and stays in the table until commit. The rebuild removes its card and
                    // renumbers the rest.
                    var del = NdMakeOutlineButton("➖", onClick: () => { if (row.RowState == DataRowState.Added) row.Delete(); else st.MarkedDelete.Add(row); UpdateEditCount(); RebuildList(); RefreshLaunchConditionField(); });
                    del.FontSize = 11; del.MinHeight = 22; del.Padding = new Thickness(10, 2, 10, 2);
                    del.VerticalAlignment = VerticalAlignment.Top;
                    del.Margin = new Thickness(8, 4, 0, 0);

                    // The TextChanged handler is attached after the box is filled with the stored
                    // text, so building a card does not count as an edit. After that each
                    // keystroke goes straight into the row.
                    var cond = CondInputBox(Cv(row["Condition"]));
                    cond.ToolTip = "The MSI expression.";
                    cond.TextChanged += (_, __) => LaunchCondSet(row, "Condition", cond.Text);
                    // Focus both highlights this card and makes it the target for the Insert
                    // buttons.
                    cond.GotKeyboardFocus += (_, __) => { Highlight(cond); RememberCaret(cond); };
                    var condHost = new DockPanel();
                    // The delete button is docked right first, so it sits at the far edge with the
                    // number tag to its left. The condition box is added last and fills the rest,
                    // because the last child of a DockPanel fills the remaining space.
                    DockPanel.SetDock(del, Dock.Right); condHost.Children.Add(del);
                    DockPanel.SetDock(tagWrap, Dock.Right); condHost.Children.Add(tagWrap);
                    condHost.Children.Add(cond);

                    // The row's Description, the message shown when its condition fails. It is
                    // written back through LaunchCondSet like the condition.
                    var msg = InputBox(Cv(row["Description"]));
                    msg.TextChanged += (_, __) => LaunchCondSet(row, "Description", msg.Text);
                    var msgLbl = new TextBlock {
                        Text = "Check", FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
                    };
                    var msgHost = new DockPanel();
                    DockPanel.SetDock(msgLbl, Dock.Left); msgHost.Children.Add(msgLbl);
                    msgHost.Children.Add(msg);

                    var stack = new StackPanel();
                    stack.Children.Add(condHost);
                    stack.Children.Add(msgHost);

                    var card = new Border {
                        Background = Brushes.Transparent, BorderBrush = boxBdr,
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6),
                        Child = stack
                    };
                    card.SnapsToDevicePixels = true;
                    list.Children.Add(card);
                    cards.Add((card, cond));
                    Highlight(cond);
                }

                foreach (var row in LaunchConditionRows()) AddRow(row);
            }

            // Draws the accent border on the card whose condition box is target and the plain
            // border on every other card.
            void Highlight(TextBox target)
            {
                active = target;
                foreach (var c in cards) c.card.BorderBrush = ReferenceEquals(c.cond, active) ? accent : boxBdr;
            }

            void RememberCaret(TextBox t)
            {
                // A null box keeps the previous target.
                if (t == null) return;
                lastCond = t;
            }
            // First build of the cards. Delete and Add call it again later.
            RebuildList();

            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var buildLbl = new TextBlock {
                Text = "Build", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = lblFg, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 8, 0)
            };
            // Three columns for label, picker and button. Row 0 holds the note and rows 1 and 2
            // the two pickers.
            var builder = new Grid { Margin = new Thickness(0, 0, 4, 8) };
            builder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            builder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            builder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 3; i++) builder.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(buildLbl, r); Grid.SetColumn(buildLbl, 0);
            Grid.SetRow(builder, r); Grid.SetColumn(builder, 1);
            host.Children.Add(buildLbl);
            host.Children.Add(builder);
            r++;

            var blurb = new TextBlock {
                Text = "Add properties and operators to the condition you are editing. Click into a condition first; it takes a highlighted border.",
                FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(blurb, 0); Grid.SetColumn(blurb, 0); Grid.SetColumnSpan(blurb, 3);
            builder.Children.Add(blurb);

            // name also selects the spacing rule used on insert ("Operators" is matched
            // literally). operatorsOnly makes the combo read-only, so only listed operators can be
            // chosen, while properties can also be typed.
            void AddInsertRow(int row, string name, string tip, IEnumerable<string> items, bool operatorsOnly)
            {
                var lb = new TextBlock {
                    Text = name, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2)
                };
                Grid.SetRow(lb, row); Grid.SetColumn(lb, 0);
                builder.Children.Add(lb);

                var itemList = new List<string>(items);
                var combo = new ComboBox {
                    Height = 32, MinWidth = 260, FontSize = 12, MaxDropDownHeight = 260,
                    Background = boxBg, BorderBrush = boxBdr, Foreground = valFg,
                    IsEditable = !operatorsOnly, IsTextSearchEnabled = true,
                    StaysOpenOnEdit = false, ToolTip = tip
                };
                ScrollViewer.SetHorizontalScrollBarVisibility(combo, ScrollBarVisibility.Disabled);
                // Both branches set the same items. Only the editable combo gets transparent
                // window and control brushes.
                if (!operatorsOnly) {
                    combo.Resources.Add(SystemColors.WindowBrushKey, Brushes.Transparent);
                    combo.Resources.Add(SystemColors.ControlBrushKey, Brushes.Transparent);
                    combo.ItemsSource = itemList;
                } else {
                    combo.ItemsSource = itemList;
                }

                var ins = MakeOutlineButton("Insert");
                ins.MinWidth = 60; ins.Height = 30; ins.FontSize = 11;
                ins.BorderBrush = null; ins.Background = Brushes.Transparent; ins.Margin = new Thickness(2, 0, 2, 0);
                ins.IsEnabled = false;

                // For the editable combo, text typing is caught through the routed TextChanged of
                // its inner text box. Insert is enabled while there is a selection or non-blank
                // text.
                combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, __) => {
                    ins.IsEnabled = combo.SelectedItem != null || !string.IsNullOrWhiteSpace(combo.Text);
                }));
                combo.SelectionChanged += (_, __) => {
                    ins.IsEnabled = combo.SelectedItem != null || !string.IsNullOrWhiteSpace(combo.Text);
                };
                // While the combo is closed and not focused, a wheel turn goes to the surrounding
                // scroll viewer. It is marked handled either way, so the combo itself never acts
                // on it.
                combo.PreviewMouseWheel += (sw, ew) => {
                    if (combo.IsDropDownOpen || combo.IsKeyboardFocusWithin) return;
                    if (!TryScrollOuter(ew)) ew.Handled = true;
                };
                ins.Click += (_, __) => {
                    string what = combo.SelectedItem is string s ? s : (combo.Text ?? "");
                    if (string.IsNullOrWhiteSpace(what)) return;

                    // The target is the last focused box, then the highlighted one, then the first
                    // card. With no cards at all nothing is inserted, but the picker is still
                    // cleared.
                    var tgt = lastCond ?? active;
                    if (tgt == null) tgt = cards.Count > 0 ? cards[0].cond : null;
                    if (tgt != null) {
                        string insert = what;

                        int caret = 0;
                        try { caret = tgt.SelectionStart; } catch { }
                        // SelectionStart is clamped to 0..Length, so the Substring calls cannot go
                        // out of range.
                        caret = Math.Max(0, Math.Min(caret, tgt.Text.Length));
                        string before = tgt.Text.Substring(0, caret);
                        string after = tgt.Text.Substring(caret);

                        //Operators read better as their own word, so pad whichever side did not
                        //already bring a space with it, and pad operators on both sides.
                        char last = before.Length > 0 ? before[before.Length - 1] : ' ';
                        if (name == "Operators") {
                            if (!char.IsWhiteSpace(last)) insert = " " + insert;
                            insert = insert + " ";
                        } else if (last != '(' && !char.IsWhiteSpace(last)) {
                            insert = " " + insert;
                        }
                        // Setting Text raises TextChanged, which stores the new expression in the
                        // row through LaunchCondSet. The caret is then put just after the inserted
                        // text.
                        tgt.Text = before + insert + after;
                        tgt.SelectionStart = (before + insert).Length;
                        tgt.Focus();
                    }
                    //Clear the picker for the next insert.
                    if (combo.IsEditable) combo.Text = "";
                    combo.SelectedIndex = -1;

                    // The picker is now empty, so Insert stays off until something is chosen
                    // again.
                    ins.IsEnabled = false;
                    combo.Focus();
                };

                Grid.SetRow(combo, row); Grid.SetColumn(combo, 1);
                Grid.SetRow(ins, row); Grid.SetColumn(ins, 2);
                builder.Children.Add(combo);
                builder.Children.Add(ins);
            }
            AddInsertRow(1, "Properties", "Properties this package defines, plus the standard ones Windows Installer sets itself. A name can also be typed in.", ConditionProperties(), false);
            // The operator picker is read-only, so only listed operators can be inserted.
            AddInsertRow(2, "Operators", "Comparison and logical operators a condition can use.", MsiConditionOperators, true);

            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon(); Grid.SetRow(icon, r); Grid.SetColumn(icon, 0); host.Children.Add(icon);

            var btns = NdMakeButtons(secondary,
                ("➕ Add condition", () => {
                    // The new row starts with an empty Condition and Description. It fails
                    // LaunchCondCommitOk until a condition is filled in. Its RowState is Added, so
                    // its delete button removes it outright.
                    var row = st.Data.NewRow();
                    row["Condition"] = "";
                    row["Description"] = "";
                    st.Data.Rows.Add(row);
                    UpdateEditCount();
                    RebuildList();
                    RefreshLaunchConditionField();
                    // The rebuild has already highlighted the last card; this call keeps that
                    // explicit for the new row.
                    if (cards.Count > 0) Highlight(cards[cards.Count - 1].cond);
                    // Scrolling and focus wait at Background priority until the new card has a
                    // layout. Focusing it also makes it the Insert target through
                    // GotKeyboardFocus.
                    Dispatcher.BeginInvoke(new Action(() => {
                        scroll.ScrollToEnd();
                        if (cards.Count > 0) cards[cards.Count - 1].cond.Focus();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }),
                ("✔ Done", () => { win.Close(); }));
            Grid.SetRow(btns, r); Grid.SetColumn(btns, 1);
            host.Children.Add(btns);

            win.ShowDialog();
        }

        //One input for one expression, wide and a few lines tall, with pickers that put
        //properties and operators in at the caret.
        private string PromptCondition(string title, string current)
        {
            // Same shell as the other dialogs, with cg as its content grid.
            var win = BuildNewDialog(title);
            var (_, cg, boxBg, boxBdr, lblFg, valFg, secondary) = BuildNewDialogShell(win, title);
            win.Width = 560;
            win.MaxWidth = 560;

            int r = 0;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock {
                Text = "Condition", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = lblFg, Margin = new Thickness(0, 2, 0, 4)
            };
            Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0); Grid.SetColumnSpan(lbl, 2);
            cg.Children.Add(lbl);
            r++;

            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // AcceptsReturn is false, so Enter does not add a line break. Long expressions wrap in
            // the fixed-height box and scroll when needed.
            var condBox = new TextBox {
                Text = current ?? "", FontSize = 12, FontFamily = new FontFamily("Consolas"),
                Height = 96, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false,
                VerticalContentAlignment = VerticalAlignment.Top,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(8, 6, 8, 6), Foreground = valFg,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                CaretBrush = valFg, SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x6C, 0x63, 0xFF))
            };
            var wrap = new Border { Background = boxBg, BorderBrush = boxBdr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = condBox };
            wrap.SnapsToDevicePixels = true;
            Grid.SetRow(wrap, r); Grid.SetColumn(wrap, 0); Grid.SetColumnSpan(wrap, 2);
            cg.Children.Add(wrap);
            r++;

            NdAddSpacer(cg, r++, 8);

            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var help = new TextBlock {
                Text = "Add properties and operators to the condition. Each one goes in at the caret, so it can be dropped "
                       + "into the middle of an expression as easily as onto the end. Leave the box empty to run unconditionally.",
                FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(help, r); Grid.SetColumn(help, 0); Grid.SetColumnSpan(help, 2);
            cg.Children.Add(help);
            r++;

            // Each call fills the next grid row at r and advances it, so the pickers appear in
            // call order.
            void AddPickerRow(string name, string tip, IEnumerable<string> items, bool operatorsOnly)
            {
                var lb = new TextBlock {
                    Text = name, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetRow(lb, r); Grid.SetColumn(lb, 0);
                cg.Children.Add(lb);

                var lst = new List<string>(items);
                var combo = new ComboBox {
                    Height = 30, MinWidth = 260, FontSize = 12, MaxDropDownHeight = 260,
                    Background = boxBg, BorderBrush = boxBdr, Foreground = valFg,
                    IsEditable = !operatorsOnly, IsTextSearchEnabled = true, StaysOpenOnEdit = false,
                    ToolTip = tip, ItemsSource = lst
                };
                ScrollViewer.SetHorizontalScrollBarVisibility(combo, ScrollBarVisibility.Disabled);
                // Both combos get the transparent brushes here, including the read-only operator
                // combo.
                combo.Resources.Add(SystemColors.WindowBrushKey, Brushes.Transparent);
                combo.Resources.Add(SystemColors.ControlBrushKey, Brushes.Transparent);

                var ins = MakeOutlineButton("Insert");
                ins.MinWidth = 60; ins.Height = 30; ins.FontSize = 11;
                ins.BorderBrush = null; ins.Background = Brushes.Transparent; ins.Margin = new Thickness(2, 0, 2, 0);
                ins.IsEnabled = false;

                void insertText()
                {
                    // Only operators are padded, and not "(", ")" or items starting with "~".
                    // Properties go in as they are.
                    string what = combo.SelectedItem is string s ? s : (combo.Text ?? "");
                    if (string.IsNullOrWhiteSpace(what)) return;
                    //Operators read better as their own word, but only where the caret is not
                    //already bringing a space along with it.
                    if (name == "Operators" && what != "(" && what != ")" && !what.StartsWith("~")) {
                        string t = condBox.Text;
                        int caret = Math.Max(0, Math.Min(condBox.SelectionStart, t.Length));
                        // Worked case: text "A", caret 1, "=": padBefore is true because 'A'
                        // precedes the caret, and padAfter is true at the end, giving "A = ".
                        // Between "(" and ")" neither side is padded. At caret 0 only the trailing
                        // space is added.
                        bool padBefore = caret == 0 || (!char.IsWhiteSpace(t[caret - 1]) && t[caret - 1] != '(');
                        bool padAfter = caret >= t.Length || (!char.IsWhiteSpace(t[caret]) && t[caret] != ')');
                        if (padBefore || padAfter) {
                            what = (padBefore && caret > 0 ? " " : "") + what + (padAfter ? " " : "");
                        }
                    }
                    // SelectedText replaces any selected text. The caret then moves past the
                    // inserted text, measured from SelectionStart, and the selection is cleared.
                    condBox.SelectedText = what;
                    condBox.CaretIndex = condBox.SelectionStart + what.Length;
                    if (combo.IsEditable) combo.Text = "";
                    combo.SelectedIndex = -1;
                    ins.IsEnabled = false;
                    condBox.Focus();
                }

                combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, __) => {
                    ins.IsEnabled = combo.SelectedItem != null || !string.IsNullOrWhiteSpace(combo.Text);
                }));
                combo.SelectionChanged += (_, __) => ins.IsEnabled = combo.SelectedItem != null || !string.IsNullOrWhiteSpace(combo.Text);
                combo.PreviewMouseWheel += (sw, ew) => { if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin && !TryScrollOuter(ew)) ew.Handled = true; };
                // Insert does all its work in insertText.
                ins.Click += (_, __) => { insertText(); };

                Grid.SetRow(combo, r); Grid.SetColumn(combo, 1);
                Grid.SetRow(ins, r); Grid.SetColumn(ins, 2);
                cg.Children.Add(combo);
                cg.Children.Add(ins);
                r++;
            }
            AddPickerRow("Properties", "Properties this package defines, plus the standard ones Windows Installer sets itself. A name can also be typed in.", ConditionProperties(), false);
            AddPickerRow("Operators", "Comparison and logical operators a condition can use.", MsiConditionOperators, true);

            NdAddSpacer(cg, r++, 8);

            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon(); Grid.SetRow(icon, r); Grid.SetColumn(icon, 0); cg.Children.Add(icon);

            // OK returns the text untrimmed, and an empty string means no condition. Cancel and
            // closing the window both return null.
            string result = null;
            var btns = NdMakeButtons(secondary,
                ("✔ OK", () => { result = condBox.Text ?? ""; win.Close(); }),
                ("✕ Cancel", () => { result = null; win.Close(); }));
            Grid.SetRow(btns, r); Grid.SetColumn(btns, 1);
            cg.Children.Add(btns);

            //Leave the caret at the end rather than with the whole expression selected, so typing
            //continues the condition instead of replacing it.
            win.ContentRendered += (_, __) => { condBox.Focus(); condBox.CaretIndex = condBox.Text?.Length ?? 0; };
            // The ContentRendered handler registered above runs after the dialog is laid out, so
            // focus and caret position apply to a visible box.
            win.ShowDialog();
            return result;
        }

        // A button drawn as an outline in the theme's border colour.
        private static Button MakeOutlineButton(string content) => new Button
        {
            Content = content, FontSize = 12, Cursor = Cursors.Hand, Padding = new Thickness(12, 4, 12, 4),
            Background = Brushes.Transparent, BorderThickness = new Thickness(1),
            BorderBrush = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray,
            Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
        };

        // An outline button of a dialog that runs onClick when pressed.
        private static Button NdMakeOutlineButton(string content, Action onClick)
        {
            // Brushes come from MakeOutlineButton, looked up once when the button is made, with
            // gray and black used when the theme lacks them.
            var b = MakeOutlineButton(content);
            b.Click += (_, __) => onClick();
            return b;
        }

        // A one-line text box in the theme's input colours.
        private static TextBox InputBox(string text) => new TextBox
        {
            Text = text ?? "", FontSize = 12, Padding = new Thickness(8, 5, 8, 5),
            Background = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White,
            BorderBrush = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray,
            Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // The input for one condition expression: monospaced, wrapping, with room below for the
        // message line.
        private static TextBox CondInputBox(string text)
        {
            // Starts from the themed InputBox and changes only font, wrapping and margin. The
            // bottom margin is the gap before the message line.
            var box = InputBox(text);
            box.FontFamily = new FontFamily("Consolas");
            box.TextWrapping = TextWrapping.Wrap;
            box.Margin = new Thickness(0, 0, 0, 6);
            return box;
        }

        // Hands a wheel turn to the nearest scroll viewer around the control under the mouse;
        // false when there is none.
        private static bool TryScrollOuter(MouseWheelEventArgs e)
        {
            // The walk starts at the parent of e.Source, so the source itself is never taken as
            // the scroll viewer. The first ScrollViewer found above it wins.
            for (var d = e.Source is DependencyObject s ? VisualTreeHelper.GetParent(s) : null; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is ScrollViewer sv)
                {
                    // A standard wheel notch has a Delta of 120, so the viewer moves 40 units up,
                    // or down when Delta is negative.
                    sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 3.0);
                    e.Handled = true;
                    return true;
                }
            return false;
        }
    }
}
