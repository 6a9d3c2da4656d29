/*
 * Helpers for the Intune publishing page that read a package's log path and icon from its folder
 * layout, find an installed app in the machine's Uninstall registry keys, switch and enable the
 * page's nine tabs, and sign in to Microsoft Graph with the OAuth device code flow. Both registry
 * lookups find an install folder and main executable through a chain of fallbacks:
 * InstallLocation, then the DisplayIcon folder, then a folder scan of Program Files. They then
 * read the version from that executable. Sign-in sets the shared _isSignedIn, _accessToken and
 * _tenantName fields, which UpdatePublishButton reads, then passes the token to the PowerShell
 * session and raises IntuneSignedInChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    /// <summary>
    /// Classic Intune App Publishing.
    /// Deploys Win32 .intunewin packages via Microsoft Graph API (DeviceManagementApps.ReadWrite.All).
    /// </summary>
    public partial class PublishPackagePage : Page
    {
        // ── AUTO-POPULATE FROM CONFIG.PSD1 ──────────────────────────────────
        private static string ReadLogPathFromConfigPsd1(string? scriptPath)
        {
            // Every failure, including the catch at the end, gives an empty string rather than an
            // exception, so an empty result means "no log path found".
            if (string.IsNullOrWhiteSpace(scriptPath)) return "";
            try
            {
                var packageFolder = Path.GetDirectoryName(scriptPath);
                if (packageFolder is null) return "";
                // The config file is looked for beside the script, not at the package root, for
                // example C:\Pkg\Deploy.ps1 gives C:\Pkg\Config\config.psd1.
                var configPath = Path.Combine(packageFolder, "Config", "config.psd1");
                if (!File.Exists(configPath)) return "";
                var content = File.ReadAllText(configPath);
                // Takes the first LogPath assignment in single or double quotes, ignoring case;
                // the captured value cannot hold a quote character, so LogPath =
                // '$env:SystemDrive\Logs\App\' captures $env:SystemDrive\Logs\App\.
                var m = System.Text.RegularExpressions.Regex.Match(
                    content,
                    @"LogPath\s*=\s*['""]([^'""]+)['""]",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!m.Success) return "";
                var raw = m.Groups[1].Value.Trim();
                // Two replacements cover the spellings with and without the colon, so both forms
                // become a literal drive; e.g. $env:SystemDrive\Logs\App\ becomes C:\Logs\App\
                // here and C:\Logs\App after the trailing backslash is trimmed below.
                var expanded = System.Text.RegularExpressions.Regex.Replace(
                    raw, @"\$envSystemDrive", "C:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                expanded = System.Text.RegularExpressions.Regex.Replace(
                    expanded, @"\$env:SystemDrive", "C:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return expanded.TrimEnd('\\');
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads Uninstall registry keys (both 64-bit and 32-bit hives) looking for a
        /// ProductCode subkey matching the given value.  Returns an InstalledAppInfo record
        /// populated with registry path, install location, display version and the best-guess
        /// main executable path.  Handles both '{GUID}' and bare 'GUID' forms.
        /// </summary>
        private static InstalledAppInfo ReadInstalledAppInfo(string productCode)
        {
            // A blank product code returns the same all-empty record as a code that is not
            // installed, so callers cannot tell the two apart.
            if (string.IsNullOrWhiteSpace(productCode))
                return new InstalledAppInfo("", "", "", "", "", "", false);

            // Braces are added on each side independently, so ABC and {ABC both become {ABC},
            // matching the braced GUID names that MSI products use for their Uninstall subkeys.
            var normalizedGuid = productCode.Trim();
            if (!normalizedGuid.StartsWith("{")) normalizedGuid = "{" + normalizedGuid;
            if (!normalizedGuid.EndsWith("}"))   normalizedGuid = normalizedGuid + "}";

            // The 64-bit path is tried first; the first subkey that opens is returned from inside
            // the loop, so the WOW6432Node copy is read only when the first is missing or its read
            // throws.
            var hives = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + normalizedGuid,
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + normalizedGuid,
            };

            foreach (var subKeyPath in hives)
            {
                try
                {
                    // A null key means the product has no entry under this path, so the next path
                    // is tried.
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyPath);
                    if (key is null) continue;

                    // The 32-bit flag comes from the path text alone, not from any registry value.
                    bool isWow64 = subKeyPath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase);
                    string regPath = @"HKEY_LOCAL_MACHINE\" + subKeyPath;

                    // The as-string cast turns a missing value or a non-string value into an empty
                    // string instead of failing.
                    var installLocationRaw = key.GetValue("InstallLocation") as string ?? "";
                    string installLocation = installLocationRaw.TrimEnd(Path.DirectorySeparatorChar);
                    string displayVersion  = key.GetValue("DisplayVersion")  as string ?? "";
                    string displayIcon     = key.GetValue("DisplayIcon")      as string ?? "";

                    // If InstallLocation is empty, try to derive it from DisplayIcon path
                    if (string.IsNullOrWhiteSpace(installLocation) && !string.IsNullOrWhiteSpace(displayIcon))
                    {
                        // DisplayIcon may be: "C:\Program Files (x86)\App\app.exe,0" or just "C:\...\app.exe"
                        var iconPath = displayIcon.Split(',')[0].Trim().Trim('"');
                        // DisplayIcon often carries an icon index and quotes, so
                        // "C:\App\app.exe",0 is cut at the comma and unquoted to C:\App\app.exe.
                        var iconDir  = "";
                        // GetDirectoryName can throw on characters that are invalid in a path;
                        // that is swallowed and leaves the folder empty.
                        try { iconDir = Path.GetDirectoryName(iconPath) ?? ""; } catch { }
                        // The icon folder is used only if it exists on disk.
                        if (!string.IsNullOrWhiteSpace(iconDir) && Directory.Exists(iconDir))
                            installLocation = iconDir.TrimEnd(Path.DirectorySeparatorChar);
                    }

                    // Last resort: search for the app by DisplayName in Program Files
                    if (string.IsNullOrWhiteSpace(installLocation))
                    {
                        // Without a DisplayName there is nothing to match folders against, so the
                        // install location stays empty.
                        var displayName = key.GetValue("DisplayName") as string ?? "";
                        if (!string.IsNullOrWhiteSpace(displayName))
                        {
                            // The x86 folder is searched before the 64-bit one, and the loop stops
                            // at the first root that gives any match.
                            var searchRoots = new[]
                            {
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            };
                            foreach (var root in searchRoots)
                            {
                                // Try exact match first
                                var exactPath = Path.Combine(root, displayName);
                                // An exact folder named after the DisplayName wins before any
                                // looser matching in the same root.
                                if (Directory.Exists(exactPath)) { installLocation = exactPath; break; }
                                // Try any folder whose name contains the first word of the display name
                                if (Directory.Exists(root))
                                {
                                    // The first word is split on space, parenthesis and comma, so
                                    // "Foo Viewer (x64)" gives "Foo"; if nothing is left after the
                                    // split, the whole name is used.
                                    var firstWord = displayName.Split(new[] { ' ', '(', ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? displayName;
                                    // A folder matches if either name contains the other, or if it
                                    // contains the first word of three or more letters; e.g. a
                                    // folder called Foo matches "Foo Viewer (x64)" because the
                                    // display name contains it. The first matching directory
                                    // returned wins.
                                    var match = Directory.GetDirectories(root)
                                        .FirstOrDefault(d => {
                                            var name = Path.GetFileName(d);
                                            return name.Contains(displayName, StringComparison.OrdinalIgnoreCase)
                                                || displayName.Contains(name, StringComparison.OrdinalIgnoreCase)
                                                || (firstWord.Length >= 3 && name.Contains(firstWord, StringComparison.OrdinalIgnoreCase));
                                        });
                                    if (match != null) { installLocation = match; break; }
                                }
                            }
                        }
                    }

                    // Determine the main executable — DisplayIcon is usually the app's own exe
                    string fullExePath = "";
                    string exeName     = "";
                    // The DisplayIcon target is preferred as the main executable, but only when it
                    // is an existing .exe; .ico or .dll icons fall through to the folder search.
                    if (!string.IsNullOrWhiteSpace(displayIcon))
                    {
                        var iconExe = displayIcon.Split(',')[0].Trim().Trim('"');
                        if (iconExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                            && File.Exists(iconExe))
                        {
                            fullExePath = iconExe;
                            exeName     = Path.GetFileName(iconExe);
                        }
                    }
                    // Fall back to the largest .exe in InstallLocation
                    if (string.IsNullOrWhiteSpace(fullExePath) && Directory.Exists(installLocation))
                    {
                        // Only the top level of the install folder is searched, so executables in
                        // subfolders are never picked.
                        var exes = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);
                        if (exes.Length > 0)
                        {
                            // The largest file is taken as the main program, e.g. a 40 MB app.exe
                            // wins over a 2 MB uninstall.exe.
                            fullExePath = exes.OrderByDescending(e => new FileInfo(e).Length).First();
                            exeName     = Path.GetFileName(fullExePath);
                        }
                    }

                    // Read actual file version from the main .exe — more reliable than
                    // DisplayVersion which may contain stub/installer versions.
                    string detectedVersion = "";
                    if (!string.IsNullOrWhiteSpace(fullExePath) && File.Exists(fullExePath))
                    {
                        try
                        {
                            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullExePath);
                            detectedVersion = vi.FileMajorPart > 0 || vi.FileMinorPart > 0 || vi.FileBuildPart > 0 || vi.FilePrivatePart > 0
                                ? $"{vi.FileMajorPart}.{vi.FileMinorPart}.{vi.FileBuildPart}.{vi.FilePrivatePart}"
                                : (vi.FileVersion?.Trim() ?? vi.ProductVersion?.Trim() ?? "");
                        }
                        catch { /* best-effort */ }
                    }

                    // DisplayVersion from the registry and the version read from the exe are
                    // returned side by side, so a caller can choose between them.
                    return new InstalledAppInfo(regPath, installLocation, displayVersion, fullExePath, exeName, detectedVersion, isWow64);
                }
                catch { /* best-effort */ }
            }

            // Reached when neither path opened or both reads threw.
            return new InstalledAppInfo("", "", "", "", "", "", false);
        }

        /// <summary>
        /// Searches Uninstall registry keys (both hives) by DisplayName fuzzy match.
        /// Used when the ProductCode GUID has changed between app versions.
        /// Returns the best matching InstalledAppInfo or empty if nothing found.
        /// </summary>
        private static InstalledAppInfo ReadInstalledAppByName(string appName, string appVendor)
        {
            // Looks up an app by display name when the product code is not known, returning the
            // same record shape as ReadInstalledAppInfo.
            if (string.IsNullOrWhiteSpace(appName))
                return new InstalledAppInfo("", "", "", "", "", "", false);

            // These are the parent Uninstall keys, and every subkey under them is enumerated, not
            // opened by name.
            var hives = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            };

            foreach (var hive in hives)
            {
                try
                {
                    using var rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(hive);
                    if (rootKey is null) continue;

                    bool isWow64 = hive.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase);
                    // The best match is reset for each hive, so each hive is judged alone and a
                    // good enough match in the 64-bit hive is returned before the 32-bit hive is
                    // scanned.
                    InstalledAppInfo? best = null;
                    int bestScore = 0;

                    foreach (var subKeyName in rootKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var key = rootKey.OpenSubKey(subKeyName);
                            if (key is null) continue;

                            var displayName = key.GetValue("DisplayName") as string ?? "";
                            if (string.IsNullOrWhiteSpace(displayName)) continue;

                            // Score the match
                            int score = 0;
                            // Exact name scores 3, appName containing the display name 2, the
                            // display name containing appName 1; e.g. appName "Foo Viewer" gives 1
                            // against "Foo Viewer Update Helper" and 2 against "Foo".
                            if (string.Equals(displayName, appName, StringComparison.OrdinalIgnoreCase))
                                score = 3;
                            else if (appName.Contains(displayName, StringComparison.OrdinalIgnoreCase))
                                score = 2;
                            else if (displayName.Contains(appName, StringComparison.OrdinalIgnoreCase))
                                score = 1;

                            // Boost score if vendor matches too
                            if (score > 0 && !string.IsNullOrWhiteSpace(appVendor))
                            {
                                // A Publisher that contains the vendor, or is contained in it,
                                // adds one point, so the highest score is 4; the vendor only
                                // raises entries that already matched by name.
                                var publisher = key.GetValue("Publisher") as string ?? "";
                                if (!string.IsNullOrWhiteSpace(publisher) &&
                                    (publisher.Contains(appVendor, StringComparison.OrdinalIgnoreCase) ||
                                     appVendor.Contains(publisher, StringComparison.OrdinalIgnoreCase)))
                                    score += 1;
                            }

                            // Entries with no name match are dropped here, before any file system
                            // work is done for them.
                            if (score == 0) continue;

                            string regPath         = @"HKEY_LOCAL_MACHINE\" + hive + @"\" + subKeyName;
                            string installLocation = (key.GetValue("InstallLocation") as string ?? "").TrimEnd(Path.DirectorySeparatorChar);
                            string displayVersion  = key.GetValue("DisplayVersion")  as string ?? "";
                            string displayIcon     = key.GetValue("DisplayIcon")     as string ?? "";

                            // Derive InstallLocation from DisplayIcon if missing
                            if (string.IsNullOrWhiteSpace(installLocation) && !string.IsNullOrWhiteSpace(displayIcon))
                            {
                                // Unlike ReadInstalledAppInfo, the folder is taken from any .exe
                                // icon path without checking that it exists; an invalid path
                                // throws and the catch below skips the whole entry.
                                var iconPath = displayIcon.Split(',')[0].Trim().Trim('"');
                                if (iconPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                    installLocation = Path.GetDirectoryName(iconPath)?.TrimEnd(Path.DirectorySeparatorChar) ?? "";
                            }

                            // Last resort: scan Program Files for matching folder
                            if (string.IsNullOrWhiteSpace(installLocation))
                            {
                                // Here the 64-bit Program Files is searched first, and besides the
                                // exact DisplayName folder, a folder named after appName and any
                                // folder whose name contains appName are tried.
                                foreach (var root in new[]
                                {
                                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                                })
                                {
                                    var exact = Path.Combine(root, displayName);
                                    if (Directory.Exists(exact)) { installLocation = exact; break; }
                                    var partial = Path.Combine(root, appName);
                                    if (Directory.Exists(partial)) { installLocation = partial; break; }
                                    // Search for folder containing appName
                                    if (Directory.Exists(root))
                                    {
                                        var found = Directory.GetDirectories(root)
                                            .FirstOrDefault(d => Path.GetFileName(d).Contains(appName, StringComparison.OrdinalIgnoreCase));
                                        if (found is not null) { installLocation = found; break; }
                                    }
                                }
                            }

                            // Resolve main exe
                            string fullExePath = "", exeName = "";
                            // The executable and version are found the same way as in
                            // ReadInstalledAppInfo, for every scored entry, even one that later
                            // loses to a better match.
                            if (!string.IsNullOrWhiteSpace(displayIcon))
                            {
                                var iconExe = displayIcon.Split(',')[0].Trim().Trim('"');
                                if (iconExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(iconExe))
                                { fullExePath = iconExe; exeName = Path.GetFileName(iconExe); }
                            }
                            if (string.IsNullOrWhiteSpace(fullExePath) && Directory.Exists(installLocation))
                            {
                                var exes = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);
                                if (exes.Length > 0)
                                { fullExePath = exes.OrderByDescending(e => new FileInfo(e).Length).First();
                                  exeName = Path.GetFileName(fullExePath); }
                            }

                            string detectedVersion = "";
                            if (!string.IsNullOrWhiteSpace(fullExePath) && File.Exists(fullExePath))
                            {
                                try
                                {
                                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullExePath);
                                    // Same version rule as above: a non-zero numeric version is
                                    // used, otherwise the FileVersion or ProductVersion string.
                                    detectedVersion = vi.FileMajorPart > 0 || vi.FileMinorPart > 0 || vi.FileBuildPart > 0 || vi.FilePrivatePart > 0
                                        ? $"{vi.FileMajorPart}.{vi.FileMinorPart}.{vi.FileBuildPart}.{vi.FilePrivatePart}"
                                        : (vi.FileVersion?.Trim() ?? vi.ProductVersion?.Trim() ?? "");
                                }
                                catch { }
                            }

                            var candidate = new InstalledAppInfo(regPath, installLocation, displayVersion, fullExePath, exeName, detectedVersion, isWow64);
                            // The comparison is strictly greater, so on a tie the subkey
                            // enumerated first is kept.
                            if (score > bestScore) { bestScore = score; best = candidate; }
                        }
                        catch { }
                    }

                    // A score of 2 or more is accepted outright; for example, a display name that
                    // only contains appName scores 1, but a matching publisher lifts it to 2.
                    if (best != null && bestScore >= 2)
                        return best;
                    // A plain score of 1 is kept only if an install folder was found; otherwise
                    // the search moves on to the next hive.
                    if (best != null && bestScore == 1 && !string.IsNullOrWhiteSpace(best.InstallLocation))
                        return best; // Weak name match but still resolved InstallLocation
                }
                catch { }
            }

            // Nothing good enough was found in either hive.
            return new InstalledAppInfo("", "", "", "", "", "", false);
        }


        // ── TAB SWITCHING ────────────────────────────────────────────────────
        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // Each tab button's Tag holds its tab number as text; other senders and non-numeric
            // tags are ignored.
            if (sender is not Button btn || btn.Tag is not string tag) return;
            if (!int.TryParse(tag, out var tab)) return;
            ShowTab(tab);
        }

        private void ShowTab(int tab)
        {
            // The number is not range-checked, so a value outside 1 to 9 collapses every panel and
            // clears every indicator.
            _activeTab = tab;
            Tab1.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
            Tab2.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
            Tab3.Visibility = tab == 3 ? Visibility.Visible : Visibility.Collapsed;
            Tab4.Visibility = tab == 4 ? Visibility.Visible : Visibility.Collapsed;
            Tab5.Visibility = tab == 5 ? Visibility.Visible : Visibility.Collapsed;
            Tab6.Visibility = tab == 6 ? Visibility.Visible : Visibility.Collapsed;
            Tab7.Visibility = tab == 7 ? Visibility.Visible : Visibility.Collapsed;
            Tab8.Visibility = tab == 8 ? Visibility.Visible : Visibility.Collapsed;
            Tab9.Visibility = tab == 9 ? Visibility.Visible : Visibility.Collapsed;

            // The active indicator takes the accent brush from resources, and inactive indicators
            // become transparent.
            var accentBrush = (Brush?)FindResource("AccentBlueBrush") ?? Brushes.DodgerBlue;
            var transparent = Brushes.Transparent;
            var tabs = new[] { Tab1Indicator,Tab2Indicator,Tab3Indicator,Tab4Indicator,Tab5Indicator,Tab6Indicator,Tab7Indicator,Tab8Indicator,Tab9Indicator };
            var btns = new[] { BtnTab1,BtnTab2,BtnTab3,BtnTab4,BtnTab5,BtnTab6,BtnTab7,BtnTab8,BtnTab9 };
            var secondaryBrush = (Brush?)FindResource("TextSecondaryBrush") ?? Brushes.Gray;
            for (int i = 0; i < tabs.Length; i++)
            {
                // The arrays are zero-based while tab numbers start at 1, so index 0 belongs to
                // tab 1.
                bool isActive = (i + 1 == tab);
                if (tabs[i] is not null) tabs[i].Background = isActive ? accentBrush : transparent;
                // Update emoji tab label color
                if (btns[i]?.Content is StackPanel sp)
                {
                    // The last TextBlock in the button's StackPanel is taken as the label; with an
                    // emoji block followed by a text block, only the text block is recolored.
                    var lbl = sp.Children.OfType<TextBlock>().ToList();
                    if (lbl.Count > 0)
                        lbl[lbl.Count - 1].Foreground = isActive ? Brushes.White : secondaryBrush;
                }
            }
        }

        /// <summary>
        /// Tabs 2-7 describe the package, so they open once an existing .intunewin file is chosen;
        /// App information, Activity and Log stay open.
        /// </summary>
        private void UpdateTabsEnabled()
        {
            // File.Exists is false for an empty or invalid path, so a blank path box disables tabs
            // 2 to 7.
            bool hasPackage = File.Exists(TxtIntunewinPath?.Text?.Trim() ?? "");
            foreach (var b in new[] { BtnTab2, BtnTab3, BtnTab4, BtnTab5, BtnTab6, BtnTab7 }) b.IsEnabled = hasPackage;
            // When the tab being shown gets disabled, the view falls back to tab 1 so that no
            // disabled panel stays visible.
            if (!hasPackage && _activeTab >= 2 && _activeTab <= 7) ShowTab(1);
        }

        /// <summary>Publish needs a sign-in, an existing .intunewin file, a name and a publisher.</summary>
        private void UpdatePublishButton()
        {
            // Guards against being called before the Publish button exists.
            if (BtnPublish is null) return;
            BtnPublish.IsEnabled = _isSignedIn && File.Exists(TxtIntunewinPath?.Text?.Trim() ?? "")
                && !string.IsNullOrWhiteSpace(TxtAppName?.Text) && !string.IsNullOrWhiteSpace(TxtPublisher?.Text);
        }

        /// <summary>Skipped while code sets the path (_suppressPathChanged); callers then run it once by hand.</summary>
        private void TxtIntunewinPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Code that sets the path with this flag on must call UpdateTabsEnabled and
            // UpdatePublishButton itself afterwards.
            if (_suppressPathChanged) return;
            UpdateTabsEnabled();
            UpdatePublishButton();
        }

        // ── SIGN IN ──────────────────────────────────────────────────────────
        private async void BtnSignIn_Click(object sender, RoutedEventArgs e)
        {
            // One button toggles the state: when signed in, a click signs out and no new sign-in
            // starts.
            if (_isSignedIn) { SignOut(); return; }
            // The in-progress flag blocks a second flow, e.g. from ToggleIntuneSignIn, while the
            // first is still polling.
            if (_signInInProgress) return;

            // Without settings, the user is shown the expected JSON layout and no request is sent.
            var settings = LoadGraphSettings();
            if (settings is null)
            {
                ShowThemedMessage("Settings Required", "⚠", "amber",
                    "Settings file not found at:\n" + SettingsPath +
                    "\n\nPlease create this file with the following content:\n" +
                    "{\n" +
                    "  \"ClientId\": \"<your-app-client-id>\",\n" +
                    "  \"TenantId\": \"<your-tenant-id>\",\n" +
                    "  \"DefaultCategory\": \"Productivity\",\n" +
                    "  \"FeaturedApp\": \"No\",\n" +
                    "  \"Developer\": \"\",\n" +
                    "  \"Owner\": \"\"\n" +
                    "}");
                return;
            }

            // The busy state is set before the first await, and the finally block undoes it
            // whether the flow succeeds, fails or times out.
            BtnSignIn.IsEnabled = false;
            _signInInProgress = true;
            IntuneSignInEnabledChanged?.Invoke(false);
            IntuneSignInBusyChanged?.Invoke(true);
            TxtAuthStatus.Text = "Starting device code flow…";
            // Any exception from the flow, including the timeout and errors from the identity
            // service, is shown as status text rather than passed on.
            try   { await AuthenticateDeviceCodeFlow(settings); }
            catch (Exception ex) { TxtAuthStatus.Text = "Sign-in failed: " + ex.Message; TxtAuthSub.Text = "Please try again."; }
            finally
            {
                BtnSignIn.IsEnabled = true;
                _signInInProgress = false;
                IntuneSignInBusyChanged?.Invoke(false);
                IntuneSignInEnabledChanged?.Invoke(true);
            }
        }

        /// <summary>
        /// The main window's Intune button: signs in, or out when signed in, as the page's own
        /// button does.
        /// </summary>
        public void ToggleIntuneSignIn() => BtnSignIn_Click(BtnSignIn, new RoutedEventArgs());

        /// <summary>
        /// Starts the shared PowerShell session and hands it the Graph token as
        /// $Global:AuthenticationHeader, so the app, group and report jobs can run. A failure is
        /// logged and leaves the session disconnected.
        /// </summary>
        private async System.Threading.Tasks.Task ConnectIntuneSessionAsync(string token)
        {
            try
            {
                // A failed Start is logged and returns before SetConnected, so the session stays
                // disconnected.
                var ps = IntuneSession.StartFresh();
                if (!ps.Start()) { AppendLog("Could not start the PowerShell session."); return; }
                // Single quotes in the token are doubled so it stays inside the PowerShell
                // single-quoted string; SetConnected(true) runs only after this command completes
                // without throwing.
                await ps.RunAsync("$Global:AuthenticationHeader = @{ 'Content-Type' = 'application/json'; 'Authorization' = 'Bearer "
                                  + token.Replace("'", "''") + "' }", AppendLog, 30000);
                IntuneSession.SetConnected(true);
            }
            catch (Exception ex) { AppendLog("Intune session error: " + ex.Message); }
        }

        /// <summary>
        /// Puts the page back in its signed-out state; because _isSignedIn is cleared first,
        /// UpdatePublishButton at the end disables publishing.
        /// </summary>
        private void SignOut()
        {
            // The in-memory token and the PowerShell session are dropped. No sign-out request is
            // sent to the identity service.
            _isSignedIn = false; _accessToken = ""; _tenantName = "";
            IntuneSession.SignOut();
            IntuneSignedInChanged?.Invoke(false);
            BtnSignIn.Content = "🔑  Sign In";
            TxtAuthStatus.Text = "Not signed in - Microsoft Graph connection required";
            TxtAuthSub.Text    = "Sign in with Azure AD to publish apps to Intune";
            PanelTenantInfo.Visibility = Visibility.Collapsed;
            UpdatePublishButton();
        }

        // ── GRAPH: DEVICE CODE ───────────────────────────────────────────────
        private async System.Threading.Tasks.Task AuthenticateDeviceCodeFlow(GraphSettings settings)
        {
            // Both endpoints are built per tenant from the settings; the scope requests app
            // read/write rights plus offline_access, but only the access token is kept from the
            // reply.
            string deviceCodeEndpoint = $"https://login.microsoftonline.com/{settings.TenantId}/oauth2/v2.0/devicecode";
            string scope = "https://graph.microsoft.com/DeviceManagementApps.ReadWrite.All offline_access";
            using var http = new HttpClient();
            // The reply is parsed whatever its HTTP status; an error is recognised by the missing
            // fields, not by the status code.
            var dcResp = await http.PostAsync(deviceCodeEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
                { ["client_id"] = settings.ClientId, ["scope"] = scope }));
            var dcBody = await dcResp.Content.ReadAsStringAsync();
            using var dcDoc  = JsonDocument.Parse(dcBody);
            var dcRoot = dcDoc.RootElement;
            // user_code, device_code and verification_uri are all required; if any is missing, the
            // service's error_description, or else the raw body, is thrown.
            if (!dcRoot.TryGetProperty("user_code", out var userCodeEl) ||
                !dcRoot.TryGetProperty("device_code", out var deviceCodeEl) ||
                !dcRoot.TryGetProperty("verification_uri", out var verificationUriEl))
            {
                string detail = dcRoot.TryGetProperty("error_description", out var ed)
                    ? ed.GetString() ?? "Unknown error"
                    : dcBody;
                throw new InvalidOperationException(detail);
            }
            string userCode        = userCodeEl.GetString()        ?? "";
            string deviceCode      = deviceCodeEl.GetString()      ?? "";
            // A default verification page is used if the value is null.
            string verificationUri = verificationUriEl.GetString() ?? "https://microsoft.com/devicelogin";
            // The service's polling interval in seconds is used, 5 if it is not given.
            int    interval        = dcRoot.TryGetProperty("interval", out var iv) ? iv.GetInt32() : 5;
            // Marshals the status update to the UI thread; when already on it, Invoke runs the
            // delegate in place.
            Dispatcher.Invoke(() => {
                TxtAuthStatus.Text = "Open browser and enter code:  " + userCode;
                TxtAuthSub.Text    = verificationUri;
            });
            // Opens the verification page in the default browser; if that fails, the user can
            // still open the URI shown in the status text.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = verificationUri, UseShellExecute = true }); }
            catch { }
            string tokenUrl = $"https://login.microsoftonline.com/{settings.TenantId}/oauth2/v2.0/token";
            // Polling stops after ten minutes; each round waits first, so with an interval of 5
            // there are at most about 120 token requests.
            var deadline = DateTime.UtcNow.AddMinutes(10);
            while (DateTime.UtcNow < deadline)
            {
                await System.Threading.Tasks.Task.Delay(interval * 1000);
                var tr = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
                    { ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                      ["client_id"]  = settings.ClientId, ["device_code"] = deviceCode }));
                using var tDoc = JsonDocument.Parse(await tr.Content.ReadAsStringAsync());
                var tRoot = tDoc.RootElement;

                // On success the token and signed-in flag are set before the tenant name is
                // fetched, and IntuneSignedInChanged is raised only after the PowerShell session
                // has been given the token.
                if (tRoot.TryGetProperty("access_token", out var at))
                {
                    _accessToken = at.GetString() ?? "";
                    _isSignedIn  = true;
                    // FetchTenantName sets the bearer header on this same HttpClient.
                    _tenantName  = await FetchTenantName(http, _accessToken);
                    Dispatcher.Invoke(() => {
                        TxtAuthStatus.Text = "Signed in - " + _tenantName;
                        TxtAuthSub.Text    = "Connected to Microsoft Graph · DeviceManagementApps.ReadWrite.All";
                        TxtTenantName.Text = _tenantName;
                        PanelTenantInfo.Visibility = Visibility.Visible;
                        BtnSignIn.Content = "🔓  Sign Out";
                        UpdatePublishButton();
                    });
                    await ConnectIntuneSessionAsync(_accessToken);
                    IntuneSignedInChanged?.Invoke(true);
                    return;
                }
                if (tRoot.TryGetProperty("error", out var err))
                {
                    string errCode = err.GetString() ?? "";
                    // authorization_pending and slow_down keep polling at the same interval; any
                    // other error code, such as an expired or declined code, ends sign-in with its
                    // description.
                    if (errCode == "authorization_pending" || errCode == "slow_down") continue;
                    string errDesc = tRoot.TryGetProperty("error_description", out var ed) ? ed.GetString() ?? errCode : errCode;
                    throw new InvalidOperationException(errDesc);
                }
            }
            // Reached only when the deadline passes without a token or a hard error.
            throw new TimeoutException("Sign-in timed out. Please try again.");
        }

        // ── GRAPH: FETCH TENANT DISPLAY NAME ────────────────────────────────
        private static async System.Threading.Tasks.Task<string> FetchTenantName(HttpClient http, string token)
        {
            try
            {
                // The bearer header is set on the caller's client, so it stays on that client for
                // any later requests.
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // The organization endpoint returns a value array; the first entry's displayName
                // is taken as the tenant name.
                var response = await http.GetAsync("https://graph.microsoft.com/v1.0/organization");
                if (!response.IsSuccessStatusCode) return "";
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var arr = doc.RootElement.GetProperty("value");
                if (arr.GetArrayLength() > 0 && arr[0].TryGetProperty("displayName", out var name))
                    return name.GetString() ?? "";
            }
            catch { }
            // A failed call, an empty array or a parse error gives an empty name; sign-in still
            // succeeds and the status then reads "Signed in - ".
            return "";
        }

        // Auto-populate Logo field from Documents/Icon.png in the package bundle
        private void AutoPopulateLogoFromDocuments(string? scriptPath, string? intunewinPath)
        {
            try
            {
                // A path already in the icon box, typed or set earlier, is never overwritten.
                if (TxtIconPath is null || !string.IsNullOrWhiteSpace(TxtIconPath.Text)) return; // already populated
                var packageRoot = ResolvePackageRoot(scriptPath, intunewinPath);
                if (packageRoot.Length == 0) return;
                // The icon is expected at <package root>\Documents\Icon.png and is set only if
                // that file exists.
                var iconPath = Path.Combine(packageRoot, "Documents", "Icon.png");
                if (File.Exists(iconPath)) TxtIconPath.Text = iconPath;
            }
            catch { }
        }

        /// <summary>
        /// The package root is two levels above the script, e.g. C:\Pkg\Source\Deploy.ps1 gives
        /// C:\Pkg; failing that, two levels above the .intunewin, e.g. C:\Pkg\Output\App.intunewin
        /// gives C:\Pkg. An empty string means no root was found.
        /// </summary>
        private static string ResolvePackageRoot(string? scriptPath, string? intunewinPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(scriptPath))
                {
                    var parentDir   = Directory.GetParent(scriptPath)?.FullName;
                    var packageRoot = parentDir is not null ? Directory.GetParent(parentDir)?.FullName : null;
                    // The script path wins whenever it yields a grandparent folder, so the
                    // .intunewin path is used only without a usable script path.
                    if (!string.IsNullOrEmpty(packageRoot)) return packageRoot;
                }
                if (!string.IsNullOrWhiteSpace(intunewinPath))
                {
                    var outputDir   = Directory.GetParent(intunewinPath)?.FullName;
                    var packageRoot = outputDir is not null ? Directory.GetParent(outputDir)?.FullName : null;
                    if (!string.IsNullOrEmpty(packageRoot)) return packageRoot;
                }
            }
            catch { }
            return "";
        }
    }
}
