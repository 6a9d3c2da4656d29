/*
 * Adds incremental search to the sequence grid and to the feature, registry and file trees. It
 * also provides editing of the Execute Sequences grid and fills the Upgrade master list. Each
 * search handler clears its find state's Go list and refills it with one closure per match.
 * FindReset and FindStep then work over that list, so Enter and the Prev/Next buttons replay the
 * stored closures. Sequence edits go straight into the cached DataTable of the current sequence
 * table. Each edit is followed by UpdateEditCount, RefreshSeqList and a reselect of the row by
 * action name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        private void ApplySeqFind()
        {
            // The list of jump actions is rebuilt from scratch on every change, so a stale closure
            // from an earlier query can never be stepped to.
            SearchPh(SeqSearch, SeqSearchPh);
            _seqFind.Go.Clear();
            string q = SeqSearch?.Text.Trim() ?? "";
            if (_seqAll != null && q.Length > 0)
                for (int i = 0; i < _seqAll.Count; i++)
                {
                    var s = _seqAll[i];
                    // The loop variable is shared by all iterations of a for loop, so it is copied
                    // here; without the copy every closure would see the final value of i.
                    int idx = i;
                    if (Hit(s.Action, q) || Hit(s.Condition, q) || Hit(s.Seq, q))
                        _seqFind.Go.Add(() =>
                        {
                            // The captured index is applied to SeqList directly, so it lands on
                            // the matching row only while SeqList lists _seqAll in the same order;
                            // the bounds check stops a shorter list from throwing.
                            if (SeqList != null && idx < SeqList.Items.Count)
                            {
                                SeqList.SelectedIndex = idx;
                                SeqList.ScrollIntoView(SeqList.Items[idx]);
                            }
                        });
                }
            FindReset(_seqFind, SeqSearchCount);
            // Runs after FindReset so an empty query always leaves the count label blank, whatever
            // FindReset wrote.
            if (q.Length == 0 && SeqSearchCount != null) SeqSearchCount.Text = "";
        }

        private void FeatSearch_Changed(object sender, TextChangedEventArgs e)
        {
            SearchPh(FeatSearch, FeatSearchPh);
            // Same pattern as the sequence search: clear, refill from the whole feature tree, then
            // reset the find position.
            _featFind.Go.Clear();
            string q = FeatSearch?.Text.Trim() ?? "";
            if (q.Length > 0 && _featRoots != null)
                foreach (var f in _featRoots) CollectFeatFind(f, q);
            FindReset(_featFind, FeatSearchCount);
            if (q.Length == 0 && FeatSearchCount != null) FeatSearchCount.Text = "";
        }
        private void FeatSearch_Key(object sender, KeyEventArgs e)
        {
            // Enter steps forward like Next and is marked handled so the key goes no further.
            if (e.Key == Key.Enter) { FindStep(_featFind, FeatSearchCount, 1); e.Handled = true; }
        }
        private void FeatPrev_Click(object sender, RoutedEventArgs e) => FindStep(_featFind, FeatSearchCount, -1);
        private void FeatNext_Click(object sender, RoutedEventArgs e) => FindStep(_featFind, FeatSearchCount, 1);
        /// <summary>
        /// Walks the tree depth first, parent before children, so matches are stepped through in
        /// the order the tree reads top to bottom. Features match on their display text only,
        /// components also on key and subtitle, and nodes of any other kind never match but are
        /// still descended into.
        /// </summary>
        private void CollectFeatFind(FeatureNode node, string q)
        {
            if ((node.Kind == FeatNodeKind.Feature && Hit(node.Display, q))
                || (node.Kind == FeatNodeKind.Component && (Hit(node.ComponentKey, q) || Hit(node.Display, q) || Hit(node.Subtitle, q))))
            {
                FeatureNode n = node;
                _featFind.Go.Add(() => RevealFeat(n));
            }
            foreach (var c in node.Children) CollectFeatFind(c, q);
        }

        // Registry find/replace
        private void RegSearch_Changed(object sender, TextChangedEventArgs e)
        {
            SearchPh(RegSearch, RegSearchPh);
            _regFind.Go.Clear();
            string q = RegSearch?.Text.Trim() ?? "";
            if (q.Length > 0 && _regRoots != null)
                foreach (var r in _regRoots) CollectRegFind(r, q);
            FindReset(_regFind, RegSearchCount);
            if (q.Length == 0 && RegSearchCount != null) RegSearchCount.Text = "";
        }
        private void RegSearch_Key(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FindStep(_regFind, RegSearchCount, 1); e.Handled = true; }
        }
        private void RegPrev_Click(object sender, RoutedEventArgs e) => FindStep(_regFind, RegSearchCount, -1);
        private void RegNext_Click(object sender, RoutedEventArgs e) => FindStep(_regFind, RegSearchCount, 1);
        /// <summary>
        /// For each key the order of added matches is the key itself, then its values in row order,
        /// then its subkeys. A key whose name and one value both match yields two separate stops.
        /// </summary>
        private void CollectRegFind(RegNode node, string q)
        {
            if (Hit(node.Display, q) || Hit(node.FullPath, q))
            {
                RegNode n = node;
                _regFind.Go.Add(() => RevealReg(n));
            }
            foreach (var dr in node.Values)
            {
                // Deleted rows still sit in the Values list, and reading their columns would
                // throw, so they are skipped.
                if (dr.RowState == DataRowState.Deleted) continue;
                if (Hit(Cv(dr["Name"]), q) || Hit(Cv(dr["Value"]), q))
                {
                    RegNode n = node; DataRow vr = dr;
                    // RefreshRegValues runs before SelectRegValueRow because the selection
                    // searches whatever RegValueList currently shows, which must be this key's
                    // values.
                    _regFind.Go.Add(() => { RevealReg(n); RefreshRegValues(n); SelectRegValueRow(vr); });
                }
            }
            foreach (var c in node.Children) CollectRegFind(c, q);
        }
        /// <summary>
        /// Finds the list item wrapping this exact DataRow, compared by reference, and selects only
        /// the first one; nothing happens if the list has no items source or no wrapper matches.
        /// </summary>
        private void SelectRegValueRow(DataRow row)
        {
            if (RegValueList?.ItemsSource is not IEnumerable src) return;
            foreach (var item in src)
                if (item is RegValueRow rr && rr.Row == row)
                {
                    RegValueList.SelectedItem = item;
                    // Forces a layout pass before scrolling, so ScrollIntoView works even when the
                    // items source was just replaced by the refresh above.
                    RegValueList.UpdateLayout();
                    RegValueList.ScrollIntoView(item);
                    break;
                }
        }

        // Files find/replace
        private void FileSearch_Changed(object sender, TextChangedEventArgs e)
        {
            SearchPh(FileSearch, FileSearchPh);
            _fileFind.Go.Clear();
            string q = FileSearch?.Text.Trim() ?? "";
            if (q.Length > 0 && _dirRoots != null)
                foreach (var d in _dirRoots) CollectDirFind(d, q);
            FindReset(_fileFind, FileSearchCount);
            if (q.Length == 0 && FileSearchCount != null) FileSearchCount.Text = "";
        }
        private void FileSearch_Key(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FindStep(_fileFind, FileSearchCount, 1); e.Handled = true; }
        }
        private void FilePrev_Click(object sender, RoutedEventArgs e) => FindStep(_fileFind, FileSearchCount, -1);
        private void FileNext_Click(object sender, RoutedEventArgs e) => FindStep(_fileFind, FileSearchCount, 1);
        /// <summary>
        /// Same shape as the registry walk: a folder's own match comes before matches among its
        /// files, which come before its subfolders.
        /// </summary>
        private void CollectDirFind(DirNode node, string q)
        {
            // node/folder itself
            if (Hit(node.Display, q) || Hit(node.Key, q))
            {
                DirNode n = node;
                _fileFind.Go.Add(() => RevealDir(n));
            }
            // files of this node
            foreach (var dr in node.Files)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                string cell = Cv(dr["FileName"]);
                // The cell may hold a short and a long name split by '|', and only the part after
                // the first bar is shown and searched; for "SHORT~1.TXT|Short name.txt" that is
                // "Short name.txt", and a cell with no bar is used whole.
                int bar = cell.IndexOf('|');
                string display = bar >= 0 ? cell.Substring(bar + 1) : cell;
                string fk = Cv(dr["File"]);
                if (Hit(display, q) || Hit(fk, q))
                {
                    // Only the file key is captured, not the row, because the file list is rebuilt
                    // with new FileRow wrappers before the lookup.
                    DirNode n = node; string key = fk;
                    _fileFind.Go.Add(() =>
                    {
                        RevealDir(n);
                        PopulateDirFiles(n);
                        SelectDirFileRow(key);
                    });
                }
            }
            foreach (var c in node.Children) CollectDirFind(c, q);
        }
        /// <summary>
        /// Builds a fresh wrapper for each live file row. Each wrapper gets UpdateEditCount as its
        /// callback, and the collection is kept in _dirFileRows as well as bound to the list.
        /// </summary>
        private void PopulateDirFiles(DirNode node)
        {
            var rows = new ObservableCollection<FileRow>();
            foreach (var dr in node.Files)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                rows.Add(new FileRow(dr, UpdateEditCount));
            }
            _dirFileRows = rows;
            if (DirFileList != null) DirFileList.ItemsSource = rows;
        }
        private void SelectDirFileRow(string fileKey)
        {
            if (DirFileList?.ItemsSource is not IEnumerable src) return;
            foreach (var item in src)
                if (item is FileRow fr && string.Equals(fr.Key, fileKey, StringComparison.OrdinalIgnoreCase))
                {
                    DirFileList.SelectedItem = item;
                    DirFileList.UpdateLayout();
                    DirFileList.ScrollIntoView(item);
                    break;
                }
        }

        // ===== Execute Sequences: grid =====

        // ---- Execute Sequences ----
        private void SeqList_RightDown(object sender, MouseButtonEventArgs e)
        {
            // The click usually lands on a text block or border inside a cell, so the walk climbs
            // the visual tree until it reaches the owning row. A click on the header or on empty
            // space reaches null and leaves the selection unchanged.
            DependencyObject? d = e.OriginalSource as DependencyObject;
            while (d != null && d is not DataGridRow) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            if (d is DataGridRow row)
            {
                row.IsSelected = true;
                // Setting the grid's SelectedItem as well makes the right-clicked row the current
                // item before any context menu acts on it.
                if (SeqList != null) SeqList.SelectedItem = row.Item;
            }
        }
        private void SelectSeqByAction(string action)
        {
            // Selects the first row whose action name equals the given one ignoring case; used
            // after every edit because the refresh rebuilds the rows.
            if (SeqList?.ItemsSource is not System.Collections.IEnumerable src) return;
            foreach (var item in src)
                if (item is SeqRow sr && string.Equals(sr.Action, action, StringComparison.OrdinalIgnoreCase))
                {
                    SeqList.SelectedItem = sr;
                    SeqList.ScrollIntoView(sr);
                    break;
                }
        }

        private void SeqNew_Click(object sender, RoutedEventArgs e)
        {
            // Without a current sequence table, or when its table cannot be cached, nothing is
            // added.
            string key = CurrentSeqTable();
            TableState? st = key.Length > 0 ? EnsureTableCached(key) : null;
            if (st == null) { MstMessage("Select a sequence table first.", "New Action", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // default position continues after the highest existing Sequence value
            int maxSeq = 0;
            // Deleted rows and Sequence values that are not integers are ignored; with live rows
            // at 1500, 4000 and "x" the max is 4000 and the prompt offers 4100, and an empty table
            // offers 100.
            foreach (DataRow r in st.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                if (int.TryParse(Cv(r["Sequence"]), out int n) && n > maxSeq) maxSeq = n;
            }
            var pick = PromptSequence("New Action", "", (maxSeq + 100).ToString(), "");
            if (pick == null) return;
            string name = pick.Value.Item1.Trim();
            if (name.Length == 0) { MstMessage("Enter an action name.", "New Action", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Duplicate names are rejected ignoring case, so "InstallFiles" and "installfiles"
            // count as the same action.
            foreach (DataRow r in st.Data.Rows)
                if (r.RowState != DataRowState.Deleted && string.Equals(Cv(r["Action"]), name, StringComparison.OrdinalIgnoreCase))
                { MstMessage("“" + name + "” is already in this sequence.", "New Action", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var row2 = st.Data.NewRow();
            row2["Action"] = name;
            // A blank sequence or condition is stored as DBNull rather than an empty string, and
            // each is written only if the table has that column.
            if (st.Data.Columns.Contains("Sequence")) row2["Sequence"] = pick.Value.Item2.Trim().Length > 0 ? pick.Value.Item2.Trim() : (object)DBNull.Value;
            if (st.Data.Columns.Contains("Condition")) row2["Condition"] = pick.Value.Item3.Length > 0 ? (object)pick.Value.Item3 : DBNull.Value;
            st.Data.Rows.Add(row2);

            UpdateEditCount();
            RefreshSeqList();
            // The refresh replaces the grid rows, so the new row is found again by name.
            SelectSeqByAction(name);
        }
        private void SeqList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SeqList?.SelectedItem is SeqRow sr) ShowSeqEditor(sr); else ClearSeqEditor();
        }
        private void ClearSeqEditor()
        {
            _seqEditItem = null;
            if (SeqEditorHost != null) SeqEditorHost.Content = null;
        }
        /// <summary>
        /// Builds the side editor as a two-column grid, with a 72-pixel label column and a field
        /// column that takes the rest. The _seqEditorLoading flag is held true while the fields are
        /// created and filled.
        /// </summary>
        private void ShowSeqEditor(SeqRow sr)
        {
            if (SeqEditorHost == null) return;
            _seqEditorLoading = true;
            _seqEditItem = sr;
            // Each brush falls back to a fixed colour when the theme resource is absent.
            Brush bg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White,
                  bd = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray,
                  lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray,
                  fg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            var g = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int r = 0;
            // Appends one auto-height row and places the label and field in it; r counts the rows
            // added so far.
            void Row(string label, Border box)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock { Text = label, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
                Grid.SetRow(box, r); Grid.SetColumn(box, 1);
                g.Children.Add(lbl);
                g.Children.Add(box);
                r++;
            }
            // Opens the action picker, or returns null after an information message when the
            // package has neither custom actions nor dialogs to choose from.
            string? pick()
            {
                var choices = SeqActionChoices();
                if (choices.Count == 0)
                {
                    MstMessage("No custom actions are defined in this package yet." + Environment.NewLine + Environment.NewLine +
                               "Add one on the Custom Action Definitions page first, or just type an action name in.",
                               "No custom actions", MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                return PickFromPackage("Choose an action", choices, null, null, "");
            }
            var (acE, acBox) = MakeRoundedField(sr.Action, bg, bd, fg, false, pick, "📁", "Browse"); Row("Action", acE);
            var (seqE, seqBox) = MakeRoundedField(sr.Seq, bg, bd, fg, false, null, "📁", "Browse"); Row("Sequence #", seqE);
            var (condE, condBox) = MakeRoundedField(sr.Condition, bg, bd, fg, true, null, "📁", "Browse"); Row("Condition", condE);
            // Any field losing focus commits all three boxes together. Only the action box
            // reselects afterwards, by its trimmed text, because the action name is what
            // identifies the row after the refresh.
            acBox.LostFocus += (_, __) => { CommitSeqFromEditor(acBox, seqBox, condBox); RefreshSeqList(); SelectSeqByAction(acBox.Text.Trim()); };
            seqBox.LostFocus += (_, __) => { CommitSeqFromEditor(acBox, seqBox, condBox); RefreshSeqList(); };
            condBox.LostFocus += (_, __) => { CommitSeqFromEditor(acBox, seqBox, condBox); RefreshSeqList(); };
            SeqEditorHost.Content = g;
            _seqEditorLoading = false;
        }
        private void SeqDelete_Click(object sender, RoutedEventArgs e)
        {
            if (SeqList?.SelectedItem is not SeqRow sr) return;
            if (MstMessage("Remove “" + sr.Action + "” from this sequence?", "Delete Action", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Deleting a row that is already deleted throws, hence the check; a row added in this
            // session is removed outright by Delete, others are marked deleted.
            if (sr.Row.RowState != DataRowState.Deleted) sr.Row.Delete();
            UpdateEditCount();
            RefreshSeqList();
        }
        private void SeqMoveUp_Click(object sender, RoutedEventArgs e) => SeqMove(-1);
        private void SeqMoveDown_Click(object sender, RoutedEventArgs e) => SeqMove(1);
        /// <summary>
        /// The neighbour is taken from the order the grid's items source holds, with dir -1 meaning
        /// up. Non-integer sequence values count as 0. Two different numbers are swapped, so 400
        /// and 500 become 500 and 400. When both are equal only the moved row changes, one below or
        /// above, so moving up from 500 next to 500 gives 499.
        /// </summary>
        private void SeqMove(int dir)
        {
            if (SeqList?.SelectedItem is not SeqRow sr) return;
            var items = SeqList.ItemsSource as System.Collections.IEnumerable;
            if (items == null) return;
            var list = items.Cast<SeqRow>().ToList();
            int i = list.FindIndex(x => ReferenceEquals(x, sr));
            int j = i + dir;
            // Nothing moves when the row is not found or is already first or last.
            if (i < 0 || j < 0 || j >= list.Count) return;
            var other = list[j];
            if (!sr.Row.Table.Columns.Contains("Sequence")) return;
            int a = int.TryParse(sr.Seq, out int x) ? x : 0, b = int.TryParse(other.Seq, out int y) ? y : 0;
            if (a == b) { sr.Row["Sequence"] = (b + (dir < 0 ? -1 : 1)).ToString(); }
            else { sr.Row["Sequence"] = b.ToString(); other.Row["Sequence"] = a.ToString(); }
            UpdateEditCount();
            RefreshSeqList();
            SelectSeqByAction(sr.Action);
        }

        // Existing custom actions (from the CustomAction table) plus dialogs (from the Dialog
        // table), for the action picker.
        private List<(string value, string label)> SeqActionChoices()
        {
            // The value is the bare name and the label adds a kind suffix. The sort is on the
            // label ignoring case, so custom actions and dialogs interleave alphabetically, and a
            // name found in both tables appears twice.
            var list = new List<(string value, string label)>();
            var ca = EnsureTableCached("CustomAction");
            if (ca != null)
                foreach (DataRow r in ca.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    string a = Cv(r["Action"]);
                    if (a.Length > 0) list.Add((a, a + "   (custom action)"));
                }
            var dlgs = EnsureTableCached("Dialog");
            // The Dialog table is read only if it has a Dialog column; rows that are deleted or
            // have an empty name are skipped in both tables.
            if (dlgs != null && dlgs.Data.Columns.Contains("Dialog"))
                foreach (DataRow r in dlgs.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    string d = Cv(r["Dialog"]);
                    if (d.Length > 0) list.Add((d, d + "   (dialog)"));
                }
            list.Sort((x, y) => string.Compare(x.label, y.label, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>Prompt for an Execute Sequences entry. Returns (action, sequence, condition),
        /// or null on cancel. Action and Sequence are editable text boxes you type into directly
        /// (with a 📁 button that opens the custom-action picker); Condition is a textbox.</summary>
        private ValueTuple<string, string, string>? PromptSequence(string title, string action, string seq, string condition)
        {
            var win = BuildNewDialog(title);
            var (_, cg, bg, bd, lblFg, fg, btnSt) = BuildNewDialogShell(win, title);
            // Fixed at 500 pixels wide so long conditions wrap or scroll instead of widening the
            // dialog.
            win.Width = 500; win.MaxWidth = 500;

            int r = 0;
            TextBox acBox, seqBox, condBox;
            // Same picker helper as in the side editor; returning null leaves the action box as
            // typed.
            string? pick()
            {
                var customActions = SeqActionChoices();
                if (customActions.Count == 0)
                {
                    MstMessage("No custom actions are defined in this package yet." + Environment.NewLine + Environment.NewLine +
                               "Add one on the Custom Action Definitions page first, or just type an action name in.",
                               "No custom actions", MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                return PickFromPackage("Choose an action", customActions, null, null, "");
            }
            (Border acWrap, acBox) = MakeRoundedField(action, bg, bd, fg, false, pick, "📁", "Browse");
            NdAddField(cg, r++, "Action", acWrap);
            (Border seqWrap, seqBox) = MakeRoundedField(seq, bg, bd, fg, false, null, "📁", "Browse");
            NdAddField(cg, r++, "Sequence #", seqWrap);
            (Border condWrap, condBox) = MakeRoundedField(condition, bg, bd, fg, true, null, "📁", "Browse");
            NdAddField(cg, r++, "Condition", condWrap);

            // After a spacer, the last row holds the decision icon in the label column and the
            // buttons in the field column.
            NdAddSpacer(cg, r++, 8);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon();
            Grid.SetRow(icon, r); Grid.SetColumn(icon, 0);
            cg.Children.Add(icon);

            // Stays null unless OK is pressed, so closing the window any other way returns null,
            // which callers read as cancel.
            ValueTuple<string, string, string>? result = null;
            var btns = NdMakeButtons(btnSt, ("✔ OK", () => { result = (acBox.Text.Trim(), seqBox.Text.Trim(), condBox.Text.Trim()); win.Close(); }),
                                              ("✕ Cancel", () => { win.Close(); }));
            Grid.SetRow(btns, r); Grid.SetColumn(btns, 1);
            cg.Children.Add(btns);
            // Focus is set once the box is loaded, with the caret at the end of any prefilled
            // action name.
            acBox.Loaded += (_, __) => { acBox.Focus(); acBox.CaretIndex = acBox.Text.Length; };
            win.ShowDialog();
            return result;
        }
        // ===== Upgrade form (master list + per-field detail) =====

        // Range text for a rule, e.g. "[1.4.5.76 - 1.5.14.29)" or "≥ 5.1" or "< 2.0",
        // using the inclusive-min (0x100) and inclusive-max (0x200) attribute bits to pick the
        // open/closed bracket on each side.
        private static string UpgRangeText(DataRow r)
        {
            // Returns an empty string when the column is missing or holds DBNull, so both cases
            // read as an unset bound.
            string Cl(string k) => r.Table.Columns.Contains(k) && r[k] != DBNull.Value ? (r[k].ToString() ?? "") : "";
            string min = Cl("VersionMin"), max = Cl("VersionMax");
            // A missing or non-numeric Attributes value counts as 0, which makes both bounds
            // exclusive; with Attributes 256, min 1.0 and max 2.0 the text is "[1.0 - 2.0)", and
            // with only min 1.0 and Attributes 0 it is "> 1.0".
            int attr = int.TryParse(Cl("Attributes"), out var a) ? a : 0;
            bool incMin = (attr & 0x100) != 0, incMax = (attr & 0x200) != 0;
            if (min.Length == 0 && max.Length == 0) return "any version";
            if (min.Length > 0 && max.Length > 0)
            { string l = incMin ? "[" : "(", rgt = incMax ? "]" : ")"; return l + min + " - " + max + rgt; }
            if (min.Length > 0) return (incMin ? "≥" : ">") + " " + min;
            return (incMax ? "≤" : "<") + " " + max;
        }
        // ⬆ upgrade / ⬇ downgrade, from which version bounds are set
        private static string UpgArrow(DataRow r)
        {
            string Cl(string k) => r.Table.Columns.Contains(k) && r[k] != DBNull.Value ? (r[k].ToString() ?? "") : "";
            bool minSet = Cl("VersionMin").Length > 0, maxSet = Cl("VersionMax").Length > 0;
            // The down arrow appears only for a lower bound with no upper bound; both bounds, only
            // an upper bound, or neither all give the up arrow.
            return (minSet && !maxSet) ? "⬇" : "⬆";
        }

        private void ShowUpgradeForm(TableState upgSt)
        {
            // The table state is kept in _upgSt for the editor and later refreshes.
            _upgSt = upgSt;
            var items = new ObservableCollection<UpgItem>();
            // Only non-deleted rows are shown.
            foreach (DataRow r in upgSt.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                string code = Cv(r["UpgradeCode"]);
                string ap = upgSt.Data.Columns.Contains("ActionProperty") ? Cv(r["ActionProperty"]) : "";
                // The title prefers ActionProperty, then UpgradeCode, then a placeholder; the code
                // is appended to the subtitle only when the title is the property, so it is never
                // shown twice.
                string title = ap.Length > 0 ? ap : (code.Length > 0 ? code : "(upgrade)");
                string sub = UpgRangeText(r) + (ap.Length > 0 && code.Length > 0 ? "   ·   " + code : "");
                items.Add(new UpgItem(r, title, sub, UpgArrow(r)));
            }
            if (UpgList != null) UpgList.ItemsSource = items;
            // Singular wording only for exactly one entry; zero reads "0 entries".
            if (UpgCount != null) UpgCount.Text = items.Count == 1 ? "1 entry" : $"{items.Count} entries";
            // The editor is cleared before the list is shown, so no edit row from a previous table
            // stays attached.
            ClearUpgEditor();
            if (FormUpgradePanel != null) FormUpgradePanel.Visibility = Visibility.Visible;
            // Selecting the first entry when nothing is selected fires the selection handler,
            // which opens its editor.
            if (UpgList != null && UpgList.Items.Count > 0 && UpgList.SelectedItem == null) UpgList.SelectedIndex = 0;
        }

        private void UpgList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection that is not an UpgItem, including none, empties the editor and drops
            // the edit row.
            if (UpgList?.SelectedItem is UpgItem it) ShowUpgEditor(it);
            else ClearUpgEditor();
        }
        private void ClearUpgEditor()
        {
            _upgEditRow = null;
            if (UpgEditorHost != null) UpgEditorHost.Content = null;
        }
    }
}
