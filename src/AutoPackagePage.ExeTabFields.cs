/*
 * Supports the EXE tab of the packaging page. It looks up an installed application by MSI product
 * code in the Uninstall registry keys, works out its main executable and the process name to
 * close, keeps the package name and the install/uninstall command boxes in step with the other
 * fields and the template folder, and asks a remote messages API for silent switches. The methods
 * share the page fields _exePath, _exeUninstallPath, _jsonInstallArgs, _exeLoadGen and _cfg.
 * ExeClearFields bumps _exeLoadGen so that a slower switch lookup started earlier cannot overwrite
 * the new selection. The lookup finishes by calling ExeRebuildCommands, as the text-change
 * handlers do.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Identity.Client;
using Microsoft.VisualBasic;
using MAuthenticationResult = Microsoft.Identity.Client.AuthenticationResult;
using Microsoft.Win32;
using System.Reflection;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        // ── Installed-app lookup by MSI product code ──────────────────────
        private static ExeInstalledInfo? LookupInstalledByProductCode(string productCode)
        {
            // A blank code gives null. Otherwise the code is trimmed and wrapped in braces only
            // where they are missing, so " 1234 " becomes "{1234}" and "{1234}" stays as it is,
            // because Uninstall subkeys for MSI products are named with the braced GUID.
            if (string.IsNullOrWhiteSpace(productCode)) return null;
            var code = productCode.Trim();
            if (!code.StartsWith("{")) code = "{" + code;
            if (!code.EndsWith("}")) code += "}";

            // Hives are checked in this order: the native HKLM view, the WOW6432Node view (flagged
            // Wow64 = true, meaning a 32-bit install), then the current user. The first hive that
            // has a subkey with this code wins, and later hives are never consulted.
            var roots = new (RegistryKey Hive, string KeyPath, bool Wow64)[]
            {
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", true),
                (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false),
            };

            foreach (var (hive, keyPath, wow64) in roots)
            {
                // An error while reading one hive is swallowed and the loop moves on to the next
                // hive, so a later hive can still produce a match.
                try
                {
                    using var root = hive.OpenSubKey(keyPath);
                    if (root == null) continue;
                    using var key = root.OpenSubKey(code);
                    if (key == null) continue;

                    // Only HKCU is recognised by reference. Any other hive is labelled
                    // HKEY_LOCAL_MACHINE, which holds for both HKLM entries in the list. The
                    // joined string is a full regedit-style key path.
                    var hiveName = hive == Registry.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                    var fullKeyPath = hiveName + "\\" + keyPath + "\\" + code;
                    var displayName = key.GetValue("DisplayName") as string ?? "";
                    var publisher = key.GetValue("Publisher") as string ?? "";
                    var displayVersion = key.GetValue("DisplayVersion") as string ?? "";
                    // A trailing separator is trimmed so that "…\App\" and "…\App" are stored the
                    // same way.
                    var installLocation = (key.GetValue("InstallLocation") as string ?? "").TrimEnd(Path.DirectorySeparatorChar);
                    // DisplayIcon usually holds "path,iconIndex" with optional quotes. For example
                    // "\"app.exe\",0" splits on the comma to "\"app.exe\"", and the trims then
                    // leave app.exe.
                    var displayIcon = (key.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim().Trim('"');
                    var uninstallString = key.GetValue("UninstallString") as string ?? "";
                    var quietUninstallString = key.GetValue("QuietUninstallString") as string ?? "";

                    // When the registry has no install location, the folder of an .exe icon stands
                    // in for it.
                    if (string.IsNullOrWhiteSpace(installLocation) && displayIcon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        installLocation = (Path.GetDirectoryName(displayIcon) ?? "").TrimEnd(Path.DirectorySeparatorChar);

                    var mainExe = "";
                    var fileVersion = "";
                    // The main exe is resolved in this order: the icon target if it is an existing
                    // .exe, then the largest .exe at the top level of the install folder, then the
                    // best Start Menu or Desktop shortcut match.
                    if (!string.IsNullOrWhiteSpace(displayIcon) && displayIcon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(displayIcon))
                        mainExe = displayIcon;

                    if (string.IsNullOrWhiteSpace(mainExe) && Directory.Exists(installLocation))
                    {
                        // Only the top folder is searched, and size decides. On equal sizes the
                        // stable sort keeps the first file in GetFiles order.
                        var exes = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);
                        if (exes.Length != 0)
                            mainExe = exes.OrderByDescending(f => new FileInfo(f).Length).First();
                    }

                    if (string.IsNullOrWhiteSpace(mainExe))
                        mainExe = ResolveMainExeFromShortcuts(displayName);

                    if (!string.IsNullOrWhiteSpace(mainExe) && File.Exists(mainExe))
                    {
                        try
                        {
                            var fvi = FileVersionInfo.GetVersionInfo(mainExe);
                            fileVersion = fvi.FileMajorPart <= 0 && fvi.FileMinorPart <= 0 && fvi.FileBuildPart <= 0 && fvi.FilePrivatePart <= 0
                                ? fvi.FileVersion?.Trim() ?? ""
                                : $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}.{fvi.FilePrivatePart}";
                        }
                        catch { }
                    }

                    // Registry values that are absent arrive here as empty strings, never null.
                    return new ExeInstalledInfo(displayName, publisher, displayVersion, installLocation, mainExe,
                        fileVersion, uninstallString, quietUninstallString, fullKeyPath, wow64);
                }
                catch { }
            }
            // Reached when no hive has the key or every hive threw.
            return null;
        }

        /// <summary>
        /// Returns only the file name of the largest top-level .exe, not its full path. It returns
        /// "" when the folder is missing, holds no .exe, or any file-system error occurs.
        /// </summary>
        private static string FindLargestExe(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return "";
                var exes = Directory.GetFiles(folder, "*.exe", SearchOption.TopDirectoryOnly);
                if (exes.Length == 0) return "";
                return Path.GetFileName(exes.OrderByDescending(f => new FileInfo(f).Length).First());
            }
            catch
            {
                return "";
            }
        }

        // Scan Start Menu and Desktop shortcuts for the executable that best matches the display name.
        private static string ResolveMainExeFromShortcuts(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) return "";
            // A shortcut whose target base name is a browser, a generic launcher or a
            // setup/uninstall program is skipped, so such helpers are never taken as the
            // application itself. The comparison ignores case.
            var ignoredExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "msedge", "chrome", "firefox", "iexplore", "opera", "brave", "safari",
                "msedgewebview2", "launcher", "setup", "unins000", "uninstall"
            };
            try
            {
                var stopWords = new[] { "the", "and", "for", "com", "inc", "ltd", "llc", "s.l.", "s.a.", "microsoft" };
                // The display name is split on spaces, hyphens and underscores. Tokens of at least
                // three characters that are not stop words are kept in lower case, e.g. "Acme
                // Photo Editor" yields acme, photo and editor.
                var words = displayName.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Where(w => w.Length >= 3 && !stopWords.Contains(w.ToLowerInvariant()))
                                       .Select(w => w.ToLowerInvariant())
                                       .ToArray();
                // The compact form removes whitespace, '-', '_' and '.', so "Acme Photo-Editor"
                // becomes "acmephotoeditor".
                var compactName = Regex.Replace(displayName, @"[\s\-_.]", "").ToLowerInvariant();
                // With no usable word and a compact name under three characters there is nothing
                // to match on.
                if (words.Length == 0 && compactName.Length < 3) return "";

                var folders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                };

                // Shortcut targets are read through the WScript.Shell COM object by late binding.
                // If that ProgID cannot be created the method returns "".
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return "";
                var shell = Activator.CreateInstance(shellType);
                if (shell == null) return "";

                var candidates = new List<(int Score, string Target)>();
                // Missing folders are skipped and each folder is searched recursively. The folders
                // run common Start Menu, user Start Menu, common Desktop, then user Desktop, and
                // that order decides ties later.
                foreach (var folder in folders.Where(f => Directory.Exists(f)))
                {
                    foreach (var lnk in Directory.GetFiles(folder, "*.lnk", SearchOption.AllDirectories))
                    {
                        var lnkName = Path.GetFileNameWithoutExtension(lnk).ToLowerInvariant();
                        var lnkCompact = Regex.Replace(lnkName, @"[\s\-_.]", "");
                        // The shortcut's own name scores first: +2 if any word appears in it, +3
                        // if the compact display name (only when at least four characters) appears
                        // in the compacted shortcut name.
                        int score = 0;
                        if (words.Any(w => lnkName.Contains(w))) score += 2;
                        if (compactName.Length >= 4 && lnkCompact.Contains(compactName)) score += 3;
                        // Shortcuts with no name match are dropped before the slower COM call that
                        // resolves their target.
                        if (score == 0) continue;

                        try
                        {
                            var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                            if (shortcut == null) continue;
                            var target = shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as string ?? "";
                            // Each shortcut COM object is released as soon as its target has been
                            // read.
                            Marshal.ReleaseComObject(shortcut);
                            if (string.IsNullOrWhiteSpace(target)) continue;
                            if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                            // A candidate must be an .exe that exists on disk.
                            if (!File.Exists(target)) continue;

                            var exeBaseName = Path.GetFileNameWithoutExtension(target).ToLowerInvariant();
                            if (ignoredExes.Contains(exeBaseName)) continue;
                            // Another +5 applies when the exe base name contains a word. For "Acme
                            // Photo Editor", a shortcut "Acme Photo Editor.lnk" pointing to
                            // acmephoto.exe scores 2 + 3 + 5 = 10.
                            if (words.Any(w => exeBaseName.Contains(w))) score += 5;
                            candidates.Add((score, target));
                        }
                        catch { }
                    }
                }

                // The shell object is released once after all folders are scanned.
                try { Marshal.ReleaseComObject(shell); } catch { }

                // Highest score wins. The sort is stable, so among equal scores the shortcut found
                // first in folder order is returned.
                if (candidates.Count > 0)
                    return candidates.OrderByDescending(c => c.Score).First().Target;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Gives the process name to close: the main exe's base name without extension (e.g.
        /// app.exe gives "app"). Failing that, it takes the largest top-level .exe in the install
        /// folder, and otherwise returns "".
        /// </summary>
        private static string? DeriveCloseApps(ExeInstalledInfo info)
        {
            if (info == null) return "";
            if (!string.IsNullOrWhiteSpace(info.MainExePath) && info.MainExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return Path.GetFileNameWithoutExtension(info.MainExePath);
            if (!string.IsNullOrWhiteSpace(info.InstallLocation) && Directory.Exists(info.InstallLocation))
            {
                try
                {
                    // Files starting with "unins" are excluded so an uninstaller such as
                    // unins000.exe is not chosen even when it is the largest file.
                    var main = Directory.GetFiles(info.InstallLocation, "*.exe", SearchOption.TopDirectoryOnly)
                                        .Where(f => !Path.GetFileNameWithoutExtension(f).StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                                        .OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
                    if (main != null) return Path.GetFileNameWithoutExtension(main);
                }
                catch { }
            }
            return "";
        }

        // Intercept template folder changes: update CloseApps and commands
        private void ExeTxtTemplateFolder_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ExeUpdateCloseApps();
            ExeRebuildCommands();
        }

        // Rebuild PackageName whenever the constituent name/version fields change.
        private void ExeAppField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ExeRebuildPackageName();
            ExeRebuildCommands();
        }

        private void ExeArgsField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ExeRebuildCommands();
        }

        private void ExeDetectTypeChk_Changed(object s, RoutedEventArgs e) { }
        private void ExeDetectType_Changed(object s, RoutedEventArgs e) { }
        private void ExeCmbDetectFileMethod_Changed(object s, SelectionChangedEventArgs e) { }
        private void ExeCmbDetectRegMethod_Changed(object s, SelectionChangedEventArgs e) { }
        private void MsiDetectTypeChk_Changed(object s, RoutedEventArgs e) { }
        private void MsiDetectType_Changed(object s, RoutedEventArgs e) { }
        /// <summary>
        /// Opens Registry Editor, positioned at keyPath when one is given. With an empty path
        /// LastKey is left as it is.
        /// </summary>
        private void OpenRegedit(string keyPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(keyPath))
                {
                    // Regedit opens at the key stored in its LastKey value under the current user,
                    // so writing it first sets where the editor will land.
                    using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit");
                    k?.SetValue("LastKey", keyPath);
                }
                // Any running regedit is killed, waiting up to 1.5 s each, so the new launch
                // starts a fresh instance that reads LastKey.
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("regedit"))
                {
                    try { p.Kill(); p.WaitForExit(1500); } catch { }
                }
                // A short pause gives the killed processes time to go away before the new one
                // starts.
                System.Threading.Thread.Sleep(200);
                // The launch goes through the shell, which resolves regedit.exe and handles its
                // elevation prompt.
                System.Diagnostics.Process.Start(new ProcessStartInfo("regedit.exe") { UseShellExecute = true });
            }
            catch { }
        }

        private void MsiBtnDetectFilePath_Click(object s, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Select install folder", UseDescriptionForTitle = true };
        }

        private void MsiBtnDetectFileName_Click(object s, RoutedEventArgs e) { }

        private void MsiBtnDetectRegKey_Click(object s, RoutedEventArgs e)
        {
            OpenRegedit("");
        }

        private void MsiBtnDetectRegValue_Click(object s, RoutedEventArgs e)
        {
            OpenRegedit("");
        }

        private void ExeBtnDetectFilePath_Click(object s, RoutedEventArgs e) { }
        private void ExeBtnDetectFileName_Click(object s, RoutedEventArgs e) { }

        private void ExeBtnDetectRegKey_Click(object s, RoutedEventArgs e)
        {
            OpenRegedit("");
        }

        private void ExeBtnDetectRegValue_Click(object s, RoutedEventArgs e)
        {
            OpenRegedit("");
        }
        private void MsiCmbDetectFileMethod_Changed(object s, SelectionChangedEventArgs e) { }
        private void MsiCmbDetectRegMethod_Changed(object s, SelectionChangedEventArgs e) { }

        // ── ExeTab field clearing ─────────────────────────────────────
        private void ExeClearFields()
        {
            // Resets the loaded exe path, the cached uninstaller path and the switches read from
            // JSON, so ExeRebuildCommands no longer uses them.
            _exePath = "";
            _exeUninstallPath = "";
            _jsonInstallArgs = "";
            _exeLoadGen++; // invalidate any in-flight ExeLookupSilentSwitches

            ExeTxtAppName.Clear();
            ExeTxtAppVersion.Clear();
            if (ExeTxtPublisher != null) ExeTxtPublisher.Clear();
            ExeTxtAppRevision.Clear();
            ExeTxtPackageName.Clear();
            if (ExeTxtCloseApps != null) ExeTxtCloseApps.Clear();
            if (ExeTxtInstallArgs != null) ExeTxtInstallArgs.Clear();
            if (ExeTxtUninstallArgs != null) ExeTxtUninstallArgs.Clear();
            if (ExeTxtUninstallSource != null) ExeTxtUninstallSource.Clear();

            // Pre-fill source folder from the currently selected package template
            if (ExeTxtTemplateFolder != null)
                ExeTxtTemplateFolder.Text = _cfg?.TemplateFolderPath ?? "";

            _suppressVisibilityUpdate = true;
            _suppressVisibilityUpdate = false;

            // Pre-fill Publisher from the currently selected Intune publisher (user can override)
            var pubFromConfig = !string.IsNullOrWhiteSpace(_cfg?.IntuneSettings?.IntuneAppVendor)
                ? _cfg!.IntuneSettings.IntuneAppVendor
                : (_cfg?.IntuneSettings?.Publisher ?? "");
            // IntuneAppVendor takes precedence over Publisher, and with neither set the box is
            // emptied.
            ExeTxtPublisher.Text = pubFromConfig;

            // PSADT template-selected app: populate commands directly from IntuneSettings
            bool templateJustSelected = !string.IsNullOrWhiteSpace(_cfg?.TemplateFolderPath);
            // Commands come from IntuneSettings only when the config names a template folder.
            // Otherwise both command boxes start blank.
            if (ExeTxtInstallCmd != null) ExeTxtInstallCmd.Text = templateJustSelected ? (_cfg?.IntuneSettings?.InstallCommand ?? "") : "";
            if (ExeTxtUninstallCmd != null) ExeTxtUninstallCmd.Text = templateJustSelected ? (_cfg?.IntuneSettings?.UninstallCommand ?? "") : "";

            UpdateExeCommandRowVisibility(templateJustSelected);
        }

        // ── Sync ExeTab package name from component fields ──────────────
        private void ExeRebuildPackageName()
        {
            // Builds Publisher_AppName_Version_Revision from the sanitized fields and skips empty
            // parts.
            if (ExeTxtPackageName == null) return;
            var publisher = Sanitize(ExeTxtPublisher?.Text ?? "");
            var appName   = Sanitize(ExeTxtAppName?.Text ?? "");
            var version   = Sanitize(ExeTxtAppVersion?.Text ?? "");
            var rev       = Sanitize(ExeTxtAppRevision?.Text ?? "01");
            // An empty revision falls back to "01".
            if (string.IsNullOrEmpty(rev)) rev = "01";
            // For example, Contoso, App, 1.2 and an empty revision give "Contoso_App_1.2_01" when
            // Sanitize leaves them unchanged. With an empty publisher the result is "App_1.2_01".
            var parts = new[] { publisher, appName, version, rev }.Where(p => !string.IsNullOrEmpty(p));
            ExeTxtPackageName.Text = string.Join("_", parts);
        }

        private void ExeRebuildCommands()
        {
            if (ExeTxtInstallCmd == null || ExeTxtUninstallCmd == null) return;
            // Whether a template is in use is read from the folder textbox here, not from _cfg as
            // in ExeClearFields.
            bool templateSelected = !string.IsNullOrWhiteSpace(ExeTxtTemplateFolder?.Text.Trim() ?? "");
            // These flags are true when the config already supplies a command. The command box
            // text is then left untouched instead of being replaced.
            bool templateJustSelected = templateSelected &&
                !string.IsNullOrWhiteSpace(_cfg?.IntuneSettings?.InstallCommand);
            bool templateUninstallSelected = templateSelected &&
                !string.IsNullOrWhiteSpace(_cfg?.IntuneSettings?.UninstallCommand);

            // Only the installer's file name goes into the command, not its full path.
            var filename = string.IsNullOrEmpty(_exePath) ? "" : System.IO.Path.GetFileName(_exePath);

            // When an exe is loaded, prefer JSON silent switches over manual textbox content.
            // The textboxes may contain stale values from a previous app selection.
            string effectiveInstArgs = !string.IsNullOrWhiteSpace(_jsonInstallArgs)
                ? _jsonInstallArgs
                : (TryReadJsonField(!string.IsNullOrWhiteSpace(_staticPendingPackageTemplateFolder) ? _staticPendingPackageTemplateFolder : _pendingTemplateFolder, "SilentInstallParameterEXE") is string s && !string.IsNullOrWhiteSpace(s)
                    ? s
                    : ExeTxtInstallArgs?.Text.Trim() ?? "");

            // Install arguments come from the first non-blank of: switches loaded from JSON, the
            // SilentInstallParameterEXE field in the pending template folder (the static pending
            // folder first), then the textbox.
            var instArgs = effectiveInstArgs;
            // Uninstall arguments come only from the textbox.
            var uninstArgs = ExeTxtUninstallArgs?.Text.Trim() ?? "";
            var hasCachedUninstallExe = !string.IsNullOrEmpty(_exeUninstallPath);

            // There are three cases: a template folder (PSADT commands), a loaded installer with
            // no template (direct exe commands), or neither (both boxes cleared). The command rows
            // are shown in every case.
            if (templateSelected)
            {
                // Core requirement: when a template is selected, always show/populate command fields.
                UpdateExeCommandRowVisibility(true);

                // Keep the configured commands when present; otherwise use the selected app's
                // PSADT commands or the default PSADT invocation.
                if (!templateJustSelected)
                {
                    // The selected app's PSADT command is used when it has one. Otherwise it is
                    // the standard hidden, non-interactive Invoke-AppDeployToolkit.ps1 call.
                    ExeTxtInstallCmd.Text = !string.IsNullOrWhiteSpace(_staticSelectedApp?.PSADTInstallCommand)
                        ? _staticSelectedApp!.PSADTInstallCommand!
                        : "powershell.exe -ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File \"Invoke-AppDeployToolkit.ps1\" -DeploymentType Install";
                }
                if (!templateUninstallSelected)
                {
                    ExeTxtUninstallCmd.Text = !string.IsNullOrWhiteSpace(_staticSelectedApp?.PSADTUninstallCommand)
                        ? _staticSelectedApp!.PSADTUninstallCommand!
                        : "powershell.exe -ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File \"Invoke-AppDeployToolkit.ps1\" -DeploymentType Uninstall";
                }
            }
            else if (!string.IsNullOrEmpty(filename))
            {
                // No template folder available: derive direct installer/uninstaller command text.
                UpdateExeCommandRowVisibility(true);
                // For example, _exePath "…\setup.exe" with args "/S" gives "setup.exe /S", and
                // with no args just "setup.exe".
                ExeTxtInstallCmd.Text = string.IsNullOrEmpty(instArgs) ? filename : $"{filename} {instArgs}";
                // The cached uninstaller path is used as stored, as a full path. Without one, the
                // installer's own file name is reused as the uninstall target.
                var uninstallTarget = hasCachedUninstallExe && !string.IsNullOrEmpty(_exeUninstallPath) ? _exeUninstallPath : filename;
                ExeTxtUninstallCmd.Text = string.IsNullOrEmpty(uninstArgs) ? uninstallTarget : $"{uninstallTarget} {uninstArgs}";
            }
            else
            {
                UpdateExeCommandRowVisibility(true);
                ExeTxtInstallCmd.Clear();
                ExeTxtUninstallCmd.Clear();
            }
        }

        /// <summary>
        /// Asks Claude for silent install/uninstall switches for a known app.
        /// Results are only applied to fields the user has left empty.
        /// </summary>
        private async void ExeLookupSilentSwitches(string appName, string publisher,
            string version, string exeFileName, int loadGen = -1)
        {
            // Clear ghost-text placeholder while Claude is running
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ExeTxtInstallArgs != null && string.IsNullOrWhiteSpace(ExeTxtInstallArgs.Text))
                    ExeTxtInstallArgs.Tag = "";
                if (ExeTxtUninstallArgs != null && string.IsNullOrWhiteSpace(ExeTxtUninstallArgs.Text))
                    ExeTxtUninstallArgs.Tag = "";
            }));

            // Both results stay empty if there is no API key, the request fails or times out, the
            // status is not a success, or the reply cannot be parsed.
            var inst = ""; var uninst = "";
            try
            {
                // Claude API call
                if (string.IsNullOrEmpty(inst))
                {
                    // Read Claude API key from local config
                    var apiKey = "";
                    // The API key is read from the local JSON config. A missing file, bad JSON or
                    // missing property leaves it empty.
                    try { if (File.Exists(ConfigPath)) { using var cfgDoc = JsonDocument.Parse(File.ReadAllText(ConfigPath)); if (cfgDoc.RootElement.TryGetProperty("AnthropicApiKey", out var ak)) apiKey = ak.GetString() ?? ""; } } catch { }
                    // No key means no request is made. The finally block still runs and rebuilds
                    // the commands.
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        var prompt = $"What are the silent install and uninstall command line switches for: App={appName} Publisher={publisher} File={exeFileName}. Reply ONLY with JSON: {{\"install\":\"/switch\",\"uninstall\":\"/switch\"}}. Use empty string if unknown.";
                        // The client times out after 10 seconds and is disposed when the block
                        // ends.
                        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                        http.DefaultRequestHeaders.Add("x-api-key", apiKey);
                        http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
                        var body = new { model = "claude-haiku-4-5-20251001", max_tokens = 80,
                                         messages = new[] { new { role = "user", content = prompt } } };
                        var r = await http.PostAsync("https://api.anthropic.com/v1/messages",
                            new System.Net.Http.StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"));
                        if (r.IsSuccessStatusCode)
                        {
                            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                            // The reply text is taken from the first content element of the
                            // response.
                            var txt = doc.RootElement.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
                            // Only the span from the first '{' to the last '}' is parsed, so extra
                            // prose around the JSON is tolerated. For example, "Sure:
                            // {\"install\":\"/S\",\"uninstall\":\"/S\"}" gives "/S" for both.
                            var s = txt.IndexOf('{'); var e = txt.LastIndexOf('}');
                            if (s >= 0 && e > s)
                            {
                                using var j = JsonDocument.Parse(txt[s..(e + 1)]);
                                // A missing property gives "", so that field is later left alone.
                                inst  = j.RootElement.TryGetProperty("install",   out var iv) ? iv.GetString() ?? "" : "";
                                uninst = j.RootElement.TryGetProperty("uninstall", out var uv) ? uv.GetString() ?? "" : "";
                            }
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // The results are copied into locals for the UI-thread callback. That callback
                // runs whether the lookup succeeded or not.
                var fi = inst; var fu = uninst;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Superseded by a newer app selection — ignore
                    if (loadGen >= 0 && loadGen != _exeLoadGen) return;

                    // Only fill fields that are still empty
                    if (!string.IsNullOrWhiteSpace(fi) && ExeTxtInstallArgs != null && string.IsNullOrWhiteSpace(ExeTxtInstallArgs.Text))
                        ExeTxtInstallArgs.Text = fi;
                    // Values typed by the user while the request ran are never overwritten.
                    if (!string.IsNullOrWhiteSpace(fu) && ExeTxtUninstallArgs != null && string.IsNullOrWhiteSpace(ExeTxtUninstallArgs.Text))
                        ExeTxtUninstallArgs.Text = fu;

                    // Clear placeholder tags if nothing was filled
                    if (ExeTxtInstallArgs != null && string.IsNullOrWhiteSpace(ExeTxtInstallArgs.Text))
                        ExeTxtInstallArgs.Tag = "";
                    if (ExeTxtUninstallArgs != null && string.IsNullOrWhiteSpace(ExeTxtUninstallArgs.Text))
                        ExeTxtUninstallArgs.Tag = "";

                    // Rebuilds commands so new install switches flow into the install command, and
                    // runs even when nothing was filled.
                    ExeRebuildCommands();
                }));
            }
        }

        // ── Enable/disable Close Apps based on whether a PSADT template folder is provided ──
        private void ExeUpdateCloseApps()
        {
            if (ExeTxtCloseApps == null) return;
            var folder = ExeTxtTemplateFolder?.Text.Trim() ?? "";
            // The check requires a folder path longer than two characters after trimming
            // separators, so "C:\" trims to "C:" and is rejected. The folder must also exist and
            // contain Invoke-AppDeployToolkit.ps1 somewhere below it.
            bool hasTemplate = !string.IsNullOrWhiteSpace(folder)
                && folder.TrimEnd('\\', '/').Length > 2   // a bare drive root is never searched
                && Directory.Exists(folder)
                && Directory.EnumerateFiles(folder, "Invoke-AppDeployToolkit.ps1", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Any();
            // AttributesToSkip = 0 makes the search include hidden and system files.
            // IgnoreInaccessible skips folders that cannot be read, and Any stops at the first
            // hit.
            ExeTxtCloseApps.IsEnabled = hasTemplate;
            // Without a template the box is disabled and dimmed to 45% opacity.
            ExeTxtCloseApps.Opacity   = hasTemplate ? 1.0 : 0.45;
            ExeTxtCloseApps.Tag = "";
        }

    }
}
