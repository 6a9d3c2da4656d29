/*
 * Builds the capture views of the validation page from the shared SnapItem store _allItems: a
 * filtered event log list, file-system and registry trees bound to RegTreeNode hierarchies, and
 * folder and shortcut trees made of TreeViewItem nodes from MakeTreeNode. Each tree splits
 * DisplayPath on backslashes and reuses one node per upper-cased accumulated path, so items under
 * the same path share their ancestor nodes. Search text rebuilds a tree through MatchesSearch, and
 * the folder tree carries its expansion state across rebuilds through node Tag keys. Checkbox
 * handlers on TreeViewItem nodes set IsIncluded, run the include/exclude cascade, refresh the
 * summary and autosave. Selection is kept in _selectedListItem, _selectedTreeNode and
 * _selectedRegNode, followed each time by UpdateIncludeExcludeButtons.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SwiftPack.Views;

public partial class ValidateSourcePage
{
    // ── Event log ─────────────────────────────────────────────────────────

    private void PopulateEvents(string search)
    {
        // A null or empty search shows every row; otherwise a row stays when any of its four text
        // fields contains the search, ignoring case.
        IEnumerable<EventLogRow> rows = _eventItems;
        if (!string.IsNullOrEmpty(search))
            rows = rows.Where(r =>
                r.Source.Contains(search, StringComparison.OrdinalIgnoreCase)  ||
                r.Message.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                r.Level.Contains(search, StringComparison.OrdinalIgnoreCase)   ||
                r.EventId.Contains(search, StringComparison.OrdinalIgnoreCase));
        // Rows are shown in the reverse of their stored order, so the last appended row is at the
        // top; ToList hands the ListView a fixed snapshot rather than a lazy query.
        LvEvents.ItemsSource = rows.Reverse().ToList();
    }

    private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a SnapItem, or no selection, leaves _selectedListItem null.
        if (sender is ListView lv)
            _selectedListItem = lv.SelectedItem as SnapItem;
        UpdateIncludeExcludeButtons();
    }

    // ── Search ────────────────────────────────────────────────────────────

    private static bool MatchesSearch(SnapItem i, string search) =>
        search.Length == 0 ||
        i.DisplayPath.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
        i.Value.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
        i.Data.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;

    // ── Tab tree builders ─────────────────────────────────────────────────

    private void PopulateFileTree(TreeView tv, string search)
    {
        // Sorting by DisplayPath fixes sibling order, because children are added in the order
        // items are first met.
        var filtered  = _allItems.Values
                                .Where(i => (i.Category == "File" || i.Category == "Shortcut" || i.Category == "Folder")
                                         && MatchesSearch(i, search))
                                .OrderBy(i => i.DisplayPath)
                                .ToList();

        // Every ancestor path of an included file-system item starts checked.
        var includedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Scans all items rather than the filtered set, so an ancestor's checked state does not
        // depend on the search; e.g. an included "C:\App\bin\a.dll" adds "C:", "C:\APP",
        // "C:\APP\BIN" and "C:\APP\BIN\A.DLL".
        foreach (var i in _allItems.Values)
            if (i.IsIncluded && (i.Category == "File" || i.Category == "Shortcut" || i.Category == "Folder"))
            {
                var segs = i.DisplayPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                string acc = "";
                for (int k = 0; k < segs.Length; k++)
                {
                    // The first segment has no trailing separator, matching how keys are built in
                    // the loop below, so lookups in includedPaths line up.
                    acc = k == 0 ? segs[0] : acc + "\\" + segs[k];
                    includedPaths.Add(acc.ToUpperInvariant());
                }
            }

        // map is keyed by the upper-cased accumulated path, so a path segment shared by many items
        // becomes a single node.
        var root = new ObservableCollection<RegTreeNode>();
        var map  = new Dictionary<string, RegTreeNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in filtered)
        {
            var segs = item.DisplayPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            string accumulated = "";
            RegTreeNode? parent = null;
            for (int idx = 0; idx < segs.Length; idx++)
            {
                accumulated = idx == 0 ? segs[0] : accumulated + "\\" + segs[idx];
                bool isLast  = idx == segs.Length - 1;
                string k = accumulated.ToUpperInvariant();
                if (!map.TryGetValue(k, out var n))
                {
                    // Only the final segment takes the item's own category; every intermediate
                    // segment, and the last segment of a Folder item, becomes a folder node.
                    var nodeCategory = (isLast && item.Category == "File") ? "File"
                                     : (isLast && item.Category == "Shortcut") ? "Shortcut" : "Folder";
                    string icon = nodeCategory == "File"     ? "📄"
                                : nodeCategory == "Shortcut" ? "🔗" : "📁";
                    n = new RegTreeNode { Name = segs[idx], Icon = icon, FullPath = k,
                                          OriginalPath = accumulated, Owner = this,
                                          Parent = parent, IsLeaf = isLast && nodeCategory != "Folder",
                                          IsExpanded = false };
                    // File and shortcut leaves carry their SnapItem and take its own IsIncluded;
                    // folder nodes, including captured Folder items, take their state from
                    // includedPaths and do not hold the item.
                    if (isLast && nodeCategory != "Folder")
                    {
                        n.Items.Add(item);
                        n.SetCheckedCascade(item.IsIncluded);
                    }
                    else
                    {
                        n.SetCheckedCascade(includedPaths.Contains(k));
                    }
                    map[k] = n;
                    // Only first-segment nodes reach the root collection; deeper nodes hang off
                    // the node for the previous segment.
                    if (parent == null) root.Add(n); else parent.Children.Add(n);
                }
                // parent advances even when the node already existed, so the next segment attaches
                // under the shared node.
                parent = n;
            }
        }
        // Only top-level nodes open; every deeper node starts collapsed.
        foreach (var top in root) top.IsExpanded = true;
        tv.ItemsSource = root;
        // Removing before adding keeps exactly one handler attached however often the tree is
        // repopulated.
        tv.SelectedItemChanged -= BoundTree_SelectedItemChanged;
        tv.SelectedItemChanged += BoundTree_SelectedItemChanged;
    }

    private void PopulateFolderTree(TreeView tv, string search)
    {
        // Expansion keys are read from node Tags before the items are cleared, since they are lost
        // afterwards.
        var expanded = GetExpandedKeys(tv);
        // An empty item collection means the tree has never shown anything, which is treated as a
        // first load.
        bool firstLoad = ((System.Windows.Data.CollectionView)tv.Items).Count == 0;
        tv.Items.Clear();
        // The label registries hold TextBlocks of the nodes being discarded; the shortcut tree
        // clears them as well, so they describe one manually built tree at a time.
        _treeLabelTbs.Clear();
        _treeLabelNodes.Clear();

        var folders = _allItems.Values
                               .Where(i => i.Category == "Folder" && MatchesSearch(i, search))
                               .OrderBy(i => i.DisplayPath).ToList();
        // With no captured or matching folders a single placeholder node is shown; it has no Tag,
        // and returning here skips the handler hookup.
        if (folders.Count == 0)
        {
            var noneYet = new TreeViewItem();
            noneYet.Header = new TextBlock
            {
                Text = "No folders captured.", FontStyle = FontStyles.Italic,
                Foreground = FindResource("TextMutedBrush") as Brush ?? Brushes.Gray,
                FontSize = 11, Margin = new Thickness(4)
            };
            tv.Items.Add(noneYet);
            return;
        }

        var map = new Dictionary<string, TreeViewItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in folders)
        {
            var segs = item.DisplayPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            string accumulated = "";
            TreeViewItem? parent = null;

            for (int idx = 0; idx < segs.Length; idx++)
            {
                // Unlike the other trees, the first segment keeps a trailing backslash: "C:" then
                // "Program Files" gives "C:\" and then "C:\\Program Files", with a doubled
                // separator, which AnyChildIncluded collapses.
                accumulated = idx == 0 ? segs[0] + "\\" : accumulated + "\\" + segs[idx];
                bool isLast = idx == segs.Length - 1;
                string key  = accumulated.ToUpperInvariant();
                // Only the final segment is bound to the SnapItem; intermediate nodes have no
                // item.
                var node    = isLast ? item : null;

                if (!map.TryGetValue(key, out var existing))
                {
                    // Non-final labels end with a backslash, e.g. "C:\" above "Program Files".
                    string label = segs[idx] + (idx < segs.Length - 1 ? "\\" : "");
                    // Intermediate nodes pass their path so their checkbox starts from
                    // AnyChildIncluded; highlight registration happens only for the item's own
                    // node and only while searching.
                    existing = MakeTreeNode(label, node, "📁", isFolder: true,
                                            registerHighlight: isLast && !string.IsNullOrEmpty(search),
                                            parentPathForCheck: node == null ? accumulated : null);
                    // The Tag key is what GetExpandedKeys and RestoreExpandedKeys match on, and
                    // what the checkbox perf log prints.
                    existing.Tag = key;
                    map[key]     = existing;

                    if (parent == null) tv.Items.Add(existing);
                    else                parent.Items.Add(existing);
                }

                parent = existing;
            }
        }

        tv.SelectedItemChanged -= TreeView_SelectedItemChanged;
        tv.SelectedItemChanged += TreeView_SelectedItemChanged;

        // On a first load, or when nothing was expanded, only the top level opens; otherwise
        // exactly the saved keys reopen and new nodes stay collapsed.
        if (firstLoad || expanded.Count == 0)
        {
            foreach (TreeViewItem top in tv.Items) top.IsExpanded = true;
        }
        else RestoreExpandedKeys(tv, expanded, defaultExpand: false);
    }

    private void PopulateShortcutTree(TreeView tv, string search)
    {
        tv.Items.Clear();
        _treeLabelTbs.Clear();
        _treeLabelNodes.Clear();

        // Only shortcut items are grouped here, each grouped by its full DisplayPath.
        var filtered = _allItems.Values.Where(i => i.Category == "Shortcut" && MatchesSearch(i, search)).ToList();
        // One header per distinct DisplayPath; items in a group differ only in Value and are
        // listed by it under that header.
        var groups = filtered.GroupBy(i => i.DisplayPath)
                             .OrderBy(g => g.Key);
        foreach (var group in groups)
        {
            // Each group header checks itself when any item in the group is included.
            var dirNode = MakeTreeNode(group.Key, null, "📁", isFolder: true,
                                       registerHighlight: false, parentPathForCheck: group.Key,
                                       initialCheckedOverride: group.Any(i => i.IsIncluded));

            foreach (var item in group.OrderBy(i => i.Value))
            {
                bool reg = !string.IsNullOrEmpty(search);
                // Each child is labelled with the file-name part of the group's DisplayPath, so
                // children of one group share that label text.
                var node = MakeTreeNode(Path.GetFileName(item.DisplayPath),
                                        item, "🔗", isFolder: false,
                                        registerHighlight: reg);
                dirNode.Items.Add(node);
            }

            // Every group header opens on each rebuild; this tree saves no expansion state.
            dirNode.IsExpanded = true;
            tv.Items.Add(dirNode);
        }

        tv.SelectedItemChanged -= TreeView_SelectedItemChanged;
        tv.SelectedItemChanged += TreeView_SelectedItemChanged;
    }

    // ── Tree state helpers ────────────────────────────────────────────────

    private static HashSet<string> GetExpandedKeys(TreeView tv)
    {
        // Collects the Tag keys of expanded nodes, walking into collapsed nodes as well, so
        // expanded descendants of a collapsed node are kept too.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Walk(ItemCollection items)
        {
            // The foreach cast assumes the tree holds TreeViewItem objects directly, as the folder
            // tree built here does.
            foreach (TreeViewItem n in items)
            {
                if (n.IsExpanded && n.Tag is string key) keys.Add(key);
                Walk(n.Items);
            }
        }
        Walk(tv.Items);
        return keys;
    }

    private static void RestoreExpandedKeys(TreeView tv, HashSet<string> expanded, bool defaultExpand)
    {
        static void Walk(ItemCollection items, HashSet<string> exp, bool def)
        {
            foreach (TreeViewItem n in items)
            {
                // Nodes without a string Tag keep their state; with defaultExpand true every
                // tagged node opens regardless of the saved set.
                if (n.Tag is string key) n.IsExpanded = exp.Contains(key) || def;
                Walk(n.Items, exp, def);
            }
        }
        Walk(tv.Items, expanded, defaultExpand);
    }

    private void PopulateRegistryTree(TreeView tv, string search)
    {
        var filtered = _allItems.Values
                                .Where(i => i.Category == "Registry" && MatchesSearch(i, search))
                                .OrderBy(i => i.DisplayPath).ToList();

        // As in the file tree, every key path above an included registry item starts checked, from
        // the full item set rather than the filtered one.
        var includedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in _allItems.Values)
            if (i.Category == "Registry" && i.IsIncluded)
            {
                var segs = i.DisplayPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                string acc = "";
                for (int k = 0; k < segs.Length; k++)
                {
                    acc = k == 0 ? segs[0] : acc + "\\" + segs[k];
                    includedPaths.Add(acc.ToUpperInvariant());
                }
            }

        var root = new ObservableCollection<RegTreeNode>();
        var map  = new Dictionary<string, RegTreeNode>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in filtered)
        {
            var segs = item.DisplayPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            string accumulated = "";
            RegTreeNode? parent = null;

            for (int idx = 0; idx < segs.Length; idx++)
            {
                accumulated = idx == 0 ? segs[0] : accumulated + "\\" + segs[idx];
                string k     = accumulated.ToUpperInvariant();

                if (!map.TryGetValue(k, out var n))
                {
                    // Every key segment gets the key icon and is not a leaf; values are added as
                    // separate leaf children below.
                    n = new RegTreeNode { Name = segs[idx], Icon = "🗝", FullPath = k,
                                          OriginalPath = accumulated, Owner = this, Parent = parent,
                                          IsExpanded = false };
                    n.SetCheckedCascade(includedPaths.Contains(k));
                    map[k] = n;
                    if (parent == null) root.Add(n); else parent.Children.Add(n);
                }

                parent = n;
            }

            // After the loop parent is the deepest key node. An item with a value name becomes a
            // leaf under it, e.g. Value "Version", Data "1.2", DataType "REG_SZ" shows "Version =
            // 1.2 [REG_SZ]".
            if (parent != null && !string.IsNullOrEmpty(item.Value))
            {
                string dispLabel = string.IsNullOrEmpty(item.Data)
                    ? item.Value
                    : item.Value + " = " + item.Data;
                if (!string.IsNullOrEmpty(item.DataType)) dispLabel += " [" + item.DataType + "]";
                var valNode = new RegTreeNode
                {
                    Name = dispLabel, Icon = "📄",
                    FullPath = (parent.FullPath + "\\" + item.Value).ToUpperInvariant(),
                    OriginalPath = parent.OriginalPath + "\\" + item.Value,
                    IsLeaf = true, Owner = this, Parent = parent
                };
                valNode.Items.Add(item);
                valNode.SetCheckedCascade(item.IsIncluded);
                parent.Children.Add(valNode);
            }
            else if (parent != null)
            {
                // An item with no value name is stored on its key node, so the key's own SnapItem
                // travels with that node.
                parent.Items.Add(item);
            }
        }

        // Only the hive-level roots open; all keys beneath start collapsed.
        foreach (var r in root) r.IsExpanded = true;
        tv.ItemsSource = root;
        tv.SelectedItemChanged -= BoundTree_SelectedItemChanged;
        tv.SelectedItemChanged += BoundTree_SelectedItemChanged;
    }

    // ── Node factories ────────────────────────────────────────────────────

    private bool AnyChildIncluded(string pathPrefix)
    {
        // Collapse doubled backslashes so "C:\\ProgramData" matches "C:\ProgramData" items.
        static string Norm(string p) { while (p.Contains(@"\\")) p = p.Replace(@"\\", @"\"); return p.TrimEnd('\\').ToUpperInvariant(); }
        // The trailing separator makes the prefix match only descendants, so "C:\App" does not
        // match "C:\AppData" items.
        string prefix = Norm(pathPrefix) + "\\";
        bool sawAny = false;
        foreach (var i in _allItems.Values)
        {
            // Every category in _allItems is scanned, once per call, and intermediate folder nodes
            // call this each time they are built.
            if (!Norm(i.DisplayPath).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            sawAny = true;
            // Returns true on the first included descendant; false only when descendants exist and
            // none is included.
            if (i.IsIncluded) return true;
        }
        return !sawAny;  // No child items at all → default include
    }

    private TreeViewItem MakeTreeNode(string label, SnapItem? item, string icon, bool isFolder,
                                       bool registerHighlight = false,
                                       string? parentPathForCheck = null,
                                       bool? initialCheckedOverride = null)
    {
        // DataContext is null for intermediate and group nodes, and MakeContextMenu receives the
        // same possibly null item.
        var node = new TreeViewItem { IsExpanded = false };
        node.DataContext = item;

        // Checkbox is the cascade driver: a single click propagates changes down to all descendants and up to ancestors.
        // initialCheckedOverride takes priority over the default AnyChildIncluded(parentPathForCheck).
        bool initialIncluded = item != null ? item.IsIncluded
                              : initialCheckedOverride ?? (parentPathForCheck != null ? AnyChildIncluded(parentPathForCheck) : true);
        var chk = new CheckBox { IsChecked = initialIncluded, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        chk.Checked += (_, _) =>
        {
            // Ignored while _cascading is set, so checkbox changes raised during a cascade do not
            // rerun the cascade, summary and autosave.
            if (_cascading) return;
            // Elapsed times are cumulative; each phase in the log is the difference between
            // consecutive readings.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (item != null) item.IsIncluded = true;
            SetIncludedCascade(node, true);
            long tCascade = sw.ElapsedMilliseconds;
            // Checking also walks up to ancestors; unchecking only cascades down, so ancestors
            // keep their checked state.
            CheckParentsUpward(node);
            long tParents = sw.ElapsedMilliseconds;
            UpdateSummary();
            long tSummary = sw.ElapsedMilliseconds;
            AutoSaveQasnap();
            long tAutoSave = sw.ElapsedMilliseconds;
            LogPerf($"CHECK   '{(node.Tag as string) ?? label}': cascade={tCascade}ms parents={tParents - tCascade}ms summary={tSummary - tParents}ms autosave={tAutoSave - tSummary}ms total={tAutoSave}ms");
        };
        chk.Unchecked += (_, _) =>
        {
            if (_cascading) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (item != null) item.IsIncluded = false;
            SetIncludedCascade(node, false);
            long tCascade = sw.ElapsedMilliseconds;
            UpdateSummary();
            long tSummary = sw.ElapsedMilliseconds;
            AutoSaveQasnap();
            long tAutoSave = sw.ElapsedMilliseconds;
            // The log key falls back to the label for nodes without a string Tag, such as shortcut
            // children.
            LogPerf($"UNCHECK '{(node.Tag as string) ?? label}': cascade={tCascade}ms summary={tSummary - tCascade}ms autosave={tAutoSave - tSummary}ms total={tAutoSave}ms");
        };

        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sp.Children.Add(chk);
        sp.Children.Add(new TextBlock { Text = icon, Margin = new Thickness(0, 0, 4, 0), FontSize = 11 });

        // Tag keeps the brush resource key so SetNodeForeground can restore this colour after a
        // highlight ends.
        var tb = new TextBlock { Text = label, FontSize = 11, Tag = "TextPrimaryBrush" };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        if (registerHighlight)
        {
            // Registered labels map each TextBlock to its text and node, which are only filled for
            // search-highlighted nodes.
            _treeLabelTbs[tb]   = label;
            _treeLabelNodes[tb] = node;
        }
        sp.Children.Add(tb);
        node.Header = sp;

        // Attach the shared context menu to each node.
        var nodeMenu = MakeContextMenu(item, node);
        node.ContextMenu = nodeMenu;

        // Select and highlight the node on right-click so the context menu knows
        // what it is operating on.
        node.MouseRightButtonDown += (_, e) =>
        {
            // The previously selected node loses its highlight first so only one node appears
            // selected.
            if (_selectedTreeNode != null && _selectedTreeNode != node)
                SetNodeHighlight(_selectedTreeNode, false);

            _selectedTreeNode = node;
            node.IsSelected = true;
            node.Focus();
            SetNodeHighlight(node, true);
            // The menu is opened here with the node as target, and marking the event handled keeps
            // the click from going further.
            nodeMenu.PlacementTarget = node;
            nodeMenu.IsOpen = true;
            e.Handled = true;
        };
        // When the ContextMenu closes, restore the highlight of the still-selected node.
        nodeMenu.Closed += (_, _) =>
        {
            // Only the node that is still the tracked selection gets its highlight back.
            if (_selectedTreeNode == node)
                SetNodeHighlight(node, true);
        };

        return node;
    }

    private TreeViewItem MakeRegValueNode(SnapItem item)
    {
        var node = new TreeViewItem();
        node.DataContext = item;
        var sp   = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // The checkbox reflects the item's own IsIncluded; a value node has no descendants, so
        // checking only walks upward.
        var chk = new CheckBox { IsChecked = item.IsIncluded, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        chk.Checked += (_, _) =>
        {
            if (_cascading) return;
            item.IsIncluded = true;
            LogAction($"Include: {item.DisplayPath} [{item.Value}]");
            CheckParentsUpward(node);
            UpdateSummary();
            AutoSaveQasnap();
        };
        chk.Unchecked += (_, _) =>
        {
            item.IsIncluded = false;
            LogAction($"Exclude: {item.DisplayPath} [{item.Value}]");
            UpdateSummary();
            AutoSaveQasnap();
        };

        sp.Children.Add(chk);
        sp.Children.Add(new TextBlock { Text = "📋", Margin = new Thickness(0, 0, 4, 0), FontSize = 11 });

        // Label example: Value "Version", Data "1.2", DataType "REG_SZ" gives "Version  =  1.2
        // (REG_SZ)".
        string valueLabel = $"{item.Value}  =  {item.Data}  ({item.DataType})";
        var tb = new TextBlock { Text = valueLabel, FontSize = 10, Tag = "TextSecondaryBrush" };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // Unlike MakeTreeNode, value labels are always registered, whether or not a search is
        // active.
        _treeLabelTbs[tb]   = valueLabel;
        _treeLabelNodes[tb] = node;
        sp.Children.Add(tb);
        node.Header = sp;

        // Attach the shared context menu to each node.
        var nodeMenu = MakeContextMenu(item, node);
        node.ContextMenu = nodeMenu;

        // Select and highlight the node on right-click.
        node.MouseRightButtonDown += (_, e) =>
        {
            if (_selectedTreeNode != null && _selectedTreeNode != node)
                SetNodeHighlight(_selectedTreeNode, false);

            _selectedTreeNode = node;
            node.IsSelected = true;
            node.Focus();
            SetNodeHighlight(node, true);
            nodeMenu.PlacementTarget = node;
            nodeMenu.IsOpen = true;
            e.Handled = true;
        };
        nodeMenu.Closed += (_, _) =>
        {
            if (_selectedTreeNode == node)
                SetNodeHighlight(node, true);
        };

        return node;
    }

    // ── Tree highlight helpers ────────────────────────────────────────────

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The old node's highlight is cleared before the selection field is replaced.
        if (_selectedTreeNode != null)
            SetNodeHighlight(_selectedTreeNode, false);

        // SelectedItem is a TreeViewItem only in the manually built trees that attach this
        // handler; anything else leaves the field null.
        if (sender is TreeView tv)
            _selectedTreeNode = tv.SelectedItem as TreeViewItem;

        if (_selectedTreeNode != null)
            SetNodeHighlight(_selectedTreeNode, true);

        UpdateIncludeExcludeButtons();
    }

    private void BoundTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selecting a RegTreeNode clears the tree-item and list selections, so only one selection
        // source drives the buttons; a null selection leaves the others as they are.
        _selectedRegNode = (sender as TreeView)?.SelectedItem as RegTreeNode;
        if (_selectedRegNode != null)
        {
            _selectedTreeNode = null;
            _selectedListItem = null;
        }
        UpdateIncludeExcludeButtons();
    }

    private static void SetNodeHighlight(TreeViewItem node, bool highlight)
    {
        // Looks for the template part named "Bd"; when none is found only the label text colour
        // changes.
        var border = FindTemplateBorder(node, "Bd");
        if (border != null)
            border.Background = highlight ? HighlightBrush : Brushes.Transparent;
        SetNodeForeground(node, highlight);
    }

    private static Border? FindTemplateBorder(FrameworkElement element, string name)
    {
        try
        {
            // The template's named part is tried first, then a depth-first walk of visual
            // children, where each child is checked before its own descendants.
            if ((element as Control)?.Template?.FindName(name, element) is Border named)
                return named;

            // Any exception during the search is swallowed and the method returns null.
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int idx = 0; idx < count; idx++)
            {
                var child = VisualTreeHelper.GetChild(element, idx);
                if (child is Border b && b.Name == name)
                    return b;
                if (child is FrameworkElement fe && FindTemplateBorder(fe, name) is Border found)
                    return found;
            }
        }
        catch
        {
        }
        return null;
    }

    private static void SetNodeForeground(TreeViewItem node, bool highlight)
    {
        // Only headers built as a StackPanel are recoloured, and that includes the icon TextBlock.
        if (node.Header is not StackPanel sp) return;
        foreach (var child in sp.Children)
        {
            if (child is not TextBlock tb) continue;
            // Highlighting uses white text; on restore a TextBlock without a string Tag, such as
            // the icon, is bound to TextPrimaryBrush.
            if (highlight)
                tb.Foreground = Brushes.White;
            else
                tb.SetResourceReference(TextBlock.ForegroundProperty, tb.Tag as string ?? "TextPrimaryBrush");
        }
    }
}
