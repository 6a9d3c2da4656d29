/*
 * Runs a chosen source file and records what it changes, with separate direct paths for registry
 * exports, fonts and certificates. The Execute click handler checks the path and run context,
 * sends .reg, .ttf/.otf and .cer/.crt files to their installers, and otherwise starts a capture,
 * takes baselines, launches the source on a worker thread, and calls StopCapture when the launch
 * returns or is cancelled. _runSystemContext is set at the start of each Execute click and is then
 * read by the installers, the script parser and the launcher, so it must be set before any of them
 * runs. System Context launches go through psexec, which is started elevated through the runas
 * verb. The installers record their results with AddManualItem, then refresh the current tab and
 * the summary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Copies the font into the system Fonts folder, writes its HKLM Fonts value, loads it into
        /// the session, and records the file and the registry value as snapshot items. A denied
        /// copy ends the method with a message and records nothing. A failed registry write still
        /// records both items and adds a note to the final message. Any other exception becomes a
        /// dialog through the outer catch.
        /// </summary>
        private void InstallFontFile(string fontPath)
        {
            try
            {
                // Fonts live machine-wide, so they always go into the system
                // fonts folder (HKLM).
                string fontsDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
                string fileName = System.IO.Path.GetFileName(fontPath);
                // The destination keeps the source file name, and overwrite: true replaces any
                // installed font file that has the same name.
                string dest = System.IO.Path.Combine(fontsDir, fileName);

                try
                {
                    System.IO.File.Copy(fontPath, dest, overwrite: true);
                }
                catch (System.UnauthorizedAccessException)
                {
                    SvShowMessage("Source Validation - Install Font",
                        $"Access denied copying the font to:\n{dest}\n\nRun the app as administrator to install fonts for all users.",
                        "⚠️");
                    return;
                }

                // Windows keys the Fonts registry value by the face name, e.g.
                // "SomeFont (TrueType)" or "SomeFont (OpenType)" - NOT the file
                // name. The value data is the file name.
                string kindSuffix = System.IO.Path.GetExtension(fontPath).ToLowerInvariant() == ".otf"
                    ? " (OpenType)" : " (TrueType)";
                // Example: Foo-Regular.ttf with the family name "Foo" gives the value name "Foo
                // (TrueType)". If no family name can be read, it gives "Foo-Regular (TrueType)".
                string faceName = TryGetFontFaceName(fontPath);
                if (string.IsNullOrWhiteSpace(faceName)) faceName = System.IO.Path.GetFileNameWithoutExtension(fontPath);
                // The name is placed inside a quoted /v argument to reg.exe, so an embedded double
                // quote would end that argument early.
                faceName = faceName.Replace("\"", "");
                string regValueName = faceName + kindSuffix;

                // regErr only gets text from a caught exception or from WriteLiveRegistry's out
                // value. A nonzero reg.exe exit leaves it empty.
                bool regOk; string regErr = "";
                if (_runSystemContext)
                {
                    // Write under the launcher's identity (SYSTEM/elevated) as a
                    // single HKLM value.
                    var psi = BuildSystemContextPsi("reg.exe",
                        $"add \"HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts\" /v \"{regValueName}\" /t REG_SZ /d \"{fileName}\" /f",
                        fontsDir);
                    // A null result means psexec was missing and the message has already been
                    // shown. The copied font file stays in place, but no items are recorded and
                    // the view is not refreshed.
                    if (psi == null) return;
                    try
                    {
                        var p = System.Diagnostics.Process.Start(psi);
                        // Waits at most 15 seconds. If the process is still running, reading
                        // ExitCode throws, and the catch below turns that into regOk = false with
                        // its message. The exit code read here belongs to the psexec process that
                        // was started.
                        p?.WaitForExit(15000);
                        regOk = p != null && p.ExitCode == 0;
                    }
                    catch (System.Exception regEx) { regOk = false; regErr = regEx.Message; }
                }
                else
                {
                    // Outside System Context the value is written from this process, and any error
                    // text comes back through regErr.
                    regOk = WriteLiveRegistry("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts",
                                              regValueName, fileName, "REG_SZ", out regErr);
                }
                // Failures of either native call are swallowed, so they never stop the file and
                // registry items from being recorded.
                try { AddFontResource(dest); SendMessage(0xFFFF, 0x001D, System.IntPtr.Zero, System.IntPtr.Zero); }
                catch { }

                // Both items are recorded whatever regOk is, so the snapshot lists the registry
                // value even when writing it failed.
                AddManualItem(new SnapItem
                {
                    Category = "File",
                    DisplayPath = dest,
                    SourceOnDisk = dest
                });
                AddManualItem(new SnapItem
                {
                    Category = "Registry",
                    DisplayPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts",
                    Value = regValueName,
                    Data = fileName,
                    DataType = "REG_SZ"
                });
                RefreshCurrentTab();
                UpdateSummary();
                string msg = $"Installed font '{regValueName}'.";
                if (!regOk) msg += $"\nNote: registry entry could not be written ({regErr}). Run as administrator.";
                SvShowMessage("Source Validation - Install Font", msg, "ℹ️");
                SetFooterStatus(msg);
            }
            catch (System.Exception ex)
            {
                SvShowMessage("Source Validation - Install Font",
                    $"Could not install the font:\n{ex.Message}", "⚠️");
            }
        }

        /// <summary>
        /// Opens the font with WPF's GlyphTypeface and returns the first non-blank Win32 family
        /// name, falling back to the first non-blank general family name. The dictionaries'
        /// enumeration order decides which culture wins when there are several. Any failure, such
        /// as an unreadable or unsupported file, returns "", and the caller then uses the file name
        /// instead.
        /// </summary>
        private static string TryGetFontFaceName(string fontPath)
        {
            // Best-effort read of the family name so the registry value name
            // matches what Windows itself uses.
            try
            {
                var gt = new System.Windows.Media.GlyphTypeface(new System.Uri(fontPath));
                foreach (var kv in gt.Win32FamilyNames)
                    if (!string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
                foreach (var kv in gt.FamilyNames)
                    if (!string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Any exception from the native call becomes 0xFFFFFFFF, which equals uint.MaxValue.
        /// BuildSystemContextPsi treats that value as "no session number" and passes a bare -i.
        /// </summary>
        private static uint WtsGetActiveConsoleSessionId()
        {
            try { return WTSGetActiveConsoleSessionId(); }
            catch { return 0xFFFFFFFF; }
        }
        /// <summary>
        /// True only when the selected ComboBoxItem's content text starts with "System", ignoring
        /// case. A null combo, no selection, or content that is not a ComboBoxItem all give false.
        /// </summary>
        private bool UseSystemContext =>
            (CmbRunContext?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                is string s && s.StartsWith("System", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Checks fixed candidates in order: the Templates folder under the Program Files install
        /// folder, then the app's base directory, then the install folder itself, each in two
        /// spellings. After that it checks each PATH entry for psexec.exe. The first file that
        /// exists wins, and null means none was found.
        /// </summary>
        private static string FindPsExec()
        {
            string appDir = System.AppDomain.CurrentDomain.BaseDirectory;
            string installDir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                "Solvelix", "SwiftPack Studio");
            string templates = System.IO.Path.Combine(installDir, "Templates");
            string[] candidates = new[]
            {
                System.IO.Path.Combine(templates, "psexec.exe"),
                System.IO.Path.Combine(templates, "PsExec.exe"),
                System.IO.Path.Combine(appDir, "psexec.exe"),
                System.IO.Path.Combine(appDir, "PsExec.exe"),
                System.IO.Path.Combine(installDir, "psexec.exe"),
                System.IO.Path.Combine(installDir, "PsExec.exe"),
            };
            foreach (string c in candidates)
                if (System.IO.File.Exists(c)) return c;
            string pathEnv = System.Environment.GetEnvironmentVariable("PATH");
            if (pathEnv != null)
                foreach (string dir in pathEnv.Split(';'))
                {
                    // Each PATH entry is tried on its own, so one malformed entry is skipped
                    // instead of ending the search.
                    try
                    {
                        string p = System.IO.Path.Combine(dir.Trim(), "psexec.exe");
                        if (System.IO.File.Exists(p)) return p;
                    }
                    catch { }
                }
            return null;
        }
        /// <summary>
        /// Wraps program and args in a psexec command line that runs them as SYSTEM (-s) in an
        /// interactive session (-i), with an optional working folder (-w). psexec itself is started
        /// through runas with a hidden window. Example: reg.exe, args "add X", session 2 and folder
        /// C:\F give "-accepteula -s -nobanner -i 2 -w "C:\F" "reg.exe" add X". It returns null
        /// after showing a message when psexec is missing, so every caller must check for null.
        /// </summary>
        private System.Diagnostics.ProcessStartInfo BuildSystemContextPsi(string program, string args, string workingDir)
        {
            string psExec = FindPsExec();
            if (psExec == null)
            {
                SvShowMessage("Source Validation - System Context",
                    "psexec.exe was not found.\n\nPlace PsExec.exe in:\n" +
                    "C:\\Program Files\\Solvelix\\SwiftPack Studio\\Templates\\\n\nthen try again.",
                    "⚠️");
                return null;
            }
            // Target the user's interactive session.
            uint session;
            // Prefers this process's session. If reading it throws, it uses the active console
            // session instead. If that also fails, it gets the max value, and -i is sent without a
            // number.
            try { session = (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId; }
            catch { session = WtsGetActiveConsoleSessionId(); }
            string sessionArg = session != uint.MaxValue ? $"-i {session} " : "-i ";
            string workArg = string.IsNullOrEmpty(workingDir) ? "" : $"-w \"{workingDir}\" ";
            // TrimEnd removes the trailing space left over when args is empty.
            string psArgs = $"-accepteula -s -nobanner {sessionArg}{workArg}\"{program}\" {args}".TrimEnd();
            return new System.Diagnostics.ProcessStartInfo(psExec, psArgs)
            {
                UseShellExecute = true,
                Verb = "runas", // UAC prompt once; no stored password
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                WorkingDirectory = string.IsNullOrEmpty(workingDir) ? "" : workingDir
            };
        }
        /// <summary>
        /// Parses a .reg export into snapshot items, then hands the whole file to regedit to merge
        /// into the live registry, either directly or as SYSTEM through psexec. The two steps are
        /// independent: items come from the text even if the merge fails. A null psexec launcher
        /// returns before the view refresh and the summary. A value line such as "x"=- falls
        /// through to raw text and is recorded as REG_SZ with the data "-".
        /// </summary>
        private void ImportRegFile(string regPath)
        {
            // Unescape a .reg quoted string: \" -> ", \\ -> \
            string Unescape(string s) => s.Replace("\\\\", "\\").Replace("\\\"", "\"");

            try
            {
                // Cleared for each import so the SYSTEM-location note at the end counts only this
                // run's items.
                _sysSkippedCount = 0;
                // .reg files are written by regedit/RegExport in UTF-16 LE
                // WITH BOM, which `File.ReadAllLines` reads correctly (auto
                // BOM detection).
                string[] rawLines = System.IO.File.ReadAllLines(regPath);

                // .reg files can split a hex: value across lines with a
                // trailing backslash - join those continuation lines first.
                var joined = new System.Collections.Generic.List<string>();
                System.Text.StringBuilder acc = null;
                foreach (string raw in rawLines)
                {
                    // Example: `"Bin"=hex:01,02,\` followed by `  03,04` becomes
                    // `"Bin"=hex:01,02,03,04`. The first piece keeps its leading text, and later
                    // pieces are trimmed on both sides. A file that ends in the middle of a
                    // continuation still emits what was gathered, at the line after the loop.
                    bool cont = raw.TrimEnd().EndsWith("\\");
                    if (acc != null)
                    {
                        acc.Append(cont ? raw.TrimEnd().TrimEnd('\\').Trim() : raw.Trim());
                        if (!cont) { joined.Add(acc.ToString()); acc = null; }
                    }
                    else if (cont)
                        acc = new System.Text.StringBuilder(raw.TrimEnd().TrimEnd('\\'));
                    else
                        joined.Add(raw);
                }
                if (acc != null) joined.Add(acc.ToString());
                string[] lines = joined.ToArray();

                string hive = "";
                int count = 0;
                int importErrors = 0;
                string firstErr = null;
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0) continue;
                    // Header lines of both the Unicode and the REGEDIT4 formats carry no values.
                    if (line.StartsWith("Windows Registry Editor", System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (line.StartsWith("REGEDIT4", System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (line.StartsWith(";")) continue;
                    if (line.StartsWith("["))
                    {
                        // Example: "[HKEY_CURRENT_USER\Software\X]" gives the hive
                        // "HKEY_CURRENT_USER\Software\X". A "[-...]" key-deletion header clears
                        // hive, so the value lines under it are dropped at the next check.
                        hive = line.Trim('[', ']').Trim();
                        if (hive.StartsWith("-")) hive = ""; // skip deletions
                        continue;
                    }
                    // Skips values that come before the first key header or that sit under a
                    // deleted key.
                    if (string.IsNullOrEmpty(hive)) continue;

                    // Parse name=value line
                    int eqIdx = line.IndexOf('=');
                    // The line splits at the first '='. Lines with no '=' carry no value and are
                    // skipped.
                    if (eqIdx < 0) continue;
                    string nameRaw = line.Substring(0, eqIdx).Trim();
                    string valueRaw = line.Substring(eqIdx + 1).Trim();

                    // "@" is the key's default value and is recorded with an empty name.
                    string name = nameRaw == "@" ? "" : Unescape(nameRaw.Trim('"'));

                    string dataType = "REG_SZ";
                    string data;
                    if (valueRaw.StartsWith("\""))
                    {
                        dataType = "REG_SZ";
                        // Trim('"') strips every leading and trailing quote character before
                        // unescaping.
                        data = Unescape(valueRaw.Trim('"'));
                    }
                    else if (valueRaw.StartsWith("dword:", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dataType = "REG_DWORD";
                        string hex = valueRaw.Substring(6).Trim();
                        // Hex is turned into a decimal string, so "dword:0000001f" gives "31".
                        // Because it is parsed as a long, ffffffff gives 4294967295 and not -1.
                        // Text that does not parse gives "0".
                        data = long.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out long dw) ? dw.ToString() : "0";
                    }
                    else if (valueRaw.StartsWith("hex(b):", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dataType = "REG_QWORD";
                        byte[] b = ParseRegHexBytes(valueRaw.Substring(valueRaw.IndexOf(':') + 1));
                        // The bytes are read as a little-endian 64-bit value, so
                        // 01,00,00,00,00,00,00,00 gives "1". Fewer than 8 parsed bytes give "0".
                        long q = b.Length >= 8 ? System.BitConverter.ToInt64(b, 0) : 0;
                        data = q.ToString();
                    }
                    else if (valueRaw.StartsWith("hex(2):", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dataType = "REG_EXPAND_SZ";
                        byte[] b = ParseRegHexBytes(valueRaw.Substring(valueRaw.IndexOf(':') + 1));
                        // The bytes are decoded as UTF-16LE, and trailing NUL characters are
                        // removed.
                        data = System.Text.Encoding.Unicode.GetString(b).TrimEnd('\0');
                    }
                    else if (valueRaw.StartsWith("hex(7):", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dataType = "REG_MULTI_SZ";
                        byte[] b = ParseRegHexBytes(valueRaw.Substring(valueRaw.IndexOf(':') + 1));
                        // NUL separators become newlines and trailing ones are trimmed, so the
                        // strings "a", "b" stored as a\0b\0\0 give "a\nb".
                        data = System.Text.Encoding.Unicode.GetString(b).Replace('\0', '\n').TrimEnd('\n');
                    }
                    else if (valueRaw.StartsWith("hex:", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dataType = "REG_BINARY";
                        // Shown as space-separated uppercase hex pairs, for example "01 0A FF".
                        data = System.BitConverter.ToString(ParseRegHexBytes(valueRaw.Substring(4))).Replace("-", " ");
                    }
                    else
                    {
                        // Any other form, such as hex(4): or hex(0):, is kept as its raw text and
                        // typed REG_SZ.
                        data = valueRaw;
                    }

                    // Parse hive + subkey
                    string rootShort = hive, subKey = "";
                    int slashIdx = hive.IndexOf('\\');
                    // slashIdx > 0 means a header with no backslash is a root key only, and subKey
                    // stays empty.
                    if (slashIdx > 0) { rootShort = hive.Substring(0, slashIdx); subKey = hive.Substring(slashIdx + 1); }
                    // Short root names are expanded. Full names pass through uppercased, so
                    // "hkey_local_machine" gives "HKEY_LOCAL_MACHINE".
                    string rootFull = rootShort.ToUpperInvariant() switch
                    {
                        "HKLM" => "HKEY_LOCAL_MACHINE",
                        "HKCU" => "HKEY_CURRENT_USER",
                        "HKCR" => "HKEY_CLASSES_ROOT",
                        "HKU" => "HKEY_USERS",
                        "HKCC" => "HKEY_CURRENT_CONFIG",
                        _ => rootShort.ToUpperInvariant()
                    };
                    string sep = string.IsNullOrEmpty(subKey) ? "" : "\\";
                    // count counts the value lines recorded from the text, not values proven to be
                    // written to the registry.
                    count++;
                    AddManualItem(new SnapItem
                    {
                        Category = "Registry",
                        DisplayPath = rootFull + sep + subKey,
                        Value = name,
                        Data = data,
                        DataType = dataType
                    });
                }
                // Merge the .reg into the live registry through regedit,
                // elevated when possible.
                try
                {
                    // Both branches wait up to two minutes for regedit, or for psexec running it.
                    // A null Process result skips the wait.
                    if (_runSystemContext)
                    {
                        var psi = BuildSystemContextPsi("regedit.exe", "\"" + regPath + "\"", System.IO.Path.GetDirectoryName(regPath) ?? "");
                        if (psi == null) return;
                        System.Diagnostics.Process.Start(psi)?.WaitForExit(120000);
                    }
                    else
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo("regedit.exe", "\"" + regPath + "\"");
                        psi.UseShellExecute = true;
                        System.Diagnostics.Process.Start(psi)?.WaitForExit(120000);
                    }
                }
                catch (System.Exception mergeEx)
                {
                    // If the merge couldn't actually run (UAC denied, regedit
                    // missing, etc.) surface that to the user.
                    SvShowMessage("Source Validation - Registry Import",
                        "Could not apply the .reg:\n" + mergeEx.Message,
                        "⚠️");
                }

                // Stop the import from looking like a silent no-op: select
                // the Registry lane and surface the outcome.
                SwitchToTab("Registry");
                RefreshCurrentTab();
                UpdateSummary();
                string importSummary = $"Imported {count} value(s) from {System.IO.Path.GetFileName(regPath)}.";
                if (importErrors > 0)
                    importSummary += $"\n{importErrors} value(s) could not be written (run as administrator for HKLM).\nFirst error: {firstErr}";
                // The HKCU-to-.DEFAULT note applies only to System Context runs that moved at
                // least one item.
                if (_runSystemContext && _sysSkippedCount > 0)
                    importSummary += $"\n\n{_sysSkippedCount} user-context item(s) shown at their SYSTEM location " +
                                     $"(HKCU -> HKEY_USERS\\.DEFAULT). See the log for details.";
                SvShowMessage("Source Validation - Registry Import", importSummary, "ℹ️");
                SetFooterStatus(importSummary);
            }
            catch (System.Exception ex)
            {
                SvShowMessage("Source Validation - Registry Import",
                    $"Could not import the .reg file:\n{ex.Message}", "⚠️");
            }
        }
        /// <summary>
        /// Removes backslashes and spaces, splits on commas and line breaks, and parses each token
        /// as a hex byte, so "01, 0a,\ ff" gives 0x01, 0x0A, 0xFF. Tokens that do not parse, such
        /// as "100" or "zz", are dropped, so the result can be shorter than the text lists.
        /// </summary>
        private static byte[] ParseRegHexBytes(string s)
        {
            string[] parts = s.Replace("\\", "").Replace(" ", "")
                              .Split(new[] { ',', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            var list = new System.Collections.Generic.List<byte>();
            foreach (string p in parts)
                if (byte.TryParse(p, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte by))
                    list.Add(by);
            return list.ToArray();
        }
        /// <summary>
        /// Each control is null-checked, so a missing one is skipped and the rest still toggle.
        /// </summary>
        private void SetExecControlsEnabled(bool on)
        {
            if (BtnBrowseSource != null) BtnBrowseSource.IsEnabled = on;
            if (CmbRunContext != null) CmbRunContext.IsEnabled = on;
            if (BtnImport != null) BtnImport.IsEnabled = on;
            if (BtnAdd != null) BtnAdd.IsEnabled = on;
            if (BtnClearAll != null) BtnClearAll.IsEnabled = on;
            if (BtnSettings != null) BtnSettings.IsEnabled = on;
        }
        /// <summary>
        /// Returns early on a bad path, on a missing psexec, or when the user declines the merge
        /// prompt. The .reg, font and certificate files return before any capture state changes.
        /// Otherwise it resets the tabs and counters, locks the controls, starts the capture,
        /// baselines and timers, runs the source off the UI thread, and always calls StopCapture in
        /// finally.
        /// </summary>
        private async void BtnExecute_Click(object s, System.Windows.RoutedEventArgs e)
        {
            string raw = TxtSourceFile.Text.Trim();
            // Decide the run context before any dialog, so the user learns
            // immediately if System Context isn't usable (missing PsExec)
            // rather than after closing the source-changed prompt.
            _runSystemContext = UseSystemContext;
            // SplitPathAndArgs separates the typed text into the file path and any arguments after
            // it.
            var (srcPath, splitArgs) = SplitPathAndArgs(raw);
            if (string.IsNullOrEmpty(srcPath) || !System.IO.File.Exists(srcPath))
            {
                SvShowMessage("Source Validation", "Please select a valid source file.", "⚠️");
                return;
            }
            // Checked here as well as in BuildSystemContextPsi, so the user hears about it before
            // any capture state is touched.
            if (_runSystemContext && FindPsExec() == null)
            {
                SvShowMessage("Source Validation - System Context",
                    "psexec.exe was not found.\n\nPlace PsExec.exe in:\n" +
                    "C:\\Program Files\\Solvelix\\SwiftPack Studio\\Templates\\\n\nthen try again.",
                    "⚠️");
                return;
            }
            // A snapshot is one source. Capturing a different source into the
            // same buffer merges their rules, so ask before doing so.
            if (!string.IsNullOrEmpty(_lastCapturedSource)
                && !string.Equals(_lastCapturedSource, srcPath, System.StringComparison.OrdinalIgnoreCase)
                && !SvConfirm("Source Validation - Already captured",
                    "A source has already been captured in this session. Click Continue to execute and "
                    + "capture this source into the same file, or Cancel to stop. To capture it separately, "
                    + "click Cancel, then New.",
                    "✔ Continue", "✖ Cancel", "⚠️"))
            {
                return;
            }
            // Recorded before the file type is checked, so .reg, font and certificate sources also
            // trigger the prompt for a later, different source.
            _lastCapturedSource = srcPath;

            // .reg files are handled specially: full registry import, no capture/monitoring.
            if (srcPath.EndsWith(".reg", System.StringComparison.OrdinalIgnoreCase))
            {
                ImportRegFile(srcPath);
                return;
            }
            // Font files (.ttf/.otf) install into the Windows Fonts folder + HKLM registry.
            if (srcPath.EndsWith(".ttf", System.StringComparison.OrdinalIgnoreCase)
                || srcPath.EndsWith(".otf", System.StringComparison.OrdinalIgnoreCase))
            {
                InstallFontFile(srcPath);
                return;
            }
            // Certificate files (.cer/.crt) install into Trusted Root CA.
            if (srcPath.EndsWith(".cer", System.StringComparison.OrdinalIgnoreCase)
                || srcPath.EndsWith(".crt", System.StringComparison.OrdinalIgnoreCase))
            {
                ImportCertFile(srcPath);
                return;
            }

            string exeName = "";
            // When the source is a PowerShell script, the capture is pointed
            // at the installer it launches, with that installer's args.
            string exeArgs = splitArgs;
            // exeName is the process name the capture watches and the basis for the source
            // keyword. For .ps1 files exeArgs comes from the detected installer, but
            // RunSourceFile's .ps1 launch line does not use exeArgs.
            if (srcPath.EndsWith(".ps1", System.StringComparison.OrdinalIgnoreCase))
            {
                var install = EtwQaCapture.DetectExeInstall(srcPath);
                if (install.HasValue)
                {
                    exeName = install.Value.exeName;
                    exeArgs = install.Value.args;
                }
                else
                {
                    // No installer could be resolved: fall back to the .ps1 itself.
                    exeName = System.IO.Path.GetFileName(srcPath);
                }
            }
            else
            {
                exeName = System.IO.Path.GetFileName(srcPath);
            }

            // Reset the lane pill to All before the run starts.
            _currentTab = "All";
            // Every lane button is set back to the inactive style before All is marked active.
            foreach (var b in new[] { TabAll, TabFiles, TabShortcuts, TabRegistry, TabEnv, TabCerts, TabServices, TabFirewall, TabDrivers, TabOdbc, TabTasks, TabProcess, TabApps, TabTemp, TabEvents })
                b.Style = (System.Windows.Style)FindResource("TabBtnStyle");
            TabAll.Style = (System.Windows.Style)FindResource("TabBtnActiveStyle");
            RefreshCurrentTab();

            _sysSkippedCount = 0;
            _liveSeenKeys.Clear();

            // Successive Executes merge into the existing capture rather than
            // wiping it.
            _captureRunning = true;
            // The create and save buttons stay disabled while the capture runs, alongside the
            // input controls locked by SetExecControlsEnabled.
            if (BtnCreateQasnap != null) BtnCreateQasnap.IsEnabled = false;
            if (BtnCreateMsi != null) BtnCreateMsi.IsEnabled = false;
            if (BtnSaveQasnap != null) BtnSaveQasnap.IsEnabled = false;
            SetExecControlsEnabled(false);
            _actionLog.AppendLine($"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] Capture started (merge into existing): " + srcPath);
            BtnExecute.Visibility = System.Windows.Visibility.Collapsed;
            BtnStop.Visibility = System.Windows.Visibility.Visible;
            SummaryPanel.Children.Clear();
            SetFooterStatus("Starting capture...");
            PrgExecuteProgress.Visibility = System.Windows.Visibility.Visible;

            // A fresh token source is made for each run. RunSourceFile polls its token to decide
            // when to kill the launched process tree.
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;
            _captureStartTime = System.DateTime.Now;
            _sourceKeyword = DeriveSourceKeyword(exeName);
            // Status messages from the capture go through Dispatcher.Invoke before they touch the
            // footer, which keeps UI access on the UI thread.
            _capture = new EtwQaCapture(exeName, exeArgs, msg =>
            {
                Dispatcher.Invoke(() => { SetFooterStatus(msg); });
            });
            _capture.SetSourcePath(srcPath);
            // For batch scripts, the destination files predicted from copy-style commands are
            // passed to the capture as explicit scan files. A parse failure is ignored, and the
            // run continues without them.
            if (srcPath.EndsWith(".bat", System.StringComparison.OrdinalIgnoreCase) ||
                srcPath.EndsWith(".cmd", System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var scriptFiles = ParseScriptDestinationFiles(srcPath);
                    if (scriptFiles.Count > 0)
                        _capture.AddExplicitScanFiles(scriptFiles);
                }
                catch { }
            }
            // The capture and every baseline are started before the source is launched below, so
            // the changes the source makes fall after the baselines.
            _capture.StartCapture();
            _capturing = true;
            AppBusy.SetManual("Validate Source", true);
            SnapshotDriverBaseline();
            SnapshotOdbcBaseline();
            SnapshotTaskBaseline();
            SnapshotProcessBaseline();
            SnapshotAppBaseline();
            StartProcessPoller();
            SnapshotTempBaseline();
            SnapshotEventBaseline();
            SnapshotEnvBaseline();
            SnapshotFirewallBaseline();
            // Reset the service-Parameters de-dupe so this run captures fresh.
            _serviceRegDone.Clear();

            // A DispatcherTimer fires LiveRefreshTick on the UI thread every 800 ms while the
            // capture runs.
            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = System.TimeSpan.FromMilliseconds(800) };
            _refreshTimer.Tick += LiveRefreshTick;
            _refreshTimer.Start();

            try
            {
                // Task.Run keeps the wait off the UI thread. Cancellation is swallowed, other
                // errors become a dialog, and finally always runs StopCapture, including when the
                // launch returned at once.
                await System.Threading.Tasks.Task.Run(() => RunSourceFile(srcPath, exeArgs, ct), ct);
            }
            catch (System.OperationCanceledException) { }
            catch (System.Exception ex)
            {
                VsStyledMessage(null, "Source Validation", "Error running source file:\n" + ex.Message, "⛔");
            }
            finally
            {
                StopCapture();
            }
        }
        /// <summary>
        /// Predicts the files a .bat or .cmd script will create by reading its robocopy, xcopy,
        /// copy and move lines. The result is a case-insensitive, de-duplicated list of destination
        /// paths with trailing backslashes removed. Example: `copy app.ini "C:\My App\"` gives
        /// C:\My App\app.ini. An unreadable script gives an empty list, and a failing line is
        /// skipped without affecting the others.
        /// </summary>
        private List<string> ParseScriptDestinationFiles(string scriptPath)
        {
            var destFiles = new List<string>();

            // Split a script line into tokens with Windows command-line quoting
            // so quoted paths keep their spaces.
            List<string> Tokenize(string cmdLine)
            {
                var toks = new List<string>();
                var cur = new System.Text.StringBuilder();
                bool inQ = false;
                foreach (char c in cmdLine)
                {
                    // Quotes toggle quoted mode and are dropped, so `copy "a b.txt" C:\x` gives
                    // copy, a b.txt and C:\x.
                    if (c == '"') { inQ = !inQ; continue; }
                    if (!inQ && char.IsWhiteSpace(c))
                    {
                        if (cur.Length > 0) { toks.Add(cur.ToString()); cur.Clear(); }
                    }
                    else
                    {
                        cur.Append(c);
                    }
                }
                if (cur.Length > 0) toks.Add(cur.ToString());
                return toks;
            }

            // Expand %var% tokens. Under System Context, %APPDATA% and friends
            // resolve to SYSTEM's own profile, as the script would see them.
            string Expand(string token)
            {
                // Uses the run context chosen for this Execute, so paths match the profile the
                // script will actually see.
                if (!_runSystemContext)
                    return System.Environment.ExpandEnvironmentVariables(token);
                return ExpandForSystemContext(token);
            }

            void AddFile(string path)
            {
                string normalized = path.TrimEnd('\\');
                if (!string.IsNullOrWhiteSpace(normalized) && !destFiles.Contains(normalized, System.StringComparer.OrdinalIgnoreCase))
                    destFiles.Add(normalized);
            }

            string[] lines;
            try { lines = System.IO.File.ReadAllLines(scriptPath); }
            catch { return destFiles; }

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // Skips blank lines and comment lines. A bare "rem" with nothing after it is not
                // matched here, but it has fewer than two tokens and is skipped below.
                if (line.Length == 0 || line.StartsWith("::") || line.StartsWith("rem ", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // A leading @ echo-suppression marker is removed so the command word is the first
                // token.
                if (line.StartsWith("@"))
                    line = line.Substring(1).TrimStart();

                var tok = Tokenize(line);
                if (tok.Count < 2) continue;

                string cmd = tok[0].ToLowerInvariant();
                // Tokens starting with "/" are switches. The remaining tokens are treated as
                // positional paths in order.
                var paths = tok.Skip(1).Where(t => !t.StartsWith("/")).ToList();

                try
                {
                    if (cmd == "robocopy" || cmd == "xcopy")
                    {
                        if (paths.Count < 2) continue;
                        // The first two positional tokens are the source and target folders. Any
                        // file filters after them are ignored, and every file in the source folder
                        // is enumerated. Example: robocopy C:\src D:\App /E with C:\src\sub\x.dll
                        // gives D:\App\sub\x.dll.
                        string sourceDir = Expand(paths[0]).TrimEnd('\\');
                        string targetDir = Expand(paths[1]).TrimEnd('\\');
                        bool recurse = tok.Any(t =>
                            t.Equals("/E", System.StringComparison.OrdinalIgnoreCase) ||
                            t.Equals("/S", System.StringComparison.OrdinalIgnoreCase));
                        // The source folder has to exist when the script is parsed, since its
                        // contents are read now and not when the script runs.
                        if (!System.IO.Directory.Exists(sourceDir)) continue;
                        var searchOption = recurse
                            ? System.IO.SearchOption.AllDirectories
                            : System.IO.SearchOption.TopDirectoryOnly;
                        foreach (string srcFile in System.IO.Directory.EnumerateFiles(sourceDir, "*", searchOption))
                        {
                            // The relative part is taken by cutting off the source folder prefix,
                            // so the file keeps its subfolder under the target.
                            string rel = srcFile.Substring(sourceDir.Length).TrimStart('\\');
                            AddFile(System.IO.Path.Combine(targetDir, rel));
                        }
                    }
                    else if (cmd == "copy" || cmd == "move")
                    {
                        // The first path is the source and the last path is the destination. A
                        // destination that exists as a folder or ends in a backslash gets the
                        // source file name appended. Otherwise it is taken as the full file path.
                        if (paths.Count < 2) continue;
                        string src = Expand(paths[0]);
                        string dest = Expand(paths[paths.Count - 1]);
                        if (System.IO.Directory.Exists(dest) || dest.EndsWith("\\"))
                        {
                            string fileName = System.IO.Path.GetFileName(src);
                            if (!string.IsNullOrEmpty(fileName))
                                AddFile(System.IO.Path.Combine(dest.TrimEnd('\\'), fileName));
                        }
                        else
                        {
                            AddFile(dest);
                        }
                    }
                }
                catch
                {
                }
            }

            return destFiles;
        }
        /// <summary>
        /// Swaps %APPDATA%, %LOCALAPPDATA% and %USERPROFILE%, ignoring case, for paths under
        /// SYSTEM's profile, then expands every other variable normally. With SystemRoot set to
        /// C:\Windows, "%AppData%\X" becomes
        /// C:\Windows\System32\config\systemprofile\AppData\Roaming\X.
        /// </summary>
        private static string ExpandForSystemContext(string token)
        {
            string sysprof = System.Environment.ExpandEnvironmentVariables(
                @"%SystemRoot%\System32\config\systemprofile");
            return System.Environment.ExpandEnvironmentVariables(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(token,
                            "%APPDATA%", System.IO.Path.Combine(sysprof, @"AppData\Roaming"),
                            RegexOptions.IgnoreCase),
                        "%LOCALAPPDATA%", System.IO.Path.Combine(sysprof, @"AppData\Local"),
                        RegexOptions.IgnoreCase),
                    "%USERPROFILE%", sysprof,
                    RegexOptions.IgnoreCase));
        }
        /// <summary>
        /// Runs on a worker thread. It maps the file extension to a launcher and arguments, builds
        /// a start request for the chosen context, starts the process, and polls it every 300 ms
        /// until it exits or the token is cancelled. Failures are reported through SvLogRunFailure,
        /// which switches back to the UI thread.
        /// </summary>
        private void RunSourceFile(string srcPath, string exeArgs, System.Threading.CancellationToken ct)
        {
            try
            {
                string workDir = System.IO.Path.GetDirectoryName(srcPath) ?? "";
                string ext = System.IO.Path.GetExtension(srcPath).ToLowerInvariant();
                // The flag is copied once so the launcher choice below stays consistent for this
                // run.
                bool system = _runSystemContext;
                string actualExe;
                string actualArgs;
                // Advertised shortcuts (Windows-Installer Start Menu entries)
                // are launched through the shell so Windows Installer can
                // repair and start them.
                bool shellLaunch = false;
                switch (ext)
                {
                    case ".ps1":
                        actualExe = "powershell.exe";
                        actualArgs = "-ExecutionPolicy Bypass -NoProfile -File \"" + srcPath + "\"";
                        break;
                    case ".msi":
                        actualExe = "msiexec.exe";
                        // The user's arguments pass through MsiLog.With together with the source
                        // path and "Install", and trailing spaces are trimmed.
                        actualArgs = ("/i \"" + srcPath + "\" " + MsiLog.With(exeArgs, srcPath, "Install")).TrimEnd();
                        break;
                    case ".msp":
                        actualExe = "msiexec.exe";
                        actualArgs = ("/p \"" + srcPath + "\" " + MsiLog.With(exeArgs, srcPath, "Install")).TrimEnd();
                        break;
                    case ".bat":
                    case ".cmd":
                        actualExe = "cmd.exe";
                        actualArgs = "/c \"" + srcPath + "\" " + exeArgs;
                        actualArgs = actualArgs.TrimEnd();
                        break;
                    case ".inf":
                        // pnputil only understands a driver PACKAGE INF; other
                        // INFs are installed with setupapi instead.
                        if (InfIsDriverPackage(srcPath))
                        {
                            actualExe = "pnputil.exe";
                            actualArgs = "/add-driver \"" + srcPath + "\" /install";
                        }
                        else
                        {
                            actualExe = "rundll32.exe";
                            actualArgs = "setupapi.dll,InstallHinfSection DefaultInstall 128 \"" + srcPath + "\"";
                        }
                        break;
                    case ".cer":
                    case ".crt":
                        actualExe = "certutil.exe";
                        actualArgs = "-addstore Root \"" + srcPath + "\"";
                        break;
                    case ".lnk":
                        // A shortcut counts as launchable only if its target exists and has an
                        // executable, batch or installer extension.
                        var (lnkTarget, lnkArgs, lnkWork, _) = ResolveLnk(srcPath);
                        string lnkExt = string.IsNullOrWhiteSpace(lnkTarget) ? "" : System.IO.Path.GetExtension(lnkTarget).ToLowerInvariant();
                        bool targetIsLaunchable = !string.IsNullOrWhiteSpace(lnkTarget)
                            && System.IO.File.Exists(lnkTarget)
                            && (lnkExt == ".exe" || lnkExt == ".com" || lnkExt == ".bat" || lnkExt == ".cmd"
                                || lnkExt == ".msi" || lnkExt == ".msp");
                        // The shortcut's working folder replaces the source's folder, but only if
                        // that folder exists.
                        if (!string.IsNullOrWhiteSpace(lnkWork) && System.IO.Directory.Exists(lnkWork)) workDir = lnkWork;
                        if (targetIsLaunchable)
                        {
                            actualExe = lnkTarget;
                            // The shortcut's own arguments come first, followed by any arguments
                            // the user typed.
                            actualArgs = (lnkArgs + " " + exeArgs).Trim();
                        }
                        else
                        {
                            // No directly-launchable target (advertised
                            // shortcut, URL, or a stale path): hand the
                            // shortcut itself to the shell and let Windows
                            // resolve/repair it.
                            shellLaunch = true;
                            actualExe = srcPath;
                            actualArgs = exeArgs ?? "";
                            SvLogRunFailure(srcPath,
                                $"advertised shortcut (target reported as \"{lnkTarget}\") - launching via the shell", showDialog: false);
                        }
                        break;
                    default:
                        actualExe = srcPath;
                        actualArgs = string.IsNullOrEmpty(exeArgs) ? "" : exeArgs;
                        break;
                }
                // psexec cannot hand a shortcut to the shell, so in System Context such shortcuts
                // are refused with a dialog and nothing is started.
                if (system && shellLaunch)
                {
                    SvLogRunFailure(srcPath,
                        "This is an advertised (Windows Installer) shortcut, which only the shell can resolve. System Context runs through PsExec and cannot start it. Run it as Administrator instead, or pick the application's executable directly.",
                        showDialog: true);
                    return;
                }
                System.Diagnostics.ProcessStartInfo psi;
                if (system)
                {
                    // Run the source as SYSTEM through PsExec, so per-user
                    // writes land under HKEY_USERS\.DEFAULT.
                    psi = BuildSystemContextPsi(actualExe, actualArgs, workDir);
                    if (psi == null) return; // BuildSystemContextPsi already reported
                }
                else if (shellLaunch)
                {
                    // Set no runas verb, so the shortcut opens as the current user through the
                    // shell.
                    psi = new System.Diagnostics.ProcessStartInfo(srcPath) { UseShellExecute = true, WorkingDirectory = workDir };
                    if (!string.IsNullOrWhiteSpace(actualArgs)) psi.Arguments = actualArgs;
                }
                else if (actualExe == srcPath)
                {
                    psi = new System.Diagnostics.ProcessStartInfo(srcPath, actualArgs)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = workDir
                    };
                }
                else
                {
                    psi = new System.Diagnostics.ProcessStartInfo(actualExe, actualArgs)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = workDir
                    };
                }
                // Starting through the shell can return null, in which case no process can be
                // waited on.
                _captureProcess = System.Diagnostics.Process.Start(psi);
                if (_captureProcess == null && shellLaunch)
                {
                    SvLogRunFailure(srcPath,
                        "Started via the shell, which returned no process to wait for. Use Stop when the app has finished.",
                        showDialog: false);
                }
                // With a null process the loop is skipped and the method returns at once. In
                // System Context the process waited on is psexec. Cancellation is checked about
                // every 300 ms, and then the whole process tree is killed.
                while (_captureProcess != null && !_captureProcess.WaitForExit(300))
                {
                    if (ct.IsCancellationRequested)
                    {
                        try { _captureProcess?.Kill(entireProcessTree: true); }
                        catch { }
                        break;
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED: the UAC elevation prompt was declined, so the
                // source never ran. Say so instead of going silent.
                SvLogRunFailure(srcPath, "Elevation was declined at the UAC prompt.", showDialog: false);
            }
            catch (System.Exception ex)
            {
                // Any other start failure is shown in a dialog together with the exception type
                // name.
                SvLogRunFailure(srcPath, $"{ex.GetType().Name}: {ex.Message}", showDialog: true);
            }
        }
        // A source that fails before producing anything is otherwise
        // indistinguishable from a slow one. Record what happened in the
        // action log and, when the failure is one the user can act on,
        // say so once.
        private void SvLogRunFailure(string srcPath, string reason, bool showDialog)
        {
            try
            {
                // Invoke blocks this worker thread until the UI thread has logged and shown the
                // failure. The log append has its own catch so the footer and dialog still appear
                // if it throws.
                Dispatcher.Invoke(() =>
                {
                    try { _actionLog.AppendLine($"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] Execute failed: {srcPath} - {reason}"); }
                    catch { }
                    SetFooterStatus("Execute failed: " + reason);
                    if (showDialog)
                    {
                        SvShowMessage("Source Validation - Execute failed",
                            $"The source could not be started.\n\n{srcPath}\n\n{reason}",
                            "⚠️");
                    }
                });
            }
            catch { }
        }
        /// <summary>
        /// Returns true when a [Manufacturer] section is present. It also returns true when there
        /// is no [DefaultInstall] section, since the setupapi route needs one. An INF with only
        /// [DefaultInstall] returns false and goes to rundll32. An unreadable file returns true,
        /// which sends it to pnputil.
        /// </summary>
        private static bool InfIsDriverPackage(string infPath)
        {
            try
            {
                string text = System.IO.File.ReadAllText(infPath);
                if (text.IndexOf("[Manufacturer]", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                return text.IndexOf("[DefaultInstall]", System.StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch
            {
                return true;
            }
        }
    }
}
