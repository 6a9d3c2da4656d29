/*
 * Builds the deploy-result dialog, saves the edited script and runs whole-line edits on the
 * read-only script box. Saving first rewrites known variable assignments in the script text from
 * the page's form fields, then writes the file only when the dirty flag is set or the text differs
 * from disk; the close prompt reads that same flag to decide whether closing may go ahead. Line
 * commands take their range from the saved start/end line fields and rebuild the whole text
 * through ReplaceScriptLines, which collapses those fields to the new caret line. Clipboard calls
 * retry on COM errors, and paste prefers file paths over text.
 */
using Microsoft.Win32;
using SwiftPack.Models;
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views;

public partial class CreatePackagePage : Page
{
    /// <summary>
    /// Shows a modal result dialog and returns once it is closed. The header theme comes from the
    /// outcome: a successful Install is green, a successful Uninstall is amber, any other success
    /// is blue, and every failure is red.
    /// </summary>
    private void ShowDeployResultDialog(string deployType, bool success, int exitCode, string? error, string logDir)
    {
        string icon  = success ? "✅" : "❌";
        string title = success ? $"{deployType} Completed Successfully" : $"{deployType} Failed";
        string headerTheme = success
            ? (deployType == "Install" ? "green"
               : deployType == "Uninstall" ? "amber" : "blue")
            : "red";

        var win  = MakeDialogWindow(500, 260);
        win.Title = title;
        var root = MakeDialogRoot(win);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = MakeDialogHeaderThemed(icon, title, headerTheme, () => win.Close());
        Grid.SetRow(header, 0);

        var body = new StackPanel();
        body.Margin = new Thickness(22, 14, 22, 6);

        // Picks the header foreground resource key that matches the theme, so the exit code text
        // takes the same colour as the header.
        string fgKey = headerTheme switch { "green"=>"DlgHdrGreenFg","amber"=>"DlgHdrAmberFg",
                                   "blue" =>"DlgHdrBlueFg", "red" =>"DlgHdrRedFg",
                                   _       =>"DlgHdrNeutralFg" };
        // The lookup falls back to a fixed colour when the key is missing or does not hold a
        // Color.
        Color hdrFg = (Application.Current.TryFindResource(fgKey) as Color? ?? Color.FromRgb(234,237,245));

        var exitRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,0,0,6) };
        exitRow.Children.Add(new TextBlock { Text = "Exit Code:", FontSize = 11,
            Width = 80, Foreground = ResourceBrush("TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        exitRow.Children.Add(new TextBlock { Text = exitCode.ToString(),
            FontSize = 12, FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(hdrFg), VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(exitRow);

        // The reboot note depends only on the exit code, so it also appears when success is false.
        if (exitCode == 3010)
        {
            var rebootNote = new Border { Background = ResourceBrush("RebootWarnBgBrush"),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(10,6,10,6), Margin = new Thickness(0,4,0,0),
                Child = new TextBlock { Text = "⚠  Reboot required to complete the installation.", FontSize = 11,
                    Foreground = ResourceBrush("RebootWarnFgBrush"), TextWrapping = TextWrapping.Wrap } };
            body.Children.Add(rebootNote);
        }

        // Error text is shown only for failures, in a monospaced font, and is capped at 60 units
        // of height so a long message cannot stretch the dialog.
        if (!success && !string.IsNullOrEmpty(error))
        {
            var errTx = new TextBlock { Text = error, FontSize = 10, FontFamily = new FontFamily("Consolas"),
                Foreground = ResourceBrush("AccentRedBrush"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0,6,0,0), MaxHeight = 60 };
            body.Children.Add(errTx);
        }

        // Stays null when the folder is missing or reading it throws; the text below then shows
        // the folder instead of a file name.
        string? logFile = null;
        try
        {
            if (Directory.Exists(logDir))
            {
                var suffix  = $"_PSAppDeployToolkit_{deployType}.log";
                var allLogs = Directory.GetFiles(logDir, "*.log");
                // Takes the newest .log whose name ends with the suffix for this deploy type
                // (case-insensitive); if none matches, it takes the newest .log of any name.
                logFile = allLogs.Where(f => Path.GetFileName(f).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                                 .OrderByDescending(File.GetLastWriteTime).FirstOrDefault()
                          ?? allLogs.OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            }
        }
        catch { /* ignored */ }

        body.Children.Add(new TextBlock
        {
            Text       = logFile != null ? $"Log: {Path.GetFileName(logFile)}" : $"Log folder: {logDir}",
            FontSize   = 10, Foreground = ResourceBrush("DlgInfoTextBrush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,0)
        });

        var footer = new Border { BorderBrush = ResourceBrush("DlgBorderBrush"), BorderThickness = new Thickness(0,1,0,0),
                                   Padding = new Thickness(20,12,20,12), Background = ResourceBrush("") };
        var btns   = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var viewLog = DlgBtnStyled("📄 Open Log", "blue", 130);
        // The handler captures logFile, so it opens the file chosen above through its shell
        // association, or else opens the folder in Explorer; errors from either launch are
        // swallowed.
        viewLog.Click += (_, _2) => {
            try
            {
                if (logFile != null && File.Exists(logFile))
                    Process.Start(new ProcessStartInfo(logFile) { UseShellExecute = true });
                else if (Directory.Exists(logDir))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{logDir}\""));
            }
            catch { /* ignored */ }
        };
        var closeBtn = DlgBtnStyled("✕ Close", "green", 90);
        closeBtn.Click += (_, _2) => win.Close();
        btns.Children.Add(viewLog); btns.Children.Add(closeBtn);
        footer.Child = btns;

        Grid.SetRow(header,  0);
        Grid.SetRow(body,   1);
        Grid.SetRow(footer, 2);
        grid.Children.Add(header);
        grid.Children.Add(body);
        grid.Children.Add(footer);
        root.Child = grid;
        win.Content = root;
        // ShowDialog blocks the caller until the window is closed by either button or the header
        // close action.
        win.ShowDialog();
    }

    private void BtnInfoSave_Click(object sender, RoutedEventArgs e) => ScriptSave();

    /// <summary>
    /// Called by MainWindow before it closes: an edited script may be saved, discarded, or the
    /// close cancelled. Returns false to cancel the close.
    /// </summary>
    internal bool PromptSaveAndClose()
    {
        // Nothing to ask about when the script is clean or no script was created, so the close may
        // proceed.
        if (!_scriptDirty || string.IsNullOrEmpty(_createdScriptPath)) return true;
        // Starts as Cancel, so closing the dialog any way other than its three buttons cancels the
        // window close.
        var answer = SaveChangesResult.Cancel;
        var win = BuildNewDialog("Create Package - Unsaved Changes");
        var (_, grid, boxBg, boxBdr, lblFg, valFg, btnStyle) =
            BuildNewDialogShell(win, "Create Package - Unsaved Changes");
        // Rows are numbered in the order they are added; the icon and the button panel share the
        // last row, in columns 0 and 1.
        int row = 0;
        NdAddRow(grid, row++, "Script", _createdScriptPath, lblFg, boxBg, boxBdr, valFg, wrap: true);
        NdAddSpacer(grid, row++, 8);
        NdAddRow(grid, row++, "Action", "The script has unsaved changes. Save them before closing?",
            lblFg, boxBg, boxBdr, valFg, isMono: false);
        NdAddSpacer(grid, row++, 8);
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var icon = NdDecisionIcon();
        Grid.SetRow(icon, row); Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);
        var btns = NdMakeButtons(btnStyle,
            ("✔ Save",  () => { answer = SaveChangesResult.Save;    win.Close(); }),
            ("Discard", () => { answer = SaveChangesResult.Discard; win.Close(); }),
            ("✕ Cancel", () => { answer = SaveChangesResult.Cancel; win.Close(); }));
        Grid.SetRow(btns, row); Grid.SetColumn(btns, 1);
        grid.Children.Add(btns);
        win.ShowDialog();

        if (answer == SaveChangesResult.Cancel) return false;
        if (answer == SaveChangesResult.Save)
        {
            ScriptSave();
            // A failed save leaves the script dirty, and the window stays open.
            return !_scriptDirty;
        }
        // Discard lets the close go ahead without writing the file or clearing the dirty flag.
        return true;
    }

    /// <summary>
    /// Saves the text box to the created script path; without a path there is nothing to save.
    /// </summary>
    private void ScriptSave()
    {
        if (_createdScriptPath == null) return;
        try
        {
            // The patch runs before the disk comparison and is written back to the text box, so
            // the box shows the values that will be saved, and a patch-only change counts as a
            // difference from the file.
            var patched = PatchAppVariables(TxtScript.Text);
            if (patched != TxtScript.Text) TxtScript.Text = patched;

            // Only write if dirty or content actually differs from the file
            var disk = "";
            // A failed read leaves disk as the empty string, so any non-empty text then differs
            // and gets written.
            try { disk = File.ReadAllText(_createdScriptPath, new System.Text.UTF8Encoding(false)); }
            catch { /* ignored */ }
            // Skips the write only when both checks agree: the box is not marked dirty and its
            // text equals the file exactly (ordinal compare).
            if (!_scriptDirty && string.Equals(disk, TxtScript.Text, StringComparison.Ordinal))
            {
                FlashStatus("✓ No changes", "#8B92A9");
                return;
            }

            // Writes UTF-8 with a byte order mark. The dirty flag and its indicator are cleared
            // only after this write returns, so a throwing write leaves the script dirty, which
            // PromptSaveAndClose reads.
            File.WriteAllText(_createdScriptPath, TxtScript.Text, new System.Text.UTF8Encoding(true));
            _scriptDirty = false;
            TxtScriptDirty.Visibility = Visibility.Collapsed;
            FlashStatus("💾 Saved", "#3ECFA0");
        }
        catch (Exception ex)
        {
            // Any failure from patching, writing or the UI updates is reported here, and the
            // method returns normally.
            PkgStyledMessage(Window.GetWindow(this), "Error", "Save failed:\n" + ex.Message, "⛔");
        }
    }

    /// <summary>
    /// Rewrites existing assignments in the script text with the current form values and returns
    /// the new text; lines that match no pattern are left untouched.
    /// </summary>
    private string PatchAppVariables(string script)
    {
        // Case-insensitive, so a name matched in any casing in the script still finds its trimmed
        // field value.
        var stringMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AppVendor"]        = TxtAppVendor.Text.Trim(),
            ["AppName"]          = TxtAppName.Text.Trim(),
            ["AppVersion"]       = TxtAppVersion.Text.Trim(),
            ["AppArch"]          = TxtAppArch.Text.Trim(),
            ["AppLang"]          = TxtAppLang.Text.Trim(),
            ["AppRevision"]      = TxtAppRevision.Text.Trim(),
            ["AppScriptVersion"] = TxtScriptVersion.Text.Trim(),
            ["AppScriptDate"]    = TxtScriptDate.Text.Trim(),
            ["AppScriptAuthor"]  = TxtScriptAuthor.Text.Trim(),
            ["InstallName"]      = TxtInstallName.Text.Trim(),
            ["InstallTitle"]     = TxtInstallTitle.Text.Trim(),
        };

        // PS string variables: Key = 'value'. Apostrophes are dropped from the value, as Create
        // Package's PatchScript does, since one would end the single-quoted string.
        script = Regex.Replace(script,
            @"^(?<indent>\s+)(?<var>App(?:Vendor|Name|Version|Arch|Lang|Revision|ScriptVersion|ScriptDate|ScriptAuthor)|InstallName|InstallTitle)\s*=\s*'(?<val>[^']*)'",
            m =>
            {
                // The first pattern needs at least one whitespace character before the name, so
                // unindented lines are skipped, and the old value must be single-quoted with no
                // apostrophe inside. Example: "    AppName = 'Old'" with the field "My App"
                // becomes "    AppName = 'My App'"; spacing around "=" is normalised to single
                // spaces, and the name keeps the casing it had in the script.
                var varName = m.Groups["var"].Value;
                return stringMap.TryGetValue(varName, out var v) && v != null
                    ? m.Groups["indent"].Value + varName + " = '" + v.Replace("'", "") + "'"
                    : m.Value;
            },
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        // Assignments with $ prefix: $Key = 'value' (Initialization in script - $variables)
        script = Regex.Replace(script,
            @"^(?<indent>\s*)\$(?<var>app(?:Vendor|Name|Version|Arch|Lang|Revision|ScriptVersion|ScriptDate|ScriptAuthor)|InstallName|InstallTitle)\s*=\s*'(?<val>[^']*)'",
            m =>
            {
                // This pass matches "$"-prefixed assignments and allows zero indent. Example:
                // "$appVersion='1.0'" with the field "2.1" becomes "$appVersion = '2.1'".
                var varName = m.Groups["var"].Value;
                return stringMap.TryGetValue(varName, out var v) && v != null
                    ? m.Groups["indent"].Value + "$" + varName + " = '" + v.Replace("'", "") + "'"
                    : m.Value;
            },
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        // RequireAdmin = $true/$false
        var reqAdmin = TxtRequireAdmin.Text.Trim();
        // An empty field leaves the existing value alone. Otherwise the field text is inserted as
        // typed, such as "$true", and it replaces only a value that starts with "$".
        if (!string.IsNullOrWhiteSpace(reqAdmin))
        {
            script = Regex.Replace(script,
                @"^(?<indent>\s+)(?<var>RequireAdmin)\s*=\s*(?<val>\$(?:true|false|\w+))",
                m => m.Groups["indent"].Value + "RequireAdmin = " + reqAdmin,
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        // AppSuccessExitCodes = @(0, 1641, 3010)
        var successCodes = TxtSuccessExitCodes.Text.Trim();
        if (!string.IsNullOrWhiteSpace(successCodes))
        {
            // The field text is wrapped as typed, so "0, 3010" becomes "@(0, 3010)". The pattern
            // stops at the first ")", so it replaces only a list that has no nested parentheses.
            var secVal = "@(" + successCodes + ")";
            script = Regex.Replace(script,
                @"^(?<indent>\s+)AppSuccessExitCodes\s*=\s*@\([^)]*\)",
                m => m.Groups["indent"].Value + "AppSuccessExitCodes = " + secVal,
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        // AppRebootExitCodes = @(1641, 3010)
        var rebootCodes = TxtRebootExitCodes.Text.Trim();
        if (!string.IsNullOrWhiteSpace(rebootCodes))
        {
            // Same treatment as the success codes: the trimmed field text goes inside @( )
            // unchanged.
            var recVal = "@(" + rebootCodes + ")";
            script = Regex.Replace(script,
                @"^(?<indent>\s+)AppRebootExitCodes\s*=\s*@\([^)]*\)",
                m => m.Groups["indent"].Value + "AppRebootExitCodes = " + recVal,
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        // AppProcessesToClose = @('proc1', 'proc2')
        var procs = TxtAppProcesses.Text.Trim();
        if (!string.IsNullOrWhiteSpace(procs))
        {
            // Splits on commas, trims each entry and drops empty ones, then quotes each name: "a,
            // b,,c" becomes "@('a', 'b', 'c')".
            var procList = procs.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
            var procsVal = "@('" + string.Join("', '", procList) + "')";
            script = Regex.Replace(script,
                @"^(?<indent>\s+)AppProcessesToClose\s*=\s*@\([^)]*\)",
                m => m.Groups["indent"].Value + "AppProcessesToClose = " + procsVal,
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        return script;
    }

    /// <summary>
    /// Opens the saved script in an external editor, and does nothing if the file no longer exists.
    /// </summary>
    private void ScriptOpenInEditor()
    {
        if (_createdScriptPath == null || !File.Exists(_createdScriptPath)) return;
        try
        {
            // Find PowerShell ISE
            var iseCandidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                             @"WindowsPowerShell\v1.0\PowerShell_ISE.exe"),
                Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows",
                             @"System32\WindowsPowerShell\v1.0\PowerShell_ISE.exe"),
                Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows",
                             @"SysWOW64\WindowsPowerShell\v1.0\PowerShell_ISE.exe"),
            };

            // Candidates are tried in order: the System folder, then System32 and then SysWOW64
            // under SystemRoot (falling back to C:\Windows when that variable is unset). The first
            // file that exists wins.
            var isePath = iseCandidates.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));

            if (isePath != null)
            {
                // The path is quoted so a script path that contains spaces reaches the editor as a
                // single argument.
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = isePath,
                    Arguments       = $"\"{_createdScriptPath}\"",
                    UseShellExecute = true
                });
            }
            else
            {
                // Fallback: open the script in Notepad, so it is edited and not run
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = "notepad.exe",
                    Arguments       = $"\"{_createdScriptPath}\"",
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            // Errors from either launch are shown to the user.
            PkgStyledMessage(Window.GetWindow(this), "Error opening script", ex.Message, "⛔");
        }
    }

    // ── Line navigation ───────────────────────────────────────────────────────

    private int GetCaretLine()
    {
        if (TxtScript == null || string.IsNullOrEmpty(TxtScript.Text)) return 0;
        var idx = Math.Max(0, Math.Min(TxtScript.CaretIndex, TxtScript.Text.Length - 1));
        return TxtScript.GetLineIndexFromCharacterIndex(idx);
    }

    // Returns (startLine, endLine, allLines) for the current selection
    private (int start, int end, string[] lines) GetSelectionLines()
    {
        // Splits on '\n' only, so this line numbering matches the offsets that SelectScriptLines
        // and ReplaceScriptLines compute. Saved fields below 0 mean no saved selection, and the
        // range then falls back to the caret line alone.
        var lines = TxtScript.Text.Split('\n');
        var total = lines.Length;
        int start = _savedSelStartLine >= 0 ? Math.Min(_savedSelStartLine, total - 1) : GetCaretLine();
        int end   = _savedSelEndLine   >= 0 ? Math.Min(_savedSelEndLine,   total - 1) : start;
        // Saved start and end can be recorded in either order; saved 7 and 3 give the range 3 to
        // 7.
        if (start > end) { int t = start; start = end; end = t; }
        return (start, end, lines);
    }

    /// <summary>
    /// Moves the caret to the start of a line range and records that range as the current
    /// selection; later line commands read the saved fields, not the TextBox selection.
    /// </summary>
    private void SelectScriptLines(int startLine, int endLine)
    {
        if (TxtScript == null || string.IsNullOrEmpty(TxtScript.Text)) return;
        var lines = TxtScript.Text.Split('\n');
        var total = lines.Length;
        startLine = Math.Max(0, Math.Min(startLine, total - 1));
        endLine   = Math.Max(0, Math.Min(endLine,   total - 1));
        if (startLine > endLine) { int t = endLine; endLine = startLine; startLine = t; }

        int charStart = 0;
        // Adds one for each '\n' removed by Split: with lines "ab", "cde", "f" and startLine 2,
        // charStart is 2+1+3+1 = 7.
        for (int i = 0; i < startLine; i++) charStart += lines[i].Length + 1;

        // The flag is raised only around the caret move and is cleared in finally, even if setting
        // the caret throws.
        _flushingToScript = true;
        try { TxtScript.CaretIndex = Math.Min(charStart, TxtScript.Text.Length); }
        finally { _flushingToScript = false; }

        _savedSelStartLine = startLine;
        _savedSelEndLine   = endLine;
        UpdateCursorPos();
        HighlightCurrentLine();
        TrySelectCommandFromCurrentLine();
    }

    // Returns the number of lines per page based on actual viewport height
    private int ScriptPageLines()
    {
        // Measures the real height of the caret line and uses 16 when that cannot be measured.
        var lineH = 16.0; // fallback matches TextBox LineHeight
        try
        {
            var charIdx = TxtScript.GetCharacterIndexFromLineIndex(Math.Max(0, GetCaretLine()));
            var rect = TxtScript.GetRectFromCharacterIndex(charIdx);
            if (rect != System.Windows.Rect.Empty && rect.Height > 1) lineH = rect.Height;
        }
        catch { /* ignored */ }
        var vph = ScriptScrollViewer?.ViewportHeight ?? 0;
        // Without a measured viewport a page is 20 lines. Example: a viewport of 400 with 16-unit
        // lines gives 25, returned as 24; the result is never below 1.
        int page = vph > 0 ? (int)(vph / lineH) : 20;
        return Math.Max(1, page - 1); // minus 1 to keep last line of current page at top
    }

    /// <summary>
    /// Scrolls the outer scroll viewer by the smallest amount that brings the line fully into view,
    /// and does nothing if the line is already visible.
    /// </summary>
    private void EnsureScriptLineVisible(int line)
    {
        if (TxtScript == null || ScriptScrollViewer == null) return;
        try
        {
            TxtScript.UpdateLayout(); // Forza aggiornamento layout
            var total = TxtScript.LineCount;
            if (total <= 0) return;
            // Clamps the line to the TextBox's own line count.
            line = Math.Max(0, Math.Min(line, total - 1));

            var charIdx = TxtScript.GetCharacterIndexFromLineIndex(line);
            var rect    = TxtScript.GetRectFromCharacterIndex(charIdx);
            if (rect == System.Windows.Rect.Empty || double.IsNaN(rect.Top)) return;

            // Ottieni la posizione Y reale della riga relativa allo scroll interno del TextBox
            var pt  = TxtScript.TranslatePoint(new System.Windows.Point(0, rect.Top), ScriptScrollViewer);
            // pt.Y is relative to the visible viewport, so adding the current offset gives the
            // line's position within the whole content.
            var absY = ScriptScrollViewer.VerticalOffset + pt.Y;
            var lh   = rect.Height > 1 ? rect.Height : 16.0;
            var vo   = ScriptScrollViewer.VerticalOffset;
            var vph  = ScriptScrollViewer.ViewportHeight;

            // A line above the view is scrolled to the top; a line below is scrolled so its bottom
            // meets the viewport bottom. Example: offset 100, viewport 300, absY 420, height 16
            // gives 436 > 400, so the view scrolls to 136.
            if (absY < vo)
                ScriptScrollViewer.ScrollToVerticalOffset(Math.Max(0, absY));
            else if (absY + lh > vo + vph)
                ScriptScrollViewer.ScrollToVerticalOffset(Math.Max(0, absY + lh - vph));
        }
        catch { /* ignored */ }
    }

    // ── Line operations ───────────────────────────────────────────────────────


    private void ReplaceScriptLines(string[] lines, int targetLine = -1)
    {
        // Records undo state before the text changes, so an undo returns to the text as it was
        // before this edit.
        CaptureUndoState();
        _flushingToScript = true;
        try
        {
            // The box is read-only in normal use and is unlocked only for this programmatic
            // replace; the text is rejoined with '\n', the same separator used when it was split.
            TxtScript.IsReadOnly = false;
            TxtScript.Text = string.Join("\n", lines);
            if (targetLine >= 0 && lines.Length > 0)
            {
                // Puts the caret at the start of targetLine, clamped to the new last line; without
                // a target, the old caret index is kept, clamped to the new text length.
                var safeLine = Math.Min(targetLine, lines.Length - 1);
                int ci = 0;
                for (int i = 0; i < safeLine; i++) ci += lines[i].Length + 1;
                TxtScript.CaretIndex = Math.Min(ci, TxtScript.Text.Length);
            }
            else
            {
                TxtScript.CaretIndex = Math.Min(TxtScript.CaretIndex, TxtScript.Text.Length);
            }
            TxtScript.IsReadOnly = true;
        }
        finally { _flushingToScript = false; }
        var ln = GetCaretLine();
        // Collapses the selection to the caret line and clears the arrow anchor and drag line, so
        // no stale range survives the rewrite.
        _savedSelStartLine = ln; _savedSelEndLine = ln;
        _arrowAnchorLine = _dragLine = -1;
        MarkScriptDirty();
        UpdateLineNumbers();
        TrySelectCommandFromCurrentLine();
        HighlightCurrentLine();
    }

    private static void ClipboardSetTextSafe(string text)
    {
        // Tries up to five times, 20 ms apart, while the clipboard call throws a COM error; after
        // five failures the text is silently not copied.
        for (int i = 0; i < 5; i++)
        {
            try { System.Windows.Clipboard.SetText(text); break; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(20); }
        }
    }

    private static string ClipboardGetTextSafe()
    {
        // Same retry loop; returns an empty string if all five attempts fail.
        for (int i = 0; i < 5; i++)
        {
            try { return System.Windows.Clipboard.GetText(); }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(20); }
        }
        return string.Empty;
    }

    private void ScriptDeleteLines()
    {
        var (start, end, lines) = GetSelectionLines();
        ReplaceScriptLines(lines.Where((_, i) => i < start || i > end).ToArray(), start);
    }

    private void ScriptCutLines()
    {
        var (start, end, lines) = GetSelectionLines();
        // Copies before deleting; the copied lines are joined with '\n' and have no trailing
        // newline.
        ClipboardSetTextSafe(string.Join("\n", lines.Skip(start).Take(end - start + 1)));
        ReplaceScriptLines(lines.Where((_, i) => i < start || i > end).ToArray(), start);
    }

    private void ScriptCopyLines()
    {
        var (start, end, lines) = GetSelectionLines();
        // Copy leaves the text unchanged, so it does not rewrite the box or mark the script dirty.
        ClipboardSetTextSafe(string.Join("\n", lines.Skip(start).Take(end - start + 1)));
        // collapse the selection to the first copied line
        _savedSelStartLine = start; _savedSelEndLine = start;
        _arrowAnchorLine = _dragLine = -1;
        HighlightCurrentLine();
    }

    private void ScriptPaste()
    {
        var files = GetAllFilesFromClipboard();
        if (files.Count > 0)
        {
            int insertLine = 0;
            if (TxtScript != null && !string.IsNullOrEmpty(TxtScript.Text))
            {
                var ci = TxtScript.CaretIndex;
                insertLine = TxtScript.GetLineIndexFromCharacterIndex(ci);
                insertLine = Math.Max(0, Math.Min(insertLine, TxtScript.LineCount - 1));
            }
            ProcessDroppedFiles(files.ToArray(), insertLine);
            return;
        }
        var text = ClipboardGetTextSafe();
        // Plain text is used only when no file path was found.
        if (!string.IsNullOrEmpty(text))
            ScriptInsertAtCursor(text);
    }

    // Returns ALL valid file paths from the clipboard (for multi-copy paste)
    private static List<string> GetAllFilesFromClipboard()
    {
        // Checks three sources in order and returns as soon as one yields a path: the file drop
        // list (existing files or folders), then the FileNameW and FileName formats (existing
        // files only), then plain text that names an existing file or folder.
        var results = new List<string>();
        try
        {
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                foreach (var p in System.Windows.Clipboard.GetFileDropList().Cast<string>())
                {
                    if (p == null) continue;
                    // Duplicates are dropped case-insensitively, and null entries are skipped.
                    if ((File.Exists(p) || Directory.Exists(p)) && !results.Contains(p, StringComparer.OrdinalIgnoreCase))
                        results.Add(p);
                }
                if (results.Count > 0) return results;
            }
            foreach (var fmt in new[] { "FileNameW", "FileName" })
            {
                if (System.Windows.Clipboard.ContainsData(fmt))
                {
                    var raw = System.Windows.Clipboard.GetData(fmt);
                    // FileNameW holds UTF-16 bytes and FileName is decoded with Encoding.Default;
                    // trailing NUL terminators are trimmed before the path is checked.
                    string? path = raw is byte[] bytes
                        ? (fmt == "FileNameW"
                            ? System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0')
                            : System.Text.Encoding.Default.GetString(bytes).TrimEnd('\0'))
                        : raw as string;
                    if (path != null && File.Exists(path) && !results.Contains(path, StringComparer.OrdinalIgnoreCase))
                        results.Add(path);
                    if (results.Count > 0) return results;
                }
            }
            if (System.Windows.Clipboard.ContainsText())
            {
                var t = System.Windows.Clipboard.GetText().Trim();
                if ((File.Exists(t) || Directory.Exists(t)) && !results.Contains(t, StringComparer.OrdinalIgnoreCase))
                    results.Add(t);
            }
        }
        catch { /* ignored */ }
        return results;
    }

    // Convenience: returns only .lnk paths from clipboard
    private static List<string> GetAllLnksFromClipboard() =>
        GetAllFilesFromClipboard().Where(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The first .lnk path found, or null when there is none.
    /// </summary>
    private static string? TryGetLnkFromClipboard() =>
        GetAllFilesFromClipboard().FirstOrDefault(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase));
}
