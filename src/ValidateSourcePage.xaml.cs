using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SwiftPack.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    /// <summary>
    /// Source Validation — snapshot-based install testing.
    ///
    /// User picks a source installer and runs it while every file, shortcut, registry,
    /// env variable, cert, service, firewall rule, driver, ODBC, scheduled task, process,
    /// installed app and event log change is captured. The captured items are shown per
    /// category; unchecked items are left out when the MSI is created or the snapshot saved.
    /// </summary>
    public partial class ValidateSourcePage : Page
    {
        // ════════════════════════════════════════════════════════════════
        // Static import + interop
        // ════════════════════════════════════════════════════════════════

        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        private static extern int AddFontResource(string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(SafeRegistryHandle hKey, StringBuilder lpClass,
            int[] lpcbClass, IntPtr lpReserved, out int lpcSubKeys, out int lpcbMaxSubKeyLen,
            out int lpcbMaxClassLen, out int lpcValues, out int lpcbMaxValueNameLen,
            out int lpcbMaxValueLen, out int lpcbSecurityDescriptor,
            out System.Runtime.InteropServices.ComTypes.FILETIME lpftLastWriteTime);
        [DllImport("ole32.dll")] private static extern int OleInitialize(IntPtr pvReserved);
        [DllImport("ole32.dll")] private static extern void OleUninitialize();

        // ════════════════════════════════════════════════════════════════
        // State - tab filter, search, exclusions
        // ════════════════════════════════════════════════════════════════
        private string _currentTab = "All";
        private string _searchText = "";
        private string _summaryFilter = "";

        // Cached install name/vendor/version — parsed once and reused.
        private (string Name, string Vendor, string Version) _appInfoCache = ("", "", "");
        /// <summary>
        /// The cache key starts as "\0" so the first lookup always misses. LoadQasnapForEdit resets
        /// it to the same value to force parsing again after a snapshot load.
        /// </summary>
        private string _appInfoCacheKey = "\0"; // "\0" sentinel can't collide with any real source path

        private CancellationTokenSource? _cts;

        // ════════════════════════════════════════════════════════════════
        // State — capture baselines
        // ════════════════════════════════════════════════════════════════
        private readonly HashSet<int> _knownPids = new();
        private readonly ConcurrentDictionary<string, SnapItem> _seenProcs = new();
        private DateTime _appBaselineUtc = DateTime.MinValue;
        private readonly HashSet<string> _driverPayloadDone = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _firewallRegDone = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _serviceRegDone = new(StringComparer.OrdinalIgnoreCase);
        private string _lastDiagPath = "";

        private Process?                    _captureProcess;
        private EtwQaCapture? _capture;
        private HashSet<string> _driverBaseline;
        private HashSet<string> _odbcBaseline;
        private HashSet<string> _taskBaseline;
        private CancellationTokenSource? _procPollCts;
        private HashSet<string> _appBaseline;
        private Dictionary<string, string> _envBaseline;
        private HashSet<string> _firewallBaseline;

        // ════════════════════════════════════════════════════════════════
        // State — selection + timers
        // ════════════════════════════════════════════════════════════════
        private TreeViewItem? _selectedTreeNode;
        private RegTreeNode? _selectedRegNode;
        private SnapItem? _selectedListItem;
        private bool _cascading;
        private DispatcherTimer? _refreshTimer;
        private DispatcherTimer? _autoSaveTimer;

        // ════════════════════════════════════════════════════════════════
        // State — search highlighting
        // ════════════════════════════════════════════════════════════════
        private List<(SnapItem, int, string FieldName)> _searchMatches = new();
        private List<(TextBlock, int)> _treeMatchTbs = new();
        private readonly Dictionary<SnapItem, TextBlock> _pathCellTbs = new();
        private readonly Dictionary<SnapItem, TextBlock> _valueCellTbs = new();
        private readonly Dictionary<SnapItem, TextBlock> _dataCellTbs = new();
        private readonly Dictionary<SnapItem, TextBlock> _typeCellTbs = new();
        private readonly Dictionary<SnapItem, TextBlock> _dateCellTbs = new();
        private readonly Dictionary<SnapItem, TextBlock> _sizeCellTbs = new();
        private readonly Dictionary<SnapItem, TextBlock> _itemsCellTbs = new();
        private readonly Dictionary<TextBlock, string> _treeLabelTbs = new();
        private readonly Dictionary<TextBlock, TreeViewItem> _treeLabelNodes = new();
        private int _searchMatchIdx = -1;

        // Track every item seen so unchecked items can be re-shown if needed.
        private readonly ConcurrentDictionary<string, SnapItem> _allItems = new(StringComparer.OrdinalIgnoreCase);
        private ExclusionConfig _exclusions = new();
        private readonly Dictionary<string, SnapItem> _tempItems = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<EventLogRow> _eventItems = new();
        private readonly HashSet<long> _eventRecordIds = new();
        private DateTime _eventBaselineUtc = DateTime.MinValue;

        // Capture log — every change + summary lines.
        private readonly StringBuilder _actionLog = new();
        private string _lastLogPath = "";
        private string _lastSnapPath = "";

        // Source installer of the last capture.
        private string _lastCapturedSource = "";

        // Timestamp recorded the moment Execute is clicked.
        private DateTime _captureStartTime = DateTime.MinValue;
        // Source Validation preferences, populated by LoadSvConfig on page load.
        private SourceValidationConfig _svCfg = new();
        private bool _svFirstLoad = true; // true until the first config load applies the source path
        // Post-install state for auto-dialog after process ends
        private string _postInstallFilePath;
        private bool   _postInstallDoCreatePkg;
        private bool   _postInstallDoUninstall;
        private string _postInstallUninstallCmd;
        private string _postInstallAppName;
        private string _postInstallAppVendor;
        private string _postInstallAppVersion;
        private Action<string>? _onCreatePackageCallback;
        private Action<string>? _onUninstallCallback;

        // ════════════════════════════════════════════════════════════════
        // Registry locations
        // ════════════════════════════════════════════════════════════════
        private const string TaskCacheTree = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree";

        // Temp baseline taken at Execute time.
		private HashSet<string> _tempBaseline;

        // Timer that re-rolls the summary-panel counts.
        private DispatcherTimer? _summaryTimer;
        private int _sysSkippedCount;

        // True while the current snapshot has unsaved changes.
        private bool _qasnapDirty;

        private bool _runSystemContext;

        private int _programMenuDirCounter;
        private readonly Dictionary<string, string> _programMenuDirIdByPath = new(StringComparer.OrdinalIgnoreCase);

        // ════════════════════════════════════════════════════════════════
        // Source Validation sort state (per-ListView column sort)
        // ════════════════════════════════════════════════════════════════
        // Per-ListView sort state: column tag and direction.
        private readonly Dictionary<ListView, (string propertyName, bool asc)> _sortState = new();

        // ════════════════════════════════════════════════════════════════

        // Summary panel navigation position.
        private int _summaryNavIndex = -1;

        // Keyword captured at launch time.
        private string _sourceKeyword = "";

        // ════════════════════════════════════════════════════════════════
        // Constructor + wiring
        // ════════════════════════════════════════════════════════════════
        public ValidateSourcePage()
        {
            InitializeComponent();
            // Focusable lets key events reach the page even when no child control has focus.
            Focusable = true; // required for KeyDown events to reach the page from any child control
            PreviewKeyDown += OnValidateKeyNav;
            LoadExclusions();
            // Source Validation prefs: recall last source path.
            LoadSvConfig();

            Loaded += (_, _) =>
            {
                // Column widths depend on the ListView's actual size, which is only known once the
                // page is loaded.
                UpdateAllTabColumns();
                LvAll.SizeChanged += (_, _) => UpdateAllTabColumns();
                // Attach SizeChanged to every other tab's ListView so resizes refit the columns.
                ListView[] tabLvs = { LvEnv, LvCerts, LvServices, LvFirewall, LvDrivers, LvOdbc, LvTasks, LvProcess, LvApps, LvTemp, LvEvents };
                foreach (var lv in tabLvs)
                    lv.SizeChanged += (_, _) => FitTabColumns();
                UpdateIncludeExcludeButtons();

                // Wire page-level preview-mouse-down handler that clears text-selection.
                // Unsubscribe first to prevent stacking across repeated Loaded events.
                PreviewMouseLeftButtonDown -= Page_PreviewMouseLeftButtonDown;
                PreviewMouseLeftButtonDown += Page_PreviewMouseLeftButtonDown;

                // Attach caret-positioning handler to every TextBox in the page.
                // Deferred so every visual child is reachable.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => AttachCaretHandlerToAllTextBoxes(this)));
            };
        }

        // ── Page-level mouse-down handler ──────────────────────────────────────────────
        // Clears text-selection on the currently focused TextBox whenever the click target
        // is outside that TextBox — but only when there IS a selection to clear.
        private void Page_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var fc = Keyboard.FocusedElement as TextBox;
            if (fc == null) return;                // no TextBox focused — nothing to clear
            // Nothing is done without a selection, so a plain click never disturbs the caret.
            if (fc.SelectionLength == 0) return;   // plain click, no highlight — pointless to touch

            // Is the hit-tested element inside the focused TextBox? Walk the visual tree.
            var originalEl = e.OriginalSource as DependencyObject;
            bool inFocusedTb = false;
            // The visual-tree walk goes upward from the click source. Reaching the focused TextBox
            // means the click landed inside it, on its border, scroll area or text, and the
            // selection is kept.
            for (var v = originalEl; v != null; v = VisualTreeHelper.GetParent(v))
            {
                if (v == fc) { inFocusedTb = true; break; }
            }

            if (!inFocusedTb)
            {
                fc.SelectionLength = 0;
            }
        }
        private void AttachCaretHandlerToAllTextBoxes(DependencyObject parent)
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // TextBoxes are not searched for children. Unsubscribing before subscribing keeps
                // one handler per box when this runs again.
                if (child is TextBox tb)
                {
                    tb.PreviewMouseLeftButtonDown -= PathBox_PreviewMouseLeftButtonDown;
                    tb.PreviewMouseLeftButtonDown += PathBox_PreviewMouseLeftButtonDown;
                }
                else
                {
                    AttachCaretHandlerToAllTextBoxes(child);
                }
            }
        }
        private void PathBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;

            var pos = e.GetPosition(tb);
            var idx = tb.GetCharacterIndexFromPoint(pos, snapToText: false);
            // User is clicking on actual text so let the TextBox handle it.
            // We only override clicks in the blank/empty area.
            if (idx != -1)
            {
                if (tb.SelectionLength > 0)
                    tb.Select(idx, 0);
                return;
            }

            // If there's no text at all don't hijack the event; let it bubble up normally.
            if (string.IsNullOrEmpty(tb.Text))
            {
                if (!tb.IsFocused) tb.Focus();
                return;
            }

            var rectStart = tb.GetRectFromCharacterIndex(0);
            var rectEnd = tb.GetRectFromCharacterIndex(tb.Text.Length);

            // Which end the click is closer to?
            bool clickedRight = Math.Abs(pos.X - rectStart.Left) >= Math.Abs(pos.X - rectEnd.Right);

            // Marking the event handled stops the TextBox from placing its own caret, which would
            // override the anchor chosen below.
            e.Handled = true;

            if (!tb.IsFocused)
            {
                tb.Focus();
            }

            // Park the anchor at the near end. A single click-release is a caret move; a mouse-move with
            // the button held extends the selection anchored here.
            int anchor = clickedRight ? tb.Text.Length : 0;
            tb.Select(anchor, 0);
            // Scroll so the caret is clearly in view.
            if (anchor == 0)
                tb.ScrollToHome();
            else
                tb.ScrollToEnd();

            // Mouse capture keeps move and up events coming to this TextBox even when the pointer
            // leaves its bounds during a drag.
            tb.CaptureMouse();

            MouseEventHandler? moveHandler = null;
            MouseButtonEventHandler? upHandler = null;

            // While dragging, a pointer past either edge of the text snaps to the start or end.
            // The selection runs from the smaller of anchor and pointer index, so dragging left
            // from the right end also works.
            moveHandler = (s, me) =>
            {
                if (s is not TextBox bTb) return;
                var posDrag = me.GetPosition(bTb);
                var snapped = bTb.GetCharacterIndexFromPoint(posDrag, snapToText: true);
                var rectLastDrag = bTb.GetRectFromCharacterIndex(bTb.Text.Length);
                var rectFirstDrag = bTb.GetRectFromCharacterIndex(0);
                if (posDrag.X >= rectLastDrag.Right) snapped = bTb.Text.Length;
                if (posDrag.X <= rectFirstDrag.Left) snapped = 0;
                bTb.Select(Math.Min(anchor, snapped), Math.Abs(snapped - anchor));
                me.Handled = true;
            };

            // The up handler removes itself and the move handler, so each press adds exactly one
            // pair and handlers never pile up across clicks.
            upHandler = (s, mu) =>
            {
                if (s is not TextBox bTb) return;
                bTb.ReleaseMouseCapture();
                bTb.PreviewMouseMove -= moveHandler;
                bTb.PreviewMouseLeftButtonUp -= upHandler;
                mu.Handled = true;
            };

            tb.PreviewMouseMove += moveHandler;
            tb.PreviewMouseLeftButtonUp += upHandler;
        }

        private void LoadExclusions()
        {
            try
            {
                if (File.Exists(SourceValidationConfigPath))
                {
                    // Exclusions and preferences are read from the same JSON file into two
                    // different types. Case-insensitive property names match either casing. A null
                    // result or any failure resets to an empty exclusion set.
                    _exclusions = JsonSerializer.Deserialize<ExclusionConfig>(
                        File.ReadAllText(SourceValidationConfigPath),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                     ?? new ExclusionConfig();
                }
            }
            catch { _exclusions = new ExclusionConfig(); }
        }


        // Load preferences saved from a prior run so those values stick.
        private void LoadSvConfig()
        {
            try
            {
                // A missing file, a null result or any read or parse error leaves the current
                // _svCfg unchanged.
                if (!File.Exists(SourceValidationConfigPath)) return;
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var raw = File.ReadAllText(SourceValidationConfigPath);
                var loaded = JsonSerializer.Deserialize<SourceValidationConfig>(raw, opts);
                if (loaded == null) return;
                _svCfg = loaded;
                // LoadSvConfig can be called again later to refresh preferences. Only the first
                // successful load overwrites the source path box, so a path the user typed is not
                // replaced.
                if (_svFirstLoad)
                {
                    _svFirstLoad = false;
                    ApplySourcePathFromConfig();
                }
            }
            catch { /* ignore — corrupt file falls back to defaults */ }
        }

        // Prefill TxtSourceFile from the saved source path: an .exe/.msi file directly,
        // or the first .exe/.msi inside a saved folder.
        private void ApplySourcePathFromConfig()
        {
            if (string.IsNullOrWhiteSpace(_svCfg.SourcePath)) return;
            // Environment variables such as %USERPROFILE% are expanded before the checks, so a
            // saved path can be portable.
            var raw = System.Environment.ExpandEnvironmentVariables(_svCfg.SourcePath.Trim());
            string? resolved = null;

            // 1. If it's an existing file — use it directly.
            if (File.Exists(raw))
            {
                var ext = Path.GetExtension(raw).ToLowerInvariant();
                if (ext == ".exe" || ext == ".msi")
                    resolved = raw;
            }
            // 2. If it's an existing folder, search for .exe/.msi inside it
            else if (System.IO.Path.GetExtension(raw) == "" && Directory.Exists(raw))
            {
                var files = Directory.GetFiles(raw, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(f =>
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext == ".exe" || ext == ".msi";
                    })
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (files.Length > 0)
                    resolved = files[0];
            }

            // 3. Nothing matched — leave TxtSourceFile as it is.
            if (resolved != null && TxtSourceFile != null)
                TxtSourceFile.Text = resolved;
        }

        // ════════════════════════════════════════════════════════════════
        // Exclusion check
        // ════════════════════════════════════════════════════════════════
        private bool IsExcluded(SnapItem item)
        {
            // File and folder items are excluded when a configured path or folder fragment appears
            // anywhere in the display path, or when the extension matches. Extensions are compared
            // lower-case with the dot, e.g. ".log". Blank entries are skipped so they can't match
            // everything.
            if (item.Category is "File" or "Folder")
            {
                foreach (var p in _exclusions.FilePaths ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(p) && item.DisplayPath.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                var ext = Path.GetExtension(item.DisplayPath).ToLowerInvariant();
                if (_exclusions.FileExtensions?.Contains(ext) == true) return true;
                foreach (var fp in _exclusions.FolderPaths ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(fp) && item.DisplayPath.IndexOf(fp, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            }
            if (item.Category == "Registry")
                foreach (var k in _exclusions.RegistryKeys ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(k) && item.DisplayPath.StartsWith(k, StringComparison.OrdinalIgnoreCase))
                        return true;
            if (item.Category == "Shortcut")
                foreach (var s in _exclusions.ShortcutNames ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(s) && item.DisplayPath.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            if (item.Category == "Service")
                foreach (var s in _exclusions.Services ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(s) && item.DisplayPath.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            return false;
        }

        // ════════════════════════════════════════════════════════════════
        // Browse + LoadQasnapForEdit + drag-drop
        // ════════════════════════════════════════════════════════════════
        private void BtnBrowseSource_Click(object s, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Title = "Select Source File or .svr",
                Filter = "Installers & Snapshots|*.exe;*.msi;*.msp;*.bat;*.cmd;*.ps1;*.lnk;*.cer;*.crt;*.inf;*.reg;*.ttf;*.otf;*.svr" +
                         "|QA Snapshot|*.svr|All Installers|*.exe;*.msi;*.msp;*.bat;*.cmd;*.ps1;*.lnk;*.cer;*.crt;*.inf;*.reg;*.ttf;*.otf" +
                         "|All files|*.*"
            };
            void AddPlace(string path)
            {
                // A folder that is missing or can't be added is skipped so the dialog still opens.
                try
                {
                    if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                        ofd.CustomPlaces.Add(new FileDialogCustomPlace(path));
                }
                catch { }
            }
            AddPlace(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
            AddPlace(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            AddPlace(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms));
            AddPlace(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            if (ofd.ShowDialog() != true) return;
            // A .svr file opens as a snapshot for editing. Anything else is only placed in the
            // source box and is not run.
            if (ofd.FileName.EndsWith(".svr", StringComparison.OrdinalIgnoreCase))
            {
                LoadQasnapForEdit(ofd.FileName);
            }
            else
            {
                TxtSourceFile.Text = ofd.FileName;
            }
        }

        private void LoadQasnapForEdit(string qasnapPath)
        {
            try
            {
                // All capture state is cleared before loading so items from an earlier capture or
                // snapshot don't mix into the loaded one. Event-log dedupe ids and the baseline
                // are reset along with them.
                _allItems.Clear(); _tempItems.Clear(); _eventItems.Clear(); _eventRecordIds.Clear();
                _eventBaselineUtc = DateTime.MinValue;
                _packageAppInfo = null; _appInfoCacheKey = "\0";
                LoadSnapItems(qasnapPath);
                _lastSnapPath = qasnapPath;
                TxtSourceFile.Text = qasnapPath;
                // A freshly loaded snapshot matches its file, so it starts with no unsaved
                // changes.
                _qasnapDirty       = false;
                RefreshCurrentTab();
                UpdateSummary();
                SetFooterStatus($"Loaded SVR: {System.IO.Path.GetFileName(qasnapPath)} - {_allItems.Count} items. Uncheck items, then Create MSI.");
            }
            catch (Exception ex)
            {
                VsStyledMessage(null, "Source Validation", $"Could not load snapshot:\n{ex.Message}", "\u26d4");
            }
        }

        private void Page_DragOver(object s, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Copy is offered only when the drop actually carries files. Any other data is
                // refused.
                e.Effects = files?.Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            }
            else e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Page_Drop(object s, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files?.Length > 0)
            {
                // Only the first dropped file is used.
                if (files[0].EndsWith(".svr", StringComparison.OrdinalIgnoreCase))
                    LoadQasnapForEdit(files[0]);
                else
                    TxtSourceFile.Text = files[0];
            }
        }

        // ════════════════════════════════════════════════════════════════
        // Path + arguments splitter
        // ════════════════════════════════════════════════════════════════
        private static (string path, string args) SplitPathAndArgs(string raw)
        {
            raw = raw.Trim();
            // A leading quote marks a quoted path: the text up to the next quote is the path and
            // the rest is arguments. With no closing quote it falls through to the extension scan
            // with the quote still in place.
            if (raw.StartsWith("\""))
            {
                int end = raw.IndexOf('"', 1);
                if (end > 0)
                {
                    var path = raw.Substring(1, end - 1).Trim();
                    var args = raw[(end + 1)..].Trim();
                    return (path, args);
                }
            }
            // Extensions are tried in this fixed order and the first one found wins, so an earlier
            // extension that appears inside a folder name can split the string there. A match
            // counts only when the extension ends the string or is followed by a space.
            foreach (var ext in new[] { ".exe", ".msi", ".msp", ".bat", ".cmd", ".ps1", ".lnk", ".cer", ".crt", ".inf", ".reg", ".ttf", ".otf" })
            {
                int idx = raw.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    int endExt = idx + ext.Length;
                    // An extension at the very end means the whole string is the path and there
                    // are no arguments, e.g. "C:\x\setup.exe" gives ("C:\x\setup.exe", "").
                    if (endExt == raw.Length)
                        return (raw, "");
                    // An extension followed by a space splits there, e.g. "C:\x\setup.exe /S /v"
                    // gives ("C:\x\setup.exe", "/S /v"). A match followed by any other character,
                    // such as ".exe.config", is skipped and the next extension is tried.
                    if (endExt < raw.Length && raw[endExt] == ' ')
                        return (raw.Substring(0, endExt).Trim(), raw[(endExt)..].Trim());
                }
            }
            // Nothing recognised, so the whole trimmed text is treated as the path with empty
            // arguments.
            return (raw, "");
        }
    }
}
