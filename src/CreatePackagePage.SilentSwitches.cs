/*
 * Builds, reads and matches the silent install/uninstall switch table, and gathers installer and
 * installed-product details for the package creation page. ShowSilentSwitchDownload opens a modal
 * progress window, awaits SweepSilentSwitchesAsync with a shared cancellation token and shows the
 * final counts and output path. The table is written to SilentSwitchesWritePath and read back
 * through GetSilentSwitchesPath. LoadSilentSwitches flattens that JSON into squashed vendor/app
 * entries cached in static fields until the file's write time changes, and MatchBuiltInSwitches
 * scans those entries for the best match to a product name. A registry lookup by product code,
 * MSI/EXE metadata reading, a PowerShell guard helper, a system-drive path rewrite and small
 * text-box handlers complete the page logic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        /// <summary>
        /// Opens the download window; the handler does not return until ShowDialog inside it does.
        /// </summary>
        private void BtnSilentSwitches_Click(object sender, RoutedEventArgs e) => ShowSilentSwitchDownload();

        // Shows the progress window while the silent-switch table is being downloaded and built.
        private void ShowSilentSwitchDownload()
        {
            // Theme resource lookup
            var bgBrush     = Application.Current.TryFindResource("WindowBgBrush")      as Brush ?? Brushes.White;
            var borderBrush = Application.Current.TryFindResource("BorderMainBrush")   as Brush ?? Brushes.LightGray;
            var subBrush    = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var textBrush   = Application.Current.TryFindResource("TextPrimaryBrush")   as Brush ?? Brushes.Black;
            var accentBrush = Application.Current.TryFindResource("AccentBlueBrush")    as Brush ?? Brushes.DodgerBlue;
            var secBtnStyle = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

            var titleBarBrush = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
            // Borderless and transparent, so the rounded outer Border draws the visible frame and
            // the custom title bar below must supply dragging and closing; Owner with CenterOwner
            // places it over the page's window.
            var win = new Window
            {
                Width               = 560,
                SizeToContent       = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner               = Window.GetWindow(this),
                ResizeMode          = ResizeMode.NoResize,
                WindowStyle         = WindowStyle.None,
                AllowsTransparency  = true,
                Background          = Brushes.Transparent,
                FontFamily          = new FontFamily("Segoe UI"),
                ShowInTaskbar       = false,
            };

            // Outer border (shadow + rounded corners)
            var outerBorder = new Border
            {
                Background      = bgBrush,
                BorderBrush     = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Effect          = new DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18, Color = Colors.Black
                }
            };
            win.Content = outerBorder;

            // Inner grid (title bar + body + footer)
            var innerGrid = new Grid();
            // Three auto-height rows hold the title bar (0), body (1) and footer (2); with
            // SizeToContent.Height the window grows to fit them.
            innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outerBorder.Child = innerGrid;

            // Title bar row
            var titleBarBorder = new Border
            {
                Background      = titleBarBrush,
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(16, 6, 12, 6),
            };
            // WindowStyle.None removes the system caption, so a left-button press on this bar
            // calls DragMove to keep the window movable.
            titleBarBorder.MouseLeftButtonDown += (_, _) => win.DragMove();

            var titleBarGrid = new Grid();
            titleBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text                = "Download Silent Switches",
                FontSize            = 13,
                FontWeight          = FontWeights.SemiBold,
                Foreground          = Brushes.White,
                VerticalAlignment   = VerticalAlignment.Center,
            };

            // This title-bar button cancels and closes at once, unlike the footer button, which
            // only requests cancellation while work is still running.
            var miniClose = new Button
            {
                Content             = "✕",
                FontSize            = 11,
                Foreground          = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                Background          = Brushes.Transparent,
                BorderThickness     = new Thickness(0),
                Cursor              = Cursors.Hand,
                VerticalAlignment   = VerticalAlignment.Center,
                Padding             = new Thickness(6, 2, 6, 2),
            };

            Grid.SetColumn(titleText, 0); Grid.SetColumn(miniClose, 1);
            titleBarGrid.Children.Add(titleText);
            titleBarGrid.Children.Add(miniClose);
            titleBarBorder.Child = titleBarGrid;
            Grid.SetRow(titleBarBorder, 0);
            innerGrid.Children.Add(titleBarBorder);

            // Body
            var body = new StackPanel { Margin = new Thickness(18, 14, 18, 6) };
            Grid.SetRow(body, 1);
            innerGrid.Children.Add(body);

            body.Children.Add(new TextBlock
            {
                Text       = "The silent install and uninstall switches used by manual packaging are read from " +
                             "Templates\\SilentSwitches.json. This builds that file on this machine from the winget " +
                             "community manifests.",
                FontSize   = 11,
                Foreground = subBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 10),
            });

            // This starting text is replaced by the progress callback once the first report with a
            // positive total arrives.
            var status = new TextBlock
            {
                Text       = "Preparing the winget catalog. The first build reads about 14,000 manifests and " +
                             "takes 5 to 10 minutes; after that only what is missing is read.",
                FontSize   = 11.5,
                Foreground = textBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 8),
            };
            body.Children.Add(status);

            // Starts indeterminate; the progress callback switches it to a 0 to 100 percentage
            // once a positive total is reported.
            var bar = new ProgressBar
            {
                Height           = 6,
                Minimum          = 0, Maximum = 100, Value = 0,
                Foreground       = accentBrush,
                BorderThickness  = new Thickness(0),
                IsIndeterminate  = true,
            };
            body.Children.Add(bar);

            // Read-only and hidden until the build finishes, then shows the output path so it can
            // be selected and copied.
            var pathBox = new TextBox
            {
                FontSize     = 11,
                IsReadOnly   = true,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 10, 0, 0),
                Visibility   = Visibility.Collapsed,
                Background   = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.WhiteSmoke,
                Foreground   = textBrush,
                BorderBrush  = borderBrush,
                BorderThickness = new Thickness(1),
                Padding      = new Thickness(8, 6, 8, 6),
            };
            body.Children.Add(pathBox);

            // Footer
            var footer = new StackPanel
            {
                Orientation        = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin             = new Thickness(18, 4, 18, 14),
            };

            // Hidden until completion; its Click handler is attached only after the output path is
            // known.
            var openBtn = new Button
            {
                Content                = "📂  Open Folder",
                Style                  = secBtnStyle,
                FontSize               = 11,
                Height                 = 28,
                MinWidth               = 110,
                Margin                 = new Thickness(0, 0, 8, 0),
                Visibility             = Visibility.Collapsed,
            };

            var closeBtn = new Button
            {
                Content    = "✕  Cancel",
                Style      = secBtnStyle,
                FontSize   = 11,
                Height     = 28,
                MinWidth   = 96,
            };
            footer.Children.Add(openBtn);
            footer.Children.Add(closeBtn);
            Grid.SetRow(footer, 2);
            innerGrid.Children.Add(footer);

            // State
            var cts      = new CancellationTokenSource();
            bool finished = false;

            // miniClose acts as cancel button while working
            miniClose.Click += (_, _) => { cts.Cancel(); win.Close(); };
            // While work runs, the footer button only requests cancellation and disables itself;
            // the window stays open so the sweep can return partial counts and the final status
            // can be shown.
            closeBtn.Click  += (_, _) =>
            {
                if (finished) { win.Close(); return; }
                cts.Cancel();
                closeBtn.IsEnabled = false;
                closeBtn.Content   = "Stopping…";
            };

            // Progress<T> posts its callback to the context it was created on, so the handler may
            // update WPF controls; clock measures time from here for the estimate.
            var clock    = Stopwatch.StartNew();
            var progress = new Progress<(int done, int total)>(pr =>
            {
                // Reports without a positive total are ignored, which also keeps the percentage
                // from dividing by zero.
                if (pr.total <= 0) return;
                bar.IsIndeterminate = false;
                bar.Value = 100.0 * pr.done / pr.total;

                string eta = "";
                // The estimate waits until at least 50 manifests are read and is dropped at the
                // last one. Remaining time scales elapsed time by remaining over done: 200 of
                // 1,000 after 60 s gives 60 × 800 / 200 = 240 s, shown as about 4 minute(s); under
                // 60 s shows the less-than-a-minute text.
                if (pr.done >= 50 && pr.done < pr.total)
                {
                    double secs = clock.Elapsed.TotalSeconds * (pr.total - pr.done) / pr.done;
                    eta = secs < 60 ? "  -  less than a minute left"
                                    : $"  -  about {Math.Ceiling(secs / 60):0} minute(s) left";
                }
                status.Text = $"Reading manifests  {pr.done:N0} of {pr.total:N0}{eta}";
            });

            // The sweep starts only after the window has loaded, so the dialog is on screen before
            // work begins, and the code after the await resumes on the UI thread where the
            // controls are updated.
            win.Loaded += async (_, _) =>
            {
                try
                {
                    var (addedApps, manifests, total, path) =
                        await SweepSilentSwitchesAsync(progress, cts.Token);
                    finished = true;

                    bar.IsIndeterminate = false;
                    bar.Value           = 100;
                    // Cancellation is checked even after a normal return, so a stopped run reports
                    // partial counts; a zero total means nothing was left to read.
                    status.Text = cts.IsCancellationRequested
                        ? $"Stopped after {manifests:N0} of {total:N0}. {addedApps:N0} app(s) added - run it again to finish the rest."
                        : (total == 0
                            ? "Nothing to read. Every package in the catalog is already in the file."
                            : $"Done. {manifests:N0} package(s) read, {addedApps:N0} app(s) added.");
                    pathBox.Text       = path;
                    pathBox.Visibility = Visibility.Visible;
                    openBtn.Visibility = Visibility.Visible;
                    closeBtn.IsEnabled = true;
                    closeBtn.Content   = "✔  Close";
                    // Setting SizeToContent again lets the window grow to fit the newly visible
                    // path box and Open Folder button.
                    win.SizeToContent = SizeToContent.Height;

                    openBtn.Click += (_, _) =>
                    {
                        // The /select argument opens Explorer with the file highlighted; the path
                        // is quoted for spaces, and any launch failure is ignored.
                        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
                    };
                }
                catch (Exception ex)
                {
                    // Any exception thrown by the sweep ends the run: its message is shown, and
                    // finished makes the footer button close the window.
                    finished = true;
                    bar.IsIndeterminate = false;
                    status.Text = "Could not build the switch table: " + ex.Message;
                    closeBtn.Content = "✔  Close";
                }
            };

            // ShowDialog blocks until the window closes; cancelling afterwards stops a sweep that
            // is still running when the window was closed before it finished.
            win.ShowDialog();
            cts.Cancel();
        }

        // Silent-switch table lookup
        private static string GetSilentSwitchesPath()
        {
            // Reading prefers the copy in the fixed install folder when that file exists;
            // otherwise it uses the Resources copy beside the running assembly, which may itself
            // be missing.
            const string installedPath = "C:\\Program Files\\Solvelix\\SwiftPack Studio\\Templates\\SilentSwitches.json";
            if (File.Exists(installedPath))
                return installedPath;   // installed file outranks anything the setup shipped
            // The empty-string fallback covers a null assembly directory, which then gives a
            // Resources path relative to the current directory.
            return System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                "Resources", "SilentSwitches.json");
        }

        // Where the switch table is written: the installed Templates folder when it exists (the
        // reader prefers that file), else Resources beside the running assembly.
        private static string SilentSwitchesWritePath()
        {
            // The folder is tested rather than the file, so the first build creates the JSON
            // inside it, and GetSilentSwitchesPath then reads that same file back.
            const string installedDir = "C:\\Program Files\\Solvelix\\SwiftPack Studio\\Templates";
            if (Directory.Exists(installedDir))
                return System.IO.Path.Combine(installedDir, "SilentSwitches.json");
            return System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                "Resources", "SilentSwitches.json");
        }

        // Lowercase and keep letters/digits only.
        private static string SquashName(string? s)
        {
            // Null or empty input gives an empty string. Example: "Notepad++ 8.x" becomes
            // "notepad8x", so names from different sources can be compared by ordinal substring.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the parsed switch table from static fields and parses the file again only when
        /// its last write time differs from the cached stamp.
        /// </summary>
        private static List<SilentSwitchEntry> LoadSilentSwitches()
        {
            try
            {
                string path = GetSilentSwitchesPath();
                // A missing file returns any previously cached list instead of clearing it, and
                // the result is never null.
                if (!File.Exists(path)) return _silentSwitches ?? new List<SilentSwitchEntry>();
                var stamp = File.GetLastWriteTimeUtc(path);
                // The stamp is read before the lock, while the cache check and the rebuild both
                // run under it, so a second caller with the same stamp reuses the list the first
                // one built.
                lock (_silentSwitchesLock)
                {
                    if (_silentSwitches != null && stamp == _silentSwitchesStamp) return _silentSwitches;

                    var list = new List<SilentSwitchEntry>();
                    using var doc = JsonDocument.Parse(File.ReadAllText(path), _swDocOptions);
                    // The expected shape is an object keyed by vendor, each value an array of
                    // objects with ApplicationName, install and uninstall; vendor values that are
                    // not arrays and items that are not objects are skipped.
                    foreach (var vendor in doc.RootElement.EnumerateObject())
                    {
                        if (vendor.Value.ValueKind != JsonValueKind.Array) continue;
                        string vendorKey = SquashName(vendor.Name);
                        foreach (var app in vendor.Value.EnumerateArray())
                        {
                            if (app.ValueKind != JsonValueKind.Object) continue;
                            string appName  = app.TryGetProperty("ApplicationName", out var anEl) ? (anEl.GetString() ?? "") : "";
                            string install  = app.TryGetProperty("install",         out var inEl)  ? (inEl.GetString() ?? "") : "";
                            string uninst   = app.TryGetProperty("uninstall",       out var unEl)  ? (unEl.GetString() ?? "") : "";
                            // Items without an application name are dropped, and missing switch
                            // properties become empty strings. A property that is not a JSON
                            // string makes GetString throw, which abandons the whole parse.
                            if (string.IsNullOrWhiteSpace(appName)) continue;
                            list.Add(new SilentSwitchEntry
                            {
                                Vendor    = vendorKey,
                                App       = SquashName(appName),
                                Install   = install.Trim(),
                                Uninstall = uninst.Trim(),
                            });
                        }
                    }
                    // The list and stamp are stored together only after the whole file parses; any
                    // exception, including malformed JSON, returns the old cache, or an empty list
                    // if there is none.
                    _silentSwitches   = list;
                    _silentSwitchesStamp = stamp;
                    return list;
                }
            }
            catch { return _silentSwitches ?? new List<SilentSwitchEntry>(); }
        }

        /// <summary>
        /// Looks up silent switches from the catalog: best app match and vendor match.
        /// An entry whose vendor also matches beats one without; otherwise the longest app name wins.
        /// </summary>
        private static (string install, string uninstall) MatchBuiltInSwitches(string key)
        {
            try
            {
                // A key shorter than 4 letters and digits after squashing matches nothing, so very
                // short names cannot be found inside many entries.
                string squashedName = SquashName(key);
                if (squashedName.Length < 4) return ("", "");

                SilentSwitchEntry? bestEntry = null;
                bool bestMatchedVendor = false;

                // Each entry whose squashed app name occurs in the key is a candidate. Example:
                // for "Example Photo Editor Pro", app photoeditor under vendor example matches
                // with a vendor match, and app photoeditorpro under another vendor matches without
                // one; the vendor match wins despite its shorter name.
                foreach (var e in LoadSilentSwitches())
                {
                    if (e.App.Length < 4) continue;
                    if (!squashedName.Contains(e.App, StringComparison.Ordinal)) continue;

                    // A vendor counts only when it has at least 3 characters and occurs in the
                    // key; app names found in GenericAppNames are accepted only together with a
                    // vendor match.
                    bool hasVendor = e.Vendor.Length >= 3 &&
                                     squashedName.Contains(e.Vendor, StringComparison.Ordinal);
                    if (!hasVendor && GenericAppNames.Contains(e.App)) continue;

                    // A vendor match replaces a best entry that has none; when both have the same
                    // vendor status, only a strictly longer app name replaces it, so a tie keeps
                    // the entry met first in file order.
                    if (bestEntry == null)
                    {
                        bestEntry = e;
                        bestMatchedVendor = hasVendor;
                    }
                    else if (hasVendor && !bestMatchedVendor)
                    {
                        bestEntry = e;
                        bestMatchedVendor = true;
                    }
                    else if (hasVendor == bestMatchedVendor && e.App.Length > bestEntry.App.Length)
                    {
                        bestEntry = e;
                    }
                }

                // With no candidate, or with any exception during loading or scanning, the result
                // is two empty strings.
                return bestEntry == null ? ("", "") : (bestEntry.Install, bestEntry.Uninstall);
            }
            catch { return ("", ""); }
        }

        // Wraps the command in a Test-Path guard when a guard path is given.
        private static void AddGuardedUninstall(List<string> lines, string? guardPath, string commandLine)
        {
            // Without a guard the command is added as is. With guard C:\App, three lines are
            // added: an indented If(Test-Path "C:\App"){ line, the command, and a closing brace,
            // so the command runs only when that path exists; the doubled braces in the string
            // produce single ones.
            if (string.IsNullOrWhiteSpace(guardPath))
            {
                lines.Add(commandLine);
                return;
            }
            lines.Add($"    If(Test-Path \"{guardPath}\"){{");
            lines.Add(commandLine);
            lines.Add("    }");
        }

        internal static string ConvertToEnvSystemDrivePath(string fullPath)
        {
            // Only paths with a drive letter are rewritten, and letters compare
            // case-insensitively, with C: assumed when SystemDrive is unset. With SystemDrive C:,
            // c:\Program Files\App becomes $env:SystemDrive\Program Files\App, while D:\App and
            // UNC paths come back unchanged.
            if (fullPath.Length >= 3 && fullPath[1] == ':')
            {
                char drive = char.ToUpperInvariant(fullPath[0]);
                string systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
                char systemDriveLetter = char.ToUpperInvariant(systemDrive[0]);
                if (drive == systemDriveLetter)
                    return "$env:SystemDrive" + fullPath.Substring(2).Replace("\\", "\\");
            }
            return fullPath;
        }

        /// <summary>
        /// Returns the product's uninstall-entry details plus a best-guess main executable, or null
        /// when the code is blank or no searched hive holds it.
        /// </summary>
        private static CpInstalledInfo? LookupInstalledByProductCode(string productCode)
        {
            if (string.IsNullOrWhiteSpace(productCode)) return null;

            string code = productCode.Trim();
            // Braces are added where missing, so ABC-123 becomes {ABC-123}, the braced form that
            // is then opened as the subkey name.
            if (!code.StartsWith("{")) code = "{" + code;
            if (!code.EndsWith("}")) code = code + "}";

            // Searched in order: the machine Uninstall key, its WOW6432Node branch, then the
            // current user's; the first location holding the code wins.
            var subkeys = new (RegistryKey root, string path)[]
            {
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            };

            foreach (var (root, subPath) in subkeys)
            {
                // Errors in one location are swallowed, so the next location is still tried.
                try
                {
                    using var parent = root.OpenSubKey(subPath);
                    if (parent == null) continue;
                    using var key = parent.OpenSubKey(code);
                    if (key == null) continue;

                    string displayName = key.GetValue("DisplayName") as string ?? "";
                    string publisher   = key.GetValue("Publisher") as string ?? "";
                    string version     = key.GetValue("DisplayVersion") as string ?? "";
                    string installDir  = (key.GetValue("InstallLocation") as string ?? "").TrimEnd(Path.DirectorySeparatorChar);
                    // DisplayIcon may carry quotes and an icon index: "C:\App\app.exe",0 becomes
                    // C:\App\app.exe after splitting at the first comma and trimming spaces and
                    // quotes.
                    string displayIcon = (key.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim().Trim('"');
                    string uninstallString = key.GetValue("UninstallString") as string ?? "";
                    string quietUninstall  = key.GetValue("QuietUninstallString") as string ?? "";

                    // An empty InstallLocation falls back to the folder of an .exe DisplayIcon.
                    if (string.IsNullOrWhiteSpace(installDir) && displayIcon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        installDir = (Path.GetDirectoryName(displayIcon) ?? "").TrimEnd(Path.DirectorySeparatorChar);

                    // The main executable is chosen in order: an existing .exe DisplayIcon, then
                    // the largest .exe directly inside the install folder, then
                    // ResolveMainExeFromShortcuts with the display name.
                    string mainExe = "";
                    if (!string.IsNullOrWhiteSpace(displayIcon) && displayIcon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(displayIcon))
                        mainExe = displayIcon;
                    if (string.IsNullOrWhiteSpace(mainExe) && Directory.Exists(installDir))
                    {
                        var exes = Directory.GetFiles(installDir, "*.exe", SearchOption.TopDirectoryOnly);
                        if (exes.Length > 0)
                            mainExe = exes.OrderByDescending(e => new FileInfo(e).Length).First();
                    }
                    if (string.IsNullOrWhiteSpace(mainExe))
                        mainExe = ResolveMainExeFromShortcuts(displayName);

                    string productVersion = "";
                    if (!string.IsNullOrWhiteSpace(mainExe) && File.Exists(mainExe))
                    {
                        try
                        {
                            var fvi = FileVersionInfo.GetVersionInfo(mainExe);
                            productVersion = fvi.FileMajorPart > 0 || fvi.FileMinorPart > 0 || fvi.FileBuildPart > 0 || fvi.FilePrivatePart > 0
                                ? $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}.{fvi.FilePrivatePart}"
                                : (fvi.FileVersion?.Trim() ?? "");
                        }
                        catch { }
                    }

                    // Both machine locations are labelled HKEY_LOCAL_MACHINE; the returned key
                    // path joins the hive name, the searched subkey path and the braced code.
                    string hive = ReferenceEquals(root, Registry.CurrentUser) ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                    return new CpInstalledInfo(displayName, publisher, version, installDir, mainExe, productVersion,
                        uninstallString, quietUninstall, $"{hive}\\{subPath}\\{code}", false);
                }
                catch { }
            }
            return null;
        }

        // Reads Manufacturer/ProductName/ProductVersion from the package installer
        // itself (MSI Property table, or EXE version resource).
        private static (string manufacturer, string productName, string productVersion) ReadInstallerInfo(string filePath)
        {
            // Each value stays empty unless the installer provides it; extensions other than .msi
            // and .exe return three empty strings.
            string manufacturer = "";
            string productName = "";
            string productVersion = "";

            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext == ".msi")
            {
                // Late-bound COM so no WindowsInstaller interop assembly has to be referenced.
                object? installer = null, database = null, view = null;
                try
                {
                    // The installer object is created from its ProgID and every call goes through
                    // reflection; the view queries the MSI Property table for name/value pairs.
                    var installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer")!;
                    installer = Activator.CreateInstance(installerType);
                    database = installerType.InvokeMember("OpenDatabase", BindingFlags.InvokeMethod, null, installer, new object[] { filePath, 0 });
                    view = database!.GetType().InvokeMember("OpenView", BindingFlags.InvokeMethod, null, database, new object[] { "SELECT Property,Value FROM Property" });
                    var viewType = view!.GetType();
                    viewType.InvokeMember("Execute", BindingFlags.InvokeMethod, null, view, null);
                    // Fetch returns null after the last row; only the first value of each wanted
                    // property is kept, and each record is released right after it is read.
                    while (true)
                    {
                        var record = viewType.InvokeMember("Fetch", BindingFlags.InvokeMethod, null, view, null);
                        if (record == null) break;
                        var recordType = record.GetType();
                        string prop = recordType.InvokeMember("StringData", BindingFlags.GetProperty, null, record, new object[] { 1 }) as string ?? "";
                        string val  = recordType.InvokeMember("StringData", BindingFlags.GetProperty, null, record, new object[] { 2 }) as string ?? "";
                        if (prop == "Manufacturer"   && manufacturer   == "") manufacturer   = val.Trim();
                        if (prop == "ProductName"    && productName    == "") productName    = val.Trim();
                        if (prop == "ProductVersion" && productVersion == "") productVersion = val.Trim();
                        Marshal.ReleaseComObject(record);
                    }
                }
                catch { /* leave blanks */ }
                finally
                {
                    // Released in reverse order of creation; values read before a failure are
                    // kept, since the catch only stops the loop.
                    if (view     != null) { try { Marshal.ReleaseComObject(view);     } catch { } }
                    if (database != null) { try { Marshal.ReleaseComObject(database); } catch { } }
                    if (installer != null) { try { Marshal.ReleaseComObject(installer); } catch { } }
                }
            }
            else if (ext == ".exe")
            {
                try
                {
                    // Reads the EXE version resource; a blank ProductName falls back to
                    // FileDescription and a blank ProductVersion to FileVersion.
                    var info = FileVersionInfo.GetVersionInfo(filePath);
                    manufacturer   = info.CompanyName   ?? "";
                    productName    = info.ProductName   ?? "";
                    productVersion = info.ProductVersion ?? "";
                    if (string.IsNullOrWhiteSpace(productName))    productName    = (info.FileDescription ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(productVersion)) productVersion = (info.FileVersion     ?? "").Trim();
                }
                catch { }
            }

            // Every result is trimmed again, which also covers the EXE values that were not
            // trimmed above.
            return (manufacturer.Trim(), productName.Trim(), productVersion.Trim());
        }

        private void EditBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Moves the caret after the last character when a text box gains focus.
            if (sender is TextBox tb)
                tb.CaretIndex = tb.Text.Length;
        }

        /// <summary>
        /// Each of these clears its named text box on the page.
        /// </summary>
        private void ClearAppName_Click(object sender, RoutedEventArgs e) => TxtAppName.Clear();
        private void ClearInstallName_Click(object sender, RoutedEventArgs e) => TxtInstallName.Clear();
        private void ClearInstallTitle_Click(object sender, RoutedEventArgs e) => TxtInstallTitle.Clear();

        private void ClearField_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the button's Tag holds a string and its parent is a Grid; the Tag's
            // value itself is not used.
            if (sender is Button btn && btn.Tag is string)
            {
                var grid = btn.Parent as Grid;
                if (grid != null)
                {
                    // The first TextBox in the row is the field to clear
                    foreach (UIElement child in grid.Children)
                    {
                        // Clears and focuses the first TextBox in the Grid's child order, then
                        // stops; a Grid without one is left unchanged.
                        if (child is TextBox tb)
                        {
                            tb.Clear();
                            tb.Focus();
                            break;
                        }
                    }
                }
            }
        }
    }
}
