using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Media.TextFormatting;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Clicking beside the text of a path box puts the caret at the nearer end of the path
        /// and starts a drag-to-select from there.
        /// </summary>
        private void PathBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb || string.IsNullOrEmpty(tb.Text)) return;

            var mousePos = e.GetPosition(tb);
            // If the click lands on a character, the method returns without marking the event
            // handled, so the TextBox places the caret normally.
            if (tb.GetCharacterIndexFromPoint(mousePos, false) != -1) return; // clicked on text → normal caret placement

            var endRect = tb.GetRectFromCharacterIndex(tb.Text.Length);
            tb.GetRectFromCharacterIndex(0); // touch start for symmetry
            // Only two anchors are possible: the end of the text when the click is at or right of
            // the last character's left edge, otherwise the start.
            int anchor = mousePos.X >= endRect.Left ? tb.Text.Length : 0;

            if (!tb.IsFocused) tb.Focus();
            tb.Select(anchor, 0);
            if (anchor == 0)
                tb.ScrollToHome(); // show start of path
            else
                tb.ScrollToEnd();  // show end of path

            // Marking the event handled stops the TextBox from running its own click handling,
            // which would override the selection set above.
            e.Handled = true;

            // Capture keeps move and up events coming to this box while the pointer is outside it,
            // so the drag selection can continue. Both handlers unsubscribe themselves on
            // button-up, so each click adds only one pair.
            tb.CaptureMouse();
            MouseEventHandler? moveHandler = null;
            MouseButtonEventHandler? upHandler = null;
            moveHandler = (s, me) =>
            {
                var t = s as TextBox;
                if (t == null) return;
                var pos = me.GetPosition(t);
                int newPos = t.GetCharacterIndexFromPoint(pos, snapToText: true);
                var er = t.GetRectFromCharacterIndex(t.Text.Length);
                // Past either end of the text, the selection snaps to that end, so dragging beyond
                // the visible text selects through to the end or the start.
                if (pos.X >= er.Left) newPos = t.Text.Length;
                var sr = t.GetRectFromCharacterIndex(0);
                if (pos.X <= sr.Left) newPos = 0;
                int start = Math.Min(anchor, newPos);
                // The selection runs from the fixed anchor to the pointer in either direction. For
                // example, anchor 10 and pointer 4 select start 4, length 6.
                int len = Math.Abs(newPos - anchor);
                t.Select(start, len);
                me.Handled = true;
            };
            upHandler = (s, me) =>
            {
                var t = s as TextBox;
                if (t == null) return;
                t.ReleaseMouseCapture();
                t.PreviewMouseMove -= moveHandler;
                t.PreviewMouseLeftButtonUp -= upHandler;
                me.Handled = true;
            };
            tb.PreviewMouseMove += moveHandler;
            tb.PreviewMouseLeftButtonUp += upHandler;
        }

        private void TemplatePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            PathBox_TextChanged(sender, e);
            // When the folder looks like a PSADT project, read defaults from the PS1 in the background and fill the script defaults; never block typing.
            string path = TxtTemplatePath.Text.Trim();
            if (!Directory.Exists(path)) return;
            // The script date is reset to today whenever an existing folder is typed, even before
            // its defaults are parsed.
            TxtScriptDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            var dispatcher = Dispatcher;
            // Parsing and the recursive file search run on the thread pool. Results return to the
            // UI thread through the captured dispatcher, because controls must not be touched from
            // the worker thread.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var vals = ReadPsadtDefaults(path);
                // The script is searched for a second time here, separately from
                // ReadPsadtDefaults. With several matches, the first file the search returns is
                // used. A folder with an unreadable subfolder (typing "C:\" passes the drive root)
                // gives no script, as in ReadPsadtDefaults: a throw here would end the program.
                string? ps1 = null;
                try { ps1 = Directory
                    .GetFiles(path, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)
                    .FirstOrDefault(); }
                catch { }
                // Invoke-AppDeployToolkit.ps1 is PSADT's main deployment script. Load it into the editor so the user can view
                // and modify the actual install logic, not just generate a synthetic wrapper.
                dispatcher.BeginInvoke(() =>
                {
                    ApplyPsadtDefaults(vals);
                    if (ps1 != null && File.Exists(ps1))
                    {
                        _createdScriptPath = ps1;
                        LoadScriptIntoEditor(ps1);
                        // In modify mode, loading an existing script also enables the script tab
                        // and the Save button.
                        if (_modifyMode)
                        {
                            SetScriptTabEnabled(true);
                            if (BtnInfoSave != null) BtnInfoSave.IsEnabled = true;
                        }
                    }
                });
            });
        }

        private static Dictionary<string,string> ReadPsadtDefaults(string folder)
        {
            // Defaults are parsed from the main Invoke-AppDeployToolkit.ps1 found in the folder.
            var result = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var ps1 = Directory.GetFiles(folder, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
                if (ps1 == null) return result;
                var text = File.ReadAllText(ps1);
                var keys = new[] { "AppVendor","AppName","AppVersion","AppArch","AppLang","AppRevision","AppScriptVersion","InstallName","InstallTitle" };
                foreach (var k in keys)
                {
                    // The pattern only matches assignments that are indented, with at least one
                    // leading whitespace character, and single-quoted. Only the first match is
                    // used, and empty values are dropped.
                    var mm = Regex.Match(text, @"(?m)^\s+" + Regex.Escape(k) + @"\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
                    if (mm.Success && !string.IsNullOrWhiteSpace(mm.Groups[1].Value)) result[k] = mm.Groups[1].Value.Trim();
                }
                // Capture exit codes: accepts arrays including multiple lines, e.g. AppSuccessExitCodes = @(0\n 1603\n 3010).
                var arrKeys = new[] { "AppSuccessExitCodes","AppRebootExitCodes" };
                foreach (var k in arrKeys)
                {
                    // The list stops at the first ')' character. Only runs of digits are kept, so
                    // "@(0\n 1603\n 3010)" becomes "0, 1603, 3010".
                    var mm = Regex.Match(text, @"(?m)^\s+" + Regex.Escape(k) + @"\s*=\s*@\(([^)]*)\)", RegexOptions.IgnoreCase);
                    if (mm.Success)
                        result[k] = string.Join(", ", Regex.Matches(mm.Groups[1].Value, @"\d+").Cast<Match>().Select(x => x.Value));
                }
                var mmProc = Regex.Match(text, @"(?m)^\s+AppProcessesToClose\s*=\s*@\(([^)]*)\)", RegexOptions.IgnoreCase);
                if (mmProc.Success)
                    result["AppProcessesToClose"] = string.Join(", ", Regex.Matches(mmProc.Groups[1].Value, @"'([^']+)'").Cast<Match>().Select(x => x.Groups[1].Value));
                // RequireAdmin is a PowerShell value such as $true/$false; keep it as written
                var mmAdmin = Regex.Match(text, @"(?m)^\s+RequireAdmin\s*=\s*(\$\w+)", RegexOptions.IgnoreCase);
                if (mmAdmin.Success) result["RequireAdmin"] = mmAdmin.Groups[1].Value.Trim();
            }
            catch { }
            return result;
        }

        private void ApplyPsadtDefaults(Dictionary<string,string> v)
        {
            // Fill the info fields with the values parsed from the PSADT script.
            void set(TextBox tb, string k) { if (v.TryGetValue(k, out var val) && !string.IsNullOrWhiteSpace(val)) tb.Text = val; }
            // Vendor/Name/Version/install identity only when non-empty; arch, exit codes and the rest as found.
            set(TxtAppVendor, "AppVendor");
            set(TxtAppName, "AppName");
            set(TxtAppVersion, "AppVersion");
            set(TxtInstallName, "InstallName");
            set(TxtInstallTitle, "InstallTitle");
            // These fields are overwritten even with an empty value when the key exists. In
            // practice, the parser stores an empty value only for exit-code or process lists that
            // contain no matching items.
            if (v.TryGetValue("AppArch", out var arch))     TxtAppArch.Text = arch;
            if (v.TryGetValue("AppLang", out var lang))     TxtAppLang.Text = lang;
            if (v.TryGetValue("AppRevision", out var rev))  TxtAppRevision.Text = rev;
            if (v.TryGetValue("AppScriptVersion", out var sv)) TxtScriptVersion.Text = sv;
            if (v.TryGetValue("AppSuccessExitCodes", out var ok))  TxtSuccessExitCodes.Text = ok;
            if (v.TryGetValue("AppRebootExitCodes", out var rb))    TxtRebootExitCodes.Text = rb;
            if (v.TryGetValue("AppProcessesToClose", out var procs)) TxtAppProcesses.Text = procs;
            if (v.TryGetValue("RequireAdmin", out var ra))          TxtRequireAdmin.Text = ra;
        }

        /// <summary>
        /// Reads installer metadata in the background and fills Vendor/Name/Version. For MSI, prefer the
        /// installed product found by ProductCode so values match Apps & Features; otherwise use MSI tables.
        /// </summary>
        private void FetchAndApplyFileInfo(string filePath)
        {
            var dispatcher = Dispatcher;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var (ven, nam, ver) = ReadInstallerInfo(filePath);
                string closeApps = "";
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".msi")
                {
                    var (productCode, mVen, mNam, mVer) = ReadMsiAllProperties(filePath);
                    // Was this MSI already installed? Look up its ProductCode in registry to get real installed info (Vendor, Name, Version, Location)
                    CpInstalledInfo? instInfo = null;
                    // The installed entry, when one is found, overrides MSI table values field by
                    // field. Empty registry fields keep the values read by ReadInstallerInfo, not
                    // the MSI table values.
                    if (!string.IsNullOrWhiteSpace(productCode)) instInfo = LookupInstalledByProductCode(productCode);
                    if (instInfo != null)
                    {
                        // Installer prefers installed app metadata (what's actually visible in registry) over raw MSI table values
                        if (!string.IsNullOrWhiteSpace(instInfo.Publisher))        ven = instInfo.Publisher;
                        if (!string.IsNullOrWhiteSpace(instInfo.DisplayName))      nam = instInfo.DisplayName;
                        if (!string.IsNullOrWhiteSpace(instInfo.DisplayVersion))   ver = instInfo.DisplayVersion;
                        closeApps = DeriveCloseApps(instInfo);
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(mVen)) ven = mVen;
                        if (!string.IsNullOrWhiteSpace(mNam)) nam = mNam;
                        if (!string.IsNullOrWhiteSpace(mVer)) ver = mVer;
                    }
                }
                else if (ext == ".exe" && File.Exists(filePath))
                {
                    // The name read from the installer is preferred as the matching hint, with the
                    // file name used as a fallback.
                    var fileBase = !string.IsNullOrWhiteSpace(nam) ? nam : Path.GetFileNameWithoutExtension(filePath);
                    CpInstalledInfo? instInfo = LookupInstalledByExe(filePath, fileBase);
                    if (instInfo != null)
                    {
                        // Prefer data from the Windows uninstall entry
                        if (!string.IsNullOrWhiteSpace(instInfo.Publisher))        ven = instInfo.Publisher;
                        if (!string.IsNullOrWhiteSpace(instInfo.DisplayName))      nam = instInfo.DisplayName;
                        if (!string.IsNullOrWhiteSpace(instInfo.DisplayVersion))   ver = instInfo.DisplayVersion;
                        else                                                       ver = "";
                        closeApps = DeriveCloseApps(instInfo);
                    }
                    if (string.IsNullOrWhiteSpace(nam)) nam = Path.GetFileNameWithoutExtension(filePath);
                }
                dispatcher.BeginInvoke(() =>
                {
                    TxtAppVendor.Text = ven;
                    TxtAppName.Text = nam;
                    TxtAppVersion.Text = ver;
                    TxtAppProcesses.Text = closeApps;
                    // The revision is always reset to "01" for a newly chosen installer, and the
                    // processes field is cleared when no installed match was found.
                    TxtAppRevision.Text = "01";
                });
            });
        }

        /// <summary>Find an installed application that corresponds to this exe using multiple signals.</summary>
        private static CpInstalledInfo? LookupInstalledByExe(string exePath, string productNameHint)
        {
            // Multi-storage uninstall locations (x64/x86/user) with a score-based match
            var bases = new[] {
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            };
            CpInstalledInfo? best = null;
            int bestScore = 0;
            // Strips a trailing installer suffix from the file name, cutting at the first "setup",
            // "install", "win64", "x64", "x86" or version digits. For example "pycharm-2024.3"
            // gives "pycharm" and "7z2301-x64" gives "7z".
            var exeNoExt = Regex.Replace(Path.GetFileNameWithoutExtension(exePath),
                @"[-_.\s]?(setup|install|installer|win\d+|x64|x86|\d[\d.\-]*).*$", "", RegexOptions.IgnoreCase)
                .Trim();
            // The separator-free lowercase form is only used by the file-name fallback. A result
            // shorter than three characters disables that fallback entirely.
            var exeClean = Regex.Replace(exeNoExt, @"[\s\-_.]", "", RegexOptions.None).ToLowerInvariant();

            // Significant words from the product name (skip generic filler words that would match too much)
            static string[] SigWords(string s) => Regex.Replace(s, @"(?<=[a-z\d])(?=[A-Z])", " ")
                .Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 3 && !Regex.IsMatch(w, @"^\d[\d.]*$") &&
                            !(new[] { "setup", "install", "installer", "free", "trial", "version", "portable" })
                                .Contains(w.ToLowerInvariant()))
                .Select(w => w.ToLowerInvariant())
                .ToArray();

            var productWords = SigWords(productNameHint);

            foreach (var (root, basePath) in bases)
            {
                try
                {
                    using var uninstallKey = root.OpenSubKey(basePath);
                    if (uninstallKey == null) continue;
                    foreach (var subName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var sub = uninstallKey.OpenSubKey(subName);
                            if (sub == null) continue;
                            var dispName = sub.GetValue("DisplayName") as string ?? "";
                            if (string.IsNullOrWhiteSpace(dispName)) continue;

                            int score = 0;
                            // DisplayIcon often points back to the main installed executable (can include ",0").
                            var icon = (sub.GetValue("DisplayIcon") as string ?? "")
                                .Split(',')[0].Trim().Trim('"');
                            if (!string.IsNullOrWhiteSpace(exePath) && !string.IsNullOrWhiteSpace(icon))
                            {
                                if (string.Equals(icon, exePath, StringComparison.OrdinalIgnoreCase))
                                    score = 10;
                                else if (string.Equals(Path.GetDirectoryName(icon),
                                         Path.GetDirectoryName(exePath), StringComparison.OrdinalIgnoreCase))
                                    score = 6;
                            }
                            // Match by significant product name words (safe as long as 2+ distinctive words match)
                            if (score == 0 && !string.IsNullOrWhiteSpace(productNameHint))
                            {
                                if (string.Equals(dispName, productNameHint, StringComparison.OrdinalIgnoreCase))
                                    score = 8;
                                else if (dispName.Contains(productNameHint, StringComparison.OrdinalIgnoreCase) ||
                                         productNameHint.Contains(dispName, StringComparison.OrdinalIgnoreCase))
                                    score = 4;
                                else if (productWords.Length >= 2)
                                {
                                    var dispNameLow = dispName.ToLowerInvariant();
                                    int found = productWords.Count(w => dispNameLow.Contains(w));
                                    // A name needs at least two hint words and at least half of
                                    // them to match. With five hint words, 5/2 = 2, so two matches
                                    // are enough; with six hint words, three are needed.
                                    if (found >= 2 && found >= productWords.Length / 2) score = 5;
                                }
                                else if (productWords.Length == 1 && productWords[0].Length >= 2)
                                {
                                    var dispL = dispName.ToLowerInvariant();
                                    if (dispL.StartsWith(productWords[0]) || dispL.Contains(" " + productWords[0]))
                                        score = 4; // "Inkscape 1.3.2" starts with "inkscape"
                                }
                            }
                            // Last resort: file name matching (e.g. "pycharm-2024.3" -> "PyCharm Community")
                            if (score == 0 && exeClean.Length >= 3)
                            {
                                var dispClean = Regex.Replace(dispName, @"[\s\-_.]", "").ToLowerInvariant();
                                var dispFirst = Regex.Replace(dispName.Split(' ')[0], @"[\s\-_.]", "").ToLowerInvariant();
                                // Names shorter than four characters must match as a whole word
                                bool cleanMatch = false;
                                // Names of four or more characters may match as substrings in
                                // either direction. The reverse direction requires the display
                                // name's first word to be at least three characters, so a tiny
                                // first word does not match almost everything.
                                if (exeClean.Length >= 4)
                                    cleanMatch = dispFirst.Length >= 3 &&
                                        (dispClean.Contains(exeClean, StringComparison.OrdinalIgnoreCase) ||
                                         exeClean.Contains(dispFirst, StringComparison.OrdinalIgnoreCase));
                                else
                                    cleanMatch = Regex.IsMatch(dispName.ToLowerInvariant(),
                                        @"(^|[\s\-_(])" + Regex.Escape(exeClean) + @"($|[\s\-_)])",
                                        RegexOptions.IgnoreCase);
                                if (cleanMatch) score = 4;
                            }

                            // Only a strictly higher score replaces the current best. Among
                            // entries with equal scores, the first one found wins, which follows
                            // the order of the hives in bases and then the order of the subkeys.
                            if (score <= bestScore) continue;

                            var dispVer = sub.GetValue("DisplayVersion") as string ?? "";
                            var pub = sub.GetValue("Publisher") as string ?? "";
                            var loc = (sub.GetValue("InstallLocation") as string ?? "")
                                .TrimEnd(System.IO.Path.DirectorySeparatorChar);
                            var uStr = sub.GetValue("UninstallString") as string ?? "";
                            var qStr = sub.GetValue("QuietUninstallString") as string ?? "";
                            // Some installers do not fill InstallLocation; derive a folder from DisplayIcon or UninstallString
                            if (string.IsNullOrWhiteSpace(loc) && icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                loc = (Path.GetDirectoryName(icon) ?? "").TrimEnd(Path.DirectorySeparatorChar);
                            if (string.IsNullOrWhiteSpace(loc) && !string.IsNullOrWhiteSpace(uStr))
                            {
                                var u = uStr.Trim().Trim('"');
                                if (u.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(u))
                                    loc = (Path.GetDirectoryName(u) ?? "").TrimEnd(Path.DirectorySeparatorChar);
                            }
                            // Prefer the executable specified in DisplayIcon; otherwise pick the exe in the install folder whose name best matches the display name words, then the largest
                            var mainExe = "";
                            if (!string.IsNullOrWhiteSpace(icon) && icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                mainExe = icon;
                            else if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                            {
                                var dispWords = SigWords(dispName);
                                var exeFiles = Directory.GetFiles(loc, "*.exe", SearchOption.TopDirectoryOnly)
                                    .Where(f => !Path.GetFileNameWithoutExtension(f)
                                        .StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                                    .ToArray();
                                // The executable whose name contains the most significant
                                // display-name words comes first, and ties go to the largest file.
                                // Uninstallers whose names start with "unins" are excluded
                                // beforehand.
                                if (exeFiles.Length > 0)
                                    mainExe = exeFiles
                                        .OrderByDescending(f => {
                                            var fn = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                                            return dispWords.Count(w => fn.Contains(w));
                                        })
                                        .ThenByDescending(f => new FileInfo(f).Length)
                                        .First();
                            }
                            // Without a candidate, fall back to the installer file itself.
                            if (string.IsNullOrWhiteSpace(mainExe))
                                mainExe = exePath;

                            // If mainExe doesn't exist, try shortcuts
                            if (string.IsNullOrWhiteSpace(mainExe) || !File.Exists(mainExe))
                            {
                                var lnkExe = ResolveMainExeFromShortcuts(dispName);
                                if (!string.IsNullOrWhiteSpace(lnkExe)) mainExe = lnkExe;
                            }

                            // Read the file version of the main executable
                            var exeVer = "";
                            if (!string.IsNullOrWhiteSpace(mainExe) && File.Exists(mainExe))
                            {
                                try {
                                    var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(mainExe);
                                    exeVer = (fvi.FileMajorPart > 0 || fvi.FileMinorPart > 0 ||
                                              fvi.FileBuildPart > 0 || fvi.FilePrivatePart > 0)
                                        ? $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}.{fvi.FilePrivatePart}"
                                        : fvi.FileVersion?.Trim() ?? "";
                                } catch { }
                            }
                            var storageLabel = root == Registry.CurrentUser ? @"HKEY_CURRENT_USER" : @"HKEY_LOCAL_MACHINE";
                            best = new CpInstalledInfo(dispName, pub, dispVer, loc, mainExe, exeVer, uStr, qStr,
                                         storageLabel + @"\" + basePath + @"\" + subName, false);
                            bestScore = score;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            // Entries that scored only through the directory match (6), exact name (8) or icon
            // path (10) pass easily. The weakest accepted signal is 4, and a score of 0 is never
            // accepted because bestScore starts at 0.
            return bestScore >= 4 ? best : null;
        }

        /// <summary>
        /// Find the actually-installed exe by resolving Start Menu / Desktop shortcuts.
        /// Returns the best matching exe path, or "" if nothing found.
        /// Skips browsers, updaters, and system utilities.
        /// </summary>
        private static string ResolveMainExeFromShortcuts(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) return "";
            var blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "msedge", "chrome", "firefox", "iexplore", "opera", "brave", "safari",
                "msedgewebview2", "launcher", "setup", "unins000", "uninstall"
            };
            try
            {
                // Significant words from display name
                var productWords = displayName.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length >= 3 && !(new[] { "the", "and", "for", "com", "inc", "ltd", "llc", "s.l.", "s.a.", "microsoft" })
                        .Contains(w.ToLowerInvariant()))
                    .Select(w => w.ToLowerInvariant())
                    .ToArray();
                var pNoSpace = Regex.Replace(displayName, @"[\s\-_.]", "").ToLowerInvariant();
                // A name with no significant words and fewer than three letters would match too
                // broadly, so no shortcut search is done.
                if (productWords.Length == 0 && pNoSpace.Length < 3) return "";

                var roots = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                };
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return "";
                var shell = Activator.CreateInstance(shellType);
                if (shell == null) return "";
                var candidates = new List<(int score, string exePath)>();
                foreach (var root in roots.Where(Directory.Exists))
                    foreach (var lnk in Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories))
                    {
                        var lnkName = Path.GetFileNameWithoutExtension(lnk).ToLowerInvariant();
                        var lnkNoSpace = Regex.Replace(lnkName, @"[\s\-_.]", "");
                        int score = 0;
                        // Prefer shortcut names that contain product words or product name
                        if (productWords.Any(w => lnkName.Contains(w))) score += 2;
                        // Each shortcut scores 2 if its name contains any product word and 3 if it
                        // contains the whole name without spaces, which requires a name of at
                        // least four characters. The target executable's own name then adds 5 if
                        // it contains a product word.
                        if (pNoSpace.Length >= 4 && lnkNoSpace.Contains(pNoSpace)) score += 3;
                        // A shortcut is only resolved through COM when its name already scored,
                        // which limits the slow CreateShortcut calls.
                        if (score == 0) continue;
                        try
                        {
                            var shortcut = shellType.InvokeMember("CreateShortcut",
                                System.Reflection.BindingFlags.InvokeMethod, null, shell,
                                new object[] { lnk });
                            if (shortcut == null) continue;
                            var targetPath = shortcut.GetType().InvokeMember("TargetPath",
                                System.Reflection.BindingFlags.GetProperty, null, shortcut, null) as string ?? "";
                            // Each shortcut COM object is released right away, because the loop
                            // may resolve many shortcuts.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
                            if (string.IsNullOrWhiteSpace(targetPath)) continue;
                            if (!targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!File.Exists(targetPath)) continue;
                            var exeBaseName = Path.GetFileNameWithoutExtension(targetPath).ToLowerInvariant();
                            if (blacklist.Contains(exeBaseName)) continue;
                            if (productWords.Any(w => exeBaseName.Contains(w))) score += 5;
                            candidates.Add((score, targetPath));
                        }
                        catch { }
                    }
                if (shell != null)
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); } catch { }
                if (candidates.Count > 0)
                    return candidates.OrderByDescending(c => c.score).First().exePath;
            }
            catch { }
            return "";
        }

        private static string DeriveCloseApps(CpInstalledInfo? info)
        {
            if (info == null) return "";
            // A known main executable wins, and only its base name is returned, such as "app" for
            // C:\X\app.exe.
            if (!string.IsNullOrWhiteSpace(info.MainExePath) && info.MainExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return Path.GetFileNameWithoutExtension(info.MainExePath);
            if (!string.IsNullOrWhiteSpace(info.InstallLocation) && Directory.Exists(info.InstallLocation))
            {
                try
                {
                    // Prefer the largest exe in the folder as the most likely main program (e.g. ONLYOFFICE.exe)
                    var mainExe = Directory.GetFiles(info.InstallLocation, "*.exe", SearchOption.TopDirectoryOnly)
                        .Where(f => !Path.GetFileNameWithoutExtension(f).StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(f => new FileInfo(f).Length)
                        .FirstOrDefault();
                    if (mainExe != null) return Path.GetFileNameWithoutExtension(mainExe);
                }
                catch { }
            }
            return "";
        }

        /// <summary>Creates an HttpClient with a 30-second timeout and the app's user agent.</summary>
        private static HttpClient CreateSwitchHttpClient()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // The user agent string is added to every request made with this client.
            c.DefaultRequestHeaders.UserAgent.ParseAdd("SwiftPackStudio");
            return c;
        }

        // SilentSwitches.skip.json beside the writable switches file holds a JSON string array of entries to skip;
        // a missing or unreadable file gives an empty, case-insensitive list.
        static string SilentSwitchesSkipPath() => Path.Combine(
            Path.GetDirectoryName(SilentSwitchesWritePath()) ?? "",
            "SilentSwitches.skip.json");

        static HashSet<string> LoadSwitchSkipList()
        {
            try
            {
                var f = SilentSwitchesSkipPath();
                if (File.Exists(f))
                    return new HashSet<string>(
                        JsonSerializer.Deserialize<List<string>>(File.ReadAllText(f), _swReadOptions) ?? new List<string>(),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Exception) { }
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds SilentSwitches.json from the winget community manifests. Each catalog package
        /// whose app is neither in the file nor in the skip list has its installer manifest read;
        /// its silent switch, or the usual one of its installer type, is added under the
        /// publisher part of its id. Packages read without a switch go to the skip list, so a
        /// later run reads only what is missing. A cancel keeps and writes what was read so far.
        /// </summary>
        private async Task<(int addedApps, int manifests, int total, string path)> SweepSilentSwitchesAsync(
            IProgress<(int done, int total)> progress, CancellationToken token)
        {
            if (_swBusy) throw new InvalidOperationException("A switch table build is already running.");
            _swBusy = true;
            try
            {
                string path = SilentSwitchesWritePath();
                var table = new SortedDictionary<string, List<SwitchFileEntry>>(StringComparer.OrdinalIgnoreCase);
                // An unreadable existing file stops the build rather than being overwritten.
                if (File.Exists(path))
                    foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, List<SwitchFileEntry>>>(
                                 File.ReadAllText(path), _swReadOptions) ?? new())
                    {
                        if (!table.TryGetValue(kv.Key, out var apps)) table[kv.Key] = apps = new List<SwitchFileEntry>();
                        apps.AddRange(kv.Value ?? new List<SwitchFileEntry>());
                    }
                var skip  = LoadSwitchSkipList();
                var known = new HashSet<string>(table.SelectMany(v => v.Value.Select(a => SquashName(v.Key) + "|" + SquashName(a.ApplicationName))));

                await WingetCatalog.EnsureAsync(_swHttp).ConfigureAwait(false);
                var todo = WingetCatalog.SearchPackages("", int.MaxValue)
                    .Where(p => !skip.Contains(p.Id) && !known.Contains(SquashName(SwitchVendor(p.Id)) + "|" + SquashName(SwitchApp(p.Id))))
                    .ToList();
                int total = todo.Count, done = 0;
                progress.Report((0, total));

                var found = new System.Collections.Concurrent.ConcurrentBag<(string vendor, SwitchFileEntry entry)>();
                var empty = new System.Collections.Concurrent.ConcurrentBag<string>();
                try
                {
                    await Parallel.ForEachAsync(todo,
                        new ParallelOptions { MaxDegreeOfParallelism = SwitchFetchParallel, CancellationToken = token },
                        async (pkg, ct) =>
                        {
                            var (read, entry) = await ReadManifestSwitchesAsync(pkg, ct).ConfigureAwait(false);
                            if (entry != null) found.Add((SwitchVendor(pkg.Id), entry));
                            else if (read) empty.Add(pkg.Id);
                            progress.Report((Interlocked.Increment(ref done), total));
                        }).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { /* keep what was read */ }

                int added = 0;
                foreach (var (vendor, entry) in found)
                {
                    if (!known.Add(SquashName(vendor) + "|" + SquashName(entry.ApplicationName))) continue;
                    if (!table.TryGetValue(vendor, out var apps)) table[vendor] = apps = new List<SwitchFileEntry>();
                    apps.Add(entry);
                    added++;
                }
                foreach (var id in empty) skip.Add(id);

                var writeOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                };
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                File.WriteAllText(path, JsonSerializer.Serialize(table, writeOptions));
                File.WriteAllText(SilentSwitchesSkipPath(),
                    JsonSerializer.Serialize(skip.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), writeOptions));
                return (added, done, total, path);
            }
            finally { _swBusy = false; }
        }

        // Publisher part of a package id ("Mozilla.Firefox" gives "Mozilla") and the rest as the
        // app name ("Firefox"), which is what installer file names contain.
        private static string SwitchVendor(string id) => id.IndexOf('.') > 0 ? id[..id.IndexOf('.')] : id;
        private static string SwitchApp(string id) => id.IndexOf('.') > 0 ? id[(id.IndexOf('.') + 1)..].Replace('.', ' ') : id;

        /// <summary>
        /// Reads the package's installer manifest. read is false when the manifest could not be
        /// fetched; entry is null when it names no usable silent switch.
        /// </summary>
        private static async Task<(bool read, SwitchFileEntry? entry)> ReadManifestSwitchesAsync(
            WingetCatalog.WingetPackage pkg, CancellationToken ct)
        {
            string version = !string.IsNullOrEmpty(pkg.Version) ? pkg.Version : WingetCatalog.TryGetLatestVersion(pkg.Id) ?? "";
            if (version.Length == 0) return (false, null);
            string dir = "https://raw.githubusercontent.com/microsoft/winget-pkgs/master/manifests/"
                       + char.ToLowerInvariant(pkg.Id[0]) + "/" + pkg.Id.Replace('.', '/') + "/" + Uri.EscapeDataString(version) + "/";
            string? yaml = null;
            // Multi-file manifests keep the installers in <id>.installer.yaml; older singleton
            // manifests hold everything in <id>.yaml.
            foreach (var file in new[] { pkg.Id + ".installer.yaml", pkg.Id + ".yaml" })
            {
                try
                {
                    using var resp = await _swHttp.GetAsync(dir + file, ct).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) continue;
                    yaml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                }
                // A failed or timed-out request leaves the package for the next run; a cancel
                // ends the sweep.
                catch (Exception) when (!ct.IsCancellationRequested) { return (false, null); }
            }
            if (yaml == null) return (false, null);

            string YamlValue(string key)
            {
                var m = Regex.Match(yaml, @"^[\s-]*" + key + @":[ \t]*(.+?)[ \t]*$", RegexOptions.Multiline);
                return m.Success ? m.Groups[1].Value.Trim().Trim('"', '\'') : "";
            }
            string type    = YamlValue("InstallerType").ToLowerInvariant();
            string install = YamlValue("Silent");
            string uninst  = "";
            // The installer type's usual switches stand in when the manifest gives none.
            switch (type)
            {
                case "nullsoft":
                    if (install.Length == 0) install = "/S";
                    if (SwitchInferUninstall) uninst = "/S";
                    break;
                case "inno":
                    if (install.Length == 0) install = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
                    if (SwitchInferUninstall) uninst = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
                    break;
                case "burn":
                    if (install.Length == 0) install = "/quiet /norestart";
                    if (SwitchInferUninstall) uninst = "/uninstall /quiet /norestart";
                    break;
            }
            if (install.Length == 0) return (true, null);
            return (true, new SwitchFileEntry { ApplicationName = SwitchApp(pkg.Id), install = install, uninstall = uninst });
        }
    }
}
