using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        // ─── WIN32 FIND ───────────────────────────────────────────

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)] private static extern int GetWindowTextLength(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)] private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

        // ─── PROTECTED FILE WRITE (UAC via Process.Start "runas") ───
        // Writing to Program Files is denied even for local admins (UAC
        // token-splitting). Try direct first; on denial fall back to an
        // elevated copy through a temp file.
        /// <summary>
        /// Writes content to path, returning false with a user-facing message in error on failure.
        /// A direct write is tried first; only UnauthorizedAccessException falls through to the
        /// elevated route, and any other failure returns at once with the exception's message.
        /// </summary>
        private static bool WriteProtectedFile(string path, string content, out string error)
        {
            error = "";
            try
            {
                // Creates the target folder first so a first-time save into a folder that does not
                // exist yet does not fail on the write.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, content);
                return true;
            }
            catch (UnauthorizedAccessException) { /* protected folder — elevate below */ }
            catch (Exception ex) { error = ex.Message; return false; }

            // Staging file with a unique name in the user's temp folder, so the elevated process
            // only has to copy an existing file instead of receiving the content on a command
            // line.
            string tmp = Path.Combine(Path.GetTempPath(), $"SwiftPack_settings_{Guid.NewGuid():N}.json");
            try
            {
                File.WriteAllText(tmp, content);
                string dir = Path.GetDirectoryName(path)!;
                // md and copy run in one elevated shell. The md error is sent to nul so that an
                // existing folder does not print an error. The exit code then comes from the copy,
                // not from md.
                var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    $"/c md \"{dir}\" 2>nul & copy /y \"{tmp}\" \"{path}\"")
                {
                    UseShellExecute = true,
                    Verb            = "runas",
                    CreateNoWindow  = true,
                    WindowStyle     = System.Diagnostics.ProcessWindowStyle.Hidden,
                };
                // UseShellExecute with the "runas" verb shows the UAC prompt. Start can return
                // null, which is treated below as a failed copy.
                using var proc = System.Diagnostics.Process.Start(psi);
                // Blocks the calling thread until the copy finishes or the user answers the
                // prompt, so the result can be checked on the next line.
                proc?.WaitForExit();
                // Success needs a non-null process, exit code 0 and the file actually present, so
                // a copy that reports success but leaves no file is still a failure.
                bool ok = proc != null && proc.ExitCode == 0 && File.Exists(path);
                if (!ok) error = "The elevated copy did not complete. Run SwiftPack Studio as administrator and try again.";
                return ok;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                error = "Elevation was declined. Saving to a protected folder needs administrator rights.";
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        // ─── AUTO-SAVE ────────────────────────────────────────────
        //
        // Any field change (except in the log box) restarts a short timer;
        // when it fires, the app settings are written next to the
        // .intunewin file, provided all mandatory fields are filled in.
        private void AttachAutoSaveHandlers(DependencyObject root)
        {
            // Registered on the page with handledEventsToo, so changes are seen even when a child
            // control has already marked the routed event handled. Text typed into LogTextBox is
            // skipped so log output does not keep restarting the save timer.
            AddHandler(TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, ev) => { if (ev.OriginalSource != LogTextBox) RequestAutoSave(); }),
                handledEventsToo: true);
            AddHandler(ToggleButton.CheckedEvent,
                new RoutedEventHandler((_, _) => RequestAutoSave()), handledEventsToo: true);
            AddHandler(ToggleButton.UncheckedEvent,
                new RoutedEventHandler((_, _) => RequestAutoSave()), handledEventsToo: true);
            AddHandler(Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler((_, _) => RequestAutoSave()), handledEventsToo: true);
        }

        public event Action? LiveDataChanged;

        /// <summary>
        /// Debounce: each change restarts the 700 ms timer, so a burst of keystrokes gives one
        /// save, 700 ms after the last one. Does nothing while _autoSaveSuspended is set, and
        /// LiveDataChanged is not raised then either.
        /// </summary>
        private void RequestAutoSave()
        {
            if (_autoSaveSuspended) return;
            // A throwing subscriber must not stop the save timer from being restarted.
            try { LiveDataChanged?.Invoke(); } catch { }
            // Created on first use, then reused; Stop followed by Start resets the full interval.
            _autoSaveTimer ??= CreateAutoSaveTimer();
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        private DispatcherTimer CreateAutoSaveTimer()
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // Stopped inside Tick so the save runs once per burst instead of repeating every 700
            // ms.
            t.Tick += (_, _) => { t.Stop(); PerformAutoSave(); };
            return t;
        }

        /// <summary>
        /// Silent save. It returns without writing when the .intunewin path is empty or the file
        /// does not exist, or when any mandatory field is missing. Every exception is swallowed, so
        /// a failed auto-save never interrupts editing.
        /// </summary>
        private void PerformAutoSave()
        {
            try
            {
                string intunewin = TxtIntunewinPath?.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(intunewin) || !File.Exists(intunewin)) return;
                if (GetMissingMandatoryFields().Count > 0) return; // never persist a stub
                string folder = Path.GetDirectoryName(intunewin) ?? "";
                if (string.IsNullOrWhiteSpace(folder)) return;
                // The null arguments make this the non-interactive variant, writing the settings
                // next to the .intunewin file.
                WriteIntuneAppSettingsJson(folder, null, null, null, null);
            }
            catch { }
        }
        // STATE

        private string _accessToken = "";

        private string _tenantName  = "";

        private int _activeTab = 1;

        private bool _autoSaveSuspended;
        private bool _defaultsLoaded;
        private bool _suppressPathChanged;
        private IntuneAppItem?    _reportApp;
        private ReportTable?      _deviceReport;
        private ReportTable?      _userReport;
        private long              _intuneTokenExpiresUnix;
        private int               _signInGen;
        private volatile bool     _signInInProgress;

        // --- Detection rules state ---
        private readonly List<DetectionRule> _detectionRules = new();
        private bool _settingsWantMsi  = true;
        private bool _settingsWantFile = true;
        private bool _settingsWantReg  = true;

        private string _lastMainFilePath = "";
        private string _lastAppName = "";
        private string _lastIntunewinPath = "";
        private string _psadtLogFolder = "";
        private string _reportError  = "";
        private string _reportKind   = "device";
        private readonly List<TextBlock> _reportCells  = new();
        private readonly List<(TextBlock cell, Run run)> _searchMatches = new();
        private int _searchIdx = -1;
        private string _intuneAccessToken = "";
        // The PowerShell session that sign-in starts, shared with the other pages.
        private PsSession? _psSession => IntuneSession.Session;
        private bool _intuneSessionConnected => IntuneSession.IsConnected;

        // ─── EVENTS ───────────────────────────────────────────────

        public event Action<bool>? IntuneSignedInChanged;
        public event Action<bool>? IntuneSignInEnabledChanged;
        public event Action<bool>? IntuneSignInBusyChanged;

        private bool _isSignedIn;
        private string _scriptPath;
        private string _mainFilePath;
        private string _appName;
        private string _appVendor;
        private string _appVersion; 
        private string _intunewinPath;
        private DispatcherTimer? _autoSaveTimer;

        // ─── INIT ─────────────────────────────────────────────────

        public PublishPackagePage()
        {
            InitializeComponent();
            // The option lists come from the page's arrays; the first entry of each is the default.
            foreach (var (cmb, options) in new[] { (CmbCategory, CategoryOptions), (CmbRestartBehavior, RestartOptions), (CmbMinOs, MinOsOptions) })
            {
                foreach (var o in options) cmb.Items.Add(new ComboBoxItem { Content = o });
                cmb.SelectedIndex = 0;
            }
            // Wiring is deferred to Loaded because the visual tree must exist for the recursive
            // TextBox walk. AttachAutoSaveHandlers runs last, so the default return-code rows and
            // detection rules built just before it do not trigger a save. A page is loaded again
            // each time it is navigated to: later visits keep the return codes and handlers and
            // only redraw the detection rules, whose Enabled flags Auto-fill sets without a redraw.
            bool wired = false;
            Loaded += (_, _) =>
            {
                if (wired) { RebuildDetectionRuleUI(); return; }
                wired = true;
                InitDefaultReturnCodes();
                TxtIntunewinPath.TextChanged += TxtIntunewinPath_TextChanged;
                TxtAppName.TextChanged  += (_, _) => UpdatePublishButton();
                TxtPublisher.TextChanged += (_, _) => UpdatePublishButton();
                UpdatePublishButton();
                UpdateTabsEnabled();
                AttachCaretHandlerToAllTextBoxes(this);
                PreviewMouseLeftButtonDown += Page_PreviewMouseLeftButtonDown;
                RebuildDetectionRuleUI();
                AttachAutoSaveHandlers(this);
            };
        }

        /// <summary>
        /// Clicking anywhere outside a TextBox (empty page area, a button, a label…)
        /// clears that box's selection — standard single-line text behaviour,
        /// applied across every TextBox on the page.
        /// </summary>
        private void Page_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a focused TextBox with a non-empty selection is affected; a click that lands
            // inside its bounds keeps the selection.
            if (Keyboard.FocusedElement is not TextBox tb) return;
            if (tb.SelectionLength == 0) return;
            var pos = e.GetPosition(tb);
            bool inside = pos.X >= 0 && pos.X <= tb.ActualWidth && pos.Y >= 0 && pos.Y <= tb.ActualHeight;
            if (!inside) tb.SelectionLength = 0;
        }

        // ─── UI CONTEXT MENU ON ALL TEXTBOXES ───────────────────────

        private void AttachCaretHandlerToAllTextBoxes(DependencyObject parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Recursion stops at a TextBox, so its inner template parts are not visited. Only
                // boxes already in the visual tree at Loaded get these handlers, so rows added
                // later, such as return-code rows, do not.
                if (child is TextBox tb)
                {
                    tb.PreviewMouseLeftButtonDown += PathBox_PreviewMouseLeftButtonDown;
                    tb.ContextMenu = BuildTextBoxContextMenu(tb);
                }
                else
                {
                    AttachCaretHandlerToAllTextBoxes(child);
                }
            }
        }

        /// <summary>
        /// Left-anchored single-line text boxes (all of them) show the END of
        /// overflowing text, which reads as the path being cut off at the start.
        /// A single click on empty space past the text puts the caret at the
        /// START instead — so the beginning of the path is visible.
        /// </summary>
        private void PathBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (string.IsNullOrEmpty(tb.Text)) return;

            Point pos = e.GetPosition(tb);
            // Past the end of the last character = inside the empty padding area.
            int nearestIdx = tb.GetCharacterIndexFromPoint(pos, snapToText: false);
            if (nearestIdx != -1) return; // clicked directly on text — normal behaviour

            int approxIdx = tb.GetCharacterIndexFromPoint(pos, snapToText: true);
            // Decides which end to anchor at: for a 10-character text, a snapped index below 5
            // anchors at 0, otherwise at 10.
            bool clickedStart = approxIdx < tb.Text.Length / 2;

            e.Handled = true; // suppress default empty-space caret placement

            // Mark the click point as the anchor AND start tracking a drag, so
            // holding the mouse button and dragging in either direction extends
            // the selection (same as clicking inside a text box does). On
            // MouseLeftButtonUp the final selection stays put.
            tb.CaptureMouse();
            if (!tb.IsFocused) tb.Focus();

            int anchor = clickedStart ? 0 : tb.Text.Length;
            tb.Select(anchor, 0);
            if (anchor == 0) tb.ScrollToHome();
            else tb.ScrollToEnd();

            // The two handlers are declared before they are assigned so upHandler can unsubscribe
            // both itself and moveHandler. Without that, every click would leave handlers
            // attached.
            MouseEventHandler? moveHandler = null;
            MouseButtonEventHandler? upHandler = null;

            moveHandler = (s, me) =>
            {
                if (s is not TextBox tbox) return;
                var p = me.GetPosition(tbox);
                int idx = tbox.GetCharacterIndexFromPoint(p, snapToText: true);
                // Dragging past the text's right edge pins the head at the end,
                // dragging past the left edge pins it at the start.
                var rectEnd = tbox.GetRectFromCharacterIndex(tbox.Text.Length);
                if (p.X >= rectEnd.Left) idx = tbox.Text.Length;
                var rectStart = tbox.GetRectFromCharacterIndex(0);
                if (p.X <= rectStart.Left) idx = 0;
                // Select takes a start and a length, so the smaller end is always the start,
                // whichever way the user drags.
                tbox.Select(Math.Min(anchor, idx), Math.Abs(idx - anchor));
                me.Handled = true;
            };

            upHandler = (s, me) =>
            {
                if (s is not TextBox tbox) return;
                tbox.ReleaseMouseCapture();
                tbox.PreviewMouseMove -= moveHandler;
                tbox.PreviewMouseLeftButtonUp -= upHandler;
                me.Handled = true;
            };

            tb.PreviewMouseMove += moveHandler;
            tb.PreviewMouseLeftButtonUp += upHandler;
        }

        private ContextMenu BuildTextBoxContextMenu(TextBox tb)
        {
            var menu = new ContextMenu();
            if (TryFindResource("TxtBoxContextMenuStyle") is Style menuStyle) menu.Style = menuStyle;
            Style? itemStyle = TryFindResource("TxtBoxMenuItemStyle") as Style;

            // Returns a new Separator each call — the SAME UIElement instance
            // can only live in one ItemsControl, so the two separators in this
            // menu (cut/copy/paste | select/delete) MUST be two distinct
            // instances. Sharing one throws on the second Add() and aborts
            // building the whole context menu on every text box.
            static Separator MakeSep() => new()
            {
                Margin = new Thickness(0, 2, 0, 2)
            };

            MenuItem MkItem(string icon, string text, string shortcut, Action action, Func<bool>? canDo = null)
            {
                // Enabled state is evaluated when the menu is built and again each time it opens,
                // so changes to selection, clipboard or read-only state are reflected.
                bool enabled = canDo == null || canDo();
                var mi = new MenuItem { IsEnabled = enabled, Style = itemStyle, Opacity = enabled ? 1.0 : 0.4 };
                var panel = new DockPanel { Width = double.NaN };
                var iconBlock = new TextBlock
                {
                    Text = icon, FontSize = 13, Width = 16,
                    Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center
                };
                var keyBlock = new TextBlock
                {
                    Text = shortcut, FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(14, 0, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromArgb(0x55, 0xE2, 0xE8, 0xF0))
                };
                DockPanel.SetDock(keyBlock, Dock.Right);
                panel.Children.Add(keyBlock);
                panel.Children.Add(iconBlock);
                panel.Children.Add(new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
                mi.Header = panel;
                // Every item gets its Click handler; a disabled item raises no Click, so its action
                // only runs once it is enabled.
                mi.Click += (_, _) => action();
                menu.Opened += (_, _) =>
                {
                    bool on = canDo == null || canDo();
                    mi.IsEnabled = on;
                    mi.Opacity = on ? 1.0 : 0.4;
                };
                return mi;
            }

            menu.Items.Add(MkItem("✂", "Cut",        "Ctrl+X", () => tb.Cut(),       () => tb.SelectionLength > 0 && !tb.IsReadOnly));
            menu.Items.Add(MkItem("📋", "Copy",       "Ctrl+C", () => tb.Copy(),      () => tb.SelectionLength > 0));
            menu.Items.Add(MkItem("📄", "Paste",      "Ctrl+V", () => tb.Paste(),     () => Clipboard.ContainsText() && !tb.IsReadOnly));
            menu.Items.Add(MakeSep());
            menu.Items.Add(MkItem("⬛", "Select All", "Ctrl+A", () => tb.SelectAll(), () => tb.Text.Length > 0));
            menu.Items.Add(MkItem("🗑", "Delete",     "Del",
                () => { int start = tb.SelectionStart; string remaining = tb.Text.Remove(start, tb.SelectionLength); tb.Text = remaining; tb.CaretIndex = start; },
                () => tb.SelectionLength > 0 && !tb.IsReadOnly));
            menu.Items.Add(MakeSep());
            menu.Items.Add(MkItem("↩", "Undo", "Ctrl+Z", () => tb.Undo(), () => tb.CanUndo && !tb.IsReadOnly));
            menu.Items.Add(MkItem("↪", "Redo", "Ctrl+Y", () => tb.Redo(), () => tb.CanRedo && !tb.IsReadOnly));

            return menu;
        }

        // ─── RETURN CODES ─────────────────────────────────────────

        private void InitDefaultReturnCodes()
        {
            // Clears first, so calling this again on reset replaces the rows instead of adding to
            // them.
            ReturnCodesPanel.Children.Clear();
            foreach (var (code, type) in _defaultReturnCodes)
            {
                ReturnCodesPanel.Children.Add(MakeReturnCodeRow(code, type));
            }
        }

        /// <summary>
        /// Builds one editable return-code row. The type combo falls back to the first entry,
        /// "Success", when type matches none of the five labels.
        /// </summary>
        private Grid MakeReturnCodeRow(string code = "", string type = "Success")
        {
            var row = new Grid { Margin = new Thickness(10, 2, 10, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var txtCode = new TextBox
            {
                Text     = code,
                Height   = 22,
                FontSize = 11,
                Width    = 160,
                FontFamily    = new FontFamily("Consolas"),
                Style         = (Style)Application.Current.TryFindResource("ModernTextBoxStyle"),
                Tag      = "Return code (number)",
            };
            Grid.SetColumn(txtCode, 0);
            row.Children.Add(txtCode);

            var cmbType = new ComboBox
            {
                Height   = 22,
                FontSize = 11,
                Style    = (Style)Application.Current.TryFindResource("ModernComboBoxStyle"),
            };
            foreach (var t in new[] { "Success", "Failed", "Soft reboot", "Hard reboot", "Retry" })
            {
                var ci = new ComboBoxItem { Content = t };
                if (t == type) ci.IsSelected = true;
                cmbType.Items.Add(ci);
            }
            if (cmbType.SelectedIndex < 0) cmbType.SelectedIndex = 0;
            Grid.SetColumn(cmbType, 1);
            row.Children.Add(cmbType);

            var btnDel = new Button
            {
                Content     = "✕",
                Width       = 20, Height = 20,
                FontSize    = 10,
                Background  = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor      = Cursors.Hand,
                Margin      = new Thickness(4, 0, 0, 0),
            };
            // The delete button removes its own row only; rows are found through the panel's
            // children, so removing one leaves the others' data unchanged.
            btnDel.Click += (_, _) => ReturnCodesPanel.Children.Remove(row);
            Grid.SetColumn(btnDel, 2);
            row.Children.Add(btnDel);

            return row;
        }

        // ══════════════════════════════════════════════════════════
        //  ACTIVITY
        // ══════════════════════════════════════════════════════════

        private void BtnClearIntunewinPath_Click(object sender, RoutedEventArgs e)
        {
            if (TxtIntunewinPath != null) TxtIntunewinPath.Clear();
        }

        private void FieldClear_PD_Click(object sender, RoutedEventArgs e)
        {
            // Clears the first TextBox that shares a Grid with the clicked button. Only the
            // button's direct parent is searched.
            if (sender is Button btn && btn.Parent is Grid parentGrid)
            {
                foreach (var child in parentGrid.Children)
                {
                    if (child is TextBox txt)
                    {
                        txt.Clear();
                        txt.Focus();
                        break;
                    }
                }
            }
        }
        private int _uploadProgressStart = -1;

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (!ShowThemedConfirm("New", "❓", "blue",
                    "This will clear all fields and start a new app, restoring default settings from IntuneSettings.json. Continue?",
                    "Yes", "No"))
                return;

            // Fields are cleared before the defaults reload. _defaultsLoaded is reset so
            // LoadIntuneDefaults applies the defaults again instead of skipping them.
            ClearAllTabFields();
            // Clearing the path also stops auto-save during the reset, because PerformAutoSave
            // needs an existing .intunewin file.
            TxtIntunewinPath.Text = "";
            _defaultsLoaded = false;
            LoadIntuneDefaults();
        }

        private void ClearAllTabFields()
        {
            // ---------- tab1: App information ----------
            TxtAppName.Text    = "";
            TxtDescription.Text = "";
            TxtPublisher.Text   = "";
            TxtAppVersion.Text  = "";
            CmbCategory.SelectedIndex  = 0;
            if (CmbFeatured != null) CmbFeatured.SelectedIndex = 0;
            if (TxtDeveloper != null) TxtDeveloper.Text = "";
            if (TxtOwner     != null) TxtOwner.Text     = "";
            if (TxtIconPath  != null) TxtIconPath.Text  = "";

            // ---------- tab2: Program ----------
            if (TxtInstallCmd    != null) TxtInstallCmd.Text    = "";
            if (TxtUninstallCmd  != null) TxtUninstallCmd.Text  = "";
            if (TxtInstallTime   != null) TxtInstallTime.Text   = "";
            RbUninstallNo.IsChecked   = true;
            RbInstallSystem.IsChecked = true;
            CmbRestartBehavior.SelectedIndex = 0;
            InitDefaultReturnCodes();

            // ---------- tab3: Requirements ----------
            ChkX64.IsChecked   = true;
            ChkX86.IsChecked   = false;
            ChkArm64.IsChecked = false;
            CmbMinOs.SelectedIndex = 0;

            // ---------- tab4: Detection ----------
            // clear model + UI list
            _detectionRules.Clear();
            DetectionRulesList.Children.Clear();
            RbDetectRules.IsChecked = true;
            TxtDetectScriptPath.Text = "";
            RebuildDetectionRuleUI();

            // ---------- tab7: Assignments ----------
            AvailableList.Children.Clear();
            AvailableList.Children.Add(new TextBlock
            {
                Text       = "No groups added.",
                FontSize   = 11,
                Foreground = ResourceBrush("TextMutedBrush"),
                Margin     = new Thickness(8, 6, 8, 6),
            });

            // ---------- tab8: Activity ----------
            _reportApp        = null;
            _deviceReport     = null;
            _userReport       = null;
            _reportKind       = "device";
            _reportError      = "";
            _reportCells.Clear();
            _searchMatches.Clear();
            // -1 means no current search match, matching the empty _searchMatches list.
            _searchIdx        = -1;
            if (TxtReportSearch != null) TxtReportSearch.Text = "";
            if (TxtReportSearchCount != null) TxtReportSearchCount.Text = "";
            TxtReportSummary.Text = "";
            TxtReportSummary.Visibility = Visibility.Collapsed;
            ReportRowsPanel.Children.Clear();
            var emptyReport = new TextBlock
            {
                Text       = "No report loaded. Choose Device install status or User install status.",
                FontSize   = 11,
                Margin     = new Thickness(12, 10, 12, 10),
            };
            emptyReport.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            ReportRowsPanel.Children.Add(emptyReport);

            // ---------- tab9: Log ----------
            ClearLog();
        }
    }
}
