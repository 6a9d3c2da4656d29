/*
 * Stops a validation capture and turns its results into the page's final item list, and feeds live
 * capture results into that list while the capture runs. Each LiveRefreshTick pulls the capture's
 * live files, folders, shortcuts, registry values, services and certificates through AddItemIfNew
 * into the shared _allItems dictionary, then runs the Merge helpers and refreshes the summary and
 * current tab. Stopping cancels the token, kills the capture process and runs StopCaptureAsync.
 * That method stops the capture on a worker thread, loads its snapshot, does a final merge pass,
 * renames the snapshot, writes the action log, shows the completion dialog, and then hands off to
 * any pending create-package or uninstall callback. Lines added through LogAction collect in
 * _actionLog and are written out by WriteActionLog.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SwiftPack.Models;
using Path = System.IO.Path;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : Page
    {
        /// <summary>
        /// Cancels _cts first, then kills the capture process with its whole process tree
        /// (Kill(true)). A failed kill, such as when no process is running, is swallowed so the
        /// stop still proceeds. The returned task is not awaited, so this handler returns at
        /// StopCaptureAsync's first await.
        /// </summary>
        private void BtnStop_Click(object s, RoutedEventArgs e)
        {
            _cts?.Cancel();
            try { _captureProcess?.Kill(true); }
            catch { }
            StopCaptureAsync();
        }

        /// <summary>
        /// Runs its UI resets synchronously, does the blocking stop and snapshot load inside
        /// Task.Run, and then resumes on the UI thread for merging, logging, the dialog and the
        /// post-install handoff.
        /// </summary>
        private async Task StopCaptureAsync()
        {
            // Clearing _capturing here makes LiveRefreshTick return at its guard on any tick that
            // still fires during the stop.
            _capturing = false;
            AppBusy.SetManual("Validate Source", false);
            _refreshTimer?.Stop();
            BtnStop.Visibility = Visibility.Collapsed;
            BtnExecute.Visibility = Visibility.Visible;
            PrgExecuteProgress.Visibility = Visibility.Collapsed;

            // The processing window is modeless, so this method keeps running while it shows; it
            // is closed once the background stop finishes.
            var progressWin = ShowProcessingWindow();

            // The capture is held in a local and the field is nulled before the background work
            // starts. LiveRefreshTick's null check then bails as well, and a second stop finds
            // nothing to stop.
            var captureToStop = _capture;
            _capture = null;

            await Task.Run(() =>
            {
                if (captureToStop != null)
                {
                    try { captureToStop.StopCapture(); } catch { }
                    // These paths are kept, with null turned into "", for the rename in
                    // WriteActionLog and for the completion dialog.
                    _lastSnapPath = captureToStop.OutputPath ?? "";
                    _lastDiagPath = captureToStop.DiagPath ?? "";
                    // LoadSnapItems touches UI-owned state, so it is marshalled to the dispatcher,
                    // and the flag covers only this one load.
                    Dispatcher.Invoke(() => { _loadingStopSnapshot = true; LoadSnapItems(captureToStop.OutputPath); _loadingStopSnapshot = false; });
                    try
                    {
                        var sb = new System.Text.StringBuilder();
                        sb.Append($"[{DateTime.Now:HH:mm:ss}] After exclusions (UI summary): ");
                        // Categories are counted and sorted by name, then lower-cased with an "s"
                        // added; for example, 3 File and 2 Registry items give "files=3,
                        // registrys=2".
                        var parts = _allItems.Values.GroupBy(i => i.Category)
                            .OrderBy(g => g.Key)
                            .Select(g => $"{g.Key.ToLower()}s={g.Count()}");
                        sb.AppendLine(string.Join(", ", parts));
                        // The summary is appended to the capture's diagnostic file as UTF-8
                        // without a BOM; any exception is swallowed so the stop continues.
                        File.AppendAllText(captureToStop.DiagPath, sb.ToString(),
                            new System.Text.UTF8Encoding(false));
                    }
                    catch { }
                }
            });

            try { progressWin.Close(); } catch { }

            _captureRunning = false;
            SetExecControlsEnabled(true);

            // This is the final merge pass, run on the UI thread after the capture has stopped.
            // Unlike the live tick, it stops the process poller before the last process merge,
            // calls RefreshDriverPayload with storeFiles true, and adds MergeNewFirewall.
            // MergeTempItems and MergeEventLog are not called here.
            MergeNewDrivers();
            MergeNewOdbc();
            MergeNewTasks();
            StopProcessPoller();
            MergeNewProcesses();
            MergeNewApps();
            RefreshDriverPayload(storeFiles: true);
            MergeNewEnvVars();
            MergeScriptEnvVars();
            MergeScriptFirewall();
            MergeNewFirewall();
            MergeServiceRegistry();

            RefreshCurrentTab();
            UpdateSummary();

            int total = _allItems.Count;
            // The name comes from _packageAppInfo when that is set and its Name isn't null,
            // otherwise from _appInfoCache, otherwise it is "".
            string resolvedName = (_packageAppInfo.HasValue ? _packageAppInfo.Value.Name : null)
                                  ?? _appInfoCache.Name ?? "";
            bool noAppDetected = string.IsNullOrWhiteSpace(resolvedName);
            // With no app name the new snapshot is deleted and its path cleared. WriteActionLog
            // then skips the rename, and the dialog shows "-" with no Open Path button.
            if (noAppDetected)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_lastSnapPath) && File.Exists(_lastSnapPath))
                    {
                        File.Delete(_lastSnapPath);
                        LogAction("No app detected — qasnap not created (deleted " +
                                  Path.GetFileName(_lastSnapPath) + ").");
                    }
                }
                catch (Exception delEx)
                {
                    LogAction("No app detected — could not delete qasnap: " + delEx.Message);
                }
                _lastSnapPath = "";
                // The summary is refreshed a second time because it was first built while
                // _lastSnapPath still pointed at the deleted file.
                UpdateSummary();
            }
            SetFooterStatus($"Capture complete — {total} items captured");
            // Unlike LogAction's time-only stamp, this header carries the full date, and the
            // per-category counts follow it in name order.
            _actionLog.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Capture complete. Total items: {total}");
            foreach (var grp in _allItems.Values.GroupBy(i => i.Category).OrderBy(g => g.Key))
                _actionLog.AppendLine($"  {grp.Key}: {grp.Count()}");
            // This must run before the dialog because it settles _lastSnapPath (through the
            // rename) and _lastLogPath, both of which the dialog reads.
            WriteActionLog();

            // ShowDialog is modal, so the no-app message and the callbacks below come only after
            // the user closes the dialog, or after it closes itself.
            ShowCaptureCompleteDialog(total);
            if (noAppDetected)
            {
                SvShowMessage("Source Validation",
                    "No application name was detected for this source, so an .svr file was not created automatically.\n\nUse the \"Create SVR\" button to generate the .svr file.",
                    "ℹ\uFE0F");
            }

            // Post-install handoff: create the package (and uninstall afterwards if asked), or
            // only uninstall, or neither. Each branch clears the pending fields so a later stop
            // does not repeat the follow-up.
            if (_postInstallDoCreatePkg && _onCreatePackageCallback != null && !string.IsNullOrWhiteSpace(_postInstallFilePath))
            {
                // The values are copied to locals before the fields are cleared, because the
                // queued lambda runs later and must still see them.
                var filePath = _postInstallFilePath;
                var uninstallCmd = _postInstallUninstallCmd ?? "";
                var doUninstall = _postInstallDoUninstall;
                var uninstallCb = _onUninstallCallback;
                var createCb = _onCreatePackageCallback;
                var appName = _postInstallAppName ?? "";
                _postInstallDoCreatePkg = false;
                _postInstallDoUninstall = false;
                _onCreatePackageCallback = null;
                _onUninstallCallback = null;
                _postInstallFilePath = null;
                _postInstallUninstallCmd = null;
                _postInstallAppName = null;
                // BeginInvoke queues the callbacks so they run after this method has finished,
                // rather than inside it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    createCb(filePath);
                    if (doUninstall && uninstallCb != null)
                        uninstallCb(uninstallCmd + "|" + appName);
                }), DispatcherPriority.Normal);
            }
            else if (_postInstallDoUninstall && _onUninstallCallback != null)
            {
                var uninstallCmd = _postInstallUninstallCmd ?? "";
                var appName = _postInstallAppName ?? "";
                var uninstallCb = _onUninstallCallback;
                _postInstallDoUninstall = false;
                _onUninstallCallback = null;
                _postInstallUninstallCmd = null;
                _postInstallAppName = null;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    uninstallCb(uninstallCmd + "|" + appName);
                }), DispatcherPriority.Normal);
            }
            else
            {
                // Neither follow-up applies, so the pending flags, callbacks and paths are
                // dropped.
                _postInstallDoCreatePkg = false;
                _postInstallDoUninstall = false;
                _onCreatePackageCallback = null;
                _onUninstallCallback = null;
                _postInstallFilePath = null;
                _postInstallUninstallCmd = null;
            }
        }

        /// <summary>
        /// Gives callers a synchronous method; the task from StopCaptureAsync is discarded.
        /// </summary>
        private void StopCapture() => StopCaptureAsync();

        /// <summary>
        /// Builds a small borderless, topmost window centred on the main window, with a spinning
        /// ring and two labels, and shows it modelessly so the caller can close it later.
        /// FindResource throws when a key is missing, so each ?? fallback only covers a resource
        /// that exists but is not a Brush.
        /// </summary>
        private Window ShowProcessingWindow()
        {
            var win = new Window
            {
                Title = "Source Validation",
                Width = 320,
                Height = 140,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = false,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                Topmost = true,
                ShowInTaskbar = false,
                Background = FindResource("WindowBgBrush") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.White
            };

            var border = new Border
            {
                BorderBrush = FindResource("BorderMainBrush") as System.Windows.Media.Brush
                              ?? System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24)
            };

            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // Animated dashed-circle spinner.
            var spinner = new Ellipse
            {
                Width = 36, Height = 36,
                Stroke = FindResource("PrimaryBrush") as System.Windows.Media.Brush
                         ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(25, 118, 210)),
                StrokeThickness = 4,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 6, 3 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.RotateTransform(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // One full turn every 0.9 seconds, repeated until the window closes. The rotation is
            // about the ellipse's centre because of the 0.5, 0.5 transform origin.
            var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            ((System.Windows.Media.RotateTransform)spinner.RenderTransform)
                .BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);

            var lblMain = new TextBlock
            {
                Text = "Processing captured items…",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = FindResource("TextPrimaryBrush") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            var lblSub = new TextBlock
            {
                Text = "This window will close automatically.",
                FontSize = 11,
                Foreground = FindResource("TextMutedBrush") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            sp.Children.Add(spinner);
            sp.Children.Add(lblMain);
            sp.Children.Add(lblSub);
            border.Child = sp;
            win.Content = border;
            win.Show();
            return win;
        }

        /// <summary>
        /// Builds a file-name stem from vendor, name and version. Sanitise replaces invalid
        /// file-name characters with '_', removes spaces and trims '_' from the ends, and empty
        /// parts are dropped. For example, ("Acme Corp", "My App", "1.2") gives
        /// "AcmeCorp_MyApp_1.2", "Tool: X" becomes "Tool_X", and three blank inputs give
        /// "ValidateSource".
        /// </summary>
        private static string BuildStandardBaseName(string vendor, string name, string version)
        {
            string Sanitise(string s) =>
                string.IsNullOrWhiteSpace(s) ? "" :
                Path.GetInvalidFileNameChars().Aggregate(s, (acc, c) => acc.Replace(c, '_')).Replace(" ", "").Trim().Trim('_');
            var parts = new[] { Sanitise(vendor), Sanitise(name), Sanitise(version) }.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            return parts.Length == 0 ? "ValidateSource" : string.Join("_", parts);
        }

        /// <summary>
        /// Settles the app identity, renames the snapshot to "&lt;base&gt;.svr" and saves the
        /// action log. Any failure is swallowed, leaving the paths as they were.
        /// </summary>
        private void WriteActionLog()
        {
            try
            {
                // The identity starts from the source file. Post-install vendor and version
                // override it, while the post-install name only fills a blank name.
                var info = ResolveAppInfo((TxtSourceFile?.Text ?? "").Trim());
                string name = info.Name, vendor = info.Vendor, version = info.Version;
                if (!string.IsNullOrWhiteSpace(_postInstallAppVendor)) vendor = _postInstallAppVendor;
                if (!string.IsNullOrWhiteSpace(_postInstallAppVersion)) version = _postInstallAppVersion;
                if (!string.IsNullOrWhiteSpace(_postInstallAppName) && string.IsNullOrWhiteSpace(name))
                    name = _postInstallAppName;
                // The first non-blank name is cached in _packageAppInfo; once cached, that value
                // wins over anything resolved on later calls.
                if (!_packageAppInfo.HasValue && !string.IsNullOrWhiteSpace(name))
                    _packageAppInfo = (name, vendor, version);
                if (_packageAppInfo.HasValue)
                    (name, vendor, version) = _packageAppInfo.Value;

                string baseName = BuildStandardBaseName(vendor, name, version);

                // The snapshot is renamed inside its own folder, and only when it still exists and
                // its name differs, ignoring case, from the wanted name.
                if (!string.IsNullOrEmpty(_lastSnapPath) && File.Exists(_lastSnapPath))
                {
                    string dir = Path.GetDirectoryName(_lastSnapPath);
                    string wantedName = baseName + ".svr";
                    var wanted = Path.Combine(dir, wantedName);
                    try
                    {
                        if (!string.Equals(_lastSnapPath, wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            if (File.Exists(wanted))
                            {
                                // ResolveSvrTarget decides what happens when the wanted name is
                                // taken. A null result discards the new snapshot, and any other
                                // result is overwritten by the snapshot.
                                var target = ResolveSvrTarget(wanted);
                                if (target == null)
                                {
                                    try { File.Delete(_lastSnapPath); } catch { }
                                    _lastSnapPath = "";
                                }
                                else
                                {
                                    if (File.Exists(target)) File.Delete(target);
                                    File.Move(_lastSnapPath, target);
                                    _lastSnapPath = target;
                                }
                            }
                            else
                            {
                                File.Move(_lastSnapPath, wanted);
                                _lastSnapPath = wanted;
                            }
                        }
                    }
                    catch { }
                }

                // With a diagnostic file, the log is appended after a separator line. Otherwise a
                // temp file named "ValidateSource_<base>.log" is overwritten.
                if (!string.IsNullOrEmpty(_lastDiagPath))
                {
                    _lastLogPath = _lastDiagPath;
                    File.AppendAllText(_lastLogPath, Environment.NewLine + "──────── Action log ────────" + Environment.NewLine + _actionLog.ToString(),
                        new System.Text.UTF8Encoding(false));
                }
                else
                {
                    string logName = "ValidateSource_" + baseName;
                    _lastLogPath = Path.Combine(Path.GetTempPath(), logName + ".log");
                    File.WriteAllText(_lastLogPath, _actionLog.ToString(),
                        new System.Text.UTF8Encoding(false));
                }
                // This line reaches the buffer after the file has been written, so it is saved
                // only if the log is written again.
                LogAction("Action log saved: " + _lastLogPath);
            }
            catch { }
        }

        /// <summary>
        /// Groups captured Registry rows under "...\Uninstall\&lt;subkey&gt;" into one map per
        /// subkey, from value name to data. It returns the entry with the most of Publisher and
        /// DisplayVersion filled in, or ("", "", "") when no subkey has a DisplayName.
        /// </summary>
        private (string Name, string Vendor, string Version) AppInfoFromCapturedRegistry()
        {
            // Measures how much of the display name the source keyword covers, after both are
            // lower-cased and stripped to letters and digits. With keyword "foo" and name "Foo Bar
            // 2", "foobar2" has 7 characters and contains "foo", giving 3/7 ≈ 0.43. No match, or
            // an empty input, gives 0.
            double Specificity(string displayName)
            {
                if (string.IsNullOrEmpty(_sourceKeyword) || string.IsNullOrWhiteSpace(displayName)) return 0;
                var dn = new string(displayName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
                var src = new string(_sourceKeyword.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
                if (src.Length == 0 || dn.Length == 0 || !dn.Contains(src)) return 0;
                return (double)src.Length / dn.Length;
            }
            var subKeys = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _allItems.Values)
            {
                if (item.Category != "Registry") continue;
                int idx = item.DisplayPath.IndexOf(@"\Uninstall\", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                string rest = item.DisplayPath.Substring(idx + @"\Uninstall\".Length);
                // The subkey is the first path segment after Uninstall, and the rebuilt key path
                // keeps deeper rows of the same entry under one map; the map lookup ignores case.
                string guid = rest.Split('\\')[0];
                if (string.IsNullOrEmpty(guid)) continue;
                string subKeyPath = item.DisplayPath.Substring(0, idx + @"\Uninstall\".Length) + guid;
                if (!subKeys.TryGetValue(subKeyPath, out var props))
                    subKeys[subKeyPath] = props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Rows with no value name still create their subkey's map but add nothing to it.
                if (!string.IsNullOrEmpty(item.Value)) props[item.Value] = item.Data ?? "";
            }
            (string Name, string Vendor, string Version) best = ("", "", "");
            int bestScore = -1;
            double bestSpec = -1;
            foreach (var kvp in subKeys)
            {
                var props = kvp.Value;
                if (!props.TryGetValue("DisplayName", out var dn) || string.IsNullOrWhiteSpace(dn)) continue;
                props.TryGetValue("Publisher", out var pub);
                props.TryGetValue("DisplayVersion", out var ver);
                // The score runs from 0 to 2. bestScore starts at -1, so the first subkey with a
                // DisplayName always wins at first, and on a full tie the earlier subkey stays
                // because the comparisons are strict.
                int score = (!string.IsNullOrWhiteSpace(pub) ? 1 : 0) + (!string.IsNullOrWhiteSpace(ver) ? 1 : 0);
                double spec = Specificity(dn);
                if (score > bestScore || (score == bestScore && spec > bestSpec))
                {
                    bestScore = score;
                    bestSpec = spec;
                    best = (dn.Trim(), (pub ?? "").Trim(), (ver ?? "").Trim());
                }
            }
            return best;
        }

        private void ShowCaptureCompleteDialog(int total)
        {
            var win = SvBuildDialog("Source Validation - Capture Complete");
            var (root, cp, boxBg, boxBdr, lblFg, valFg, btnStyle) =
                SvBuildDialogShell(win, "Source Validation - Capture Complete", "🔬");

            int r = 0;
            // Capture time range
            var now = DateTime.Now;
            // DateTime.MinValue means no start was recorded, and the duration is then zero. For
            // example, 125.4 s gives "2m 5s", 42.7 s gives "42s" and 0.3 s gives "300ms".
            TimeSpan duration = _captureStartTime != DateTime.MinValue ? now - _captureStartTime : TimeSpan.Zero;
            string durationText = duration.TotalMinutes >= 1
                ? $"{(int)duration.TotalMinutes}m {duration.Seconds}s"
                : duration.TotalSeconds >= 1
                    ? $"{(int)duration.TotalSeconds}s"
                    : $"{(int)duration.TotalMilliseconds}ms";

            string timeText = _captureStartTime != DateTime.MinValue
                ? $"Started: {_captureStartTime:HH:mm:ss}  Finished: {now:HH:mm:ss}  Duration: {durationText}"
                : $"Finished: {now:HH:mm:ss}";

            SvAddRow(cp, r++, "Time", timeText, lblFg,
                boxBg, boxBdr, valFg, wrap: true);
            SvAddSpacer(cp, r++, 8);

            string sourcePath = !string.IsNullOrEmpty(_lastSnapPath) ? _lastSnapPath : "-";
            SvAddRow(cp, r++, "Path", sourcePath, lblFg,
                boxBg, boxBdr, valFg);
            SvAddSpacer(cp, r++, 8);

            string logPath = !string.IsNullOrEmpty(_lastLogPath) ? _lastLogPath : "-";
            SvAddRow(cp, r++, "Log", logPath, lblFg,
                boxBg, boxBdr, valFg);

            SvAddSpacer(cp, r++, 4);
            // The System row appears only for a System-context run that handled at least one
            // current-user item.
            if (_runSystemContext && _sysSkippedCount > 0)
            {
                SvAddRow(cp, r++, "System",
                    $"{_sysSkippedCount} current-user item(s) handled for System context (user-profile noise dropped; HKCU/user writes shown at their SYSTEM location). See the log for the full list.",
                    lblFg, boxBg, boxBdr, valFg);
                SvAddSpacer(cp, r++, 4);
            }

            // The decision icon (column 0) and the button grid (column 1) share row r, which is
            // never advanced after this point.
            cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var iconDec = SvDecisionIcon();
            Grid.SetRow(iconDec, r); Grid.SetColumn(iconDec, 0);
            cp.Children.Add(iconDec);

            // Open Path | Open Log | Close
            cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Open Path and Open Log are offered only for files that exist when the dialog is
            // built; Close is always present.
            bool hasPath = !string.IsNullOrEmpty(_lastSnapPath) && File.Exists(_lastSnapPath);
            bool hasLog = !string.IsNullOrEmpty(_lastLogPath) && File.Exists(_lastLogPath);

            var buttons = new System.Collections.Generic.List<(string text, Action action)>();
            if (hasPath)
                buttons.Add(("📂 Open Path", () =>
                {
                    // explorer's /select opens the folder with the snapshot highlighted, and the
                    // path is quoted so spaces survive.
                    try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _lastSnapPath + "\"") { UseShellExecute = true }); }
                    catch (Exception) { }
                }));
            if (hasLog)
                buttons.Add(("📄 Open Log", () =>
                {
                    try { Process.Start(new ProcessStartInfo(_lastLogPath) { UseShellExecute = true }); }
                    catch (Exception) { }
                }));
            buttons.Add(("✕ Close", () => win.Close()));

            var btnGrid = SvMakeButtons(btnStyle, buttons.ToArray());
            Grid.SetRow(btnGrid, r); Grid.SetColumn(btnGrid, 1);
            cp.Children.Add(btnGrid);

            // When message boxes are turned off globally, the dialog closes itself at Background
            // priority once it has loaded, so ShowDialog returns without user input.
            if (!SourceDownloadPage.GlobalShowMessageBox)
            {
                win.Loaded += (_, _) => win.Dispatcher.BeginInvoke(new Action(() => win.Close()), DispatcherPriority.Background);
            }
            win.ShowDialog();
        }

        /// <summary>
        /// Builds a label and value pair on one line, with the label in a fixed 100-unit column so
        /// stacked rows line up.
        /// </summary>
        private StackPanel MakeInfoRow(string label, string value)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            sp.Children.Add(new TextBlock
            {
                Text = label + ":",
                Width = 100,
                FontSize = 11,
                Foreground = FindResource("TextMutedBrush") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.Gray
            });
            sp.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                Foreground = FindResource("TextPrimaryBrush") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.Black
            });
            return sp;
        }

        /// <summary>
        /// The entry is only buffered in _actionLog; nothing reaches disk until WriteActionLog
        /// runs.
        /// </summary>
        private void LogAction(string msg)
        {
            _actionLog.AppendLine($"[{DateTime.Now:HH:mm:ss}] {msg}");
        }

        /// <summary>
        /// Appends a millisecond-stamped line to a fixed file in the temp folder, separate from the
        /// action log, and ignores any write error.
        /// </summary>
        private void LogPerf(string msg)
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), "swiftpack_perf.log");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}", new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        // Live rows already handled in this run, by their captured key (before a System-context rewrite).
        private readonly HashSet<string> _liveSeenKeys = new(StringComparer.OrdinalIgnoreCase);
        // Set while the stop loads the capture's snapshot, whose rows then take AddItemIfNew's rules.
        private bool _loadingStopSnapshot;

        /// <summary>
        /// Adds a live-captured row unless its key is already there (the user's choice on it stays).
        /// Excluded paths and other apps' Uninstall keys stay out; a System-context run shows
        /// user writes at their SYSTEM location.
        /// </summary>
        private void AddItemIfNew(SnapItem item)
        {
            // The first check uses the key as captured, so a row seen on an earlier tick returns
            // at once, even if it was excluded then. Exclusion, the rewrite and enrichment
            // therefore run once per captured key in a run.
            if (!_liveSeenKeys.Add(item.Category + "|" + item.DisplayPath + "|" + item.Value)) return;
            if (IsExcluded(item) || IsOtherAppUninstallNoise(item)) return;
            RewriteForSystemContext(item);
            string key = item.Category + "|" + item.DisplayPath + "|" + item.Value;
            // After the rewrite the key can match a row already present, such as one from the
            // snapshot, and that existing entry is kept.
            if (_allItems.ContainsKey(key)) return;
            // Enrichment failures are ignored, and the row is still added.
            try { item.EnrichFromDisk(); } catch { }
            _allItems[key] = item;
        }

        /// <summary>
        /// Runs on each refresh-timer tick and does nothing unless a capture is active.
        /// </summary>
        private void LiveRefreshTick(object s, EventArgs e)
        {
            if (!_capturing || _capture == null) return;
            bool added = false;

            // .lnk files are left out here because shortcuts arrive through LiveShortcuts; ToList
            // takes a copy of the filtered paths before the loop starts.
            foreach (var fp in _capture.LiveFiles.Where(p =>
                  !p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                AddItemIfNew(new SnapItem
                {
                    Category = "File",
                    DisplayPath = fp
                });
            }
            foreach (var fp in _capture.LiveFolders)
            {
                AddItemIfNew(new SnapItem
                {
                    Category = "Folder",
                    DisplayPath = fp
                });
            }
            foreach (var sc in _capture.LiveShortcuts)
            {
                AddItemIfNew(new SnapItem
                {
                    Category = "Shortcut",
                    DisplayPath = sc
                });
            }
            // Registry rows carry the key as the path, the value name in Value, and the value's
            // data and type.
            foreach (var re in _capture.LiveRegistry)
            {
                AddItemIfNew(new SnapItem
                {
                    Category = "Registry",
                    DisplayPath = re.Key,
                    Value = re.Value,
                    Data = re.Data,
                    DataType = re.Type
                });
            }
            // Service rows store the service name as the path, the display name in Value, the
            // start type in Data and the binary in DataType, with the status queried at this
            // moment.
            foreach (var sv in _capture.LiveServices)
            {
                AddItemIfNew(new SnapItem
                {
                    Category = "Service",
                    DisplayPath = sv.Name,
                    Value = sv.DisplayName,
                    Data = sv.StartType,
                    DataType = sv.Binary,
                    ServiceStatus = GetServiceStatus(sv.Name)
                });
            }
            foreach (var ce in _capture.LiveCerts)
            {
                AddItemIfNew(new SnapItem
                {
                    Category = "Certificate",
                    DisplayPath = ce
                });
            }
            if (MergeNewDrivers())
                added = true;
            if (MergeNewOdbc())
                added = true;
            if (MergeNewTasks())
                added = true;
            if (MergeNewProcesses())
                added = true;
            if (MergeNewApps())
                added = true;
            MergeTempItems();
            MergeEventLog();
            if (RefreshDriverPayload(storeFiles: false))
                added = true;
            if (MergeNewEnvVars())
                added = true;
            if (MergeScriptEnvVars())
                added = true;
            if (MergeScriptFirewall())
                added = true;
            if (MergeServiceRegistry())
                added = true;

            // The summary and current tab are refreshed through the dispatcher after all of the
            // tick's merges.
            Dispatcher.Invoke(() =>
            {
                UpdateSummary();
                RefreshCurrentTab();
            });
        }

        /// <summary>
        /// Records the driver package folders present now as the baseline and clears the done set,
        /// so payload handling starts again for this run.
        /// </summary>
        private void SnapshotDriverBaseline()
        {
            _driverBaseline = EnumDriverPackageFolders();
            _driverPayloadDone.Clear();
        }

        /// <summary>
        /// Each value under a scope's data-source key is a DSN name, and its data is the driver. A
        /// scope whose key is missing or fails to open is skipped without affecting the others.
        /// </summary>
        private static List<(string Scope, string Name, string Driver, string RegistryPath)> EnumOdbcDataSources()
        {
            var result = new List<(string, string, string, string)>();
            foreach (var (scope, hive, view, path) in OdbcScopes)
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var dsn = baseKey.OpenSubKey(path);
                    if (dsn == null) continue;
                    foreach (var name in dsn.GetValueNames())
                    {
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        var drv = dsn.GetValue(name)?.ToString() ?? "";
                        // Any hive other than CurrentUser is labelled HKEY_LOCAL_MACHINE.
                        var hiveName = hive == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                        // Make the display path view-aware: a 32-bit view lives under WOW6432Node.
                        string dsView = view == RegistryView.Registry32
                            ? path.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\")
                            : path;
                        // The last segment of the path is replaced by the DSN name. For example,
                        // "SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources" read through the 32-bit HKLM
                        // view with DSN "Db" gives
                        // "HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\ODBC\ODBC.INI\Db".
                        result.Add((scope, name, drv, $@"{hiveName}\{dsView.Substring(0, dsView.LastIndexOf('\\'))}\{name}"));
                    }
                }
                catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Walks the task cache tree under HKLM in the 64-bit view, starting at the root with an
        /// empty prefix and depth 0.
        /// </summary>
        private static List<string> EnumScheduledTasks()
        {
            var results = new List<string>();
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                       RegistryView.Registry64);
                using var treeKey = baseKey.OpenSubKey(TaskCacheTree);
                // A missing tree key gives an empty list, and an error during the walk returns
                // whatever was collected before it.
                if (treeKey == null) return results;
                WalkTaskTree(treeKey, "", results, 0);
            }
            catch (Exception) { }
            return results;
        }
    }
}
