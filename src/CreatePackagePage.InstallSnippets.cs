/*
 * Turns a file dropped onto the package page into PowerShell install and uninstall lines for the
 * deployment script, and keeps the script file and its read-only editor in step.
 * InsertFilesInstallLine picks a command by file extension and reads version, MSI or certificate
 * data to build the comment. It hands .exe, .iss, .msi, .mst, .cer and .inf files to a snippet
 * method and sends the rest to the plain InsertShortcutLines insert. Each snippet method shown
 * here first flushes unsaved editor text, then reads _createdScriptPath and adds the install line
 * only when its path is absent. It adds an uninstall line after the uninstallation marker only
 * when that line's key text is absent, then calls RefreshEditorFromText, which writes the file and
 * queues an editor reload on the dispatcher. A snippet returning false leaves the insert to the
 * plain path; true means the file is handled even if nothing was added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        /// <summary>
        /// Inserts the pnputil install line for a driver and the matching uninstall line
        /// after <c>## &lt;Perform Uninstallation tasks here&gt;</c>.
        /// </summary>
        private bool ApplyInfSnippet(string fileName, string comment, string cmd, string adtPath, int dropLine)
        {
            // Without a script file on disk there is nothing to merge into, so false makes
            // InsertFilesInstallLine fall back to InsertShortcutLines.
            if (_createdScriptPath == null || !File.Exists(_createdScriptPath))
                return false;

            try
            {
                // Unsaved editor edits are written first, so the read below does not overwrite
                // them; false sends the caller to its plain insert.
                if (!TryWriteUnsavedScript()) return false;
                var text = File.ReadAllText(_createdScriptPath, new UTF8Encoding(false));
                // Line endings are normalised to "\n" so the marker searches and the split in
                // RefreshEditorFromText see exactly one line per "\n".
                text = text.Replace("\r\n", "\n").Replace("\r", "\n");
                bool changed = false;

                // The install check looks for the DirFiles-relative path anywhere in the script,
                // case-insensitively, so a second drop of the same driver adds no second install
                // line even if its comment was changed.
                if (!text.Contains(adtPath, StringComparison.OrdinalIgnoreCase))
                {
                    text    = InjectAtDropLine(text, dropLine, "## <Perform Installation tasks here>", comment, cmd);
                    changed = true;
                }

                // The uninstall pair goes after the uninstallation marker as comment, command,
                // blank line; the command text from DriverUninstallLine doubles as the duplicate
                // key.
                var uninstallComment = "    # Uninstall " + fileName;
                var uninstallCmd     = DriverUninstallLine(fileName);
                // The uninstall check matches the exact line written below, so an uninstall line
                // written in another form is not detected.
                bool hasUninstall    = text.Contains(uninstallCmd.Trim(), StringComparison.OrdinalIgnoreCase);
                if (!hasUninstall)
                {
                    var lines = new List<string> { uninstallComment, uninstallCmd, "" };
                    text    = InjectLinesAfterMarker(text, "## <Perform Uninstallation tasks here>", lines);
                    changed = true;
                }

                // Only a changed script is written back and reloaded; with both lines already
                // present the method still returns true, so the caller inserts nothing.
                if (changed)
                    RefreshEditorFromText(text, comment, dropLine);
                return true;
            }
            catch
            {
                // Any read, inject or write failure returns false, and the caller then uses its
                // plain insert.
                return false;
            }
        }

        /// <summary>
        /// Inserts the certutil install line for a certificate and, when the certificate is found
        /// in a local store, the matching <c>-delstore</c> uninstall line.
        /// </summary>
        private bool ApplyCerSnippet(string certLabel, string certSerial, string comment, string cmd, string adtPath, int dropLine)
        {
            if (_createdScriptPath == null || !File.Exists(_createdScriptPath))
                return false;

            try
            {
                // Unsaved editor edits are written first, so the read below does not overwrite
                // them; false sends the caller to its plain insert.
                if (!TryWriteUnsavedScript()) return false;
                var text = File.ReadAllText(_createdScriptPath, new UTF8Encoding(false));
                text = text.Replace("\r\n", "\n").Replace("\r", "\n");
                bool changed = false;

                if (!text.Contains(adtPath, StringComparison.OrdinalIgnoreCase))
                {
                    text    = InjectAtDropLine(text, dropLine, "## <Perform Installation tasks here>", comment, cmd);
                    changed = true;
                }

                // Both stay null unless a certificate in one of the stores below matches, and null
                // means no uninstall line is written.
                string? foundSerial = null;
                string? foundName   = null;
                try
                {
                    // Stores are searched in this order and the search stops at the first match,
                    // so a certificate present in both LocalMachine TrustedPublisher and Root is
                    // taken from TrustedPublisher.
                    var stores = new (string Name, StoreLocation Location)[]
                    {
                        ("TrustedPublisher", StoreLocation.LocalMachine),
                        ("Root",             StoreLocation.LocalMachine),
                        ("CA",               StoreLocation.LocalMachine),
                        ("TrustedPublisher", StoreLocation.CurrentUser),
                    };

                    foreach (var (storeName, location) in stores)
                    {
                        using (var store = new X509Store(storeName, location))
                        {
                            store.Open(OpenFlags.ReadOnly);
                            foreach (var cert in store.Certificates)
                            {
                                // A certificate matches on either test: the serial number when the
                                // file yielded one, or its subject simple name compared
                                // case-insensitively with certLabel; an empty serial or label
                                // switches that test off.
                                bool serialMatch = !string.IsNullOrEmpty(certSerial)
                                    && cert.GetSerialNumberString().Equals(certSerial, StringComparison.OrdinalIgnoreCase);
                                bool nameMatch = !string.IsNullOrEmpty(certLabel)
                                    && (cert.GetNameInfo(X509NameType.SimpleName, false)?.Equals(certLabel, StringComparison.OrdinalIgnoreCase) ?? false);
                                if (serialMatch || nameMatch)
                                {
                                    // The store certificate's own serial is used, so a match on
                                    // name alone still yields the serial of the installed
                                    // certificate.
                                    foundSerial = cert.GetSerialNumberString();
                                    foundName   = cert.GetNameInfo(X509NameType.SimpleName, false) ?? certLabel;
                                    break;
                                }
                            }
                            if (foundSerial != null)
                                break;
                        }
                    }
                }
                catch { }

                // A store that throws while opening or enumerating ends the whole search through
                // the empty catch, so later stores go unsearched; the install line is kept either
                // way.
                if (foundSerial != null)
                {
                    var uninstallComment = "    # Uninstall " + (foundName ?? certLabel);
                    // The -delstore command removes by serial from TrustedPublisher, the store the
                    // install line adds to.
                    var uninstallCmd     = $"    Start-ADTProcess -FilePath \"certutil.exe\" -ArgumentList \"-delstore TrustedPublisher {foundSerial}\" -WindowStyle \"Hidden\"";
                    // Any occurrence of the serial in the script, such as an earlier -delstore
                    // line, suppresses a second uninstall pair.
                    if (!text.Contains(foundSerial, StringComparison.OrdinalIgnoreCase))
                    {
                        var lines = new List<string> { uninstallComment, uninstallCmd, "" };
                        text    = InjectLinesAfterMarker(text, "## <Perform Uninstallation tasks here>", lines);
                        changed = true;
                    }
                }

                if (changed)
                    RefreshEditorFromText(text, comment, dropLine);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds <paramref name="processName"/> to the processes-to-close box and to the
        /// <c>AppProcessesToClose</c> list in the script, unless it is already there.
        /// </summary>
        private void AppendAppProcessesToClose(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
                return;
            // Only the bare name is kept: "C:\App\foo.exe" and "foo.exe" both become "foo", and a
            // value such as ".exe" leaves nothing and returns.
            processName = Path.GetFileNameWithoutExtension(processName).Trim();
            if (string.IsNullOrWhiteSpace(processName))
                return;

            // The text box update is queued on the dispatcher, while the file update below runs at
            // once, so the two take effect in separate steps.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TxtAppProcesses == null)
                    return;
                // The box holds a comma-separated list; entries are trimmed and blanks dropped, so
                // "a, ,b" plus "c" becomes "a, b, c". When the name is already present, the box
                // text is left exactly as it was.
                var current = TxtAppProcesses.Text.Split(',')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();
                if (!current.Any(p => p.Equals(processName, StringComparison.OrdinalIgnoreCase)))
                {
                    current.Add(processName);
                    TxtAppProcesses.Text = string.Join(", ", current);
                }
            }));

            if (_createdScriptPath == null || !File.Exists(_createdScriptPath))
                return;

            try
            {
                var text  = File.ReadAllText(_createdScriptPath, new UTF8Encoding(true));
                // In multiline mode this finds the first line of the form AppProcessesToClose =
                // @(...), keeps its leading whitespace in indent and everything up to the first
                // ")" in vals; without such a line the script is left alone.
                var match = Regex.Match(text,
                    @"(?m)^(?<indent>\s*)AppProcessesToClose\s*=\s*@\((?<vals>[^)]*)\)",
                    RegexOptions.IgnoreCase);
                if (!match.Success)
                    return;

                // Only single-quoted entries are collected: vals "'chrome', 'msedge'" with
                // processName "foo" becomes AppProcessesToClose = @('chrome', 'msedge', 'foo') at
                // the original indent.
                var names = Regex.Matches(match.Groups["vals"].Value, "'([^']+)'")
                    .Cast<Match>()
                    .Select(x => x.Groups[1].Value.Trim())
                    .ToList();
                if (names.Any(p => p.Equals(processName, StringComparison.OrdinalIgnoreCase)))
                    return;

                names.Add(processName);
                var replacement = match.Groups["indent"].Value + "AppProcessesToClose = @('" + string.Join("', '", names) + "')";
                // Only the matched span is replaced, so the rest of the text is written back
                // unchanged.
                text = text.Substring(0, match.Index) + replacement + text.Substring(match.Index + match.Length);
                File.WriteAllText(_createdScriptPath, text, new UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Writes <paramref name="ps1Text"/> to the script file, reloads the editor and
        /// scrolls to the line holding <paramref name="comment"/>.
        /// </summary>
        // Writes unsaved editor text to the script file; false when it cannot be written.
        private bool TryWriteUnsavedScript()
        {
            // Nothing needs flushing when the script is not dirty or the editor does not exist, so
            // true lets the caller go on; the write uses UTF-8 with a BOM like the other writers
            // here.
            if (!_scriptDirty || TxtScript == null) return true;
            try { File.WriteAllText(_createdScriptPath!, TxtScript.Text, new UTF8Encoding(true)); return true; }
            catch { return false; }
        }

        private void RefreshEditorFromText(string ps1Text, string comment, int dropLine)
        {
            // The file is written before anything is queued, because the queued reload reads the
            // file rather than ps1Text.
            File.WriteAllText(_createdScriptPath, ps1Text, new UTF8Encoding(true));

            // targetLine starts at dropLine and moves to the first line containing the trimmed
            // comment. For example, "    # Install Foo 1.0" is searched as "# Install Foo 1.0",
            // and if it sits at index 42 the caret goes there; an earlier identical comment wins.
            int targetLine = dropLine;
            var lines      = ps1Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains(comment.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    targetLine = i;
                    break;
                }
            }

            // Local copies are taken for the closures so the queued actions use this call's line
            // and path.
            int capturedLine  = targetLine;
            string scriptPath = _createdScriptPath;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TxtScript == null)
                    return;

                string text;
                try
                {
                    // If the file cannot be read back, the reload is abandoned and the editor
                    // keeps its old text.
                    text = File.ReadAllText(scriptPath, new UTF8Encoding(false));
                }
                catch
                {
                    return;
                }
                text = text.Replace("\r\n", "\n").Replace("\r", "\n");

                // _flushingToScript is true only while the text is replaced; IsReadOnly is lifted
                // for the assignment and set back to true, so the editor ends read-only whatever
                // its state before.
                _flushingToScript   = true;
                TxtScript.IsReadOnly = false;
                TxtScript.Text       = text;
                TxtScript.IsReadOnly = true;
                _flushingToScript   = false;
                UpdateLineNumbers();

                // The caret and scroll step is queued again at Loaded priority, below render and
                // data binding, so LineCount and character positions reflect the new text when it
                // runs.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (TxtScript == null)
                        return;

                    int lineCount = TxtScript.LineCount;
                    // The index is clamped to the last line: capturedLine 120 with 80 lines gives
                    // 79, and an empty editor gives 0.
                    int line      = Math.Min(capturedLine, Math.Max(0, lineCount - 1));
                    int charIndex = TxtScript.GetCharacterIndexFromLineIndex(line);
                    TxtScript.CaretIndex = charIndex;
                    // Both saved selection ends are set to the caret line, recording a selection
                    // of one line.
                    _savedSelStartLine   = line;
                    _savedSelEndLine     = line;

                    if (ScriptScrollViewer != null)
                    {
                        // UpdateLayout is forced so GetRectFromCharacterIndex measures the new
                        // text; Rect.Empty means no position was available and no scroll happens.
                        TxtScript.UpdateLayout();
                        var rect = TxtScript.GetRectFromCharacterIndex(charIndex);
                        if (rect != Rect.Empty)
                        {
                            var pt     = TxtScript.TranslatePoint(new Point(0, rect.Top), ScriptScrollViewer);
                            // This puts the target line a quarter of the viewport below the top:
                            // VerticalOffset 300, line top at 500 in viewer coordinates and a
                            // viewport of 400 give 300 + 500 - 100 = 700; negative results clamp
                            // to 0.
                            double off = ScriptScrollViewer.VerticalOffset + pt.Y - ScriptScrollViewer.ViewportHeight / 4;
                            ScriptScrollViewer.ScrollToVerticalOffset(Math.Max(0, off));
                        }
                    }
                    else
                    {
                        // Without the outer scroll viewer, the text box scrolls to the line
                        // itself.
                        TxtScript.ScrollToLine(line);
                    }

                    HighlightCurrentLine();
                }));
            }));
        }

        /// <summary>
        /// Inserts the MSI install line and the matching <c>-Action 'Uninstall'</c> line by product code.
        /// </summary>
        private bool ApplyMsiSnippet(string appCommentBody, string comment, string cmd, string adtPath, int dropLine,
                                     string msiProductCode, CpInstalledInfo? regInfo)
        {
            if (_createdScriptPath == null || !File.Exists(_createdScriptPath))
                return false;

            try
            {
                // Unsaved editor edits are written to disk first. Otherwise this method would read
                // the older file and overwrite those edits. If they cannot be written, false sends
                // the caller to its plain insert into the editor.
                if (!TryWriteUnsavedScript()) return false;

                var text = File.ReadAllText(_createdScriptPath, new UTF8Encoding(false));
                text = text.Replace("\r\n", "\n").Replace("\r", "\n");
                bool changed = false;

                if (!text.Contains(adtPath, StringComparison.OrdinalIgnoreCase))
                {
                    text    = InjectAtDropLine(text, dropLine, "## <Perform Installation tasks here>", comment, cmd);
                    changed = true;
                }

                // The product code is taken in priority order: the last segment of the registry
                // key path when it is braced, then a braced GUID in the uninstall string, then
                // msiProductCode. For example, "...\Uninstall\{1111-2222}" yields "{1111-2222}".
                string productCode = "";
                if (regInfo != null && !string.IsNullOrEmpty(regInfo.RegKeyPath))
                {
                    var keyPath = regInfo.RegKeyPath;
                    int slash   = keyPath.LastIndexOf('\\');
                    if (slash >= 0)
                    {
                        var keyName = keyPath.Substring(slash + 1).Trim();
                        // A key name without both braces gives no code here and falls through to
                        // the uninstall string.
                        if (keyName.StartsWith("{") && keyName.EndsWith("}"))
                            productCode = keyName;
                    }

                    if (string.IsNullOrEmpty(productCode) && !string.IsNullOrEmpty(regInfo.UninstallString))
                    {
                        // This takes the first braced run of hex digits and dashes, so
                        // "MsiExec.exe /X{1111-2222}" yields "{1111-2222}".
                        var guid = Regex.Match(regInfo.UninstallString, @"\{[0-9A-Fa-f\-]+\}", RegexOptions.IgnoreCase);
                        if (guid.Success)
                            productCode = guid.Value;
                    }
                }

                // Braces are added only where missing: "1111-2222" and "{1111-2222" both become
                // "{1111-2222}".
                if (string.IsNullOrEmpty(productCode) && !string.IsNullOrEmpty(msiProductCode))
                {
                    var code = msiProductCode.Trim();
                    if (!code.StartsWith("{")) code = "{" + code;
                    if (!code.EndsWith("}"))   code += "}";
                    productCode = code;
                }

                if (!string.IsNullOrEmpty(productCode))
                {
                    var uninstallComment = "    # Uninstall " + appCommentBody;
                    var uninstallCmd     = $"    Start-ADTMsiProcess -Action 'Uninstall' -ProductCode \"{productCode}\"";
                    // Any occurrence of the product code in the script, in whatever line, counts
                    // as an existing uninstall and suppresses a second pair.
                    if (!text.Contains(productCode, StringComparison.OrdinalIgnoreCase))
                    {
                        var lines = new List<string> { uninstallComment, uninstallCmd, "" };
                        text    = InjectLinesAfterMarker(text, "## <Perform Uninstallation tasks here>", lines);
                        changed = true;
                    }
                }

                if (changed)
                    RefreshEditorFromText(text, comment, dropLine);

                // The setting comes from the freshly read config, with _cfg used when that returns
                // null. It runs whether or not lines were added, after the editor reload has been
                // queued.
                if (CreatePackageConfig.Flag((ReadCreatePackageConfigFresh() ?? _cfg).AddCloseAppsCommandToPs1))
                {
                    // A process is added only when the registry entry has a main exe path, e.g.
                    // "C:\Program Files\App\app.exe" gives "app".
                    if (!string.IsNullOrWhiteSpace(regInfo?.MainExePath))
                        AppendAppProcessesToClose(Path.GetFileNameWithoutExtension(regInfo!.MainExePath));
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts the install command for <paramref name="filePath"/> into the script at <paramref name="dropLine"/>.
        /// </summary>
        /// <returns>The line index where the next file should be dropped.</returns>
        private int InsertFilesInstallLine(string filePath, int dropLine)
        {
            // The extension is lower-cased so ".EXE" and ".exe" reach the same case.
            var ext      = Path.GetExtension(filePath).ToLowerInvariant();
            var fileName = Path.GetFileName(filePath);
            var baseName = Path.GetFileNameWithoutExtension(filePath);

            // Build the $adtSession.DirFiles-relative path used in Start-ADT* calls
            var filesFolder = GetPackageFilesFolder();
            // The path is made relative to the package Files folder: "D:\Pkg\Files\x64\setup.exe"
            // under "D:\Pkg\Files" gives "x64\setup.exe".
            var relPath = filesFolder != null
                ? Path.GetRelativePath(filesFolder, filePath)
                : fileName;
            // A file outside the folder gives "..\other\a.exe", and one on another drive gives a
            // rooted path; both reduce to the bare file name.
            if (relPath.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relPath))
                relPath = fileName; // fallback: just the filename, same dir

            // This string, e.g. "$($adtSession.DirFiles)\x64\setup.exe", goes into the command and
            // is also the key the snippet methods search for to skip duplicate installs.
            var dirFiles = $"$($adtSession.DirFiles)\\{relPath}";

            // Per-type add-command toggles
            var cfg                 = ReadCreatePackageConfigFresh() ?? _cfg;
            // The flags are taken from config read at this call, so a change in settings applies
            // to the next dropped file.
            bool addExeCmd          = CreatePackageConfig.Flag(cfg.AddExeCommandToPs1);
            bool addMsiCmd          = CreatePackageConfig.Flag(cfg.AddMsiCommandToPs1);
            bool addMstCmd          = CreatePackageConfig.Flag(cfg.AddMstCommandToPs1);
            bool addMspCmd          = CreatePackageConfig.Flag(cfg.AddMspCommandToPs1);
            bool addIssCmd          = CreatePackageConfig.Flag(cfg.AddIssCommandToPs1);
            bool addCerCmd          = CreatePackageConfig.Flag(cfg.AddCerCommandToPs1);
            bool addInfCmd          = CreatePackageConfig.Flag(cfg.AddInfCommandToPs1);
            bool addRegCmd          = CreatePackageConfig.Flag(cfg.AddRegCommandToPs1);
            bool addBatCmd          = CreatePackageConfig.Flag(cfg.AddBatCommandToPs1);
            bool addPs1Cmd          = CreatePackageConfig.Flag(cfg.AddPS1CommandToPs1);
            bool addCloseAppsCmd    = CreatePackageConfig.Flag(cfg.AddCloseAppsCommandToPs1);
            string installComment;
            string installCmd;
            bool snippetApplied = false; // true when a specialised snippet replaces the standard insert

            switch (ext)
            {
                case ".exe":
                    // With the type's toggle off, dropLine comes back unchanged and nothing is
                    // inserted.
                    if (!addExeCmd) return dropLine;
                    // Read FileVersionInfo from the EXE's embedded resources.
                    string   vCompany = "";
                    string   vProduct = "";
                    string   vVersion = "";
                    try
                    {
                        // A file without readable version data leaves the three strings empty
                        // through the catch.
                        var fvi   = FileVersionInfo.GetVersionInfo(filePath);
                        vCompany  = fvi.CompanyName?.Trim()  ?? "";
                        vProduct  = fvi.ProductName?.Trim()  ?? "";
                        vVersion  = fvi.ProductVersion?.Trim() ?? "";
                        // Fallbacks: some installers leave ProductName blank, use FileDescription
                        if (string.IsNullOrWhiteSpace(vProduct)) vProduct = fvi.FileDescription?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(vVersion)) vVersion = fvi.FileVersion?.Trim()    ?? "";
                    }
                    catch { }

                    // Strip embedded version from baseName as a name-match hint for registry lookup.
                    string exeHint = !string.IsNullOrWhiteSpace(vProduct)
                        ? vProduct
                        : Regex.Replace(baseName,
                            @"[-_\.\s]?(setup|install|installer|win\d+|x64|x86|\d[\d\.\-]*).*$",
                            "", RegexOptions.IgnoreCase).Trim();
                    // The pattern cuts from the first version, setup or architecture token to the
                    // end: "NotepadSetup" gives "Notepad", while "7z2301-x64" is cut at its first
                    // digit to "", which is under 3 characters, so the whole baseName is used.
                    if (exeHint.Length < 3) exeHint = baseName;

                    // Registry lookup: DisplayName contains exeHint.
                    var exeReg = LookupInstalledByExe(filePath, exeHint);

                    // Registry data is preferred when an installed entry is found, with the file's
                    // version filling a blank DisplayVersion; otherwise the file's own version
                    // info is used.
                    string exeCommentRaw = exeReg != null
                        ? BuildAppComment("", exeReg.Publisher, exeReg.DisplayName,
                            !string.IsNullOrWhiteSpace(exeReg.DisplayVersion) ? exeReg.DisplayVersion : vVersion)
                        : BuildAppComment("", vCompany, vProduct, vVersion);
                    // Fall back to a simple comment if no version info at all
                    if (string.IsNullOrWhiteSpace(exeCommentRaw))
                        exeCommentRaw = "# " + fileName;

                    // Strip leading "# " that BuildAppComment already adds — callers add their own prefix.
                    string exeAppText = exeCommentRaw.TrimStart('#', ' ').Trim();

                    // Built-in switch hints from filename / registry — pre-fill the ArgumentList.
                    string exePublisher = exeReg?.Publisher ?? vCompany;
                    string exeDisplayNm = exeReg?.DisplayName ?? vProduct;
                    // File name, display name and publisher are joined and lower-cased into one
                    // string, so a switch hint can match on any of them.
                    var (builtInExeSwitches, builtInExeUninstall) =
                        MatchBuiltInSwitches((fileName + " " + exeDisplayNm + " " + exePublisher).ToLowerInvariant());
                    // With no built-in install switch, "/S" is used as the argument list.
                    string exeArgList = string.IsNullOrEmpty(builtInExeSwitches) ? "/S" : builtInExeSwitches;

                    installComment = "    # Install " + exeAppText;
                    installCmd     = $"    Start-ADTProcess -FilePath \"{dirFiles}\" -ArgumentList '{exeArgList}' -WindowStyle \"Hidden\"";
                    // ApplyFilesExeSnippet also receives the built-in uninstall switch and the
                    // registry entry; its result decides whether the plain insert still runs.
                    snippetApplied = ApplyFilesExeSnippet(exeAppText, installComment, installCmd, dirFiles, dropLine,
                                        builtInExeUninstall, exeReg);
                    break;

                case ".msi":
                {
                    // The registry is searched only when the MSI yields a product code; otherwise
                    // the comment is built from the MSI's own properties.
                    var (msiCode, msiMfr, msiProduct, msiVersion) = ReadMsiAllProperties(filePath);
                    var msiReg = !string.IsNullOrWhiteSpace(msiCode) ? LookupInstalledByProductCode(msiCode) : null;

                    string msiAppText = msiReg != null
                        ? BuildAppComment("", msiReg.Publisher, msiReg.DisplayName, msiReg.DisplayVersion)
                            .TrimStart('#', ' ').Trim()
                        : BuildAppComment(msiCode, msiMfr, msiProduct, msiVersion)
                            .TrimStart('#', ' ').Trim();
                    // When no property gives any text, the comment falls back to the file name.
                    if (string.IsNullOrWhiteSpace(msiAppText)) msiAppText = fileName;

                    installComment = "    # Install " + msiAppText;
                    installCmd     = $"    Start-ADTMsiProcess -Action 'Install' -FilePath \"{dirFiles}\"";
                    snippetApplied = ApplyMsiSnippet(msiAppText, installComment, installCmd, dirFiles, dropLine,
                                         msiCode, msiReg);
                    break;
                }

                case ".msp":
                    if (!addMspCmd) return dropLine;
                    installComment = "    # Install " + fileName;
                    installCmd     = $"    Start-ADTMsiProcess -Action 'Patch' -FilePath \"{dirFiles}\"";
                    break;

                case ".mst":
                {
                    if (!addMstCmd) return dropLine;
                    // Find a companion MSI with the same base name in the same directory
                    var    dir     = Path.GetDirectoryName(filePath) ?? "";
                    var    msiPath = Path.Combine(dir, baseName + ".msi");
                    // A transform is inserted only with a sibling MSI of the same base name, e.g.
                    // "App.mst" needs "App.msi" in the same folder; otherwise nothing is inserted.
                    if (!File.Exists(msiPath)) return dropLine;

                    var (mstMsiCode, mstMsiMfr, mstMsiProduct, mstMsiVersion) =
                        ReadMsiAllProperties(msiPath);
                    var mstMsiReg = !string.IsNullOrWhiteSpace(mstMsiCode) ? LookupInstalledByProductCode(mstMsiCode) : null;

                    string mstAppText = mstMsiReg != null
                        ? BuildAppComment("", mstMsiReg.Publisher, mstMsiReg.DisplayName, mstMsiReg.DisplayVersion)
                            .TrimStart('#', ' ').Trim()
                        : BuildAppComment(mstMsiCode, mstMsiMfr, mstMsiProduct, mstMsiVersion)
                            .TrimStart('#', ' ').Trim();
                    if (string.IsNullOrWhiteSpace(mstAppText)) mstAppText = baseName + ".msi";

                    var    mstMsiRelPath = filesFolder != null
                        ? Path.GetRelativePath(filesFolder, msiPath)
                        : Path.GetFileName(msiPath);
                    // The MSI path gets the same outside-the-folder fallback as relPath.
                    if (mstMsiRelPath.StartsWith("..", StringComparison.Ordinal)
                        || Path.IsPathRooted(mstMsiRelPath))
                        mstMsiRelPath = Path.GetFileName(msiPath);
                    var mstDirFiles   = $"$($adtSession.DirFiles)\\{mstMsiRelPath}";

                    installComment = "    # Install " + mstAppText;
                    // The command installs the MSI with the transform applied; the MSI path is
                    // passed as the duplicate key, so an existing install line for that MSI blocks
                    // this one.
                    installCmd     = $"    Start-ADTMsiProcess -Action 'Install' -FilePath \"{mstDirFiles}\" -Transforms \"{dirFiles}\"";
                    snippetApplied = ApplyMsiSnippet(mstAppText, installComment, installCmd, mstDirFiles, dropLine,
                                         mstMsiCode, mstMsiReg);
                    break;
                }

                case ".iss":
                {
                    if (!addIssCmd) return dropLine;
                    // Response file for an InstallShield setup — find a sibling .exe
                    var issDir    = Path.GetDirectoryName(filePath) ?? "";
                    var exePath   = Path.Combine(issDir, baseName + ".exe");
                    // A response file is used only with a sibling exe of the same base name, e.g.
                    // "setup.iss" needs "setup.exe".
                    if (!File.Exists(exePath)) return dropLine;

                    string issVCompany = "";
                    string issVProduct = "";
                    string issVVersion = "";
                    try
                    {
                        var fvi    = FileVersionInfo.GetVersionInfo(exePath);
                        issVCompany = fvi.CompanyName?.Trim()    ?? "";
                        issVProduct = fvi.ProductName?.Trim()    ?? "";
                        issVVersion = fvi.ProductVersion?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(issVProduct)) issVProduct = fvi.FileDescription?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(issVVersion)) issVVersion = fvi.FileVersion?.Trim()    ?? "";
                    }
                    catch { }

                    var issReg = LookupInstalledByExe(exePath,
                        !string.IsNullOrWhiteSpace(issVProduct) ? issVProduct : baseName);

                    var issCommentRaw = issReg != null
                        ? BuildAppComment("", issReg.Publisher, issReg.DisplayName,
                            !string.IsNullOrWhiteSpace(issReg.DisplayVersion) ? issReg.DisplayVersion : issVVersion)
                        : BuildAppComment("", issVCompany, issVProduct, issVVersion);
                    // Strip leading "# " that BuildAppComment already adds — callers add their own prefix.
                    var issAppText = issCommentRaw.TrimStart('#', ' ').Trim();
                    if (string.IsNullOrWhiteSpace(issAppText)) issAppText = baseName + ".exe";

                    var issRelPath = filesFolder != null
                        ? Path.GetRelativePath(filesFolder, exePath)
                        : Path.GetFileName(exePath);
                    if (issRelPath.StartsWith("..", StringComparison.Ordinal)
                        || Path.IsPathRooted(issRelPath))
                        issRelPath = Path.GetFileName(exePath);
                    var issDirFiles = $"$($adtSession.DirFiles)\\{issRelPath}";

                    installComment = "    # Install " + issAppText;
                    // -s runs the setup silently and -f1 names the response file; the backticks
                    // escape the inner quotes inside the PowerShell double-quoted string.
                    installCmd     = $"    Start-ADTProcess -FilePath \"{issDirFiles}\" -ArgumentList \"-s -f1`\"{dirFiles}`\"\" -WindowStyle \"Hidden\"";
                    // Built-in uninstall switch for the .iss install
                    var (_, issUninstallSwitch) = MatchBuiltInSwitches(
                        (Path.GetFileName(exePath) + " " + issAppText).ToLowerInvariant());
                    // Only the uninstall switch is used here, since the install arguments come
                    // from the response file.
                    snippetApplied = ApplyFilesExeSnippet(issAppText, installComment, installCmd, dirFiles, dropLine,
                                         issUninstallSwitch, issReg);
                    break;
                }

                case ".cer":
                {
                    // Try to read the human-readable subject name from the cert
                    var certDisplay = fileName; // fallback: filename
                    var certSerial  = "";
                    try
                    {
                        // If the certificate cannot be loaded, the file name stays as the label
                        // and the serial stays empty, so ApplyCerSnippet can match a store
                        // certificate by name only.
                        var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(filePath);
                        var cn   = x509.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(cn))
                            certDisplay = cn;
                        certSerial = x509.GetSerialNumberString()?.Trim() ?? "";
                    }
                    catch { }

                    installComment = "    # Install " + certDisplay;
                    // The install adds the certificate to the TrustedPublisher store, which the
                    // -delstore uninstall line in ApplyCerSnippet also targets.
                    installCmd     = $"    Start-ADTProcess -FilePath \"certutil.exe\" -ArgumentList \"-addstore TrustedPublisher `\"{dirFiles}`\"\" -WindowStyle \"Hidden\"";
                    snippetApplied = ApplyCerSnippet(certDisplay, certSerial, installComment, installCmd, dirFiles, dropLine);
                    break;
                }

                case ".inf":
                    if (!addInfCmd) return dropLine;
                    installComment = "    # Install " + fileName;
                    installCmd     = $"    Start-ADTProcess -FilePath \"pnputil.exe\" -ArgumentList \"/add-driver `\"{dirFiles}`\" /install /force\" -WindowStyle \"Hidden\" -IgnoreExitCodes '512'";
                    snippetApplied = ApplyInfSnippet(fileName, installComment, installCmd, dirFiles, dropLine);
                    break;

                case ".reg":
                    if (!addRegCmd) return dropLine;
                    installComment = "    # Run " + fileName;
                    installCmd     = $"    Start-ADTProcess -FilePath \"regedit.exe\" -ArgumentList \"/s `\"{dirFiles}`\"\" -WindowStyle \"Hidden\"";
                    break;

                case ".bat":
                case ".cmd":
                    if (!addBatCmd) return dropLine;
                    installComment = "    # Run " + fileName;
                    installCmd     = $"    Start-ADTProcess -FilePath \"{dirFiles}\" -WindowStyle \"Hidden\"";
                    break;

                case ".ps1":
                    if (!addPs1Cmd) return dropLine;
                    installComment = "    # Run " + fileName;
                    // The script is run through Windows PowerShell under $envSystemDrive, with
                    // ExecutionPolicy Bypass and no profile.
                    installCmd     = $"    Start-ADTProcess -FilePath \"$envSystemDrive\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\" -ArgumentList \"-ExecutionPolicy Bypass -NoProfile -File `\"{dirFiles}`\"\" -WindowStyle \"Hidden\"";
                    break;

                default:
                    // Unknown extension — still insert a command so the file is not forgotten
                    installComment = "    # Install " + fileName;
                    // This case has no toggle, so every unlisted extension gets a line.
                    installCmd     = $"    Start-ADTProcess -FilePath \"{dirFiles}\" -WindowStyle \"Hidden\"";
                    break;
            }

            // A snippet-handled file returns dropLine unchanged, so the next dropped file targets
            // the same index.
            if (snippetApplied)
                return dropLine; // specialised snippet already inserted the lines

            // Every other path, including a snippet that returned false, uses the plain insert and
            // returns the index it reports.
            return InsertShortcutLines(installComment, installCmd, dropLine);
        }

        /// <summary>
        /// Inserts the remove lines for <paramref name="filePath"/> at <paramref name="dropLine"/>.
        /// </summary>
        private int InsertGenericRemoveLine(string filePath, int dropLine)
        {
            var fileName      = Path.GetFileName(filePath);
            // The remove lines come from BuildFileRemoveLines and go through the same plain
            // insert, so the returned index follows the same rule.
            var (comment, cmd) = BuildFileRemoveLines(Path.GetDirectoryName(filePath) ?? "", fileName);
            return InsertShortcutLines(comment, cmd, dropLine);
        }


        /// <summary>
        /// Maps a shortcut folder to a removal line that uses PSADT path variables instead of this
        /// machine's literal paths. The checks run in a fixed order: public desktop, then
        /// ProgramData and Start Menu, then user profiles, then a drive-root fallback.
        /// </summary>
        private static (string comment, string cmd) BuildShortcutLines(string folder, string name)
        {
            static bool PathStartsWith(string path, string prefix) =>
                path.StartsWith(prefix.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

            var lnk = name + ".lnk";
            // Trailing separators are trimmed so the exact desktop comparison and the prefix tests
            // work with or without a final backslash.
            var dir = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            var desktopPublic = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory).TrimEnd('\\', '/');
            // If the ProgramData variable is unset, "C:\ProgramData" is used.
            var programData   = (Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData").TrimEnd('\\', '/');
            var programs      = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms).TrimEnd('\\', '/');
            var startMenu     = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu).TrimEnd('\\', '/');
            // This is the parent of the current user's profile, e.g. "C:\Users", so a path under
            // any profile matches.
            var userProfile   = Path.GetDirectoryName(
                                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/'))
                                ?? @"C:\Users";
            // The system drive root "C:\" becomes "C:" after trimming, which is then stripped from
            // the front of the folder.
            var systemDrive   = (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\").TrimEnd('\\', '/');

            // Desktop
            if (dir.Equals(desktopPublic, StringComparison.OrdinalIgnoreCase))
                return ("    # Remove Desktop shortcut - " + name,
                        $"    Remove-ADTFile -Path \"$envPublic\\Desktop\\{lnk}\"");

            // Programs / Start Menu
            if (PathStartsWith(dir, programData) || PathStartsWith(dir, programs) || PathStartsWith(dir, startMenu))
            {
                // The drive is replaced by $envSystemDrive:
                // "C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Foo" with name "App" gives
                // "$envSystemDrive\ProgramData\Microsoft\Windows\Start Menu\Programs\Foo\App.lnk".
                var relPath = (dir.Length > systemDrive.Length ? dir.Substring(systemDrive.Length) : @"\" + dir).TrimEnd('\\') + "\\" + lnk;
                // Only folders under Programs or the Start Menu get the "Start Menu shortcut"
                // label; other ProgramData folders get plain "shortcut".
                var kind    = (PathStartsWith(dir, programs) || PathStartsWith(dir, startMenu)) ? "Start Menu shortcut" : "shortcut";
                return ("    # Remove " + kind + " - " + name,
                        $"    Remove-ADTFile -Path \"$envSystemDrive{relPath}\"");
            }

            // User Profile sub-path
            if (PathStartsWith(dir, userProfile))
            {
                // The first segment after the profiles root is the user's folder and is dropped:
                // "C:\Users\someone\Desktop" gives "Desktop\App.lnk", and "C:\Users\someone" gives
                // just "App.lnk".
                var afterProfile = dir.Substring(userProfile.Length).TrimStart('\\', '/');
                var slash = afterProfile.IndexOf('\\');
                var sub   = slash >= 0 ? afterProfile.Substring(slash + 1) : "";
                var p     = string.IsNullOrEmpty(sub) ? lnk : sub.TrimEnd('\\') + "\\" + lnk;
                return ("    # Remove User Profile shortcut - " + name,
                        $"    Remove-ADTFileFromUserProfiles -Path \"{p}\"");
            }

            // Fallback: expand drive root
            var fullPath   = System.IO.Path.Combine(folder, lnk);
            var fallRoot   = System.IO.Path.GetPathRoot(fullPath) ?? "";
            // The drive root is swapped for $envSystemDrive while keeping the leading backslash:
            // "D:\Tools\App.lnk" gives "$envSystemDrive\Tools\App.lnk". A path with no root is
            // used as it is.
            var fallPath   = fallRoot.Length > 0 ? "$envSystemDrive" + fullPath.Substring(fallRoot.Length - 1) : fullPath;
            return ("    # Remove shortcut - " + name,
                    $"    Remove-ADTFile -Path \"{fallPath}\"");
        }

        private void PathBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // On every text change the caret and view move to the end, so the end of a long
                // path stays visible in the box.
                tb.CaretIndex = tb.Text.Length;
                tb.ScrollToEnd();
            }
        }
    }
}
