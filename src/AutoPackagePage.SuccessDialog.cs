/*
 * Shows a borderless completion dialog for an auto-package run with its start, finish and duration
 * times, the package path and the log path. After the user closes it, the same method starts the
 * follow-up chain on the UI thread. It fills in detection values while the source app is still
 * installed, may run the source uninstaller silently on a worker thread, and then hands control to
 * the after-create step, to the IntuneWin/Publish chain, or ends the flow. Static and instance
 * fields that carry one-shot requests are read into locals and then cleared, so each run takes
 * them once. TriggerAutoPackageComplete is the one resume point: it is called directly at the end,
 * or called later by the uninstall continuation when an uninstall was started. The helpers that
 * follow open Publish after the .intunewin is built, and hand the pending chain to the IntuneWin
 * page.
 */
using SwiftPack.Services;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    // Auto Package page: automates source download, extraction, pre-install detection, detection file
    // capture, Intune .intunewin creation, and Publish tab population in one flow.
    public partial class AutoPackagePage
    {
        /// <summary>Shows the final dual-choice success dialog after the full auto-package chain finishes.</summary>
        private void ShowSuccessDialog(string packageName, string folderPath, string logPath, DateTime startTime)
        {
            // Snapshot the global Show MessageBox setting before dialog opens (read-only, no disk write occurs).
            try
            {
                // Finds SourceDownloadPage by its full name through reflection across every loaded
                // assembly. An assembly whose types cannot be loaded gives an empty array instead
                // of throwing, so one such assembly does not end the search.
                var sdtSnapType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                    .FirstOrDefault(t => t.FullName == "SwiftPack.Views.SourceDownloadPage");
                // The setting is read as a public static property. A null value counts as true. If
                // the type or the property is not found, _localShowMessageBox keeps its current
                // value, and any exception is swallowed with the same result.
                var snapProp = sdtSnapType?.GetProperty("GlobalShowMessageBox",
                    BindingFlags.Public | BindingFlags.Static);
                if (snapProp != null)
                    _localShowMessageBox = (bool)(snapProp.GetValue(null) ?? true);
            }
            catch { }

            // The Path row and the Open Path button both use this folder. If folderPath is C:\Pkg
            // and the script sits at C:\Pkg\Toolkit\Invoke-AppDeployToolkit.ps1, the dialog shows
            // C:\Pkg\Toolkit.
            string nativeFolderPath = folderPath;
            try
            {
                // The search covers every subfolder and takes the first match. If the folder is
                // missing or access is denied, the exception is swallowed and folderPath stays as
                // given.
                var iw = Directory.GetFiles(folderPath, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
                if (iw != null) nativeFolderPath = Path.GetDirectoryName(iw)!;
            }
            catch { }

            // With WindowStyle None and AllowsTransparency there is no system caption, so the
            // custom title bar below supplies dragging and closing. Owner is this page's window,
            // which CenterOwner needs in order to center the dialog over it.
            var win = new Window
            {
                Title = "Auto Package - Complete",
                Width = 460,
                MaxWidth = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                ShowInTaskbar = false,
            };

            // Theme brushes are looked up in application resources, with fixed fallbacks, so the
            // dialog still draws if the theme lacks a key.
            var winBgBrush = System.Windows.Application.Current.TryFindResource("WindowBgBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
            var winBorderBrush = System.Windows.Application.Current.TryFindResource("BorderMainBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray;
            // The window itself is transparent, so this rounded border paints the whole visible
            // background, and its corner radius and drop shadow show at the edges.
            var winBorder = new System.Windows.Controls.Border
            {
                Background = winBgBrush,
                BorderBrush = winBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18,
                    Color = System.Windows.Media.Colors.Black,
                },
            };
            win.Content = winBorder;
            var winGrid = new Grid();
            // Row 0 holds the title bar and row 1 holds the body. Both rows are Auto, so with
            // SizeToContent.Height the window grows to fit its content, up to the fixed 460 width.
            winGrid.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
            winGrid.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto }); // body auto-sizes
            winBorder.Child = winGrid;

            // Title bar
            var titleGrad = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(83, 86, 99));
            // Only the top corners are rounded, matching the outer border's radius of 10. A
            // one-pixel bottom line separates the title from the body.
            var titleBorder = new System.Windows.Controls.Border
            {
                Background = titleGrad,
                BorderBrush = winBorderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(16, 6, 12, 6),
            };
            // Without a system caption, this handler is the only way to move the dialog. DragMove
            // is valid here because it runs while the left button is down.
            titleBorder.MouseLeftButtonDown += (_, __) =>
            {
                if (win != null)
                    win.DragMove();
            };
            Grid.SetRow(titleBorder, 0);
            var titleGrid = new Grid();
            // Icon and close button size to content, and the star column between them pushes the
            // close button to the right edge.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleIcon = new System.Windows.Controls.TextBlock
            {
                Text = "⚡", FontSize = 14, Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
            };
            var titleText = new System.Windows.Controls.TextBlock
            {
                Text = "Auto Package - Complete", FontSize = 13,
                FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // An alpha of 204 out of 255 draws the cross at about 80% white, so it looks dimmer
            // than the title text.
            var titleClose = new System.Windows.Controls.Button
            {
                Content = "✕", FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(204, 255, 255, 255)),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 2, 6, 2),
            };
            // Closing here behaves like every other close path: ShowDialog returns and the
            // follow-up chain below runs the same way.
            titleClose.Click += (_, __) =>
            {
                if (win != null)
                    win.Close();
            };
            Grid.SetColumn(titleIcon, 0);
            Grid.SetColumn(titleText, 1);
            Grid.SetColumn(titleClose, 2);
            titleGrid.Children.Add(titleIcon);
            titleGrid.Children.Add(titleText);
            titleGrid.Children.Add(titleClose);
            titleBorder.Child = titleGrid;
            winGrid.Children.Add(titleBorder);

            // Outer body grid with 5 rows
            var bodyOuter = new Grid { Margin = new Thickness(8) };
            // The five Auto rows give the body grid a frame; body spans all of them and is the
            // only child placed in bodyOuter.
            for (int _r = 0; _r < 5; _r++) bodyOuter.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(bodyOuter, 1);
            winGrid.Children.Add(bodyOuter);
            var body = new Grid { Margin = new Thickness(0) };
            // Labels get a fixed 62-unit column so the Time, Path and Log cards line up; the cards
            // take the remaining width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62.0) }); // fixed label width
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 0);
            Grid.SetRowSpan(body, 5);
            // Finish time is taken while the dialog is built, so the duration runs from startTime
            // to the moment the dialog appears, not to when it is closed.
            var startTime0 = DateTime.Now;
            var duration0 = startTime0 - startTime;
            // A span of one minute or more shows whole minutes and seconds, so 125.4s becomes "2m
            // 5s". From one second up it shows whole seconds, so 42.9s becomes "42s". Below that
            // it shows milliseconds, so 0.35s becomes "350ms".
            var elapsedStr0 = duration0.TotalMinutes >= 1
                ? $"{(int)duration0.TotalMinutes}m {duration0.Seconds}s"
                : duration0.TotalSeconds >= 1
                    ? $"{(int)duration0.TotalSeconds}s"
                    : $"{(int)duration0.TotalMilliseconds}ms";
            var inputBg = System.Windows.Application.Current.TryFindResource("InputBgBrush") as System.Windows.Media.Brush
                          ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240,241,248));
            var borderMain = System.Windows.Application.Current.TryFindResource("BorderMainBrush") as System.Windows.Media.Brush
                             ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(221,223,234));
            var textSecondary = System.Windows.Application.Current.TryFindResource("TextSecondaryBrush") as System.Windows.Media.Brush
                                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85,92,122));
            var textPrimary = System.Windows.Application.Current.TryFindResource("TextPrimaryBrush") as System.Windows.Media.Brush
                              ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26,29,46));

            // Row 0: Time cell (grey box).
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var timeCard = new System.Windows.Controls.Border
            {
                Background = inputBg, BorderBrush = borderMain, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
            };
            // Both times use HH:mm:ss with no date. Consolas gives the digits a fixed width.
            timeCard.Child = new System.Windows.Controls.TextBlock
            {
                Text = $"Started: {startTime:HH:mm:ss}  Finished: {startTime0:HH:mm:ss}  Duration: {elapsedStr0}",
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = textPrimary, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            };
            var timeLabel = new System.Windows.Controls.TextBlock
            {
                Text = "Time", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0),
            };
            Grid.SetRow(timeLabel, 0);
            Grid.SetColumn(timeLabel, 0);
            Grid.SetRow(timeCard, 0);
            Grid.SetColumn(timeCard, 1);
            body.Children.Add(timeLabel);
            body.Children.Add(timeCard);
            // Row 1 is an 8-unit gap, so the label/card pairs start at row 2.
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8.0) }); // gap before path rows

            // Label/value pairs are placed by the loop below. Their order sets their rows.
            var infoRows = new[] {
                ("Path",      nativeFolderPath),
                ("Log",       logPath),
            };
            // Each pair adds one Auto row, plus an 8-unit gap row unless it is the last pair. With
            // two pairs the rows are 2 (Path), 3 (gap) and 4 (Log), which r = 2 + _i * 2 matches
            // because every pair except the last adds exactly two rows.
            for (int _i = 0; _i < infoRows.Length; _i++)
            {
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (_i < infoRows.Length - 1) body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8.0) });
                int r = 2 + _i * 2; // rows 2, 4 for label/card pairs
                var lbl = new System.Windows.Controls.TextBlock
                {
                    Text = infoRows[_i].Item1, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0),
                };
                var cardBorder = new System.Windows.Controls.Border
                {
                    Background = inputBg, BorderBrush = borderMain, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
                };
                // Wrapping keeps long paths inside the fixed width instead of clipping them.
                cardBorder.Child = new System.Windows.Controls.TextBlock
                {
                    Text = infoRows[_i].Item2, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = textPrimary, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                };
                Grid.SetRow(lbl, r);
                Grid.SetColumn(lbl, 0);
                Grid.SetRow(cardBorder, r);
                Grid.SetColumn(cardBorder, 1);
                body.Children.Add(lbl);
                body.Children.Add(cardBorder);
            }

            // Gap row between path cells and action buttons
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8.0) });
            // The gap row and the Auto row for the action buttons are added after the path rows,
            // so these rows come last in the body grid.
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Action buttons row
            var buttonStyle = System.Windows.Application.Current.TryFindResource("SecondaryButtonStyle") as Style;
            // One row of three equal columns gives the three buttons the same width.
            var panel = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 3 };
            var openPathBtn = new System.Windows.Controls.Button
            {
                Content = "📁 Open Path", Style = buttonStyle,
                FontSize = 11, FontWeight = FontWeights.SemiBold, Height = 28,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(0, 0, 4, 0),
            };
            ApApplyPrimaryLook(openPathBtn);
            // Shell execution is needed to open a folder path, which is not an executable. If the
            // folder is missing, the exception is swallowed and the dialog stays open.
            openPathBtn.Click += (_, __) =>
            {
                try { Process.Start(new ProcessStartInfo { FileName = nativeFolderPath, UseShellExecute = true }); }
                catch { }
            };

            var openLogBtn = new System.Windows.Controls.Button
            {
                Content = "📄 Open Log", Style = buttonStyle,
                FontSize = 11, FontWeight = FontWeights.SemiBold, Height = 28,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(4, 0, 4, 0),
            };
            // The log opens in whatever program is associated with its extension. An empty or
            // missing path fails silently.
            openLogBtn.Click += (_, __) =>
            {
                try { Process.Start(new ProcessStartInfo { FileName = logPath, UseShellExecute = true }); }
                catch { }
            };

            // IsDefault makes Enter press Close.
            var closeBtn = new System.Windows.Controls.Button
            {
                Content = "✕ Close", Style = buttonStyle,
                FontSize = 11, FontWeight = FontWeights.SemiBold, Height = 28,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(4, 0, 0, 0),
                IsDefault = true,
            };
            closeBtn.Click += (_, __) => { if (win != null) win.Close(); };

            panel.Children.Add(openPathBtn);
            panel.Children.Add(openLogBtn);
            panel.Children.Add(closeBtn);
            Grid.SetRow(panel, 7);
            Grid.SetColumn(panel, 1);
            body.Children.Add(panel);

            var decisionIcon = ApDecisionIcon();
            Grid.SetRow(decisionIcon, 7);
            Grid.SetColumn(decisionIcon, 0);
            body.Children.Add(decisionIcon);

            bodyOuter.Children.Add(body);

            // While the success window is open, keep batch progress popups from stacking on top of it.
            if (!_localShowMessageBox)
            {
                // Only when the global message box setting is off: as soon as the dialog has
                // loaded, the app is told to silence batch progress popups so they do not stack
                // over this modal window.
                win!.Loaded += (_, __) =>
                {
                    if (System.Windows.Application.Current is App appLd)
                        appLd.SetPackageBatchProgressSilencedForModalUi(true);
                };
            }

            // ShowDialog blocks until the window closes. All code below runs only after that, on
            // the UI thread, whichever button closed the dialog.
            win.ShowDialog();

            // The trigger flags and captured publish values are copied into locals that the
            // closures below capture. The flags are then reset so a later call does not trigger
            // the same tabs again.
            LastCreatedPackageFolder = _packageRootPath;
            var doIntunewinTab = _triggerIntunewinTab;
            var doPublishTab = _triggerPublishTab;
            var pkgFolder = _packageRootPath;
            var capName = _publishCapAppName;
            var capPub = _publishCapPublisher;
            var capVer = _publishCapVersion;
            var capDesc = _publishCapDesc;
            _triggerIntunewinTab = false;
            _triggerPublishTab = false;
            // Both flags are captured by the local functions and lambdas. The uninstall
            // continuation sets uninstallFailed, and TriggerAutoPackageComplete reads it.
            // silentUninstallStarted decides who calls TriggerAutoPackageComplete.
            var uninstallFailed = false;
            var silentUninstallStarted = false;

            Action? afterCreate = null;
            Action? intunewinThenPublish = null;

            // Capture Detection info and launch silent uninstall via the original source app uninstaller.
            var srcUninCmd = _staticDeferredUninstallSourceCmd;
            // Each deferred-uninstall field is static. It is read into a local and then reset to
            // empty or false, so its request is taken by one run only.
            _staticDeferredUninstallSourceCmd = "";
            var srcUninLazy = _staticDeferredUninstallSourceLazy;
            var srcUninLazyArgs = _staticDeferredUninstallSourceLazyArgs;
            _staticDeferredUninstallSourceLazy = false;
            _staticDeferredUninstallSourceLazyArgs = "";
            // Runs when an explicit uninstall command is present or a lazy one was requested. With
            // neither, no detection prefill or uninstall happens here.
            if (!string.IsNullOrWhiteSpace(srcUninCmd) || srcUninLazy)
            {
                // Detection is captured before the uninstall, so file, registry and MSI values are
                // read while the source app is still installed. This only happens when a follow-up
                // tab is requested and the package folder exists.
                if ((doPublishTab || doIntunewinTab) && !string.IsNullOrWhiteSpace(_packageRootPath) && Directory.Exists(_packageRootPath))
                {
                    try
                    {
                        WriteLine("Auto-prefill Detection (Publish) - capturing File/Registry/MSI before source uninstall…");
                        NavigateToPublishTab(_packageRootPath, capName, capPub, capVer, capDesc, prefillOnly: true);

                        // AutoDetection: capture detection info log
                        var autoDet = _staticSelectedApp;
                        // Writes the selected app's detection values to the log. The MSI lines
                        // appear only when a product code is set.
                        if (autoDet != null)
                        {
                            WriteLine("--- Auto-prefill Detection ---");
                            if (!string.IsNullOrWhiteSpace(autoDet.DetectionMsiProductCode))
                            {
                                WriteLine("  Detection.MSI.ProductCode : " + autoDet.DetectionMsiProductCode);
                                WriteLine("  Detection.MSI.Value       : " + autoDet.DetectionMsiValue);
                            }
                            WriteLine("  Detection.File.FolderPath : " + autoDet.DetectionFileFolderPath);
                            WriteLine("  Detection.File.Name       : " + autoDet.DetectionFileFileName);
                            WriteLine("  Detection.File.Value      : " + autoDet.DetectionFileValue);
                            WriteLine("  Detection.Reg.KeyPath     : " + autoDet.DetectionRegKeyPath);
                            WriteLine("  Detection.Reg.ValueName   : " + autoDet.DetectionRegValueName);
                            WriteLine("  Detection.Reg.Value       : " + autoDet.DetectionRegistryValue);
                            WriteLine("--- End Auto-prefill Detection ---");
                        }

                        CaptureUninstallRegistryForDocument();
                    }
                    catch (Exception detFillEx)
                    {
                        // A failed prefill is only logged; the uninstall below still runs.
                        WriteLine("Auto-prefill Detection failed: " + detFillEx.Message);
                    }
                }

                var uninCmd = srcUninCmd;
                // Lazy resolution builds the command now. The exe comes from the text box, or else
                // from a lookup of the installed app by name.
                if (string.IsNullOrWhiteSpace(uninCmd) && srcUninLazy)
                {
                    // Lazy: resolve uninstall command after Create Package.
                    var srcExe = ExeTxtUninstallSource?.Text.Trim() ?? "";
                    var srcArgs = ExeTxtUninstallArgs?.Text.Trim() ?? "";
                    // Arguments typed in the box win over the arguments stored with the lazy
                    // request.
                    var lazyArgs = !string.IsNullOrWhiteSpace(srcArgs) ? srcArgs : srcUninLazyArgs;
                    if (string.IsNullOrWhiteSpace(srcExe))
                    {
                        // The app name comes from the text box first, then from the selected app's
                        // SourceAppName.
                        var appName = ExeTxtAppName?.Text.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(appName))
                            appName = _staticSelectedApp?.SourceAppName ?? "";
                        try
                        {
                            var inst = LookupInstalledByExe("", appName);
                            // QuietUninstallString is preferred. UninstallString is used only when
                            // the quiet form is empty, and a null lookup result gives an empty
                            // string.
                            var resolved = string.IsNullOrWhiteSpace(inst?.QuietUninstallString)
                                ? (inst?.UninstallString ?? "")
                                : inst!.QuietUninstallString!;
                            if (!string.IsNullOrWhiteSpace(resolved))
                            {
                                if (resolved.StartsWith("\""))
                                {
                                    var second = resolved.IndexOf('"', 1);
                                    if (second > 1)
                                    {
                                        srcExe = resolved.Substring(1, second - 1).Trim();
                                        var rest = resolved.Substring(second + 1).Trim();
                                        if (string.IsNullOrWhiteSpace(lazyArgs))
                                            lazyArgs = rest;
                                    }
                                }
                                else
                                {
                                    // An unquoted path may hold spaces (C:\Program Files\...), so
                                    // it is cut after ".exe"; without one, at the first space.
                                    var exeEnd = resolved.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                                    var first = exeEnd > 0
                                        ? new[] { resolved.Substring(0, exeEnd + 4), resolved.Substring(exeEnd + 4).Trim() }
                                        : resolved.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                                    srcExe = first.Length > 0 ? first[0] : "";
                                    if (string.IsNullOrWhiteSpace(lazyArgs) && first.Length > 1)
                                        lazyArgs = first[1];
                                }
                            }
                        }
                        catch
                        {
                            // best effort
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(srcExe))
                        uninCmd = string.IsNullOrWhiteSpace(lazyArgs)
                            ? $"\"{srcExe}\""
                            : $"\"{srcExe}\" {lazyArgs}";
                }

                // The command is split back into an exe and its arguments. A quoted command is cut
                // at its closing quote; an unquoted one is cut at its first space.
                if (!string.IsNullOrWhiteSpace(uninCmd))
                {
                    // Fire uninstall silently AFTER package creation+copy.
                    var srcExe = uninCmd;
                    var srcArgs = "";
                    if (uninCmd.StartsWith("\""))
                    {
                        // If there is no closing quote, the whole command, leading quote included,
                        // stays as srcExe and the arguments stay empty.
                        var closeQuote = uninCmd.IndexOf('"', 1);
                        if (closeQuote > 0)
                        {
                            srcExe = uninCmd.Substring(1, closeQuote - 1);
                            srcArgs = uninCmd.Substring(closeQuote + 1).Trim();
                        }
                    }
                    else
                    {
                        var space = uninCmd.IndexOf(' ');
                        if (space > 0)
                        {
                            srcExe = uninCmd.Substring(0, space);
                            srcArgs = uninCmd.Substring(space + 1).Trim();
                        }
                    }
                    // The package folder is copied to a local before the background task starts,
                    // so the task uses this run's folder.
                    var capturedPkgFolder = _packageRootPath; // capture before any reset
                    WriteLine($"Uninstall source silently - running AFTER Create Package.");
                    WriteLine($"  Executable : {srcExe}");
                    WriteLine($"  Arguments  : {srcArgs}");
                    var capturedSrcExe = srcExe;
                    var capturedSrcArgs = srcArgs;
                    var capturedSrcPkg = capturedPkgFolder;
                    // Setting this keeps the direct TriggerAutoPackageComplete call at the end
                    // from running. The continuation below resumes the chain once the uninstall
                    // exits.
                    silentUninstallStarted = true;
                    // BeginSilentPhase here is paired with EndSilentPhase in the continuation.
                    // Errors from either call are ignored.
                    try { ForwardSilentPhaseToDownload("BeginSilentPhase", "uninstall"); } catch { }
                    var uninSrcStart = DateTime.Now;
                    // The uninstaller runs on a thread-pool thread so the UI stays responsive.
                    // ContinueWith returns to the dispatcher through Dispatcher.Invoke for
                    // logging, status and resuming the chain.
                    _ = Task.Run(() =>
                    {
                        return ExeToMsiConvertPage.RunAppUninstallerSilently(
                            capturedSrcExe,
                            capturedSrcArgs,
                            capturedSrcPkg);
                    }).ContinueWith(t =>
                    {
                        var exit = t.Result;
                        Dispatcher.Invoke(() =>
                        {
                            // Any non-zero exit code marks the uninstall as failed, which makes
                            // TriggerAutoPackageComplete stop the chain.
                            if (exit != 0) uninstallFailed = true;
                            var elapsed = (DateTime.Now - uninSrcStart).TotalSeconds;
                            WriteLine($"  Uninstall exit code: {exit}");
                            WriteLine($"  Result : {(exit == 0 ? "COMPLETED SUCCESSFULLY" : $"ERROR - exit code {exit}")}");
                            WriteLine($"  Elapsed: {elapsed:F1}s");
                            WriteLine("--------------------------------------------------------------");
                            // Log next steps now that uninstall is confirmed.
                            if (doIntunewinTab)
                            {
                                WriteLine("Next: Intune Win Package creation will begin automatically...");
                                WriteLine("Source PS1 script add-steps can run after .intunewin is created.");
                                WriteLine("--------------------------------------------------------------");
                            }
                            else if (doPublishTab)
                            {
                                WriteLine("Next: Publish deploy add-steps will run when the Publish tab opens.");
                                WriteLine("--------------------------------------------------------------");
                            }
                            try { ForwardSilentPhaseToDownload("EndSilentPhase", null); } catch { }
                            // The step status is recorded before the chain resumes, so it shows Ok
                            // or Failed by the time the next step or the abort runs.
                            AutoFlowStatus.Set(AutoFlowStatus.UninstallSource, exit == 0 ? AutoFlowStatus.State.Ok : AutoFlowStatus.State.Failed);
                            // The chain waited for the uninstall; it goes on (or stops) now.
                            TriggerAutoPackageComplete();
                        });
                    });
                }
            }

            Action? publishAction = null;
            if (doPublishTab)
            {
                publishAction = () =>
                {
                    // Apply the deferred uninstall only when the user actually runs the Publish step.
                    var pendingUninAction = _pendingAfterPublishUninstallExecute;
                    if (pendingUninAction == null)
                        return;
                    var uninApp = _staticSelectedApp;
                    var uninAutoPage = _autoIntunewinPage;
                    var uninFolder = pkgFolder;
                    _pendingAfterPublishUninstallExecute = null; // Immediately unhook (stay idempotent).

                    // Tells the create-package step not to call IwAutoFillFromPublish a second time.
                    AutoFlowUninstallOwnsPublishNavigation = true;

                    // If no navigation context is set yet, start the IntuneWin fill before the uninstall.
                    var hasIwTabId0 = PublishCreateNavCleanupContext.GetTabAndPackageFolder(out var iwTabId0, out var iwPkgFolder0);
                    if (!hasIwTabId0 &&
                        uninAutoPage != null &&
                        uninApp?.PublishOpenedFromAutoPackage == true &&
                        DateTime.Now <= (uninApp.PublishAutoSequenceExpiresAt ?? DateTime.Now))
                    {
                        var leadingFolder = uninFolder;
                        if (string.IsNullOrWhiteSpace(leadingFolder) || !Directory.Exists(leadingFolder))
                            leadingFolder = uninApp.PublishPackageRootPath ?? "";
                        var leadingDisplayHint = uninApp.PublishPackageDisplayHintPath ?? uninApp.PackagingSetupPath;
                        if (!string.IsNullOrWhiteSpace(leadingFolder) && Directory.Exists(leadingFolder))
                        {
                            _ = Dispatcher.InvokeAsync(() =>
                            {
                                uninAutoPage.IwAutoFillFromPublish(
                                    leadingFolder,
                                    "Publish",
                                    "PkgWorkFolder",
                                    packageDisplayHintPath: leadingDisplayHint);
                            }, DispatcherPriority.Normal);
                        }
                    }

                    // Show the app-working state with a wait cursor while the uninstall runs.
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        AppWorkingUiHelper.BeginTrackedAppWork();
                        try
                        {
                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            while (sw.Elapsed < TimeSpan.FromMilliseconds(250))
                            {
                                Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                                System.Threading.Thread.Sleep(10);
                            }
                            pendingUninAction();
                        }
                        finally
                        {
                            AppWorkingUiHelper.EndTrackedAppWork();
                        }
                    }, DispatcherPriority.Normal);
                };
            }

            // True only when Publish is requested and a deferred uninstall is still pending. It
            // checks the after-publish action and the static source command or lazy flag as they
            // stand now, after the reads above cleared the static fields.
            _publishActionHasDeferredUninstall = doPublishTab &&
                                                  (_pendingAfterPublishUninstallExecute != null ||
                                                   !string.IsNullOrWhiteSpace(_staticDeferredUninstallSourceCmd) ||
                                                   _staticDeferredUninstallSourceLazy);

            // Wire the Intunewin tab callback (if requested)
            intunewinThenPublish = null;
            // The chain is built when either tab is requested. Publish is reached only after the
            // .intunewin has been created first.
            if (doIntunewinTab || doPublishTab)
            {
                intunewinThenPublish = () =>
                {
                    // The timer uses two stages. The first 500 ms tick swaps in the real handler
                    // and restarts the timer, so the work starts after about two intervals, once
                    // the UI has settled. The real handler stops the timer first, so it runs once.
                    DispatcherTimer? iwTimer = null;
                    iwTimer = new DispatcherTimer(DispatcherPriority.Normal)
                    {
                        Interval = TimeSpan.FromMilliseconds(500),
                    };

                    EventHandler? firstTick = null;
                    firstTick = (_, __) =>
                    {
                        iwTimer!.Stop();
                        iwTimer.Tick -= firstTick;
                        iwTimer.Tick += (___, ____) =>
                        {
                            iwTimer!.Stop();
                            // capName is trimmed, and a null value becomes an empty string.
                            var iwPackageName = TrimNullOrWhitespace(capName);
                            EnsureIntunewinPageLoaded();
                            var autoPage = _autoIntunewinPage;
                            var staticSelectedApp = _staticSelectedApp;
                            if (autoPage != null)
                            {
                                // What follows the .intunewin: Publish when asked, else the flow
                                // ends with it.
                                _intunewinIsTerminus = !doPublishTab;
                                autoPage.SetPendingAfterChain(doPublishTab
                                    ? () => OpenPublishAfterIntunewin(pkgFolder, capName, capPub, capVer, capDesc)
                                    : null);
                                autoPage.IwAutoFillFromPublish(pkgFolder, iwPackageName, capPub, capVer, capDesc, startPackageCreationImmediately: true);

                                if (doPublishTab)
                                {
                                    // If no publish navigation context exists yet, a fallback fill
                                    // is queued. It runs only when the selected app was opened
                                    // from auto-package, its sequence has not expired (a null
                                    // expiry counts as now), and its setup path is set.
                                    var hasIwTabId = PublishCreateNavCleanupContext.GetTabAndPackageFolder(out var iwTabId, out var iwPkgFolder);
                                    if (!hasIwTabId)
                                    {
                                        if (staticSelectedApp != null &&
                                            staticSelectedApp.PublishOpenedFromAutoPackage &&
                                            DateTime.Now <= (staticSelectedApp.PublishAutoSequenceExpiresAt ?? DateTime.Now) &&
                                            !string.IsNullOrWhiteSpace(staticSelectedApp.PackagingSetupPath))
                                        {
                                            var resolvedFolder = pkgFolder;
                                            // If the captured folder is empty or missing, the
                                            // selected app's PublishPackageRootPath is used. If
                                            // that is also missing, no fallback fill is queued.
                                            if (string.IsNullOrWhiteSpace(resolvedFolder) || !Directory.Exists(resolvedFolder))
                                                resolvedFolder = staticSelectedApp.PublishPackageRootPath ?? "";
                                            if (!string.IsNullOrWhiteSpace(resolvedFolder) && Directory.Exists(resolvedFolder))
                                            {
                                                var fallbackPackageName = TrimNullOrWhitespace(capName);
                                                var fallbackPublisher = TrimNullOrWhitespace(capPub);
                                                var fallbackVersion = TrimNullOrWhitespace(capVer);
                                                var fallbackDescription = TrimNullOrWhitespace(capDesc);
                                                Dispatcher.InvokeAsync(() =>
                                                {
                                                    autoPage.IwAutoFillFromPublish(
                                                        resolvedFolder,
                                                        fallbackPackageName,
                                                        fallbackPublisher,
                                                        fallbackVersion,
                                                        fallbackDescription,
                                                        startPackageCreationImmediately: true);
                                                }, DispatcherPriority.Normal);
                                            }
                                        }
                                    }
                                    // When Publish follows, the handler returns here, leaving the
                                    // working state and cursor as they are. Only the
                                    // IntuneWin-only path ends them below.
                                    return;
                                }

                                AppWorkingUiHelper.EndTrackedAppWork();
                                AppWorkingUiHelper.RestoreNormalCursor(Window.GetWindow(autoPage));
                            }
                        };
                        iwTimer.Start();
                    };
                    iwTimer.Tick += firstTick;
                    iwTimer.Start();
                };
            }
            // Taken (and cleared) by the after-create step, which runs it after the Execute
            // passes; without one, TriggerAutoPackageComplete runs it itself.
            _pendingAfterExecuteChain = intunewinThenPublish;
            // The one-shot after-create callback is moved into a local and the field is cleared,
            // so it runs at most once per run.
            afterCreate = _onAfterCreateComplete;

            _onAfterCreateComplete = null;

            // If no uninstall was started, execute immediately.
            if (!silentUninstallStarted)
            {
                // When an uninstall was started, its continuation calls this once the uninstaller
                // exits.
                TriggerAutoPackageComplete();
            }

            // Lines of the completion chain go to the run's log file.
            void WriteLine(string message)
            {
                // Each line gets an HH:mm:ss prefix and is appended to the log. An empty logPath
                // or any I/O error skips the line, so logging never breaks the chain.
                try
                {
                    if (!string.IsNullOrWhiteSpace(logPath))
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
                }
                catch { }
            }

            // Runs the one follow-up of Create: the after-create step (Execute, which then takes
            // the queued IntuneWin/Publish chain), else IntuneWin/Publish, else the flow is
            // complete. A failed source uninstall stops the chain.
            void TriggerAutoPackageComplete()
            {
                // A failed source uninstall stops everything, including the after-create step and
                // the IntuneWin/Publish chain.
                if (uninstallFailed)
                {
                    WriteLine("Chain aborted: source uninstall failed - skipping Install package and all subsequent steps.");
                    AbortAutoFlow();
                    return;
                }
                if (afterCreate != null)
                {
                    // The callback is queued, not called, so it runs after the current dispatcher
                    // work finishes. The queued chain stays in _pendingAfterExecuteChain for that
                    // step to take.
                    Dispatcher.BeginInvoke(afterCreate, DispatcherPriority.Normal);
                    return;
                }
                // The queued copy is cleared because the chain runs directly here. Without
                // afterCreate or a chain, the flow is reported complete.
                _pendingAfterExecuteChain = null;
                if (intunewinThenPublish != null)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, intunewinThenPublish);
                    return;
                }
                RaiseAutoFlowComplete();
            }
        }

        // Set while the Publish step's deferred uninstall drives the IntuneWin fill, so Create
        // does not start a second one.
        private bool AutoFlowUninstallOwnsPublishNavigation { get; set; }

        /// <summary>
        /// A null value becomes empty, so null gives "" and "  App " gives "App".
        /// </summary>
        private static string TrimNullOrWhitespace(string? value) => (value ?? "").Trim();

        // Opens Publish once the .intunewin exists. With Publish to Intune staged, publishing is
        // the flow's last step: it starts when the page has settled, with the new .intunewin.
        private void OpenPublishAfterIntunewin(string pkgFolder, string capName, string capPub, string capVer, string capDesc)
        {
            // Publish is cleared after it is read, so a later call does not publish again. The
            // save flag only picks the delay below.
            bool triggerPublish = _autoTriggerPublish, triggerSave = _autoTriggerSave;
            _autoTriggerPublish = false;
            _publishToIntuneIsTerminus = triggerPublish;
            NavigateToPublishTab(pkgFolder, capName, capPub, capVer, capDesc);
            var pg = _autoPublishPage;
            // Without a staged publish, or without a Publish page, the method only navigates.
            if (!triggerPublish || pg == null) return;
            // The .intunewin path is read now, before the delay, so the publish uses the file from
            // this run.
            string iwPath = _lastCreatedIntunewinPath;
            // Waits 1500 ms when a save is also staged, otherwise 800 ms. Then, on the UI thread,
            // it sets the .intunewin path only if the page has none, and presses Publish.
            Task.Delay(triggerSave ? 1500 : 800).ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                if (!string.IsNullOrWhiteSpace(iwPath) && string.IsNullOrWhiteSpace(pg.IntunewinFilePath))
                    pg.SetIntunewinFilePath(iwPath);
                pg.TriggerPublishButton();
            }));
        }

        // ─── Auto-fill IntuneWin tab from an uploaded script file ─────────────
        /// <summary>
        /// Makes sure the IntuneWin page is loaded and pre-fills it from <paramref name="scriptPath"/>.
        /// </summary>
        public void IwAutoFillFromScript(string scriptPath)
        {
            // The page is loaded first. If it is still null afterwards, the null-conditional call
            // skips the fill.
            EnsureIntunewinPageLoaded();
            _autoIntunewinPage?.IwAutoFillFromScript(scriptPath);
        }

        /// <summary>
        /// Opens the IntuneWin tab for the package folder, handing over any pending after-execute chain.
        /// </summary>
        private void NavigateToIntunewinTabAndCreate(string packageFolder)
        {
            EnsureIntunewinPageLoaded();
            // The IntuneWin step ends the flow only when no chain is queued. The queued chain is
            // handed to the IntuneWin page and cleared here, so only that page runs it.
            _intunewinIsTerminus = _pendingAfterExecuteChain == null;
            _autoIntunewinPage?.SetPendingAfterChain(_pendingAfterExecuteChain);
            _pendingAfterExecuteChain = null;
            _autoIntunewinPage?.NavigateToIntunewinTabAndCreate(packageFolder);
        }
    }
}
