/*
 * Backs a WPF page that gathers package inputs (template, source, main file, output folder and app
 * metadata) and hosts a second script tab. The constructor loads the command list from an embedded
 * resource, a file next to the assembly or a built-in list, then disables the script tab. Handlers
 * and context menus are wired once on the first Loaded. Configuration is read from
 * CreatePackage.json, which passes through a backslash-tolerant pass before parsing, and is then
 * copied into the text boxes; a lone installer found in the source auto-fills Main File. The
 * fields below hold state shared by drag-and-drop, undo/redo, search and builds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        private bool _suppressNameUpdate;

        /// <summary>Full path of the created script.</summary>
        public string LastCreatedScriptPath => _createdScriptPath;

        /// <summary>
        /// Callback that outside code can set to receive a script path string.
        /// </summary>
        public Action<string> OnScriptPathCreated { get; set; }

        /// <summary>Main File path entered by the user.</summary>
        public string LastMainFilePath => TxtMainFile?.Text.Trim();

        /// <summary>App Name entered by the user.</summary>
        public string LastAppName => TxtAppName?.Text.Trim();

        /// <summary>App Vendor entered by the user.</summary>
        public string LastAppVendor => TxtAppVendor?.Text.Trim();

        /// <summary>App Version entered by the user.</summary>
        public string LastAppVersion => TxtAppVersion?.Text.Trim();

        private string _createdScriptPath;
        private string _currentDeploymentType = "";
        private bool _modifyMode;
        private CancellationTokenSource _deployCts;
        private Process _deployProcess;
        private string _deployCancelFile;
        /// <summary>
        /// Created signaled, so a Wait on it returns at once until Reset is called; Set releases
        /// waiting code again.
        /// </summary>
        private readonly ManualResetEventSlim _createPause = new ManualResetEventSlim(true);
        private CancellationTokenSource _createCts;
        /// <summary>
        /// Starts at DateTime.MinValue until a start time is recorded.
        /// </summary>
        private DateTime _pkgCreateStartTime = DateTime.MinValue;

        // ── Drag & drop state for script blocks ───────────────────────
        private bool _isDragging;
        private bool _wpfLnkDropHandled;
        private bool _dragPending;
        private Point _dragStartPoint;       // original mouse-down position
        private System.Windows.Shapes.Line _dragIndicator;
        /// <summary>
        /// These line indices start at -1, which is outside any zero-based line index.
        /// </summary>
        private int _arrowAnchorLine = -1;
        private int _dragLine = -1;
        private int _dragSourceStart = -1;
        private int _dragSourceEnd = -1;
        private int _dragTargetLine = -1;
        private int _savedSelStartLine = -1;
        private int _savedSelEndLine = -1;

        // ── Script tab state ──────────────────────────────────────────
        private bool _scriptDirty;
        /// <summary>
        /// Replaced wholesale by LoadAdtFunctions, which leaves it sorted by Name.
        /// </summary>
        private List<AdtFunction> _allFunctions = new List<AdtFunction>();
        private List<AdtFunction> _filteredFuncs = new List<AdtFunction>();
        private AdtFunction _selectedFunc;
        private readonly Dictionary<string, FrameworkElement> _paramControls = new();
        private TextBox _varNameControl;
        private bool _syncingParams;
        private bool _flushingToScript;
        private bool _resetPanelOnNextBlank;
        private int _syncLineIndex = -1;
        private ScrollViewer _col2ScrollViewer;
        private DispatcherTimer _syncTimer;
        /// <summary>
        /// Each entry is a full text snapshot paired with its caret offset; the stacks pop the most
        /// recent snapshot first.
        /// </summary>
        private readonly Stack<(string Text, int CaretPos)> _undoStack = new Stack<(string, int)>();
        private readonly Stack<(string Text, int CaretPos)> _redoStack = new Stack<(string, int)>();
        private readonly Dictionary<string, string> _helpCache = new Dictionary<string, string>();
        private bool _suppressUndoCapture;
        private int _currentHighlightLine = -1;
        private List<int> _searchMatches = new List<int>();
        private int _searchIndex = -1;
        private string _lastSearchTerm = "";
        private string _psm1SourcePath;
        /// <summary>
        /// Starts as a default instance so it is never null. ApplyCreatePackageConfig replaces it
        /// only when a config file was read successfully.
        /// </summary>
        private CreatePackageConfig _cfg = new CreatePackageConfig();

        // ── Shell folder picker ───────────────────────────────────────
        private const uint FOS_PICKFOLDERS = 0x20;
        /// <summary>
        /// Windows shell dialog option and display-name flags; the option flags are combined with
        /// bitwise OR.
        /// </summary>
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint FOS_NOCHANGEDIR = 0x8;
        private const uint FOS_ALLOWMULTISELECT = 0x200;
        private const uint SFGAO_FOLDER = 0x20000000;
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// With PreserveSig = false, a failing HRESULT is thrown as an exception instead of being
        /// returned. The riid Guid selects the interface returned in ppv.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string pszPath, IntPtr pbc, [In] ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

        // ── Silent switches ───────────────────────────────────────────
        private const int SwitchFetchParallel = 12;
        private const bool SwitchInferUninstall = true;
        private bool _swBusy;
        /// <summary>
        /// Static, so the list is shared by every instance of this page.
        /// </summary>
        private static List<SilentSwitchEntry> _silentSwitches;

        /// <summary>
        /// InitializeComponent must run first so the named controls used below exist. After the
        /// function list loads, the script tab and the save button start disabled.
        /// </summary>
        public CreatePackagePage()
        {
            InitializeComponent();
            TxtScriptDate.Text = string.Empty; // preset intentionally omitted
            LoadAdtFunctions();
            SetScriptTabEnabled(false);
            if (BtnInfoSave != null) BtnInfoSave.IsEnabled = false;
            // A page is loaded again each time it is navigated to; the handlers and context menus
            // are wired on the first Loaded only.
            bool wired = false;
            // The wired flag is captured by this lambda; it lives per page instance and blocks
            // duplicate subscriptions on later Loaded events.
            Loaded += (_, _) =>
            {
                if (wired) return;
                wired = true;
                AttachCaretHandlerToAllTextBoxes(this);
                PreviewMouseLeftButtonDown += Page_PreviewMouseLeftButtonDown;
                // Rebuilds the parameter panel whenever the page becomes visible with a function
                // selected. Errors are swallowed so a failed rebuild cannot break the visibility
                // change.
                IsVisibleChanged += (_, ev) =>
                {
                    if (IsVisible && _selectedFunc != null)
                    {
                        try { BuildParamPanel(_selectedFunc); } catch { }
                    }
                };
                // Both forms are renamed because the required-field label carries a trailing
                // asterisk. Matching is trimmed and case-insensitive.
                RenameLabelByText(this, "Template or Package Folder", "PSADT Template Folder");
                RenameLabelByText(this, "Template or Package Folder *", "PSADT Template Folder *");

                // Runs inside the wired guard, so each Clear button gets exactly one Click
                // handler.
                WireNamedButton("BtnClearTemplate", ClearTemplatePath_Click);
                WireNamedButton("BtnClearSource", ClearSourcePath_Click);
                WireNamedButton("BtnClearMainFile", ClearMainFile_Click);
                WireNamedButton("BtnClearOutput", ClearOutputPath_Click);

                // .lnk drag-drop on the script editor
                if (TxtScript != null)
                    TxtScript.AddHandler(UIElement.DropEvent, new DragEventHandler(TxtScript_LnkDrop), handledEventsToo: true);

                // Page-wide preview drag-over handler.
                AddHandler(UIElement.PreviewDragOverEvent, new DragEventHandler(Page_PreviewDragOver), handledEventsToo: true);
            };

        }

        /// <summary>
        /// Looks in the XAML namescope first, then falls back to a visual-tree search by Name. If
        /// neither finds a Button, no handler is attached.
        /// </summary>
        private void WireNamedButton(string name, RoutedEventHandler handler)
        {
            var btn = FindName(name) as Button;
            if (btn != null) { btn.Click += handler; return; }
            var found = FindVisualChild<Button>(this, name);
            if (found != null) found.Click += handler;
        }

        /// <summary>
        /// Depth-first walk. A match among the direct children stops the scan at that level, but
        /// return exits only the current recursion, so ancestors keep scanning their later
        /// children. Matches in separate branches can therefore all be renamed. A Label is matched
        /// only when its Content is a string.
        /// </summary>
        private static void RenameLabelByText(DependencyObject root, string oldText, string newText)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock tb && string.Equals(tb.Text.Trim(), oldText.Trim(), StringComparison.OrdinalIgnoreCase))
                { tb.Text = newText; return; }
                if (child is Label lbl && lbl.Content is string s && string.Equals(s.Trim(), oldText.Trim(), StringComparison.OrdinalIgnoreCase))
                { lbl.Content = newText; return; }
                RenameLabelByText(child, oldText, newText);
            }
        }

        /// <summary>
        /// Pre-order depth-first search that returns the first element of type T with this Name, or
        /// null. It only sees elements already present in the visual tree.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T fe && fe.Name == name) return fe;
                var found = FindVisualChild<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private void Page_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // If focus is in a TextBox and has a selection, clicking inside it collapses the
            // selection and moves the caret instead of starting a drag.
            if (Keyboard.FocusedElement is not TextBox tb) return;
            if (tb.SelectionLength == 0) return;
            var pos = e.GetPosition(tb);
            // Bounds are tested in the TextBox's own coordinates. A click outside it, for example
            // on a button, leaves the selection intact.
            bool insideTb = pos.X >= 0 && pos.X <= tb.ActualWidth && pos.Y >= 0 && pos.Y <= tb.ActualHeight;
            if (insideTb)
                tb.SelectionLength = 0; // collapse selection, keep focus, caret will follow click
        }

        /// <summary>
        /// Recursion stops at each TextBox, so TextBoxes nested inside another TextBox's template
        /// are not visited. Each call adds the handler again and replaces any existing ContextMenu,
        /// which is why it runs only on the first Loaded.
        /// </summary>
        private void AttachCaretHandlerToAllTextBoxes(DependencyObject parent)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBox tb)
                {
                    tb.PreviewMouseLeftButtonDown += PathBox_PreviewMouseLeftButtonDown;
                    tb.ContextMenu = BuildTextBoxContextMenu(tb);
                }
                else AttachCaretHandlerToAllTextBoxes(child);
            }
        }

        /// <summary>
        /// CtxItem, declared after the return, is a local function; it captures menu and itemStyle.
        /// Styles are applied only when the resources are found.
        /// </summary>
        private ContextMenu BuildTextBoxContextMenu(TextBox tb)
        {
            Separator MakeSep() => new Separator { Margin = new Thickness(0, 2, 0, 2) };

            var menu = new ContextMenu();
            var menuStyle = TryFindResource("TxtBoxContextMenuStyle") as Style;
            if (menuStyle != null) menu.Style = menuStyle;
            var itemStyle = TryFindResource("TxtBoxMenuItemStyle") as Style;

            menu.Items.Add(CtxItem("Cut", "✂", "Ctrl+X",
                () => tb.Cut(),
                () => !tb.IsReadOnly && tb.SelectionLength > 0));

            menu.Items.Add(CtxItem("Copy", "⧉", "Ctrl+C",
                () => tb.Copy(),
                () => tb.SelectionLength > 0));

            menu.Items.Add(CtxItem("Paste", "📋", "Ctrl+V",
                () => tb.Paste(),
                () => !tb.IsReadOnly && Clipboard.ContainsText()));

            menu.Items.Add(MakeSep());

            menu.Items.Add(CtxItem("Select All", "⬛", "Ctrl+A",
                () => tb.SelectAll(),
                () => tb.Text.Length > 0));

            // The action re-checks IsReadOnly, so Delete never edits a read-only box even if
            // invoked while enabled.
            menu.Items.Add(CtxItem("Delete", "🗑", "Del",
                () => { if (!tb.IsReadOnly) tb.SelectedText = ""; },
                () => !tb.IsReadOnly && tb.SelectionLength > 0));

            menu.Items.Add(MakeSep());

            menu.Items.Add(CtxItem("Undo", "↩", "Ctrl+Z",
                () => tb.Undo(),
                () => tb.CanUndo));

            menu.Items.Add(CtxItem("Redo", "↪", "Ctrl+Y",
                () => tb.Redo(),
                () => tb.CanRedo));

            return menu;

            MenuItem CtxItem(string hdr, string icon, string gesture,
                Action act, Func<bool> canExec)
            {
                // IsEnabled is computed once at creation, then refreshed by the Opened handler
                // below so each item reflects the selection, clipboard and undo state at the
                // moment the menu opens.
                var mi = new MenuItem
                {
                    Header = hdr,
                    Icon = new TextBlock { Text = icon, FontSize = 11, Foreground = Brushes.White },
                    InputGestureText = gesture,
                    IsEnabled = canExec()
                };
                if (itemStyle != null) mi.Style = itemStyle;
                menu.Opened += (s, e) => mi.IsEnabled = canExec();
                mi.Click += (s, e) => act();
                return mi;
            }
        }




        /// <summary>
        /// A disabled tab is also dimmed to 40% opacity.
        /// </summary>
        private void SetScriptTabEnabled(bool enabled)
        {
            if (BtnTabScript == null) return;
            BtnTabScript.IsEnabled = enabled;
            BtnTabScript.Opacity = enabled ? 1.0 : 0.40;
        }

        // Info tab boutons action (Browse, Refresh, Cancel) bloqués pendant un build.
        private void SetInfoButtonsEnabled(bool enabled)
        {
            if (BtnRefreshConfig != null) BtnRefreshConfig.IsEnabled = enabled;
            if (BtnBrowseTemplate != null) BtnBrowseTemplate.IsEnabled = enabled;
            if (BtnBrowseSource != null) BtnBrowseSource.IsEnabled = enabled;
            if (BtnBrowseMainFile != null) BtnBrowseMainFile.IsEnabled = enabled;
            if (BtnBrowseOutput != null) BtnBrowseOutput.IsEnabled = enabled;
            // BtnCancelCreate : actif uniquement pendant un build (inverse d'enabled).
            if (BtnCancelCreate != null) BtnCancelCreate.IsEnabled = !enabled;
            // Each box is null-checked individually so a missing control does not stop the rest
            // from toggling.
            foreach (var tb in new[] { TxtTemplatePath, TxtSourcePath, TxtMainFile, TxtOutputPath,
                TxtAppVendor, TxtAppName, TxtAppVersion, TxtAppArch, TxtAppLang,
                TxtAppRevision, TxtSuccessExitCodes, TxtRebootExitCodes, TxtAppProcesses,
                TxtScriptVersion, TxtScriptDate, TxtScriptAuthor, TxtRequireAdmin,
                TxtInstallName, TxtInstallTitle, TxtPackageName })
            {
                if (tb != null) tb.IsEnabled = enabled;
            }
            if (PrgHeaderProgress != null)
                PrgHeaderProgress.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        }



        private bool _scriptExpanded = false;
        private OverlayVisualHost _searchOverlay;

        private void BtnTabInfo_Click(object sender, RoutedEventArgs e) => ActivateTab(false);
        private void BtnTabScript_Click(object sender, RoutedEventArgs e) => ActivateTab(true);

        /// <summary>
        /// The active tab's indicator border, background and text take theme resource references so
        /// they follow theme changes. The inactive tab gets fixed transparent brushes and the
        /// secondary text brush.
        /// </summary>
        private void ActivateTab(bool showScript)
        {
            TabInfoContent.Visibility = showScript ? Visibility.Collapsed : Visibility.Visible;
            TabScriptContent.Visibility = showScript ? Visibility.Visible : Visibility.Collapsed;
            if (showScript)
            {
                TabInfoIndicator.BorderBrush = new SolidColorBrush(Colors.Transparent);
                TabScriptIndicator.SetResourceReference(Border.BorderBrushProperty, "AccentBlueBrush");
            }
            else
            {
                TabInfoIndicator.SetResourceReference(Border.BorderBrushProperty, "AccentBlueBrush");
                TabScriptIndicator.BorderBrush = new SolidColorBrush(Colors.Transparent);
            }
            if (showScript)
            {
                BtnTabInfo.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
                BtnTabScript.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            }
            else
            {
                BtnTabInfo.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
                BtnTabScript.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            }
            if (showScript)
            {
                TabInfoIndicator.Background = new SolidColorBrush(Colors.Transparent);
                TabScriptIndicator.SetResourceReference(Border.BackgroundProperty, "TabScriptBgBrush");
            }
            else
            {
                TabInfoIndicator.SetResourceReference(Border.BackgroundProperty, "TabInfoBgBrush");
                TabScriptIndicator.Background = new SolidColorBrush(Colors.Transparent);
            }
            if (ScriptToolbarScroll != null) ScriptToolbarScroll.Visibility = showScript ? Visibility.Visible : Visibility.Collapsed;
            if (InfoToolbar != null) InfoToolbar.Visibility = showScript ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Tries three sources in order: the embedded resource, then a physical file, then the
        /// built-in list. A source that throws or yields zero entries falls through to the next.
        /// The result is sorted, then an empty filter string is passed to ApplyCmdFilter.
        /// </summary>
        private void LoadAdtFunctions()
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Try embedded resource
            try
            {
                var asm  = Assembly.GetExecutingAssembly();
                // Picks the first manifest resource whose name ends with Commands.json, ignoring
                // case.
                var resName = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("Commands.json", StringComparison.OrdinalIgnoreCase));
                if (resName != null)
                {
                    using var stream = asm.GetManifestResourceStream(resName);
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream);
                        var json = reader.ReadToEnd();
                        // A JSON null becomes an empty list, so the Count checks below still
                        // apply.
                        _allFunctions = JsonSerializer.Deserialize<List<AdtFunction>>(json, options) ?? new List<AdtFunction>();
                    }
                }
            }
            catch { }

            // Fallback : fichier physique
            if (_allFunctions.Count == 0)
            {
                try
                {
                    // Checks next to the assembly first, then the application base directory. The
                    // loop breaks on the first existing file even if it deserializes to no
                    // entries, in which case the built-in list is used.
                    var candidates = new[]
                    {
                        Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Resources", "Commands.json"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Commands.json"),
                    };
                    foreach (var p in candidates)
                        if (File.Exists(p))
                        { _allFunctions = JsonSerializer.Deserialize<List<AdtFunction>>(File.ReadAllText(p), options) ?? new List<AdtFunction>(); break; }
                }
                catch { }
            }

            // Last resort: built-in list
            if (_allFunctions.Count == 0) _allFunctions = BuiltInFunctions();

            // OrderBy keeps the original order of equal names and compares with the default
            // culture-sensitive string comparer.
            _allFunctions = _allFunctions.OrderBy(f => f.Name).ToList();
            ApplyCmdFilter("");
        }

        /// <summary>
        /// Reads CreatePackage.json afresh, tolerating single-backslash paths. Returns null when
        /// the file is missing or cannot be parsed.
        /// </summary>
        private static CreatePackageConfig? ReadCreatePackageConfigFresh()
        {
            // A missing file returns null here; any read or parse failure returns null from the
            // catch.
            var path = GetCreatePackageConfigPath();
            try
            {
                if (!File.Exists(path)) return null;
                var json = File.ReadAllText(path);
                // Tolerate single-backslash paths.
                var sanitized = new StringBuilder(json.Length + 16);
                bool inStr = false;
                for (int i = 0; i < json.Length; i++)
                {
                    char c = json[i];
                    // A quote toggles string mode unless the preceding character is a backslash,
                    // so only backslashes inside strings are rewritten.
                    if (c == '"' && (i == 0 || json[i - 1] != '\\')) inStr = !inStr;
                    if (inStr && c == '\\' && i + 1 < json.Length)
                    {
                        char next = json[i + 1];
                        // Only a quote, backslash, slash or \u followed by four hex digits is kept
                        // as an escape. Any other single backslash, such as in "C:\new", is doubled.
                        bool valid = next is '"' or '\\' or '/'
                            || (next == 'u' && i + 5 < json.Length && Uri.IsHexDigit(json[i + 2]) && Uri.IsHexDigit(json[i + 3])
                                && Uri.IsHexDigit(json[i + 4]) && Uri.IsHexDigit(json[i + 5]));
                        // i++ skips the escaped character, so an escaped quote does not toggle
                        // string mode and an escaped backslash is not examined again.
                        if (valid) { sanitized.Append(c); sanitized.Append(next); i++; }
                        else sanitized.Append("\\\\");
                    }
                    else sanitized.Append(c);
                }
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<CreatePackageConfig>(sanitized.ToString(), opts);
            }
            catch { return null; }
        }

        /// <summary>Charge la configuration spécifique à la Création de Package depuis le JSON.</summary>
        internal void ApplyCreatePackageConfig()
        {
            try
            {
                var cfg = ReadCreatePackageConfigFresh();
                if (cfg == null) return;
                _cfg = cfg;
                var template = !string.IsNullOrWhiteSpace(cfg.PSADTTemplateFolder) ? cfg.PSADTTemplateFolder : cfg.TemplateFolder;
                if (!string.IsNullOrWhiteSpace(template)) TxtTemplatePath.Text = template.Trim();
                if (!string.IsNullOrWhiteSpace(cfg.PackageOutputFolder)) TxtOutputPath.Text = cfg.PackageOutputFolder.Trim();
                var source = !string.IsNullOrWhiteSpace(cfg.SourceFolder) ? cfg.SourceFolder : cfg.SourcePath;
                if (!string.IsNullOrWhiteSpace(source))
                {
                    string src = source.Trim();
                    TxtSourcePath.Text = src;
                    // Auto-fill Main File when the source holds or is a single installer file.
                    if (Directory.Exists(src))
                    {
                        // Only the top level is searched, and extensions are compared
                        // case-insensitively. Example: setup.exe with readme.txt selects
                        // setup.exe. Either setup.exe with setup.msi, or no installer at all,
                        // leaves Main File untouched.
                        var installers = Directory.GetFiles(src, "*.*", SearchOption.TopDirectoryOnly)
                                                .Where(f => { var x = Path.GetExtension(f).ToLowerInvariant(); return x == ".exe" || x == ".msi"; })
                                                .ToArray();
                        // Main File is set before FetchAndApplyFileInfo runs on the same path.
                        if (installers.Length == 1) { TxtMainFile.Text = installers[0]; FetchAndApplyFileInfo(installers[0]); }
                    }
                    else if (File.Exists(src))
                    {
                        var ext = Path.GetExtension(src).ToLowerInvariant();
                        if (ext == ".exe" || ext == ".msi") { TxtMainFile.Text = src; FetchAndApplyFileInfo(src); }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefers a fixed path under Program Files. Otherwise it returns the Resources path next
        /// to the assembly without checking that the file exists; the caller checks.
        /// </summary>
        private static string GetCreatePackageConfigPath()
        {
            var installedPath = @"C:\Program Files\Solvelix\SwiftPack Studio\Templates\CreatePackage.json";
            if (File.Exists(installedPath))
                return installedPath;

            return Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                "Resources", "CreatePackage.json");
        }
    }
}
