/*
 * Handles the page's include/exclude, expand/collapse and tab-filtering actions, the rules that
 * hide other applications' uninstall keys and remap per-user items for a System-context run, and
 * the manual Add File, Add Folder and Add Registry flows. Toolbar handlers act on whichever
 * selection is set, checking the registry node first, then the tree node, then the list item. A
 * manual addition first copies files or writes the live registry. It then passes a SnapItem
 * through AddManualItem, which applies the System-context rewrite, marks the item manual and
 * included, and stores it in _allItems under a Category|DisplayPath|Value key. FinishAdd then
 * switches tab, refreshes, updates the summary and autosaves the .qasnap.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : Page
    {
        #region  Context menus

        /// <summary>
        /// Builds the right-click menu for one file-system tree node. Each handler closes over the
        /// node passed in, so the menu acts on that node even if the selection changes later.
        /// </summary>
        private ContextMenu MakeContextMenu(SnapItem item, TreeViewItem node)
        {
            var menu = new ContextMenu();

            // Including cascades down to the children and then checks every ancestor upward, so an
            // included child is not left under an unchecked parent. Excluding only cascades down
            // and leaves ancestors as they are. Both then refresh the summary and autosave.
            var miInclude = new MenuItem { Header = "✓  Include" }; miInclude.Click += (_, _) => { SetIncludedCascade(node, true); CheckParentsUpward(node); UpdateSummary(); AutoSaveQasnap(); };
            var miExclude = new MenuItem { Header = "✕  Exclude" }; miExclude.Click += (_, _) => { SetIncludedCascade(node, false); UpdateSummary(); AutoSaveQasnap(); };
            var miExpand = new MenuItem { Header = "▼  Expand" }; miExpand.Click += (_, _) => { ExpandCollapseNode(node, true); };
            var miCollapse = new MenuItem { Header = "▲  Collapse" }; miCollapse.Click += (_, _) => { ExpandCollapseNode(node, false); };

            menu.Items.Add(miInclude); menu.Items.Add(miExclude); menu.Items.Add(new Separator()); menu.Items.Add(miExpand); menu.Items.Add(miCollapse);
            menu.Closed += (_, _) =>
            {
                // Keep the right-clicked node selected so the toolbar's buttons stay active
                // (a ContextMenu steals focus when it opens).
                if (ReferenceEquals(_selectedTreeNode, node))
                {
                    node.IsSelected = true;
                    node.Focus();
                }
            };
            return menu;
        }

        #endregion

        #region  Root toolbar actions

        /// <summary>
        /// Acts on one selection in a fixed priority: a registry node wins over a tree node, which
        /// wins over a list item. Each branch returns, so only one selection changes. For a
        /// registry node this handler only sets IsChecked, with no summary update or autosave here.
        /// </summary>
        private void BtnIncludeAll_Click(object s, RoutedEventArgs e)
        {
            if (_selectedRegNode != null) { _selectedRegNode.IsChecked = true; LogAction("Include: selected node cascade"); return; }
            // Same order as the context-menu Include: cascade down, then mark parents, then
            // summary and save.
            if (_selectedTreeNode != null) { SetIncludedCascade(_selectedTreeNode, true); CheckParentsUpward(_selectedTreeNode); LogAction("Include: selected node cascade"); UpdateSummary(); AutoSaveQasnap(); return; }
            if (_selectedListItem != null) { _selectedListItem.IsIncluded = true; LogAction($"Include: {_selectedListItem.DisplayPath}"); UpdateSummary(); AutoSaveQasnap(); }
        }

        /// <summary>
        /// Mirror of Include with the same priority; exclusion never touches parent nodes.
        /// </summary>
        private void BtnExcludeAll_Click(object s, RoutedEventArgs e)
        {
            if (_selectedRegNode != null) { _selectedRegNode.IsChecked = false; LogAction("Exclude: selected node cascade"); return; }
            if (_selectedTreeNode != null) { SetIncludedCascade(_selectedTreeNode, false); LogAction("Exclude: selected node cascade"); UpdateSummary(); AutoSaveQasnap(); return; }
            if (_selectedListItem != null) { _selectedListItem.IsIncluded = false; LogAction($"Exclude: {_selectedListItem.DisplayPath}"); UpdateSummary(); AutoSaveQasnap(); }
        }

        /// <summary>
        /// Include and Exclude need a selection and are always disabled on the Temp and Events
        /// tabs. Expand and Collapse need a tree or registry node, since a list item has nothing to
        /// expand. Each button is null-checked before use.
        /// </summary>
        private void UpdateIncludeExcludeButtons()
        {
            bool hasSelection = (_currentTab != "Temp" && _currentTab != "Events")
                                && (_selectedTreeNode != null || _selectedListItem != null || _selectedRegNode != null);
            if (BtnIncludeAll != null) BtnIncludeAll.IsEnabled = hasSelection;
            if (BtnExcludeAll != null) BtnExcludeAll.IsEnabled = hasSelection;
            bool canExpand = _selectedTreeNode != null || _selectedRegNode != null;
            if (BtnExpandNode != null) BtnExpandNode.IsEnabled = canExpand;
            if (BtnCollapseNode != null) BtnCollapseNode.IsEnabled = canExpand;
        }

        #endregion

        #region  Tab query

        /// <summary>
        /// Filters the live _allItems values lazily, so each enumeration sees the current contents.
        /// The Files tab shows folders as well as files, and any tab name not listed falls back to
        /// every item.
        /// </summary>
        private IEnumerable<SnapItem> GetItemsForCurrentTab()
        {
            IEnumerable<SnapItem> all = _allItems.Values;
            return _currentTab switch
            {
                "All"         => all,
                "Files"       => all.Where(i => i.Category == "File" || i.Category == "Folder"),
                "Folders"     => all.Where(i => i.Category == "Folder"),
                "Shortcuts"   => all.Where(i => i.Category == "Shortcut"),
                "Registry"    => all.Where(i => i.Category == "Registry"),
                "Environment" => all.Where(i => i.Category == "EnvVar"),
                "Certificates"=> all.Where(i => i.Category == "Certificate"),
                "Services"    => all.Where(i => i.Category == "Service"),
                "Firewall"    => all.Where(i => i.Category == "Firewall"),
                "Drivers"     => all.Where(i => i.Category == "Driver"),
                "Odbc"        => all.Where(i => i.Category == "Odbc"),
                "SchedTask"   => all.Where(i => i.Category == "SchedTask"),
                "Process"     => all.Where(i => i.Category == "Process"),
                "InstalledApp"=> all.Where(i => i.Category == "InstalledApp"),
                _             => all
            };
        }

        #endregion

        #region  Expand / Collapse node

        /// <summary>
        /// With a registry or tree node selected, expands that node's whole subtree; with neither,
        /// expands every visible tree.
        /// </summary>
        private void BtnExpandNode_Click(object s, RoutedEventArgs e)
        {
            if (_selectedRegNode != null) { ExpandCollapseRegNode(_selectedRegNode, true); return; }
            if (_selectedTreeNode != null) { ExpandCollapseNode(_selectedTreeNode, true); return; }
            ExpandCollapseActiveTree(true);
        }

        private void BtnCollapseNode_Click(object s, RoutedEventArgs e)
        {
            if (_selectedRegNode != null) { ExpandCollapseRegNode(_selectedRegNode, false); return; }
            if (_selectedTreeNode != null) { ExpandCollapseNode(_selectedTreeNode, false); return; }
            ExpandCollapseActiveTree(false);
        }

        /// <summary>
        /// Recurses through the data model, setting IsExpanded on each RegTreeNode rather than on
        /// TreeViewItem containers. Recursion depth equals tree depth.
        /// </summary>
        private static void ExpandCollapseRegNode(RegTreeNode node, bool expand)
        {
            node.IsExpanded = expand;
            foreach (var child in node.Children)
                ExpandCollapseRegNode(child, expand);
        }

        /// <summary>
        /// Recurses through item containers; OfType skips entries that aren't TreeViewItem, such as
        /// data objects in a bound tree.
        /// </summary>
        private static void ExpandCollapseNode(TreeViewItem node, bool expand)
        {
            node.IsExpanded = expand;
            foreach (var child in node.Items.OfType<TreeViewItem>())
                ExpandCollapseNode(child, expand);
        }

        // The visible tree: node-bound (files, registry) or built from TreeViewItems (shortcuts).
        private void ExpandCollapseActiveTree(bool expand)
        {
            // Only visible trees are touched. A tree with an ItemsSource holds RegTreeNode data,
            // so its data nodes are expanded; otherwise its Items are TreeViewItems walked
            // directly.
            foreach (var tv in new[] { TvFiles, TvShortcuts, TvRegistry }.Where(t => t.Visibility == Visibility.Visible))
            {
                if (tv.ItemsSource != null)
                    foreach (var n in tv.ItemsSource.OfType<RegTreeNode>()) ExpandCollapseRegNode(n, expand);
                else
                    foreach (var n in tv.Items.OfType<TreeViewItem>()) ExpandCollapseNode(n, expand);
            }
        }

        #endregion

        #region  Registry tree context-menu handlers

        /// <summary>
        /// Menu items inside a node's menu carry that node as DataContext. Any other sender, or a
        /// DataContext of another type, yields null.
        /// </summary>
        private static RegTreeNode? CtxNode(object sender)
            => (sender as MenuItem)?.DataContext as RegTreeNode;

        /// <summary>
        /// File-system folder of the right-clicked tree node. For a leaf this is its parent
        /// directory. Returns "" for anything that isn't a file-system path (HKEY_* registry
        /// paths, nodes without a path).
        /// </summary>
        private string NodeFolderPathFromSender(object sender)
        {
            // A sender without a RegTreeNode gives "", which the Add dialogs then receive as their
            // starting folder.
            var node = CtxNode(sender);
            if (node == null) return "";
            string p = node.OriginalPath ?? "";
            if (string.IsNullOrEmpty(p)) return "";
            if (p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase)) return "";
            if (node.IsLeaf)
            {
                // A file leaf: its folder is its parent directory.
                int idx = p.LastIndexOf('\\');
                // Example: a leaf "C:\Tool\bin\a.dll" gives "C:\Tool\bin". A leaf with no
                // backslash after its first character is returned unchanged.
                return idx > 0 ? p.Substring(0, idx) : p;
            }
            return p;
        }

        /// <summary>
        /// Registry key path (hive + subkey) of the right-clicked tree node. For a leaf the
        /// path is normalized to its parent key. Returns ("", "") when the node isn't a
        /// registry path.
        /// </summary>
        private (string Hive, string SubKey) NodeRegistryPathFromSender(object sender)
        {
            // node can be null here. The empty-path test returns before node is dereferenced, so
            // the null-forgiving access below only runs once a path was found.
            var node = CtxNode(sender);
            string p = node?.OriginalPath ?? "";
            if (string.IsNullOrEmpty(p) || !p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
                return ("", "");
            if (node!.IsLeaf)
            {
                // Example: the leaf "HKEY_CURRENT_USER\Software\Tool\Version" becomes
                // "HKEY_CURRENT_USER\Software\Tool", then splits into ("HKEY_CURRENT_USER",
                // "Software\Tool").
                int idx = p.LastIndexOf('\\');
                if (idx > 0) p = p.Substring(0, idx);
            }
            int bs = p.IndexOf('\\');
            // A bare hive such as "HKEY_USERS" has no backslash and returns the hive with an empty
            // subkey.
            if (bs < 0) return (p, "");
            return (p.Substring(0, bs), p.Substring(bs + 1));
        }

        /// <summary>
        /// These registry context-menu handlers do nothing when the sender carries no RegTreeNode.
        /// </summary>
        private void CtxInclude_Click(object s, RoutedEventArgs e)
        {
            var n = CtxNode(s);
            if (n != null) n.IsChecked = true;
        }
        private void CtxExclude_Click(object s, RoutedEventArgs e)
        {
            var n = CtxNode(s);
            if (n != null) n.IsChecked = false;
        }
        private void CtxExpand_Click(object s, RoutedEventArgs e)
        {
            var n = CtxNode(s);
            if (n != null) ExpandCollapseRegNode(n, true);
        }
        private void CtxCollapse_Click(object s, RoutedEventArgs e)
        {
            var n = CtxNode(s);
            if (n != null) ExpandCollapseRegNode(n, false);
        }

        #endregion

        #region  Add (shared toolbar button)

        /// <summary>
        /// The toolbar's "+" button: opens its Add File/Folder/Registry dropdown menu.
        /// </summary>
        private void BtnAdd_Click(object s, RoutedEventArgs e)
        {
            // Opens the button's own ContextMenu as a dropdown, with PlacementTarget anchoring it
            // at the button. A button without a ContextMenu does nothing.
            if (s is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        #endregion

        #region  Cross-app noise filters + system-context remap

        /// <summary>
        /// First identifying token of the source application (exe filename, stem with trailing
        /// digits stripped), lowercased — e.g. "Zentrix Sync 6.3.exe" → "zentrix".
        /// "" when it can't be derived, which disables the noise filter entirely.
        /// </summary>
        private static string DeriveSourceKeyword(string exeName)
        {
            // Any exception yields "", which disables the filter just as an unmatched name does.
            try
            {
                string stem = System.IO.Path.GetFileNameWithoutExtension(exeName ?? "");
                // Takes the first token that survives. Example: "MyTool2-Setup_x64.exe" has stem
                // "MyTool2-Setup_x64", and its first token "MyTool2" loses its trailing "2" and
                // becomes "mytool". For "setup_v2.exe", "setup" is generic and "v" is too short,
                // so the result is "".
                foreach (var raw in stem.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Only trailing digits are removed, so "Tool2Go" stays as it is while "Tool64"
                    // becomes "Tool".
                    string w = System.Text.RegularExpressions.Regex.Replace(raw, @"[\d]+$", "").Trim();
                    if (w.Length >= 3 && !IsGenericInstallerWord(w))
                        return w.ToLowerInvariant();
                }
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Case-insensitive list of words that name an installer rather than a product, so none of
        /// them is chosen as the keyword.
        /// </summary>
        private static bool IsGenericInstallerWord(string w)
            => w.Equals("setup", StringComparison.OrdinalIgnoreCase)
            || w.Equals("install", StringComparison.OrdinalIgnoreCase)
            || w.Equals("installer", StringComparison.OrdinalIgnoreCase)
            || w.Equals("win", StringComparison.OrdinalIgnoreCase)
            || w.Equals("x64", StringComparison.OrdinalIgnoreCase)
            || w.Equals("x86", StringComparison.OrdinalIgnoreCase)
            || w.Equals("update", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for a Registry item that is some OTHER application's ...\Uninstall\{ProductName}
        /// key, i.e. neither the product key name nor its captured data mentions the source keyword.
        /// </summary>
        private bool IsOtherAppUninstallNoise(SnapItem item)
        {
            // Non-registry items and keys outside an Uninstall branch are never treated as noise.
            if (item.Category != "Registry") return false;
            if (string.IsNullOrEmpty(_sourceKeyword)) return false; // can't tell — never hide
            string p = (item.DisplayPath ?? "");
            int u = p.IndexOf(@"\Uninstall\", StringComparison.OrdinalIgnoreCase);
            if (u < 0) return false; // not an Uninstall key
            // Only the first segment after \Uninstall\ counts as the product key. Example with
            // keyword "mytool": "...\Uninstall\OtherApp\DisplayName" with Data "Other App" gives
            // ident "otherapp other app". That lacks the keyword, so the item counts as noise,
            // while Data "MyTool Helper" would keep it.
            string prod = p.Substring(u + @"\Uninstall\".Length).Split('\\')[0];
            string ident = (prod + " " + item.Data).ToLowerInvariant();
            // A plain substring test, so the keyword may sit anywhere in the product key name or
            // the data.
            return !ident.Contains(_sourceKeyword);
        }

        /// <summary>
        /// True when the item belongs to the capturing user's profile: registry under HKCU and
        /// file/folder/shortcut paths under the current user's profile directory.
        /// </summary>
        private static bool IsCurrentUserProfileItem(SnapItem item)
        {
            // Registry paths count by hive prefix, long or short form. File-system categories
            // count when the path starts with the current user's profile folder, and every other
            // category returns false.
            string p = item.DisplayPath ?? "";
            if (item.Category == "Registry")
                return p.StartsWith(@"HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(@"HKCU", StringComparison.OrdinalIgnoreCase);
            if (item.Category == "File" || item.Category == "Folder" || item.Category == "Shortcut")
            {
                // The profile comes from this process's environment, so it is the folder of the
                // user running the app.
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profile) && p.StartsWith(profile, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rewrites an item captured under the CAPTURING user onto where a System-context
        /// application writes it: HKEY_USERS\.DEFAULT for per-user registry, the system profile
        /// (%SystemRoot%\System32\config\systemprofile\...) for user-profile paths.
        /// Returns true when the item was rewritten; false leaves it as-is.
        /// </summary>
        private bool RewriteForSystemContext(SnapItem item)
        {
            // Does nothing unless _runSystemContext is set. The item is changed in place, so this
            // must run before its DisplayPath is used as a key.
            if (!_runSystemContext) return false;

            if (item.Category == "Registry")
            {
                string p = item.DisplayPath ?? "";
                string? d = null;
                // Three HKCU spellings are mapped. "HKEY_CURRENT_USER\Software\Tool" becomes
                // "HKEY_USERS\.DEFAULT\Software\Tool", the bare long form becomes
                // "HKEY_USERS\.DEFAULT", and "HKCU\..." maps like the long form.
                if (p.StartsWith(@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase))
                    d = @"HKEY_USERS\.DEFAULT\" + p.Substring(@"HKEY_CURRENT_USER\".Length);
                else if (p.Equals(@"HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
                    d = @"HKEY_USERS\.DEFAULT";
                else if (p.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
                    d = @"HKEY_USERS\.DEFAULT\" + p.Substring(@"HKCU\".Length);
                if (d != null)
                {
                    LogAction($"System context: registry {p} -> {d}");
                    item.DisplayPath = d;
                    // _sysSkippedCount goes up for every rewritten item, registry and file-system
                    // alike.
                    _sysSkippedCount++;
                    return true;
                }
                return false;
            }

            if (item.Category == "File" || item.Category == "Folder" || item.Category == "Shortcut")
            {
                string p = item.DisplayPath ?? "";
                // A path must both contain \Users\ and lie under the current profile, so other
                // users' folders are left alone.
                int i = p.IndexOf(@"\Users\", StringComparison.OrdinalIgnoreCase);
                if (i >= 0 && IsCurrentUserProfileItem(item))
                {
                    // The segment right after \Users\ is the user folder name and is dropped.
                    // Example: "C:\Users\name\AppData\Roaming\Tool\a.cfg" keeps
                    // "AppData\Roaming\Tool\a.cfg" and moves under the expanded systemprofile
                    // folder. The profile root itself maps to the systemprofile folder.
                    string rest = p.Substring(i + @"\Users\".Length);
                    int s = rest.IndexOf('\\');
                    string sub = s >= 0 ? rest.Substring(s + 1) : "";
                    string def = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\config\systemprofile");
                    string d = string.IsNullOrEmpty(sub) ? def : Path.Combine(def, sub);
                    LogAction($"System context: {item.Category} {p} -> {d}");
                    item.DisplayPath = d;
                    // SourceOnDisk keeps the path the file was copied to, so the copy is still
                    // found on disk.
                    _sysSkippedCount++;
                    return true;
                }
                return false;
            }

            return false;
        }

        #endregion

        #region  Add File / Folder / Registry (manual additions, included by default)

        private void AddManualItem(SnapItem item)
        {
            // Manual additions are re-rooted for a System-context source too.
            RewriteForSystemContext(item);
            item.IsManual = true;
            item.IsIncluded = true;   // manual additions default to included
            // The key is built after the rewrite, so it uses the remapped path, and a null Value
            // adds nothing, e.g. "File|C:\Tool\a.dll|". Adding the same category, path and value
            // again replaces the earlier entry instead of duplicating it.
            string key = item.Category + "|" + item.DisplayPath + "|" + item.Value;
            _allItems[key] = item;
        }

        /// <summary>
        /// Candidate destination folders for manual additions: the captured install directory
        /// first, then the common system folders.
        /// </summary>
        private List<string> StandardDestinations()
        {
            // Entries are in priority order. Folders that resolve to empty on this system are
            // skipped, and no duplicate check is made.
            var list = new List<string>();

            // This app's own captured install dir leads.
            string? cap = TryGetCapturedInstallDir();
            if (!string.IsNullOrEmpty(cap)) list.Add(cap);

            Add(Environment.SpecialFolder.ProgramFiles);
            Add(Environment.SpecialFolder.ProgramFilesX86);
            Add(Environment.SpecialFolder.CommonApplicationData);
            Add(Environment.SpecialFolder.ApplicationData);
            Add(Environment.SpecialFolder.LocalApplicationData);
            Add(Environment.SpecialFolder.CommonDesktopDirectory);
            Add(Environment.SpecialFolder.Windows);
            Add(Environment.SpecialFolder.System);
            return list;

            void Add(Environment.SpecialFolder sf)
            {
                string p = Environment.GetFolderPath(sf);
                if (!string.IsNullOrEmpty(p)) list.Add(p);
            }
        }

        /// <summary>
        /// The Program Files folder holding the most captured files, or null when no captured
        /// file lies under Program Files.
        /// </summary>
        private string? TryGetCapturedInstallDir()
        {
            // Only File items under the ProgramFiles folder are counted; folders, registry items
            // and files elsewhere are not.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var files = _allItems.Values
                .Where(i => i.Category == "File" && !string.IsNullOrEmpty(i.DisplayPath)
                            && i.DisplayPath.StartsWith(pf, StringComparison.OrdinalIgnoreCase));
            // Groups by each file's immediate parent folder and picks the largest group. Example:
            // three files in "...\Tool\bin" and two in "...\Tool" return "...\Tool\bin".
            // OrderByDescending is a stable sort, so a tie keeps the group met first.
            var best = files
                .Select(i => Path.GetDirectoryName(i.DisplayPath) ?? "")
                .Where(d => d.Length > 0)
                .GroupBy(d => d)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            return best?.Key;
        }

        /// <summary>Copy a source file under a chosen destination folder and record it.</summary>
        private void BtnAddFile_Click(object s, RoutedEventArgs e)
        {
            // A right-clicked file-system node sets the dialog's starting folder; other senders
            // give "".
            string inDir = NodeFolderPathFromSender(s);
            var loc = ShowSourceDestDialog("Source Validation - Add File", false, inDir);
            // A null result ends the action with nothing copied or recorded.
            if (loc == null) return;

            string src = loc.Value.Source, dest = loc.Value.Dest;
            // The copy keeps the source file name under the chosen destination, and overwrite:
            // true replaces any file already there.
            string target = Path.Combine(dest, Path.GetFileName(src));
            try
            {
                // The destination folder is created first so that copying into a folder that
                // doesn't exist yet succeeds.
                Directory.CreateDirectory(dest);
                File.Copy(src, target, overwrite: true);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied gets its own message with the administrator hint, and any other
                // failure shows the exception text. In both cases nothing is recorded.
                SvShowMessage("Add File", $"Access denied copying to:\n{target}\n\nRun the app as administrator to write to this location.", "⚠\uFE0F");
                return;
            }
            catch (Exception ex)
            {
                SvShowMessage("Add File", $"Could not copy the file:\n{ex.Message}", "⚠\uFE0F");
                return;
            }

            // Recorded only after a successful copy. SourceOnDisk and DisplayPath both start as
            // the copied file, and a System-context rewrite in AddManualItem changes only
            // DisplayPath.
            AddManualItem(new SnapItem { Category = "File", DisplayPath = target, SourceOnDisk = target });
            FinishAdd($"Copied and added: {Path.GetFileName(src)} → {dest}", "Files");
        }

        /// <summary>Copy a source folder (recursively) under a chosen destination and record every file.</summary>
        private void BtnAddFolder_Click(object s, RoutedEventArgs e)
        {
            string inDir = NodeFolderPathFromSender(s);
            var loc = ShowSourceDestDialog("Source Validation - Add Folder", isFolder: true, initialDirectory: inDir);
            if (loc == null) return;

            string src = loc.Value.Source, dest = loc.Value.Dest;
            // The source folder's own name is recreated under the destination, e.g. source
            // "D:\Kit\Data" and destination "C:\Tool" give "C:\Tool\Data".
            string folderName = new DirectoryInfo(src).Name;
            string target = Path.Combine(dest, folderName);

            int copied = 0, failed = 0;
            string? firstError = null;
            try
            {
                Directory.CreateDirectory(target);
                // Track the folder itself too, so an empty folder gets Included by default, like files.
                AddManualItem(new SnapItem { Category = "Folder", DisplayPath = target, SourceOnDisk = target });

                // Directories get their own pass so that empty subfolders are also created and
                // recorded as Folder items.
                foreach (var d in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(src, d);
                    string td = Path.Combine(target, rel);
                    try
                    {
                        Directory.CreateDirectory(td);
                        AddManualItem(new SnapItem { Category = "Folder", DisplayPath = td, SourceOnDisk = td });
                    }
                    catch { /* a failing folder shows up as failed file copies below */ }
                }

                // Each file is copied and recorded on its own. A failure is counted, only the
                // first error message is kept, and the loop goes on with the next file.
                foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(src, f);
                    string tf = Path.Combine(target, rel);
                    try
                    {
                        // The parent is created again here so the file copy doesn't rely on the
                        // directory pass above.
                        Directory.CreateDirectory(Path.GetDirectoryName(tf)!);
                        File.Copy(f, tf, overwrite: true);
                        AddManualItem(new SnapItem { Category = "File", DisplayPath = tf, SourceOnDisk = tf });
                        copied++;
                    }
                    catch (Exception fex)
                    {
                        failed++;
                        firstError ??= fex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-item try blocks, such as from enumerating the
                // source, ends the action with a message and skips FinishAdd.
                SvShowMessage("Add Folder", $"Could not read folder: {ex.Message}", "⚠\uFE0F");
                return;
            }

            // A partial failure still reaches FinishAdd, so the files that did copy are shown. The
            // status text counts copied files only, and zero copied gives the empty-folder
            // wording.
            if (failed > 0)
                SvShowMessage("Add Folder", $"Copied {copied} file(s); {failed} failed.\nFirst error: {firstError}\n\nIf this is a protected location, run the app as administrator.", "⚠\uFE0F");

            FinishAdd(copied > 0 ? $"Copied and added folder '{folderName}' ({copied} file(s))" : $"Added empty folder '{folderName}'", "Files");
        }

        /// <summary>Write a manually specified registry value to the live registry and record it.</summary>
        private void BtnAddRegistry_Click(object s, RoutedEventArgs e)
        {
            // A right-clicked registry node fills in the hive and subkey, and a leaf contributes
            // its parent key.
            var (nodeHive, nodeSubKey) = NodeRegistryPathFromSender(s);
            var loc = ShowAddRegistryDialog(nodeHive, nodeSubKey);
            if (loc == null) return;

            string hive = loc.Value.Hive, subKey = loc.Value.Subkey, valueName = loc.Value.Name, data = loc.Value.Data, regType = loc.Value.Type;
            // A subkey typed with its hive, e.g. "HKCU\Software\Tool\", becomes "Software\Tool".
            // With hive HKEY_CURRENT_USER the display path is then
            // "HKEY_CURRENT_USER\Software\Tool".
            subKey = StripHivePrefix(subKey).Trim('\\');
            string displayPath = hive + (string.IsNullOrEmpty(subKey) ? "" : @"\" + subKey);

            string why;
            // The live write comes first, and the item is recorded only if it succeeds; on
            // failure, why carries the exception text.
            if (!WriteLiveRegistry(hive, subKey, valueName, data, regType, out why))
            {
                SvShowMessage("Add Registry", $"Could not write to the registry:\n{why}\n\nWriting to HKEY_LOCAL_MACHINE requires running the app as administrator.", "⚠\uFE0F");
                return;
            }

            // The value is written where the user chose. For a System-context source,
            // AddManualItem may still remap an HKCU display path to HKEY_USERS\.DEFAULT.
            AddManualItem(new SnapItem { Category = "Registry", DisplayPath = displayPath, Value = valueName, Data = data, DataType = regType });
            FinishAdd($"Wrote and added registry value under {displayPath}", "Registry");
        }

        /// <summary>Removes a leading hive name (long or short form) from a registry key path.</summary>
        private static string StripHivePrefix(string keyPath)
        {
            // Surrounding whitespace and leading backslashes go first, then at most one prefix is
            // removed. Prefixes need their trailing backslash, so a bare "HKLM" comes back
            // unchanged.
            string p = (keyPath ?? "").Trim().TrimStart('\\');
            string[] prefixes =
            {
                @"HKEY_LOCAL_MACHINE\", @"HKLM\",
                @"HKEY_CURRENT_USER\", @"HKCU\",
                @"HKEY_CLASSES_ROOT\", @"HKCR\",
                @"HKEY_USERS\", @"HKU\"
            };
            foreach (var prefix in prefixes)
            {
                if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return p.Substring(prefix.Length);
            }
            return p;
        }

        /// <summary>
        /// Write the registry value straight to the live Windows registry, creating the key if
        /// needed. Unknown hives fall back to HKEY_LOCAL_MACHINE.
        /// </summary>
        private static bool WriteLiveRegistry(string hive, string subKey, string valueName, string data, string regType, out string error)
        {
            error = "";
            // Every failure from here on, including a bad hex number from ParseLongFlexible or
            // denied access, is caught below and returned as false with the message in error.
            try
            {
                // The hive match is exact and case-sensitive. Short forms such as "HKLM" and any
                // other casing therefore land in HKEY_LOCAL_MACHINE.
                RegistryKey? root = hive switch
                {
                    "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
                    "HKEY_CURRENT_USER"  => Registry.CurrentUser,
                    "HKEY_CLASSES_ROOT"  => Registry.ClassesRoot,
                    "HKEY_USERS"         => Registry.Users,
                    _                    => Registry.LocalMachine,
                };
                // CreateSubKey opens the key if it exists or creates it, with write access, and
                // the using statement disposes the handle on every path.
                using var key = root.CreateSubKey(subKey, true);
                if (key == null) { error = "Could not open or create the key."; return false; }
                // An empty name writes the key's default value.
                string name = valueName ?? "";
                switch (regType)
                {
                    case "REG_DWORD":
                        // The parsed long is cast to int for the 32-bit DWORD, e.g. "0x10" stores
                        // 16.
                        key.SetValue(name, (int)ParseLongFlexible(data), RegistryValueKind.DWord);
                        break;
                    case "REG_QWORD":
                        key.SetValue(name, ParseLongFlexible(data), RegistryValueKind.QWord);
                        break;
                    case "REG_EXPAND_SZ":
                        key.SetValue(name, data ?? "", RegistryValueKind.ExpandString);
                        break;
                    case "REG_MULTI_SZ":
                        // Entries split on newlines or semicolons and are trimmed, so "a; b\nc"
                        // gives ["a", "b", "c"].
                        string[] parts = (data ?? "").Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                                     .Select(p => p.Trim()).ToArray();
                        key.SetValue(name, parts, RegistryValueKind.MultiString);
                        break;
                    case "REG_BINARY":
                        key.SetValue(name, HexToBytes(data ?? ""), RegistryValueKind.Binary);
                        break;
                    default:
                        key.SetValue(name, data ?? "", RegistryValueKind.String);
                        break;
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static long ParseLongFlexible(string s)
        {
            // Null or empty input gives 0. A "0x" prefix switches to hex, so "0x1F" gives 31, and
            // invalid hex digits throw to the caller. Decimal text that doesn't parse gives 0
            // instead.
            s = (s ?? "").Trim();
            if (string.IsNullOrEmpty(s)) return 0;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Convert.ToInt64(s.Substring(2), 16);
            return long.TryParse(s, out long v) ? v : 0;
        }

        private static byte[] HexToBytes(string s)
        {
            // Every non-hex character is dropped first, so "DE AD-BE" reads as "DEADBE". An odd
            // count gets a leading zero: "ABC" becomes "0ABC", giving bytes 0x0A and 0xBC. Empty
            // input gives an empty array.
            s = new string((s ?? "").Where(Uri.IsHexDigit).ToArray());
            if (s.Length % 2 != 0) s = "0" + s;
            var bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Common finish for Add File/Folder/Registry: optionally switch to the tab where the new
        /// item belongs (Files / Registry), then refresh, update the summary, save .qasnap and
        /// report the status.
        /// </summary>
        private void FinishAdd(string status, string? navigateToTab = null)
        {
            // The tab switches before the refresh, so the refresh shows the tab holding the new
            // item. Summary, autosave, footer text and log follow in that order.
            if (!string.IsNullOrEmpty(navigateToTab))
                SwitchToTab(navigateToTab);
            RefreshCurrentTab();
            UpdateSummary();
            AutoSaveQasnap();
            SetFooterStatus(status);
            LogAction(status);
        }

        #endregion
    }
}
