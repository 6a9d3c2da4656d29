using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using SwiftPack.Views;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        // ── Script file load ─────────────────────────────────────────────────

        // Read extra MSI properties (ProductCode, ProductName, ProductVersion) on a
        // dedicated STA thread. Returns empty strings if unavailable.
        private static (string ProductCode, string Manufacturer, string Name, string Version)
            ReadMsiAllProperties(string msiPath)
        {
            string pc = "", mfr = "", name = "", ver = "";
            var t = new System.Threading.Thread(() =>
            {
                dynamic? installer = null, database = null, view = null;
                try
                {
                    var t2 = System.Type.GetTypeFromProgID("WindowsInstaller.Installer")!;
                    installer = System.Activator.CreateInstance(t2)!;
                    // The second argument 0 opens the database read-only, so the MSI file is never
                    // modified.
                    database = t2.InvokeMember("OpenDatabase",
                        System.Reflection.BindingFlags.InvokeMethod, null, installer,
                        new object[] { msiPath, 0 })!;
                    view = database.GetType().InvokeMember("OpenView",
                        System.Reflection.BindingFlags.InvokeMethod, null, database,
                        new object[] { "SELECT Property,Value FROM Property" })!;
                    var vt = view.GetType();
                    vt.InvokeMember("Execute",
                        System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                    while (true)
                    {
                        dynamic? rec = vt.InvokeMember("Fetch",
                            System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                        // Fetch returns null once the view has no more rows. This is the normal
                        // end of the loop.
                        if (rec == null) break;
                        var rt = rec.GetType();
                        string key = rt.InvokeMember("StringData",
                            System.Reflection.BindingFlags.GetProperty, null, rec,
                            new object[] { 1 }) as string ?? "";
                        string val = rt.InvokeMember("StringData",
                            System.Reflection.BindingFlags.GetProperty, null, rec,
                            new object[] { 2 }) as string ?? "";
                        // Each fetched record is released straight away, so a long Property table
                        // does not pile up COM references until the view is closed.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(rec);
                        // Only the first non-empty value for each property is kept, and values are
                        // trimmed. A repeated or blank row cannot overwrite an earlier hit.
                        if (key == "ProductCode"    && pc   == "") pc   = val.Trim();
                        if (key == "Manufacturer"   && mfr  == "") mfr  = val.Trim();
                        if (key == "ProductName"    && name == "") name = val.Trim();
                        if (key == "ProductVersion" && ver  == "") ver  = val.Trim();
                        // Stops fetching as soon as all four properties are found, so large
                        // Property tables are not scanned to the end.
                        if (pc != "" && mfr != "" && name != "" && ver != "") break;
                    }
                }
                catch { }
                finally
                {
                    // Releases in reverse order of creation: view, then database, then installer.
                    // Each release has its own try, so one failure does not skip the others.
                    if (view != null)      { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(view);      } catch { } }
                    if (database != null)  { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(database);  } catch { } }
                    if (installer != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(installer); } catch { } }
                }
            });
            // Windows Installer automation objects are apartment-threaded, so this worker thread
            // is marked STA before Start; SetApartmentState throws once the thread has started.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            // As a background thread it cannot keep the process alive if the caller is torn down
            // while the query is still running.
            t.IsBackground = true;
            t.Start();
            // Join blocks the caller until the worker finishes, so the method stays synchronous.
            // The locals captured by the lambda are only read after this point.
            t.Join();
            return (pc, mfr, name, ver);
        }

        // Extract Manufacturer, ProductName, and ProductVersion
        // from an MSI's Property table using Windows Installer COM interop.
        // Falls back to empty strings if the MSI cannot be read.
        // MUST be called on an STA thread — the MSI COM object is apartment-threaded
        // and will hang the WPF UI thread if called directly from async/await context.
        private static (string Manufacturer, string ProductName, string ProductVersion)
            ReadMsiProperties(string msiPath)
        {
            // Same read as ReadMsiAllProperties without the ProductCode and without its own
            // thread. The thread-affinity rule in the header falls on the caller.
            string mfr = "", prod = "", ver = "";
            dynamic? installer = null, db = null, view = null;
            try
            {
                var t = System.Type.GetTypeFromProgID("WindowsInstaller.Installer")!;
                installer = System.Activator.CreateInstance(t)!;
                db = t.InvokeMember("OpenDatabase",
                    System.Reflection.BindingFlags.InvokeMethod, null, installer,
                    new object[] { msiPath, 0 })!;
                view = db.GetType().InvokeMember("OpenView",
                    System.Reflection.BindingFlags.InvokeMethod, null, db,
                    new object[] { "SELECT Property,Value FROM Property" })!;
                var viewType = view.GetType();
                viewType.InvokeMember("Execute",
                    System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                while (true)
                {
                    dynamic? record = viewType.InvokeMember("Fetch",
                        System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                    if (record == null) break;
                    var rt = record.GetType();
                    string key = rt.InvokeMember("StringData",
                        System.Reflection.BindingFlags.GetProperty, null, record,
                        new object[] { 1 }) as string ?? "";
                    string val = rt.InvokeMember("StringData",
                        System.Reflection.BindingFlags.GetProperty, null, record,
                        new object[] { 2 }) as string ?? "";
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(record);
                    if (key == "Manufacturer"   && mfr  == "") mfr  = val.Trim();
                    if (key == "ProductName"    && prod == "") prod = val.Trim();
                    if (key == "ProductVersion" && ver  == "") ver  = val.Trim();
                    // Stops once the three wanted properties are filled. With no ProductCode to
                    // wait for, this can end earlier than the four-field version.
                    if (mfr != "" && prod != "" && ver != "") break;
                }
            }
            catch { }
            finally
            {
                if (view      != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(view);      } catch { } }
                if (db        != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(db);        } catch { } }
                if (installer != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(installer); } catch { } }
            }
            return (mfr, prod, ver);
        }

        // Build the $ scriptAppName comment line: "# Publisher Name Version"
        // productCode is the MSI ProductCode (e.g. {guid}) — used to look up the
        // Uninstall registry key for the real Publisher, DisplayName, DisplayVersion
        // which are more accurate than the MSI Property table values.
        private static string BuildAppComment(string productCode,
            string msiMfr, string msiProd, string msiVer)
        {
            // Try to read from the Uninstall registry key first — most accurate
            string regPublisher = "", regName = "", regVersion = "";
            // With a blank ProductCode the registry is skipped and the result comes only from the
            // MSI values.
            if (!string.IsNullOrWhiteSpace(productCode))
            {
                // Check 64-bit, 32-bit/Wow, and per-user uninstall roots
                var roots = new[]
                {
                    (Microsoft.Win32.Registry.LocalMachine,
                     @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Microsoft.Win32.Registry.LocalMachine,
                     @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Microsoft.Win32.Registry.CurrentUser,
                     @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
                };
                foreach (var (hive, root) in roots)
                {
                    try
                    {
                        // The Uninstall subkey is named by the ProductCode itself, e.g.
                        // Uninstall\{guid}. A missing key yields null rather than throwing, so
                        // that root is skipped.
                        using var key = hive.OpenSubKey($@"{root}\{productCode}");
                        if (key == null) continue;
                        regPublisher = key.GetValue("Publisher")     as string ?? "";
                        regName      = key.GetValue("DisplayName")   as string ?? "";
                        regVersion   = key.GetValue("DisplayVersion") as string ?? "";
                        // Roots are tried in the order listed. The loop stops at the first key
                        // with a DisplayName. A key without one still leaves its Publisher and
                        // Version in place until a later root overwrites them.
                        if (!string.IsNullOrWhiteSpace(regName)) break;
                    }
                    catch { }
                }
            }
            // Merge registry + MSI, registry wins
            string pub  = !string.IsNullOrWhiteSpace(regPublisher) ? regPublisher : msiMfr;
            // Each field falls back to the MSI value on its own. A registry name with an MSI
            // version can therefore be mixed in one comment.
            string nm   = !string.IsNullOrWhiteSpace(regName)      ? regName      : msiProd;
            string ver  = !string.IsNullOrWhiteSpace(regVersion)   ? regVersion   : msiVer;

            // Build "Publisher Name Version"
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(pub)) parts.Add(pub);
            if (!string.IsNullOrWhiteSpace(nm))  parts.Add(nm);
            if (!string.IsNullOrWhiteSpace(ver)) parts.Add(ver);
            // Blank parts are dropped rather than leaving double spaces. For example, publisher
            // "Acme", name empty and version "2.1" gives "# Acme 2.1". All three blank gives "",
            // not a bare "#".
            return parts.Count > 0 ? "# " + string.Join(" ", parts) : "";
        }

        // Replace the contents of TxtScript with the content of the file at scriptPath.
        // Sets _scriptDirty = false, reveals the editor, hides the empty-state panel.
        private void LoadScriptIntoEditor(string scriptPath)
        {
            // A missing file is ignored silently, and the editor and path labels keep their
            // previous content.
            if (!File.Exists(scriptPath)) return;
            // Line endings are normalised to "\n" so that line and character indexes in the editor
            // do not depend on the file's CRLF or CR style.
            string content = File.ReadAllText(scriptPath, Encoding.UTF8)
                    .Replace("\r\n", "\n").Replace("\r", "\n");
            // This flag makes TrySelectCommandFromCurrentLine return early, so caret and text
            // events raised by the bulk Text assignment do not drive the parameter panel.
            _flushingToScript = true;
            try
            {
                // The editor is read-only outside this block. It is unlocked only for the
                // assignment, and the finally still clears the flag if setting Text throws.
                TxtScript.IsReadOnly = false;
                TxtScript.Text       = content;
                TxtScript.IsReadOnly = true;
            }
            finally { _flushingToScript = false; }
            TxtScriptPath.Text     = scriptPath;
            TxtScriptFileName.Text = System.IO.Path.GetFileName(scriptPath);
            _scriptDirty           = false;
            TxtScriptDirty.Visibility = Visibility.Collapsed;
            // A script is loaded, so hide the empty-state panel
            PanelNoScript.Visibility = Visibility.Collapsed;
            // Reset range selection — different file, previous offsets meaningless
            _savedSelStartLine = 0;
            _savedSelEndLine   = 0;
            _arrowAnchorLine   = -1;
            _dragLine          = -1;
            // Line numbers are refreshed only after the new text is in place, because they depend
            // on the new line count.
            UpdateLineNumbers();
            HighlightCurrentLine();
        }

        // ===========================================================================
        // LEFT PANEL - Commands
        //   Search: case-insensitive Contains on name and synopsis
        // ===========================================================================

        // ── Command search ───────────────────────────────────────────────────

        private void TxtCmdSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string q = TxtCmdSearch.Text;

            // Toggle clear (✕) button visibility
            BtnClearCmdSearch.Visibility = string.IsNullOrEmpty(q)
                ? Visibility.Collapsed : Visibility.Visible;

            // Sync the WPF watermark hint with the TextBox
            if (TxtCmdSearchWatermark != null)
                TxtCmdSearchWatermark.Visibility = string.IsNullOrEmpty(q)
                    ? Visibility.Visible : Visibility.Collapsed;

            ApplyCmdFilter(q);
        }

        private void TxtCmdSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Re-applies the current text on Enter. The filter normally runs already from
                // TextChanged.
                ApplyCmdFilter(TxtCmdSearch.Text);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                // Clearing the text raises TextChanged, which resets the filter, the clear button
                // and the watermark.
                TxtCmdSearch.Clear();
                e.Handled = true;
            }
        }

        private void BtnClearCmdSearch_Click(object sender, RoutedEventArgs e)
        {
            TxtCmdSearch.Clear();
            BtnClearCmdSearch.Visibility = Visibility.Collapsed;
            if (TxtCmdSearchWatermark != null)
                TxtCmdSearchWatermark.Visibility = Visibility.Visible;
        }

        // Filter the command list by name or synopsis and rebind the list box.
        private void ApplyCmdFilter(string q)
        {
            q = q.Trim();
            // An empty or whitespace-only query shows all functions as a copy. Otherwise the query
            // must match part of either the Name or the Synopsis.
            _filteredFuncs = string.IsNullOrEmpty(q)
                ? _allFunctions.ToList()
                : _allFunctions.Where(f =>
                    f.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    f.Synopsis.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            // Reset ItemsSource so the list box refreshes
            LstCommands.ItemsSource = null;
            LstCommands.ItemsSource = _filteredFuncs;
        }

        // Auto-select Add-PSScript in the left panel and build its param panel when the
        // cursor is on a blank/empty line. lineIdx is the current cursor line index.
        private void SelectAddPSScript(int lineIdx, string content)
        {
            var addPSScript = _allFunctions.FirstOrDefault(f =>
                string.Equals(f.Name, "Add-PSScript", StringComparison.OrdinalIgnoreCase));
            // Without an Add-PSScript entry in the list there is nothing to fall back to, so the
            // panel is cleared instead.
            if (addPSScript == null) { ClearParamPanel(); return; }

            // An empty line clears the sync line (-1), so the panel is not written back to that
            // blank line.
            _syncLineIndex = string.IsNullOrWhiteSpace(content) ? -1 : lineIdx;

            var currentCmd = LstCommands.SelectedItem as AdtFunction;
            bool alreadySelected = currentCmd != null &&
                string.Equals(currentCmd.Name, "Add-PSScript", StringComparison.OrdinalIgnoreCase);

            // When the selection changes, SelectionChanged rebuilds the panel and would overwrite
            // values injected now. Parsing is therefore deferred to Loaded priority, after the
            // rebuild.
            if (!alreadySelected)
            {
                LstCommands.SelectedItem = addPSScript;
                LstCommands.ScrollIntoView(addPSScript);
                // SelectionChanged is async — fires after this method returns.
                // InvokeAsync at Loaded priority ensures the panel rebuild
                // completes before we inject the line params on top.
                Dispatcher.InvokeAsync(() =>
                {
                    ParseAndPopulateParamsFromLine(content);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                // Same command already selected — panel is already built.
                // No rebuild needed, just inject the line params.
                TxtParamHeader.Text = addPSScript.Name;
                TxtParamHeader.SetResourceReference(TextBlock.ForegroundProperty, "NavIconIntuneFgBrush");
                TxtParamPlaceholder.Visibility = Visibility.Collapsed;
                ParseAndPopulateParamsFromLine(content);
            }
        }

        // Called from TxtScript cursor events - finds the command on the cursor's line
        // and silently selects it in the left panel (without re-running SelectionChanged)
        private void TrySelectCommandFromCurrentLine()
        {
            // The checks on null controls guard calls made before the page's controls have been
            // created.
            if (_flushingToScript) return;   // suppress during file-load flush
            if (TxtScript == null || LstCommands == null) return;
            try
            {
                int caretIdx = TxtScript.CaretIndex;
                string text  = TxtScript.Text;
                if (string.IsNullOrEmpty(text)) return;

                int lineIdx   = TxtScript.GetLineIndexFromCharacterIndex(caretIdx);
                int lineStart = TxtScript.GetCharacterIndexFromLineIndex(lineIdx);
                int lineEnd   = (lineIdx + 1 < TxtScript.LineCount)
                    ? TxtScript.GetCharacterIndexFromLineIndex(lineIdx + 1)
                    : text.Length;

                // Math.Max keeps the length non-negative if the index lookups disagree with the
                // text. Any remaining failure is swallowed by the catch below.
                string lineText = text.Substring(lineStart, Math.Max(0, lineEnd - lineStart)).Trim();

                // Skip comment lines that start with # (e.g. "# Do not modify section below")
                // We do NOT skip $ lines - they can be array declarations that contain command names
                lineText = lineText.TrimStart('#', ' ', '\t');
                // A line holding only '#' characters and spaces also counts as blank here.
                if (string.IsNullOrWhiteSpace(lineText))
                {
                    // Blank line: if a panel reset is pending, fully rebuild the panel
                    // for the selected command so the param slots are fresh.
                    // Otherwise fall back to Add-PSScript.
                    if (_resetPanelOnNextBlank && _selectedFunc != null)
                    {
                        _resetPanelOnNextBlank = false;
                        BuildParamPanel(_selectedFunc);
                        return;
                    }
                    SelectAddPSScript(lineIdx, "");
                    return;
                }
                // Strip leading $VarName = assignment prefix so Set-ADTXxx on
                // $RegKeyChanges = Set-ADTRegistryKey -Key ... is still detected
                string lineTextStripped = lineText;
                // Only the parsed copy loses the "$Name = " prefix. lineTextStripped keeps it for
                // the parameter parser.
                var assignMatch = System.Text.RegularExpressions.Regex.Match(
                    lineText, @"^\$[\w]+\s*=\s*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (assignMatch.Success)
                    lineText = lineText.Substring(assignMatch.Length).TrimStart();
                // The token is split after a blank-line check, so index 0 always exists.
                // Surrounding quotes are stripped before name matching.
                string token = lineText.Split(new[] { ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries)[0].Trim('"', '\'');

                // Exact function name match only
                var match = _allFunctions.FirstOrDefault(f =>
                    string.Equals(f.Name, token, StringComparison.OrdinalIgnoreCase));

                if (match == null)
                {
                    // Token not in the functions list — most likely a package variable name.
                    // Treat as Add-PSScript with that line content so the
                    // user can edit it without retyping anything.
                    SelectAddPSScript(lineIdx, lineTextStripped);
                    return;
                }

                // Clear search if it would hide the command we just found in the script
                if (!_filteredFuncs.Any(f => string.Equals(f.Name, match.Name, StringComparison.OrdinalIgnoreCase)))
                    TxtCmdSearch?.Clear();

                // Set _syncLineIndex BEFORE SelectionChanged fires — otherwise
                // SelectionChanged resets it to -1 (cursor moved to line 0, no match)
                _syncLineIndex = lineIdx;

                // Silently move left panel selection now that search (if any) is clear
                if (LstCommands.SelectedItem is not AdtFunction current ||
                    !string.Equals(current.Name, match.Name, StringComparison.OrdinalIgnoreCase))
                {
                    LstCommands.SelectedItem = match;
                    LstCommands.ScrollIntoView(match);
                }

                // Always parse and populate params from the clicked line.
                // SelectionChanged is async (fires via layout pass), so we cannot rely on
                // it firing synchronously here. ParseAndPopulateParamsFromLine reads line
                // text directly - works whether or not SelectionChanged has rebuilt the panel yet.
                // Pass the stripped lineText (has $assignment removed) so named params
                // like -Key "..." :: -Name "..." load correctly in the left panel.
                ParseAndPopulateParamsFromLine(lineTextStripped);
            }
            catch { }
        }

        // ── Parameter panel ──────────────────────────────────────────────────

        // Clear all param controls back to defaults and remove any extra
        // controls added after the first two children of the panel.
        // Called when the cursor lands on a blank line.
        private void ClearParamPanel()
        {
            // This flag is held for the whole reset so handlers on the parameter controls do not
            // write stale values back while they are cleared.
            _syncingParams = true;
            _syncLineIndex = -1;
            _selectedFunc  = null;
            // A null selection makes LstCommands_SelectionChanged return early, so this does not
            // trigger a panel rebuild.
            LstCommands.SelectedItem = null;
            _paramControls.Clear();

            // --- Restore PanelParams as the _col2ScrollViewer content ---
            if (_col2ScrollViewer != null &&
                !ReferenceEquals(_col2ScrollViewer.Content, PanelParams))
            {
                _col2ScrollViewer.Content = PanelParams;
                _col2ScrollViewer.VerticalScrollBarVisibility   = ScrollBarVisibility.Auto;
                _col2ScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            _varNameControl = null;

            // --- Strip extra controls ---
            // The first two children are kept; anything after them is removed.
            if (PanelParams != null)
                while (PanelParams.Children.Count > 2)
                    PanelParams.Children.RemoveAt(PanelParams.Children.Count - 1);

            // --- Reset header and controls to initial state ---
            if (TxtParamHeader != null)
            {
                TxtParamHeader.Text = "← Select a command from the left panel.";
                TxtParamHeader.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            }

            if (TxtParamPlaceholder != null)
                TxtParamPlaceholder.Visibility = Visibility.Collapsed;

            if (BtnAddToScript != null) BtnAddToScript.IsEnabled = false;

            _syncingParams = false;
        }

        private void LstCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var func = LstCommands.SelectedItem as AdtFunction;
            // A null or non-command selection, such as one from ClearParamPanel, leaves the panel
            // as it is.
            if (func == null) return;

            // When the user picks a different command from the left panel we own the panel —
            // reset _syncLineIndex immediately so BuildParamPanel does NOT try to
            // re-sync values from the (possibly unrelated) current line.
            if (_syncLineIndex >= 0 &&
                _selectedFunc != null &&
                !string.Equals(_selectedFunc.Name, func.Name, StringComparison.OrdinalIgnoreCase))
            {
                _syncLineIndex = -1;
            }

            _selectedFunc = func;

            TxtParamHeader.Text = func.Name;
            TxtParamHeader.SetResourceReference(TextBlock.ForegroundProperty, "NavIconIntuneFgBrush");
            TxtParamPlaceholder.Visibility = Visibility.Collapsed;

            BuildParamPanel(func);
            // The Add button is enabled only after the panel has been built for the chosen
            // command.
            BtnAddToScript.IsEnabled = true;
        }
    }
}
