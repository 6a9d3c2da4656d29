using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace SwiftPack.Views
{
    // ValidateSourcePage — Logic partial
    public partial class ValidateSourcePage
    {
        public void RunSilentUninstall(string uninstallCmd, string appName = "") {
            try {
                // Prefer the uninstall string from the registry over the recorded command.
                string? regUninstall = FindUninstallStringFromRegistry(appName);
                string uninstallPath;
                string uninstallArgs;
                if (!string.IsNullOrWhiteSpace(regUninstall)) {
                    // The registry value is split into its executable path and its own
                    // arguments, the same way as the recorded command.
                    (uninstallPath, uninstallArgs) = SplitPathAndArgs(regUninstall);
                    // MsiExec.exe /I{code} opens the maintenance dialog; /X removes the product.
                    if (Path.GetFileName(uninstallPath).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
                        && uninstallArgs.StartsWith("/I", StringComparison.OrdinalIgnoreCase))
                        uninstallArgs = "/X" + uninstallArgs.Substring(2);
                } else if (!string.IsNullOrWhiteSpace(uninstallCmd)) {
                    (uninstallPath, uninstallArgs) = SplitPathAndArgs(uninstallCmd);
                } else {
                    return;              // nothing to run
                }
                // Guards against a registry value or split that leaves only quotes or spaces.
                if (string.IsNullOrWhiteSpace(uninstallPath)) return;

                // ShellExecute is required for the "runas" verb, which asks for elevation; a
                // declined prompt or a failed start throws and the catch below swallows it.
                var psi = new ProcessStartInfo(uninstallPath, uninstallArgs) {
                    UseShellExecute = true,
                    Verb            = "runas",
                };
                Process.Start(psi);
            } catch { }
        }

        // Reads .qasnap file and populates _allItems. Applies manual entries.

        public void LoadSnapItems(string snapPath) {
            if (!File.Exists(snapPath)) return;
            try {
                string json = File.ReadAllText(snapPath);
                // Case-insensitive property names let snapshots whose JSON keys differ only in
                // case still deserialize.
                var snap = JsonSerializer.Deserialize<QaSnapshot>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (snap == null) return;

                // Collect the exclusions and manual entries stored in the .qasnap.
                _excludedKeys     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _manualFileSrc    = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _manualRegKeys    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The raw document is parsed a second time for fields that are read straight from
                // the JSON; a failure here is swallowed so the typed items below still load.
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("ExcludedPaths", out var exArr) && exArr.ValueKind == JsonValueKind.Array)
                        foreach (var el in exArr.EnumerateArray())
                        {
                            var s = el.GetString();
                            if (!string.IsNullOrEmpty(s)) _excludedKeys.Add(s);
                        }
                    if (doc.RootElement.TryGetProperty("ManualFiles", out var mfArr) && mfArr.ValueKind == JsonValueKind.Array)
                        foreach (var el in mfArr.EnumerateArray())
                        {
                            var dest = el.TryGetProperty("Dest", out var d) ? d.GetString() ?? "" : "";
                            var src  = el.TryGetProperty("Source", out var s) ? s.GetString() ?? "" : "";
                            // Dest is the key, so a repeated Dest keeps the last Source; entries
                            // with no Dest are skipped.
                            if (!string.IsNullOrEmpty(dest)) _manualFileSrc[dest] = src;
                        }
                    if (doc.RootElement.TryGetProperty("ManualRegistry", out var mrArr) && mrArr.ValueKind == JsonValueKind.Array)
                        foreach (var el in mrArr.EnumerateArray())
                        {
                            var key = el.TryGetProperty("Key",   out var k) ? k.GetString() ?? "" : "";
                            var value = el.TryGetProperty("Value", out var v) ? v.GetString() ?? "" : "";
                            // Manual registry entries are stored as "Registry|key|value", e.g. key
                            // "HKLM\Soft\App" with value "Ver" becomes
                            // "Registry|HKLM\Soft\App|Ver".
                            if (!string.IsNullOrEmpty(key)) _manualRegKeys.Add($"Registry|{key}|{value}");
                        }

                    // Recover the .qasnap's stored AppName/AppVendor/AppVersion too.
                    string appName   = doc.RootElement.TryGetProperty("AppName",    out var nameEl) ? nameEl.GetString() ?? "" : "";
                    string appVendor = doc.RootElement.TryGetProperty("AppVendor",  out var vendorEl) ? vendorEl.GetString() ?? "" : "";
                    string appVersion = doc.RootElement.TryGetProperty("AppVersion", out var versionEl) ? versionEl.GetString() ?? "" : "";
                    // The stored app info replaces the current one only when at least one of the
                    // three fields is non-blank.
                    if (!string.IsNullOrWhiteSpace(appName) || !string.IsNullOrWhiteSpace(appVendor) || !string.IsNullOrWhiteSpace(appVersion))
                        _packageAppInfo = (appName, appVendor, appVersion);
                }
                catch { }

                // Each null list is treated as empty, so a snapshot missing a section still loads
                // the rest.
                foreach (string f in snap.Files ?? new()) {
                    // .lnk files are not added as files.
                    if (
                        f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) continue;
                    AddSafe(new SnapItem { Category = "File", DisplayPath = f });
                }
                foreach (string d in snap.Folders ?? new()) {
                    AddSafe(new SnapItem { Category = "Folder", DisplayPath = d });
                }
                foreach (string sc in snap.Shortcuts ?? new()) {
                    AddSafe(new SnapItem { Category = "Shortcut", DisplayPath = sc });
                }
                foreach (var reg in snap.Registry ?? new()) {
                    AddSafe(new SnapItem { Category = "Registry", DisplayPath = reg.Key,
                        Value = reg.Value, Data = reg.Data, DataType = reg.Type });
                }
                foreach (var svc in snap.Services ?? new()) {
                    AddSafe(new SnapItem {
                        Category = "Service", DisplayPath = svc.Name,
                        Value = svc.DisplayName, Data = svc.StartType,
                        DataType = svc.Binary,
                        ServiceStatus = GetServiceStatus(svc.Name)
                    });
                }
                foreach (string cert in snap.Certificates ?? new()) {
                    AddSafe(new SnapItem { Category = "Certificate", DisplayPath = cert });
                }
                // At a capture's stop MergeNewEnvVars takes the environment changes as during the
                // run (with their scope and the exclusions); a saved .svr's rows are read here.
                if (!_loadingStopSnapshot)
                    foreach (var env in snap.EnvVars ?? new()) {
                        AddSafe(new SnapItem { Category = "EnvVar", DisplayPath = env.Name, Value = env.Value });
                    }
            } catch { }
        }

        private static string GetServiceStatus(string name)
        {
            try
            {
                // Any failure, such as a service that is not installed or a name that is not
                // valid, gives "Unknown" instead of throwing.
                using var sc = new System.ServiceProcess.ServiceController(name);
                return sc.Status.ToString();
            }
            catch
            {
                return "Unknown";
            }
        }

        // ================================================================
        // INCLUDE/EXCLUDE — debounced summary refresh
        // ================================================================
        // UpdateSummary() iterates every item in _allItems and is the bottleneck
        // when triggered per-click. Debouncing the refresh to ~60 ms collapses
        // a multi-select run of N clicks into a single summary rebuild.
        public void ApplyRegNodeCheck(RegTreeNode node, bool included) {
            string nodeKey = node.FullPath;
            if (!string.IsNullOrEmpty(nodeKey)) {
                // Trailing backslashes are trimmed and doubled ones collapsed, so "HKLM\\Soft\\"
                // and "HKLM\Soft" match the same items.
                string normKey = nodeKey.TrimEnd('\\');
                while (normKey.Contains(@"\\")) normKey = normKey.Replace(@"\\", @"\");
                // The trailing separator in the prefix keeps "HKLM\Soft" from also matching a
                // sibling such as "HKLM\Software".
                string normPrefix = normKey + @"\";

                foreach (var item in _allItems.Values) {
                    // Item paths get the same normalization as the node key; both comparisons are
                    // case-insensitive, so the upper-casing does not change which items match.
                    string p = item.DisplayPath.ToUpperInvariant();
                    while (p.Contains(@"\\")) p = p.Replace(@"\\", @"\");
                    p = p.TrimEnd('\\');
                    if (string.Equals(p, normKey, StringComparison.OrdinalIgnoreCase)
                            || p.StartsWith(normPrefix, StringComparison.OrdinalIgnoreCase))
                        item.IsIncluded = included;
                }
            }
            // The node's own items are set directly as well, since an item whose path differs from
            // the node's FullPath would not be caught by the prefix test.
            foreach (var item in node.Items) item.IsIncluded = included;

            LogAction((included ? "Include" : "Exclude") + ": " + nodeKey);
            ScheduleSummaryRefresh();
            // The summary rebuild is debounced, but the save runs on every call, so exclusions are
            // kept even if the page closes before the timer fires.
            AutoSaveQasnap();
        }

        /// <summary>
        /// Debounced wrapper around UpdateSummary(). Restarts a 60 ms timer on
        /// each click; the timer fires once after the user stops, collapsing
        /// multi-select runs into a single summary rebuild.
        /// </summary>
        private void ScheduleSummaryRefresh() {
            // The timer is created once and reused; stopping and restarting it on every call means
            // the tick fires only 60 ms after the last call, so a burst of N calls yields one
            // UpdateSummary.
            _summaryTimer ??= new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(60)
            };
            _summaryTimer.Stop();
            // Removing the handler before adding it keeps exactly one subscription, so the tick
            // never runs UpdateSummary more than once per interval however many times this is
            // called.
            _summaryTimer.Tick -= SummaryTimer_Tick;
            _summaryTimer.Tick += SummaryTimer_Tick;
            _summaryTimer.Start();
        }

        private void SummaryTimer_Tick(object? sender, EventArgs e) {
            // The timer is stopped before the rebuild so it fires once per burst instead of
            // repeating every 60 ms.
            _summaryTimer!.Stop();
            UpdateSummary();
        }

        private void SetIncludedCascade(TreeViewItem node, bool included) {
            // Only the outermost call clears _cascading; nested calls made while a cascade is
            // running leave it set, so checkbox handlers can tell a programmatic change from a
            // user click until the whole cascade ends.
            bool top = !_cascading;
            _cascading = true;

            static string Norm(string p) {
                while (p.Contains(@"\\")) p = p.Replace(@"\\", @"\");
                return p.TrimEnd('\\').ToUpperInvariant();
            }

            try {
                if (node.Tag is string path && !string.IsNullOrEmpty(path)) {
                    // Both sides go through Norm, so the equality test works on upper-cased paths
                    // with single separators and no trailing backslash.
                    string normPath = Norm(path);
                    string normPfx  = normPath + @"\";
                    foreach (var item in _allItems.Values) {
                        string ip = Norm(item.DisplayPath);
                        if (ip == normPath
                                || ip.StartsWith(normPfx, StringComparison.OrdinalIgnoreCase))
                            item.IsIncluded = included;
                    }
                }
                // Also include the node's own item
                if (node.DataContext is SnapItem fileItem) fileItem.IsIncluded = included;
                LogAction((included ? "Include" : "Exclude") + ": " + (node.Tag as string ?? (node.DataContext as SnapItem)?.DisplayPath ?? ""));

                // Cascade to the child nodes and their checkboxes
                SetCheckboxCascadeUiOnly(node, included);
            } finally {
                // Runs even when an item setter throws, so the flag is never left stuck on and
                // later clicks are not ignored.
                if (top) _cascading = false;
            }
        }

        private void SetCheckboxCascadeUiOnly(TreeViewItem node, bool included) {
            if (node.DataContext is SnapItem item) item.IsIncluded = included;

            if (node.Header is StackPanel panel) {
                foreach (var child in panel.Children)
                    if (child is CheckBox chk) { chk.IsChecked = included; break; }
            }
            foreach (TreeViewItem child in node.Items)
                SetCheckboxCascadeUiOnly(child, included);
        }

        // When including a file, mark all parent folders as included too
        private void CheckParentsUpward(TreeViewItem node) {
            // Same re-entrancy rule as SetIncludedCascade: setting IsChecked on parent checkboxes
            // raises their handlers, and only the top-level call resets the flag.
            bool top = !_cascading;
            _cascading = true;
            try {
                TreeViewItem? parent = node.Parent as TreeViewItem;
                // Walks up through every TreeViewItem ancestor to the root, so including a deep
                // file also includes each folder above it; the walk ends at the first parent that
                // is not a TreeViewItem.
                while (parent != null) {
                    if (parent.DataContext is SnapItem item) item.IsIncluded = true;
                    if (parent.Header is StackPanel panel) {
                        foreach (var child in panel.Children)
                            if (child is CheckBox chk) { chk.IsChecked = true; break; }
                    }
                    parent = parent.Parent as TreeViewItem;
                }
            } finally {
                if (top) _cascading = false;
            }
        }

        // ================================================================
        // UI — Tab switching
        // ================================================================

        private void Tab_Click(object s, RoutedEventArgs e) {
            if (s is not Button b) return;
            // A button with no Tag falls back to the All tab.
            _currentTab    = b.Tag?.ToString() ?? "All";
            // Clearing the card filter means a new tab never opens pre-filtered to an earlier
            // category.
            _summaryFilter = "";

            // Clear find-in-tab so search doesn't carry across tabs
            if (!string.IsNullOrEmpty(_searchText)) {
                TxtSearch.Text      = "";
                _searchText         = "";
                _searchMatchIdx     = -1;
                _searchMatches.Clear();
                _treeMatchTbs.Clear();
                TxtSearchCount.Text = "";
                ClearAllWordHighlights();
            }

            var allBtns = new[] { TabAll, TabFiles, TabShortcuts, TabRegistry,
                TabEnv, TabCerts, TabServices, TabFirewall, TabDrivers,
                TabOdbc, TabTasks, TabProcess, TabApps, TabTemp, TabEvents };
            foreach (var btn in allBtns)
                btn.Style = (Style)FindResource("TabBtnStyle");
            b.Style = (Style)FindResource("TabBtnActiveStyle");

            // Selections belong to the previous tab's controls, so they are dropped and the
            // buttons updated to match.
            _selectedTreeNode = null;
            _selectedListItem = null;
            _selectedRegNode  = null;
            UpdateIncludeExcludeButtons();
            RefreshCurrentTab();
        }

        private void SwitchToTab(string tab) {
            // Set active tab button styling
            var tabButtons = new Dictionary<string, Button> {
                ["All"] = TabAll, ["Files"] = TabFiles, ["Shortcuts"] = TabShortcuts,
                ["Registry"] = TabRegistry, ["Environment"] = TabEnv,
                ["Certificates"] = TabCerts, ["Services"] = TabServices,
                ["Firewall"] = TabFirewall, ["Drivers"] = TabDrivers,
                ["Odbc"] = TabOdbc, ["SchedTask"] = TabTasks, ["Process"] = TabProcess,
                ["InstalledApp"] = TabApps, ["Temp"] = TabTemp, ["Events"] = TabEvents
            };

            _currentTab    = tab;
            _summaryFilter = "";

            // Reset all buttons to normal style
            foreach (var btn in tabButtons.Values)
                btn.Style = (Style)FindResource("TabBtnStyle");

            // Set active tab button
            if (tabButtons.TryGetValue(tab, out var activeBtn))
                activeBtn!.Style = (Style)FindResource("TabBtnActiveStyle");

            _selectedTreeNode = null;
            _selectedListItem = null;
            _selectedRegNode  = null;
            UpdateIncludeExcludeButtons();
            RefreshCurrentTab();
        }

        private void FitTabColumns() {
            // Re-dispatch so column widths are computed after the new tab's ItemsSource
            // and visibility change have been laid out (ActualWidth is 0 otherwise).
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
                FitListViewColumn(LvEnv,      ColEnvValue);
                FitListViewColumn(LvCerts,    ColCertName);
                FitListViewColumn(LvServices, ColSvcDisplay);
                FitListViewColumn(LvFirewall, ColFwRule);
                FitListViewColumn(LvDrivers,  ColDrvInf);
                FitListViewColumn(LvOdbc,     ColOdbcDriver);
                FitListViewColumn(LvTasks,    ColTaskAuthor);
                FitListViewColumn(LvProcess,  ColProcCmdLine);
                FitListViewColumn(LvApps,     ColAppVersion);
                FitListViewColumn(LvTemp,     ColTempPath);
                FitListViewColumn(LvEvents,   ColEvtMessage);
            }));
        }

        /// <summary>Width consumed by a ListView's vertical scrollbar, or 0 if it isn't visible yet
        /// (the rows fit within the viewport). Folded into each tab's fixed column allowance so the
        /// Path / Name stretch column fills the remaining width — including under the scrollbar.</summary>
        private static double ScrollBarAllowance(DependencyObject listView) {
            ScrollViewer? sv = FindScrollViewer(listView);
            // Example: with the scrollbar visible and a width of 17 the allowance is 19; with no
            // scrollbar it is 2.
            return (sv != null && sv.ComputedVerticalScrollBarVisibility == Visibility.Visible
                        ? SystemParameters.VerticalScrollBarWidth : 0)
                   + 2;                                           // 2px GridView border/margin safety
        }

        private static ScrollViewer? FindScrollViewer(DependencyObject root) {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                ScrollViewer? found = FindScrollViewer(child);
                if (found != null) return found;
            }
            return null;
        }

        private void UpdateAllTabColumns() {
            // Re-dispatch so the ListView has its final layout (actual width known)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
                // --- Category-specific layout ---------------------------------
                //
                // _summaryFilter is set by card-click handlers and cleared on tab switches.
                // When a category filter is active we collapse the columns that don't apply
                // to that category and let Path soak up the freed-up width.
                bool isFileCat = _summaryFilter is "File" or "Folder" or "Shortcut";
                bool isRegCat  = _summaryFilter == "Registry";
                bool isServCat = _summaryFilter == "Service";
                bool isOtherCat = !string.IsNullOrEmpty(_summaryFilter) && !isFileCat && !isRegCat && !isServCat;

                double valW   = isFileCat ? 0  : 120;
                double dataW  = isFileCat ? 0  : 160;
                double typeW  = 140;
                double dateW  = isRegCat || isServCat || isOtherCat ? 0 : 130;
                double sizeW  = isRegCat || isServCat || isOtherCat ? 0 :  75;
                double itemsW = 75;
                double openW  = 40;

                // Before layout ActualWidth can be 0 or tiny, so 900 stands in until the real
                // width is known.
                double lvW = LvAll.ActualWidth > 50 ? LvAll.ActualWidth : 900;
                // Path soaks up the remaining width (never narrower than a sensible floor).
                // Counting the scrollbar while it's visible keeps the columns exactly
                // filling the pane whether or not the list scrolls.
                double fixedTotal = 28 + valW + dataW + typeW + dateW + sizeW + itemsW + openW
                                    + ScrollBarAllowance(LvAll);
                // Example with no filter, a 1000 px list and no scrollbar: fixed is
                // 28+120+160+140+130+75+75+40+2 = 770, so Path gets 230; below 180 it stops
                // shrinking and the row overflows.
                double pathW = Math.Max(180, lvW - fixedTotal);
                if (ColPath  != null) ColPath.Width  = pathW;
                if (ColValue != null) ColValue.Width = valW;
                if (ColData  != null) ColData.Width  = dataW;
                if (ColType  != null) ColType.Width  = typeW;
                if (ColDate  != null) ColDate.Width  = dateW;
                if (ColSize  != null) ColSize.Width  = sizeW;
                if (ColItems != null) ColItems.Width = itemsW;
                if (ColOpen  != null) ColOpen.Width  = openW;
            }));
        }

        private void RefreshCurrentTab() {
            // Hide all — use LvAll tracked directly, others by name
            LvAll.Visibility        = Visibility.Collapsed;
            TvFiles.Visibility      = Visibility.Collapsed;
            TvShortcuts.Visibility  = Visibility.Collapsed;
            TvRegistry.Visibility   = Visibility.Collapsed;
            LvEnv.Visibility        = Visibility.Collapsed;
            LvCerts.Visibility      = Visibility.Collapsed;
            LvServices.Visibility   = Visibility.Collapsed;
            LvFirewall.Visibility   = Visibility.Collapsed;
            LvDrivers.Visibility    = Visibility.Collapsed;
            LvOdbc.Visibility       = Visibility.Collapsed;
            LvTasks.Visibility      = Visibility.Collapsed;
            LvProcess.Visibility    = Visibility.Collapsed;
            LvApps.Visibility       = Visibility.Collapsed;
            LvTemp.Visibility       = Visibility.Collapsed;
            // Hide Events grid
            LvEvents.Visibility     = Visibility.Collapsed;

            // Lower-cased once here so each populate call can compare without case.
            string search = _searchText.ToLowerInvariant();

            // Fit columns to the visible area
            UpdateAllTabColumns();
            FitTabColumns();

            switch (_currentTab) {
                case "All":
                    LvAll.Visibility = Visibility.Visible;
                    PopulateFlat(LvAll, null, search);
                    break;
                case "Files":
                    TvFiles.Visibility = Visibility.Visible;
                    PopulateFileTree(TvFiles, search);
                    break;
                case "Shortcuts":
                    TvShortcuts.Visibility = Visibility.Visible;
                    PopulateShortcutTree(TvShortcuts, search);
                    break;
                case "Registry":
                    TvRegistry.Visibility = Visibility.Visible;
                    PopulateRegistryTree(TvRegistry, search);
                    break;
                case "Environment":
                    LvEnv.Visibility = Visibility.Visible;
                    PopulateFlat(LvEnv, "EnvVar", search);
                    break;
                case "Certificates":
                    LvCerts.Visibility = Visibility.Visible;
                    PopulateFlat(LvCerts, "Certificate", search);
                    break;
                case "Services":
                    LvServices.Visibility = Visibility.Visible;
                    PopulateServices(search);
                    break;
                case "Firewall":
                    LvFirewall.Visibility = Visibility.Visible;
                    PopulateFlat(LvFirewall, "Firewall", search);
                    break;
                case "Drivers":
                    LvDrivers.Visibility = Visibility.Visible;
                    PopulateFlat(LvDrivers, "Driver", search);
                    break;
                case "Odbc":
                    LvOdbc.Visibility = Visibility.Visible;
                    PopulateFlat(LvOdbc, "Odbc", search);
                    break;
                case "SchedTask":
                    LvTasks.Visibility = Visibility.Visible;
                    PopulateFlat(LvTasks, "SchedTask", search);
                    break;
                case "Process":
                    LvProcess.Visibility = Visibility.Visible;
                    PopulateFlat(LvProcess, "Process", search);
                    break;
                case "InstalledApp":
                    LvApps.Visibility = Visibility.Visible;
                    PopulateFlat(LvApps, "InstalledApp", search);
                    break;
                case "Temp":
                    LvTemp.Visibility = Visibility.Visible;
                    PopulateTemp(search);
                    break;
                case "Events":
                    LvEvents.Visibility = Visibility.Visible;
                    PopulateEvents(search);
                    break;
            }

            // Apply highlights on visible content
            if (_searchText.Length > 0) {
                BuildSearchMatches();
                UpdateSearchCount();
                // After WPF finishes laying out the tree, apply Background to TBs
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Loaded,
                    new Action(ApplyTreeHighlights));
            }
            else
                ClearTreeHighlights();
        }

        // ================================================================
        // GridView header click → sort the corresponding property
        // ================================================================

        /// <summary>
        /// Toggle sort on the clicked column's bound property. Sort state is per-ListView
        /// via _sortState.
        ///
        /// Click semantics:
        ///   1st click on Column X  → sort by X ascending
        ///   2nd click on Column X  → sort by X descending
        ///   3rd click on Column X  → back to 1st state (ascending), and so on.
        ///   Click on a DIFFERENT column → resets direction to ascending for that column.
        /// </summary>
        private void GridHeader_Click(object sender, RoutedEventArgs e) {
            try {
                if (sender is not GridViewColumnHeader header) return;
                // The padding header past the last column has no property; skip.
                if (header.Role == GridViewColumnHeaderRole.Padding) return;

                // Resolve the column's binding property name so the comparator below can
                // sort by reflection without hard-coding every column on every list. A column that
                // shows its text through a cell template (the All list) names it in the template's
                // TextBlock binding.
                var binding = header.Column?.DisplayMemberBinding as System.Windows.Data.Binding
                    ?? (header.Column?.CellTemplate?.LoadContent() is TextBlock cell
                        ? System.Windows.Data.BindingOperations.GetBinding(cell, TextBlock.TextProperty) : null);
                if (binding == null) return;
                string propName = binding.Path?.Path ?? "";
                if (propName.Length == 0) return;

                // Resolve the owning ListView via ancestor walk.
                DependencyObject? walk = header;
                // The header sits inside the ListView's template, so its owning list is found by
                // walking up the visual tree.
                while (walk != null && walk is not ListView)
                    walk = VisualTreeHelper.GetParent(walk);
                if (walk is not ListView lv) return;

                bool asc = true;
                // A repeat click on the same column flips the direction; any other column starts
                // ascending, so clicks alternate ascending, descending, ascending.
                if (_sortState.TryGetValue(lv, out var cur) && cur.propertyName == propName)
                    asc = !cur.asc;                       // flip on repeat click of same column
                _sortState[lv] = (propName, asc);

                RefreshCurrentTab();                       // re-renders the active tab with the new sort
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Sort a list of SnapItems using the per-ListView sort state.
        ///
        /// Default (no _sortState entry or unknown property): category, then path.
        ///
        /// Otherwise sorts by the column's SnapItem property — numerically when every value
        /// parses as a number, else alphabetically (case-insensitive). Reverses when the
        /// state's ascending flag is false.
        /// </summary>

        private IEnumerable<SnapItem> ApplySort(ListView lv, IEnumerable<SnapItem> rows) {
            // No sort state → default (category, path) ordering.
            if (!_sortState.TryGetValue(lv, out var state))
                return rows.OrderBy(i => i.Category).ThenBy(i => i.DisplayPath);

            // The bound path is looked up as a top-level SnapItem property; a nested path or one
            // not on SnapItem gets the default order.
            var pi = typeof(SnapItem).GetProperty(state.propertyName);
            if (pi == null)
                return rows.OrderBy(i => i.Category).ThenBy(i => i.DisplayPath);

            // Materialized because the rows are enumerated twice, once for the numeric test and
            // once for sorting.
            var list = rows.ToList();
            // Numeric shortcut: if every value parses as a double, sort numerically.
            // Otherwise fall back to case-insensitive string sort.
            bool allNum = list.Count > 0 && list.All(i => double.TryParse(pi.GetValue(i)?.ToString() ?? "",
                                                                            System.Globalization.NumberStyles.Any,
                                                                            System.Globalization.CultureInfo.InvariantCulture,
                                                                            out _));
            if (allNum)
                return state.asc
                    ? list.OrderBy(i => double.Parse(pi.GetValue(i)?.ToString() ?? "0",
                                                     System.Globalization.CultureInfo.InvariantCulture))
                    : list.OrderByDescending(i => double.Parse(pi.GetValue(i)?.ToString() ?? "0",
                                                     System.Globalization.CultureInfo.InvariantCulture));

            // Example of the string fallback: "10", "9", "abc" sort as "10", "9", "abc", because
            // one non-numeric value drops the whole column to text order.
            return state.asc
                ? list.OrderBy (i => pi.GetValue(i)?.ToString() ?? "", StringComparer.OrdinalIgnoreCase)
                : list.OrderByDescending(i => pi.GetValue(i)?.ToString() ?? "", StringComparer.OrdinalIgnoreCase);
        }

        private void PopulateFlat(ListView lv, string? category, string search) {
            // Without an explicit category, an active summary-card filter selects one.
            string? effectiveCategory = category
                ?? (_summaryFilter.Length > 0 ? _summaryFilter : null);

            // The All view's cell text blocks are cached per render; clearing them before a new
            // ItemsSource keeps highlights from landing on recycled cells.
            if (lv == LvAll) {
                // Clear the All view's per-cell text block caches.
                _pathCellTbs .Clear();
                _valueCellTbs.Clear();
                _dataCellTbs .Clear();
                _typeCellTbs .Clear();
                _dateCellTbs .Clear();
                _sizeCellTbs .Clear();
                _itemsCellTbs.Clear();
            }

            // The All view leaves out folders, and processes / installed apps unless a
            // category filter is active.
            lv.ItemsSource = ApplySort(lv, _allItems.Values
                .Where(i => (effectiveCategory == null || i.Category == effectiveCategory)
                            && !(lv == LvAll && i.Category == "Folder")
                            && !(lv == LvAll && effectiveCategory == null && (i.Category == "Process" || i.Category == "InstalledApp"))
                            && MatchesSearch(i, search)))    // sorted by _sortState[lv]; default cat+path
                .ToList();
            // Unsubscribing first keeps each refresh from adding another handler, so selection
            // fires once however often the tab is rebuilt.
            lv.SelectionChanged -= ListView_SelectionChanged;
            lv.SelectionChanged += ListView_SelectionChanged;
        }

        private void PopulateServices(string search) {
            // Services ignore _sortState and always sort by name, so header clicks here change the
            // stored state but not the order.
            LvServices.ItemsSource = _allItems.Values
                .Where(i => i.Category == "Service" && MatchesSearch(i, search))
                .OrderBy(i => i.DisplayPath)
                .ToList();
            LvServices.SelectionChanged -= ListView_SelectionChanged;
            LvServices.SelectionChanged += ListView_SelectionChanged;
        }

        private void PopulateTemp(string search) {
            // Temp rows come from _tempItems, not _allItems, and are always sorted by path.
            LvTemp.ItemsSource = _tempItems.Values
                .Where(i => MatchesSearch(i, search))
                .OrderBy(i => i.DisplayPath)
                .ToList();
        }
    }
}
