/*
 * Holds the page's static state and helpers, and builds its whole control tree in code. The static
 * pending-value fields and the selected app entry belong to the type rather than to an instance,
 * so they outlive navigation away from the page. Pure string helpers serve the rest of the page:
 * they read a source folder out of a text file, split uninstall strings, rewrite PowerShell
 * commands and build a title from EXE metadata or an installed-program entry. InitializeComponent
 * fills the control fields through BuildMsiTab, BuildExeTab and the small Make helpers. It then
 * names and registers each of those fields so they can be found by name.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        #region Constants

        // Static: survives navigation away and back
        private static bool _localShowMessageBox = true;

        // Static backing for pending values.
        internal static string _staticPendingTemplateFolder                 = "";
        /// <summary>
        /// Like the rest of this block, these values are static and shared by every instance of the
        /// page; string fields default to empty and the yes/no flags below default to "No".
        /// </summary>
        internal static bool   _staticPendingAppTemplateFolderEnabled       = false;
        internal static string _staticPendingCreateIntunewin                = "";
        internal static string _staticPendingPublishToIntune                = "";
        internal static string _staticPendingAssignToGroup                  = "";
        internal static string _staticPendingMsiInstallArgs                 = "";
        internal static string _staticPendingMsiUninstallArgs               = "";
        internal static string _staticPendingDeploymentType                 = "";
        internal static string _staticPendingDetectionType                  = "";
        internal static string _staticPendingDetTypeMSI                     = "";
        internal static string _staticPendingDetTypeFile                    = "";
        internal static string _staticPendingDetTypeRegistry                = "";
        internal static string _staticPendingDetTypeScript                  = "";
        internal static string _staticPendingRulesFormat                    = "";
        internal static string _staticPendingDescription                    = "";
        internal static string _staticPendingGroupName                      = "";
        internal static string _staticPendingDependency1                    = "";
        /// <summary>
        /// Each dependency slot is paired with its own auto-install flag, and each supersedence
        /// slot below with its own uninstall-previous flag, four slots each.
        /// </summary>
        internal static string _staticPendingAutoInstallDependency1         = "No";
        internal static string _staticPendingDependency2                    = "";
        internal static string _staticPendingAutoInstallDependency2         = "No";
        internal static string _staticPendingDependency3                    = "";
        internal static string _staticPendingAutoInstallDependency3         = "No";
        internal static string _staticPendingDependency4                    = "";
        internal static string _staticPendingAutoInstallDependency4         = "No";
        internal static string _staticPendingSupersedence1                  = "";
        internal static string _staticPendingUninstallPreviousVersion1      = "No";
        internal static string _staticPendingSupersedence2                  = "";
        internal static string _staticPendingUninstallPreviousVersion2      = "No";
        internal static string _staticPendingSupersedence3                  = "";
        internal static string _staticPendingUninstallPreviousVersion3      = "No";
        internal static string _staticPendingSupersedence4                  = "";
        internal static string _staticPendingUninstallPreviousVersion4      = "No";
        internal static string _staticPendingPackageOutputFolder            = "";
        internal static string _staticPendingCreateMst                      = "";
        internal static string _staticPendingRemoveDesktopShortcut          = "";
        internal static string _staticPendingPackageTemplateFolder          = "";
        internal static string _staticPendingInstallPackage                 = "";
        internal static string _staticPendingUninstallPackage               = "";
        internal static string _staticPendingAddInstallName                 = "";
        internal static string _staticPendingAddInstallTitle                = "";
        internal static string _staticPendingAddNoModify                    = "";
        internal static string _staticPendingAddNoRepair                    = "";
        internal static string _staticPendingAddNoRemove                    = "";
        /// <summary>
        /// Null means there are no pending Intune overrides, as opposed to an override object with
        /// empty values.
        /// </summary>
        internal static AutoIntuneSettingsOverride? _staticPendingIntuneOverrides = null;

        // Config file paths
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Solvelix", "SwiftPack Studio", "Templates", "AutoPackage.json");

        /// <summary>
        /// Resolved once when the type is initialized, next to AutoPackage.json under the same
        /// Program Files Templates folder.
        /// </summary>
        private static readonly string IntuneSettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Solvelix", "SwiftPack Studio", "Templates", "IntuneSettings.json");

        #endregion

        #region Static Helpers

        /// <summary>
        /// Null is treated as empty, and every Unicode whitespace character is dropped, not just
        /// the ends: " a b\tc " becomes "abc".
        /// </summary>
        internal static string RemoveWhitespace(string t) => new string((t ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

        /// <summary>
        /// Returns the first usable value found, scanning lines in file order and, within a line,
        /// the keys in array order. A blank path, a missing file or no match gives "".
        /// </summary>
        internal static string ReadSourceFolderFromFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            var keys = new[] { "Folder:", "SourcePath", "EXE src (ExeTxtSource)", "MSI src" };
            foreach (string line in File.ReadLines(path))
            {
                foreach (string key in keys)
                {
                    // Matching is case-insensitive and may hit anywhere in the line, so a key
                    // buried in other text still counts.
                    int ki = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                    if (ki >= 0)
                    {
                        // For "Folder:" the start is moved back one so the key's own colon is
                        // found; for the other keys the search starts just past the key. Example:
                        // "MSI src: C:\Pkg\a.msi" finds the colon at index 7.
                        int colon = line.IndexOf(':', ki + key.Length - (key.EndsWith(":") ? 1 : 0));
                        if (colon >= 0)
                        {
                            string val = line.Substring(colon + 1).Trim();
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                // A value with an extension is taken as a file path and reduced to
                                // its folder, so "C:\Pkg\a.msi" yields "C:\Pkg". If the path call
                                // throws, the value is kept as it is.
                                try { if (!string.IsNullOrWhiteSpace(Path.GetExtension(val))) val = Path.GetDirectoryName(val) ?? val; }
                                catch (Exception) { }
                                // A bare file name such as "a.msi" has an empty directory, so this
                                // check fails and scanning goes on with the next key and line.
                                if (!string.IsNullOrWhiteSpace(val)) return val;
                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the publisher if it is non-blank, else the selection if that is non-blank, else
        /// ""; null is never returned.
        /// </summary>
        internal static string PublisherOrSelected(string? pub, string? sel) => string.IsNullOrWhiteSpace(pub) ? (string.IsNullOrWhiteSpace(sel) ? "" : sel) : pub;

        /// <summary>
        /// Only a command that starts with powershell.exe (leading whitespace allowed) is
        /// rewritten, to the Sysnative path that lets a 32-bit process reach 64-bit PowerShell. A
        /// command that already begins with a full path is left unchanged.
        /// </summary>
        internal static string UseSysnativePowerShell(string cmd)
        {
            string s = cmd ?? "";
            if (!s.TrimStart().StartsWith("powershell.exe", StringComparison.OrdinalIgnoreCase)) return s;
            // After the StartsWith check, the first occurrence is the leading one, so the leading
            // whitespace and the arguments are kept. Example: "powershell.exe -File x.ps1" becomes
            // "%SystemRoot%\Sysnative\WindowsPowerShell\v1.0\powershell.exe -File x.ps1".
            int pe = s.IndexOf("powershell.exe", StringComparison.OrdinalIgnoreCase);
            return s.Substring(0, pe) + "%SystemRoot%\\Sysnative\\WindowsPowerShell\\v1.0\\powershell.exe"
                + s.Substring(pe + "powershell.exe".Length);
        }

        /// <summary>
        /// Unlike PublisherOrSelected, the fallback is returned even when it is itself blank; only
        /// null is turned into "".
        /// </summary>
        internal static string ValueOrFallback(string? a, string? b) => string.IsNullOrWhiteSpace(a) ? (b ?? "") : a;

        /// <summary>
        /// Only direct RadioButton children are hooked. Each call adds another subscription, so
        /// hooking the same panel twice runs the handler twice per check.
        /// </summary>
        internal static void HookRadioButtonsChecked(StackPanel? sp, RoutedEventHandler h)
        {
            if (sp == null) return;
            foreach (RadioButton rb in sp.Children.OfType<RadioButton>()) rb.Checked += h;
        }

        private static void AddMstPropertyIfMissing(string name, string value, ref MstContext a)
        {
            // Existing names are trimmed and compared case-insensitively and null entries are
            // skipped; the new name is added as given, untrimmed.
            if (!a.mstProps.Any(mp => mp != null && string.Equals(mp.Property?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                a.mstProps.Add(new AutoMstProperty { Property = name, Value = value });
        }

        // App card currently selected for editing. Static so it survives page navigation.
        internal static AutoPackageAppEntry? _staticSelectedApp = null;

        /// <summary>
        /// These flags are static like the pending values, so a flag set before navigating away is
        /// still set when a page instance reads it later.
        /// </summary>
        private static bool _autoTriggerSave    = false;
        private static bool _autoTriggerPublish = false;
        // Deferred uninstall source command
        private static string _staticDeferredUninstallSourceCmd  = "";
        /// <summary>
        /// Kept together with the deferred command above, for a deferred uninstall source that is
        /// resolved later.
        /// </summary>
        private static bool   _staticDeferredUninstallSourceLazy = false;
        private static string _staticDeferredUninstallSourceLazyArgs = "";

        /// <summary>
        /// A missing key falls back to Gray. The explicit cast means a resource of another type
        /// stored under the key throws instead of falling back.
        /// </summary>
        internal static System.Windows.Media.Brush GetThemeBrush(string key) =>
            (System.Windows.Media.Brush?)Application.Current.TryFindResource(key) ?? Brushes.Gray;

        #endregion

        /// <summary>
        /// The title comes back as a comment line indented four spaces with "# ". An
        /// installed-program entry takes priority over the EXE's own version resource, and the
        /// uninstall string is only filled from that entry.
        /// </summary>
        internal static (string Title, string Uninstall) GetExeTitleAndUninstall(string exePath)
        {
            string company = "", product = "", version = "";
            // A missing file or an unreadable version resource leaves company, product and version
            // blank rather than failing.
            if (File.Exists(exePath))
            {
                try
                {
                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                    company = vi.CompanyName?.Trim()    ?? "";
                    product = vi.ProductName?.Trim()    ?? "";
                    // ProductVersion wins whenever it is non-null, even if it is empty;
                    // FileVersion is only used when ProductVersion is null.
                    version = (vi.ProductVersion ?? vi.FileVersion)?.Trim() ?? "";
                }
                catch (Exception) { }
            }
            // This base name is only the lookup hint; when the product name is blank, "setup.exe"
            // gives "setup".
            string titleBase = !string.IsNullOrWhiteSpace(product) ? product : Path.GetFileNameWithoutExtension(exePath);

            // First look up the installed program entry.
            var pkgInfo = LookupInstalledByExe(exePath, titleBase);
            // The installed entry is used only when its DisplayName is non-blank; otherwise the
            // EXE metadata path below applies.
            if (pkgInfo != null && !string.IsNullOrWhiteSpace(pkgInfo.DisplayName))
            {
                var titleParts = new[] { pkgInfo.Publisher, pkgInfo.DisplayName, pkgInfo.DisplayVersion }
                    .Where(p => !string.IsNullOrWhiteSpace(p));
                // The quiet uninstall string is preferred; the plain one is used when the quiet
                // one is blank.
                string uninst = !string.IsNullOrWhiteSpace(pkgInfo.QuietUninstallString)
                    ? pkgInfo.QuietUninstallString
                    : pkgInfo.UninstallString;
                // Blank parts are skipped, so publisher "Pub", name "App" and version "1.2" give "
                // # Pub App 1.2".
                return ($"    # {string.Join(" ", titleParts)}", uninst);
            }

            // Fallback: derive from the EXE's own version resource.
            var parts = new[] { company, product, version }.Where(p => !string.IsNullOrWhiteSpace(p));
            // With company "Pub", product "App" and no version this gives "    # Pub App"; when
            // all three are blank the file name with its extension is used.
            string title = (parts.Any() ? $"    # {string.Join(" ", parts)}" : $"    # {Path.GetFileName(exePath)}");
            return (title, "");
        }

        /// <summary>Splits an uninstall string into (program, args). Handles quoted EXE paths.</summary>
        internal static (string Program, string Args) SplitUninstallString(string uninstStr)
        {
            // The caller must pass a non-null string, since Trim is called on it directly.
            string trimmed = uninstStr.Trim();
            string args = "";
            if (trimmed.StartsWith("\""))
            {
                // The search starts at 1 so the opening quote is not matched as the closing one.
                int closeQuote = trimmed.IndexOf('"', 1);
                if (closeQuote > 1)
                {
                    args = trimmed.Substring(closeQuote + 1).Trim();
                    trimmed = trimmed.Substring(1, closeQuote - 1);
                }
            }
            else
            {
                // Unquoted: locate ".exe"; everything before it is the program, rest is args.
                int exeEnd = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // The first ".exe" decides the split: "MsiExec.exe /X{id}" gives ("MsiExec.exe",
                // "/X{id}"). A string without ".exe" is returned whole as the program with empty
                // args.
                if (exeEnd >= 0)
                {
                    args = trimmed.Substring(exeEnd + 4).Trim();
                    trimmed = trimmed.Substring(0, exeEnd + 4);
                }
            }
            return (trimmed, args);
        }

        #region Layout

        /// <summary>
        /// Set in InitializeComponent and its tab builders before any handler can run; null! only
        /// silences the nullable warning until then. Each field here that holds an element ends up
        /// named and registered under its own field name.
        /// </summary>
        internal Border TabDownloadIndicator = null!;
        internal Button BtnTabDownload = null!;
        internal Border TabPackageIndicator = null!;
        internal Button BtnTabPackage = null!;
        internal Border TabExecuteIndicator = null!;
        internal Button BtnTabExecute = null!;
        internal Border TabIntunewinIndicator = null!;
        internal Button BtnTabIntunewin = null!;
        internal Border TabPublishIndicator = null!;
        internal Button BtnTabPublish = null!;
        internal Border TabDocumentIndicator = null!;
        internal Button BtnTabDocument = null!;
        internal Border PkgToolbarCard = null!;
        internal TextBox HdrTxtSource = null!;
        internal Button HdrBtnCancelSource = null!;
        internal Button HdrBtnBrowseFile = null!;
        internal Button HdrBtnBrowseFolder = null!;
        internal Button BtnCreate = null!;
        internal Button BtnRefresh = null!;
        internal Button BtnClearAll = null!;
        internal Button BtnCancel = null!;
        internal TextBlock TxtStatus = null!;
        internal ProgressBar PrgProgress = null!;
        internal Frame FrameDownload = null!;
        internal Frame FrameExecute = null!;
        internal Frame FramePublish = null!;
        internal Frame FrameDocument = null!;
        internal Frame FrameIntunewin = null!;
        internal Border PkgContentCard = null!;
        internal TabControl MainTabControl = null!;
        internal TabItem TabMsi = null!;
        internal TextBox TxtSource = null!;
        internal TextBlock TxtSourceError = null!;
        internal TextBox TxtTemplateFolder = null!;
        internal Button BtnClearTemplate = null!;
        internal Button BtnBrowseTemplate = null!;
        internal TextBox TxtMsiArgumentList = null!;
        internal TextBox TxtAdditionalArgs = null!;
        internal StackPanel CmbCreateMst = null!;
        internal StackPanel CmbRemoveDesktop = null!;
        internal TextBox TxtAppName = null!;
        internal TextBox TxtPublisher = null!;
        internal TextBox TxtAppVersion = null!;
        internal TextBox TxtAppRevision = null!;
        internal TextBox TxtProductCode = null!;
        internal TextBox TxtPackageName = null!;
        internal TextBlock LblCloseApps = null!;
        internal TextBox TxtCloseApps = null!;
        internal Border PanelCloseApps = null!;
        internal Border PanelDeploySection = null!;
        internal TextBlock LblInstallCmd = null!;
        internal Grid GridInstallCmd = null!;
        internal TextBox TxtInstallCmd = null!;
        internal TextBlock LblUninstallCmd = null!;
        internal Grid GridUninstallCmd = null!;
        internal TextBox TxtUninstallCmd = null!;
        internal Rectangle DividerBottom = null!;
        internal TabItem TabExe = null!;
        internal TextBox ExeTxtSource = null!;
        internal Button ExeBtnCancelSource = null!;
        internal Button ExeBtnBrowseFile = null!;
        internal Button ExeBtnBrowseFolder = null!;
        internal TextBlock ExeTxtSourceError = null!;
        internal TextBox ExeTxtUninstallSource = null!;
        internal Button ExeBtnCancelUninstallSource = null!;
        internal Button ExeBtnBrowseUninstallFile = null!;
        internal TextBox ExeTxtTemplateFolder = null!;
        internal Button ExeBtnClearTemplate = null!;
        internal Button ExeBtnBrowseTemplate = null!;
        internal TextBox ExeTxtInstallArgs = null!;
        internal TextBox ExeTxtUninstallArgs = null!;
        internal TextBox ExeTxtAppName = null!;
        internal TextBox ExeTxtPublisher = null!;
        internal TextBox ExeTxtAppVersion = null!;
        internal TextBox ExeTxtAppRevision = null!;
        internal TextBox ExeTxtPackageName = null!;
        internal TextBlock ExeLblCloseApps = null!;
        internal TextBox ExeTxtCloseApps = null!;
        internal TextBlock ExeLblInstallCmd = null!;
        internal Grid ExeGridInstallCmd = null!;
        internal TextBox ExeTxtInstallCmd = null!;
        internal TextBlock ExeLblUninstallCmd = null!;
        internal Grid ExeGridUninstallCmd = null!;
        internal TextBox ExeTxtUninstallCmd = null!;
        internal ScrollViewer PkgEventLogScroller = null!;
        internal TextBox PkgEventLog = null!;

        /// <summary>
        /// Four root rows: the step tab bar and the toolbar card size to content, the content area
        /// takes the rest, and the event log is fixed at 140. In the content grid the five step
        /// frames and the MSI/EXE card overlap in one cell, and the frames start collapsed. The
        /// registration loop must stay last, because fields still null at that point fail the
        /// FrameworkElement test and are skipped. Buttons created inline and never stored in a
        /// field are never named at all.
        /// </summary>
        private void InitializeComponent()
        {
            AllowDrop = true;
            PreviewDragOver += Page_DragOver;
            PreviewDrop += Page_Drop;

            var root = new Grid { Margin = new Thickness(8) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(140) });

            // Step tabs
            var tabBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            BtnTabDownload  = MakeButton("Download", BtnTabDownload_Click);
            TabDownloadIndicator  = MakeTabButton(tabBar, BtnTabDownload);
            BtnTabPackage   = MakeButton("Package", BtnTabPackage_Click);
            TabPackageIndicator   = MakeTabButton(tabBar, BtnTabPackage);
            BtnTabExecute   = MakeButton("Execute", BtnTabExecute_Click);
            TabExecuteIndicator   = MakeTabButton(tabBar, BtnTabExecute);
            BtnTabIntunewin = MakeButton("IntuneWin", BtnTabIntunewin_Click);
            TabIntunewinIndicator = MakeTabButton(tabBar, BtnTabIntunewin);
            BtnTabPublish   = MakeButton("Publish", BtnTabPublish_Click);
            TabPublishIndicator   = MakeTabButton(tabBar, BtnTabPublish);
            BtnTabDocument  = MakeButton("Document", BtnTabDocument_Click);
            TabDocumentIndicator  = MakeTabButton(tabBar, BtnTabDocument);
            Grid.SetRow(tabBar, 0);
            root.Children.Add(tabBar);

            // Toolbar
            var toolbar = new StackPanel();
            HdrTxtSource       = MakeTextBox(HdrTxtSource_TextChanged);
            HdrTxtSource.AllowDrop = true;
            HdrTxtSource.Drop += HdrTxtSource_Drop;
            HdrBtnCancelSource = MakeButton("✕", HdrBtnCancelSource_Click);
            HdrBtnBrowseFile   = MakeButton("Browse File", HdrBtnBrowseFile_Click);
            HdrBtnBrowseFolder = MakeButton("Browse Folder", HdrBtnBrowseFolder_Click);
            toolbar.Children.Add(MakeRow(HdrTxtSource, HdrBtnCancelSource, HdrBtnBrowseFile, HdrBtnBrowseFolder));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            BtnCreate   = MakeButton("Create", BtnCreate_Click);
            BtnRefresh  = MakeButton("Refresh", BtnRefresh_Click);
            BtnClearAll = MakeButton("Clear All", BtnClearAll_Click);
            BtnCancel   = MakeButton("Cancel", BtnCancel_Click);
            actions.Children.Add(BtnCreate);
            actions.Children.Add(BtnRefresh);
            actions.Children.Add(BtnClearAll);
            actions.Children.Add(BtnCancel);
            TxtStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            actions.Children.Add(TxtStatus);
            toolbar.Children.Add(actions);

            PrgProgress = new ProgressBar { Height = 4, Margin = new Thickness(0, 6, 0, 0), Minimum = 0, Maximum = 100 };
            toolbar.Children.Add(PrgProgress);

            PkgToolbarCard = new Border { Child = toolbar, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1) };
            Grid.SetRow(PkgToolbarCard, 1);
            root.Children.Add(PkgToolbarCard);

            // Content area: step frames and the package card
            var content = new Grid();
            FrameDownload  = MakeFrame();
            FrameExecute   = MakeFrame();
            FramePublish   = MakeFrame();
            FrameDocument  = MakeFrame();
            FrameIntunewin = MakeFrame();
            content.Children.Add(FrameDownload);
            content.Children.Add(FrameExecute);
            content.Children.Add(FramePublish);
            content.Children.Add(FrameDocument);
            content.Children.Add(FrameIntunewin);

            MainTabControl = new TabControl();
            TabMsi = new TabItem { Header = "MSI", Content = BuildMsiTab() };
            TabExe = new TabItem { Header = "EXE", Content = BuildExeTab() };
            MainTabControl.Items.Add(TabMsi);
            MainTabControl.Items.Add(TabExe);

            PkgContentCard = new Border { Child = MainTabControl, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1) };
            content.Children.Add(PkgContentCard);
            Grid.SetRow(content, 2);
            root.Children.Add(content);

            // Event log
            PkgEventLog = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0) };
            PkgEventLogScroller = new ScrollViewer
            {
                Content = PkgEventLog,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 6, 0, 0)
            };
            Grid.SetRow(PkgEventLogScroller, 3);
            root.Children.Add(PkgEventLogScroller);

            Content = root;

            // Every control field gets its field name and is registered in the page's name scope,
            // so FindName and the drop routing (which goes by TextBox name) find the controls
            // built here.
            NameScope.SetNameScope(this, new NameScope());
            foreach (var field in typeof(AutoPackagePage).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                if (field.Name.StartsWith("_") || field.GetValue(this) is not FrameworkElement element) continue;
                element.Name = field.Name;
                RegisterName(field.Name, element);
            }
        }

        /// <summary>
        /// Called from InitializeComponent before the naming loop. It assigns the MSI fields in the
        /// same top-to-bottom order in which they appear.
        /// </summary>
        private UIElement BuildMsiTab()
        {
            var panel = new StackPanel { Margin = new Thickness(8) };

            TxtSource = MakeTextBox(TxtSource_TextChanged);
            // Text-changed, drag-over and drop are wired separately, so typing, browsing and
            // dropping all arrive through these handlers.
            MakeDropTarget(TxtSource, TxtSource_DragOver, TxtSource_Drop);
            // The clear and browse buttons here are not kept in fields, so they are not named or
            // registered.
            AddLabeled(panel, "Source", MakeRow(TxtSource, MakeButton("✕", BtnCancelSource_Click),
                MakeButton("Browse File", BtnBrowseFile_Click), MakeButton("Browse Folder", BtnBrowseFolder_Click)));
            // Starts collapsed and takes no space until something makes it visible.
            TxtSourceError = new TextBlock { Foreground = Brushes.Red, Visibility = Visibility.Collapsed };
            panel.Children.Add(TxtSourceError);

            TxtTemplateFolder = MakeTextBox(TxtTemplateFolder_TextChanged);
            // The drag-over handler is shared with the EXE template box; only the drop handler
            // differs per tab.
            MakeDropTarget(TxtTemplateFolder, TemplateTxt_DragOver, MsiTemplateTxt_Drop);
            BtnClearTemplate  = MakeButton("✕", BtnClearTemplate_Click);
            BtnBrowseTemplate = MakeButton("Browse", BtnBrowseTemplate_Click);
            AddLabeled(panel, "Template Folder", MakeRow(TxtTemplateFolder, BtnClearTemplate, BtnBrowseTemplate));

            // Both argument boxes share one text-changed handler, so an edit to either one causes
            // the same reaction.
            TxtMsiArgumentList = MakeTextBox(MsiArgs_TextChanged);
            AddLabeled(panel, "MSI Argument List", MakeClearableField(TxtMsiArgumentList));
            TxtAdditionalArgs = MakeTextBox(MsiArgs_TextChanged);
            AddLabeled(panel, "Additional Arguments", MakeClearableField(TxtAdditionalArgs));

            CmbCreateMst = MakeYesNo("CreateMst");
            AddLabeled(panel, "Create MST", CmbCreateMst);
            CmbRemoveDesktop = MakeYesNo("RemoveDesktop");
            // Only the desktop-shortcut choice is hooked here; the Create MST pair gets no Checked
            // handler in this method.
            HookRadioButtonsChecked(CmbRemoveDesktop, CmbRemoveDesktop_Changed);
            AddLabeled(panel, "Remove Desktop Shortcut", CmbRemoveDesktop);

            TxtAppName = MakeTextBox(AppField_TextChanged);
            AddLabeled(panel, "Application Name", MakeClearableField(TxtAppName));
            TxtPublisher = MakeTextBox(AppField_TextChanged);
            AddLabeled(panel, "Publisher", MakeClearableField(TxtPublisher));
            TxtAppVersion = MakeTextBox(AppField_TextChanged);
            AddLabeled(panel, "Version", MakeClearableField(TxtAppVersion));
            TxtAppRevision = MakeTextBox(AppField_TextChanged);
            AddLabeled(panel, "Revision", MakeClearableField(TxtAppRevision));
            // Unlike the fields around it, the product code has no clear button.
            TxtProductCode = MakeTextBox(ProductCode_TextChanged);
            AddLabeled(panel, "Product Code", TxtProductCode);
            // A null handler means no text-changed subscription at all for this box.
            TxtPackageName = MakeTextBox(null);
            AddLabeled(panel, "Package Name", MakeClearableField(TxtPackageName));

            LblCloseApps = new TextBlock { Text = "Close Applications", Margin = new Thickness(0, 8, 0, 2) };
            panel.Children.Add(LblCloseApps);
            TxtCloseApps = MakeTextBox(null);
            panel.Children.Add(MakeClearableField(TxtCloseApps));
            // Added empty, as a placeholder directly below the close-applications field.
            PanelCloseApps = new Border();
            panel.Children.Add(PanelCloseApps);

            var deploy = new StackPanel();
            LblInstallCmd = new TextBlock { Text = "Install Command", Margin = new Thickness(0, 8, 0, 2) };
            deploy.Children.Add(LblInstallCmd);
            TxtInstallCmd = MakeTextBox(null);
            GridInstallCmd = MakeClearableField(TxtInstallCmd);
            deploy.Children.Add(GridInstallCmd);
            LblUninstallCmd = new TextBlock { Text = "Uninstall Command", Margin = new Thickness(0, 8, 0, 2) };
            deploy.Children.Add(LblUninstallCmd);
            TxtUninstallCmd = MakeTextBox(null);
            GridUninstallCmd = MakeClearableField(TxtUninstallCmd);
            deploy.Children.Add(GridUninstallCmd);
            // Wraps the install and uninstall command rows in a single Border, so both sit inside
            // one element.
            PanelDeploySection = new Border { Child = deploy };
            panel.Children.Add(PanelDeploySection);

            DividerBottom = new Rectangle { Height = 1, Fill = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(DividerBottom);

            // The whole tab scrolls vertically because the stacked fields can be taller than the
            // card.
            return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Follows the MSI tab's layout but adds an uninstall source and separate install and
        /// uninstall arguments. It has no MST, desktop-shortcut, product-code or close-apps
        /// placeholder rows.
        /// </summary>
        private UIElement BuildExeTab()
        {
            var panel = new StackPanel { Margin = new Thickness(8) };

            ExeTxtSource       = MakeTextBox(ExeTxtSource_TextChanged);
            MakeDropTarget(ExeTxtSource, ExeTxtSource_DragOver, ExeTxtSource_Drop);
            ExeBtnCancelSource = MakeButton("✕", ExeBtnCancelSource_Click);
            ExeBtnBrowseFile   = MakeButton("Browse File", ExeBtnBrowseFile_Click);
            ExeBtnBrowseFolder = MakeButton("Browse Folder", ExeBtnBrowseFolder_Click);
            AddLabeled(panel, "Source", MakeRow(ExeTxtSource, ExeBtnCancelSource, ExeBtnBrowseFile, ExeBtnBrowseFolder));
            ExeTxtSourceError = new TextBlock { Foreground = Brushes.Red, Visibility = Visibility.Collapsed };
            panel.Children.Add(ExeTxtSourceError);

            // The uninstall source reacts only to drag and drop and to its buttons; typing into it
            // raises no handler.
            ExeTxtUninstallSource       = MakeTextBox(null);
            MakeDropTarget(ExeTxtUninstallSource, ExeUninstallSource_DragOver, ExeUninstallSource_Drop);
            ExeBtnCancelUninstallSource = MakeButton("✕", ExeBtnCancelUninstallSource_Click);
            ExeBtnBrowseUninstallFile   = MakeButton("Browse File", ExeBtnBrowseUninstallFile_Click);
            // This Browse Folder button is created inline, so it has no field and no registered
            // name.
            AddLabeled(panel, "Uninstall Source", MakeRow(ExeTxtUninstallSource, ExeBtnCancelUninstallSource, ExeBtnBrowseUninstallFile,
                MakeButton("Browse Folder", ExeBtnBrowseUninstallFolder_Click)));

            ExeTxtTemplateFolder = MakeTextBox(ExeTxtTemplateFolder_TextChanged);
            MakeDropTarget(ExeTxtTemplateFolder, TemplateTxt_DragOver, ExeTemplateTxt_Drop);
            ExeBtnClearTemplate  = MakeButton("✕", ExeBtnClearTemplate_Click);
            ExeBtnBrowseTemplate = MakeButton("Browse", ExeBtnBrowseTemplate_Click);
            AddLabeled(panel, "Template Folder", MakeRow(ExeTxtTemplateFolder, ExeBtnClearTemplate, ExeBtnBrowseTemplate));

            ExeTxtInstallArgs = MakeTextBox(ExeArgsField_TextChanged);
            AddLabeled(panel, "Install Arguments", MakeClearableField(ExeTxtInstallArgs));
            ExeTxtUninstallArgs = MakeTextBox(ExeArgsField_TextChanged);
            AddLabeled(panel, "Uninstall Arguments", MakeClearableField(ExeTxtUninstallArgs));

            ExeTxtAppName = MakeTextBox(ExeAppField_TextChanged);
            AddLabeled(panel, "Application Name", MakeClearableField(ExeTxtAppName));
            ExeTxtPublisher = MakeTextBox(ExeAppField_TextChanged);
            AddLabeled(panel, "Publisher", MakeClearableField(ExeTxtPublisher));
            ExeTxtAppVersion = MakeTextBox(ExeAppField_TextChanged);
            AddLabeled(panel, "Version", MakeClearableField(ExeTxtAppVersion));
            ExeTxtAppRevision = MakeTextBox(ExeAppField_TextChanged);
            AddLabeled(panel, "Revision", MakeClearableField(ExeTxtAppRevision));
            ExeTxtPackageName = MakeTextBox(null);
            AddLabeled(panel, "Package Name", MakeClearableField(ExeTxtPackageName));

            ExeLblCloseApps = new TextBlock { Text = "Close Applications", Margin = new Thickness(0, 8, 0, 2) };
            panel.Children.Add(ExeLblCloseApps);
            ExeTxtCloseApps = MakeTextBox(null);
            panel.Children.Add(MakeClearableField(ExeTxtCloseApps));

            ExeLblInstallCmd = new TextBlock { Text = "Install Command", Margin = new Thickness(0, 8, 0, 2) };
            panel.Children.Add(ExeLblInstallCmd);
            ExeTxtInstallCmd = MakeTextBox(null);
            ExeGridInstallCmd = MakeClearableField(ExeTxtInstallCmd);
            panel.Children.Add(ExeGridInstallCmd);

            ExeLblUninstallCmd = new TextBlock { Text = "Uninstall Command", Margin = new Thickness(0, 8, 0, 2) };
            panel.Children.Add(ExeLblUninstallCmd);
            ExeTxtUninstallCmd = MakeTextBox(null);
            ExeGridUninstallCmd = MakeClearableField(ExeTxtUninstallCmd);
            panel.Children.Add(ExeGridUninstallCmd);

            return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// With a null click handler the button is created without a Click subscription.
        /// </summary>
        private static Button MakeButton(string caption, RoutedEventHandler? click)
        {
            var btn = new Button { Content = caption, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            if (click != null) btn.Click += click;
            return btn;
        }

        private static TextBox MakeTextBox(TextChangedEventHandler? changed)
        {
            var tb = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
            if (changed != null) tb.TextChanged += changed;
            return tb;
        }

        /// <summary>
        /// Drag-over is hooked on the preview (tunneling) event, so it runs before the TextBox's
        /// own drag handling; the drop itself uses the bubbling event.
        /// </summary>
        private static void MakeDropTarget(TextBox box, DragEventHandler dragOver, DragEventHandler drop)
        {
            box.AllowDrop = true;
            box.PreviewDragOver += dragOver;
            box.Drop += drop;
        }

        /// <summary>
        /// Frames start collapsed with their navigation chrome hidden; a step has to make its frame
        /// visible.
        /// </summary>
        private static Frame MakeFrame() =>
            new Frame { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden, Visibility = Visibility.Collapsed };

        /// <summary>
        /// The button and a 3-pixel strip share one grid cell, with the strip at the bottom. The
        /// strip is transparent and not hit-testable so clicks reach the button. Cells are
        /// appended, so the order of calls sets the tab order, and the strip is returned so the
        /// caller can recolour it.
        /// </summary>
        private static Border MakeTabButton(Panel bar, Button button)
        {
            var indicator = new Border { Height = 3, VerticalAlignment = VerticalAlignment.Bottom, Background = Brushes.Transparent, IsHitTestVisible = false };
            var cell = new Grid { Margin = new Thickness(0, 0, 4, 0) };
            cell.Children.Add(button);
            cell.Children.Add(indicator);
            bar.Children.Add(cell);
            return indicator;
        }

        private Grid MakeClearableField(TextBox box)
        {
            // The box fills the star column and the clear button takes only the width it needs.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var clear = MakeButton("✕", FieldClear_Click);
            // The handler finds its box by name through the Tag.
            clear.SetBinding(TagProperty, new System.Windows.Data.Binding(nameof(box.Name)) { Source = box });
            Grid.SetColumn(box, 0);
            Grid.SetColumn(clear, 1);
            grid.Children.Add(box);
            grid.Children.Add(clear);
            return grid;
        }

        private static DockPanel MakeRow(TextBox box, params Button[] buttons)
        {
            var row = new DockPanel { LastChildFill = true };
            // DockPanel docks children in the order they are added, so the first right-docked
            // child sits rightmost. Adding the buttons in reverse keeps them in argument order
            // from left to right: (box, ✕, File, Folder) shows as [box][✕][File][Folder].
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                DockPanel.SetDock(buttons[i], Dock.Right);
                row.Children.Add(buttons[i]);
            }
            // Added last so LastChildFill gives the text box all the width the buttons leave.
            row.Children.Add(box);
            return row;
        }

        /// <summary>
        /// The shared GroupName makes the two buttons mutually exclusive. Neither starts checked,
        /// so "no choice" is a third possible state.
        /// </summary>
        private static StackPanel MakeYesNo(string group)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new RadioButton { Content = "Yes", GroupName = group, Margin = new Thickness(0, 0, 12, 0) });
            sp.Children.Add(new RadioButton { Content = "No", GroupName = group });
            return sp;
        }

        /// <summary>
        /// The label and the content are added as two separate siblings of the parent, not wrapped
        /// together, so the caller keeps no handle on the label.
        /// </summary>
        private static void AddLabeled(Panel parent, string label, UIElement content)
        {
            parent.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
            parent.Children.Add(content);
        }

        #endregion
    }
}
