/*
 * Backs the custom action editor, the sequence table editor and the search bars of a WPF page that
 * edits a Windows Installer package. PromptCustomAction builds a modal dialog from the Nd* layout
 * helpers, prefills it from a CustomActionData and returns a new one on OK or null otherwise. The
 * sequence picker is rebuilt only when the package path changes, and RefreshSeqList then reloads
 * rows into _seqAll and reapplies the search. Each search keeps a FindNav whose Go list holds one
 * selection action per match. The Apply*Find methods rebuild that list, FindReset jumps to the
 * first match and FindStep moves with wrap-around. Tree matches are revealed by expanding
 * ancestors and then selecting the realized TreeViewItem on a later dispatcher pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ===================================================================
        //  Custom Action Editor
        // ===================================================================

        // Expands every root and selects the custom action with the given name.
        private void SelectCaByAction(string action)
        {
            // A null CaList or a non-enumerable ItemsSource makes this a silent no-op, and only
            // CaItem roots are searched.
            if (CaList?.ItemsSource is not System.Collections.IEnumerable roots) return;
            foreach (var o in roots)
                if (o is CaItem root)
                {
                    // Roots are expanded as they are visited, so roots after the one holding the
                    // match keep their current state.
                    root.IsExpanded = true;
                    foreach (var c in root.Children)
                        if (string.Equals(c.Action, action, StringComparison.OrdinalIgnoreCase))
                        {
                            // The first case-insensitive match wins and the search ends there,
                            // even if later roots hold the same name.
                            c.IsSelected = true;
                            return;
                        }
                }
        }

        // Distinct non-empty key values of a column from the cached table data, sorted.
        private List<(string Value, string Label)> KeysFrom(string table, string col)
        {
            // The label is the value itself, so callers show and store the same text.
            var list = new List<(string, string)>();
            // A table that can't be cached, or one without the column, yields an empty list.
            TableState cached = EnsureTableCached(table);
            if (cached != null && cached.Data.Columns.Contains(col))
                foreach (DataRow r in cached.Data.Rows)
                {
                    // Deleted rows must be skipped, because reading a deleted DataRow's current
                    // value throws.
                    if (r.RowState == DataRowState.Deleted) continue;
                    string v = Cv(r[col]);
                    if (v.Length > 0) list.Add((v, v));
                }
            // Sorting is ordinal and case-insensitive on the label, so "b", "A" comes out as "A",
            // "b".
            list.Sort((a, b) => string.Compare(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        // A dialog row: the label above, the field below, both across the two columns.
        private static void NdAddField(Grid g, ref int row, string label, FrameworkElement field)
        {
            // This overload uses two grid rows and advances the caller's counter by two: with row
            // 0, the label goes in row 0, the field in row 1, and row ends at 2.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
                Margin = new Thickness(0, 10, 0, 4) };
            Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0); Grid.SetColumnSpan(lbl, 2);
            g.Children.Add(lbl);
            row++;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(field, row); Grid.SetColumn(field, 0); Grid.SetColumnSpan(field, 2);
            g.Children.Add(field);
            row++;
        }

        // A dialog row on one line: the label in the narrow first column, the field beside it.
        private static void NdAddField(Grid g, int row, string label, FrameworkElement field)
        {
            // This overload adds one row and does not advance the index, so the caller must
            // increment it; it also overwrites the field's Margin.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
            field.Margin = new Thickness(0, 4, 0, 4);
            // The grid needs at least two columns, with the label in column 0 and the field in
            // column 1.
            Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
            Grid.SetRow(field, row); Grid.SetColumn(field, 1);
            g.Children.Add(lbl);
            g.Children.Add(field);
        }

        // An option checkbox of a dialog.
        private static CheckBox NdAddCheck(string label, bool on) => new CheckBox
        {
            Content = label, IsChecked = on, FontSize = 12,
            Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
            Margin = new Thickness(0, 4, 20, 4), VerticalContentAlignment = VerticalAlignment.Center,
        };

        /// <summary>
        /// init must be non-null because every field is prefilled from it; the result is null
        /// unless OK is pressed.
        /// </summary>
        private CustomActionData PromptCustomAction(string title, CustomActionData init)
        {
            var win = BuildNewDialog(title);

            // cg is the content grid, and every section below appends its rows to it in order, so
            // the order of the sections fixes the layout.
            var (_, cg, inputBg, borderCol, lblFg, fg, sBtn) = BuildNewDialogShell(win, title);

            // Setting MaxWidth to the same value keeps the dialog from growing wider than 560.
            win.Width = 560;
            win.MaxWidth = 560;

            // rU is the next free grid row and is passed by ref, so each section lands below the
            // previous one.
            int rU = 0;

            // ---------- Action name ----------
            var (acBorder, acBox) = MakeRoundedField(init.Action, inputBg, borderCol, fg,
                false, null, "\U0001F4C2", "Browse");
            // The action field gets no browse callback, only the icon and tooltip text.
            NdAddField(cg, ref rU, "Action name", acBorder);

            // ---------- Type ----------
            var typeBox = new ComboBox {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = inputBg, Foreground = fg, BorderBrush = borderCol
            };
            // Each template's first item goes into Tag, which CaType later reads back, and its
            // second item is the shown text.
            foreach (var t in CaTemplates)
                typeBox.Items.Add(new ComboBoxItem { Content = t.Item2, Tag = t.Item1 });
            // A base type that isn't among the templates falls back to the first template.
            int sel = Array.FindIndex(CaTemplates, t => t.Item1 == init.BaseType);
            typeBox.SelectedIndex = sel >= 0 ? sel : 0;
            NdAddField(cg, ref rU, "Type of action",
                RoundWrapControl(typeBox, inputBg, borderCol));

            // ---------- Source ----------
            var (srcBorder, srcBox) = MakeRoundedField(
                init.Source, inputBg, borderCol, fg, false,
                () => PickCaSource(CaType(typeBox)), "\U0001F4C2", "Browse");
            // The kind text is appended only when it is non-empty and not "None"; a kind K gives
            // "Source  (K key)".
            TextBlock srcLbl = new TextBlock {
                Text = "Source" + (CaSourceKind(init.BaseType) is { Length: > 0 } k && k != "None"
                    ? "  (" + k + " key)" : ""),
                FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                Margin = new Thickness(0, 10, 0, 4)
            };
            // The label is laid out by hand rather than through NdAddField so that it can be kept
            // and retitled when the type changes; the placement matches the two-row overload.
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(srcLbl, rU);
            Grid.SetColumn(srcLbl, 0); Grid.SetColumnSpan(srcLbl, 2);
            cg.Children.Add(srcLbl);
            rU++;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(srcBorder, rU);
            Grid.SetColumn(srcBorder, 0); Grid.SetColumnSpan(srcBorder, 2);
            cg.Children.Add(srcBorder);
            rU++;

            // Only the label follows the new type; the source text already typed is kept.
            typeBox.SelectionChanged += (_, _) =>
            {
                string kind = CaSourceKind(CaType(typeBox));
                srcLbl.Text = "Source" + (kind is { Length: > 0 } && kind != "None"
                    ? "  (" + kind + " key)" : "");
            };

            // ---------- Target ----------
            var (tgtBorder, tgtBox) = MakeRoundedField(
                init.Target, inputBg, borderCol, fg, true, null, "\U0001F4C2", "Browse");
            // The target label is also kept so that a second SelectionChanged handler can retitle
            // it; both handlers run on every type change.
            var tgtLbl = new TextBlock {
                Text = CaTargetLabel(init.BaseType), FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = lblFg, Margin = new Thickness(0, 10, 0, 4) };
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(tgtLbl, rU);
            Grid.SetColumn(tgtLbl, 0); Grid.SetColumnSpan(tgtLbl, 2);
            cg.Children.Add(tgtLbl);
            rU++;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(tgtBorder, rU);
            Grid.SetColumn(tgtBorder, 0); Grid.SetColumnSpan(tgtBorder, 2);
            cg.Children.Add(tgtBorder);
            rU++;
            typeBox.SelectionChanged += (_, _) =>
                { tgtLbl.Text = CaTargetLabel(CaType(typeBox)); };

            // ---------- Execution ----------
            (string Label, string Exec, bool SysCtx, bool TermAware)[] execOpts =
            {
                ("Immediate", "Immediate", false, false),
                ("Deferred (user context)", "Deferred", false, false),
                ("Rollback (user context)", "Deferred (rollback)", false, false),
                ("Commit (user context)", "Deferred (commit)", false, false),
                ("Deferred (system context)", "Deferred", true, false),
                ("Rollback (system context)", "Deferred (rollback)", true, false),
                ("Commit (system context)", "Deferred (commit)", true, false),
                ("Deferred (terminal server aware)", "Deferred", false, true),
                ("Rollback (terminal server aware)", "Deferred (rollback)", false, true),
                ("Commit (terminal server aware)", "Deferred (commit)", false, true),
            };
            // Each item's Tag is its index into execOpts, and the OK handler maps the selected
            // index back to the Exec string and both flags.
            var execBox = new ComboBox {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = inputBg, Foreground = fg, BorderBrush = borderCol
            };
            for (int i = 0; i < execOpts.Length; i++)
                execBox.Items.Add(new ComboBoxItem { Content = execOpts[i].Label, Tag = i });
            // "Immediate" always maps to index 0, whatever the flags say. Otherwise all three
            // fields must match: Execution "Deferred (commit)" with NoImpersonate true and TSAware
            // false gives index 6.
            int execIdx = init.Execution == "Immediate" ? 0
                : Array.FindIndex(execOpts, (o => o.Exec == init.Execution && o.SysCtx == init.NoImpersonate && o.TermAware == init.TSAware));
            // A non-immediate mix with no row, such as both flags true or a null Execution, falls
            // back to index 1, "Deferred (user context)".
            execBox.SelectedIndex = execIdx >= 0 ? execIdx
                : (init.Execution != "Immediate" ? 1 : 0);
            NdAddField(cg, ref rU, "Execution", RoundWrapControl(execBox, inputBg, borderCol));

            // ---------- Return processing ----------
            (string Label, bool Ignore, bool Async)[] retOpts =
            {
                ("Synchronous, check exit code", false, false),
                ("Synchronous, ignore exit code", true, false),
                ("Asynchronous, wait for exit code", false, true),
                ("Asynchronous, no wait (ignore exit code)", true, true),
            };
            var retBox = new ComboBox {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = inputBg, Foreground = fg, BorderBrush = borderCol
            };
            for (int i = 0; i < retOpts.Length; i++)
                retBox.Items.Add(new ComboBoxItem { Content = retOpts[i].Label, Tag = i });
            // The four rows cover every Continue/Async combination, so a match is always found;
            // Continue true with Async false gives index 1.
            int retIdx = Array.FindIndex(retOpts, o => o.Ignore == init.Continue && o.Async == init.Async);
            retBox.SelectedIndex = retIdx >= 0 ? retIdx : 0;
            NdAddField(cg, ref rU, "Return processing", RoundWrapControl(retBox, inputBg, borderCol));

            // ---------- Scheduling ----------
            (string Value, string Label)[] schedOpts =
            {
                ("Always", "Always execute"), ("Once", "Execute only once"),
                ("OncePerProcess", "Execute only once per process"),
                ("ClientRepeat", "Execute only if running on client after UI sequence")
            };
            var schedBox = new ComboBox {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                Background = inputBg, Foreground = fg, BorderBrush = borderCol
            };
            // Tag holds the stored value and Content the longer text, and the OK handler reads
            // Tag.
            foreach (var so in schedOpts) schedBox.Items.Add(new ComboBoxItem { Content = so.Label, Tag = so.Value });
            // A Scheduling value not in the list, null included, shows "Always execute".
            int schedIdx = Array.FindIndex(schedOpts, so => so.Value == init.Scheduling);
            schedBox.SelectedIndex = schedIdx >= 0 ? schedIdx : 0;
            // The wrapper is kept so that UpdateScheduling can dim it and block clicks.
            var schedWrap = RoundWrapControl(schedBox, inputBg, borderCol);
            NdAddField(cg, ref rU, "Scheduling", schedWrap);
            void UpdateScheduling()
            {
                // No selection counts as Immediate. Scheduling is disabled for immediate actions,
                // but the OK handler still writes the scheduling choice into Scheduling.
                bool imm = execBox.SelectedIndex < 0 || execOpts[execBox.SelectedIndex].Exec == "Immediate";
                // The combo box is disabled, and the wrapper is shown at half opacity and ignores
                // hit testing, so it can't take input while immediate execution is chosen.
                schedBox.IsEnabled = !imm;
                schedWrap.Opacity = imm ? 0.5 : 1; schedWrap.IsHitTestVisible = !imm;
            }
            execBox.SelectionChanged += (_, _) => UpdateScheduling();
            // Running it once here makes the initial state match the prefilled execution choice.
            UpdateScheduling();

            // ---------- Options ----------
            var c64 = NdAddCheck("64-bit script", init.Bit64);
            var cHide = NdAddCheck("Hide target in log", init.HideTarget);
            var cPatch = NdAddCheck("Run during patch uninstall", init.PatchUninstall);
            // A WrapPanel lets the three checkboxes flow onto a second line if they don't fit the
            // fixed width.
            var charRow = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var cb in new[] { c64, cHide, cPatch }) charRow.Children.Add(cb);
            NdAddField(cg, ref rU, "Options", charRow);
            // The post-increment places the spacer at rU and then moves past it.
            NdAddSpacer(cg, rU++, 8);

            // The icon and the button strip share this last row: the icon in column 0, the buttons
            // spanning both columns.
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock icon = NdDecisionIcon();
            Grid.SetRow(icon, rU);
            Grid.SetColumn(icon, 0);
            cg.Children.Add(icon);

            // Captured by both button actions; it stays null when the window is closed any way
            // other than OK.
            CustomActionData result = null;
            var wbtns = NdMakeButtons(sBtn,
                ("✔ OK", () =>
                {
                    // Math.Max turns a missing selection (-1) into the first option, so the lookup
                    // can't index out of range.
                    var ex = execOpts[Math.Max(execBox.SelectedIndex, 0)];
                    var ret = retOpts[Math.Max(retBox.SelectedIndex, 0)];
                    // Text fields are trimmed. Scheduling comes from the selected item's Tag and
                    // is null only when nothing is selected, and it is written even when execution
                    // is immediate.
                    result = new CustomActionData
                    {
                        Action = acBox.Text.Trim(),
                        BaseType = CaType(typeBox),
                        Source = srcBox.Text.Trim(),
                        Target = tgtBox.Text.Trim(),
                        Execution = ex.Exec,
                        NoImpersonate = ex.SysCtx,
                        TSAware = ex.TermAware,
                        Continue = ret.Ignore,
                        Async = ret.Async,
                        Scheduling = (schedBox.SelectedItem as ComboBoxItem)?.Tag as string,
                        Bit64 = c64.IsChecked == true,
                        HideTarget = cHide.IsChecked == true,
                        PatchUninstall = cPatch.IsChecked == true
                    };
                    // Closing ends ShowDialog below, which then returns the captured result.
                    win.Close();
                }),
                ("✕ Cancel", () => { result = null; win.Close(); }));
            Grid.SetRow(wbtns, rU);
            Grid.SetColumn(wbtns, 0); Grid.SetColumnSpan(wbtns, 2);
            cg.Children.Add(wbtns);

            // Focus is requested once the box is loaded, because the window has not been shown yet
            // at this point.
            acBox.Loaded += (s, e) => acBox.Focus();
            // ShowDialog blocks until the window closes, so result already holds its final value
            // when it is returned.
            win.ShowDialog();
            return result;
        }

        // ===================================================================
        //  Sequences Editor
        // ===================================================================

        // Builds the table picker from the sequence tables present in the package
        // (InstallExecuteSequence preselected when present), then shows the selected
        // table's actions.
        private void ShowSequencesForm()
        {
            // The picker is rebuilt only for a new package path. _seqPopulating makes the
            // SelectionChanged handler ignore the Clear, the adds and the selection, so the list
            // is refreshed once, below.
            if (SeqTableBox != null && _seqComboBuiltFor != _msiPath)
            {
                _seqPopulating = true;
                SeqTableBox.Items.Clear();
                int winIdx = -1; int n = 0;
                // Only tables that can be cached are offered, and n counts just those, so winIdx
                // indexes the picker items rather than SequenceTables.
                foreach (string t in SequenceTables)
                    if (EnsureTableCached(t) != null)
                    {
                        SeqTableBox.Items.Add(new ComboBoxItem { Content = t, Tag = t });
                        if (t == "InstallExecuteSequence") winIdx = n;
                        n++;
                    }
                if (SeqTableBox.Items.Count > 0)
                    SeqTableBox.SelectedIndex = winIdx >= 0 ? winIdx : 0;
                // Recording the path means later calls for the same package reuse the picker and
                // keep the user's table choice.
                _seqComboBuiltFor = _msiPath;
                _seqPopulating = false;
            }
            // The list is refreshed on every call, rebuilt picker or not, so edits to the cached
            // data show up.
            RefreshSeqList();
            if (FormSequencesPanel != null) FormSequencesPanel.Visibility = Visibility.Visible;
        }

        // Selected sequence table name.
        private string CurrentSeqTable() =>
            (SeqTableBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        private void SeqTableBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made while the picker is being filled are ignored, since ShowSequencesForm
            // refreshes once at the end.
            if (_seqPopulating) return;
            RefreshSeqList();
        }

        // Fills the sequence grid from the selected table's cached data: (sequence number,
        // action, condition) sorted numerically; rows without a numeric sequence go last.
        private void RefreshSeqList()
        {
            string tbl = CurrentSeqTable();
            // An empty table name (nothing selected) skips the cache lookup entirely.
            TableState cached = tbl.Length > 0 ? EnsureTableCached(tbl) : null;
            if (cached == null)
            {
                // All list state is cleared; the "No sequence tables" text appears only when the
                // picker has no items at all, not when a chosen table fails to load.
                _seqAll = null;
                if (SeqList != null) SeqList.ItemsSource = null;
                if (SeqCount != null)
                    SeqCount.Text = SeqTableBox != null && SeqTableBox.Items.Count == 0
                        ? "No sequence tables" : "";
                ClearSeqEditor();
                return;
            }
            _placeholderTable = tbl;
            // The Condition column is optional, and without it every condition is "".
            bool hasCond = cached.Data.Columns.Contains("Condition");
            var rows = new List<(int Num, SeqRow Row)>();
            foreach (DataRow r in cached.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // Action and Sequence columns are required, because indexing a DataRow by a
                // missing column name throws.
                string action = Cv(r["Action"]);
                // Rows with an empty Action are left out of the grid and the count.
                if (action.Length == 0) continue;
                string ss = Cv(r["Sequence"]);
                string cond = hasCond ? Cv(r["Condition"]) : "";
                // Rows whose Sequence is empty or not an integer get int.MaxValue as their sort
                // key; OrderBy is stable, so rows sharing a key keep their table order.
                if (int.TryParse(ss, out int num)) { }
                else num = int.MaxValue;
                // SeqRow keeps the DataRow and the raw Sequence text, so non-numeric values are
                // shown as stored.
                rows.Add((num, new SeqRow(r, ss, action, cond)));
            }
            // For sequences "200", "abc" and "100" the order is 100, 200, then "abc"; negative
            // numbers parse and sort first.
            var inOrder = new ObservableCollection<SeqRow>(rows.OrderBy(x => x.Num).Select(x => x.Row));
            _seqAll = inOrder;
            if (SeqList != null) SeqList.ItemsSource = inOrder;
            // Singular text only for exactly one row: 0 gives "0 actions".
            if (SeqCount != null)
                SeqCount.Text = inOrder.Count == 1 ? "1 action" : inOrder.Count + " actions";
            // The search is rerun against the new rows, so stale matches from the previous table
            // are dropped before the editor is cleared.
            ApplySeqFind();
            ClearSeqEditor();
            // If no row is selected after the search has run again, the first row is selected.
            if (SeqList != null && SeqList.Items.Count > 0
                && SeqList.SelectedItem == null)
                SeqList.SelectedIndex = 0;
        }

        /// <summary>
        /// The placeholder is visible only while the box is empty, and a null box or placeholder
        /// does nothing.
        /// </summary>
        private static void SearchPh(TextBox tb, TextBlock ph)
        {
            if (tb != null && ph != null)
                ph.Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Ordinal, case-insensitive "contains".
        private static bool Hit(string hay, string q) =>
            hay.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

        // Find-style navigation shared by both search bars: matches are stepped through in
        // the list's own order; stepping past the last match asks whether to search again
        // from the start, stepping back past the first wraps to the last.
        private static void FindCounter(FindNav nav, TextBlock counter)
        {
            // The counter is 1-based, so Pos 2 of 7 matches shows "3/7", and it is blank when
            // there are no matches.
            if (counter != null) counter.Text = nav.Go.Count == 0 ? "" : (nav.Pos + 1) + "/" + nav.Go.Count;
        }

        private void FindReset(FindNav nav, TextBlock counter)
        {
            // Pos is -1 only when there are no matches; otherwise the first match is selected
            // right away, so typing jumps to it.
            nav.Pos = nav.Go.Count > 0 ? 0 : -1;
            if (nav.Pos == 0) nav.Go[0]();
            FindCounter(nav, counter);
        }

        private void FindStep(FindNav nav, TextBlock counter, int dir)
        {
            // With no matches the counter shows "0/0" rather than blank, so a step press still
            // gives feedback.
            if (nav.Go.Count == 0) { if (counter != null) counter.Text = "0/0"; return; }
            if (dir > 0)
            {
                // At the last match, answering No leaves Pos there, and the last match is selected
                // again.
                if (nav.Pos < nav.Go.Count - 1) nav.Pos++;
                else if (MstMessage("Search completed. Do you want to search again?",
                             "Search", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    nav.Pos = 0;
            }
            else nav.Pos = nav.Pos > 0 ? nav.Pos - 1 : nav.Go.Count - 1;
            // Pos is always in range here, since an empty Go list returned earlier; going back
            // from 0 with five matches gives Pos 4.
            if (nav.Pos >= 0 && nav.Pos < nav.Go.Count) nav.Go[nav.Pos]();
            FindCounter(nav, counter);
        }

        // TreeView virtualizes and has no built-in scroll-to-item, so to move the selection
        // to a match the actual realized TreeViewItem must be selected and brought into view.
        private static void RevealTreeNode(TreeView tree, object target)
            => SelectRealizedNode(tree, target, 8);

        // Defers one pass: a node expanded into view just now has no TreeViewItem yet.
        private static void SelectRealizedNode(TreeView tree, object target, int attemptsLeft)
        {
            // Background priority runs after pending layout and rendering. Each failed pass queues
            // another, up to eight in all, and then gives up silently.
            tree.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Forcing layout makes item containers for newly expanded nodes before the
                    // visual tree is searched.
                    tree.UpdateLayout();
                    TreeViewItem item = FindRealizedTreeItem(tree, target);
                    if (item == null)
                    {
                        if (attemptsLeft > 1) SelectRealizedNode(tree, target, attemptsLeft - 1);
                        return;
                    }
                    // The container is selected directly and scrolled into view, since the data
                    // node has nothing that does either.
                    item.IsSelected = true;
                    item.BringIntoView();
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// A depth-first walk of the visual tree that compares DataContext by reference; only
        /// realized containers can be found, so nodes under collapsed parents are missed.
        /// </summary>
        private static TreeViewItem FindRealizedTreeItem(DependencyObject root, object dataItem)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                // A matching container is returned before its own subtree is searched, so the
                // outermost match wins.
                if (child is TreeViewItem tvi && tvi.DataContext == dataItem)
                    return tvi;
                TreeViewItem deeper = FindRealizedTreeItem(child, dataItem);
                if (deeper != null) return deeper;
            }
            return null;
        }

        // Reveal a match in its tree: expand ancestors, then select and BringIntoView once
        // the node's TreeViewItem has been realized (deferred through the dispatcher at
        // background priority).
        private void RevealFeat(FeatureNode n)
        {
            if (FeatTree == null) return;
            // Only ancestors are expanded; the node itself keeps its state. The same pattern
            // follows for registry and directory trees.
            for (FeatureNode p = n.Parent; p != null; p = p.Parent) p.IsExpanded = true;
            RevealTreeNode(FeatTree, n);
        }

        private void RevealReg(RegNode n)
        {
            if (RegTree == null) return;
            for (RegNode p = n.Parent; p != null; p = p.Parent) p.IsExpanded = true;
            RevealTreeNode(RegTree, n);
        }

        private void RevealDir(DirNode n)
        {
            if (DirTree == null) return;
            for (DirNode p = n.Parent; p != null; p = p.Parent) p.IsExpanded = true;
            RevealTreeNode(DirTree, n);
        }

        // Type-ahead on the feature tree: typed characters build a name prefix, repeating a
        // single letter cycles through names starting with it, and the buffer starts over
        // after a second without typing; no match leaves the selection alone.
        private void FeatTree_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (FeatTree?.ItemsSource == null) return;
            string ch = e.Text;
            // Only single printable characters other than space feed the buffer, and other input
            // is left for the tree to handle.
            if (ch.Length != 1 || char.IsControl(ch[0]) || ch == " ") return;
            // A gap of more than 1000 ms since the last key starts a new prefix.
            bool stale = (DateTime.UtcNow - _featTypeAt).TotalMilliseconds > 1000;
            // A repeat is the same single letter typed again within the second; a longer buffer
            // such as "ab" plus "b" becomes "abb" instead.
            bool repeat = !stale && _featTypeBuf.Length == 1
                && string.Equals(_featTypeBuf, ch, StringComparison.OrdinalIgnoreCase);
            // Buffer "a" plus "b" within a second gives "ab", a repeated "a" stays "a", and after
            // a pause the buffer is just the new key.
            _featTypeBuf = stale || repeat ? ch : _featTypeBuf + ch;
            _featTypeAt = DateTime.UtcNow;

            // The flat list is in pre-order and includes collapsed descendants, so matches can be
            // hidden nodes that are then revealed.
            var flat = new List<FeatureNode>();
            void walk(IEnumerable<FeatureNode> list)
            {
                foreach (FeatureNode n in list)
                { flat.Add(n); walk(n.Children); }
            }
            if (FeatTree.ItemsSource is IEnumerable source) walk(source.OfType<FeatureNode>());
            if (flat.Count == 0) return;
            int start = 0;
            if (FeatTree.SelectedItem is FeatureNode cur)
            {
                int i = flat.IndexOf(cur);
                // The search starts at the current node, so it still matches while the prefix
                // grows, or just after it on a repeat, so each press moves to the next match.
                if (i >= 0) start = repeat ? i + 1 : i;
            }

            FeatureNode hit = null;
            for (int k = 0; k < flat.Count; k++)
            {
                // The modulo wraps around: with five nodes and start 3, the order checked is 3, 4,
                // 0, 1, 2.
                FeatureNode n = flat[(start + k) % flat.Count];
                if (n.Display.StartsWith(_featTypeBuf, StringComparison.OrdinalIgnoreCase))
                { hit = n; break; }
            }
            if (hit == null) return;
            for (FeatureNode p = hit.Parent; p != null; p = p.Parent) p.IsExpanded = true;
            RevealTreeNode(FeatTree, hit);
            // The event is marked handled only when a node was found, so unmatched keys still
            // reach the tree.
            e.Handled = true;
        }

        // ---------- Custom action search ----------
        private void CaSearch_Changed(object sender, TextChangedEventArgs e) => ApplyCaFind();
        private void CaSearch_Key(object sender, KeyEventArgs e)
        {
            // Enter steps to the next match and is marked handled so the box doesn't act on it
            // too.
            if (e.Key == Key.Enter) { FindStep(_caFind, CaSearchCount, +1); e.Handled = true; }
        }
        private void CaPrev_Click(object sender, RoutedEventArgs e) => FindStep(_caFind, CaSearchCount, -1);
        private void CaNext_Click(object sender, RoutedEventArgs e) => FindStep(_caFind, CaSearchCount, +1);
        /// <summary>
        /// Reruns on every text change: matches are rebuilt from _caAll in list order, and the
        /// first one is selected at once.
        /// </summary>
        private void ApplyCaFind()
        {
            SearchPh(CaSearch, CaSearchPh);
            _caFind.Go.Clear();
            string q = CaSearch?.Text.Trim() ?? "";
            if (_caAll != null && q.Length > 0)
                for (int i = 0; i < _caAll.Count; i++)
                {
                    // it is declared inside the loop, so each lambda captures its own item rather
                    // than the loop's last one.
                    CaItem it = _caAll[i];
                    // An item matches when its Action or its Kind contains the query, ignoring
                    // case.
                    if (Hit(it.Action, q) || Hit(it.Kind, q)) _caFind.Go.Add(() => it.IsSelected = true);
                }
            FindReset(_caFind, CaSearchCount);
            if (q.Length == 0 && CaSearchCount != null) CaSearchCount.Text = "";
        }

        // ---------- Form Sequences search ----------
        private void SeqSearch_Changed(object sender, TextChangedEventArgs e) => ApplySeqFind();
        /// <summary>
        /// Enter in the sequence search box also steps forward, through the same FindStep logic as
        /// the custom action search.
        /// </summary>
        private void SeqSearch_Key(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FindStep(_seqFind, SeqSearchCount, +1); e.Handled = true; }
        }
        private void SeqPrev_Click(object sender, RoutedEventArgs e) => FindStep(_seqFind, SeqSearchCount, -1);
        private void SeqNext_Click(object sender, RoutedEventArgs e) => FindStep(_seqFind, SeqSearchCount, +1);
    }
}
