/*
 * Handles mouse and wheel input in the script panel, keeps the line-number and cursor readouts
 * current, shows timed status messages, and builds the modal dialogs used during package creation.
 * A left press arms a possible drag through BeginDragPending. PreviewMouseMove turns it into a
 * real drag only once the pointer leaves a dead zone, and PreviewMouseLeftButtonUp either drops
 * the lines or treats the gesture as a click or shift-click. The drag state is held in the _drag*
 * fields and reset to -1 after every drop. The _savedSelStartLine and _savedSelEndLine range is
 * shared with HighlightCurrentLine, which draws the selected lines. Most dialogs are built with
 * BuildNewDialog, BuildNewDialogShell and the Nd* row helpers, while the locked-script dialog uses
 * the MakeDialog* helpers at the end, and every dialog blocks in ShowDialog until it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SwiftPack.Models;
using Path = System.IO.Path;

namespace SwiftPack.Views
{
    // Script, package creation, dialogs, mouse events.
    // Declared inside the same namespace as the main CreatePackagePage.cs partial class.
    public partial class CreatePackagePage : System.Windows.Controls.Page
    {
        // ======================================================================
        // SCRIPT PANEL — MOUSE EVENT HANDLERS
        // ======================================================================

        // ScriptScrollViewer.PreviewMouseLeftButtonDown.
        // Fires first for any click anywhere in the script panel (line numbers, canvas,
        // scrollbar, or the TextBox itself). We use it only to force a layout pass so
        // that GetRectFromCharacterIndex gives accurate pixel data in our click handler.
        private void ScriptScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ensure layout is current before we do any pixel mapping
            TxtScript?.UpdateLayout();
        }

        /// <summary>
        /// Acts only while the left button is held. Before a drag begins it waits for an armed
        /// press to pass the dead zone. Once dragging, every move recomputes the drop line and
        /// repositions the indicator, and the move is marked handled so it does not go on to the
        /// TextBox as an ordinary selection drag.
        /// </summary>
        private void TxtScript_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (TxtScript == null || string.IsNullOrEmpty(TxtScript.Text)) return;

            Point ptInScript = e.GetPosition(TxtScript);

            if (!_isDragging)
            {
                // With no armed press from BeginDragPending, moving with the button down does
                // nothing here.
                if (!_dragPending) return;

                // A generous dead zone of 12px horizontal and 12px vertical absorbs the natural
                // hand tremor from a normal single-click without triggering a drag.
                var delta = ptInScript - _dragStartPoint;
                // A drag starts when either axis reaches 12px. For example, a move of 5px right
                // and 10px down returns, while 13px right starts the drag whatever the vertical
                // distance.
                if (Math.Abs(delta.Y) < 12 && Math.Abs(delta.X) < 12) return;

                _isDragging = true;
                // Capturing the mouse keeps move and button-up events arriving at the TextBox even
                // when the pointer leaves it mid-drag.
                TxtScript.CaptureMouse();
                TxtScript.Cursor = Cursors.Hand;
                ShowDragIndicator();
                // For a multi-line source, the block is copied into the saved selection so the
                // whole dragged range stays highlighted for the rest of the drag.
                if (_dragSourceEnd > _dragSourceStart)
                {
                    _savedSelStartLine = _dragSourceStart;
                    _savedSelEndLine   = _dragSourceEnd;
                    HighlightCurrentLine();
                }
            }

            // The drop line is the line under the pointer, and the block is inserted before it.
            _dragTargetLine = GetLineFromPoint(ptInScript);
            UpdateDragIndicator(_dragTargetLine);
            e.Handled = true;
        }
        /// <summary>
        /// Ends either a drag, by dropping the source block at the last target line, or a click, by
        /// selecting the clicked line or the lines a shift-click selection spans.
        /// </summary>
        private void TxtScript_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                TxtScript?.ReleaseMouseCapture();
                TxtScript.Cursor = Cursors.Arrow;
                HideDragIndicator();
                _isDragging  = false;
                _dragPending = false;
                int  srcStart = _dragSourceStart;
                int  srcEnd   = _dragSourceEnd;
                int  target   = _dragTargetLine;
                // The drag fields are reset to -1 before the move runs, so the next press starts
                // from a clean state whatever DragDropMoveLines does.
                _dragSourceStart = _dragSourceEnd = _dragTargetLine = -1;

                if (target >= 0 && (target < srcStart || target > srcEnd + 1))
                    DragDropMoveLines(srcStart, srcEnd, target);   // re-selects moved block itself
                e.Handled = true;
                return;
            }

            // ── Click or ShiftClick ───────────────────────────────────────────
            bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            _dragPending = false;

            // Empty text has no line to select, so the click only clears the pending drag.
            if (TxtScript == null || string.IsNullOrEmpty(TxtScript.Text)) return;

            if (isShift && TxtScript.SelectionLength > 0)
            {
                // Shift-click extended the text selection — highlight every line it spans
                int selStartLine = TxtScript.GetLineIndexFromCharacterIndex(TxtScript.SelectionStart);
                // The end index is the character just past the selection. If the selection ends
                // right after a newline, that index already belongs to the following line, so that
                // line is highlighted too.
                int selEndLine   = TxtScript.GetLineIndexFromCharacterIndex(TxtScript.SelectionStart + TxtScript.SelectionLength);
                // Min and Max order the two line indexes, whichever direction the selection was
                // made in.
                _savedSelStartLine = Math.Min(selStartLine, selEndLine);
                _savedSelEndLine   = Math.Max(selStartLine, selEndLine);
                HighlightCurrentLine();
                return;
            }

            Point clickedPt = e.GetPosition(TxtScript);
            int   clicked   = LineIndexFromPoint(clickedPt);

            // Plain click — select the clicked line and put the caret at its start
            _savedSelStartLine = clicked;
            _savedSelEndLine   = clicked;
            _dragLine          = -1;
            _arrowAnchorLine   = -1;
            // Offsets are captured before the caret moves, because placing the caret can scroll
            // the viewer to bring it into view.
            var savedVOffset = ScriptScrollViewer?.VerticalOffset ?? 0;
            var savedHOffset = ScriptScrollViewer?.HorizontalOffset ?? 0;
            int cIdx2 = TxtScript.GetCharacterIndexFromLineIndex(clicked);
            // The flag is raised only while the caret is moved and the selection collapsed; the
            // finally clears it even if an assignment throws.
            _flushingToScript = true;
            try   { TxtScript.CaretIndex = cIdx2; TxtScript.SelectionLength = 0; }
            finally { _flushingToScript = false; }
            // Draw highlight bar immediately (before SelectionChanged fires) for instant feedback
            HighlightCurrentLine();
            TrySelectCommandFromCurrentLine();
            // Restore scroll position after layout pass settles
            if (ScriptScrollViewer != null)
                Dispatcher.InvokeAsync(() =>
                {
                    // Loaded priority runs after the layout pass, so these offsets override any
                    // scrolling caused by the caret move and the view stays where the user
                    // clicked.
                    ScriptScrollViewer.ScrollToVerticalOffset(savedVOffset);
                    ScriptScrollViewer.ScrollToHorizontalOffset(savedHOffset);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void BeginDragPending(Point ptInScript, int clickedLine)
        {
            _dragPending     = true;
            _dragStartPoint  = ptInScript;

            // Remember source region:
            // If the click landed inside the current selection, drag that whole block.
            // Otherwise drag just the single clicked line.
            if (_savedSelStartLine >= 0 && _savedSelEndLine > _savedSelStartLine
                && clickedLine >= _savedSelStartLine && clickedLine <= _savedSelEndLine)
            {
                _dragSourceStart = _savedSelStartLine;
                _dragSourceEnd   = _savedSelEndLine;
            }
            else
            {
                _dragSourceStart = clickedLine;
                _dragSourceEnd   = clickedLine;
            }
            // Normalise
            if (_dragSourceStart > _dragSourceEnd)
            { int t = _dragSourceEnd; _dragSourceEnd = _dragSourceStart; _dragSourceStart = t; }
        }

        // Reliable line-index lookup from a pixel point.
        // Uses GetCharacterIndexFromPoint first (accurate for pixel positions);
        // falls back to a binary search over line rects when that result cannot be verified.
        private int LineIndexFromPoint(Point ptInScript)
        {
            if (TxtScript == null || string.IsNullOrEmpty(TxtScript.Text)) return 0;
            int lastValid = TxtScript.LineCount - 1;
            try
            {
                // snapToText returns the nearest character even when the point lies beyond the
                // text, so a valid index is expected here.
                int charIdx = TxtScript.GetCharacterIndexFromPoint(ptInScript, snapToText: true);
                if (charIdx >= 0)
                {
                    int line = Math.Max(0, Math.Min(TxtScript.GetLineIndexFromCharacterIndex(charIdx), lastValid));
                    // Verify the result — GetCharacterIndexFromPoint sometimes returns a stale index
                    // near the end of a long document, causing the wrong line to be returned.
                    // To guard, check whether the returned line's rect contains the clicked Y; if not,
                    // we fall through to the binary search below which is reliable.
                    var lineRect = TxtScript.GetRectFromCharacterIndex(TxtScript.GetCharacterIndexFromLineIndex(line));
                    // An empty or NaN rect means layout has not produced a position for the line,
                    // so the first result cannot be confirmed.
                    if (lineRect != Rect.Empty && !double.IsNaN(lineRect.Top)
                        && ptInScript.Y >= lineRect.Top && ptInScript.Y < lineRect.Bottom)
                        return line;
                    // Mismatch — fall through to binary search
                }

                // Invert rect mapping via binary search
                int lo = 0, hi = lastValid;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    var r = TxtScript.GetRectFromCharacterIndex(TxtScript.GetCharacterIndexFromLineIndex(mid));
                    // An unusable rect stops the search, and the clamped lower bound is returned
                    // instead.
                    if (r == Rect.Empty || double.IsNaN(r.Top)) break;
                    if (ptInScript.Y < r.Top) hi = mid - 1;
                    else if (ptInScript.Y >= r.Bottom) lo = mid + 1;
                    else return mid;
                }
                // A point above every line leaves lo at 0, and one below the last line leaves it
                // at LineCount, which is clamped to the last line.
                return Math.Max(0, Math.Min(lo, lastValid));
            }
            catch
            {
                // If any text API throws, the caret's line is used instead, and 0 is the last
                // resort.
                try { return Math.Max(0, Math.Min(TxtScript.GetLineIndexFromCharacterIndex(TxtScript.CaretIndex), lastValid)); }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Drag code calls this name, and it resolves lines exactly as click handling does.
        /// </summary>
        private int GetLineFromPoint(Point ptInScript) => LineIndexFromPoint(ptInScript);

        /// <summary>
        /// Adds a 2px green line as a drop marker. X2 = 20000 makes it span any canvas width, and
        /// it is not hit-testable, so it never takes the mouse from the TextBox. Its vertical
        /// position is set by UpdateDragIndicator.
        /// </summary>
        private void ShowDragIndicator()
        {
            if (LineHighlightCanvas == null) return;
            _dragIndicator = new Line
            {
                Stroke          = new SolidColorBrush(
                                      (Color)ColorConverter.ConvertFromString("#FF00CC55")),
                StrokeThickness = 2,
                X1              = 0,
                X2              = 20000,
                IsHitTestVisible = false,
                Tag             = "dragdrop",
            };
            LineHighlightCanvas.Children.Add(_dragIndicator);
        }

        private void UpdateDragIndicator(int targetLine)
        {
            if (_dragIndicator == null || TxtScript == null) return;
            // Out-of-range lines leave the marker where it was.
            if (targetLine < 0 || targetLine >= TxtScript.LineCount) return;
            int charIdx = TxtScript.GetCharacterIndexFromLineIndex(targetLine);
            var rect    = TxtScript.GetRectFromCharacterIndex(charIdx);
            if (rect == Rect.Empty || double.IsNaN(rect.Top)) return;
            // The rect is in TextBox coordinates and must be mapped into the canvas. Subtracting 1
            // centres the 2px stroke on the top edge of the target line.
            var pt = TxtScript.TranslatePoint(new Point(0, rect.Top), LineHighlightCanvas!);
            Canvas.SetTop(_dragIndicator, pt.Y - 1);
        }

        private void HideDragIndicator()
        {
            // The marker is removed from the canvas and the field is cleared, so a later
            // ShowDragIndicator adds a fresh one.
            if (_dragIndicator != null && LineHighlightCanvas != null)
                LineHighlightCanvas.Children.Remove(_dragIndicator);
            _dragIndicator = null;
        }

        private void DragDropMoveLines(int srcStart, int srcEnd, int target)
        {
            if (TxtScript == null) return;

            // Splitting on '\n' alone keeps any '\r' attached to its own line, so each line moves
            // with its original ending.
            var lines = TxtScript.Text.Split('\n').ToList();
            int total = lines.Count;

            // Clamp
            srcStart = Math.Max(0, Math.Min(srcStart, total - 1));
            srcEnd   = Math.Max(0, Math.Min(srcEnd,   total - 1));
            // The target may equal total, which means inserting after the last line.
            target   = Math.Max(0, Math.Min(target,    total));

            // No-op if dropping inside source
            if (target >= srcStart && target <= srcEnd + 1) return;

            var moved = lines.GetRange(srcStart, srcEnd - srcStart + 1);
            lines.RemoveRange(srcStart, srcEnd - srcStart + 1);

            // Moving down, removing the block shifts later indexes up by its size. A source of
            // 1..2 with target 5 inserts at 3, while a source of 5..6 with target 1 inserts at 1
            // unchanged.
            int insertAt = target > srcEnd ? target - (srcEnd - srcStart + 1) : target;
            insertAt     = Math.Max(0, Math.Min(insertAt, lines.Count));
            lines.InsertRange(insertAt, moved);

            ReplaceScriptLines(lines.ToArray(), insertAt);

            // Re-select the moved block once ReplaceScriptLines has run.
            // Compute the new line range from the dropped position and the block size.
            int movedStart = insertAt; // 0-based line where block now starts
            // The block keeps its size, so its new end is insertAt plus the original span.
            int movedEnd   = insertAt + (srcEnd - srcStart); // end line (same size)
            // Clamp to actual line count
            int newTotal   = TxtScript.Text.Split('\n').Length;
            _savedSelStartLine = Math.Min(movedStart, newTotal - 1);
            _savedSelEndLine   = Math.Min(movedEnd,   newTotal - 1);
            _arrowAnchorLine   = -1;
            _dragLine          = -1;
            HighlightCurrentLine();
        }

        private void ScriptScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ScriptScrollViewer == null) return;
            // Scrolls at half the wheel delta: one notch of 120 moves 60 units. The event is
            // marked handled so the default scrolling does not add to it.
            ScriptScrollViewer.ScrollToVerticalOffset(
                ScriptScrollViewer.VerticalOffset - e.Delta * 0.5);
            e.Handled = true;
        }

        private void TxtScript_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateCursorPos();
            // Any caret or selection change refreshes the Ln/Col readout and the command lookup
            // for the caret's line.
            TrySelectCommandFromCurrentLine();
        }

        // ======================================================================
        // SCRIPT PANEL — LINE NUMBERS & CURSOR POSITION
        // ======================================================================

        private void UpdateLineNumbers()
        {
            if (TxtScript == null || TxtLineNumbers == null) return;
            // The count is newlines plus one, so "a\nb" numbers 1 and 2, and a trailing newline
            // adds a numbered empty last line.
            int count = TxtScript.Text.Split('\n').Length;
            TxtLineNumbers.Text = string.Join("\n", Enumerable.Range(1, count));
            UpdateCursorPos();
        }

        private void UpdateCursorPos()
        {
            if (TxtScript == null || TxtCursorPos == null) return;
            int caret = TxtScript.CaretIndex;
            // The caret is clamped to the text length before Substring so that it cannot go out of
            // range.
            string before = TxtScript.Text.Substring(0, Math.Min(caret, TxtScript.Text.Length));
            int ln  = before.Count(c => c == '\n') + 1;
            // Both values are 1-based. For "ab\ncd" with the caret at 4, before is "ab\nc", giving
            // Ln 2 and Col 4 - 3 + 1 = 2. With no newline, LastIndexOf returns -1 and Col is
            // length + 1.
            int col = before.Length - (before.LastIndexOf('\n') + 1) + 1;
            TxtCursorPos.Text = $"Ln {ln}, Col {col}";
        }

        // ======================================================================
        // LIVE INLINE SCRIPT MANIPULATION
        // ======================================================================

        private void MarkScriptDirty()
        {
            _scriptDirty = true;
            // The dirty indicator is shown here and is not hidden by this method.
            if (TxtScriptDirty != null) TxtScriptDirty.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A single shared timer, so a newer message stops the previous clear before starting its
        /// own 4-second countdown.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _statusTimer;

        private void FlashStatus(string msg, string hex)
        {
            if (TxtStatus == null) return;
            TxtStatus.Text = msg;
            // A hex string that fails to parse falls back to the theme's secondary text brush.
            try { TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { TxtStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush"); }
            // The message clears itself after a few seconds; a newer message restarts the clock.
            _statusTimer?.Stop();
            _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _statusTimer.Tick += (_, _) => { _statusTimer?.Stop(); TxtStatus.Text = ""; };
            _statusTimer.Start();
        }

        // ---- Success dialog — Close + Open Path + Open Log ---
        private void ShowSuccessDialogWithScript(string pkgRoot, string packageName,
                                                 List<string>? actionLog = null)
        {
            // Sanitise dialog log filename using same rules as Intune/Windows filenames:
            // remove invalid chars AND spaces, trim trailing underscores
            string SanitizeLogNamePart(string s)
            {
                // Invalid file-name characters become '_', spaces are removed, and outer
                // underscores are trimmed. For example, "My App/2" becomes "MyApp_2".
                foreach (char c in Path.GetInvalidFileNameChars())
                    s = s.Replace(c, '_');
                return s.Replace(" ", "").Trim('_');
            }
            var logNameParts = new[]
            {
                SanitizeLogNamePart(TxtAppVendor?.Text.Trim()   ?? ""),
                SanitizeLogNamePart(TxtAppName?.Text.Trim()      ?? ""),
                SanitizeLogNamePart(TxtAppVersion?.Text.Trim()   ?? ""),
                SanitizeLogNamePart(TxtAppRevision?.Text.Trim()  ?? ""),
            }.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            // The non-empty vendor, name, version and revision parts are joined with '_'. Only
            // when all of them are empty is the package name used, with spaces removed but other
            // characters unchanged.
            string logNameBase = logNameParts.Length > 0
                ? string.Join("_", logNameParts)
                : packageName.Replace(" ", "");

            // The log goes to the user's temp folder, and a later package with the same name parts
            // overwrites it.
            string logFile = Path.Combine(Path.GetTempPath(), $"CreatePackage_{logNameBase}.log");

            // Always write at least a minimal log so Open Log always has something to show
            try
            {
                // A caller-supplied log is written as given. Otherwise a four-line header with the
                // time, name and location is written.
                var logLines = actionLog ?? new List<string>
                {
                    $"Package Creation Log -- {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                    $"Package Name : {packageName}",
                    $"Location     : {pkgRoot}",
                    new string('-', 60)
                };
                // If writing fails, logFile becomes empty, and that hides the Log row below.
                File.WriteAllLines(logFile, logLines, System.Text.Encoding.UTF8);
            }
            catch { logFile = ""; }

            var win    = BuildNewDialog("Create Package - Complete");
            var (_, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) =
                BuildNewDialogShell(win, "Create Package - Complete");

            int gridRow = 0;

            // Elapsed time field - show start, finish and duration
            DateTime finishedAt = DateTime.Now;
            // DateTime.MinValue marks a start time that was never recorded. In that case the
            // duration is zero and only the finish time is shown.
            TimeSpan elapsed = _pkgCreateStartTime != DateTime.MinValue
                ? finishedAt - _pkgCreateStartTime
                : TimeSpan.Zero;
            // Picks a unit by size: 125.4s shows as "2m 5s", 3.7s as "3s", and 0.25s as "250ms".
            string elapsedStr = elapsed.TotalMinutes >= 1
                ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
                : elapsed.TotalSeconds >= 1
                    ? $"{(int)elapsed.TotalSeconds}s"
                    : $"{(int)elapsed.TotalMilliseconds}ms";
            string timeStr = _pkgCreateStartTime != DateTime.MinValue
                ? $"Started: {_pkgCreateStartTime:HH:mm:ss}  Finished: {finishedAt:HH:mm:ss}  Duration: {elapsedStr}"
                : $"Finished: {finishedAt:HH:mm:ss}";
            NdAddRow(grid, gridRow++, "Time", timeStr, lblFg, boxBg, boxBdr, valFg, wrap: true);
            NdAddSpacer(grid, gridRow++, 8);
            NdAddRow(grid, gridRow++, "Path", pkgRoot, lblFg, boxBg, boxBdr, valFg, wrap: true);
            NdAddSpacer(grid, gridRow++, 8);
            if (!string.IsNullOrEmpty(logFile))
            { 
                NdAddRow(grid, gridRow++, "Log", logFile, lblFg, boxBg, boxBdr, valFg, wrap: true);
                NdAddSpacer(grid, gridRow++, 8);
            }

            // Check if the generated script has any commands in either Deployment Phase.
            bool scriptHasCommands = false;
            try
            {
                // The package tree is searched recursively and the first match is used. Any I/O
                // error leaves the note hidden.
                string? scriptPath = Directory.GetFiles(pkgRoot, "Invoke-AppDeployToolkit.ps1",
                    SearchOption.AllDirectories).FirstOrDefault();
                if (scriptPath != null)
                {
                    // Line endings are normalised so SectionHasCommand can split on '\n' alone.
                    string sd = File.ReadAllText(scriptPath)
                        .Replace("\r\n", "\n").Replace("\r", "\n");
                    scriptHasCommands =
                        SectionHasCommand(sd, "## <Perform Installation tasks here>") ||
                        SectionHasCommand(sd, "## <Perform Uninstallation tasks here>");
                }
            }
            catch { }

            if (scriptHasCommands)
            {
                // The review note appears only when the install or uninstall section holds at
                // least one non-comment line.
                NdAddRow(grid, gridRow++, "Note",
                    "Commands are added automatically. Please review both install and uninstall " +
                    "sections and make any necessary changes before deploying the application.",
                    lblFg, boxBg, boxBdr, valFg, wrap: false);
                NdAddSpacer(grid, gridRow++, 8);
            }

            // Separate Grid rows for the buttons: icon in col 0, buttons in col 1
            grid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            // The decision icon sits in column 0 of the same row that holds the button panel.
            var successDecIcon = NdDecisionIcon();
            Grid.SetRow(successDecIcon, gridRow);
            Grid.SetColumn(successDecIcon, 0);
            grid.Children.Add(successDecIcon);
            grid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            // NdMakeButtons builds one button for each label and action pair, in the order given.
            var buttons = NdMakeButtons(btnStyle, ("📁 Open Path", () =>
            {
                try
                {
                    var ps1 = Directory.GetFiles(pkgRoot, "Invoke-AppDeployToolkit.ps1",
                        SearchOption.AllDirectories).FirstOrDefault();
                    // Explorer opens the folder that holds the generated script, or the package
                    // root when no script is found.
                    string target = ps1 != null ? Path.GetDirectoryName(ps1)! : pkgRoot;
                    Process.Start("explorer.exe", $"\"{target}\"");
                }
                catch { }
            }), ("📄 Open Log", () =>
            {
                // UseShellExecute hands the .log path to the shell, so it opens in the program
                // associated with that file type.
                try { Process.Start(new ProcessStartInfo(logFile) { UseShellExecute = true }); }
                catch { }
            }), ("✕ Close", () => { win.Close(); ActivateTab(true); }));

            // True when a non-comment line follows the marker before the next "##" header
            bool SectionHasCommand(string scriptText, string startMarker)
            {
                // Finds the marker with an ordinal search and scans the lines after it. For the
                // text "marker\n  # note\n  Copy-Item x\n## next", the comment line is skipped and
                // Copy-Item returns true.
                int markerIdx = scriptText.IndexOf(startMarker, StringComparison.Ordinal);
                if (markerIdx < 0) return false;
                int lineEnd = scriptText.IndexOf('\n', markerIdx);
                if (lineEnd < 0) return false;
                foreach (string rawLine in scriptText.Substring(lineEnd + 1).Split('\n'))
                {
                    string trimmed = rawLine.Trim();
                    // A line starting with "##" ends the section, while one starting with a single
                    // "#" is treated as a comment and skipped.
                    if (trimmed.StartsWith("##")) break;
                    if (trimmed.Length > 0 && !trimmed.StartsWith("#")) return true;
                }
                return false;
            }

            Grid.SetRow(buttons, gridRow);
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);

            // ShowDialog blocks until one of the buttons closes the window, and Close also
            // reactivates the tab through ActivateTab.
            win.ShowDialog();
        }

        // ---- Validation error dialog -----------------
        private void ShowValidationError(List<string> fields)
        {
            // Narrower window for validation errors - 360px fits the message comfortably
            var win = BuildNewDialog("Create Package - Required Fields Missing");
            // Each missing field gets its own "Missing" row, followed by a spacer, ahead of the OK
            // button.
            win.Width    = 360;
            win.MaxWidth = 360;
            var (_, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) =
                BuildNewDialogShell(win, "Create Package - Required Fields Missing");
            int gridRow = 0;
            foreach (string f in fields)
            {
                NdAddRow(grid, gridRow++, "Missing", f, lblFg, boxBg, boxBdr, valFg);
                NdAddSpacer(grid, gridRow++, 8);
            }
            grid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            var vDecIcon = NdDecisionIcon();
            Grid.SetRow(vDecIcon, gridRow);
            Grid.SetColumn(vDecIcon, 0);
            grid.Children.Add(vDecIcon);
            grid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            var okBtns = NdMakeButtons(btnStyle, ("✔ OK", () => win.Close()));
            Grid.SetRow(okBtns, gridRow);
            Grid.SetColumn(okBtns, 1);
            grid.Children.Add(okBtns);
            win.ShowDialog();
        }

        // ---- Info dialog with a single OK button ---------------------------
        private void ShowThemedInfoDialog(string title, string label, string message)
        {
            // The same narrow layout as the validation dialog, with one label and message row, no
            // decision icon, and isMono set to false for the value text.
            var win = BuildNewDialog("Create Package - " + title);
            win.Width    = 360;
            win.MaxWidth = 360;
            var (_, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) =
                BuildNewDialogShell(win, "Create Package - " + title);
            int gridRow = 0;
            NdAddRow(grid, gridRow++, label, message, lblFg, boxBg, boxBdr, valFg, isMono: false);
            NdAddSpacer(grid, gridRow++, 8);
            grid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            var okBtns = NdMakeButtons(btnStyle, ("✔ OK", () => win.Close()));
            Grid.SetRow(okBtns, gridRow);
            Grid.SetColumn(okBtns, 1);
            grid.Children.Add(okBtns);
            win.ShowDialog();
        }

        // ---- Folder-exists y/n dialog --------------------------------------
        private bool ShowFolderExistsDialog(string pkgRoot, string packageName)
        {
            // Any close that does not go through Yes leaves this false, so the caller treats it as
            // "do not overwrite".
            bool result = false;
            var win = BuildNewDialog("Create Package - Folder Exists");
            var (_, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) =
                BuildNewDialogShell(win, "Create Package - Folder Exists");
            int gridRow = 0;
            NdAddRow(grid, gridRow++, "Path",   pkgRoot, lblFg, boxBg, boxBdr, valFg, wrap: true);
            NdAddSpacer(grid, gridRow++, 8);
            NdAddRow(grid, gridRow++, "Action", "Folder already exists. Do you want to overwrite it?",
                lblFg, boxBg, boxBdr, valFg);
            NdAddSpacer(grid, gridRow++, 8);
            grid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            var fDecIcon = NdDecisionIcon();
            Grid.SetRow(fDecIcon, gridRow);
            Grid.SetColumn(fDecIcon, 0);
            grid.Children.Add(fDecIcon);
            var ynBtns = NdMakeButtons(btnStyle,
                ("📁 Open Path", () =>
                {
                    // Open Path leaves the dialog open, so the user can inspect the folder before
                    // answering.
                    try { Process.Start("explorer.exe", pkgRoot); }
                    catch { }
                }),
                ("✔ Yes", () => { result = true;  win.Close(); }),
                ("✕ No",  () => { result = false; win.Close(); }));
            Grid.SetRow(ynBtns, gridRow);
            Grid.SetColumn(ynBtns, 1);
            grid.Children.Add(ynBtns);
            win.ShowDialog();
            return result;
        }

        // ---- Template script missing dialog --------------------------------
        private void ShowTemplateScriptMissingDialog(string templatePath)
        {
            // Names the missing template script and its expected folder, and tells the user how to
            // continue. Only OK closes the window.
            var win = BuildNewDialog("Create Package - Script Not Found");
            var (_, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) =
                BuildNewDialogShell(win, "Create Package - Script Not Found");
            int gridRow = 0;
            NdAddRow(grid, gridRow++, "Missing", "Invoke-AppDeployToolkit.ps1",
                lblFg, boxBg, boxBdr, valFg, wrap: true);
            NdAddSpacer(grid, gridRow++, 8);
            NdAddRow(grid, gridRow++, "Path", templatePath, lblFg, boxBg, boxBdr, valFg, wrap: true);
            NdAddSpacer(grid, gridRow++, 8);
            NdAddRow(grid, gridRow++, "Action",
                $"Package not created. Copy the PSADT template items to {templatePath}, then click Create again.",
                lblFg, boxBg, boxBdr, valFg, wrap: false);
            NdAddSpacer(grid, gridRow++, 8);
            grid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            var tDecIcon = NdDecisionIcon();
            Grid.SetRow(tDecIcon, gridRow);
            Grid.SetColumn(tDecIcon, 0);
            grid.Children.Add(tDecIcon);
            var tBtns = NdMakeButtons(btnStyle,
                ("📁 Open Path", () =>
                {
                    try { Process.Start("explorer.exe", $"\"{templatePath}\""); }
                    catch { }
                }),
                ("✔ OK", () => win.Close()));
            Grid.SetRow(tBtns, gridRow);
            Grid.SetColumn(tBtns, 1);
            grid.Children.Add(tBtns);
            win.ShowDialog();
        }

        // ---- .ps1 file locked - ask user to close it before we proceed ----------
        /// <summary>
        /// Shows a dialog warning that the generated .ps1 is open in another app.
        /// Returns true if user presses Continue (we proceed), false if they press Cancel (abort).
        /// </summary>
        private bool ShowPs1LockedDialog(string ps1Path)
        {
            // Both Cancel and the header's close button set false, so only Continue lets the
            // caller go on.
            bool result = false;
            string fileName = Path.GetFileName(ps1Path);

            // A fixed 520 by 280 window. The header, body and footer are placed into the three
            // rows from MakeDialogGrid.
            var win = MakeDialogWindow(520, 280);
            var grid = MakeDialogGrid();
            var hdr  = MakeDialogHeaderThemed("🔒", "Script File is Currently Open",
                                               "neutral", () => { result = false; win.Close(); });

            // Body
            var body = new StackPanel { Margin = new Thickness(22, 18, 22, 10) };
            body.Children.Add(new TextBlock
            {
                Text         = $"{fileName} is currently open in another application.",
                FontSize     = 13, FontWeight = FontWeights.SemiBold,
                Foreground   = ResourceBrush("TextPrimaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 8)
            });

            body.Children.Add(new TextBlock
            {
                Text         = "Please close the file in your editor, then click Continue to proceed - or click Cancel to abort.",
                FontSize     = 12,
                Foreground   = ResourceBrush("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap
            });

            // Buttons: [✖ Cancel | ✔ Continue]
            var btnBorder = new Border
            {
                BorderBrush     = ResourceBrush("DlgBorderBrush"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding         = new Thickness(20, 12, 20, 12),
                Background      = ResourceBrush("")
            };
            var btnPanel = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var cancelBtn = DlgBtnStyled("✕ Cancel", "neutral", 110);
            cancelBtn.Click += (_, _) => { result = false; win.Close(); };
            var continueBtn  = DlgBtnStyled("✔ Continue", "green", 120);
            continueBtn.Click  += (_, _) => { result = true;  win.Close(); };
            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(continueBtn);
            btnBorder.Child = btnPanel;

            // The header takes the grid's default row 0, the message body row 1, and the button
            // footer row 2.
            Grid.SetRow(body,      1);
            Grid.SetRow(btnBorder, 2);
            grid.Children.Add(hdr);
            grid.Children.Add(body);
            grid.Children.Add(btnBorder);

            // The root border supplies the rounded card, and MakeDialogRoot also makes the window
            // background transparent so the corners show.
            var outerBorder = MakeDialogRoot(win);
            outerBorder.Child = grid;
            win.Content       = outerBorder;
            win.ShowDialog();
            return result;
        }

        // ---- Styled dialog helpers -----------------------------------------------

        private Window MakeDialogWindow(double w, double h)
        {
            // Borderless, non-resizable and centred on the page's window. WPF only allows
            // AllowsTransparency with WindowStyle.None, so these two settings go together.
            var win = new Window
            {
                Width  = w,
                Height = h,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner  = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                Background = ResourceBrush("WindowBgBrush"),
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
            };
            return win;
        }

        // Rounded card that becomes the window's content; the window turns transparent so the
        // corners show.
        private Border MakeDialogRoot(Window win)
        {
            // Only the rounded border paints, so the area outside its 10px corners stays
            // see-through.
            win.Background = Brushes.Transparent;
            return new Border
            {
                Background      = ResourceBrush("WindowBgBrush"),
                BorderBrush     = ResourceBrush("DlgBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
            };
        }

        // Header (56 px), body (fills) and footer (auto) rows.
        private static Grid MakeDialogGrid()
        {
            var grid = new Grid();
            // A 56px header row, a star-sized body row that takes the remaining height, and an
            // auto-sized footer row.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return grid;
        }

        // Header bar tinted by theme (green, amber, blue, red, else neutral): icon, title and a
        // close button that runs onClose. Dragging the bar moves the window.
        private static UIElement MakeDialogHeaderThemed(string icon, string title, string theme, Action onClose)
        {
            // Any theme other than green, amber, blue or red falls back to the neutral header
            // colour key.
            string fgKey = theme switch { "green"=>"DlgHdrGreenFg","amber"=>"DlgHdrAmberFg",
                                          "blue" =>"DlgHdrBlueFg", "red" =>"DlgHdrRedFg",
                                          _       =>"DlgHdrNeutralFg" };
            // The key must resolve to a Color resource. A missing key or a value of another type
            // falls back to RGB 234, 237, 245.
            Color fg = Application.Current.TryFindResource(fgKey) as Color? ?? Color.FromRgb(234, 237, 245);
            // The bar's fill is the title colour at alpha 0x33, about 20% opacity. Only its top
            // corners are rounded, so it fits the card's top edge.
            var bar = new Border
            {
                Background      = new SolidColorBrush(Color.FromArgb(0x33, fg.R, fg.G, fg.B)),
                BorderBrush     = ResourceBrush("DlgBorderBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(18, 0, 10, 0),
            };
            // DragMove throws when the left button is no longer down, and that exception is
            // swallowed so a quick click on the bar does nothing.
            bar.MouseLeftButtonDown += (_, _) => { try { Window.GetWindow(bar)?.DragMove(); } catch { } };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var ico = new TextBlock { Text = icon, FontSize = 18, Margin = new Thickness(0, 0, 10, 0),
                                      VerticalAlignment = VerticalAlignment.Center };
            var txt = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                                      Foreground = new SolidColorBrush(fg), VerticalAlignment = VerticalAlignment.Center,
                                      TextTrimming = TextTrimming.CharacterEllipsis };
            var close = new Button { Content = "✕", FontSize = 12, Background = Brushes.Transparent,
                                     BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(fg),
                                     Cursor = Cursors.Hand, Padding = new Thickness(6, 2, 6, 2),
                                     VerticalAlignment = VerticalAlignment.Center };
            // The close button runs the caller's onClose, which decides both the dialog's result
            // and when the window closes.
            close.Click += (_, _) => onClose();
            Grid.SetColumn(ico, 0); Grid.SetColumn(txt, 1); Grid.SetColumn(close, 2);
            g.Children.Add(ico); g.Children.Add(txt); g.Children.Add(close);
            bar.Child = g;
            return bar;
        }
    }
}
