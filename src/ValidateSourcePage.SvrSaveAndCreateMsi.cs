using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SwiftPack.Views;

/// <summary>
/// Validate Source. Saves the captured items to an .svr snapshot and
/// packages them into an MSI.
/// </summary>
public partial class ValidateSourcePage : Page
{
    // ── Tab navigation (mirrors EditPage's pattern) ───────────────────────

    private void NavigateTab(int dir)
    {
        var visible = AllTabButtons()
            .Where(b => b is not null &&
                        b.Visibility == Visibility.Visible &&
                        b.IsEnabled)
            .ToList();
        if (visible.Count == 0) return;

        int idx = visible.FindIndex(b =>
            string.Equals(b.Tag?.ToString(), _currentTab,
                          StringComparison.OrdinalIgnoreCase));

        // Clamped at the ends, so Left on the first tab or Right on the last stays put. When the
        // current tab isn't among the enabled visible ones, idx is -1 and Right picks the first
        // tab.
        int next = Math.Clamp(idx + dir, 0, visible.Count - 1);
        // Already at the edge: returning avoids re-clicking the current tab.
        if (next == idx && idx >= 0) return;

        // Invoke the Click handler directly, then move focus to the tab.
        var target = visible[next];
        Tab_Click(target, new RoutedEventArgs());
        target.Focus();
    }

    /// <summary>
    /// True if keyboard focus is inside a list/tree/grid/text-input whose
    /// native behaviors own the arrow keys.
    /// </summary>
    private static bool IsInsideItemsBrowser(DependencyObject? d)
    {
        while (d != null)
        {
            // Focus inside any of these keeps its arrow keys, so page-level tab and summary
            // navigation does not take them.
            if (d is System.Windows.Controls.ListBox or System.Windows.Controls.TreeView
                or System.Windows.Controls.DataGrid or System.Windows.Controls.ComboBox
                or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.PasswordBox
                or System.Windows.Controls.Slider)
                return true;

            // Visuals walk the visual tree; everything else the logical tree.
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : System.Windows.LogicalTreeHelper.GetParent(d);
        }
        return false;
    }


