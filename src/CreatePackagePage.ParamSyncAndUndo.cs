using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        // ── Script management ─────────────────────────────────────────────────────

        private void ParseAndPopulateParamsFromLine(string line)
        {
            if (_selectedFunc == null || string.IsNullOrWhiteSpace(line)) return;
            // The flag is raised before any control is touched and cleared in finally, so
            // OnParamControlChanged ignores every change made here, even if parsing throws.
            _syncingParams = true;
            try
            {
                line = line.Trim();

                // ── Strip leading $VarName = ──────────────────────────────────
                var varMatch = Regex.Match(line, @"^\$(?<var>[\w]+)\s*=\s*", RegexOptions.IgnoreCase);
                if (varMatch.Success)
                {
                    if (_varNameControl != null) _varNameControl.Text = varMatch.Groups["var"].Value;
                    line = line.Substring(varMatch.Length).Trim();
                }
                else if (_varNameControl != null)
                    _varNameControl.Clear();

                // ── Strip leading FunctionName ────────────────────────────────
                int firstSpace = line.IndexOfAny(new[] { ' ', '\t' });
                // A line with no space or tab holds just the function name, so no arguments are
                // parsed.
                string argsPart = firstSpace >= 0 ? line.Substring(firstSpace).Trim() : "";

                // ── Parse -Param value pairs ──────────────────────────────────
                // Each -param is followed by an optional value.
                // Quoted strings are matched before bare tokens so no manual split needed.
                var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var switches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Pattern: -Name [ "quoted" | 'single' | bare-token not starting with - ]
                var pairRegex = new Regex(
                    @"-(?<n>\w[\w-]*)(?:\s+(?<v>""(?:[^""\\]|\\.|"""")*""|'(?:[^'\\]|\\.)*'|[^\s\-]\S*))?",
                    RegexOptions.IgnoreCase);

                foreach (Match m in pairRegex.Matches(argsPart))
                {
                    string name = m.Groups["n"].Value;
                    string val = m.Groups["v"].Success ? m.Groups["v"].Value : "";

                    // Strip one layer of matched quotes; a doubled "" inside double quotes is one "
                    if (val.Length >= 2 &&
                        ((val[0] == '"' && val[^1] == '"') || (val[0] == '\'' && val[^1] == '\'')))
                        val = val[0] == '"' ? val.Substring(1, val.Length - 2).Replace("\"\"", "\"") : val.Substring(1, val.Length - 2);

                    // An empty value, including a quoted "" or '', is recorded as a switch, so it
                    // never reaches a text control.
                    if (string.IsNullOrEmpty(val))
                        switches.Add(name);   // bare -Switch with no value
                    else
                        parsed[name] = val;
                }

                // ── Map parsed params back to controls ────────────────────────
                foreach (var p in _selectedFunc.Parameters)
                {
                    // Parameters without a control are skipped. Switches and values for names the
                    // function lacks are ignored.
                    if (!_paramControls.TryGetValue(p.Name, out var ctrl)) continue;

                    if (p.IsSwitch)
                    {
                        if (ctrl is CheckBox cb)
                            cb.IsChecked = switches.Contains(p.Name);
                    }
                    else if (parsed.TryGetValue(p.Name, out var val))
                    {
                        // Strip outer parens from array params: ( 'a', 'b' ) → 'a', 'b'
                        if (IsArrayParam(p) && val.StartsWith("(") && val.EndsWith(")"))
                        {
                            // Example: "('a', \"b\")" becomes "a, b". Quotes are stripped from
                            // each item, '' inside a single-quoted item becomes ', and empty items
                            // are dropped.
                            val = val.Substring(1, val.Length - 2);
                            // normalise ', ' separator for reassembly
                            val = string.Join(", ",
                                val.Split(',').Select(s => s.Trim())
                                    .Select(s => s.Length > 1 && s[0] == '\'' && s[^1] == '\'' ? s[1..^1].Replace("''", "'") : s.Trim('\'', '"'))
                                    .Where(s => !string.IsNullOrEmpty(s)));
                        }

                        if (ctrl is TextBox tb2)
                            tb2.Text = val;
                        else if (ctrl is ComboBox cboSel)
                        {
                            foreach (ComboBoxItem item in cboSel.Items)
                                if (string.Equals(item.Content?.ToString(), val, StringComparison.OrdinalIgnoreCase))
                                { cboSel.SelectedItem = item; break; }
                        }
                    }
                    else
                    {
                        // Not in line — reset to blank/default
                        if (ctrl is TextBox tbRst) tbRst.Clear();
                        else if (ctrl is CheckBox cbRst) cbRst.IsChecked = false;
                        else if (ctrl is ComboBox cboRst) cboRst.SelectedIndex = 0;
                    }
                }
            }
            catch { }
            finally { _syncingParams = false; }
        }

        private void OnParamControlChanged()
        {
            // This guard stops control changes caused by ParseAndPopulateParamsFromLine from being
            // written straight back into the line they were read from.
            if (_syncingParams) return;
            if (_syncLineIndex < 0) return;   // no active line — nothing to sync to
            if (_selectedFunc == null || TxtScript == null) return;
            if (_syncTimer == null)
            {
                _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _syncTimer.Tick += (_, _) => FlushSyncToScript();
            }
            // Restarting the timer debounces the flush, so it runs only once 300 ms pass with no
            // further control change.
            _syncTimer.Stop();
            _syncTimer.Start();
        }

        private void FlushSyncToScript()
        {
            _syncTimer?.Stop();
            if (_syncingParams) return;
            if (_syncLineIndex < 0) return;   // no active sync line
            if (_selectedFunc == null || TxtScript == null) return;

            try
            {
                // ── Build the exact command string from current control values ──
                // Uses the same quoting rules as BtnAddToScript_Click so that the
                // sync path is always byte-for-byte identical.
                string regen;
                if (string.Equals(_selectedFunc.Name, "Add-PSScript", StringComparison.OrdinalIgnoreCase))
                {
                    regen = _paramControls.TryGetValue("ScriptBlock", out var sbSync)
                        ? GetCtrlValue(sbSync) : "";
                }
                else
                {
                    var sbCmd = new StringBuilder(_selectedFunc.Name);
                    foreach (var p in _selectedFunc.Parameters)
                    {
                        if (!_paramControls.TryGetValue(p.Name, out var ctrl)) continue;
                        string val = GetCtrlValue(ctrl);
                        if (string.IsNullOrWhiteSpace(val)) continue;
                        // A switch is emitted only when its check box reads "True", and it never
                        // takes a value.
                        if (p.IsSwitch) { if (val == "True") sbCmd.Append($" -{p.Name}"); }
                        else if (IsArrayParam(p))
                        {
                            // Mode 2 is for destination arrays, mode 1 for path or transforms-like
                            // arrays, and mode 0 for all other arrays.
                            int mode = IsDestinationParam(p.Name) ? 2
                                     : IsPathParam(p.Name) || IsTransformsLikeParam(p.Name) ? 1
                                     : 0;
                            sbCmd.Append($" -{p.Name} {FormatArrayValue(val, mode)}");
                        }
                        else if (IsDestinationParam(p.Name)) sbCmd.Append($" -{p.Name} \"{MakePortableDestination(val)}\"");
                        else sbCmd.Append($" -{p.Name} \"{MakePortable(val)}\"");
                    }
                    // A leading '$' typed into the variable box is dropped, so "$x" and "x" both
                    // give "$x = ".
                    regen = (_varNameControl != null && !string.IsNullOrWhiteSpace(_varNameControl.Text)
                        ? "$" + _varNameControl.Text.Trim().TrimStart('$') + " = " : "") + sbCmd.ToString();
                }

                // ── Locate the line in the document ────────────────────────────
                var allText = TxtScript.Text;
                int li = _syncLineIndex;
                if (li < 0 || li >= TxtScript.LineCount) return;
                int lineStart = TxtScript.GetCharacterIndexFromLineIndex(li);
                int lineEnd = li + 1 < TxtScript.LineCount
                    ? TxtScript.GetCharacterIndexFromLineIndex(li + 1)
                    : allText.Length;
                string oldLine = allText.Substring(lineStart, lineEnd - lineStart);
                // The old terminator is reused so the rewritten line joins the next line exactly
                // as before. The last line has no terminator.
                string lineTerm = oldLine.EndsWith("\r\n") ? "\r\n"
                                : oldLine.EndsWith("\n") ? "\n"
                                : "";

                // ── Preserve leading indentation ───────────────────────────────
                // The regenerated command carries no leading whitespace, so the
                // existing indentation is carried forward and reapplied to every
                // physical line of the regenerated block.
                string oldIndent = "";
                int iw = 0;
                while (iw < oldLine.Length && (oldLine[iw] == ' ' || oldLine[iw] == '\t')) iw++;
                oldIndent = oldLine.Substring(0, iw);
                if (!string.IsNullOrEmpty(oldIndent) && !string.IsNullOrEmpty(regen))
                {
                    // Each physical line of a multi-line command gets the indent. Lines are
                    // rejoined with "\n", so any CRLF inside the command becomes LF.
                    var parts = regen.Replace("\r\n", "\n").Split('\n');
                    for (int i = 0; i < parts.Length; i++)
                        if (parts[i].Length > 0) parts[i] = oldIndent + parts[i];   // blank rows stay blank
                    regen = string.Join("\n", parts);
                }

                string newLine = regen + lineTerm;
                // If nothing changed, the method returns before the text is written, the script is
                // marked dirty or the line numbers are redrawn.
                if (oldLine == newLine) return;   // nothing changed — skip

                // ── Adjust caret to stay reasonable after replacement ──────────
                int savedCaret = TxtScript.CaretIndex;
                int delta = newLine.Length - oldLine.Length;
                // The caret is shifted by the length change when it sits after the line. Inside
                // the line it keeps its column, clamped to the new line length. Before the line it
                // is left alone. Example: line 10..30, caret 40, new line 5 chars longer gives
                // caret 45.
                int newCaret = savedCaret >= lineEnd ? savedCaret + delta
                             : savedCaret > lineStart ? lineStart + Math.Min(savedCaret - lineStart, newLine.Length)
                             : savedCaret;

                // These flags are raised for the duration of the programmatic write so that
                // text-change handling and undo capture can ignore it. The box is read-only
                // otherwise, so it is unlocked only around the assignment.
                _flushingToScript = true;
                _suppressUndoCapture = true;
                TxtScript.IsReadOnly = false;
                TxtScript.Text = allText.Substring(0, lineStart) + newLine + allText.Substring(lineEnd);
                TxtScript.CaretIndex = Math.Max(0, Math.Min(newCaret, TxtScript.Text.Length));
                TxtScript.IsReadOnly = true;
                _suppressUndoCapture = false;
                _flushingToScript = false;
                // NOTE: _syncLineIndex is intentionally NOT cleared here — it stays valid
                // so the user can keep editing.
                MarkScriptDirty();
                UpdateLineNumbers();
            }
            catch { }
        }

        // ── Add to Script ─────────────────────────────────────────────────────────

        private void BtnAddToScript_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedFunc == null) return;
            if (_createdScriptPath == null)
            {
                PkgStyledMessage(Window.GetWindow(this), "No Script", "Create a package first, then use the Script tab to add commands.", "ℹ");
                return;
            }

            // Validate required params
            var missing = _selectedFunc.Parameters
                .Where(p => p.Mandatory && _paramControls.TryGetValue(p.Name, out var c) && string.IsNullOrWhiteSpace(GetCtrlValue(c)))
                .Select(p => p.Name).ToList();
            if (missing.Count > 0)
            {
                PkgStyledMessage(Window.GetWindow(this), "Required", "Fill in required fields:\n\n• " + string.Join("\n• ", missing), "⚠");
                return;
            }

            string cmd;
            if (string.Equals(_selectedFunc.Name, "Add-PSScript", StringComparison.OrdinalIgnoreCase))
            {
                // Inline script page - just the script block content
                cmd = _paramControls.TryGetValue("ScriptBlock", out var sbCtrl) ? GetCtrlValue(sbCtrl) : "";
            }
            else
            {
                var sb = new System.Text.StringBuilder(_selectedFunc.Name);
                foreach (var p in _selectedFunc.Parameters)
                {
                    if (!_paramControls.TryGetValue(p.Name, out var ctrl)) continue;
                    var val = GetCtrlValue(ctrl);
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    if (p.IsSwitch) { if (val == "True") sb.Append($" -{p.Name}"); }
                    else if (IsArrayParam(p))
                    {
                        int mode = IsDestinationParam(p.Name) ? 2
                                 : IsPathParam(p.Name) || IsTransformsLikeParam(p.Name) ? 1
                                 : 0;
                        sb.Append($" -{p.Name} {FormatArrayValue(val, mode)}");
                    }
                    // A double quote in the value is doubled, so the double-quoted string goes on.
                    else if (IsDestinationParam(p.Name)) sb.Append($" -{p.Name} \"{MakePortableDestination(val).Replace("\"", "\"\"")}\"");
                    else sb.Append($" -{p.Name} \"{MakePortable(val).Replace("\"", "\"\"")}\"");
                }
                // Wrap in variable assignment if requested
                cmd = (_varNameControl != null && !string.IsNullOrWhiteSpace(_varNameControl.Text)
                    ? "$" + _varNameControl.Text.Trim().TrimStart('$') + " = " : "") + sb.ToString();
            }

            // ── Determine insertion point ──────────────────────────────────────
            // If a function line is active (the user clicked a function line and
            // was editing it), that line is the target. Otherwise the command is
            // inserted at the selected line.
            {
                // Prefer _syncLineIndex (the currently highlighted/synced line).
                // Fall back to the caret line if _syncLineIndex wasn't set.
                int refLine;
                if (_syncLineIndex >= 0 && _syncLineIndex < TxtScript.LineCount)
                {
                    refLine = _syncLineIndex;
                }
                else
                {
                    int caretIndex = TxtScript.CaretIndex;
                    refLine = TxtScript.Text.Length > 0
                        ? TxtScript.GetLineIndexFromCharacterIndex(Math.Max(0, Math.Min(caretIndex, TxtScript.Text.Length)))
                        : 0;
                }

                // Walk backward to find an indented line (tab/space) to inherit.
                // Stop after 40 lines to avoid bad detection in large scripts.
                string inheritedIndent = "";
                // The search covers at most 40 lines, from refLine back to refLine-39, skipping
                // blank ones.
                for (int li2 = refLine; li2 >= 0 && li2 > refLine - 40; li2--)
                {
                    string lt = GetLineText(li2);
                    if (string.IsNullOrWhiteSpace(lt)) continue;
                    string ind = GetLineIndent(li2);
                    if (!string.IsNullOrEmpty(ind)) { inheritedIndent = ind; break; }
                }

                // Prepend the inherited indent to every line of the new command
                // (handles multiline values, e.g. array values or here-strings).
                if (!string.IsNullOrEmpty(inheritedIndent) && !string.IsNullOrEmpty(cmd))
                {
                    var parts = cmd.Replace("\r\n", "\n").Split('\n');
                    for (int i = 0; i < parts.Length; i++)
                        if (parts[i].Length > 0) parts[i] = inheritedIndent + parts[i];
                    cmd = string.Join("\n", parts);
                }

                // Active line exists → it stays the target. If it already holds the
                // selected function, its edits were synced live, so it is kept as is
                // and the command is reported as updated; otherwise the command is
                // written over that row. The target is released afterwards.
                if (_syncLineIndex >= 0)
                {
                    string currentText = TxtScript.Text;
                    int lineStart = _syncLineIndex < TxtScript.LineCount
                        ? TxtScript.GetCharacterIndexFromLineIndex(_syncLineIndex) : -1;
                    int lineEnd = lineStart >= 0 && _syncLineIndex + 1 < TxtScript.LineCount
                        ? TxtScript.GetCharacterIndexFromLineIndex(_syncLineIndex + 1)
                        : (lineStart >= 0 ? currentText.Length : -1);
                    string existingLine = (lineStart >= 0 && lineEnd > lineStart)
                        ? currentText.Substring(lineStart, lineEnd - lineStart).Trim() : "";
                    // This counts as an update only when the first token of the line is the
                    // function name. A line starting with "$var =" has "$var" as its first token,
                    // so it is overwritten.
                    bool isUpdate = string.Equals(
                        (existingLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ""),
                        _selectedFunc.Name, StringComparison.OrdinalIgnoreCase);
                    string funcName = _selectedFunc.Name;

                    // The snapshot is taken before the flags suppress capture, so this edit can be
                    // undone.
                    CaptureUndoState();
                    _flushingToScript = true;
                    _suppressUndoCapture = true;
                    TxtScript.IsReadOnly = false;

                    // Line positions are read again from the current text immediately before it is
                    // rewritten.
                    string freshText = TxtScript.Text;
                    lineStart = _syncLineIndex < TxtScript.LineCount
                        ? TxtScript.GetCharacterIndexFromLineIndex(_syncLineIndex) : -1;
                    lineEnd   = lineStart >= 0 && _syncLineIndex + 1 < TxtScript.LineCount
                        ? TxtScript.GetCharacterIndexFromLineIndex(_syncLineIndex + 1)
                        : (lineStart >= 0 ? freshText.Length : -1);

                    int finalCaret;
                    if (!isUpdate && lineStart >= 0)
                    {
                        // Row isn't a function line → write the command over it.
                        string insTerm = lineEnd < freshText.Length ? "\n" : "";
                        freshText = freshText.Substring(0, lineStart) + cmd + insTerm
                                  + (lineEnd < freshText.Length ? freshText.Substring(lineEnd) : "");
                        finalCaret = lineStart + cmd.Length + insTerm.Length;
                    }
                    else
                    {
                        // The line already holds the synced command; only move the caret past it.
                        finalCaret = lineEnd >= 0 ? lineEnd : freshText.Length;
                    }
                    TxtScript.Text = freshText;
                    TxtScript.IsReadOnly = true;
                    _suppressUndoCapture = false;
                    _flushingToScript = false;
                    // With the target released, the next add inserts a new line rather than
                    // overwriting this one.
                    _syncLineIndex = -1;   // edit applied — release the target so the next
                                           // command is inserted rather than re-targeting this line
                    _resetPanelOnNextBlank = true;
                    TxtScript.CaretIndex = Math.Max(0, Math.Min(finalCaret, TxtScript.Text.Length));
                    MarkScriptDirty();
                    UpdateLineNumbers();
                    FlashStatus("✓ " + (isUpdate ? "Updated" : "Added") + ": " + funcName, "#3ECFA0");
                    return;
                }

                // ── No active line: insert at the selected line ─────────────────
                string addedFunc = _selectedFunc.Name;
                CaptureUndoState();
                _flushingToScript = true;
                _suppressUndoCapture = true;
                TxtScript.IsReadOnly = false;
                string text = TxtScript.Text;
                int addCaretAbs = _savedSelStartLine >= 0 ? _savedSelStartLine : GetCaretLine();
                int addCaretAbsStart = TxtScript.GetCharacterIndexFromLineIndex(addCaretAbs);
                int addCaretAbsEnd = addCaretAbs + 1 < TxtScript.LineCount
                    ? TxtScript.GetCharacterIndexFromLineIndex(addCaretAbs + 1) : text.Length;
                string addCaretLine = text.Substring(addCaretAbsStart, addCaretAbsEnd - addCaretAbsStart);
                // A line holding only whitespace counts as blank. The command takes its place, and
                // a blank line is kept after it.
                bool addIsBlank = string.IsNullOrWhiteSpace(addCaretLine.Trim(new[] { '\r', '\n', ' ', '\t' }));
                int insertAt; string newText;
                if (addIsBlank)
                {
                    newText = text.Substring(0, addCaretAbsStart) + cmd + Environment.NewLine + Environment.NewLine + (addCaretAbsEnd < text.Length ? text.Substring(addCaretAbsEnd) : "");
                    // The caret lands on the blank line that follows the command. Example: start
                    // 50, command 20 chars, CRLF gives caret 72.
                    insertAt = addCaretAbsStart + cmd.Length + Environment.NewLine.Length;
                }
                else
                {
                    // On a non-blank line the command is inserted as a new line after it.
                    string addSep = addCaretAbsEnd == text.Length && !text.EndsWith("\n") ? Environment.NewLine : "";
                    newText = text.Substring(0, addCaretAbsEnd) + addSep + cmd + Environment.NewLine + (addCaretAbsEnd < text.Length ? text.Substring(addCaretAbsEnd) : "");
                    insertAt = addCaretAbsEnd + addSep.Length + cmd.Length + Environment.NewLine.Length;
                }
                TxtScript.Text = newText;
                TxtScript.IsReadOnly = true;
                _suppressUndoCapture = false;
                _flushingToScript = false;
                _syncLineIndex = -1;
                _resetPanelOnNextBlank = true;
                TxtScript.CaretIndex = insertAt;
                {
                    // Selection markers are moved to the caret line so later adds target the new
                    // line.
                    int cl = GetCaretLine();
                    _savedSelStartLine = cl;
                    _savedSelEndLine = cl;
                    _arrowAnchorLine = -1;
                    _dragLine = -1;
                }
                MarkScriptDirty(); UpdateLineNumbers(); HighlightCurrentLine();
                FlashStatus("✓ Added: " + addedFunc, "#3ECFA0");
            }
        }

        /// <summary>
        /// Reads a control's effective string value.
        /// </summary>
        private static string GetCtrlValue(FrameworkElement c) => c switch
        {
            TextBox t => t.Text.Trim(),
            CheckBox cb => cb.IsChecked == true ? "True" : "",
            ComboBox cbo => cbo.SelectedItem is ComboBoxItem i && i.Content?.ToString() != "(default)"
                ? i.Content?.ToString() ?? "" : "",
            _ => ""
        };

        private string GetLineIndent(int lineIndex)
        {
            if (TxtScript == null || lineIndex < 0 || lineIndex >= TxtScript.LineCount) return "";
            int ls = TxtScript.GetCharacterIndexFromLineIndex(lineIndex);
            if (ls < 0) return "";
            var txt = TxtScript.Text;
            int j = ls;
            while (j < txt.Length && (txt[j] == ' ' || txt[j] == '\t')) j++;
            return txt.Substring(ls, j - ls);
        }

        private string GetLineText(int lineIndex)
        {
            if (TxtScript == null || lineIndex < 0 || lineIndex >= TxtScript.LineCount) return "";
            int ls = TxtScript.GetCharacterIndexFromLineIndex(lineIndex);
            if (ls < 0) return "";
            var txt = TxtScript.Text;
            int le = lineIndex + 1 < TxtScript.LineCount
                ? TxtScript.GetCharacterIndexFromLineIndex(lineIndex + 1) : txt.Length;
            if (le <= ls) return "";
            // The line is returned without its terminator. Trailing spaces are kept.
            return txt.Substring(ls, le - ls).TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Converts an absolute path to a portable shell expression.
        /// Session paths are matched by the app's actual DirFiles/DirSupportFiles
        /// before falling back to name-only heuristics and drive prefixes.
        /// </summary>
        private string MakePortable(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            var filesDir = GetScriptFilesDir();
            if (filesDir != null)
            {
                // A relative path is resolved against the process working directory.
                var fullPath   = Path.GetFullPath(path);
                // The trailing separator prevents a sibling folder such as "FilesOld" from
                // matching as if it were inside the Files folder.
                var filesBase  = Path.GetFullPath(filesDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                if (fullPath.StartsWith(filesBase, StringComparison.OrdinalIgnoreCase))
                {
                    var rel = fullPath.Substring(filesBase.Length);
                    return string.IsNullOrEmpty(rel)
                        ? "$($adtSession.DirFiles)"
                        : $@"$($adtSession.DirFiles)\{rel}";
                }

                if (string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar),
                                  filesDir.TrimEnd(Path.DirectorySeparatorChar),
                                  StringComparison.OrdinalIgnoreCase))
                    return "$($adtSession.DirFiles)";

                // SupportFiles is taken as the sibling of the Files folder.
                var supportDir = Path.Combine(Path.GetDirectoryName(filesDir)!, "SupportFiles");
                var supportBase = Path.GetFullPath(supportDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                if (fullPath.StartsWith(supportBase, StringComparison.OrdinalIgnoreCase))
                {
                    var rel = fullPath.Substring(supportBase.Length);
                    return string.IsNullOrEmpty(rel)
                        ? "$($adtSession.DirSupportFiles)"
                        : $@"$($adtSession.DirSupportFiles)\{rel}";
                }

                if (string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar),
                                  supportDir.TrimEnd(Path.DirectorySeparatorChar),
                                  StringComparison.OrdinalIgnoreCase))
                    return "$($adtSession.DirSupportFiles)";
            }

            // This fallback runs only when no session folder is available or none matched.
            // SupportFiles is tested before Files, so a path containing both folders maps to
            // DirSupportFiles.
            var m = Regex.Match(path, @"[\\/]SupportFiles[\\/](.+)$", RegexOptions.IgnoreCase);
            if (m.Success) return $@"$($adtSession.DirSupportFiles)\{m.Groups[1].Value.Replace('/', '\\')}";
            if (Regex.IsMatch(path, @"[\\/]SupportFiles[\\/]?$", RegexOptions.IgnoreCase)) return "$($adtSession.DirSupportFiles)";
            m = Regex.Match(path, @"[\\/]Files[\\/](.+)$", RegexOptions.IgnoreCase);
            if (m.Success) return $@"$($adtSession.DirFiles)\{m.Groups[1].Value.Replace('/', '\\')}";
            if (Regex.IsMatch(path, @"[\\/]Files[\\/]?$", RegexOptions.IgnoreCase)) return "$($adtSession.DirFiles)";
            // A drive root such as "D:\" becomes $env:SystemDrive, and the rest of the path is
            // kept.
            return Regex.Replace(path, @"^[A-Za-z]:\\", _ => @"$env:SystemDrive\");
        }

        // ── Undo / Redo ───────────────────────────────────────────────────────────
        //
        // Undo/redo operates on Text+Caret snapshots. CaptureUndoState() snapshots the
        // current state before any script mutation (add). Undo restores the
        // previous state; Redo re-applies what was undone. When more than 100 entries
        // accumulate, the 80 most recent are kept.

        /// <summary>Button handler — delegates to the shared ScriptUndo/ScriptRedo implementation.</summary>
        private void BtnUndo_Click(object sender, RoutedEventArgs e)
            => ScriptUndo();

        /// <summary>Button handler — delegates to the shared ScriptUndo/ScriptRedo implementation.</summary>
        private void BtnRedo_Click(object sender, RoutedEventArgs e)
            => ScriptRedo();

        private void CaptureUndoState()
        {
            // Snapshots are skipped while a programmatic write is in progress.
            if (_suppressUndoCapture) return;
            _undoStack.Push((TxtScript.Text, TxtScript.CaretIndex));
            // Any new edit clears the redo history.
            _redoStack.Clear();
            // Cap at 100 levels
            if (_undoStack.Count > 100)
            {
                var arr = _undoStack.ToArray();
                _undoStack.Clear();
                // Stack.ToArray lists the newest entry first, so Take(80) keeps the 80 most recent
                // and Reverse pushes them back oldest first, leaving the newest on top again. At
                // 101 entries, the 21 oldest are dropped.
                foreach (var item in arr.Take(80).Reverse()) _undoStack.Push(item);
            }
        }

        /// <summary>
        /// Restores a script text+caret snapshot, resets selection markers and re-flows the
        /// command panels — the one restore path shared by Undo and Redo.
        /// </summary>
        private void RestoreScriptSnapshot(string text, int caret)
        {
            _flushingToScript = true;
            _suppressUndoCapture = true;
            TxtScript.IsReadOnly = false;
            TxtScript.Text = text;
            TxtScript.CaretIndex = Math.Max(0, Math.Min(caret, TxtScript.Text.Length));
            TxtScript.IsReadOnly = true;
            _suppressUndoCapture = false;
            _flushingToScript = false;

            int line = GetCaretLine();
            _savedSelStartLine = line;
            _savedSelEndLine = line;
            _arrowAnchorLine = -1;
            _dragLine = -1;
            MarkScriptDirty();
            UpdateLineNumbers();
            EnsureScriptLineVisible(line);
            HighlightCurrentLine();
            TrySelectCommandFromCurrentLine();
        }

        private void ScriptUndo()
        {
            if (_undoStack.Count == 0) { FlashStatus("Nothing to undo", "#8B92A9"); return; }
            // The current state moves to the redo stack before the older snapshot is restored, so
            // redo can return to it.
            _redoStack.Push((TxtScript.Text, TxtScript.CaretIndex));
            var (text, caret) = _undoStack.Pop();
            RestoreScriptSnapshot(text, caret);
        }

        private void ScriptRedo()
        {
            if (_redoStack.Count == 0) { FlashStatus("Nothing to redo", "#8B92A9"); return; }
            // Redo mirrors undo: the current state goes back onto the undo stack.
            _undoStack.Push((TxtScript.Text, TxtScript.CaretIndex));
            var (text, caret) = _redoStack.Pop();
            RestoreScriptSnapshot(text, caret);
        }

        // ── PSADT module help loader ──────────────────────────────────────────────
        //
        // Each exported function in the deployed PSAppDeployToolkit .psm1 carries a
        // PowerShell comment-based help block (.SYNOPSIS, .DESCRIPTION, .PARAMETER,
        // .EXAMPLE). The block for the selected function is extracted and rendered.

        /// <summary>
        /// The PSAppDeployToolkit.psm1 of the created package, else of the template folder;
        /// null when neither holds one. The path found is remembered.
        /// </summary>
        private string? FindPsm1()
        {
            if (!string.IsNullOrEmpty(_psm1SourcePath) && File.Exists(_psm1SourcePath)) return _psm1SourcePath;
            foreach (var root in new[] { Path.GetDirectoryName(_createdScriptPath ?? ""), TxtTemplatePath?.Text.Trim() })
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                try
                {
                    var hit = Directory.EnumerateFiles(root, "PSAppDeployToolkit.psm1", SearchOption.AllDirectories).FirstOrDefault();
                    if (hit != null) return _psm1SourcePath = hit;
                }
                catch { /* unreadable folder */ }
            }
            return null;
        }

        /// <summary>
        /// Extracts and formats the PowerShell comment-based help block for <paramref name="funcName"/>
        /// from the deployed PSADT module, if it is present.
        /// Returns empty string if the module or the specific function's help is not found.
        /// </summary>
        private string ExtractHelpFromPsm1(string funcName)
        {
            var psm1 = FindPsm1();
            if (psm1 == null) return "";

            try
            {
                var content  = File.ReadAllText(psm1);
                int funcIdx  = content.IndexOf("function " + funcName, StringComparison.OrdinalIgnoreCase);
                if (funcIdx < 0) return "";

                // Find the first <# … #> block after the function keyword
                int blockOpen = content.IndexOf("<#", funcIdx);
                if (blockOpen < 0) return "";
                int blockClose = content.IndexOf("#>", blockOpen + 2);
                if (blockClose < 0) return "";

                var block = content.Substring(blockOpen + 2, blockClose - blockOpen - 2);
                var sb    = new StringBuilder();
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                sb.AppendLine("  " + funcName);
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                sb.AppendLine();

                string GetSection(string tag)
                {
                    // Only the first match of the tag is returned. A section ends at the next
                    // line-leading ".X" tag or at the end of the block.
                    foreach (Match m in Regex.Matches(block,
                        @"\." + tag + @"\s*\r?\n(.*?)(?=\n\s*\.[A-Z]|\z)",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline))
                        return m.Groups[1].Value.Trim();
                    return "";
                }

                IEnumerable<string> GetNamedSections(string tag)
                {
                    // The parameter name must be followed directly by a line break. Each entry ends
                    // at the next tag, at a line starting with '#' or at the end of the block.
                    foreach (Match m in Regex.Matches(block,
                        @"\." + tag + @":?\s+(\S+)\r?\n(.*?)(?=\n\s*\.[A-Z]|\n\s*#|\z)",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline))
                        yield return $"[{m.Groups[1].Value.Trim()}]\n{m.Groups[2].Value.Trim()}";
                }

                var syn = GetSection("SYNOPSIS");
                if (syn.Length > 0) { sb.AppendLine("SYNOPSIS"); sb.AppendLine("────────────────────────────────────"); sb.AppendLine(syn); sb.AppendLine(); }
                var desc = GetSection("DESCRIPTION");
                if (desc.Length > 0) { sb.AppendLine("DESCRIPTION"); sb.AppendLine("────────────────────────────────────"); sb.AppendLine(desc); sb.AppendLine(); }

                var parms = GetNamedSections("PARAMETER").ToList();
                if (parms.Count > 0)
                {
                    sb.AppendLine("PARAMETERS"); sb.AppendLine("────────────────────────────────────");
                    foreach (var p in parms) { sb.AppendLine(p); sb.AppendLine(); }
                }

                var exMatches = Regex.Matches(block,
                    @"\.EXAMPLE\s*\r?\n(.*?)(?=\n\s*\.[A-Z]|\z)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (exMatches.Count > 0)
                {
                    sb.AppendLine("EXAMPLES"); sb.AppendLine("────────────────────────────────────");
                    int n = 1;
                    foreach (Match m in exMatches)
                    {
                        var ex = m.Groups[1].Value;
                        // Normalise line endings, collapse runs of blank lines
                        ex = Regex.Replace(ex, @"\r\n|\r", "\n");
                        // Three or more blank-line breaks collapse to one blank line, so
                        // "a\n\n\n\nb" becomes "a\n\nb".
                        ex = Regex.Replace(ex, @"\n{3,}", "\n\n").Trim();
                        sb.AppendLine($"Example {n++}:"); sb.AppendLine(ex); sb.AppendLine();
                    }
                }

                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                sb.AppendLine("  Source: " + psm1);
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
                // Any read or parse failure yields "", the same as when help is missing.
                return sb.ToString().Trim();
            }
            catch { return ""; }
        }
    }
}
