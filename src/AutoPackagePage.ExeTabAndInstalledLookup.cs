/*
 * Drives the EXE tab of the auto-package page: picking, dropping or typing an install source, an
 * uninstall source and a template folder, and turning a typed source into one concrete installer
 * path. When the source text changes, a file is resolved, a load generation counter is bumped, a
 * display-name load is posted to the dispatcher and a background probe is queued with that
 * generation. Uninstall-source changes write _exeUninstallPath and then call ExeRebuildCommands so
 * the generated commands follow. Static helpers patch PowerShell script text, run a script through
 * powershell.exe, read fields from a JSON file beside the package, and score registry Uninstall
 * keys to find the installed product that matches an exe path or a name.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SwiftPack.Engine;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        // ── PS1 patch helpers ─────────────────────────────────────────────────────
        private static string PatchSessionParam(string content, string paramName,
                                                string value, System.Text.StringBuilder log)
        {
            // Two layouts are tried in order. The first is a `Name = old` line anywhere in the
            // text (multiline anchors), keeping indentation and the `=` part in group 1 and
            // replacing the rest of the line. For example, `    DeployMode = 'Interactive'` with
            // value `'Silent'` becomes `    DeployMode = 'Silent'`. Only the first match is
            // replaced.
            var hashPatt = new System.Text.RegularExpressions.Regex(
                "(?m)^(\\s*" + System.Text.RegularExpressions.Regex.Escape(paramName) + "\\s*=\\s*).*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (hashPatt.IsMatch(content))
            { log.AppendLine($"  Updated {paramName} = {value} (hashtable style)."); return hashPatt.Replace(content, "${1}" + value, 1); }
            // This is the command-line layout: `-Name`, then whitespace, then the rest of that
            // line. The whole remainder of the line is replaced by the new value, including
            // anything that followed it on that line.
            var switchPatt = new System.Text.RegularExpressions.Regex(
                "-" + System.Text.RegularExpressions.Regex.Escape(paramName) + "\\s+[^\\r\\n]+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (switchPatt.IsMatch(content))
            { log.AppendLine($"  Updated -{paramName} {value} (switch style)."); return switchPatt.Replace(content, "-" + paramName + " " + value, 1); }
            // When neither layout is found, the content comes back unchanged with only a warning
            // logged, so callers can chain several patches without checking each one.
            log.AppendLine($"  ⚠ {paramName} not found in script - skipped.");
            return content;
        }

        private static string InjectAfterComment(string content, string commentMarker,
                                                 string lineToInject, System.Text.StringBuilder log)
        {
            // Splitting on '\n' alone leaves '\r' on each line. The TrimEnd below ignores it when
            // matching, and Join restores only '\n', so existing lines keep their '\r' and
            // inserted lines get none.
            var lines = content.Split('\n').ToList();
            for (int i = 0; i < lines.Count; i++)
            {
                // A line matches if it ends with the marker stripped of leading '#' and spaces, or
                // if it contains the full marker anywhere. For example, marker '# Installation'
                // matches any line ending in 'Installation'. Only the first matching line is used.
                if (lines[i].TrimEnd().EndsWith(commentMarker.TrimStart('#').Trim(),
                                                StringComparison.OrdinalIgnoreCase) ||
                    lines[i].Contains(commentMarker, StringComparison.OrdinalIgnoreCase))
                {
                    // Both inserts use the same index, so the injected line goes in first and the
                    // empty string then lands in front of it. The result is the marker line, a
                    // blank line, then the injected line.
                    lines.Insert(i + 1, lineToInject);
                    lines.Insert(i + 1, "");
                    // i is zero-based, so i + 1 is the marker's one-based line number.
                    log.AppendLine($"  Injected after '{commentMarker}' at line {i + 1}.");
                    return string.Join("\n", lines);
                }
            }
            // With no marker, the script is returned as is, and the only trace is this log entry.
            log.AppendLine($"  ⚠ Marker not found: '{commentMarker}' - line not injected.");
            return content;
        }

        // ── IntuneWinAppUtil ──────────────────────────────────────────────────────
        private string RunIntuneWinAppUtil(string sourceFolder, string setupFile,
                                           string outputFolder, System.Text.StringBuilder log,
                                           CancellationToken token = default,
                                           Action<Process>? onProcessStarted = null) =>
            IntuneWinAppUtilRunner.Run(sourceFolder, setupFile, outputFolder, log, token, onProcessStarted);

        // ── PS script runner ──────────────────────────────────────────────────────
        private static void RunPsScript(string scriptContent, System.Text.StringBuilder log,
                                        bool isScript = false)
        {
            // The script goes to a uniquely named temp .ps1 (a GUID without dashes), so separate
            // runs never share a file. The finally block deletes it whether or not PowerShell
            // started.
            string tmp = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), $"sp_auto_{Guid.NewGuid():N}.ps1");
            try
            {
                // The file is written as UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(tmp, scriptContent, new System.Text.UTF8Encoding(false));
                // Profiles and execution policy are bypassed and no window is shown. Both streams
                // are redirected so their text can be copied into the log.
                var psi = new ProcessStartInfo
                {
                    FileName               = "powershell.exe",
                    Arguments              = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{tmp}\"",
                    UseShellExecute        = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    CreateNoWindow         = true
                };
                // Both streams are read to the end before WaitForExit, so the caller blocks until
                // the script finishes. The exit code is not checked; failures show up only as 'PS
                // err:' text in the log.
                using var proc = Process.Start(psi)!;
                string  stdOut = proc.StandardOutput.ReadToEnd();
                string  stdErr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                if (!string.IsNullOrWhiteSpace(stdOut)) log.AppendLine($"  PS: {stdOut.Trim()}");
                if (!string.IsNullOrWhiteSpace(stdErr)) log.AppendLine($"  PS err: {stdErr.Trim()}");
            }
            finally { try { System.IO.File.Delete(tmp); } catch { } }
        }

        // ── Pkg file picker ───────────────────────────────────────────────────────
        private void ExeBtnBrowseFile_Click(object sender, RoutedEventArgs e)
        {
            // Only the text box is set here. ExeTxtSource_TextChanged does the resolving and
            // loading, so typed, dropped and picked sources all follow the same path.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Select Install EXE",
                Filter = "Executable (*.exe)|*.exe|All Files (*.*)|*.*"
            };
            // Cancelling or closing the dialog leaves the current source untouched.
            if (dlg.ShowDialog() != true) return;
            ExeTxtSource.Text = dlg.FileName;
        }

        private void ExeBtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // The owning window's handle is passed so the folder dialog opens as a child of this
            // page's window.
            var hwnd   = new System.Windows.Interop.WindowInteropHelper(
                              System.Windows.Window.GetWindow(this)).Handle;
            string? fl = ShellFolderPicker.Browse(hwnd, "Select Source Folder", @"C:\", true);
            // A null result means the picker was dismissed, and the box keeps its text.
            if (fl != null) ExeTxtSource.Text = fl;
        }

        /// <summary>
        /// Clearing fires TextChanged with an empty source, which is what resets the tab's fields.
        /// </summary>
        private void ExeBtnCancelSource_Click(object sender, RoutedEventArgs e)
            => ExeTxtSource.Clear();

        // ── Uninstall file / folder picker ────────────────────────────────────────
        private void ExeBtnBrowseUninstallFile_Click(object sender, RoutedEventArgs e)
        {
            // Each uninstall setter writes the text box and _exeUninstallPath together, then calls
            // ExeRebuildCommands, so the generated commands switch to the new path immediately.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Select Uninstall EXE",
                Filter = "Executable (*.exe)|*.exe|All Files (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            ExeTxtUninstallSource.Text = dlg.FileName;
            _exeUninstallPath          = dlg.FileName;
            ExeRebuildCommands();
        }

        private void ExeBtnBrowseUninstallFolder_Click(object sender, RoutedEventArgs e)
        {
            var hwnd   = new System.Windows.Interop.WindowInteropHelper(
                              System.Windows.Window.GetWindow(this)).Handle;
            string? fl = ShellFolderPicker.Browse(hwnd, "Select Uninstall Source Folder", @"C:\", true);
            if (fl != null)
            {
                ExeTxtUninstallSource.Text = fl;
                _exeUninstallPath          = fl;
                ExeRebuildCommands();
            }
        }

        /// <summary>
        /// Both the box and the field are emptied before the rebuild, so the commands stop
        /// referring to the old uninstaller.
        /// </summary>
        private void ExeBtnCancelUninstallSource_Click(object sender, RoutedEventArgs e)
        {
            ExeTxtUninstallSource.Clear();
            _exeUninstallPath = "";
            ExeRebuildCommands();
        }

        // ── Uninstall source drag/drop ────────────────────────────────────────────
        private void ExeUninstallSource_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the Copy cursor. Marking the event handled keeps this effect in
            // place.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void ExeUninstallSource_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Only the first dropped item is used, whether it is a file or a folder.
            var p = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            // For a null or empty array nothing changes, but the event is still marked handled.
            if (p?.Length > 0)
            {
                ExeTxtUninstallSource.Text = p[0];
                _exeUninstallPath          = p[0];
                ExeRebuildCommands();
            }
            e.Handled = true;
        }

        // ── Template picker ───────────────────────────────────────────────────────
        private void ExeBtnBrowseTemplate_Click(object sender, RoutedEventArgs e)
        {
            var hwnd   = new System.Windows.Interop.WindowInteropHelper(
                              System.Windows.Window.GetWindow(this)).Handle;
            string? fl = ShellFolderPicker.Browse(hwnd, "Select Template Folder", @"C:\", true);
            if (fl != null) ExeTxtTemplateFolder.Text = fl;
        }
        private void ExeBtnClearTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional makes the clear a no-op when the box is null, but the rebuild
            // still runs.
            ExeTxtTemplateFolder?.Clear();
            ExeRebuildCommands();
        }

        // ── Source text drag/drop ─────────────────────────────────────────────────
        private void ExeTxtSource_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
        private void ExeTxtSource_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // As with the uninstall drop, only the first item is taken; setting Text then triggers
            // the normal TextChanged load.
            var p = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            if (p?.Length > 0) ExeTxtSource.Text = p[0];
            e.Handled = true;
        }

        // ── Source TextChanged ────────────────────────────────────────────────────
        private void ExeTxtSource_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any earlier validation error is hidden as soon as the text changes.
            ExeTxtSourceError.Visibility = Visibility.Collapsed;
            string src = ExeTxtSource.Text.Trim();

            // live-mirror source into independent Header box (detach events to avoid loop)
            if (HdrTxtSource != null && HdrTxtSource.Text != src)
            {
                HdrTxtSource.TextChanged -= HdrTxtSource_TextChanged;
                HdrTxtSource.Text         = src;
                HdrTxtSource.TextChanged += HdrTxtSource_TextChanged;
            }

            // An empty or whitespace source resets the tab and stops here. _sourceFullyLoaded and
            // the generation counter are left as they were.
            if (string.IsNullOrWhiteSpace(src))
            {
                ExeClearFields();
                return;
            }
            // new source — not fully loaded yet
            _sourceFullyLoaded = false;

            // a file with a supported extension is taken as is; a folder is searched for an installer or script
            string resolved = "";
            // A direct file path needs one of these extensions. Any other file, including a single
            // .msi, leaves resolved empty, and folders use their own search order.
            string[] validExts = { ".exe", ".ps1", ".bat", ".cmd" };
            // Folder search order is: .exe at top level, .msi at top level, .exe then .msi in
            // subfolders, .ps1 then .cmd at top level, then .ps1 in subfolders. The first hit
            // wins, so an installer anywhere beats a top-level script. AttributesToSkip = 0
            // includes hidden and system files, which enumeration skips by default. Inaccessible
            // folders are passed over, and FirstOrDefault stops the lazy enumeration at the first
            // file.
            if (System.IO.File.Exists(src) && validExts.Any(ext => src.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                resolved = src;
            else if (System.IO.Directory.Exists(src))
                resolved = System.IO.Directory.GetFiles(src, "*.exe", System.IO.SearchOption.TopDirectoryOnly).FirstOrDefault()
                        ?? System.IO.Directory.GetFiles(src, "*.msi", System.IO.SearchOption.TopDirectoryOnly).FirstOrDefault()
                        ?? System.IO.Directory.EnumerateFiles(src, "*.exe", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).FirstOrDefault()
                        ?? System.IO.Directory.EnumerateFiles(src, "*.msi", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).FirstOrDefault()
                        ?? System.IO.Directory.GetFiles(src, "*.ps1", System.IO.SearchOption.TopDirectoryOnly).FirstOrDefault()
                        ?? System.IO.Directory.GetFiles(src, "*.cmd", System.IO.SearchOption.TopDirectoryOnly).FirstOrDefault()
                        ?? System.IO.Directory.EnumerateFiles(src, "*.ps1", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).FirstOrDefault()
                        ?? "";

            // When nothing resolves, fields and _exePath stay as they were, although
            // _sourceFullyLoaded is now false.
            if (!string.IsNullOrEmpty(resolved))
            {
                // Fields are cleared only when the resolved file differs from _exePath.
                // Re-entering the same path keeps the filled values while still reloading.
                if (!string.Equals(resolved, _exePath, StringComparison.OrdinalIgnoreCase))
                    ExeClearFields();
                _exePath = resolved;
                // Each load takes a new generation, and myGen captures it for the queued probe. A
                // later source change increments _exeLoadGen again, so every probe carries the
                // generation that was current when it was queued.
                int myGen = ++_exeLoadGen;
                // post, not invoke
                Dispatcher.BeginInvoke(() => ExeLoadDisplayName(resolved));
                // probe in background, tagged with this load's generation
                System.Threading.ThreadPool.QueueUserWorkItem(_ => ExeRunProbeAndFill(resolved, myGen));
            }
        }

        // Reads UninstallPath / SilentUninstallParameterEXE from a .json in the folder.
        // Returns "" if no JSON or field missing.
        private static string TryReadJsonUninstallPath(string jsonFolder)
            => TryReadJsonField(jsonFolder, "UninstallPath");

        /// <summary>
        /// Both wrappers go through TryReadJsonField, so they share its failure rules and its
        /// trimming.
        /// </summary>
        private static string TryReadJsonUninstallArgs(string jsonFolder)
            => TryReadJsonField(jsonFolder, "SilentUninstallParameterEXE");

        private static string TryReadJsonField(string jsonFolder, string field)
        {
            // Every failure returns "" instead of throwing: a missing folder, no .json, an
            // unreadable file or malformed JSON. Callers therefore treat "" as "not available".
            try
            {
                if (string.IsNullOrWhiteSpace(jsonFolder) || !Directory.Exists(jsonFolder)) return "";
                // Only the first top-level .json is read. When there are several, GetFiles order
                // decides which one that is.
                string? jsonFile = Directory.GetFiles(jsonFolder, "*.json", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (jsonFile == null) return "";
                string jsonRaw = File.ReadAllText(jsonFile);
                // Case-insensitive names and trailing commas let a hand-edited file such as
                // {"uninstallpath": "x",} still parse.
                var jOpts = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas         = true
                };
                // A JSON null literal gives a null entry, which the ?. chains below turn into "".
                // Values are trimmed before being returned.
                var entry = JsonSerializer.Deserialize<AutoPackageAppEntry>(jsonRaw, jOpts);
                // Only these field names are known. Any other name gives "".
                return field switch
                {
                    "UninstallPath"                => entry?.UninstallPath?.Trim() ?? "",
                    "SilentInstallParameterEXE"    => entry?.SilentInstallParameterEXE?.Trim() ?? "",
                    "SilentUninstallParameterEXE"  => entry?.SilentUninstallParameterEXE?.Trim() ?? "",
                    _                              => ""
                };
            }
            catch { return ""; }
        }

        // Scans HKLM/HKCU Uninstall keys and returns the entry that best matches
        // the exe path or the product name, with its registry and on-disk metadata.
        private static ExeInstalledInfo? LookupInstalledByExe(string exePath, string productNameHint)
        {
            // distinctive product words from a display name — generic/version words
            // (setup, install, free, trial, bare numbers) are dropped since they'd match too loosely
            static string[] SigWords(string cr) => cr
                .Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 3
                    && !System.Text.RegularExpressions.Regex.IsMatch(w, @"^\d[\d.]*$")
                    && !new[] { "setup", "install", "installer", "free", "trial", "version", "portable" }
                        .Contains(w.ToLowerInvariant()))
                .Select(w => w.ToLowerInvariant())
                .ToArray();

            // The three roots are scanned in this order. The bool marks the WOW6432Node view and
            // becomes Is32Bit. Only a strictly higher score replaces the best, so on a tie the key
            // found first is kept: 64-bit HKLM beats the 32-bit view, and both beat HKCU.
            var roots = new[]
            {
                (Microsoft.Win32.Registry.LocalMachine,
                 @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",             false),
                (Microsoft.Win32.Registry.LocalMachine,
                 @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", true),
                (Microsoft.Win32.Registry.CurrentUser,
                 @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",             false),
            };

            // Starting bestScore at 0 means a key counts only if some rule scores it. For example,
            // 'Photo-Editor-setup-2.1.exe' loses everything from '-setup' on and then its
            // punctuation, giving exeStem 'photoeditor'. A hint of 'Photo Editor 2.1 Free' gives
            // sig words photo and editor, because '2.1' is numeric and 'free' is excluded.
            ExeInstalledInfo? best      = null;
            int               bestScore = 0;
            // strip installer tokens (setup/install/installer/winX/x64/x86/version) then remaining punctuation
            string exeStem = System.Text.RegularExpressions.Regex.Replace(
                                System.Text.RegularExpressions.Regex.Replace(
                                    System.IO.Path.GetFileNameWithoutExtension(exePath),
                                    @"[-_.\s]?(setup|install|installer|win\d+|x64|x86|\d[\d.\-]*).*$", "",
                                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                                .Trim(), @"[\s\-_.]", "").ToLowerInvariant();
            // distinctive words from the product name hint
            string[] nameSigWords = SigWords(productNameHint);

            foreach (var (hive, path, wow) in roots)
            {
                try
                {
                    using var rootKey = hive.OpenSubKey(path);
                    // A root that does not exist opens as null and is skipped.
                    if (rootKey == null) continue;

                    foreach (string subKeyName in rootKey.GetSubKeyNames())
                    {
                        // Each subkey has its own try, as each root does, so one unreadable key is
                        // skipped without ending the scan.
                        try
                        {
                            using var subKey = rootKey.OpenSubKey(subKeyName);
                            if (subKey == null) continue;

                            string dispName = subKey.GetValue("DisplayName") as string ?? "";
                            // A key without a DisplayName can never become the result.
                            if (string.IsNullOrWhiteSpace(dispName)) continue;

                            // score this candidate — exact exe path > name match > install dir match
                            int    score    = 0;
                            // DisplayIcon usually points to the main application exe registered by the installer
                            string icon0    = ((subKey.GetValue("DisplayIcon") as string ?? "")
                                               .Split(',')[0].Trim().Trim('"'));
                            // icon0 is DisplayIcon up to the first comma (the icon index), with
                            // quotes removed. The path rules come first: 10 when it is exactly the
                            // exe, 6 when it is another file in the same folder.
                            if (!string.IsNullOrWhiteSpace(exePath) && !string.IsNullOrWhiteSpace(icon0))
                            {
                                if (string.Equals(icon0, exePath, StringComparison.OrdinalIgnoreCase)) score  = 10;
                                else if (string.Equals(System.IO.Path.GetDirectoryName(icon0),
                                                       System.IO.Path.GetDirectoryName(exePath),
                                                       StringComparison.OrdinalIgnoreCase)) score            = 6;
                            }
                            // The name rules run only if no path rule scored: 8 for an equal
                            // DisplayName, 4 if either name contains the other, otherwise a word
                            // rule worth 5.
                            if (score == 0 && !string.IsNullOrWhiteSpace(productNameHint))
                            {
                                if (string.Equals(dispName, productNameHint, StringComparison.OrdinalIgnoreCase)) score  = 8;
                                else if (dispName.Contains(productNameHint, StringComparison.OrdinalIgnoreCase)
                                      || productNameHint.Contains(dispName, StringComparison.OrdinalIgnoreCase)) score  = 4;
                                else if (nameSigWords.Length >= 2)
                                {
                                    // also match if ≥half the hint's distinctive name words appear in the display name
                                    string dispNameLow = dispName.ToLowerInvariant();
                                    int    nameMatches = nameSigWords.Count(w => dispNameLow.Contains(w));
                                    // Length / 2 rounds down. With 5 sig words, 2 matches suffice;
                                    // with 2 words, both must match, which the floor of 2 also
                                    // demands. The word test is a plain substring check, so
                                    // 'photo' also matches 'Photography'.
                                    if (nameMatches >= 2 && nameMatches >= nameSigWords.Length / 2) score = 5;
                                }
                            }
                            // The stem rule runs only when nothing else scored and the stem has at
                            // least 3 characters.
                            if (score == 0 && exeStem.Length >= 3)
                            {
                                // alnum-only compare of the exe stem against the display name;
                                // short stems must match as a whole word
                                string fa = System.Text.RegularExpressions.Regex.Replace(dispName, @"[\s\-_.]", "").ToLowerInvariant();
                                // fa is the whole display name and fb its first word, both
                                // lowercased with spaces and punctuation removed. A stem of 4+
                                // characters matches if fa contains it or it contains fb, and fb
                                // needs 3+ characters. For example, stem 'photoeditor' against
                                // 'Photo Editor 2.1' gives fa 'photoeditor21', a match. A
                                // 3-character stem must stand between start, end, whitespace, '-',
                                // '_' or parentheses, so 'abc' matches 'ABC Tools' but not
                                // 'Abcdef'.
                                string fb = System.Text.RegularExpressions.Regex.Replace(dispName.Split(' ')[0], @"[\s\-_.]", "").ToLowerInvariant();
                                bool matched;
                                if (exeStem.Length >= 4)
                                    matched = fb.Length >= 3 && (fa.Contains(exeStem, StringComparison.OrdinalIgnoreCase) || exeStem.Contains(fb, StringComparison.OrdinalIgnoreCase));
                                else
                                    matched = System.Text.RegularExpressions.Regex.IsMatch(dispName.ToLowerInvariant(), @"(^|[\s\-_(])" + System.Text.RegularExpressions.Regex.Escape(exeStem) + @"($|[\s\-_)])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                if (matched) score  = 4;
                            }
                            // Ties and lower scores stop here, before any file system work. Only a
                            // strictly better candidate pays for reading metadata, scanning
                            // directories and reading versions.
                            if (score <= bestScore) continue;

                            // this candidate is the best so far — collect its registry metadata
                            string dispVer    = subKey.GetValue("DisplayVersion")    as string ?? "";
                            string publisher  = subKey.GetValue("Publisher")         as string ?? "";
                            // The trailing separator is trimmed so the value has one form whether
                            // or not the installer wrote a final backslash.
                            string installLoc = (subKey.GetValue("InstallLocation")  as string ?? "")
                                                .TrimEnd(System.IO.Path.DirectorySeparatorChar);
                            string uninstStr  = subKey.GetValue("UninstallString")  as string ?? "";
                            string quietStr   = subKey.GetValue("QuietUninstallString") as string ?? "";

                            // derive installLoc from DisplayIcon path if InstallLocation was absent
                            if (string.IsNullOrWhiteSpace(installLoc) && icon0.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                installLoc = (System.IO.Path.GetDirectoryName(icon0) ?? "")
                                             .TrimEnd(System.IO.Path.DirectorySeparatorChar);

                            // derive installLoc from UninstallString .exe path if still empty
                            if (string.IsNullOrWhiteSpace(installLoc) && !string.IsNullOrWhiteSpace(uninstStr))
                            {
                                // This fallback works only when UninstallString is a bare,
                                // optionally quoted exe path. A string with arguments fails the
                                // .exe or File.Exists test and is skipped.
                                string unstripped = uninstStr.Trim().Trim('"');
                                if (unstripped.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                    && System.IO.File.Exists(unstripped))
                                    installLoc = (System.IO.Path.GetDirectoryName(unstripped) ?? "")
                                                 .TrimEnd(System.IO.Path.DirectorySeparatorChar);
                            }

                            // find the winningExe — the DisplayIcon exe if it exists on disk, else the most likely exe in installLoc
                            string winningExe = "";
                            // The DisplayIcon exe is preferred only if it exists on disk.
                            // Otherwise the top-level exes in installLoc are ranked.
                            if (!string.IsNullOrWhiteSpace(icon0)
                                && icon0.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                && System.IO.File.Exists(icon0))
                                winningExe = icon0;
                            else if (!string.IsNullOrWhiteSpace(installLoc)
                                && System.IO.Directory.Exists(installLoc))
                            {
                                // pick exe whose name best matches display name words; skip uninstall-named exes
                                string[] dispWords = SigWords(dispName);
                                // Files whose names start with 'unins' are excluded. Ranking is by
                                // the number of display-name sig words in the file name, then by
                                // the larger file. For 'Photo Editor', photoeditor.exe (2 words)
                                // beats helper.exe (0) whatever their sizes.
                                var candidates = System.IO.Directory
                                    .GetFiles(installLoc, "*.exe", System.IO.SearchOption.TopDirectoryOnly)
                                    .Where(f => !System.IO.Path.GetFileNameWithoutExtension(f)
                                                   .StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                                    .ToArray();
                                if (candidates.Length > 0)
                                    winningExe = candidates
                                        .OrderByDescending(f =>
                                        {
                                            string fn = System.IO.Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                                            return dispWords.Count(w => fn.Contains(w));
                                        })
                                        .ThenByDescending(f => new System.IO.FileInfo(f).Length)
                                        .First();
                            }

                            // If nothing was found on disk, the result falls back to the exe being
                            // looked up.
                            if (string.IsNullOrWhiteSpace(winningExe))
                                winningExe = exePath;

                            // fallback: resolve the main exe from Start Menu shortcuts by display name
                            if (string.IsNullOrWhiteSpace(winningExe) || !System.IO.File.Exists(winningExe))
                            {
                                // Shortcuts are consulted only when winningExe is empty or missing
                                // on disk. An empty result keeps the current value.
                                string shortcutFound = ResolveMainExeFromShortcuts(dispName);
                                if (!string.IsNullOrWhiteSpace(shortcutFound)) winningExe = shortcutFound;
                            }

                            // read version from the PE of the winning exe on disk
                            string productVersion = "";
                            if (!string.IsNullOrWhiteSpace(winningExe) && System.IO.File.Exists(winningExe))
                            {
                                try
                                {
                                    var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(winningExe);
                                    productVersion = (fvi.FileMajorPart > 0 || fvi.FileMinorPart > 0
                                                   || fvi.FileBuildPart > 0 || fvi.FilePrivatePart > 0)
                                        ? $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}.{fvi.FilePrivatePart}"
                                        : (fvi.FileVersion?.Trim() ?? "");
                                }
                                catch { /* PE read failed — leave productVersion empty */ }
                            }

                            // Only the hive goes into the key path, not the registry view; Is32Bit
                            // carries the view. A result looks like
                            // HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\...\Uninstall\ followed by
                            // the subkey name.
                            string hiveName = hive == Microsoft.Win32.Registry.CurrentUser
                                ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";

                            // best and bestScore change together only after all metadata has been
                            // gathered. An exception while gathering is swallowed and leaves the
                            // previous best in place.
                            bestScore = score;
                            best      = new ExeInstalledInfo(
                                DisplayName:      dispName,
                                Publisher:        publisher,
                                DisplayVersion:   dispVer,
                                InstallLocation:  installLoc,
                                MainExePath:      winningExe,
                                MainExeVersion:   productVersion,
                                UninstallString:  uninstStr,
                                QuietUninstallString: quietStr,
                                RegKeyPath:       hiveName + "\\" + path + "\\" + subKeyName,
                                Is32Bit:          wow);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // reject weak matches (score below 4)
            if (bestScore < 4) return null;
            // Every score assigned above is 4 or more, so a non-null result here is the first key
            // to reach the highest score.
            return best;
        }
    }
}
