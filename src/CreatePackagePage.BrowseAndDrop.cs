/*
 * Provides the browse buttons, path-box drag-and-drop and script-editor drop handling for the
 * package creation page. Folder pickers try the native IFileOpenDialog in folder mode and fall
 * back to the WinForms FolderBrowserDialog if the COM path throws. Picking or dropping a source
 * folder clears the app fields, scans the folder on a thread-pool thread, and marshals the chosen
 * installer back to the UI to fetch its properties. Drops on the script editor go through
 * TxtScript_LnkDrop or HandleLnkShellDrop; the _wpfLnkDropHandled flag keeps one drop from being
 * processed twice. Both paths insert lines at the drop line through ProcessDroppedFiles and
 * InsertShortcutLines, which also write the editor text to _createdScriptPath.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        // ===========================================================
        // ADT COMMAND BUILDER
        // ===========================================================

        private static List<AdtFunction> BuiltInFunctions() => new List<AdtFunction>
        {
            new AdtFunction
            {
                // Each call builds a fresh list, so a caller can change the returned definitions
                // without affecting later calls. The single built-in entry describes Copy-ADTFile:
                // switches carry IsSwitch plus the SwitchParameter type, FileCopyMode restricts
                // its value through ValidSet, and RobocopyParams holds the default argument
                // string.
                Name     = "Copy-ADTFile",
                Synopsis = "Copies files and directories from a source to a destination.",
                Parameters = new List<AdtParam>
                {
                    new AdtParam { Name="Path", Mandatory=true, IsSwitch=false,
                        Description="Path of the file to copy. Multiple paths can be specified.",
                        Type="System.String[]" },
                    new AdtParam { Name="Destination", Mandatory=true, IsSwitch=false,
                        Description="Destination Path of the file to copy.",
                        Type="System.String" },
                    new AdtParam { Name="Recurse", Mandatory=false, IsSwitch=true,
                        Description="Copy files in subdirectories.",
                        Type="System.Management.Automation.SwitchParameter" },
                    new AdtParam { Name="Flatten", Mandatory=false, IsSwitch=true,
                        Description="Flattens the files into the root destination directory.",
                        Type="System.Management.Automation.SwitchParameter" },
                    new AdtParam { Name="ContinueFileCopyOnError", Mandatory=false, IsSwitch=true,
                        Description="Continue copying files if an error is encountered.",
                        Type="System.Management.Automation.SwitchParameter" },
                    new AdtParam { Name="FileCopyMode", Mandatory=false, IsSwitch=false,
                        ValidSet=new List<string>{"Native","Robocopy"},
                        Description="Select from 'Native' or 'Robocopy'. Default is configured in config.psd1.",
                        Type="System.String" },
                    new AdtParam { Name="RobocopyParams", Mandatory=false, IsSwitch=false,
                        Description="Override the default Robocopy parameters.",
                        Type="System.String",
                        Default="/NJH /NJS /NS /NC /NP /NDL /FP /IA:RASHCNETO /IS /IT /IM /XX /MT:4 /R:1 /W:1" },
                    new AdtParam { Name="RobocopyAdditionalParams", Mandatory=false, IsSwitch=false,
                        Description="Append to the default Robocopy parameters.",
                        Type="System.String" }
                }
            }
        };

        // ===========================================================
        // SOURCE PATH + MAIN SOURCE FILE + OUTPUT PATH — BROWSE HELPERS
        // ===========================================================

        private static string GetSystemDrive() =>
            Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\";

        /// <summary>
        /// Returns the chosen folder's file-system path, or null when the user cancels either
        /// dialog.
        /// </summary>
        private static string? PickFolder(string title)
        {
            // Any COM or interop exception in this block, including failure to create the native
            // dialog, drops through to the WinForms fallback below.
            try
            {
                // Native IFileOpenDialog with FOS_PICKFOLDERS — shows modern tile-view Explorer
                // dialog but navigates to a folder. Cancel always returns null.
                var dlg = (IFileDialog)new FileOpenDialogClass();
                // The options are read first and then OR-ed, so the dialog's default flags are
                // kept and only folder picking, file-system-only items and no working-directory
                // change are added.
                dlg.SetTitle(title);
                uint opts;
                dlg.GetOptions(out opts);
                dlg.SetOptions(opts | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_NOCHANGEDIR);
                // TrimEnd followed by one appended separator makes the start path end in exactly
                // one separator, for example "C:\" becomes "C:" and then "C:\" again.
                string startPath = GetSystemDrive().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var guid  = typeof(IShellItem).GUID;
                // The shell item for the system drive root is passed to SetFolder so the dialog
                // opens there rather than at the last-used folder.
                SHCreateItemFromParsingName(startPath, IntPtr.Zero, ref guid, out IShellItem psi);
                dlg.SetFolder(psi);
                // Show returns S_OK (0) only when the user confirms; cancel returns a failure
                // HRESULT, so any nonzero value means no selection.
                if (dlg.Show(IntPtr.Zero) != 0) return null;
                dlg.GetResult(out IShellItem item);
                // SIGDN_FILESYSPATH asks for a plain file-system path; together with
                // FOS_FORCEFILESYSTEM this keeps virtual shell locations from being returned.
                item.GetDisplayName(SIGDN_FILESYSPATH, out string? path);
                return path;
            }
            catch
            {
                // Fallback: WinForms dialog with standard Cancel
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description            = title,
                    UseDescriptionForTitle = true,
                    SelectedPath           = GetSystemDrive()
                };
                // The fallback also starts at the system drive and yields null on anything other
                // than OK, so callers see the same result shape from either dialog.
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? dlg.SelectedPath : null;
            }
        }



        /// <summary>
        /// In modify mode the same box holds an existing package folder instead of a template
        /// folder, so only the dialog title changes.
        /// </summary>
        private void BrowseTemplate_Click(object sender, RoutedEventArgs e)
        {
            var path = PickFolder(_modifyMode
                ? "Select Package Folder"
                : "Select PSADT Template Folder");
            // On cancel the current text is left as it was.
            if (path != null) TxtTemplatePath.Text = path;
        }

        private void ClearTemplatePath_Click(object sender, RoutedEventArgs e)
        {
            TxtTemplatePath.Clear();
        }

        // Source path browse: auto-fill main source file from the picked folder.
        private void BrowseSource_Click(object sender, RoutedEventArgs e)
        {
            // On cancel nothing changes: the old source path, main file and app fields are kept.
            var path = PickFolder("Select Source Folder");
            if (path == null)
            {
                return;
            }
            TxtSourcePath.Text = path;

            // Called after the text is set so the background scan works on the folder that is now
            // shown in the box.
            AutoPopulateMainSourceFile(path);
        }

        private void ClearSourcePath_Click(object sender, RoutedEventArgs e)
        {
            // The main file is cleared together with the source path, since it is normally derived
            // from that folder.
            TxtSourcePath.Clear();
            TxtMainFile.Clear();
        }

        /// <summary>
        /// After a source folder is picked, scans the folder for the first usable installer file and
        /// fills Main Source File and sources file-properties. Non-blocking — runs on a thread pool
        /// thread so the UI stays responsive.
        /// </summary>
        private void AutoPopulateMainSourceFile(string folder)
        {
            // A folder that no longer exists leaves every field untouched, including the old main
            // file.
            if (!Directory.Exists(folder))
            {
                return;
            }

            // Phase 1 on UI thread: clear file paths and old properties
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This clearing is queued with BeginInvoke at the default priority before the
                // worker starts. The worker's result is queued later at the same priority, so it
                // cannot be overwritten by this reset.
                TxtMainFile.Text = "";
                TxtAppVendor.Text = "";
                TxtAppName.Text = "";
                TxtAppVersion.Text = "";
                TxtAppProcesses.Text = "";
            }));

            // Phase 2 on background: scan for main file
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // Any exception from the scan, such as an access error while listing subfolders,
                // is swallowed here. An unhandled exception on a thread-pool thread would end the
                // process.
                try
                {
                    // This runs on the pool thread, so it only reads the file system and does not
                    // touch any control.
                    string? chosen = PickMainSourceFile(folder);
                    // When no installer is found, the fields stay cleared from phase 1 and the
                    // main file stays empty.
                    if (chosen == null)
                    {
                        return;
                    }

                    // Phase 3 back on UI: set main file path and fetch its properties
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Setting the text and fetching properties both happen on the UI thread
                        // because FetchAndApplyFileInfo runs from here and updates the page.
                        TxtMainFile.Text = chosen;
                        FetchAndApplyFileInfo(chosen);
                    }));
                }
                catch { /* non-blocking — silent failure */ }
            });
        }

        /// <summary>
        /// Selects the main installer file from a source folder: the folder itself is
        /// searched first, then its immediate subfolders in name order.
        /// </summary>
        private static string? PickMainSourceFile(string folder)
        {
            // The top-level folder always wins. For example, an installer directly in the folder
            // is chosen even if a subfolder holds one too.
            string? best = FindBestInstaller(folder);
            if (best != null)
            {
                return best;
            }

            // Only one level of subfolders is searched. They are ordered by full path with the
            // default string comparison, so "x64" is tried before "x86".
            foreach (var sub in Directory.GetDirectories(folder).OrderBy(d => d))
            {
                best = FindBestInstaller(sub);
                if (best != null)
                {
                    return best;
                }
            }

            // Null means no folder at depth zero or one produced a candidate.
            return null;
        }

        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves the existing output path in place.
            var path = PickFolder("Select Output Folder");
            if (path != null) TxtOutputPath.Text = path;
        }

        private void ClearOutputPath_Click(object sender, RoutedEventArgs e)
        {
            // Only the text is cleared; no folder on disk is touched.
            TxtOutputPath.Clear();
        }


        /// <summary>
        /// Opens a themed dialog for picking a single source file or a source folder.
        /// Mode: generic ("Source File or Folder") or font ("Font File or Folder") based on the title.
        /// Returns null on Cancel.
        /// </summary>
        private string? PickFileOrFolder(string title, string? initDir = null)
        {
            // Set by the button actions below and read after the themed window closes; it stays
            // null for Cancel or when the window is closed directly.
            string? chosen = null;
            // A missing or nonexistent initial directory falls back to the system drive, so both
            // system dialogs always get a folder that exists.
            string seedDir = initDir != null && Directory.Exists(initDir) ? initDir : GetSystemDrive();
            var info = "Select a source file (any type) or a source folder.";
            // Only this exact title, compared without case, selects generic mode. Any other title
            // switches the info text, titles and file filter to fonts.
            bool genericMode = title.Equals("Select Source File or Folder", StringComparison.OrdinalIgnoreCase);
            if (!genericMode) info = "Select a font file (.ttf / .otf / .fon / .ttc) or a font folder.";
            // The width is fixed at 460 so the info text wraps inside a narrow dialog.
            var win = BuildNewDialog("Create Package - " + title);
            win.Width = 460;
            win.MaxWidth = 460;
            var (root, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);
            int row = 0;
            // The first row shows the mode-specific instructions. The decision icon and button bar
            // share the row added next, with the icon in column 0 and the buttons in column 1.
            NdAddRow(grid, row++, "Source", info, lblFg, boxBg, boxBdr, valFg);
            NdAddSpacer(grid, row++, 8);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var dChoice = NdDecisionIcon();
            Grid.SetRow(dChoice, row);
            Grid.SetColumn(dChoice, 0);
            grid.Children.Add(dChoice);
            // Each action closes the themed window before opening the system dialog, so only one
            // modal dialog is visible at a time.
            var bar = NdMakeButtons(btnStyle, new[] {
                ("📄 File", new Action(() =>
                {
                    // pick one file
                    win.Close(); var dlg = new Microsoft.Win32.OpenFileDialog {
                        Title            = genericMode ? "Select Source File" : "Select Font File",
                        Filter           = genericMode
                            ? "All Files (*.*)|*.*"
                            : "Font Files (*.ttf;*.otf;*.fon;*.ttc)|*.ttf;*.otf;*.fon;*.ttc|All Files (*.*)|*.*",
                        InitialDirectory = seedDir
                    }; if (dlg.ShowDialog() == true) chosen = dlg.FileName;
                })),
                ("📁 Folder", new Action(() =>
                {       // pick folder via IFileDialog
                    // The folder branch repeats PickFolder's native-then-WinForms logic but starts
                    // at seedDir instead of the drive root.
                    win.Close(); try
                    {
                        var dlg = (IFileDialog)new FileOpenDialogClass();
                        dlg.SetTitle(genericMode ? "Select Source Folder" : "Select Font Folder");
                        // Existing options are preserved and folder-only, file-system-only,
                        // no-change-directory flags are added, as in PickFolder.
                        dlg.GetOptions(out uint opts); dlg.SetOptions(opts | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_NOCHANGEDIR);
                        // seedDir is passed as is, without the separator normalisation PickFolder
                        // applies to its start path.
                        var guid = typeof(IShellItem).GUID; SHCreateItemFromParsingName(seedDir, IntPtr.Zero, ref guid, out IShellItem psi); dlg.SetFolder(psi);
                        // Zero is S_OK; a cancelled dialog leaves chosen null.
                        if (dlg.Show(IntPtr.Zero) == 0)
                        {
                            // A null display name is ignored, so chosen keeps its previous null
                            // value.
                            dlg.GetResult(out IShellItem item); item.GetDisplayName(SIGDN_FILESYSPATH, out string? p); if (p != null) chosen = p;
                        }
                    }
                    catch
                    {
                        // The WinForms fallback runs only if the native dialog throws, and it also
                        // sets chosen only on OK.
                        using var dlg = new System.Windows.Forms.FolderBrowserDialog {
                            Description            = genericMode ? "Select Source Folder" : "Select Font Folder",
UseDescriptionForTitle = true, SelectedPath = seedDir }; if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) chosen = dlg.SelectedPath;
                    }
                })),
                ("Cancel", new Action(() => win.Close()))
            });
            Grid.SetRow(bar, row);
            Grid.SetColumn(bar, 1);
            grid.Children.Add(bar);
            // The button action runs inside win's modal loop and finishes before ShowDialog
            // returns, so chosen already holds the system dialog's result here.
            win.ShowDialog(); return chosen;
        }

        // ── file browse helper ─────────────────────────────────────────────
        private void BrowseMainFile_Click(object sender, RoutedEventArgs e)
        {
            // effective path
            string effective = TxtSourcePath.Text.Trim();
            // The initial folder is taken from the source path. A folder is used directly, a file
            // gives its parent directory, and anything else gives the system drive. For example,
            // "D:\Apps\setup.exe" opens in "D:\Apps".
            string initDir;
            if (!string.IsNullOrWhiteSpace(effective) && Directory.Exists(effective)) initDir = effective;
            else if (!string.IsNullOrWhiteSpace(effective) && File.Exists(effective)) initDir = Path.GetDirectoryName(effective) ?? GetSystemDrive();
            else initDir = GetSystemDrive();

            // installer file
            var dlg = new Microsoft.Win32.OpenFileDialog {
                Title            = "Select Source File",
                Filter           = "Installers (*.msi;*.exe)|*.msi;*.exe|All Files (*.*)|*.*",
                InitialDirectory = initDir
            };
            // Cancel leaves the main file and the app fields unchanged.
            if (dlg.ShowDialog() == true)
            {
                // The vendor, name, version and process fields are cleared first so that fields
                // FetchAndApplyFileInfo does not fill keep no values from the previous file.
                TxtMainFile.Text = dlg.FileName;
                TxtAppVendor.Text = "";
                TxtAppName.Text = "";
                TxtAppVersion.Text = "";
                TxtAppProcesses.Text = "";
                FetchAndApplyFileInfo(dlg.FileName);
            }
        }

        /// <summary>
        /// Only the main file box is cleared; the app fields keep their values.
        /// </summary>
        private void ClearMainFile_Click(object sender, RoutedEventArgs e)
        {
            TxtMainFile.Clear();
        }

        // ── Phase 1 drag-over (PREVIEW, fires continuously) ────────

        private void PathBox_DragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only for file-system drops; text or other formats show the no-drop
            // cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            // Marking the event handled stops the TextBox's built-in drag handling from replacing
            // the effect set here.
            e.Handled = true;
        }

        // ── Phase 1 drop (PREVIEW, fires once) ─────────────────────
        // Main Source File — one file only, no .lnk handling
        private void PathBox_Drop(object sender, DragEventArgs e)
        {
            // The same handler serves several path boxes, and the branches below check which box
            // is the target.
            if (!(sender is TextBox target)) return;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

            // The cast is checked right after, so an empty drop list does nothing.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            if (files == null || files.Length == 0) return;

            // Only the first dropped item is used; any further items are ignored.
            string droppedPath = files[0];

            // Main Source File — one file only, no .lnk conversion
            if (target == TxtMainFile)
            {
                // must be a file
                if (File.Exists(droppedPath))
                {
                    // A dropped folder or a missing path falls through without change, because the
                    // main file box accepts only an existing file.
                    target.Text = droppedPath;
                    TxtAppVendor.Text = "";
                    TxtAppName.Text = "";
                    TxtAppVersion.Text = "";
                    TxtAppProcesses.Text = "";

                    // Metadata is refreshed the same way as in BrowseMainFile_Click.
                    FetchAndApplyFileInfo(droppedPath);
                    return;
                }
            }
            else
            {
                // Source Path — folder path only, resolved to immediate parent if a file is dropped
                if (target == TxtSourcePath)
                {
                    // if dropped folder then same path, otherwise immediate parent dir
                    string folder = Directory.Exists(droppedPath) ? droppedPath : (Path.GetDirectoryName(droppedPath) ?? "");
                    // An empty folder means GetDirectoryName returned null, for example for a bare
                    // root path that is not an existing directory; the box is then left unchanged.
                    if (!string.IsNullOrEmpty(folder))
                    {
                        target.Text = folder;

                        // Source folder path is dropped over GUI so Auto-Pop triggers
                        AutoPopulateMainSourceFile(folder);
                        return;
                    }
                }
                else
                {
                    // Output, Template, Font paths — folders only; file dropped -> use its parent directory
                    string folder = Directory.Exists(droppedPath) ? droppedPath : (Path.GetDirectoryName(droppedPath) ?? "");
                    // For example, dropping "E:\Out\readme.txt" onto the output box sets "E:\Out".
                    if (!string.IsNullOrEmpty(folder))
                    {
                        target.Text = folder;
                        return;
                    }
                }
            }
        }

        // ── .lnk drag handlers ──────────────────────────────────────

        private void TxtScript_LnkDragOver(object sender, DragEventArgs e)
        {
            // if minimized -> restore first ...
            var win = Window.GetWindow(this);
            // A minimized window is restored and activated while the drag hovers, so the user can
            // reach the editor as the drop target.
            if (win != null && win.WindowState == WindowState.Minimized)
            {
                win.WindowState = WindowState.Normal;
                win.Activate();
            }
            // Copy is allowed for any file drop here; filtering by type happens on drop.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Entry point for drops reported by the shell hook with a point in window client
        /// coordinates. It inserts at the line under that point in the same way as the WPF handler.
        /// </summary>
        internal void HandleLnkShellDrop(List<string> paths, Point windowClientPt)
        {
            // TxtScript_LnkDrop sets this flag when WPF already processed the drop. The flag is
            // consumed here so the same drop is not inserted twice and the next shell drop is
            // handled normally.
            if (_wpfLnkDropHandled)
            {
                _wpfLnkDropHandled = false;
                return;
            }
            // Nothing is inserted into an empty editor, matching the WPF drop handler.
            if (TxtScript == null || string.IsNullOrEmpty(TxtScript.Text))
            {
                return;
            }
            if (paths == null || paths.Count == 0)
            {
                return;
            }
            // The client point is turned into screen coordinates and then into editor-local
            // coordinates, so LineIndexFromPoint gets a point relative to TxtScript.
            int dropLine = 0;
            try
            {
                var win = Window.GetWindow(this);
                var screenPt = win != null ? win.PointToScreen(windowClientPt) : PointToScreen(windowClientPt);
                var local = TxtScript.PointFromScreen(screenPt);
                dropLine = LineIndexFromPoint(local);
            }
            catch
            {
                try { int li = TxtScript.CaretIndex; dropLine = TxtScript.GetLineIndexFromCharacterIndex(li); }
                catch { dropLine = 0; }
            }
            // The line is clamped to the editor's range. For example, with 10 lines a result of 15
            // becomes 9 and -1 becomes 0.
            dropLine = Math.Max(0, Math.Min(dropLine, TxtScript.LineCount - 1));
            // Every path, including shortcuts, goes through ProcessDroppedFiles here, so a
            // shortcut gets the remove-confirmation path rather than the direct insert that
            // TxtScript_LnkDrop uses.
            ProcessDroppedFiles(paths.ToArray(), dropLine);
        }

        /// <summary>
        /// Drop handler for the script editor: dropped shortcuts are inserted at the drop line,
        /// all other dropped items are handled by ProcessDroppedFiles.
        /// </summary>
        private void TxtScript_LnkDrop(object sender, DragEventArgs e)
        {
            // normal case
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // A missing or empty file list returns before the flag is set, so the shell hook still
            // handles that drop.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            // mark as handled so the shell drop hook skips it
            _wpfLnkDropHandled = true;
            e.Handled = true;
            if (TxtScript == null || string.IsNullOrEmpty(TxtScript.Text)) return;
            // The position is taken relative to TxtScript, so no screen conversion is needed as it
            // is in HandleLnkShellDrop.
            Point posRelatedToEditTxtBox = e.GetPosition(TxtScript);
            int dropLine = LineIndexFromPoint(posRelatedToEditTxtBox);
            dropLine = Math.Max(0, Math.Min(dropLine, TxtScript.LineCount - 1));
            // .lnk shortcuts
            var lnkFiles = files.Where(f => f != null && Path.GetExtension(f).Equals(".lnk", StringComparison.OrdinalIgnoreCase)).ToList();
            // everything else
            var normalFiles = files.Where(f => f != null && !Path.GetExtension(f).Equals(".lnk", StringComparison.OrdinalIgnoreCase)).ToList();
            // 1) link-file types like lnk can always be added
            foreach (var lf in lnkFiles)
            {
                // Each shortcut produces a comment line and a command line from its folder and its
                // name without the extension.
                string lnkName = Path.GetFileNameWithoutExtension(lf);
                (string comment, string cmd) cmdLines = BuildShortcutLines(Path.GetDirectoryName(lf) ?? "", lnkName);
                string commentLine = cmdLines.comment;
                string cmdLine = cmdLines.cmd;
                // The returned line is the inserted command line, so each later shortcut is placed
                // below the previous one and the drop order is kept.
                dropLine = InsertShortcutLines(commentLine, cmdLine, dropLine);
            }
            // 2) all other file types need to be checked
            if (normalFiles.Count > 0)
                dropLine = ProcessDroppedFiles(normalFiles.ToArray(), dropLine);
        }

        /// <summary>
        /// Returns true when the command should be inserted: it is new, it is empty, or the user
        /// chose to add it again.
        /// </summary>
        private bool ConfirmDuplicateCommand(string cmdLine)
        {
            // Lines are compared after trimming, so indentation differences do not hide a
            // duplicate.
            string needle = (cmdLine ?? "").Trim();
            if (needle.Length == 0) return true;
            // check editor text, then the script file on disk if it exists
            bool exists = TxtScript != null
                ? TxtScript.Text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Any(l => l.Trim() == needle) : false;
            // The file on disk is checked only when the editor has no match; a read failure counts
            // as no match.
            if (!exists && _createdScriptPath != null && File.Exists(_createdScriptPath))
            {
                try
                {
                    string onDisk = File.ReadAllText(_createdScriptPath, new UTF8Encoding(false)).Replace("\r\n", "\n").Replace("\r", "\n");
                    exists = onDisk.Split('\n').Any(l => l.Trim() == needle);
                }
                catch { }
            }
            // The dialog appears only when an equal line already exists.
            if (!exists) return true;
            // Starts false, so closing the dialog without a button counts as No.
            bool addAgain = false;
            var win = BuildNewDialog("Create Package - Add Command");
            var (root, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, "Create Package - Add Command");
            int row = 0;
            NdAddRow(grid, row++, "Command", needle, lblFg, boxBg, boxBdr, valFg, bold: true);
            NdAddSpacer(grid, row++, 8);
            NdAddRow(grid, row++, "Action", "This command already exists in the script. Add it again?", lblFg, boxBg, boxBdr, valFg);
            NdAddSpacer(grid, row++, 8);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var dChoice = NdDecisionIcon();
            Grid.SetRow(dChoice, row);
            Grid.SetColumn(dChoice, 0);
            grid.Children.Add(dChoice);
            var bar = NdMakeButtons(btnStyle, new[] {
                ("✔ Yes", new Action(() => { addAgain = true; win.Close(); })),
                ("✕ No",  new Action(() => { addAgain = false; win.Close(); }))
            });
            Grid.SetRow(bar, row);
            Grid.SetColumn(bar, 1);
            grid.Children.Add(bar);
            win.ShowDialog();
            return addAgain;
        }

        /// <summary>
        /// Post-insert: inserts into the editor text (the file on disk only when the editor is
        /// empty) and writes the result to the script file.
        /// </summary>
        private int InsertShortcutLines(string commentLine, string cmdLine, int dropLine)
        {
            // A declined duplicate returns the drop line unchanged, so following inserts go where
            // this one would have gone.
            if (!ConfirmDuplicateCommand(cmdLine)) return dropLine;
            CaptureUndoState();
            // The editor text is the base; the disk content replaces it only when the editor is
            // empty and the file can be read.
            string scriptContent = TxtScript.Text;
            if (_createdScriptPath != null && File.Exists(_createdScriptPath))
            {
                try
                {
                    string diskContent = File.ReadAllText(_createdScriptPath, new UTF8Encoding(false)).Replace("\r\n", "\n").Replace("\r", "\n");
                    // The editor text is the base. The file on disk is used only when the editor is empty.
                    if (scriptContent.Length == 0) scriptContent = diskContent;
                }
                catch { }
            }
            // Splitting always gives at least one element (an empty string gives one empty line),
            // so the clamping below always leaves a valid index.
            var allLines = scriptContent.Split('\n').ToList();
            if (dropLine >= allLines.Count) dropLine = allLines.Count - 1;
            if (dropLine < 0) dropLine = 0;
            bool prevBlank = allLines[dropLine].Trim() == "";
            bool nextBlank = dropLine + 1 < allLines.Count && allLines[dropLine + 1].Trim() == "";
            var block = new List<string>();
            if (!prevBlank) block.Add(""); block.Add(commentLine); block.Add(cmdLine); if (!nextBlank) block.Add("");
            allLines.InsertRange(dropLine + 1, block);
            int commentLineIndex = prevBlank ? dropLine + 1 : dropLine + 2;
            // The lines are written back with the comment line passed along as the line to place.
            ReplaceScriptLines(allLines.ToArray(), commentLineIndex);
            // The saved selection covers the comment and command lines, which are then
            // highlighted.
            _savedSelStartLine = commentLineIndex; _savedSelEndLine = commentLineIndex + 1;
            HighlightCurrentLine(); MarkScriptDirty();
            if (_createdScriptPath != null)
            {
                // The script file is rewritten with a UTF-8 byte order mark; write errors are
                // ignored and the editor keeps the change.
                try { File.WriteAllText(_createdScriptPath, TxtScript.Text, new UTF8Encoding(true)); } catch { }
            }
            // Returns the index of the inserted command line so the next insert goes directly
            // below it.
            return commentLineIndex + 1;
        }

        /// <summary>
        /// Resolves the package Files folder by trying, in order, the created script's folder, the
        /// template path, and the output path joined with the package name. Null means none
        /// produced a match.
        /// </summary>
        private string? GetPackageFilesFolder()
        {
            // 1) explicit created script path
            if (!string.IsNullOrEmpty(_createdScriptPath))
            {
                var scriptDir = Path.GetDirectoryName(_createdScriptPath);
                if (!string.IsNullOrEmpty(scriptDir))
                {
                    var f = FindPsadtFilesFolder(scriptDir);
                    if (f != null)
                    {
                        return f;
                    }
                }
            }
            // 2) template path if selected
            var tplPath = TxtTemplatePath?.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(tplPath))
            {
                var f = FindPsadtFilesFolder(tplPath);
                if (f != null)
                {
                    return f;
                }
            }
            // 3) output path + package-named folder
            var outPath = TxtOutputPath?.Text?.Trim() ?? "";
            var pkgName = TxtPackageName?.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(outPath) && !string.IsNullOrEmpty(pkgName))
            {
                var candidate = Path.Combine(outPath, pkgName);
                if (Directory.Exists(candidate))
                {
                    // Under the package folder, every nested subfolder is tried in enumeration
                    // order before the package folder itself, and the first match wins.
                    foreach (var sub in Directory.GetDirectories(candidate, "*", SearchOption.AllDirectories))
                    {
                        var f = FindPsadtFilesFolder(sub);
                        if (f != null)
                        {
                            return f;
                        }
                    }
                    var g = FindPsadtFilesFolder(candidate);
                    if (g != null)
                    {
                        return g;
                    }
                    // An existing package folder with no match ends the search.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves the Files folder again on each call, so a path is judged against the current
        /// script, template and output boxes.
        /// </summary>
        private bool IsInsidePackageFilesFolder(string filePath)
        {
            // Without a Files folder no path counts as inside.
            var filesRoot = GetPackageFilesFolder();
            if (filesRoot == null)
            {
                return false;
            }
            // The separator is appended before the prefix test so that "C:\Pkg\Files2\a.exe" does
            // not match root "C:\Pkg\Files"; the folder itself matches through the equality test.
            return filePath.StartsWith(filesRoot.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || filePath.Equals(filesRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Common logic for drop handlers:
        /// 1) An .msi whose name matches a dropped .mst is skipped.
        /// 2) Items inside the package Files folder: supported script/installer types get an install line,
        ///    folders and other types are blocked and reported.
        /// 3) Folders outside: a folder remove command.
        /// 4) .lnk: a file remove command for desktop shortcuts, otherwise shortcut lines.
        /// 5) Supported script/installer types: file action dialog.
        /// 6) Any other file: a generic remove command.
        /// </summary>
        private int ProcessDroppedFiles(string[] files, int dropLine)
        {
            // The editor text is saved to the script file before processing. Later inserts use
            // the editor text as their base, so they start from the current edits.
            if (_createdScriptPath != null && TxtScript != null)
            {
                // Write errors are ignored; the editor still holds the text and processing goes
                // on.
                try
                {
                    File.WriteAllText(_createdScriptPath, TxtScript.Text, new UTF8Encoding(true));
                }
                catch { }
            }
            // Holds the base names of the dropped .mst files. For example, dropping "App.msi" with
            // "App.mst" skips the .msi, while the .mst is still processed as its own item.
            var selectedMsiBasenames = new HashSet<string>(
                files.Where(f => !string.IsNullOrEmpty(f) && Path.GetExtension(f).Equals(".mst", StringComparison.OrdinalIgnoreCase))
                     .Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);
            bool blockedInFileFolder = false;
            // Items are handled one at a time in drop order, and dropLine moves forward after each
            // insert so lines keep that order.
            foreach (var rawPath in files)
            {
                if (string.IsNullOrEmpty(rawPath))
                {
                    continue;
                }
                // if a MST transform was dropped, skip the MSI with the same name
                var ext = Path.GetExtension(rawPath);
                if (ext.Equals(".msi", StringComparison.OrdinalIgnoreCase))
                {
                    var base_ = Path.GetFileNameWithoutExtension(rawPath).ToLowerInvariant();
                    if (selectedMsiBasenames.Contains(base_))
                    {
                        continue;
                    }
                }
                // if installation file inside Files folder =>
                if (IsInsidePackageFilesFolder(rawPath))
                {
                    // A folder inside the Files folder is never inserted; it is only noted for the
                    // report after the loop.
                    if (Directory.Exists(rawPath) && !File.Exists(rawPath))
                    {
                        blockedInFileFolder = true;
                        continue;
                    }
                    // Only extensions in _scriptFileExts get an install line; other types are
                    // reported as blocked.
                    if (_scriptFileExts.Contains(Path.GetExtension(rawPath)))
                    {
                        // The dialog is told whether more than one item was dropped. A refusal
                        // with cancel-all stops the whole drop, skipping later items and the
                        // blocked-types report.
                        var inst = ConfirmAddInstallCommand(rawPath, files.Length > 1);
                        if (inst.add)
                        {
                            dropLine = InsertFilesInstallLine(rawPath, dropLine);
                        }
                        else if (inst.cancelAll)
                        {
                            return dropLine;
                        }
                    }
                    else
                    {
                        blockedInFileFolder = true;
                    }
                    // Items inside the Files folder never reach the outside-folder branches below.
                    continue;
                }
                // folders OUTSIDE of package Files folder
                if (Directory.Exists(rawPath) && !File.Exists(rawPath))
                {
                    // Folders outside the Files folder become a folder remove command, but only
                    // after confirmation.
                    var remFolder = ConfirmAddRemoveCommand(rawPath, files.Length > 1);
                    if (!remFolder.add)
                    {
                        // A refusal with cancel-all stops the whole drop. The remaining items are
                        // skipped, and so is the blocked-types dialog.
                        if (remFolder.cancelAll)
                        {
                            return dropLine;
                        }
                        continue;
                    }
                    // The remove lines go through InsertShortcutLines, so they get the same
                    // duplicate check, blank padding and save to disk.
                    var folderLines = BuildFolderRemoveLines(rawPath);
                    string commentLine = folderLines.comment;
                    string cmdLine = folderLines.cmd;
                    dropLine = InsertShortcutLines(commentLine, cmdLine, dropLine);
                    continue;
                }
                // files outside of the package Files folder
                string ext2 = Path.GetExtension(rawPath);
                // A dropped shortcut outside the Files folder is confirmed first and then becomes
                // either a file remove command or shortcut lines.
                if (ext2.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    var remFile = ConfirmAddRemoveCommand(rawPath, files.Length > 1);
                    if (!remFile.add)
                    {
                        if (remFile.cancelAll)
                        {
                            return dropLine;
                        }
                        continue;
                    }
                    string dirName = Path.GetDirectoryName(rawPath) ?? "";
                    string lnkName = Path.GetFileNameWithoutExtension(rawPath);
                    string fileName = Path.GetFileName(rawPath);
                    // The root is the parent of the common desktop. For example,
                    // "C:\Users\Public\Desktop" gives "C:\Users\Public", so any shortcut in that
                    // tree gets a file remove command.
                    string desktopRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                        .TrimEnd(Path.DirectorySeparatorChar)) ?? @"C:\Users\Public";
                    if (dirName.StartsWith(desktopRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        dirName.Equals(desktopRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        // desktop folder path
                        var fileLines = BuildFileRemoveLines(dirName, fileName);
                        string commentLine = fileLines.comment;
                        string cmdLine = fileLines.cmd;
                        dropLine = InsertShortcutLines(commentLine, cmdLine, dropLine);
                    }
                    else
                    {
                        // Shortcuts in any other folder get the same lines that TxtScript_LnkDrop
                        // inserts directly.
                        var shortcutLines = BuildShortcutLines(dirName, lnkName);
                        string commentLine = shortcutLines.comment;
                        string cmdLine = shortcutLines.cmd;
                        dropLine = InsertShortcutLines(commentLine, cmdLine, dropLine);
                    }
                    continue;
                }
                else if (_scriptFileExts.Contains(ext2))
                {
                    if (!IsInsidePackageFilesFolder(rawPath))
                    {
                        // The file action dialog does its own inserting and returns the next line
                        // together with the user's answer; Cancel stops the remaining items.
                        var (placed, answer) = ShowFileActionDialog(rawPath, dropLine, files.Length > 1);
                        dropLine = placed;
                        if (answer == FileActionResult.Cancel) return dropLine;
                        continue;
                    }
                    dropLine = InsertFilesInstallLine(rawPath, dropLine);
                    continue;
                }
                else
                {
                    // Any other file type becomes a generic remove command after confirmation; a
                    // refusal without cancel-all just moves on to the next item.
                    var rem = ConfirmAddRemoveCommand(rawPath, files.Length > 1);
                    if (rem.add)
                    {
                        dropLine = InsertGenericRemoveLine(rawPath, dropLine);
                    }
                    else
                    {
                        if (rem.cancelAll)
                        {
                            return dropLine;
                        }
                        continue;
                    }
                }
            }
            // The blocked-types notice appears once per drop, after all items, however many were
            // blocked.
            if (blockedInFileFolder)
            {
                var allowed = ".exe, .msi, .mst, .ps1, .bat, .cmd, .msp, .reg, .iss, .cer, .inf";
                ShowThemedInfoDialog("Not Allowed",
                    "Allowed types",
                    $"Only these file types can be added from the package Files folder:\n\n{allowed}\n\nFolders and any other file types are skipped.");
            }
            // Callers continue from this line, so repeated drops keep stacking below the last
            // insert.
            return dropLine;
        }
    }
}