    private void OnValidateKeyNav(object sender, KeyEventArgs e)
    {
        bool vertical   = e.Key == Key.Up   || e.Key == Key.Down;
        bool horizontal = e.Key == Key.Left || e.Key == Key.Right;
        if (!vertical && !horizontal) return;

        // Native-control ownership (lists, tabs, grids, text inputs keep
        // arrows for themselves) — see IsInsideItemsBrowser.
        if (Keyboard.FocusedElement is DependencyObject focus && IsInsideItemsBrowser(focus)) return;

        // Vertical arrows move between the summary items;
        // horizontal arrows move between the tab buttons.
        if (vertical)
            NavigateSummary(e.Key == Key.Down ? 1 : -1);
        else
            NavigateTab(e.Key == Key.Right ? 1 : -1);

        // Marked handled only after navigation, so arrows left to native controls are never
        // swallowed.
        e.Handled = true;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private void AddAppInfoRow(string label, string value)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        row.Margin = new Thickness(0, 4, 0, 2);
        var lab = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold,
                                  Margin = new Thickness(0, 0, 0, 1) };
        lab.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var val = new TextBlock { Text = value, FontSize = 11, FontWeight = FontWeights.SemiBold,
                                  TextWrapping = TextWrapping.Wrap };
        val.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        row.Children.Add(lab);
        row.Children.Add(val);
        SummaryPanel.Children.Add(row);
    }

    // ── Import a previously saved surgical .svr for editing ──────────────

    /// <summary>
    /// Load a previously saved .svr back into the working item set so it can
    /// be edited and then re-saved or turned into an MSI.
    /// </summary>
    private void BtnImport_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Import .svr",
            Filter = "QA Snapshot|*.svr|All files|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        LoadQasnapForEdit(dlg.FileName);
    }

    /// <summary>
    /// Mark the loaded capture as needing persistence, and enable the
    /// "Save Current SVR" button if there's a target file to save to.
    /// </summary>
    private void MarkQasnapDirty()
    {
        _qasnapDirty = true;
        // The Save button is enabled only when a target file exists; without one, the save path
        // goes through Create SVR instead.
        if (BtnSaveQasnap is not null && !string.IsNullOrEmpty(_lastSnapPath))
            BtnSaveQasnap.IsEnabled = true;
    }

    /// <summary>
    /// Output directory for .svr files: the configured QasnapPath (created
    /// if needed), else <c>C:\Temp\Validate Source</c>, else the Desktop.
    /// </summary>
    private string ResolveQasnapOutputDir()
    {
        string dir = "";
        try
        {
            // Environment variables in the configured path are expanded, so a value like
            // %USERPROFILE%\Snaps works; CreateDirectory succeeds if the folder already exists.
            string configured = Environment.ExpandEnvironmentVariables(_svCfg?.QasnapPath?.Trim() ?? "");
            if (!string.IsNullOrEmpty(configured))
            {
                Directory.CreateDirectory(configured);
                dir = configured;
            }
        }
        catch { /* fall through to the default folder */ }
        // Any failure to create the configured folder falls to the fixed folder, then the Desktop;
        // the result can still be empty, and callers check for that.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            try
            {
                Directory.CreateDirectory(@"C:\Temp\Validate Source");
                dir = @"C:\Temp\Validate Source";
            }
            catch { /* fall through to the Desktop */ }
        }
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            try { dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
            catch { }
        }
        return dir;
    }

    // ── Create SVR — writes a .svr snapshot file ─────────────────────────

    /// <summary>
    /// Save current capture as a .svr file.
    ///
    /// Naming: Company.Product.Version.svr, with the fields confirmed by the
    /// user before saving.
    /// </summary>
    private void BtnCreateQasnap_Click(object s, RoutedEventArgs e)
    {
        if (_allItems.Count == 0)
        {
            SvShowMessage("Create SVR",
                "Nothing to save yet. Capture a source or add items first.",
                "ℹ️"); return;
        }

        // Resolve App Name/Vendor/Version (from the loaded .svr/source if
        // available), then ask the user to confirm/override them before
        // they land in the .svr.
        string srcPath          = TxtSourceFile?.Text?.Trim() ?? "";
        var info = _packageAppInfo ?? ResolveAppInfo(srcPath);
        string appName          = info.Name;
        string appVendor        = info.Vendor;
        string appVersion       = info.Version;

        var confirmed = ShowMsiMetadataDialog(appName, appVendor, appVersion);
        // Cancel returns before any state changes, so an earlier confirmation and save target are
        // kept.
        if (confirmed is null)
            return;  // cancelled — leave _packageAppInfo/_lastSnapPath unchanged
        (appName, appVendor, appVersion) = confirmed.Value;
        // Stored before the save is attempted, so the confirmed values stick even if the folder
        // lookup or write below fails.
        _packageAppInfo = confirmed;     // sticky — used by BtnCreateMsi too
        UpdateSummary();

        string svrOutDir = ResolveQasnapOutputDir();
        if (string.IsNullOrEmpty(svrOutDir) || !Directory.Exists(svrOutDir))
        {
            SvShowMessage("Create SVR",
                "Could not determine where to save the .svr. Check your Validate Source (SVRPath) folder.",
                "⚠️");
            return;
        }

        // Filename convention: Company.Product.Version.svr
        string baseName = BuildStandardBaseName(appVendor, appName, appVersion);
        string svrPath  = Path.Combine(svrOutDir, baseName + ".svr");

        // An existing file with the standard name is never overwritten silently; null from the
        // prompt means cancel and nothing is written or deleted.
        if (File.Exists(svrPath))
        {
            string? resolved = ResolveSvrTarget(svrPath);
            if (resolved is null) return;
            svrPath = resolved;
        }

        try
        {
            // If the chosen target is a different file than the one we were
            // editing, remove the superseded file in favor of the new name.
            if (!string.IsNullOrEmpty(_lastSnapPath)
                && !string.Equals(_lastSnapPath, svrPath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(_lastSnapPath))
            {
                // A failed delete is ignored so the new save still goes ahead; the old file is
                // then left beside the new one.
                try { File.Delete(_lastSnapPath); } catch { }
            }

            using (AppBusy.Manual("Validate Source (Create SVR)"))
            {
                WriteQasnap(svrPath, true);
            }
            // The path and clean state are updated only after WriteQasnap returns, so a failed
            // write keeps the previous target and dirty flag.
            _lastSnapPath     = svrPath;
            _qasnapDirty      = false;
            if (BtnSaveQasnap is not null) BtnSaveQasnap.IsEnabled = true;
            SetFooterStatus("Saved: " + svrPath);
            SvShowMessage("Create SVR", "Saved:\n" + svrPath, "💾");
        }
        catch (Exception ex)
        {
            SvShowMessage("Create SVR", "Could not save the .svr:\n" + ex.Message, "⚠️");
        }
    }

    /// <summary>
    /// Re-save the currently loaded .svr in place (overwrite).
    /// If no .svr has been loaded or created yet, delegates to
    /// <see cref="BtnCreateQasnap_Click"/> to prompt for a new destination.
    /// </summary>
    private void BtnSaveQasnap_Click(object s, RoutedEventArgs e)
    {
        // With no target yet, Save acts as Create SVR, including the metadata confirmation.
        if (string.IsNullOrEmpty(_lastSnapPath))
        {
            // No loaded file to overwrite — fall through to the create prompt.
            BtnCreateQasnap_Click(s, e);
            return;
        }

        try
        {
            // Overwrites in place with no overwrite prompt; the file is already this page's own
            // target.
            WriteQasnap(_lastSnapPath, false);
            _qasnapDirty = false;
            SetFooterStatus("Saved: " + _lastSnapPath);
        }
        catch (Exception ex)
        {
            SvShowMessage("Save", "Could not save the .svr:\n" + ex.Message, "⚠️");
        }
    }



    /// <summary>Source Validation styled replacement for the native overwrite prompt — themed, icon, re-askable Browse, modal in this editor.</summary>
    private string? ResolveSvrTarget(string defaultPath)
    {
        string? chosen = null;
        var dlg = SvBuildDialog("Source Validation - Overwrite");
        var (_, cg, boxBg, boxBdr, lblFg, valFg, btnStyle) =
            SvBuildDialogShell(dlg, "Source Validation - Overwrite", "⚠️");

        int row = 0;
        SvAddRow(cg, row++, "Overwrite", $"A file already exists:\n{defaultPath}\n\nOverwrite it, choose a new name with Browse, or cancel?", lblFg, boxBg, boxBdr, valFg);
        SvAddSpacer(cg, row++);

        cg.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        var decIcon = SvDecisionIcon();
        System.Windows.Controls.Grid.SetRow(decIcon, row);
        System.Windows.Controls.Grid.SetColumn(decIcon, 0);
        cg.Children.Add(decIcon);

        var btns = SvMakeButtons(btnStyle,
            ("✔ Overwrite", () => { chosen = defaultPath; dlg.Close(); }),
            ("📂 Browse", () =>
            {
                var saveDlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title            = "Save SVR As",
                    Filter           = "SVR files (*.svr)|*.svr|All files (*.*)|*.*",
                    DefaultExt       = ".svr",
                    FileName         = System.IO.Path.GetFileNameWithoutExtension(defaultPath),
                    AddExtension     = true,
                    OverwritePrompt  = true,
                };
                try
                {
                    // Starts Browse in the default file's folder when it exists; failures keep the
                    // dialog's own default folder.
                    string initDir = System.IO.Path.GetDirectoryName(defaultPath) ?? "";
                    if (System.IO.Directory.Exists(initDir)) saveDlg.InitialDirectory = initDir;
                }
                catch { /* ignore */ }
                // Cancelling the Save As dialog leaves the overwrite prompt open so the user can
                // choose again.
                if (saveDlg.ShowDialog() == true)
                {
                    chosen = saveDlg.FileName;
                    dlg.Close();
                }
            }),
            ("✕ Cancel", () => { chosen = null; dlg.Close(); }));
        System.Windows.Controls.Grid.SetRow(btns, row);
        System.Windows.Controls.Grid.SetColumn(btns, 1);
        cg.Children.Add(btns);

        // Closing the window without a button leaves chosen null, which callers treat as cancel.
        dlg.ShowDialog();
        return chosen;
    }


    /// <summary>
    /// If the page has unsaved data (captured or imported, not yet saved to
    /// an .svr), ask what to do before losing it. No-op when there's nothing
    /// unsaved. "Save" persists to the existing .svr path (or the standard
    /// naming/output location); "Don't Save" discards it.
    /// </summary>
    private void ValidateSourcePage_Unloaded(object sender, RoutedEventArgs e)
    {
        PromptSaveIfDirty();
    }

    public void PromptSaveIfDirty()
    {
        // Nothing is asked when the capture is clean or empty; an empty capture is never written
        // even if marked dirty.
        if (!_qasnapDirty || _allItems.Count == 0) return;

        bool save = false;
        // Source Validation styled with its exclusive icon (replaces the stock MessageBox).
        var dlg = SvBuildDialog("Source Validation - Unsaved Changes");
        var (_, cg, boxBg, boxBdr, lblFg, valFg, btnStyle) =
            SvBuildDialogShell(dlg, "Source Validation - Unsaved Changes", "💾");

        int row = 0;
        SvAddRow(cg, row++, "Save", "You have unsaved changes to the capture. Save them to the .svr?", lblFg, boxBg, boxBdr, valFg);
        SvAddSpacer(cg, row++);
        cg.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        var decIcon = SvDecisionIcon();
        System.Windows.Controls.Grid.SetRow(decIcon, row);
        System.Windows.Controls.Grid.SetColumn(decIcon, 0);
        cg.Children.Add(decIcon);
        var btns = SvMakeButtons(btnStyle,
            ("✔ Save", () => { save = true; dlg.Close(); }),
            ("✕ Don't Save", () => { save = false; dlg.Close(); }));
        System.Windows.Controls.Grid.SetRow(btns, row);
        System.Windows.Controls.Grid.SetColumn(btns, 1);
        cg.Children.Add(btns);
        dlg.ShowDialog();

        if (save)
        {
            // Saving reuses the current target in place, without the overwrite prompt used by
            // Create SVR.
            if (!string.IsNullOrEmpty(_lastSnapPath))
            {
                try { WriteQasnap(_lastSnapPath, false); _qasnapDirty = false; }
                catch { /* best effort — page is being torn down anyway */ }
            }
            else
            {
                // No existing file to overwrite: best-effort save to the
                // standard naming/location so the work isn't lost.
                try
                {
                    (string appName, string appVendor, string appVersion) = _packageAppInfo ?? ResolveAppInfo(TxtSourceFile?.Text?.Trim() ?? "");
                    // Without a prior save the file goes to the standard name in the output folder
                    // with no confirmation, and any existing file of that name is overwritten.
                    string svrOutDir = ResolveQasnapOutputDir();
                    if (!string.IsNullOrEmpty(svrOutDir))
                    {
                        string svrPath = Path.Combine(svrOutDir, BuildStandardBaseName(appVendor, appName, appVersion) + ".svr");
                        WriteQasnap(svrPath, false);
                        // The path is adopted only after a successful write, so later saves and
                        // autosaves target this file.
                        _lastSnapPath = svrPath;
                        _qasnapDirty  = false;
                    }
                }
                catch { /* best effort — page is being torn down anyway */ }
            }
        }
    }

    // ── Create MSI ─────────────────────────────────────────────────────────

    /// <summary>
    /// Confirms App Name/Vendor/Version, resolves an output folder, then
    /// builds the MSI from the current capture on an STA worker thread
    /// while a progress window is shown.
    ///
    /// Naming: Company.Product.Version.
    /// </summary>
    private void BtnCreateMsi_Click(object s, RoutedEventArgs e)
    {
        if (_allItems.Count == 0)
        {
            SvShowMessage("Create MSI",
                "Nothing captured yet. Run a capture or open a .svr first.",
                "ℹ️"); return;
        }

        string srcPath = TxtSourceFile?.Text?.Trim() ?? "";

        // Resolve App Name/Vendor/Version, then ask the user to
        // confirm/override them before anything else happens.
        var info = _packageAppInfo ?? ResolveAppInfo(srcPath);
        string appName    = info.Name;
        string appVendor  = info.Vendor;
        string appVersion = info.Version;

        var confirmed = ShowMsiMetadataDialog(appName, appVendor, appVersion);
        if (confirmed is null)
            return;  // cancelled — leave _packageAppInfo/_lastSnapPath unchanged
        (appName, appVendor, appVersion) = confirmed.Value;
        _packageAppInfo = confirmed;     // sticky — used by BtnCreateQasnap too
        UpdateSummary();

        string msiBaseName = BuildStandardBaseName(appVendor, appName, appVersion);

        // ── Output directory ───────────────────────────────────────────────
        // No save prompt. Resolution order: .svr's own folder → source
        // file's folder → configured QasnapPath → configured SourcePath →
        // Desktop.
        string msiOutDir = "";
        // Preference order: the saved .svr's folder, the source file's folder, configured
        // QasnapPath, configured SourcePath, then the Desktop; each step runs only while no
        // existing folder has been found.
        if (!string.IsNullOrEmpty(_lastSnapPath))
        {
            try { msiOutDir = Path.GetDirectoryName(_lastSnapPath) ?? ""; } catch { }
        }
        if (string.IsNullOrEmpty(msiOutDir) || !Directory.Exists(msiOutDir))
        {
            try { msiOutDir = Path.GetDirectoryName(srcPath) ?? ""; } catch { msiOutDir = ""; }
        }
        if (string.IsNullOrEmpty(msiOutDir) || !Directory.Exists(msiOutDir))
        {
            try
            {
                string qasnap = Environment.ExpandEnvironmentVariables(_svCfg?.QasnapPath?.Trim() ?? "");
                if (!string.IsNullOrEmpty(qasnap))
                {
                    Directory.CreateDirectory(qasnap);
                    if (Directory.Exists(qasnap)) msiOutDir = qasnap;
                }
            }
            catch { /* fall through */ }
        }
        if (string.IsNullOrEmpty(msiOutDir) || !Directory.Exists(msiOutDir))
        {
            try
            {
                string path = Environment.ExpandEnvironmentVariables(_svCfg?.SourcePath?.Trim() ?? "");
                if (!string.IsNullOrEmpty(path))
                    msiOutDir = Directory.Exists(path) ? path : (Path.GetDirectoryName(path) ?? "");
            }
            catch { msiOutDir = ""; }
        }
        if (string.IsNullOrEmpty(msiOutDir) || !Directory.Exists(msiOutDir))
        {
            try { msiOutDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
            catch { msiOutDir = ""; }
        }
        // Every fallback failed, so the build is not started and no progress window is opened.
        if (string.IsNullOrEmpty(msiOutDir) || !Directory.Exists(msiOutDir))
        {
            SvShowMessage("Source Validation",
                "Could not determine where to save the MSI. Capture a source first, or check your Validate Source folder.",
                "⚠️"); return;
        }

        var progressWin = ShowProcessingWindow();
        SetFooterStatus("Building MSI…");
        AppBusy.SetManual("Validate Source (Create MSI)", true);

        var thread = new System.Threading.Thread(() =>
        {
            // The MSI library is COM-based, so this worker is STA and initializes OLE itself; a
            // failure here is ignored and the build still runs.
            try { OleInitialize(IntPtr.Zero); } catch { }
            try
            {
                CreateMsi(srcPath, msiOutDir,
                    msiBaseName, appName, appVendor, appVersion, progressWin);
            }
            finally
            {
                try { OleUninitialize(); } catch { }
                // Cleared in finally so the busy flag drops even when CreateMsi throws; otherwise
                // the app would stay marked busy.
                AppBusy.SetManual("Validate Source (Create MSI)", false);
                // The progress window and footer belong to the UI thread, so they are touched only
                // through the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    try { progressWin.Close(); } catch { }
                    SetFooterStatus("MSI build finished");
                });
            }
        });
        // Must be set before Start; apartment state cannot be changed once the thread is running.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        // Background, so a build still running does not keep the process alive after the main
        // window closes.
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Pre-build confirmation dialog: shows App Name / Vendor / Version,
    /// pre-filled with whatever the .svr/capture produced. Create proceeds
    /// with these exact values; Cancel aborts. Returns null on cancel.
    /// </summary>
    private (string AppName, string AppVendor, string AppVersion)? ShowMsiMetadataDialog(
        string name, string vendor, string version)
    {
        (string AppName, string AppVendor, string AppVersion)? result = null;
        var win = SvBuildDialog("Source Validation - Create MSI");

        var (_, cg, boxBg, boxBdr, lblFg, valFg, btnStyle) =
            SvBuildDialogShell(win, "Source Validation - Create MSI", "📦");

        // Form rows.
        int row = 0;
        var tbName    = Input(row++, "App Name",    name);
        var tbVendor  = Input(row++, "App Vendor",  vendor);
        var tbVersion = Input(row++, "App Version", version);

        SvAddSpacer(cg, row++);
        cg.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        var decIcon = SvDecisionIcon();
        System.Windows.Controls.Grid.SetRow(decIcon, row);
        System.Windows.Controls.Grid.SetColumn(decIcon, 0);
        cg.Children.Add(decIcon);
        cg.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        var btns = SvMakeButtons(btnStyle,
            ("✔ Create", OkClick),
            ("✕ Cancel", CancelClick));
        System.Windows.Controls.Grid.SetRow(btns, row);
        System.Windows.Controls.Grid.SetColumn(btns, 1);
        cg.Children.Add(btns);

        win.ShowDialog();
        // Null means cancel, including closing the window; otherwise the edited values come back
        // as typed.
        return result;

        TextBox Input(int row, string label, string value)
        {
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var caption = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = lblFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0)
            };
            var box = new Border
            {
                Background = boxBg,
                BorderBrush = boxBdr,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 3, 0, 3)
            };
            var input = new TextBox
            {
                Text = value ?? "",
                FontSize = 11,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = valFg,
                VerticalAlignment = VerticalAlignment.Center
            };
            box.Child = input;

            Grid.SetRow(caption, row);
            Grid.SetColumn(caption, 0);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            cg.Children.Add(caption);
            cg.Children.Add(box);
            return input;
        }

        // Values are trimmed but not validated, so an empty name, vendor or version is accepted
        // as-is.
        void OkClick()
        {
            result = (tbName.Text.Trim(), tbVendor.Text.Trim(), tbVersion.Text.Trim());
            win.Close();
        }

        void CancelClick()
        {
            result = null;
            win.Close();
        }
    }

    /// <summary>
    /// Debounced write-back of the loaded .svr file after an edit. Marks the
    /// capture dirty, and once a .svr exists (_lastSnapPath) restarts a
    /// 500 ms timer so rapid successive edits coalesce into one write.
    /// Every call and write (success or failure) is logged to
    /// %TEMP%\SwiftPack_AutoSave.log.
    /// </summary>
    private void AutoSaveQasnap()
    {
        string autoSaveLog = Path.Combine(Path.GetTempPath(), "SwiftPack_AutoSave.log");
        try
        {
            File.AppendAllText(autoSaveLog,
                $"[{DateTime.Now:HH:mm:ss}] CALL  _lastSnapPath='{_lastSnapPath}'{Environment.NewLine}");
        }
        catch { /* logging must never break an edit */ }

        // Dirty regardless of whether a write-back target yet exists.
        MarkQasnapDirty();

        // Without a target file the edit only marks the capture dirty; the first Create SVR
        // supplies the path that later autosaves write to.
        if (string.IsNullOrEmpty(_lastSnapPath)) return;  // no file yet

        // The timer and its Tick handler are created once and reused; creating one per call would
        // attach a new handler each time and write once per handler.
        if (_autoSaveTimer is null)
        {
            _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _autoSaveTimer.Tick += (_, _) =>
            {
                // One-shot: the timer stops itself on the first tick, so it fires once per burst
                // of edits rather than every 500 ms.
                _autoSaveTimer.Stop();
                // The path can be cleared between scheduling and firing; with no target there is
                // nothing to write, and the capture stays dirty.
                if (string.IsNullOrEmpty(_lastSnapPath)) return;
                string logPath = Path.Combine(Path.GetTempPath(), "SwiftPack_AutoSave.log");
                try { WriteQasnap(_lastSnapPath, false); _qasnapDirty = false; LogAction("Auto-saved: " + _lastSnapPath); try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] OK  {_lastSnapPath}{Environment.NewLine}"); } catch { } }
                catch (Exception ex) { LogAction("Auto-save FAILED for " + _lastSnapPath + ": " + ex.Message); try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] FAIL {_lastSnapPath} :: {ex.Message}{Environment.NewLine}"); } catch { } }
            };
        }
        // Stop-then-Start restarts the 500 ms interval, so edits arriving 100 ms apart keep
        // pushing the write back until 500 ms pass with no further edit.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }
}
