/*
 * Runs text search over the page's visible result list or shortcut tree, paints the hits and
 * builds the right-click and icon-click actions for result rows. Typing resets the search state.
 * BuildSearchMatches then lists each hit as a (row, occurrence, field) or (tree label, occurrence)
 * entry, and StepSearch moves _searchMatchIdx through those entries. Cell and label TextBlocks are
 * registered in per-column dictionaries as they load, so ApplyAllWordHighlights can repaint them
 * all after each step: the current hit is orange and the others are yellow. Context menus are
 * rebuilt on every right-click and copy values captured at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SwiftPack.Views;

public partial class ValidateSourcePage : Page
{
    // ── Search ────────────────────────────────────────────────────────────

    private void TxtSearch_TextChanged(object s, TextChangedEventArgs e)
    {
        // A new search text starts at its first match; RefreshCurrentTab filters the rows and
        // rebuilds the matches.
        _searchText = (TxtSearch.Text ?? "").Trim();
        // A non-empty query starts on its first hit (index 0); -1 means there is no current hit.
        // BuildSearchMatches later clamps this index to the real count.
        _searchMatchIdx = _searchText.Length > 0 ? 0 : -1;
        // Entries from the previous query are dropped first, so cells loaded during the refresh
        // are not matched against rows of the old text.
        _searchMatches.Clear();
        _treeMatchTbs.Clear();
        RefreshCurrentTab();
        // With an empty query the Loaded handlers skip highlighting, so cells already registered
        // would keep their old runs; they are reset here and the counter is blanked.
        if (_searchText.Length == 0) { ClearAllWordHighlights(); UpdateSearchCount(); }
    }

    /// <summary>
    /// Both buttons go through StepSearch, which handles the empty case and wrapping at either end.
    /// </summary>
    private void BtnSearchNext_Click(object s, RoutedEventArgs e) => StepSearch(+1);
    private void BtnSearchPrev_Click(object s, RoutedEventArgs e) => StepSearch(-1);

    private void BtnClearSearch_Click(object s, RoutedEventArgs e)
    {
        // Setting the text to empty raises TxtSearch_TextChanged when it was not already empty,
        // and that handler clears the matches and highlights.
        TxtSearch.Text = "";
        TxtSearch.Focus();
    }

    /// <summary>The visible list of SnapItems that the search steps through, if any.</summary>
    private ListView? ActiveSearchList() =>
        new[] { LvAll, LvEnv, LvCerts, LvServices, LvFirewall, LvDrivers, LvOdbc, LvTasks, LvProcess, LvApps, LvTemp }
            .FirstOrDefault(l => l.Visibility == Visibility.Visible);

    /// <summary>
    /// Counting is case-insensitive, and each search restarts just past the previous hit. For
    /// example, "aaaa" with "aa" gives 2 (positions 0 and 2), and "Path\PATH" with "path" also
    /// gives 2.
    /// </summary>
    private static int CountOccurrences(string? text, string q)
    {
        // Non-overlapping, as ApplyCellHighlight marks them.
        int n = 0;
        // q must be non-empty, since an empty q would not advance the position; BuildSearchMatches
        // returns before calling with one.
        if (string.IsNullOrEmpty(text)) return 0;
        for (int pos = text.IndexOf(q, StringComparison.OrdinalIgnoreCase); pos >= 0;
             pos = text.IndexOf(q, pos + q.Length, StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    /// <summary>
    /// Lists every occurrence of the search text in display order: per cell of the All view, per
    /// label of the shortcut tree, and one entry per row in the other lists.
    /// </summary>
    private void BuildSearchMatches()
    {
        // Both lists are cleared and only one of them is refilled, so the other one staying empty
        // tells StepSearch and the painters whether the hits are in the tree or in a list.
        _searchMatches.Clear();
        _treeMatchTbs.Clear();
        string q = _searchText;
        if (q.Length == 0) return;
        // The shortcut tree takes precedence whenever it is visible; the lists are searched only
        // otherwise.
        if (TvShortcuts.Visibility == Visibility.Visible)
        {
            // Each label gets one entry per hit, keyed by its TextBlock, with the hit number
            // inside that label.
            foreach (var kv in _treeLabelTbs)
                for (int occ = 0, n = CountOccurrences(kv.Value, q); occ < n; occ++) _treeMatchTbs.Add((kv.Key, occ));
        }
        else if (ActiveSearchList() is ListView lv)
        {
            foreach (var item in lv.Items.OfType<SnapItem>())
            {
                // Lists other than the All view get a single entry per row, (item, 0, "path"),
                // however often the text occurs in it. Stepping there therefore moves row by row.
                if (lv != LvAll) { _searchMatches.Add((item, 0, "path")); continue; }
                // These field names must equal those passed by the Loaded handlers and
                // ApplyAllWordHighlights, because ApplyCellHighlight pairs entries to cells by
                // item and field name. For example, a row whose Value contains the query twice and
                // whose Data contains it once yields (item,0,"value"), (item,1,"value") and
                // (item,0,"data").
                foreach (var (field, text) in new[] { ("path", item.DisplayPath), ("value", item.Value), ("data", item.RegistryData),
                                                       ("type", item.RegType), ("date", item.FileDate), ("size", item.FileSize), ("items", item.Category) })
                    for (int occ = 0, n = CountOccurrences(text, q); occ < n; occ++) _searchMatches.Add((item, occ, field));
            }
        }
        int count = _treeMatchTbs.Count + _searchMatches.Count;
        // The old index survives a rebuild where it can. For example, index 7 with only 5 hits
        // becomes 4, and 0 hits gives -1.
        _searchMatchIdx = count == 0 ? -1 : Math.Clamp(_searchMatchIdx, 0, count - 1);
    }

    private void UpdateSearchCount()
    {
        int count = _treeMatchTbs.Count + _searchMatches.Count;
        // Shows, for example, "3/12"; an empty query shows nothing, and a query with no hits shows
        // "0/0".
        TxtSearchCount.Text = _searchText.Length == 0 ? "" : count == 0 ? "0/0" : $"{_searchMatchIdx + 1}/{count}";
    }

    /// <summary>Moves to the next or previous match; past either end it asks before wrapping.</summary>
    private void StepSearch(int dir)
    {
        // Only one of the two lists holds entries after a build, so the sum is simply the active
        // list's count.
        int count = _treeMatchTbs.Count + _searchMatches.Count;
        if (count == 0) return;
        int next = _searchMatchIdx + dir;
        // For example, with 5 hits at index 4 and dir +1, next is 5. The user is asked, and a
        // "yes" moves to 0; a "no" returns with the index and highlights unchanged.
        if (next < 0 || next >= count)
        {
            if (!SvShowSearchWrapDialog(dir > 0 ? "Last match reached. Continue from the first match?"
                                                : "First match reached. Continue from the last match?")) return;
            next = dir > 0 ? 0 : count - 1;
        }
        _searchMatchIdx = next;
        UpdateSearchCount();
        // Every registered cell is repainted so the previous orange hit turns yellow and the new
        // one turns orange.
        ApplyAllWordHighlights();
        if (_treeMatchTbs.Count > 0)
        {
            // In tree mode the index addresses _treeMatchTbs; Item1 is the label's TextBlock.
            var tb = _treeMatchTbs[next].Item1;
            // Collapsed branches are opened so the label can come into view.
            if (_treeLabelNodes.TryGetValue(tb, out var node))
                for (var p = ItemsControl.ItemsControlFromItemContainer(node) as TreeViewItem; p != null;
                     p = ItemsControl.ItemsControlFromItemContainer(p) as TreeViewItem)
                    p.IsExpanded = true;
            tb.BringIntoView();
        }
        else if (ActiveSearchList() is ListView lv)
            lv.ScrollIntoView(_searchMatches[next].Item1);
    }

    private void PathCell_Loaded(object s, RoutedEventArgs e)
    {
        // The cell's Tag must hold its SnapItem; a cell without one is neither registered nor
        // highlighted.
        if (s is not TextBlock tb || tb.Tag is not SnapItem item) return;
        // Keyed by item, so a row that loads again replaces the old TextBlock and later repaints
        // reach the one on screen. A cell that loads while a search is active is highlighted at
        // once.
        _pathCellTbs[item] = tb;
        if (_searchText.Length > 0) ApplyCellHighlight(tb, item.DisplayPath, item, "path");
    }

    /// <summary>
    /// Same pattern as the path cell. The field name "value" must match the one BuildSearchMatches
    /// records for item.Value.
    /// </summary>
    private void ValueCell_Loaded(object s, RoutedEventArgs e)
    {
        if (s is not TextBlock tb || tb.Tag is not SnapItem item) return;
        _valueCellTbs[item] = tb;
        if (_searchText.Length > 0) ApplyCellHighlight(tb, item.Value, item, "value");
    }

    private void DataCell_Loaded(object s, RoutedEventArgs e)
    {
        if (s is not TextBlock tb || tb.Tag is not SnapItem item) return;
        _dataCellTbs[item] = tb;
        if (_searchText.Length > 0) ApplyCellHighlight(tb, item.RegistryData, item, "data");
    }

    private void TypeCell_Loaded(object s, RoutedEventArgs e)
    {
        if (s is not TextBlock tb || tb.Tag is not SnapItem item) return;
        _typeCellTbs[item] = tb;
        if (_searchText.Length > 0) ApplyCellHighlight(tb, item.RegType, item, "type");
    }
    /// <summary>
    /// Date, size and items cells follow the same pattern, each with the field name that
    /// BuildSearchMatches uses for its property.
    /// </summary>
    private void DateCell_Loaded(object s, RoutedEventArgs e)
    {
        if (s is not TextBlock tb || tb.Tag is not SnapItem item) return;
        _dateCellTbs[item] = tb;
        if (_searchText.Length > 0) ApplyCellHighlight(tb, item.FileDate, item, "date");
    }
    private void SizeCell_Loaded(object s, RoutedEventArgs e)
    {
        if (s is not TextBlock tb || tb.Tag is not SnapItem item) return;
        _sizeCellTbs[item] = tb;
        if (_searchText.Length > 0) ApplyCellHighlight(tb, item.FileSize, item, "size");
    }
    private void ItemsCell_Loaded(object s, RoutedEventArgs e)
    {
        if (s is not TextBlock tb || tb.Tag is not SnapItem item) return;
        _itemsCellTbs[item] = tb;
        if (_searchText.Length > 0) ApplyCellHighlight(tb, item.Category, item, "items");
    }

    /// <summary>Re-applies current search highlights to every registered cell TB.</summary>
    private void ApplyAllWordHighlights()
    {
        // Each column is repainted from its own property and field name, so only the cell named by
        // the current entry can show orange.
        foreach (var kv in _pathCellTbs)  ApplyCellHighlight(kv.Value, kv.Key.DisplayPath,  kv.Key, "path");
        foreach (var kv in _valueCellTbs) ApplyCellHighlight(kv.Value, kv.Key.Value,        kv.Key, "value");
        foreach (var kv in _dataCellTbs)  ApplyCellHighlight(kv.Value, kv.Key.RegistryData, kv.Key, "data");
        foreach (var kv in _typeCellTbs)  ApplyCellHighlight(kv.Value, kv.Key.RegType,      kv.Key, "type");
        foreach (var kv in _dateCellTbs)  ApplyCellHighlight(kv.Value, kv.Key.FileDate,     kv.Key, "date");
        foreach (var kv in _sizeCellTbs)  ApplyCellHighlight(kv.Value, kv.Key.FileSize,     kv.Key, "size");
        foreach (var kv in _itemsCellTbs) ApplyCellHighlight(kv.Value, kv.Key.Category,     kv.Key, "items");
        ApplyTreeHighlights();
    }

    /// <summary>Applies current search highlighting to directory tree label TextBlocks.</summary>
    private void ApplyTreeHighlights()
    {
        string q = _searchText;
        TextBlock? cur = null;
        int curOccIdx = -1;
        // A current tree label is chosen only when the hits are in the tree and the index is in
        // range; otherwise every label hit is yellow.
        if (_treeMatchTbs.Count > 0 && _searchMatchIdx >= 0 && _searchMatchIdx < _treeMatchTbs.Count)
        {
            var (tb, occIdx) = _treeMatchTbs[_searchMatchIdx];
            cur = tb;
            curOccIdx = occIdx;
        }
        foreach (var kvp in _treeLabelTbs)
            ApplyTreeLabelHighlight(kvp.Key, kvp.Value, q, kvp.Key == cur, curOccIdx);
    }

    /// <summary>Resets all tree label TextBlocks to plain (unhighlighted) text and
    /// restores their foreground resource reference.</summary>
    private void ClearTreeHighlights()
    {
        foreach (var kvp in _treeLabelTbs)
        {
            var tb = kvp.Key;
            tb.Inlines.Clear();
            // The plain text is rebuilt from the label string stored as the dictionary value.
            tb.Inlines.Add(new Run(kvp.Value));
            // The label's Tag holds its foreground resource key, if any.
            var key = tb.Tag as string ?? "TextPrimaryBrush";
            // A resource reference is used so the colour follows the brush resource; when Tag is
            // not a string, TextPrimaryBrush is used.
            tb.SetResourceReference(TextBlock.ForegroundProperty, key);
        }
    }

    /// <summary>
    /// Applies highlighting to a tree-header label TextBlock.
    /// The label's own ForegroundProperty is left untouched.
    /// </summary>
    private void ApplyTreeLabelHighlight(TextBlock tb, string fullText,
        string query, bool isCurrentTb = false, int currentOccIdx = -1)
    {
        tb.Inlines.Clear();
        // A label without the query becomes one plain run.
        if (query.Length == 0 || fullText.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
        {
            tb.Inlines.Add(new Run(fullText));
            return;
        }

        int pos  = 0;
        int occ  = 0; // occurrence index within this TB's label
        // For example, "Program Files" with "r" yields the runs "P", "r" (highlighted), "og", "r"
        // (highlighted) and "am Files". The loop ends through the break once no hit is left.
        while (pos <= fullText.Length)
        {
            int idx = fullText.IndexOf(query, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                if (pos < fullText.Length) tb.Inlines.Add(new Run(fullText.Substring(pos)));
                break;
            }
            if (idx > pos) tb.Inlines.Add(new Run(fullText.Substring(pos, idx - pos)));

            // Orange is used only for the current label's current occurrence.
            var hlBrush = isCurrentTb && occ == currentOccIdx ? _hlOrange : _hlYellow;
            tb.Inlines.Add(new Run(fullText.Substring(idx, query.Length))
            {
                Background = hlBrush,
                Foreground = Brushes.Black,
            });
            occ++;
            pos = idx + query.Length;
        }
    }

    private void ClearAllWordHighlights()
    {
        // Each registered cell gets its property text back as one run, and its foreground is set
        // back to the primary text brush resource.
        void ClearCol(Dictionary<SnapItem,TextBlock> dict, Func<SnapItem,string> getText)
        {
            foreach (var kv in dict)
            {
                kv.Value.Inlines.Clear();
                kv.Value.Inlines.Add(new Run(getText(kv.Key)));
                kv.Value.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            }
        }
        ClearCol(_pathCellTbs,  i => i.DisplayPath);
        ClearCol(_valueCellTbs, i => i.Value);
        ClearCol(_dataCellTbs,  i => i.RegistryData);
        ClearCol(_typeCellTbs,  i => i.RegType);
        ClearCol(_dateCellTbs,  i => i.FileDate);
        ClearCol(_sizeCellTbs,  i => i.FileSize);
        ClearCol(_itemsCellTbs, i => i.Category);
        // Tree labels are reset separately, because they restore their own resource key from Tag.
        ClearTreeHighlights();
    }

    /// <summary>
    /// Replaces the plain text in a cell TextBlock with inline highlights for each
    /// word/phrase occurrence of _searchText.
    /// </summary>
    private void ApplyCellHighlight(TextBlock tb, string text, SnapItem item,
        string fieldName = "path")
    {
        string q = _searchText;
        tb.Inlines.Clear();

        // A null text is shown as an empty run.
        if (q.Length == 0 || string.IsNullOrEmpty(text))
        {
            tb.Inlines.Add(new Run(text ?? ""));
            return;
        }

        // A cell with no entry in _searchMatches stays plain even if it contains the text. This
        // happens, for example, while the list is cleared between typing and the rebuild, and in
        // lists whose entries name only the path field.
        bool hasMatchesInCell = _searchMatches.Any(m => m.Item1 == item && m.FieldName == fieldName);
        if (!hasMatchesInCell)
        {
            tb.Inlines.Add(new Run(text));
            return;
        }

        // curOccIdx is the occurrence number of the current match within this cell; -1 means the
        // current match lies elsewhere, so every hit in this cell is yellow.
        int curOccIdx = -1;
        // For example, when the current entry is (item, 1, "value"), this item's value cell paints
        // its second hit orange.
        if (_searchMatchIdx >= 0 && _searchMatchIdx < _searchMatches.Count)
        {
            var (curItem, matchOccIdx, curFieldName) = _searchMatches[_searchMatchIdx];
            if (curItem == item && curFieldName == fieldName)
            {
                curOccIdx = matchOccIdx;
            }
        }

        int pos = 0;
        int occ = 0; // Occurrence index of the query within this specific TextBlock
        // With a non-empty q the position moves forward each pass, and the loop ends through the
        // break when no further hit is found.
        while (pos <= text.Length)
        {
            int idx = text.IndexOf(q, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                if (pos < text.Length) tb.Inlines.Add(new Run(text.Substring(pos)));
                break;
            }
            if (idx > pos) tb.Inlines.Add(new Run(text.Substring(pos, idx - pos)));

            // Occurrences are counted in the same non-overlapping way as CountOccurrences, so occ
            // lines up with the occurrence numbers stored in the entries.
            var hlBrush = (occ == curOccIdx) ? _hlOrange : _hlYellow;
            tb.Inlines.Add(new Run(text.Substring(idx, q.Length))
            {
                Background = hlBrush,
                Foreground = Brushes.Black,
            });
            occ++;
            pos = idx + q.Length;
        }
    }

    // ══ QA Snap ══════════════════════════════════════════════════════════════

    private void SnapItem_CheckChanged(object s, RoutedEventArgs e)
    {
        // Any checkbox change refreshes the summary and then saves the snapshot.
        UpdateSummary();
        AutoSaveQasnap();
    }

    // ══ Context menus & icon-click shortcuts ════════════════════════════════

    /// <summary>
    /// Single click on the icon column opens the item in its native Windows tool:
    ///   Registry  → regedit at key
    ///   EnvVar    → Control Panel → Environment Variables
    ///   Service   → Services control panel
    ///   Certificate → certmgr.msc
    ///   Firewall  → wf.msc
    ///   anything else → Explorer select/open
    /// </summary>
    private void OpenIcon_Click(object s, MouseButtonEventArgs e)
    {
        // Walk up from whatever was actually clicked to find the SnapItem in the picker list.
        DependencyObject? d = e.OriginalSource as DependencyObject;
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D nodes; content elements such
        // as a Run are climbed through their logical Parent. Reaching the top without a SnapItem
        // does nothing.
        while (d != null)
        {
            if (d is FrameworkElement fe && fe.DataContext is SnapItem item)
            {
                ExecuteSnapItemOpen(item);
                return;
            }
            d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(d)
                : (d as FrameworkContentElement)?.Parent;
        }
    }

    /// <summary>Opens a SnapItem in its native Windows tool.</summary>
    private void ExecuteSnapItemOpen(SnapItem item)
    {
        try
        {
            // The scheme prefix of OpenPath alone picks the tool; anything without a known prefix
            // is treated as a file system path.
            string path = item.OpenPath;

            if (path.StartsWith("reg://", StringComparison.OrdinalIgnoreCase))
            {
                string regPath = path[6..];
                // Regedit reads its LastKey value under HKCU when it starts and opens at that key.
                using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"))
                    rk?.SetValue("LastKey", regPath);

                // Running regedit instances are ended, waiting up to 1.5 s for each, so that a
                // fresh start reads the new LastKey; a failure to end one is ignored.
                foreach (var old in System.Diagnostics.Process.GetProcessesByName("regedit"))
                {
                    try { old.Kill(); old.WaitForExit(1500); } catch { }
                }
                System.Threading.Thread.Sleep(300);
                // A 300 ms pause comes before the new instance starts. UseShellExecute is what
                // lets a bare program name or .msc file be launched.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("regedit.exe") { UseShellExecute = true });
            }
            else if (path.StartsWith("envvar://", StringComparison.OrdinalIgnoreCase))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe", "sysdm.cpl,EditEnvironmentVariables") { UseShellExecute = true });
            else if (path.StartsWith("service://", StringComparison.OrdinalIgnoreCase))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("services.msc") { UseShellExecute = true });
            else if (path.StartsWith("cert://", StringComparison.OrdinalIgnoreCase))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("certmgr.msc") { UseShellExecute = true });
            else if (path.StartsWith("firewall://", StringComparison.OrdinalIgnoreCase))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wf.msc") { UseShellExecute = true });
            else
            {
                // A folder opens in Explorer and a file opens with its entry selected. Otherwise
                // the parent folder opens, or the path itself when it has no parent part.
                if (Directory.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", path);
                else if (File.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else
                    System.Diagnostics.Process.Start("explorer.exe", Path.GetDirectoryName(path) ?? path);
            }
        }
        catch { }
    }

    /// <summary>Right-click on a result row → context menu with copy + open options.</summary>
    private void LvAll_MouseRightButtonUp(object s, MouseButtonEventArgs e)
    {
        // Walk up to the ListViewItem so we know which item was right-clicked.
        DependencyObject? d = e.OriginalSource as DependencyObject;
        // Climbs the same way as OpenIcon_Click until it reaches the row container.
        while (d != null && d is not System.Windows.Controls.ListViewItem)
        {
            d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(d)
                : (d as FrameworkContentElement)?.Parent;
        }
        if (d is not System.Windows.Controls.ListViewItem lvi) return;
        if (lvi.DataContext is not SnapItem item) return;

        // The column is found from the click's X position relative to LvAll.
        string clickedHeader = GetClickedColumnHeader(e.GetPosition(LvAll).X);

        var ctx = BuildSnapItemContextMenu(item, lvi, clickedHeader);
        // Attach to the ListViewItem and open it right away.
        lvi.ContextMenu = ctx;
        ctx.IsOpen      = true;
        e.Handled       = true;
    }

    /// <summary>Returns the GridViewColumn header text at the given X offset within LvAll.</summary>
    private string GetClickedColumnHeader(double xPos) =>
        GetClickedColumnHeader(LvAll, xPos);

    /// <summary>
    /// Column widths are summed from left to right. For example, widths 200, 100 and 80 with X 250
    /// give the second column's header; an X past all columns, or a null header, gives "".
    /// </summary>
    private static string GetClickedColumnHeader(ListView? lv, double xPos)
    {
        if (lv?.View is not GridView gv) return "";
        double accumulated = 0;
        foreach (var col in gv.Columns)
        {
            accumulated += col.ActualWidth;
            if (xPos < accumulated)
                return col.Header?.ToString() ?? "";
        }
        return "";
    }

    /// <summary>Right-click on a row in the Process QA tab's live-process list.</summary>
    private void LvProcess_MouseRightButtonUp(object s, MouseButtonEventArgs e)
    {
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not System.Windows.Controls.ListViewItem)
        {
            d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(d)
                : (d as FrameworkContentElement)?.Parent;
        }
        if (d is not System.Windows.Controls.ListViewItem lvi) return;
        if (lvi.DataContext is not SnapItem item) return;

        // Same row lookup as LvAll, but the column widths are measured in LvProcess.
        string clickedHeader = GetClickedColumnHeader(LvProcess, e.GetPosition(LvProcess).X);

        var ctx = new ContextMenu();
        var copyRow = new MenuItem { Header = "📋  Copy Row" };
        copyRow.Click += (_, _) =>
        {
            // The five process fields are joined with tabs in column order; a clipboard failure is
            // ignored.
            string line = string.Join("\t",
                item.DisplayPath, item.Value, item.Data, item.DataType, item.CommandLine);
            try { Clipboard.SetText(line); } catch { }
        };
        ctx.Items.Add(copyRow);

        // These header texts must equal the process list's column headers; an empty or unknown
        // header copies the command line.
        string cell = clickedHeader switch
        {
            "Process"      => item.DisplayPath,
            "PID"          => item.Value,
            "Started"      => item.Data,
            "Path"         => item.DataType,
            "Command Line" => item.CommandLine,
            _              => item.CommandLine
        };
        var copyCell = new MenuItem
        {
            Header = string.IsNullOrEmpty(clickedHeader)
                ? "📄  Copy"
                : $"📄  Copy  \"{clickedHeader}\"",
            IsEnabled = !string.IsNullOrEmpty(cell),
        };
        // Copies the value chosen when the menu was built.
        copyCell.Click += (_, _) => { try { Clipboard.SetText(cell); } catch { } };
        ctx.Items.Add(copyCell);

        // Offer a dedicated Command Line copy unless that column was the one clicked.
        if (!string.IsNullOrEmpty(item.CommandLine) && clickedHeader != "Command Line")
        {
            var copyCmd = new MenuItem { Header = "📄  Copy Command Line" };
            copyCmd.Click += (_, _) => { try { Clipboard.SetText(item.CommandLine); } catch { } };
            ctx.Items.Add(copyCmd);
        }

        lvi.ContextMenu = ctx;
        ctx.IsOpen = true;
        e.Handled = true;
    }

    private ContextMenu BuildSnapItemContextMenu(SnapItem item, System.Windows.Controls.ListViewItem lvi,
        string clickedHeader = "")
    {
        var ctx = new ContextMenu();

        // ── Copy the entire row as tab-separated text ──────────────────────
        var copyRow = new MenuItem { Header = "📋  Copy Row" };
        copyRow.Click += (_, _) =>
        {
            // The seven fields are joined in the All view's column order.
            string line = $"{item.DisplayPath}\t{item.Value}\t{item.RegistryData}\t{item.RegType}\t{item.FileDate}\t{item.FileSize}\t{item.Category}";
            try { Clipboard.SetText(line); } catch { }
        };
        ctx.Items.Add(copyRow);

        // ── Copy only the clicked column value ─────────────────────────────
        string cellValue = clickedHeader switch
        {
            "Path / Key / Service Name / Environment" => item.DisplayPath,
            "Value"  => item.Value,
            "Data"   => item.RegistryData,
            "Type"   => item.RegType,
            "Date"   => item.FileDate,
            "Size"   => item.FileSize,
            "Items"  => item.Category,
            _        => item.DisplayPath
        };
        // The cell value falls back to DisplayPath when the header is empty or not one of the
        // listed texts. Unlike the process menu, this item stays enabled even when the value is
        // empty.
        var copyCell = new MenuItem
        {
            Header = string.IsNullOrEmpty(clickedHeader)
                ? "📄  Copy"
                : $"📄  Copy  \"{clickedHeader}\""
        };
        copyCell.Click += (_, _) => { try { Clipboard.SetText(cellValue); } catch { } };
        ctx.Items.Add(copyCell);

        // Copy actions come above the separator and the open action below it.
        ctx.Items.Add(new Separator());

        // ── Open in Explorer   -  always available ───────────────────────
        string openLabel = item.Category switch
        {
            "Registry"               => "🗝  Open in Registry Editor",
            "EnvVar"                 => "⚙  Open Environment Variables",
            "Service"                => "⚙  Open Services",
            "Certificate"            => "🔒  Open Certificate Manager",
            "Firewall"               => "🛡  Open Windows Firewall",
            "Folder"                 => "📁  Open Folder",
            _                        => "📄  Open in Explorer"
        };

        // The label comes from Category, but the action is chosen inside ExecuteSnapItemOpen from
        // OpenPath's prefix, so the two must agree for the label to describe what opens.
        var open = new MenuItem { Header = openLabel };
        // Delegate to the shared executor (also used by the icon click).
        open.Click += (_, _) => ExecuteSnapItemOpen(item);

        ctx.Items.Add(open);

        // The caller attaches the menu to the row and opens it.
        return ctx;
    }
}
