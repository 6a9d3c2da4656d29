/*
 * Turns file and folder paths into two-line removal snippets, and drives a line-oriented script
 * editor: keyboard, mouse, gutter, context menu, drag-over and search input on the script text
 * box. Selection is kept as whole line indexes in shared fields rather than read from the TextBox
 * selection. _savedSelStartLine and _savedSelEndLine hold the range, and _arrowAnchorLine and
 * _dragLine hold the fixed and moving ends of a Shift extension. The edit and navigation methods
 * here update those fields and then redraw through HighlightCurrentLine, which places bars on a
 * canvas over the text. Programmatic caret and text changes are wrapped in _flushingToScript set
 * true then reset in a finally. Search keeps a list of matching line indexes that is re-run after
 * each text change and redrawn on scroll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        // ════════════════════════════════════════════════════════
        //  Shared helpers
        // ════════════════════════════════════════════════════════

        private static (string comment, string cmd) BuildFileRemoveLines(string folder, string name)
        {
            // Local prefix test: trailing separators are trimmed from the prefix and the
            // comparison ignores case. Because of that trim, passing root + "\\" tests the same
            // prefix as root alone.
            static bool PathStartsWith(string path, string prefix) =>
                path.StartsWith(prefix.TrimEnd('\\', '/'), System.StringComparison.OrdinalIgnoreCase);

            // Trailing separators are removed so "C:\Data\" and "C:\Data" compare equal against
            // the roots below, which are trimmed the same way.
            string folderTrimmed = folder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            // ── Resolve well-known roots ──────────────────────
            string commonDesktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory).TrimEnd('\\', '/');
            // The Public root is taken as the parent of the common desktop folder; the literal is
            // used only when GetDirectoryName returns null.
            string publicRoot    = System.IO.Path.GetDirectoryName(commonDesktop) ?? @"C:\Users\Public";
            // ProgramData comes from the environment variable, with a literal default when it is
            // unset.
            string programData   = (System.Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData").TrimEnd('\\', '/');
            string commonPrograms  = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms).TrimEnd('\\', '/');
            string commonStartMenu = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu).TrimEnd('\\', '/');
            // The users root is the parent of the current user's profile folder, so profile paths
            // of any account under that root are recognised below.
            string usersRoot     = (System.IO.Path.GetDirectoryName(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/'))) ?? @"C:\Users";
            // Only the drive part is kept: GetPathRoot of the system folder gives e.g. "C:\",
            // trimmed to "C:". Its length later marks where the drive-relative path starts.
            string systemDriveRoot = (System.IO.Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System)) ?? "C:\\").TrimEnd('\\', '/');

            // ── Desktop fast-path: return 2-line block ────────
            if (folderTrimmed.Equals(commonDesktop, System.StringComparison.OrdinalIgnoreCase))
                return (
                    $"    # Remove Desktop file - {name}",
                    $"    Remove-ADTFile -Path \"$envPublic\\Desktop\\{name}\"");

            // ── Comment + Remove command per zone ─────────────
            string comment;
            string remove;

            // $envPublic  (C:\Users\Public)
            if (PathStartsWith(folderTrimmed, publicRoot + "\\") || folderTrimmed.Equals(publicRoot, System.StringComparison.OrdinalIgnoreCase))
            {
                // Order matters: on a standard Windows layout the Public folder lies under the
                // users root and the common desktop lies under Public, so each more specific zone
                // is tested first. Example: folder "C:\Users\Public\Documents" with name "a.txt"
                // gives rel "Documents" and path "$envPublic\Documents\a.txt". A folder equal to
                // the root gives "$envPublic\a.txt".
                string rel = folderTrimmed.Length > publicRoot.Length
                    ? folderTrimmed.Substring(publicRoot.Length).TrimStart('\\', '/')
                    : "";
                string fullPath = string.IsNullOrEmpty(rel)
                    ? $"$envPublic\\{name}"
                    : $"$envPublic\\{rel}\\{name}";
                comment = $"    # Remove file - {name}";
                remove = $"    Remove-ADTFileFromUserProfiles -Path \"{fullPath}\"";
            }
            // $envProgramData  (C:\ProgramData)
            // $envCommonPrograms (Start Menu\Programs)
            // $envCommonStartMenu (Start Menu)
            else if (PathStartsWith(folderTrimmed, programData)
                  || PathStartsWith(folderTrimmed, commonPrograms)
                  || PathStartsWith(folderTrimmed, commonStartMenu))
            {
                // The drive prefix is stripped: with systemDriveRoot "C:", folder
                // "C:\ProgramData\App" becomes "\ProgramData\App". A folder no longer than the
                // root falls back to "\" plus the whole folder.
                string rel      = folderTrimmed.Length > systemDriveRoot.Length
                    ? folderTrimmed.Substring(systemDriveRoot.Length)
                    : "\\" + folderTrimmed;
                // Example continued: name "setup.lnk" gives "\ProgramData\App\setup.lnk", emitted
                // as "$envSystemDrive\ProgramData\App\setup.lnk".
                string fullPath = rel.TrimEnd('\\') + "\\" + name;
                // Start Menu paths change only the comment wording; the command keeps the same
                // Remove-ADTFile form as ProgramData.
                string fileType = (PathStartsWith(folderTrimmed, commonPrograms)
                                || PathStartsWith(folderTrimmed, commonStartMenu))
                    ? "Start Menu file" : "file";
                comment = $"    # Remove {fileType} - {name}";
                remove = $"    Remove-ADTFile -Path \"$envSystemDrive{fullPath}\"";
            }
            // $envUserProfile  (C:\Users\{user})
            else if (PathStartsWith(folderTrimmed, usersRoot + "\\"))
            {
                // The first segment after the users root is the account name, and it is dropped so
                // the path becomes profile-relative. Example:
                // "C:\Users\someuser\AppData\Roaming\App" gives afterUsers
                // "someuser\AppData\Roaming\App" and rel "AppData\Roaming\App". A folder that is
                // just "C:\Users\someuser" gives rel "", and the path is the bare file name.
                string afterUsers = folderTrimmed.Substring(usersRoot.Length).TrimStart('\\', '/');
                int firstSep = afterUsers.IndexOf('\\');
                string rel   = firstSep >= 0 ? afterUsers.Substring(firstSep + 1) : "";
                // Example: rel "AppData\Roaming\App" with name "a.ini" yields
                // "AppData\Roaming\App\a.ini", passed to Remove-ADTFileFromUserProfiles with no
                // variable prefix.
                string fullPath = string.IsNullOrEmpty(rel) ? name : $"{rel.TrimEnd('\\')}\\{name}";
                comment = $"    # Remove User Profile file - {name}";
                remove = $"    Remove-ADTFileFromUserProfiles -Path \"{fullPath}\"";
            }
            // Plain local path
            else
            {
                // Outside the known roots the folder is kept, but its drive root becomes
                // $envSystemDrive. "D:\Tools" plus "a.txt" becomes "$envSystemDrive\Tools\a.txt",
                // because Substring(root.Length - 1) keeps the backslash after "D:". A relative
                // path has an empty root and is emitted unchanged.
                string fullPath = System.IO.Path.Combine(folder, name);
                string root     = System.IO.Path.GetPathRoot(fullPath) ?? "";
                string relDrive = root.Length > 0
                    ? $"$envSystemDrive{fullPath.Substring(root.Length - 1)}"
                    : fullPath;
                comment = $"    # Remove file - {name}";
                remove = $"    Remove-ADTFile -Path \"{relDrive}\"";
            }

            // Both strings carry four leading spaces, so the pair can be placed into an indented
            // script block as is.
            return (comment, remove);
        }

        /// <summary>
        /// Builds the two-line "Remove" block for an entire folder.
        /// Line 1 = comment, Line 2 = Remove-*Folder command.
        /// Mirrors <see cref="BuildFileRemoveLines"/> but omits the file name.
        /// </summary>
        private static (string comment, string cmd) BuildFolderRemoveLines(string folderPath)
        {
            // Same prefix test as in BuildFileRemoveLines: a trailing separator on the prefix is
            // ignored.
            static bool PathStartsWith(string path, string prefix) =>
                path.StartsWith(prefix.TrimEnd('\\', '/'), System.StringComparison.OrdinalIgnoreCase);

            // The last path segment names the folder in the comment and is the fallback target.
            // Trimming first keeps GetFileName from returning "" for a path that ends in a
            // separator.
            string folderName    = System.IO.Path.GetFileName(folderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            string folderTrimmed = folderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            // ── Resolve well-known roots ──────────────────────
            string commonDesktop   = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory).TrimEnd('\\', '/');
            string publicRoot      = System.IO.Path.GetDirectoryName(commonDesktop) ?? @"C:\Users\Public";
            string programData     = (System.Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData").TrimEnd('\\', '/');
            string commonPrograms  = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms).TrimEnd('\\', '/');
            string commonStartMenu = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu).TrimEnd('\\', '/');
            string usersRoot       = (System.IO.Path.GetDirectoryName(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/'))) ?? @"C:\Users";
            string systemDriveRoot = (System.IO.Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System)) ?? "C:\\").TrimEnd('\\', '/');

            // Unlike the file variant, the comment line is the same for every zone; only the
            // command differs.
            string comment = $"    # Remove folder - {folderName}";

            string remove;

            // $envPublic  (C:\Users\Public)
            if (folderTrimmed.Equals(commonDesktop, System.StringComparison.OrdinalIgnoreCase)
             || PathStartsWith(folderTrimmed, commonDesktop + "\\"))
            {
                // Only the common desktop and folders below it take this branch, and the path is
                // made relative to the Public root. Example: "C:\Users\Public\Desktop\Tools"
                // becomes "$envPublic\Desktop\Tools", removed with -Recurse.
                string rel = folderTrimmed.Length > publicRoot.Length
                    ? folderTrimmed.Substring(publicRoot.Length).TrimStart('\\', '/')
                    : folderName;
                remove = $"    Remove-ADTFileFromUserProfiles -Path \"$envPublic\\{rel}\" -Recurse";
            }
            // $envProgramData / Start Menu
            else if (PathStartsWith(folderTrimmed, programData)
                  || PathStartsWith(folderTrimmed, commonPrograms)
                  || PathStartsWith(folderTrimmed, commonStartMenu))
            {
                // The drive prefix is stripped as in the file variant: "C:\ProgramData\App"
                // becomes "\ProgramData\App". The command is Remove-ADTFolder on
                // "$envSystemDrive\ProgramData\App", without -Recurse.
                string rel = folderTrimmed.Length > systemDriveRoot.Length
                    ? folderTrimmed.Substring(systemDriveRoot.Length)
                    : "\\" + folderTrimmed;
                remove = $"    Remove-ADTFolder -Path \"$envSystemDrive{rel}\"";
            }
            // $envUserProfile  (C:\Users\{user})
            else if (PathStartsWith(folderTrimmed, usersRoot + "\\"))
            {
                // The account segment is dropped: "C:\Users\someuser\AppData\Local\App" yields rel
                // "AppData\Local\App". The bare profile folder "C:\Users\someuser" yields rel "",
                // so the target falls back to the folder name "someuser".
                string afterUsers = folderTrimmed.Substring(usersRoot.Length).TrimStart('\\', '/');
                int firstSep = afterUsers.IndexOf('\\');
                string rel = firstSep >= 0 ? afterUsers.Substring(firstSep + 1) : "";
                string fullTarget = string.IsNullOrEmpty(rel) ? folderName : rel;
                remove = $"    Remove-ADTFileFromUserProfiles -Path \"{fullTarget}\" -Recurse";
            }
            // Plain local path
            else
            {
                // Same drive swap as the file variant: "D:\Tools\Old" becomes
                // "$envSystemDrive\Tools\Old". A relative path has an empty root and is used
                // unchanged.
                string root     = System.IO.Path.GetPathRoot(folderTrimmed) ?? "";
                string relDrive = root.Length > 0
                    ? $"$envSystemDrive{folderTrimmed.Substring(root.Length - 1)}"
                    : folderTrimmed;
                remove = $"    Remove-ADTFolder -Path \"{relDrive}\"";
            }

            return (comment, remove);
        }

        // ════════════════════════════════════════════════════════
        //  Script line editing helpers
        // ════════════════════════════════════════════════════════

        private void ScriptMoveLines(int dir)
        {
            // dir is -1 for up and 1 for down; s and e are the first and last selected line
            // indexes in the split text.
            var (s, e, lines) = GetSelectionLines();
            // At the top or bottom edge there is no neighbour to swap with, so the method returns
            // before any text change or redraw.
            if (dir == -1 && s == 0) return;
            if (dir == 1  && e == lines.Length - 1) return;
            var list = lines.ToList();
            // The block moves by carrying its neighbour to the other side. Up example: lines
            // A,B,C,D with s=1, e=2 take A out and insert it at e=2, giving B,C,A,D. Down with the
            // same selection takes D out and inserts it at s=1, giving A,D,B,C.
            int swapWith = dir == -1 ? s - 1 : e + 1;
            string moved = list[swapWith];
            list.RemoveAt(swapWith);
            list.Insert(dir == -1 ? e : s, moved);
            // The selection follows the block: up gives 0..1 and down gives 2..3 in the example
            // above.
            int newStart = dir == -1 ? s - 1 : s + 1;
            int newEnd   = newStart + (e - s);
            ReplaceScriptLines(list.ToArray(), newStart);
            // The line count is read back from the editor after the replace, and the saved range
            // is clamped to it.
            int lc   = TxtScript.Text.Split('\n').Length;
            _savedSelStartLine = Math.Min(newStart, lc - 1);
            _savedSelEndLine   = Math.Min(newEnd,   lc - 1);
            // Clearing the Shift anchor and drag line makes the next Shift+arrow start a fresh
            // extension from the moved block.
            _arrowAnchorLine = -1; _dragLine = -1;
            HighlightCurrentLine();
        }

        /// <summary>
        /// add=true puts a hash before each non-blank selected line; add=false strips leading
        /// hashes. Blank and whitespace-only lines are left untouched either way.
        /// </summary>
        private void ScriptToggleComment(bool add)
        {
            var (s, e, lines) = GetSelectionLines();
            for (int i = s; i <= e; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                // Uncommenting removes every leading hash plus at most one following whitespace,
                // keeping the indentation: "    ## x" becomes "    x". Lines without a leading
                // hash are unchanged.
                if (add)
                {
                    // The leading whitespace stays in front of the hash so indentation survives. A
                    // body already starting with "#" gets one more hash with no space ("# x"
                    // becomes "## x"); any other body gets "# " ("x" becomes "# x").
                    var m    = System.Text.RegularExpressions.Regex.Match(lines[i], @"^(\s*)(.*)$");
                    var pre  = m.Groups[1].Value; var body = m.Groups[2].Value;
                    bool hasHash = body.StartsWith("#");
                    lines[i] = pre + (hasHash ? "#" + body : "# " + body);
                }
                else
                    lines[i] = System.Text.RegularExpressions.Regex.Replace(lines[i], @"^(\s*)#+\s?", "$1");
            }
            // The whole split array goes back starting at s. The saved range stays s..e because
            // commenting never adds or removes lines.
            ReplaceScriptLines(lines, s);
            int lc2 = TxtScript.Text.Split('\n').Length;
            _savedSelStartLine = Math.Min(s, lc2 - 1);
            _savedSelEndLine   = Math.Min(e, lc2 - 1);
            _arrowAnchorLine = -1; _dragLine = -1;
            HighlightCurrentLine();
        }

        // ── Insert Line (toolbar, Ctrl+I, context menu): blank line after the selection ──
        private void BtnScriptInsert_Click(object sender, RoutedEventArgs e)
        {
            // Returns if the editor control does not exist yet.
            if (TxtScript == null) return;
            ScriptInsertAtCursor("");
            // After the insert, _savedSelStartLine points at the new blank line, so that line is
            // scrolled into view.
            EnsureScriptLineVisible(_savedSelStartLine);
        }

        /// <summary>Inserts text as a new line after the first selected line.</summary>
        private void ScriptInsertAtCursor(string text)
        {
            // The undo snapshot is taken before anything changes, so a single undo removes the
            // inserted line.
            CaptureUndoState();
            var (s, _, lines) = GetSelectionLines();
            // charIdx ends just past line s's newline, which is the start of line s+1. Example:
            // lines "a","bb","c" with s=1 add 1+1, then 2+1, giving 5, the start of "c".
            int charIdx = 0;
            for (int i = 0; i <= s && i < lines.Length; i++)
            { charIdx += lines[i].Length; if (i < lines.Length - 1) charIdx++; }
            // The inserted text always ends in one newline so it forms a whole line; text already
            // ending in "\n" is not doubled.
            string toInsert = text.EndsWith("\n") ? text : text + "\n";
            // On the last line there is no "\n" after line s, so the break goes before the text
            // instead.
            if (s >= lines.Length - 1) toInsert = "\n" + toInsert.Substring(0, toInsert.Length - 1);
            // The flag is true only during the programmatic text and caret change, and the finally
            // resets it even if setting the text throws.
            _flushingToScript = true;
            try
            {
                // Editing is enabled only for this replace; the editor is set back to read-only
                // right after.
                TxtScript.IsReadOnly = false;
                // Last-line example: with "a","bb","c" and s=2, charIdx is 6 (the text length) and
                // "x\n" has become "\nx", giving "a\nbb\nc\nx".
                TxtScript.Text = TxtScript.Text.Insert(charIdx, toInsert);
                int newLineIdx = s + 1;
                var newLines = TxtScript.Text.Split('\n');
                int newCaret = 0;
                // The caret goes to the start of line s+1 by summing each earlier line's length
                // plus its newline.
                for (int i = 0; i < newLineIdx && i < newLines.Length; i++) newCaret += newLines[i].Length + 1;
                TxtScript.CaretIndex = Math.Min(newCaret, TxtScript.Text.Length);
                TxtScript.IsReadOnly = true;
            }
            finally { _flushingToScript = false; }
            // The new line becomes the single selected line, clamped to the new line count.
            int newCmdLine = s + 1;
            int lc3 = TxtScript.Text.Split('\n').Length;
            _savedSelStartLine = Math.Min(newCmdLine, lc3 - 1);
            _savedSelEndLine = _savedSelStartLine;
            _arrowAnchorLine = -1; _dragLine = -1;
            MarkScriptDirty();
            UpdateLineNumbers();
            TrySelectCommandFromCurrentLine();
            HighlightCurrentLine();
        }

        // ════════════════════════════════════════════════════════
        //  Script editor events
        // ════════════════════════════════════════════════════════

        private void TxtScript_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A mouse press ends any Shift-extended selection.
            _arrowAnchorLine = -1;
            _isDragging   = false;   // don't start a real drag yet
            _dragPending  = false;   // don't arm it yet
            if (TxtScript != null && !string.IsNullOrEmpty(TxtScript.Text))
            {
                Point pos = e.GetPosition(TxtScript);
                // Layout is forced up to date so the point-to-line lookup uses current line
                // positions after recent edits.
                TxtScript.UpdateLayout();
                int hitLine = LineIndexFromPoint(pos);
                // The press only arms a possible drag from the hit line; the drag flags are reset
                // just above so a previous gesture cannot carry over.
                BeginDragPending(pos, hitLine);
                _dragLine        = -1;
                _savedSelStartLine = hitLine;
                _savedSelEndLine   = hitLine;
                // The caret snaps to the start of the clicked line, and the selection becomes that
                // single line, whatever column was clicked.
                int charIdx = TxtScript.GetCharacterIndexFromLineIndex(hitLine);
                _flushingToScript = true;
                try { TxtScript.CaretIndex = charIdx; }
                finally { _flushingToScript = false; }
                HighlightCurrentLine();
            }
            // Queued at Input priority so the cursor position readout updates after the TextBox
            // has processed the same press. It runs even when the editor is empty.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (TxtScript == null) return;
                UpdateCursorPos();
            }));
        }

        // ════════════════════════════════════════════════════════
        //  File drop over the script area
        // ════════════════════════════════════════════════════════

        private void Page_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are considered; other data keeps the normal drag behaviour.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (TxtScript == null || ScriptScrollViewer == null) return;
            // The pointer is measured in ScriptScrollViewer coordinates. The copy cursor therefore
            // shows only over the script area, even though this handler sits on the page.
            Point posInSv = e.GetPosition(ScriptScrollViewer);
            if (posInSv.X >= 0 && posInSv.Y >= 0 &&
                posInSv.X <= ScriptScrollViewer.ActualWidth &&
                posInSv.Y <= ScriptScrollViewer.ActualHeight)
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Accepts any file drop with no bounds check, because the scroll viewer receives this
        /// preview event only while the drag is over it or its content.
        /// </summary>
        private void ScriptScrollViewer_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        // ── Script pane right-click context menu ──────────────
        private void ScriptScrollViewer_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Builds a menu item whose header is a three-column grid: a fixed-width glyph, a
            // stretching label and the shortcut text. The automation name is set to the label
            // because the header itself is not a string.
            MenuItem MakeContextItem(string header, string glyph, string shortcut,
                                     Action action, bool isEnabled)
            {
                var item     = new MenuItem();
                AutomationProperties.SetName(item, header);
                var iconTxt  = new TextBlock { Text = glyph, FontSize = 12, Width = 20,
                                               Foreground = (Brush)FindResource("TextColor3"),
                                               VerticalAlignment = VerticalAlignment.Center };
                var labelTxt = new TextBlock { Text = header, Margin = new Thickness(0, 0, 20, 0),
                                               VerticalAlignment = VerticalAlignment.Center };
                var shortTxt = new TextBlock { Text = shortcut, Foreground = (Brush)FindResource("TextColor3"),
                                               FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(iconTxt,  0); Grid.SetColumn(labelTxt, 1); Grid.SetColumn(shortTxt, 2);
                grid.Children.Add(iconTxt); grid.Children.Add(labelTxt); grid.Children.Add(shortTxt);
                item.Header    = grid;
                item.IsEnabled = isEnabled;
                // An item built with a null action gets no click handler.
                if (action != null) item.Click += (_, _) => action();
                return item;
            }

            Separator MakeSep() => new Separator { Margin = new Thickness(0, 2, 0, 2) };

            var (startIdx, endIdx, _) = GetSelectionLines();
            // A multi-line selection is kept only when it spans more than one line and the TextBox
            // still has selected text. Otherwise the right-click moves the caret to the start of
            // the clicked line.
            bool hasSelection  = endIdx > startIdx && TxtScript.SelectionLength > 0;
            if (!hasSelection)
            {
                Point pos = e.GetPosition(TxtScript);
                int   l   = LineIndexFromPoint(pos);
                TxtScript.CaretIndex = TxtScript.GetCharacterIndexFromLineIndex(l);
            }
            TxtScript.Focus();
            // A saved range that does not span more than one line collapses to the caret line, so
            // the menu commands act on the line just clicked.
            if (_savedSelStartLine < 0 || _savedSelEndLine <= _savedSelStartLine)
            { int ln = GetCaretLine(); _savedSelStartLine = ln; _savedSelEndLine = ln; }
            UpdateCursorPos(); HighlightCurrentLine();

            var ctxMenu = new ContextMenu();
            if (TryFindResource("TxtBoxContextMenuStyle") is Style ctxStyle)
                ctxMenu.Style = ctxStyle;
            var itemStyle = TryFindResource("TxtBoxMenuItemStyle") as Style;
            bool hasText  = !string.IsNullOrEmpty(TxtScript?.Text);
            // Paste is enabled for clipboard text or for files on the clipboard.
            bool clipText = !string.IsNullOrEmpty(ClipboardGetTextSafe());
            var allFiles  = GetAllFilesFromClipboard();
            bool canPaste = clipText || allFiles.Count > 0;

            ctxMenu.Items.Add(MakeContextItem("Delete",    "🗑",  "Del",    () => ScriptDeleteLines(),           hasText));
            ctxMenu.Items.Add(MakeSep());
            ctxMenu.Items.Add(MakeContextItem("Cut",       "✂",  "Ctrl+X", () => ScriptCutLines(),             hasText));
            ctxMenu.Items.Add(MakeContextItem("Copy",      "📋", "Ctrl+C", () => ScriptCopyLines(),            hasText));
            ctxMenu.Items.Add(MakeContextItem("Paste",     "📄", "Ctrl+V", () => ScriptPaste(),                canPaste));
            ctxMenu.Items.Add(MakeSep());
            ctxMenu.Items.Add(MakeContextItem("Move Up",   "⬆",  "Alt+↑",  () => ScriptMoveLines(-1),          hasText));
            ctxMenu.Items.Add(MakeContextItem("Move Down", "⬇",  "Alt+↓",  () => ScriptMoveLines(1),           hasText));
            ctxMenu.Items.Add(MakeSep());
            // Comment = Ctrl+K; Uncomment = Ctrl+U
            ctxMenu.Items.Add(MakeContextItem("Comment",   "#",  "Ctrl+K", () => ScriptToggleComment(true),    hasText));
            ctxMenu.Items.Add(MakeContextItem("Uncomment", "○",  "Ctrl+U", () => ScriptToggleComment(false),   hasText));
            ctxMenu.Items.Add(MakeSep());
            // Insert Line = Ctrl+I
            ctxMenu.Items.Add(MakeContextItem("Insert Line","＋","Ctrl+I", () => BtnScriptInsert_Click(sender, e), hasText));

            // The menu opens at the pointer, and the event is marked handled so no other context
            // menu opens for this click.
            ctxMenu.PlacementTarget = (System.Windows.UIElement)sender;
            ctxMenu.Placement       = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ctxMenu.IsOpen          = true;
            e.Handled = true;
        }

        private void TxtScript_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool alt  = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool hasText = !string.IsNullOrEmpty(TxtScript?.Text);
            // The clipboard is read on every key press so the Ctrl+V case below knows whether
            // there is anything to paste.
            bool clipHas = !string.IsNullOrEmpty(ClipboardGetTextSafe()) || GetAllFilesFromClipboard().Count > 0;

            // ── Alt+↑/↓ → Move Up / Move Down line ──────────────
            if (alt && hasText)
            {
                // With Alt held, WPF reports the key as Key.System and puts the real key in
                // SystemKey.
                Key k = e.Key == Key.System ? e.SystemKey : e.Key;
                if (k == Key.Up)   { ScriptMoveLines(-1); e.Handled = true; return; }
                if (k == Key.Down) { ScriptMoveLines( 1); e.Handled = true; return; }
            }

            // ── Up/Down keys — move cursor/selection by line ──
            // Guard: skip when no text so WPF treats them as normal text-scroll
            // Shift = extend selection  |  plain = snap to exact line
            if (!ctrl && !alt && hasText &&
                (e.Key == Key.Up || e.Key == Key.Down))
            {
                // Targets are clamped to 0..lc-1, so Up on the first line and Down on the last
                // stay put.
                int   lc     = TxtScript.Text.Split('\n').Length;
                bool  goDown = e.Key == Key.Down;

                if (shift)
                {
                    // Shift+↑/↓ — extend selection
                    if (_arrowAnchorLine < 0)
                    {
                        // The anchor is fixed on the first Shift+arrow, and the moving end starts
                        // there. Example: anchor 3, then two Shift+Down presses move _dragLine to
                        // 4 then 5 and select 3..5. A Shift+Up then shrinks the selection to 3..4.
                        _arrowAnchorLine = _savedSelStartLine >= 0 ? _savedSelStartLine : GetCaretLine();
                        _dragLine = _arrowAnchorLine;
                    }
                    _dragLine = goDown
                        ? Math.Min(lc - 1, _dragLine + 1)
                        : Math.Max(0,      _dragLine - 1);
                    SelectScriptLines(_arrowAnchorLine, _dragLine);
                }
                else
                {
                    // Plain ↑/↓ — snap to exact line boundary (no partial-line jitter)
                    int curLine = _savedSelStartLine >= 0 ? _savedSelStartLine : GetCaretLine();
                    // Plain arrows move from the first saved line and collapse the selection to
                    // one line.
                    int target  = goDown ? Math.Min(lc - 1, curLine + 1) : Math.Max(0, curLine - 1);
                    _arrowAnchorLine = -1; _dragLine = -1;
                    SelectScriptLines(target, target);
                }
                e.Handled = true; return;
            }

            // ── Home/End / Page keys — move cursor by line boundaries ──
            // Handled without WPF pixel-scroll — snaps cleanly to line edges
            if (!alt && hasText &&
                (e.Key == Key.Home  || e.Key == Key.End   ||
                 e.Key == Key.PageUp || e.Key == Key.PageDown))
            {
                // Ctrl and Shift variants of these keys are caught here too; only Alt lets them
                // fall through.
                string[] lines   = TxtScript.Text.Split('\n');
                int      lc      = lines.Length;

                // Resolve the logical cursor line — prefer saved anchor over WPF caret
                int curLine = _savedSelStartLine >= 0
                    ? _savedSelStartLine
                    : GetCaretLine();
                // The clamp guards against a saved line left over from longer text.
                curLine = Math.Max(0, Math.Min(curLine, lc - 1));

                if (e.Key == Key.Home || e.Key == Key.End)
                {
                    if (ctrl)
                    {
                        // Ctrl+Home / Ctrl+End → jump to very first / very last line
                        int target = e.Key == Key.Home ? 0 : lc - 1;
                        _arrowAnchorLine = -1; _dragLine = -1;
                        SelectScriptLines(target, target);
                        EnsureScriptLineVisible(target);
                    }
                    else
                    {
                        // Plain Home / End → stay on same line, move caret to line edge
                        int charBase = 0;
                        // A line's start offset is the sum of the earlier line lengths plus one
                        // newline each. Example: lines "ab","cde" with curLine 1 give charBase 3,
                        // so Home puts the caret at 3 and End at 6.
                        for (int i = 0; i < curLine && i < lc; i++)
                            charBase += lines[i].Length + 1;
                        int target = e.Key == Key.Home
                            ? charBase
                            : charBase + (curLine < lc ? lines[curLine].Length : 0);
                        _flushingToScript = true;
                        try
                        {
                            TxtScript.CaretIndex    = Math.Min(target, TxtScript.Text.Length);
                            TxtScript.SelectionLength = 0;
                        }
                        finally { _flushingToScript = false; }
                        _savedSelStartLine = curLine;
                        _savedSelEndLine   = curLine;
                        _arrowAnchorLine   = -1; _dragLine = -1;
                        UpdateCursorPos();
                        HighlightCurrentLine();
                        EnsureScriptLineVisible(curLine);
                    }
                }
                else
                {
                    int    pageLines = ScriptPageLines();
                    int    target  = e.Key == Key.PageUp
                        ? Math.Max(0, curLine - pageLines)
                        : Math.Min(lc - 1, curLine + pageLines);

                    if (shift)
                    {
                        // Shift+Page → extend line-by-line selection
                        if (_arrowAnchorLine < 0)
                        {
                            _arrowAnchorLine = _savedSelStartLine >= 0 ? _savedSelStartLine : GetCaretLine();
                            _dragLine = _arrowAnchorLine;
                        }
                        _dragLine = target;
                        SelectScriptLines(_arrowAnchorLine, _dragLine);
                    }
                    else
                    {
                        _arrowAnchorLine = -1; _dragLine = -1;
                        SelectScriptLines(target, target);
                    }
                    EnsureScriptLineVisible(target);
                }
                e.Handled = true; return;
            }

            // Any key without Shift ends the Shift-extended selection anchor.
            if (!shift)           { _arrowAnchorLine = -1; _dragLine = -1; }

            // Each shortcut is consumed only when its condition holds, so Ctrl+V with nothing to
            // paste reaches the TextBox. Ctrl+Shift+Z is not taken as undo, and Delete with Ctrl
            // or Alt is left to default handling.
            switch (e.Key)
            {
                case Key.Delete:                   if (!ctrl && !alt && hasText)   { ScriptDeleteLines();              e.Handled = true; } break;
                case Key.X:                        if (ctrl  && hasText)           { ScriptCutLines();                 e.Handled = true; } break;
                case Key.C:                        if (ctrl  && hasText)           { ScriptCopyLines();                e.Handled = true; } break;
                case Key.V:                        if (ctrl  && clipHas)           { ScriptPaste();                    e.Handled = true; } break;
                case Key.Z:                        if (ctrl  && !shift)            { BtnUndo_Click(sender, e);         e.Handled = true; } break;
                case Key.Y:                        if (ctrl)                       { BtnRedo_Click(sender, e);         e.Handled = true; } break;
                case Key.K:                        if (ctrl  && hasText)           { ScriptToggleComment(true);        e.Handled = true; } break;
                case Key.U:                        if (ctrl  && hasText)           { ScriptToggleComment(false);       e.Handled = true; } break;
                case Key.I:                        if (ctrl  && hasText)           { BtnScriptInsert_Click(sender, e); e.Handled = true; } break;
            }
        }

        private void TxtLineNumbers_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (TxtLineNumbers == null || TxtScript == null) return;
            // The gutter y plus the editor's vertical offset gives a y in text coordinates,
            // comparable with each line's rectangle.
            Point pos = e.GetPosition(TxtLineNumbers);
            // Account for vertical scroll of the script editor
            double yInText = pos.Y + (ScriptScrollViewer?.VerticalOffset ?? 0);
            // Find the line index whose rect spans yInText
            int lineIdx = 0;
            int total   = TxtScript.LineCount;
            if (total <= 0) return;
            for (int i = 0; i < total; i++)
            {
                try
                {
                    int   ci   = TxtScript.GetCharacterIndexFromLineIndex(i);
                    Rect  rect = TxtScript.GetRectFromCharacterIndex(ci);
                    // Lines without a usable rectangle are skipped, and an exception for one line
                    // is swallowed so the scan continues.
                    if (rect == Rect.Empty || double.IsNaN(rect.Top)) continue;
                    double top    = rect.Top;
                    // A zero-height rectangle is treated as 16 units tall.
                    double bottom = top + (rect.Height > 0 ? rect.Height : 16);
                    if (yInText >= top && yInText < bottom) { lineIdx = i; break; }
                    if (yInText < top)  { lineIdx = Math.Max(0, i - 1); break; }
                    lineIdx = i;
                }
                catch { }
            }
            lineIdx = Math.Max(0, Math.Min(lineIdx, total - 1));

            // Single-line selection — replaces any existing selection (no addition)
            _arrowAnchorLine = -1; _dragLine = -1;
            // A gutter click replaces any existing selection with the single clicked line.
            _savedSelStartLine = lineIdx; _savedSelEndLine = lineIdx;
            int charIdx = TxtScript.GetCharacterIndexFromLineIndex(lineIdx);
            _flushingToScript = true;
            try { TxtScript.CaretIndex = charIdx; }
            finally { _flushingToScript = false; }
            TxtScript.Focus();
            UpdateCursorPos(); HighlightCurrentLine();
            // Auto-select the command on this line
            TrySelectCommandFromCurrentLine();
        }

        // ════════════════════════════════════════════════════════
        //  Selection highlight
        //    Single line = LineHighlightRect bar
        //    Several lines = green bar on every selected line
        // ════════════════════════════════════════════════════════

        private void HighlightCurrentLine()
        {
            if (TxtScript == null || LineHighlightRect == null || LineHighlightCanvas == null) return;
            try
            {
                // Determine selection range
                int selStart = _savedSelStartLine >= 0 ? _savedSelStartLine : GetCaretLine();
                // An unset end falls back to the start, and a reversed range is swapped so drawing
                // runs top-down.
                int selEnd   = _savedSelEndLine   >= 0 ? _savedSelEndLine   : selStart;
                if (selStart > selEnd) { int t = selEnd; selEnd = selStart; selStart = t; }
                // Both ends are clamped to the TextBox's LineCount, so a saved line beyond the
                // text highlights the last line.
                selStart = Math.Max(0, Math.Min(selStart, TxtScript.LineCount - 1));
                selEnd   = Math.Max(0, Math.Min(selEnd,   TxtScript.LineCount - 1));
                // Old bars tagged "multi" are removed on every call before drawing, so repeated
                // calls do not pile up shapes. Bars tagged "search" are left alone.
                bool multiSel = selEnd > selStart;   // true when more than one line is selected

                // Remove all dynamic "multi" rects
                foreach (var r in LineHighlightCanvas.Children
                    .OfType<Rectangle>()
                    .Where(r => r.Tag is string tag && tag == "multi")
                    .ToList())
                    LineHighlightCanvas.Children.Remove(r);

                // Hide the single-line bar until it is placed again below
                LineHighlightRect.Visibility = Visibility.Collapsed;

                if (multiSel)
                {
                    LineHighlightRect.Visibility = Visibility.Collapsed;

                    // Draw dark green for every line including start and end
                    for (int line = selStart; line <= selEnd; line++)
                    {
                        // Each line's rectangle is taken from its first character and mapped into
                        // canvas coordinates, so the bars follow scrolling. Lines with no
                        // rectangle are skipped.
                        int   ci   = TxtScript.GetCharacterIndexFromLineIndex(line);
                        Rect  rect = TxtScript.GetRectFromCharacterIndex(ci);
                        if (rect == Rect.Empty || double.IsNaN(rect.Top)) continue;
                        Point pos  = TxtScript.TranslatePoint(new Point(0, rect.Top), LineHighlightCanvas);
                        double h   = rect.Height > 0 ? rect.Height : 16;

                        // The bar is 20000 wide so it reaches across the canvas at any width, and
                        // it is not hit-testable so clicks pass through to the editor.
                        var bar = new Rectangle
                        {
                            Fill                 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5500CC55")),
                            Height               = h,
                            Width                = 20000,
                            Tag                  = "multi",
                            IsHitTestVisible     = false
                        };
                        Canvas.SetLeft(bar, 0);
                        Canvas.SetTop(bar, pos.Y);
                        LineHighlightCanvas.Children.Add(bar);
                    }

                    // Recording the highlighted line lets the scroll handler know there is a
                    // highlight to redraw.
                    _currentHighlightLine = selStart;
                }
                else
                {
                    // Single line
                    int   ci   = TxtScript.GetCharacterIndexFromLineIndex(selStart);
                    // In the single-line case the one static bar is moved and resized instead of
                    // new shapes being created.
                    Rect  rect = TxtScript.GetRectFromCharacterIndex(ci);
                    if (rect == Rect.Empty || double.IsNaN(rect.Top))
                        { LineHighlightRect.Visibility = Visibility.Collapsed; return; }

                    Point pos2 = TxtScript.TranslatePoint(new Point(0, rect.Top), LineHighlightCanvas);
                    double h2  = rect.Height > 0 ? rect.Height : 16;

                    Canvas.SetTop(LineHighlightRect, pos2.Y);
                    LineHighlightRect.Height     = h2;
                    LineHighlightRect.Visibility = Visibility.Visible;
                    _currentHighlightLine = selStart;
                }
            }
            catch { LineHighlightRect.Visibility = Visibility.Collapsed; }
        }

        // ════════════════════════════════════════════════════════
        //  Helpers
        // ════════════════════════════════════════════════════════

        private static System.Windows.Controls.ScrollViewer? FindScrollViewer(DependencyObject d)
        {
            // Depth-first search: each child is checked before its own subtree, so a match deep
            // inside an earlier child wins over a later sibling. d itself is not checked, and null
            // is returned when nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                if (child is System.Windows.Controls.ScrollViewer sv) return sv;
                var found = FindScrollViewer(child);
                if (found != null) return found;
            }
            return null;
        }

        // ── Script text changed → refresh line numbers ────────
        private void TxtScript_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLineNumbers();
            // The search is re-run without resetting the index, so the match list follows edits
            // without the view jumping.
            if (!string.IsNullOrEmpty(_lastSearchTerm)) RunSearch(_lastSearchTerm, false);
        }

        // ── Search: lines holding the term, highlighted on the canvas ──
        private void RunSearch(string term, bool resetIndex)
        {
            // A null term is treated as empty, which clears the matches and the search bars.
            _lastSearchTerm = term ?? "";
            _searchMatches.Clear();
            if (TxtScript != null && _lastSearchTerm.Length > 0)
            {
                var lines = TxtScript.Text.Split('\n');
                // Matching is per line and case-insensitive; a line with several hits is listed
                // once.
                for (int i = 0; i < lines.Length; i++)
                    if (lines[i].Contains(_lastSearchTerm, StringComparison.OrdinalIgnoreCase))
                        _searchMatches.Add(i);
            }
            // A new search starts at the first match; a refresh after an edit keeps the current
            // one, clamped to the new match count.
            if (_searchMatches.Count == 0) _searchIndex = -1;
            else if (resetIndex || _searchIndex < 0) _searchIndex = 0;
            else _searchIndex = Math.Min(_searchIndex, _searchMatches.Count - 1);
            ApplySearchHighlights(_lastSearchTerm);
            // Only a new search moves the view; a refresh after an edit just redraws the bars.
            // Example: index 4 of 5 matches becomes 2 when 3 matches remain.
            if (resetIndex && _searchIndex >= 0) ShowSearchMatch();
        }

        // Brings the current match's line into view and marks it as the selected line.
        private void ShowSearchMatch()
        {
            // The caller must ensure _searchIndex is in range; both callers here reach this only
            // with at least one match.
            _savedSelStartLine = _savedSelEndLine = _searchMatches[_searchIndex];
            EnsureScriptLineVisible(_searchMatches[_searchIndex]);
            HighlightCurrentLine();
        }

        // ── Script search box: typing searches; Enter goes to the next match, asking at the end ──
        private void TxtScriptSearch_TextChanged(object sender, TextChangedEventArgs e) => RunSearch(TxtScriptSearch.Text.Trim(), true);

        private void TxtScriptSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter with no matches is left unhandled.
            if (e.Key != Key.Enter || _searchMatches.Count == 0) return;
            e.Handled = true;
            // At the last match the wrap dialog decides, and declining keeps the current match.
            // Example: with 3 matches at index 2, accepting sets (2+1)%3 = 0.
            if (_searchIndex + 1 >= _searchMatches.Count &&
                !ShowSearchWrapDialog("Search completed. Do you want to search again?")) return;
            _searchIndex = (_searchIndex + 1) % _searchMatches.Count;
            ShowSearchMatch();
        }

        private void ApplySearchHighlights(string term)
        {
            if (TxtScript == null || LineHighlightCanvas == null) return;
            // Only bars tagged "search" are removed, so the selection bars and the static bar stay
            // in place.
            foreach (var r in LineHighlightCanvas.Children.OfType<Rectangle>()
                         .Where(r => r.Tag is string tag && tag == "search").ToList())
                LineHighlightCanvas.Children.Remove(r);
            if (string.IsNullOrEmpty(term)) return;
            try
            {
                foreach (int line in _searchMatches)
                {
                    // Match indexes at or beyond the TextBox's LineCount are skipped rather than
                    // measured.
                    if (line >= TxtScript.LineCount) continue;
                    Rect rect = TxtScript.GetRectFromCharacterIndex(TxtScript.GetCharacterIndexFromLineIndex(line));
                    if (rect == Rect.Empty || double.IsNaN(rect.Top)) continue;
                    Point pos = TxtScript.TranslatePoint(new Point(0, rect.Top), LineHighlightCanvas);
                    var bar = new Rectangle
                    {
                        Fill             = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#44FFC83D")),
                        Height           = rect.Height > 0 ? rect.Height : 16,
                        Width            = 20000,
                        Tag              = "search",
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(bar, 0);
                    Canvas.SetTop(bar, pos.Y);
                    LineHighlightCanvas.Children.Add(bar);
                }
            }
            catch { /* layout not ready: the next scroll redraws */ }
        }

        // ── Sync line-number panel scroll with editor ─────────
        private void ScriptScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The gutter scroll follows the editor. The canvas bars were placed for the old
            // offset, so both highlight layers are redrawn.
            if (LineNumScroll != null)
                LineNumScroll.ScrollToVerticalOffset(e.VerticalOffset);
            // Redraw highlights at new scroll position
            if (_currentHighlightLine >= 0) HighlightCurrentLine();
            if (_searchMatches.Count > 0 && !string.IsNullOrEmpty(_lastSearchTerm))
                ApplySearchHighlights(_lastSearchTerm);
        }
    }
}
