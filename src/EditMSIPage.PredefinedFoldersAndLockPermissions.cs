// ============================================================
// EditMSIPage.xaml.cs - the MSI Editor page: the directory tree (predefined
// folders, deleting folders, adding files) and LockPermissions editing.
// ============================================================

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ----------------------------------------------------------------
        // Hide / show predefined (shell-aliased) directories.
        // ----------------------------------------------------------------

        // "Show Predefined Folder" submenu: opened fresh each time, and marks an
        // entry the package already has.
        private void MiShowPredefined_Opened(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menu)) return;
            menu.Items.Clear();

            if (TargetDirNode() == null || EnsureTableCached("Directory") == null)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "Open an MSI with a Directory table first.",
                    IsEnabled = false,
                });
                return;
            }

            // Separators are only wanted between two groups that both have
            // something in them, so a removed entry doesn't leave a stray rule.
            bool need = false;
            foreach (string key in PredefinedDirKeys)
            {
                // An empty key in PredefinedDirKeys marks a group boundary. A separator is queued
                // only if something was already added, and it is emitted only before the next real
                // entry, so there is never a leading or trailing one.
                if (key.Length == 0) { need = menu.Items.Count > 0; continue; }
                if (need) { menu.Items.Add(new Separator()); need = false; }

                // Presence is judged from the tree nodes, not the Directory rows, so a folder
                // deleted this session shows as absent.
                bool present = _dirRoots != null && FindDirNode(_dirRoots, key) != null;
                string friendly;
                if (!StandardDirNames.TryGetValue(key, out friendly)) friendly = key;

                var item = new MenuItem
                {
                    Header = friendly + "   [" + key + "]",
                    Tag = key,
                    ToolTip = present
                        ? "Already in this package. Selecting it jumps to the folder."
                        : "Not in this package yet. Selecting it adds the folder under Target Computer.",
                };
                if (present)
                {
                    // A mark down the icon column, so the titles stay aligned.
                    item.Icon = new TextBlock
                    {
                        Text = "✔", FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                }
                item.Click += DirPredefinedFolder_Click;
                menu.Items.Add(item);
            }
        }

        private void DirPredefinedFolder_Click(object sender, RoutedEventArgs e)
        {
            // Empty tags are ignored, so a non-entry item can't reach ShowPredefinedFolder.
            if (sender is MenuItem mi && mi.Tag is string key && key.Length > 0)
                ShowPredefinedFolder(key);
        }

        // Adds a shell-aliased folder (ProgramFiles64Folder, SystemFolder, ...)
        // to the Directory table, or reveals it if the package already has it.
        private void ShowPredefinedFolder(string key)
        {
            DirNode target = TargetDirNode();
            TableState st = EnsureTableCached("Directory");
            if (target == null || st == null)
            {
                MstMessage("Open an MSI with a Directory table first.", "Show Predefined Folder",
                           MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Already here in the tree: just take the user to it.
            DirNode existing = _dirRoots == null ? null : FindDirNode(_dirRoots, key);
            if (existing != null)
            {
                RevealDir(existing);
                if (TxtStatus != null)
                    TxtStatus.Text = existing.Display + " (" + key + ") is already in this package.";
                return;
            }

            // A row that was added and then deleted this session still holds that
            // key live in the database until Save revokes it, which is what bars
            // adding it again. Undo that rather than refuse.
            DataRow row = FindLiveRow(st, "Directory", key) ?? UndeleteDirRow(st, key);
            bool isNew = false;
            if (row == null)
            {
                // A new predefined folder goes under the folder in view with DefaultDir ".", so it
                // adds no path segment of its own.
                row = st.Data.NewRow();
                row["Directory"] = key;
                if (st.Data.Columns.Contains("Directory_Parent"))
                    row["Directory_Parent"] = target.Key;
                if (st.Data.Columns.Contains("DefaultDir"))
                    row["DefaultDir"] = ".";
                st.Data.Rows.Add(row);
                isNew = true;
            }

            // Restore placed it back under its own original parent, which is
            // usually TARGETDIR - drop it there rather than yanking it away from
            // the folder the user is looking at.
            DirNode parent = target;
            // Only a restored row uses its stored parent. A missing or unknown parent falls back
            // to the target folder.
            if (!isNew && st.Data.Columns.Contains("Directory_Parent") && _dirRoots != null)
            {
                string parentKey = Cv(row["Directory_Parent"]);
                if (parentKey.Length > 0)
                    parent = FindDirNode(_dirRoots, parentKey) ?? target;
            }

            var node = new DirNode
            {
                Key = key,
                DefaultDir = st.Data.Columns.Contains("DefaultDir") ? Cv(row["DefaultDir"]) : ".",
                ParentKey = parent.Key,
                DirRow = row,
                Parent = parent,
            };
            node.Display = FriendlyDir(key, node.LongName);

            // Alphabetical ordering among the siblings.
            int pos = 0;
            // This is a linear insertion that keeps the siblings ordered only if they already
            // were. A name equal to an existing one goes in front of it.
            while (pos < parent.Children.Count
                   && string.Compare(parent.Children[pos].Display, node.Display,
                                     StringComparison.OrdinalIgnoreCase) < 0)
                pos++;
            parent.Children.Insert(pos, node);
            parent.IsExpanded = true;

            UpdateEditCount();
            RevealDir(node);
            if (TxtStatus != null)
                TxtStatus.Text = isNew
                    ? $"Added {node.Display} ({key}) under {parent.Display}."
                    : $"{node.Display} ({key}) is shown again under {parent.Display}.";
        }

        // Finds a Directory row this session deleted without Save writing it back,
        // restoring its original values, so the key reads as live again.
        private static DataRow UndeleteDirRow(TableState st, string key)
        {
            if (!st.Data.Columns.Contains("Directory")) return null;
            // Only rows in the Deleted state are matched, and their key has to be read through the
            // Original version because a deleted row's current values can't be read.
            foreach (DataRow r in st.Data.Rows)
                if (r.RowState == DataRowState.Deleted &&
                    string.Equals(Cv(r["Directory", DataRowVersion.Original]), key,
                                  StringComparison.OrdinalIgnoreCase))
                { r.RejectChanges(); return r; }
            return null;
        }

        // Deletes the selected folder plus everything installed into it, under
        // it, or to any depth below it.
        private void DirDeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            DirNode n = SelectedDir();
            if (n?.DirRow == null)
            {
                MstMessage("This folder cannot be deleted.", "Delete Folder",
                           MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Predefined folders are refused even though they have a row, because the package
            // didn't create them. Their contents can still be deleted one by one.
            if (IsFixedFolder(n))
            {
                MstMessage("“" + n.Display + "” is a folder Windows provides, not one this package "
                           + "created, so it cannot be deleted. What the package installs into it "
                           + "can still be deleted on its own.",
                           "Delete Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MstMessage(
                    "Delete folder “" + n.Display + "” and all of its files and subfolders?",
                    "Delete Folder", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The rows are deleted before the node leaves the tree. A node with no Parent is a
            // root and comes off _dirRoots instead.
            DeleteSubtree(n);
            if (n.Parent != null) n.Parent.Children.Remove(n);
            else _dirRoots?.Remove(n);

            // Nothing is selected now, so the file list is cleared.
            _dirFileRows = null;
            if (DirFileList != null) DirFileList.ItemsSource = null;
            if (DirFilesTitle != null) DirFilesTitle.Text = "Select a folder";
            UpdateEditCount();
        }

        private static void DeleteSubtree(DirNode n)
        {
            // Rows already deleted are skipped, since calling Delete on a deleted row throws.
            // Files and children go before the folder's own row.
            foreach (DataRow f in n.Files)
                if (f.RowState != DataRowState.Deleted) f.Delete();
            foreach (DirNode ch in n.Children) DeleteSubtree(ch);
            if (n.DirRow != null && n.DirRow.RowState != DataRowState.Deleted) n.DirRow.Delete();
        }


        // ============================ Add files ==========================

        private void DirAddFiles_Click(object sender, RoutedEventArgs e)
        {
            DirNode n = SelectedDir();
            // Only nodes backed by a Directory row take files, which leaves out the synthetic
            // root.
            if (n?.DirRow == null) { MstMessage("Files cannot be added to this folder.", "Add Files", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            TableState ft = EnsureTableCached("File");
            if (ft == null) { MstMessage("This MSI has no File table.", "Add Files", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var dlg = new OpenFileDialog { Title = "Add Files", Multiselect = true };
            if (dlg.ShowDialog() != true) return;

            // How these files get to the machine, asked for the whole batch at once.
            FileMedia? media = AskFileMedia(dlg.FileNames.Length);
            if (media == null) return;

            // One component for the whole batch, created from the first file's name.
            string firstName = System.IO.Path.GetFileName(dlg.FileNames[0]);
            string componentKey = CreateComponentForFile(firstName, n.Key);
            if (componentKey == null) { MstMessage("Could not create a component for this folder.", "Add Files", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // File.Sequence orders a component's installs across the whole table,
            // so carry it along the batch rather than handing every row the same
            // number, which would leave the order up to the sort.
            int seq = NextSequence(ft.Data);
            bool added = false;
            string addedName = "", addedKey = "";
            int count = 0;
            foreach (string path in dlg.FileNames)
            {
                try
                {
                    var fi = new FileInfo(path);
                    string shortName = fi.Name;
                    // UniqueKey runs after the earlier rows of the batch are already in the table,
                    // so two files with the same name still get distinct keys.
                    string fileKey = UniqueKey(ft.Data, "File", FileKeyFromName(shortName));

                    string version = "";
                    // A file with no version resource leaves Version unset rather than empty.
                    try { version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""; } catch { /* not all files carry one */ }

                    DataRow row = ft.Data.NewRow();
                    row["File"] = fileKey;
                    if (ft.Data.Columns.Contains("Component_")) row["Component_"] = componentKey;
                    if (ft.Data.Columns.Contains("FileName")) row["FileName"] = FileNameField(shortName);
                    if (ft.Data.Columns.Contains("FileSize")) row["FileSize"] = fi.Length.ToString();
                    if (ft.Data.Columns.Contains("Version") && version.Length > 0) row["Version"] = version;
                    if (ft.Data.Columns.Contains("Attributes")) row["Attributes"] = FileAttrsFor(media.Value);
                    if (ft.Data.Columns.Contains("Sequence")) row["Sequence"] = (++seq).ToString();

                    ft.Data.Rows.Add(row);
                    n.Files.Add(row);
                    // Both maps are keyed by File key, and each key was just made unique, so
                    // earlier entries are not overwritten.
                    _addedFileSources[fileKey] = path;
                    _addedFileMedia[fileKey] = media.Value;
                    added = true;
                    count++;
                    addedName = shortName;
                    addedKey = fileKey;
                }
                catch
                {
                    /* a file that can't be read is skipped */
                }
            }

            if (added)
            {
                UpdateEditCount();
                // The list is refreshed only when this folder is the one on show, since otherwise
                // it displays a different folder.
                if (DirTree?.SelectedItem == n) RefreshDirFiles(n);

                // A lone file still needs its key path pointed at, so say so.
                if (TxtStatus != null)
                    TxtStatus.Text = count == 1
                        ? $"Added {addedName} (File key {addedKey}). Right-click it to set the key path."
                        : $"Added {count} files to {n.Display}.";
            }
        }

        // Lists the folder's live files, with key paths marked.
        private void RefreshDirFiles(DirNode n)
        {
            var rows = new ObservableCollection<FileRow>();
            foreach (DataRow f in n.Files)
                if (f.RowState != DataRowState.Deleted && f.RowState != DataRowState.Detached)
                    rows.Add(new FileRow(f, UpdateEditCount));
            MarkKeyPathFiles(rows);
            _dirFileRows = rows;
            if (DirFileList != null) DirFileList.ItemsSource = rows;
            UpdateDirTitle();
        }


        // ============================ Permissions ========================
        // LockPermissions: LockObject + Table -> (Domain, User, Permission as a
        // decimal access mask). The engine applies them whenever one of these
        // objects is created.

        private TableState EnsureLockPermissionsTable()
        {
            // A package already carrying MsiLockPermissionsEx cannot also carry
            // LockPermissions: Windows Installer refuses those with error 1941.
            if (EnsureTableCached("MsiLockPermissionsEx") != null)
            {
                MstMessage(
                    "This package already secures objects through the MsiLockPermissionsEx table.\n\n"
                    + "A package must not carry both that table and LockPermissions - Windows Installer "
                    + "refuses to install one that does, with error 1941 - so SwiftPack will not add "
                    + "permissions here. Edit the MsiLockPermissionsEx rows in the Tables view instead.",
                    "Permissions", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            return EnsureTableOrCreate("LockPermissions");
        }

        // A folder's permissions live in LockPermissions (key = DIRECTORY), but
        // the engine only ever ACLs the folders it created through CreateFolder,
        // so a folder that came from another package needs a CreateFolder row or
        // the permissions written to it are applied to nothing.
        private bool EnsureCreateFolderRow(string dirKey)
        {
            TableState cf = EnsureTableOrCreate("CreateFolder");
            if (cf == null || !cf.Data.Columns.Contains("Directory_")) return false;

            // A folder already listed needs no second row.
            foreach (DataRow ex in cf.Data.Rows)
                if (ex.RowState != DataRowState.Deleted &&
                    string.Equals(Cv(ex["Directory_"]), dirKey, StringComparison.OrdinalIgnoreCase))
                    return true;

            // A CreateFolder row needs a component. If none can be found or made, false is
            // returned and no row is added.
            string comp = FindOrCreateComponent(dirKey);
            if (comp == null) return false;

            DataRow row = cf.Data.NewRow();
            row["Directory_"] = dirKey;
            if (cf.Data.Columns.Contains("Component_")) row["Component_"] = comp;
            cf.Data.Rows.Add(row);
            return true;
        }

        // The LockPermissions rows set on one object, skipping deleted ones.
        private List<PermEntry> ReadLockPermissions(string lockObject, string tableName)
        {
            var result = new List<PermEntry>();
            TableState st = EnsureTableCached("LockPermissions");
            if (st == null) return result;
            DataTable dt = st.Data;
            if (!dt.Columns.Contains("LockObject") || !dt.Columns.Contains("Table")) return result;

            foreach (DataRow r in dt.Rows)
            {
                // Rows queued in MarkedDelete are treated as already gone, even though their
                // RowState is still live.
                if (r.RowState == DataRowState.Deleted || st.MarkedDelete.Contains(r)) continue;
                if (!string.Equals(Cv(r["LockObject"]), lockObject, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(Cv(r["Table"]), tableName, StringComparison.OrdinalIgnoreCase)) continue;
                // A missing or unparsable Permission reads as 0, which the dialog shows as no
                // rights.
                int.TryParse(dt.Columns.Contains("Permission") ? Cv(r["Permission"]) : "",
                             out int mask);
                result.Add(new PermEntry
                {
                    Domain = dt.Columns.Contains("Domain") ? Cv(r["Domain"]) : "",
                    User = dt.Columns.Contains("User") ? Cv(r["User"]) : "",
                    Permission = mask,
                    Row = r,
                });
            }
            return result;
        }

        private bool WriteLockPermissions(string lockObject, string tableName,
                                          List<PermEntry> entries)
        {
            TableState st = EnsureLockPermissionsTable();
            if (st == null) return false;
            DataTable dt = st.Data;

            var keep = new HashSet<DataRow>();
            foreach (PermEntry e in entries)
            {
                string user = e.User.Trim();
                // An entry with a blank name writes no row, so its old row, if any, is deleted by
                // the sweep below.
                if (user.Length == 0) continue;
                string domain = e.Domain.Trim();
                // The invariant culture keeps the mask a plain decimal number whatever the user's
                // locale.
                string perm = e.Permission.ToString(CultureInfo.InvariantCulture);

                // A row is reused only if it is still live and belongs to this LockPermissions
                // table. Anything else gets a fresh row, and that row is kept from the cleanup
                // below.
                if (e.Row != null && e.Row.RowState != DataRowState.Deleted && e.Row.Table == dt)
                {
                    if (dt.Columns.Contains("Domain") && Cv(e.Row["Domain"]) != domain) e.Row["Domain"] = domain;
                    if (dt.Columns.Contains("User") && Cv(e.Row["User"]) != user) e.Row["User"] = user;
                    if (dt.Columns.Contains("Permission") && Cv(e.Row["Permission"]) != perm) e.Row["Permission"] = perm;
                    keep.Add(e.Row);
                    continue;
                }

                DataRow row = dt.NewRow();
                row["LockObject"] = lockObject;
                row["Table"] = tableName;
                if (dt.Columns.Contains("Domain")) row["Domain"] = domain;
                if (dt.Columns.Contains("User")) row["User"] = user;
                if (dt.Columns.Contains("Permission")) row["Permission"] = perm;
                dt.Rows.Add(row);
                keep.Add(row);
            }

            // Anything left over for this object that isn't re-entered (or was
            // cleared to an empty name) goes.
            foreach (DataRow r in dt.Rows.Cast<DataRow>().ToList())
            {
                if (r.RowState == DataRowState.Deleted) continue;
                if (keep.Contains(r)) continue;
                if (string.Equals(Cv(r["LockObject"]), lockObject, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Cv(r["Table"]), tableName, StringComparison.OrdinalIgnoreCase))
                    r.Delete();
            }
            UpdateEditCount();
            return true;
        }

        // Users/groups (Domain\User) with a set of rights, rendered as the
        // access mask LockPermissions wants.
        // Applies a setting (an attached property, say) to an element inside an initialiser and
        // hands the element back.
        private static T Stamp<T>(T element, Action<T> apply) where T : UIElement
        {
            apply(element);
            return element;
        }

        private void ShowPermissionsDialog(string lockObject, string tableName, string display)
        {
            if (_msiPath.Length == 0) return;
            if (EnsureLockPermissionsTable() == null) return;

            // Registry is the same mechanism but with registry rights, and a
            // different "max" checkbox.
            bool registry = string.Equals(tableName, "Registry", StringComparison.OrdinalIgnoreCase);
            // Registry keys use their own full-rights mask. It picks which box means "full" and
            // what a blank list starts with.
            int fullMask = registry ? PermKeyAll : PermFull;
            // A newly added user starts with read access, not full control.
            int addedMask = registry ? PermKeyRead : PermReadExecute;

            // (label, access mask, plain-English meaning)
            var rights = registry
                ? new[]
                  {
                      ("Full control", PermKeyAll, "Read and write values, create and delete subkeys, and change the key's own permissions."),
                      ("Read", PermKeyRead, "Read values and list subkeys."),
                      ("Write", PermKeyWrite, "Set values and create subkeys, without being able to change permissions."),
                  }
                : new[]
                  {
                      ("Full control", PermFull, "Everything below, plus changing the object's own permissions and owner."),
                      ("Modify", PermModify, "Read, write, execute and delete, but not change permissions."),
                      ("Read & execute", PermReadExecute, "Read the contents and run it."),
                      ("Read", PermRead, "Read the contents, attributes and permissions."),
                      ("Write", PermWrite, "Write contents and attributes."),
                  };

            var entries = ReadLockPermissions(lockObject, tableName);
            // A package with no rows for this object starts with Administrators at full rights,
            // matching the note that the list should keep an administrators entry.
            if (entries.Count == 0)
                entries.Add(new PermEntry { User = "Administrators", Permission = fullMask });

            Window win = BuildNewDialog("Permissions");
            var (_, cg, dialogBg, boxBdr, lblFg, valFg, btn) = BuildNewDialogShell(win, "Permissions");
            win.Width = 560; win.MaxWidth = 560;

            int r = 0;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var intro = new TextBlock
            {
                Text = registry
                    ? "Rights to apply to the " + display + " registry key when it is created."
                    : tableName == "File"
                        ? "Rights to apply to " + display + " when it is installed."
                        : "Rights to apply to the " + display + " folder when it is created.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = valFg,
                Margin = new Thickness(0, 2, 0, 0),
            };
            Grid.SetRow(intro, r); Grid.SetColumn(intro, 0); Grid.SetColumnSpan(intro, 2);
            cg.Children.Add(intro);
            r++;

            // A labelled section: the label above the content when it takes the
            // whole row, beside it otherwise.
            void addSection(string label, FrameworkElement content, bool wholeRow)
            {
                var lbl = new TextBlock
                {
                    Text = label, FontSize = 12, Foreground = lblFg,
                    Margin = new Thickness(0, 10, 12, 4),
                };
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
                cg.Children.Add(lbl);
                if (wholeRow)
                {
                    Grid.SetColumnSpan(lbl, 2);
                    r++;
                    cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(content, r); Grid.SetColumn(content, 0); Grid.SetColumnSpan(content, 2);
                }
                else
                {
                    Grid.SetRow(content, r); Grid.SetColumn(content, 1);
                }
                cg.Children.Add(content);
                r++;
            }

            // Who: a list of names, each with its own remove button, and Add user
            // below it.
            PermEntry current = null;
            // The dialog scope gives each name its Domain field, and adds or removes one right
            // when a box is ticked or cleared; it follows the selected name through showRights.
            var perm = new PermissionsDialogScope { fullMask = fullMask, valFg = valFg, boxBdr = boxBdr };
            // One Border per row, highlighted for the selected name.
            var rowBorders = new List<(PermEntry Entry, Border Bdr)>();
            var namesPanel = new StackPanel();
            var listHost = new Border
            {
                Background = dialogBg, BorderBrush = boxBdr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), SnapsToDevicePixels = true,
                Padding = new Thickness(2),
                Child = new ScrollViewer
                {
                    Content = namesPanel, MaxHeight = 132,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                },
            };
            Brush selectedBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x6C, 0x63, 0xFF));

            void paintSelection()
            {
                foreach (var rb in rowBorders)
                    rb.Bdr.Background = ReferenceEquals(rb.Entry, current)
                        ? selectedBrush : Brushes.Transparent;
            }

            Action<PermEntry> showRights = _ => { };          // defined with the checkboxes
            Action rebuildNames = null;
            rebuildNames = () =>
            {
                namesPanel.Children.Clear();
                rowBorders.Clear();
                foreach (var e in entries)
                {
                    var remove = new Button
                    {
                        Content = "✕", Width = 22, Height = 22, FontSize = 10,
                        Cursor = Cursors.Hand,
                        ToolTip = "Remove " + (string.IsNullOrWhiteSpace(e.User) ? "this row" : e.User.Trim()),
                        Style = (Style)FindResource("SecondaryBtn"),
                        HorizontalAlignment = HorizontalAlignment.Right,
                    };
                    remove.Click += (_, __) =>
                    {
                        // A row with no name is removed without asking. A named one needs a Yes
                        // first.
                        if (!string.IsNullOrWhiteSpace(e.User) && MstMessage(
                                "Remove " + e.User.Trim() + " from the permissions list?",
                                "Remove", MessageBoxButton.YesNo, MessageBoxImage.Question)
                            != MessageBoxResult.Yes) return;
                        entries.Remove(e);
                        // Removing the selected name moves the selection to the first remaining
                        // one, or to none.
                        if (current == e)
                            current = entries.Count > 0 ? entries[0] : null;
                        rebuildNames();
                        showRights(current);
                    };

                    var nametb = new TextBox
                    {
                        Text = e.User, Style = (Style)FindResource("ThemedInput"),
                        FontSize = 13,
                    };
                    nametb.TextChanged += (_, __) => e.User = nametb.Text;
                    // UseUser is set on every entry each time the list is rebuilt, including
                    // entries read from the table.
                    e.UseUser = true;

                    // Selecting a name shows the rights it holds, so a group
                    // with the wrong rights never has to be guessed at.
                    void select(object _, MouseButtonEventArgs __)
                    {
                        // Clicks that land on the remove button don't change the selection, so the
                        // right entry is removed.
                        if (remove.IsMouseOver || nametb.IsDescendantOf(remove)) return;
                        current = e;
                        foreach (var rb in rowBorders)
                            rb.Bdr.Background = ReferenceEquals(rb.Entry, current)
                                ? selectedBrush : Brushes.Transparent;
                        showRights(current);
                    }
                    var item = new Border
                    {
                        Background = ReferenceEquals(current, e) ? selectedBrush : Brushes.Transparent,
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(8, 6, 4, 6),
                        Cursor = Cursors.Hand,
                        ToolTip = "Select to see this name's rights",
                    };
                    item.PreviewMouseLeftButtonUp += select;
                    item.Child = new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto },
                        },
                        Children =
                        {
                            perm.DomainBox(e),
                            Stamp(nametb, t => Grid.SetColumn(t, 1)),
                            (FrameworkElement)Stamp(remove, t => Grid.SetColumn(t, 2)),
                        },
                    };
                    namesPanel.Children.Add(item);
                    rowBorders.Add((e, item));
                }
            };
            addSection("Name(s)", listHost, true);
            // This row is for the Add user button placed just below the list.
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var addUser = new Button
            {
                Content = "➕ Add user",
                Style = btn,
                FontSize = 11, Height = 26, Padding = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand,
            };
            addUser.Click += (_, __) =>
            {
                var e = new PermEntry { User = "", Permission = addedMask, UseUser = true };
                entries.Add(e);
                current = e;
                rebuildNames();
                showRights(current);
            };
            Grid.SetRow(addUser, r); Grid.SetColumn(addUser, 0); Grid.SetColumnSpan(addUser, 2);
            cg.Children.Add(addUser);
            r++;

            var rightsPanel = new StackPanel { Margin = new Thickness(2) };
            var named = new List<(CheckBox Box, int Mask)>();
            void addRight(string label, int mask, string desc)
            {
                var cb = new CheckBox
                {
                    Content = label + "  " + desc, Tag = mask,
                    FontSize = 12, Foreground = lblFg, Margin = new Thickness(0, 5, 0, 5),
                    Cursor = Cursors.Hand,
                };
                named.Add((cb, mask));
                rightsPanel.Children.Add(cb);
            }
            foreach (var (label, mask, desc) in rights)
                addRight(label, mask, desc);
            // The chosen mask, spelled out.
            var maskText = new TextBlock
            {
                FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = lblFg,
                Margin = new Thickness(0, 4, 0, 0),
            };
            rightsPanel.Children.Add(maskText);

            showRights = e =>
            {
                perm.current = e;
                // Changing boxes while binding another row's state would write
                // that row, or clear this one's, on the way.
                if (perm.syncing) return;
                perm.syncing = true;
                int m = e == null ? 0 : e.Permission;
                foreach (var (box, mask) in named)
                    box.IsChecked = (m & mask) == mask && (mask != fullMask || m == fullMask);
                maskText.Text = (e == null || e.Permission == 0)
                    ? "Rights: none (entry ignored)"
                    : "Rights mask: " + e.Permission + " (0x" + e.Permission.ToString("X") + ")";
                perm.syncing = false;
            };
            perm.showRights = showRights;
            foreach (var (box, mask) in named)
            {
                var toggle = new PermRightToggle { mask = mask, dialog = perm };
                box.Checked += toggle.OnChecked;
                box.Unchecked += toggle.OnUnchecked;
            }


            var rightsBdr = new Border
            {
                Background = dialogBg, BorderBrush = boxBdr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), SnapsToDevicePixels = true,
                Padding = new Thickness(10, 8, 10, 8), Child = rightsPanel,
            };
            addSection("Permissions", rightsBdr, false);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var note = new TextBlock
            {
                Text = "These rights replace the object's existing permissions rather than adding "
                     + "to them, and inherited entries are dropped. Keep an administrators entry in "
                     + "the list so the object stays maintainable.",
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = lblFg, Margin = new Thickness(0, 8, 0, 0),
            };
            Grid.SetRow(note, r); Grid.SetColumn(note, 0); Grid.SetColumnSpan(note, 2);
            cg.Children.Add(note);
            r++;

            // The names are built before anything is selected, so the first entry's highlight is
            // applied by paintSelection afterwards.
            rebuildNames();
            current = entries.Count > 0 ? entries[0] : null;
            paintSelection();
            showRights(current);

            NdAddSpacer(cg, r++, 8);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon();
            Grid.SetRow(icon, r);
            Grid.SetColumn(icon, 0);
            cg.Children.Add(icon);
            bool ok = false;
            var btns = NdMakeButtons(btn, ("✔ OK", () => { ok = true; win.Close(); }),
                                          ("✕ Cancel", () => win.Close()));
            Grid.SetRow(btns, r);
            Grid.SetColumn(btns, 1);
            cg.Children.Add(btns);

            win.ShowDialog();
            // Cancel or closing the window leaves the tables untouched. Edits were made only to
            // the in-memory entries.
            if (!ok) return;

            // A blank row, and one granting nothing, both mean "don't set this one".
            var keep = entries.Where(x => x.User.Trim().Length > 0 && x.Permission != 0).ToList();

            // A folder's permissions only take effect once CreateFolder has that
            // folder in it, which the engine ties to a component of this package.
            // Without one the LockPermissions rows are accepted and then applied
            // to nothing - the install still succeeds, so nothing else would say so.
            if (keep.Count > 0 && tableName == "CreateFolder"
                && !EnsureCreateFolderRow(lockObject))
            {
                MstMessage(
                    "This folder could not be added to the CreateFolder table, which is what a "
                    + "folder's permissions hang off, because no component installs into it and "
                    + "none could be created.\n\nAdd a file to the folder first, then set its "
                    + "permissions.",
                    "Permissions", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An empty keep list still goes through. The sweep then deletes every row for this
            // object, which is how permissions get cleared.
            if (!WriteLockPermissions(lockObject, tableName, keep)) return;
            if (TxtStatus != null)
                TxtStatus.Text = keep.Count == 0
                    ? "Permissions cleared on " + display + "."
                    : $"Permissions set on {display} for {keep.Count} name(s).";
        }

        // A registry permission ties to a key through a Registry row key. A key
        // that already has values reuses one, preferring its default value; a key
        // with none gets a row ('+' in the Name column) pointing at it, so the
        // permission attaches to a key this package has to create anyway.
        private string EnsureRegistryLockObject(RegNode node)
        {
            TableState st = EnsureTableOrCreate("Registry");
            if (st == null || !st.Data.Columns.Contains("Registry")) return "";
            DataTable dt = st.Data;

            DataRow named = null;
            foreach (DataRow r in node.Values)
            {
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;
                string nm = r.Table.Columns.Contains("Name") ? Cv(r["Name"]) : "";
                // A row with "+" or an empty name addresses the key itself and wins at once.
                // Otherwise the first live value row is kept as a fallback.
                if (nm == "+" || nm.Length == 0) { named = r; break; }   // already addressable
                if (named == null) named = r;
            }
            if (named != null) return Cv(named["Registry"]);

            string comp = RegComponentFor(node);
            // Without a component for the key there is nothing to hang a new row on, and an empty
            // string tells the caller so.
            if (comp == null) return "";

            DataRow row = dt.NewRow();
            // The key comes from the node's display name, or "key" when it has none, then is
            // sanitized and made unique against the table.
            row["Registry"] = UniqueKey(dt, "Registry",
                SanitizeKey("reg_" + (node.Display.Length > 0 ? node.Display : "key")));
            if (dt.Columns.Contains("Root")) row["Root"] = node.Root.ToString();
            if (dt.Columns.Contains("Key")) row["Key"] = node.FullPath;
            if (dt.Columns.Contains("Name")) row["Name"] = "+";
            if (dt.Columns.Contains("Component_")) row["Component_"] = comp;
            dt.Rows.Add(row);
            // The new row joins the node's values, so the next call finds it there instead of
            // creating another.
            node.Values.Add(row);
            UpdateEditCount();
            return Cv(row["Registry"]);
        }
    }
}
