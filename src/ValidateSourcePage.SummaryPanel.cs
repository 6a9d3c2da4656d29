/*
 * Builds the summary side panel of the source-validation page and works out the app name, vendor
 * and version shown at its top. UpdateSummary clears the panel and rebuilds it from _allItems: an
 * app-info header, total, included and excluded counts, and one clickable row per item category.
 * App info comes from the captured registry or, failing that, from ReadUninstallInfo, which scores
 * HKLM Uninstall entries against the source installer; the result is cached per source path and
 * pinned once found. Clicking a category row or stepping with NavigateSummary calls
 * ApplySummaryFilter, which sets _summaryFilter, switches tabs and rebuilds the panel. The Border
 * tags written here are read back to get the order of navigable rows.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using SwiftPack;

namespace SwiftPack.Views;

public partial class ValidateSourcePage : Page
{
    /// <summary>
    /// Once this holds a value, UpdateSummary shows it as is and skips resolving; it is set only
    /// outside a capture and only when a name was found.
    /// </summary>
    private (string Name, string Vendor, string Version)? _packageAppInfo;
    /// <summary>
    /// While true, resolved app info is shown but not pinned, so a later capture result can still
    /// replace it.
    /// </summary>
    private bool _capturing;
    private bool _captureRunning;
    /// <summary>
    /// Uninstall key path relative to a hive root; ReadUninstallInfo lists the same path and its
    /// WOW6432Node counterpart itself.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private void UpdateSummary()
    {
        // Every child is removed and rebuilt, so calling this again after any change to items,
        // filter or capture state is how the panel stays current.
        SummaryPanel.Children.Clear();
        var total    = _allItems.Count;
        var included = _allItems.Values.Count(i => i.IsIncluded);
        // Saving needs both a last snapshot path and at least one item.
        bool hasSnap = !string.IsNullOrEmpty(_lastSnapPath) && total > 0;
        // The null checks guard against the buttons not being set yet; each button stays disabled
        // while a capture runs.
        if (BtnSaveQasnap != null) BtnSaveQasnap.IsEnabled          = hasSnap && !_captureRunning;
        if (BtnCreateQasnap != null) BtnCreateQasnap.IsEnabled       = total > 0 && !_captureRunning;
        if (BtnCreateMsi != null) BtnCreateMsi.IsEnabled          = total > 0 && !_captureRunning;

        // App info header.
        // Once pinned, the package's app info is used as is; otherwise it is resolved from
        // the captured registry, or else from installed software matching the source file.
        var srcPath = TxtSourceFile?.Text?.Trim() ?? "";
        string appName, appVendor, appVersion;
        if (!_packageAppInfo.HasValue)
        {
            // The captured registry always wins and overwrites the cache. Otherwise the registry
            // scan runs only when the source path differs from the last one scanned, so repeated
            // refreshes for the same file do not rescan.
            var captured = AppInfoFromCapturedRegistry();
            if (!string.IsNullOrWhiteSpace(captured.Name)) _appInfoCache = captured;   // cache the real capture
            else if (_appInfoCacheKey != srcPath) { _appInfoCache = ReadUninstallInfo(srcPath); _appInfoCacheKey = srcPath; }
            // Example: during a capture the cache fills but stays unpinned; the first refresh
            // after the capture with a non-empty name pins it for good.
            if (!_capturing && !string.IsNullOrEmpty(_appInfoCache.Name))
                _packageAppInfo = _appInfoCache;  // pin the instant it's found
        }
        // Uses the pinned value if there is one, else whatever the cache holds, which may be all
        // empty strings.
        var info = _packageAppInfo ?? _appInfoCache;
        appName    = info.Name;
        appVendor  = info.Vendor;
        appVersion = info.Version;

        // Vendor and version rows appear only alongside a name; with items but no name a "-"
        // placeholder is shown, and with neither no header is drawn.
        if (!string.IsNullOrEmpty(appName))
        {
            AddAppInfoRow("App Name",    appName);
            if (!string.IsNullOrEmpty(appVendor))  AddAppInfoRow("App Vendor",  appVendor);
            if (!string.IsNullOrEmpty(appVersion)) AddAppInfoRow("App Version", appVersion);
            SummaryPanel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 6) });
        }
        else if (total > 0)
        {
            AddAppInfoRow("App Name", "-");
            SummaryPanel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 6) });
        }

        AddSummaryRow("Total",    total.ToString());
        AddSummaryRow("Included", included.ToString());
        AddSummaryRow("Excluded", (total - included).ToString());
        SummaryPanel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });

        // Groups are sorted by internal key, not by display label, so "Certificate" comes before
        // "File" even though "File" is shown as "All".
        foreach (var group in _allItems.Values.GroupBy(i => i.Category).OrderBy(g => g.Key))
        {
            // internal key -> display label
            string label = group.Key switch
            {
                "File"         => "All",
                "Folder"       => "Files",
                "Shortcut"     => "Shortcuts",
                "EnvVar"       => "Environment",
                "Certificate"  => "Certificates",
                "Driver"       => "Drivers",
                "Process"      => "Process",
                "SchedTask"    => "SchedTask",
                "Odbc"         => "Odbc",
                "InstalledApp" => "InstalledApp",
                _              => group.Key,
            };
            // The value reads included over total for the category, e.g. "3 / 5"; the internal key
            // is passed on so the row filters and navigates by key.
            AddClickableSummaryRow(label, $"{group.Count(i => i.IsIncluded)} / {group.Count()}", group.Key);
        }

        TxtCounts.Text = $"{included} of {total} included";
    }

    // Central app-info resolver. Captured registry first, then the installed software
    // matching the source file.
    private (string Name, string Vendor, string Version) ResolveAppInfo(string srcPath)
    {
        // Same order as the header logic in UpdateSummary, but with no caching or pinning; a
        // whitespace-only captured name counts as missing.
        var a = AppInfoFromCapturedRegistry();
        if (!string.IsNullOrWhiteSpace(a.Name)) return a;
        return ReadUninstallInfo(srcPath);
    }

    /// <summary>
    /// Resolves name, vendor and version for a source installer: MSI properties or the
    /// file's version resource, matched against the Uninstall entries of installed software.
    /// </summary>
    private static (string Name, string Vendor, string Version) ReadUninstallInfo(string srcPath)
    {
        // Lowercase distinctive words of a label (>=4 chars, not generic install/version
        // words, not purely numeric) — the marks by which an app key is recognized as
        // belonging to a given source install.
        string[] SigWords(string label) => label.Split(new[] { ' ', '-', '_', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 4
                && !new[] { "setup", "install", "installer", "free", "trial", "version", "portable", "update" }.Contains(w.ToLowerInvariant())
                && !System.Text.RegularExpressions.Regex.IsMatch(w, @"^\d[\d.]*$"))
            .Select(w => w.ToLowerInvariant()).ToArray();
        // Path helpers return empty strings for an empty path, so an empty source skips the file
        // steps and scans with no useful signature.
        var srcName   = Path.GetFileNameWithoutExtension(srcPath).ToLowerInvariant();
        var srcExt    = Path.GetExtension(srcPath).ToLowerInvariant();
        // Standalone files (reg snapshots, certs, scripts, archives) carry no app
        // display info, so skip system app-scanning entirely.
        if (srcExt is ".reg" or ".cer" or ".inf" or ".bat" or ".cmd" or ".ps1" or ".vbs" or ".js" or ".zip" or ".7z" or ".rar")
            return ("", "", "");
        // Patches (.msp) go through the MSI path too; the match ignores case.
        bool isMsi   = srcPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                    || srcPath.EndsWith(".msp", StringComparison.OrdinalIgnoreCase);
        string name = "", vendor = "", version = "", productCode = "";

        // 1) MSI properties (authoritative when present, but may be missing)
        if (isMsi && File.Exists(srcPath))
        {
            // Uses the Windows Installer automation object; any failure, including a missing
            // ProgID, leaves name, vendor, version and product code empty.
            try
            {
                var t = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                if (t != null)
                {
                    dynamic installer = Activator.CreateInstance(t)!;
                    // Open mode 0 opens the database read-only.
                    dynamic db = installer.OpenDatabase(srcPath, 0);
                    string QueryProp(string prop)
                    {
                        try
                        {
                            // The property names passed in are fixed literals from the calls
                            // below; a missing property or query error yields "".
                            dynamic view = db.OpenView($"SELECT `Value` FROM `Property` WHERE `Property`='{prop}'");
                            view.Execute();
                            dynamic rec = view.Fetch();
                            // StringData is 1-based, so index 1 is the single Value column.
                            return (rec != null ? rec.StringData[1] : null) as string ?? "";
                        }
                        catch { return ""; }
                    }
                    name        = QueryProp("ProductName");
                    vendor      = QueryProp("Manufacturer");
                    version     = QueryProp("ProductVersion");
                    // Braces are stripped and case normalized, e.g. "{ab-12}" becomes "AB-12", to
                    // compare with uninstall key names.
                    productCode = QueryProp("ProductCode").Trim('{', '}').ToUpperInvariant();
                }
            }
            catch { }
        }

        // 2) Executables and other files carry no MSI metadata, so the product name
        //    comes from the version resource instead.
        string productName = "";
        // For non-MSI files ProductName is used, and FileDescription only when ProductName is
        // blank.
        if (!isMsi && File.Exists(srcPath))
        {
            try
            {
                var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(srcPath);
                productName = vi.ProductName?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(productName)) productName = vi.FileDescription?.Trim() ?? "";
            }
            catch { }
        }

        // 3) Use the file name only as a last-resort hint (version/vendor stripped away)
        string appNameHint = "";
        // Example: "myapp-setup-2.0" becomes "myapp", since everything from the first separator
        // plus setup, arch or number token to the end is removed.
        if (!isMsi && string.IsNullOrWhiteSpace(productName))
            appNameHint = System.Text.RegularExpressions.Regex.Replace(srcName,
                @"[-_.]?(setup|install|installer|win\d+|x64|x86|\d[\d.\-]*).*$", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim().TrimEnd('-', '_', '.');

        // 4) Search installed software, scoring candidates. A product-code or exact name
        //    match wins; partial matches only count when nothing stronger matched.
        var roots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };
        // InstallDate is kept as a raw string only to break score ties.
        var candidates = new List<(string Name, string Vendor, string Version, int Score, string InstallDate)>();
        // Distinctive words of the product name, the hint, or else the source file name
        var signatureWords = SigWords(!string.IsNullOrWhiteSpace(productName) ? productName
            : (!string.IsNullOrWhiteSpace(appNameHint) ? appNameHint : srcName));
        // Both the 64-bit and 32-bit Uninstall views of HKLM are scanned; a missing root is
        // skipped.
        foreach (var rootPath in roots)
        {
            try
            {
                using var root = Registry.LocalMachine.OpenSubKey(rootPath);
                if (root == null) continue;
                foreach (var subName in root.GetSubKeyNames())
                {
                    // Each subkey has its own try, so one unreadable entry does not stop the scan
                    // of the rest.
                    try
                    {
                        using var sk = root.OpenSubKey(subName);
                        if (sk == null) continue;
                        var dn = sk.GetValue("DisplayName") as string ?? "";
                        var pub = sk.GetValue("Publisher") as string ?? "";
                        var dv = sk.GetValue("DisplayVersion") as string ?? "";
                        var installDate = sk.GetValue("InstallDate") as string ?? "";
                        // Entries with no DisplayName are never candidates.
                        if (string.IsNullOrWhiteSpace(dn)) continue;

                        int score = 0;
                        var dnLower = dn.ToLowerInvariant();
                        var keyLower = subName.ToLowerInvariant();

                        // Strongest signal: MSI ProductCode embedded in the uninstall key name
                        if (!string.IsNullOrEmpty(productCode))
                        {
                            // Dashes and braces are removed on both sides, so key "{AB-12}" and
                            // code "AB-12" both become "AB12" and match for +100.
                            var keyClean = keyLower.Trim('{', '}').Replace("-", "").ToUpperInvariant();
                            var codeClean = productCode.Replace("-", "");
                            if (keyClean == codeClean || keyLower.Contains(productCode.ToLowerInvariant()))
                                score += 100;
                        }

                        // Name match: exact beats prefix/contains
                        if (!string.IsNullOrEmpty(name))
                        {
                            // Scores add up, so an MSI entry matching by product code and exact
                            // name reaches 150.
                            if (dn.Equals(name, StringComparison.OrdinalIgnoreCase)) score += 50;
                            else if (dnLower.Contains(name.ToLowerInvariant())) score += 20;
                        }

                        // File path: product name from the version resource
                        if (!isMsi && !string.IsNullOrEmpty(productName))
                        {
                            // For non-MSI files the version-resource name scores +20 exact, or +10
                            // when either name contains the other.
                            if (dn.Equals(productName, StringComparison.OrdinalIgnoreCase)) score += 20;
                            else if (dnLower.Contains(productName.ToLowerInvariant()) || productName.ToLowerInvariant().Contains(dnLower)) score += 10;
                        }

                        // Otherwise, overlap of distinctive words with the source's signature
                        if (!isMsi && signatureWords.Length > 0 && score == 0)
                        {
                            // Runs only when nothing above scored. At least half the signature
                            // words must overlap: signature "editor","studio" against "Studio
                            // Editor Pro" gives overlap 2, 2*2 >= 2, so +10; with three signature
                            // words one overlap fails, since 2 < 3.
                            var dnWords = SigWords(dn);
                            if (dnWords.Length > 0)
                            {
                                var overlap = signatureWords.Count(hw => dnWords.Any(nw => nw.Contains(hw) || hw.Contains(nw)));
                                if (overlap >= 1 && overlap * 2 >= signatureWords.Length) score += overlap * 5;
                            }
                        }

                        // weak corroboration: file-name-derived hint that matches as a whole word
                        if (!isMsi && !string.IsNullOrWhiteSpace(appNameHint) && score == 0
                            && System.Text.RegularExpressions.Regex.IsMatch(dn.ToLowerInvariant(),
                                $@"(^|[\s\-_(]){System.Text.RegularExpressions.Regex.Escape(appNameHint)}($|[\s\-_)])",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            score += 10;

                        if (score < 5)
                        {
                            // weak matches published by Microsoft/Windows are skipped
                            if (pub.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                                pub.StartsWith("Windows", StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                        // Only entries with a positive score become candidates.
                        if (score > 0)
                            candidates.Add((dn, pub, dv, score, installDate));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // An MSI with a ProductName always returns that name, even with no registry match.
        if (isMsi && !string.IsNullOrEmpty(name))
        {
            // the MSI ProductName stays; vendor and version come from a strong match when there is one
            var pick = candidates.FirstOrDefault(c => c.Score >= 50);
            var pickVendor  = pick.Name != null ? pick.Vendor  : vendor;
            var pickVersion = pick.Name != null ? pick.Version : version;
            // An empty DisplayVersion on the matched entry falls back to the MSI ProductVersion.
            if (string.IsNullOrEmpty(pickVersion)) pickVersion = version; // MSI ProductVersion wins
            return (name, pickVendor, pickVersion);
        }

        // An MSI without a ProductName reaches here and can only have scored by product code.
        if (candidates.Count == 0)
            return ("", "", "");

        // highest score first; among equals the newest install wins, and names
        // containing "service" come last.
        var best = candidates
            .OrderByDescending(c => c.Score)
            .ThenByDescending(c => c.InstallDate)
            .ThenBy(c => c.Name.ToLowerInvariant().Contains("service") ? 1 : 0)
            .First();
        if (best.Score == 0) return ("", "", "");
        return (best.Name, best.Vendor, best.Version);
    }

    /// <summary>
    /// Plain, non-clickable row with a fixed 80-pixel label column; colors are resource references,
    /// so theme brush changes apply to existing rows.
    /// </summary>
    private void AddSummaryRow(string label, string value)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        var lbl = new TextBlock { Text = label, Width = 80, FontSize = 11 };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var val = new TextBlock { Text = value, FontSize = 11, FontWeight = FontWeights.Medium };
        val.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        row.Children.Add(lbl);
        row.Children.Add(val);
        SummaryPanel.Children.Add(row);
    }

    private void AddClickableSummaryRow(string label, string value, string filterCategory)
    {
        // A row is highlighted when its internal key equals the current filter; rows are rebuilt
        // on each UpdateSummary, so this is re-read then.
        bool isActive = _summaryFilter == filterCategory;
        // Both brushes use the same color; the active one has alpha 40 and the hover one 20.
        var activeBg = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(40, 25, 118, 210));
        var hoverBg = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(20, 25, 118, 210));
        // A transparent rather than null background keeps the whole row hit-testable for the
        // mouse.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        // The negative horizontal margin and matching padding let the highlight extend 4 pixels
        // past the column while the text stays aligned with plain rows.
        var rowBorder = new Border { Margin = new Thickness(-4, 0, -4, 0), Padding = new Thickness(4, 3, 4, 3), Background = isActive ? activeBg : System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Child = row, ToolTip = $"Click to filter All tab by {label}. Click again to clear." };
        var lbl = new TextBlock { Text = label, Width = 80, FontSize = 11, FontWeight = FontWeights.Normal };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var val = new TextBlock { Text = value, FontSize = 11, FontWeight = FontWeights.Medium };
        val.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        row.Children.Add(lbl);
        row.Children.Add(val);
        // Hover tint is skipped on the active row so its stronger highlight stays visible; leaving
        // restores the state from the current filter.
        rowBorder.MouseEnter += (_, _) => { if (_summaryFilter != filterCategory) rowBorder.Background = hoverBg; };
        rowBorder.MouseLeave += (_, _) => { rowBorder.Background = _summaryFilter == filterCategory ? activeBg : System.Windows.Media.Brushes.Transparent; };
        // Clicking toggles: a second click on the active category clears the filter.
        rowBorder.MouseLeftButtonUp += (_, _) => { Focus(); ApplySummaryFilter(filterCategory, toggle: true); };
        // SummaryFilterKeys reads this tag to find navigable rows and their order.
        rowBorder.Tag = filterCategory;
        SummaryPanel.Children.Add(rowBorder);
    }

    /// <summary>
    /// Every tab button, so each can be reset to the inactive style before one is made active.
    /// </summary>
    private Button[] AllTabButtons() => new[] { TabAll, TabFiles, TabShortcuts, TabRegistry, TabEnv, TabCerts, TabServices, TabFirewall, TabDrivers, TabOdbc, TabTasks, TabProcess, TabApps, TabTemp, TabEvents };

    private void ApplySummaryFilter(string filterCategory, bool toggle)
    {
        // The index is taken from the rows as they are before the rebuild below; it is -1 when the
        // key is not present.
        _summaryNavIndex = SummaryFilterKeys().IndexOf(filterCategory);
        _summaryFilter = (toggle && _summaryFilter == filterCategory) ? "" : filterCategory;
        // "Folder" does not filter the All tab; it switches to the Files tab and clears the
        // filter, so it never shows as the active row.
        bool filterFolder = filterCategory == "Folder" && _summaryFilter == "Folder";
        var selectedTab = filterFolder ? TabFiles : TabAll;
        var selectedTag = filterFolder ? "Files" : "All";
        if (filterFolder) _summaryFilter = "";
        _currentTab = selectedTag;
        foreach (var tabBtn in AllTabButtons()) tabBtn.Style = (Style)FindResource("TabBtnStyle");
        selectedTab.Style = (Style)FindResource("TabBtnActiveStyle");
        // The tab is refreshed before the panel is rebuilt, so the new highlight and counts match
        // what the tab shows.
        RefreshCurrentTab();
        UpdateSummary();
    }

    /// <summary>
    /// Keys come back in panel order, which is the sorted category order from UpdateSummary; the
    /// header and count rows carry no tag and are left out.
    /// </summary>
    private List<string> SummaryFilterKeys()
    {
        var keys = new List<string>();
        if (SummaryPanel == null) return keys;
        foreach (var child in SummaryPanel.Children)
            if (child is Border b && b.Tag is string s && s.Length > 0) keys.Add(s);
        return keys;
    }

    private void NavigateSummary(int dir)
    {
        var keys = SummaryFilterKeys();
        if (keys.Count == 0) return;
        // The stored index is used when valid, else the position of the current filter, which may
        // be -1.
        int idx = _summaryNavIndex >= 0 && _summaryNavIndex < keys.Count
            ? _summaryNavIndex
            : keys.IndexOf(_summaryFilter);
        // Movement stops at the ends instead of wrapping. With three keys at index 2, dir +1
        // clamps to 2 and returns; from -1, either direction lands on the first key.
        int next = Math.Clamp(idx + dir, 0, keys.Count - 1);
        if (next == idx && idx >= 0) return;
        // toggle is false, so stepping onto a row always applies its filter rather than clearing
        // it.
        ApplySummaryFilter(keys[next], toggle: false);
    }

}
