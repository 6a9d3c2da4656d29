/*
 * Hosts the main window: one navigation frame that switches between page instances, plus the
 * callbacks that carry one page's results into the others. Those results are the created script,
 * deployment logs, the .intunewin file and live publish data. Public entry points used by the
 * source download flow set metadata on the Auto Package page, trigger creation and chain
 * after-create callbacks into Deploy & Test. A shell drop handler and a low-level mouse hook
 * restore the minimized window when a drag lingers over the taskbar. The New button replaces most
 * page fields and reruns WireUpPages so the callbacks point at the new instances.
 * BuildDocumentSession assembles a document session from the pages, the package script and log
 * files.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Shell = System.Windows.Shell;
using SwiftPack.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using WinStyle = System.Windows.WindowStyle;

namespace SwiftPack.Views
{
    public partial class MainWindow : Window, IAutoPackageHost, IAutoSilentHost
    {
        /// <summary>
        /// The navigation button whose Tag is "Active". Each place that switches tabs clears the
        /// previous button's Tag before marking the new one. The drop handlers compare against it
        /// so files are accepted only while the Create Package tab is current.
        /// </summary>
        private Button _activeNavButton;

        /// <summary>
        /// The Auto Package page field is readonly and BtnNew_Click does not replace it, so this
        /// returns the same object for the window's lifetime.
        /// </summary>
        public AutoPackagePage AutoPackagePage => _autoPackagePage;

        /// <summary>
        /// Cancellation is delegated entirely to AutoSilentRunner; the window keeps no run state of
        /// its own for silent runs.
        /// </summary>
        public void CancelSilentRun() => AutoSilentRunner.Cancel();

        /// <summary>
        /// Both phase notifications go through the Auto Package page, which receives the host
        /// method name as a string; EndSilentPhase passes null as the phase.
        /// </summary>
        public void BeginSilentPhase(string phase) => _autoPackagePage.ForwardSilentPhaseToDownload("BeginSilentPhase", phase);
        public void EndSilentPhase() => _autoPackagePage.ForwardSilentPhaseToDownload("EndSilentPhase", null);

        /// <summary>
        /// The pointer must stay over a taskbar window this long, with the left button held, before
        /// the minimized window restores. The time is checked only on mouse moves, so restoring
        /// happens on the first move at or after 600 ms from entry.
        /// </summary>
        private static readonly TimeSpan TaskbarHoverDelay = TimeSpan.FromMilliseconds(600);

        /// <summary>
        /// Window class names that count as taskbar. IsTaskbarWindow compares them
        /// case-insensitively against the window under the cursor and against its root ancestor.
        /// </summary>
        private static readonly string[] TaskbarClassNames =
        {
            "Shell_TrayWnd",
            "Shell_SecondaryTrayWnd",
            "MSTaskSwWClass",
            "MSTaskListWClass",
            "ThumbnailDeviceHelperWnd",
            "TaskListThumbnailWnd",
        };

        /// <summary>
        /// Returns true when the window or its root ancestor has a class listed in
        /// TaskbarClassNames. The root check catches child windows whose own class is not listed. A
        /// zero handle gives false without any Win32 call.
        /// </summary>
        private static bool IsTaskbarWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            // A 256-character buffer is enough for every listed class name; longer names are
            // truncated by GetClassName and simply fail to match.
            var sb = new System.Text.StringBuilder(256);
            GetClassName(hwnd, sb, sb.Capacity);
            string className = sb.ToString();

            foreach (var taskbarClass in TaskbarClassNames)
            {
                if (className.Equals(taskbarClass, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // GA_ROOT walks the parent chain to the top-level window. The second test is skipped
            // when the root is the window itself, which was already tested, or when GetAncestor
            // returns zero.
            IntPtr root = GetAncestor(hwnd, GA_ROOT);
            if (root != hwnd && root != IntPtr.Zero)
            {
                GetClassName(root, sb, sb.Capacity);
                className = sb.ToString();
                foreach (var taskbarClass in TaskbarClassNames)
                {
                    if (className.Equals(taskbarClass, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Shell drag-and-drop imports for the WM_DROPFILES path: DragAcceptFiles registers the
        /// window, DragQueryFile reads the file count and names, DragQueryPoint reads the drop
        /// point, and DragFinish releases the drop handle.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void DragAcceptFiles(IntPtr hwnd, bool fAccept);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, System.Text.StringBuilder lpszFile, uint cch);

        [DllImport("shell32.dll")]
        private static extern void DragFinish(IntPtr hDrop);

        [DllImport("shell32.dll")]
        private static extern bool DragQueryPoint(IntPtr hDrop, out POINT lppt);

        /// <summary>
        /// Message identifier that WndProc watches for; the shell sends it to windows registered
        /// with DragAcceptFiles.
        /// </summary>
        private const int WM_DROPFILES = 563;

        /// <summary>
        /// Runs once the native window exists, which WindowInteropHelper.Handle needs to return a
        /// real handle. It adds WndProc to the message chain, registers for shell file drops and
        /// installs the desktop-wide low-level mouse hook.
        /// </summary>
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(hwnd);
            source?.AddHook(WndProc);
            DragAcceptFiles(hwnd, true);

            // The delegate is kept in a field so the garbage collector cannot reclaim it while
            // unmanaged code still holds the callback pointer. If it were only a local, it could
            // be collected after this method returns and the hook would call into freed memory.
            _mouseHookProc = LowLevelMouseHook;
            using (var curProcess = Process.GetCurrentProcess())
            using (var curModule = curProcess.MainModule!)
            {
                // Thread id 0 with WH_MOUSE_LL hooks mouse input for the whole desktop. The module
                // handle comes from the current process's main module name. Low-level hook
                // callbacks run on the installing thread, here the UI thread, which is why the
                // callback can read WindowState directly.
                _mouseHookHandle = SetWindowsHookEx(WH_MOUSE_LL, _mouseHookProc,
                    GetModuleHandle(curModule.ModuleName), 0);
                // The hook is removed when the window closes, and the handle is zeroed so a second
                // Closed invocation does nothing.
                Closed += (_, _) =>
                {
                    if (_mouseHookHandle != IntPtr.Zero)
                    {
                        UnhookWindowsHookEx(_mouseHookHandle);
                        _mouseHookHandle = IntPtr.Zero;
                    }
                };
            }
        }

        /// <summary>
        /// WPF-level drop path, used alongside the WM_DROPFILES path in WndProc. Only file drops
        /// are considered, and only while the Create Package tab is active. Non-null paths and the
        /// drop position relative to this window go to the Create Package page.
        /// </summary>
        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            var rawFiles = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (rawFiles == null || rawFiles.Length == 0)
            {
                return;
            }

            // Drops on any other tab return before e.Handled is set, so the event is left
            // unhandled.
            if (_activeNavButton != BtnCreatePackage)
            {
                return;
            }

            // Null entries are filtered out. If all are null, nothing is forwarded but the event
            // is still marked handled below.
            var paths = rawFiles.Where(f => f != null).ToList();

            if (paths.Count > 0)
            {
                // The position is relative to this window's coordinate space; HandleShellDrop
                // passes the point from DragQueryPoint instead.
                var dropPt = e.GetPosition(this);
                _pkgPage.HandleLnkShellDrop(paths, dropPt);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Hook handle and drag state shared only by LowLevelMouseHook. _lButtonDown is true while
        /// the left button is held. _hoveringTaskbar and _taskbarHoverStart describe the current
        /// unbroken stay over the taskbar, and DateTime.MinValue means no stay is being timed.
        /// </summary>
        private nint _mouseHookHandle = IntPtr.Zero;
        private bool _lButtonDown;
        private bool _hoveringTaskbar;
        private DateTime _taskbarHoverStart = DateTime.MinValue;

        /// <summary>
        /// Low-level mouse callback. It tracks the left button and, while the window is minimized
        /// and the button is held, times how long the pointer stays over the taskbar. For example,
        /// the button goes down, the pointer enters the taskbar at t=0 and moves again at 300 ms
        /// and 650 ms: the 650 ms move posts a restore. Negative nCode values skip all processing,
        /// as the hook contract requires, and every event is passed on with CallNextHookEx.
        /// </summary>
        private nint LowLevelMouseHook(int nCode, nint wParam, nint lParam)
        {
            if (nCode >= 0)
            {
                // For low-level mouse hooks wParam carries the mouse message identifier.
                int msg = (int)wParam;

                // Button down and button up both clear the hover timer, so each drag starts timing
                // from scratch.
                if (msg == WM_LBUTTONDOWN)
                {
                    _lButtonDown = true;
                    _hoveringTaskbar = false;
                    _taskbarHoverStart = DateTime.MinValue;
                }
                else if (msg == WM_LBUTTONUP)
                {
                    _lButtonDown = false;
                    _hoveringTaskbar = false;
                    _taskbarHoverStart = DateTime.MinValue;
                }
                else if (msg == WM_MOUSEMOVE
                    && _lButtonDown
                    && WindowState == WindowState.Minimized)
                {
                    // lParam points to an MSLLHOOKSTRUCT whose pt is in screen coordinates, which
                    // is what WindowFromPoint expects.
                    var mouseInfo = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                    var hwnd = WindowFromPoint(mouseInfo.pt);

                    if (IsTaskbarWindow(hwnd))
                    {
                        // The first move onto the taskbar only starts the clock; later moves
                        // compare elapsed UTC time against TaskbarHoverDelay.
                        if (!_hoveringTaskbar)
                        {
                            _hoveringTaskbar = true;
                            _taskbarHoverStart = DateTime.UtcNow;
                        }
                        else if (DateTime.UtcNow - _taskbarHoverStart >= TaskbarHoverDelay)
                        {
                            // Hover state is cleared before the restore is posted. Further moves
                            // over the taskbar therefore start a new 600 ms wait instead of
                            // posting more restores right away.
                            _hoveringTaskbar = false;
                            _taskbarHoverStart = DateTime.MinValue;
                            // BeginInvoke queues the restore so the hook returns quickly.
                            // WindowState is checked again on the UI thread because the window may
                            // have been restored between posting and running.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (WindowState == WindowState.Minimized)
                                {
                                    WindowState = WindowState.Normal;
                                    Activate();
                                }
                            }));
                        }
                    }
                    else
                    {
                        // Leaving the taskbar during the drag cancels the timer; coming back
                        // starts the 600 ms wait again.
                        _hoveringTaskbar = false;
                        _taskbarHoverStart = DateTime.MinValue;
                    }
                }
            }

            // Passing the event along keeps other hooks and applications receiving mouse input;
            // the result is returned unchanged.
            return CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
        }

        /// <summary>
        /// Lets the silent and auto-package hosts get this window as an owner, for example for
        /// dialogs.
        /// </summary>
        public Window OwnerWindow => this;

        /// <summary>
        /// Only WM_DROPFILES is handled here. Setting handled stops WPF from passing that message
        /// on, and every other message continues with handled left false.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_DROPFILES)
            {
                HandleShellDrop(wParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Reads every dropped path from the shell drop handle. Calling DragQueryFile with index
        /// 0xFFFFFFFF and no buffer returns the file count. DragFinish is called on both exit paths
        /// to release the handle, including when the files end up ignored because another tab is
        /// active.
        /// </summary>
        private void HandleShellDrop(nint hDrop)
        {
            uint fileCount = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
            if (fileCount == 0)
            {
                DragFinish(hDrop);
                return;
            }

            var paths = new List<string>();
            for (uint i = 0; i < fileCount; i++)
            {
                // With a null buffer DragQueryFile returns the path length without the terminator;
                // two characters are added for the terminator and slack. For example, a
                // 40-character path gets a 42-character buffer.
                uint len = DragQueryFile(hDrop, i, null, 0) + 2;
                var sb = new System.Text.StringBuilder((int)len);
                DragQueryFile(hDrop, i, sb, (uint)sb.Capacity);
                paths.Add(sb.ToString());
            }

            // The drop point must be read before DragFinish, because the handle is no longer valid
            // afterwards.
            DragQueryPoint(hDrop, out POINT pt);
            DragFinish(hDrop);

            // The active tab is checked only after the handle is released, so drops on other tabs
            // are still cleaned up.
            if (paths.Count > 0 && _activeNavButton == BtnCreatePackage)
            {
                _pkgPage.HandleLnkShellDrop(paths, new Point(pt.X, pt.Y));
            }
        }

        /// <summary>
        /// AppBusy.Changed may be raised off the UI thread. The lock is applied directly when
        /// already on the dispatcher thread, otherwise it is queued there.
        /// </summary>
        private void OnAppBusyChanged()
        {
            if (Dispatcher.CheckAccess()) { ApplyNavLock(); return; }
            Dispatcher.BeginInvoke(new Action(ApplyNavLock));
        }

        /// <summary>
        /// Marks Auto Package active and navigates only when it is not already current, so repeated
        /// calls do not add navigation entries. Exceptions are swallowed.
        /// </summary>
        private void ShowAutoPackageNow()
        {
            try
            {
                if (_activeNavButton != BtnAutoPackage)
                {
                    // The Tag values drive the active-tab styling, so the old button is cleared
                    // before the new one is marked.
                    if (_activeNavButton != null) _activeNavButton.Tag = null;
                    _activeNavButton = BtnAutoPackage;
                    _activeNavButton.Tag = "Active";
                }
                if (MainFrame.Content != _autoPackagePage)
                    MainFrame.Navigate(_autoPackagePage);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Brings the navigation buttons in line with the two busy flags. It also jumps to Auto
        /// Package when an auto run starts.
        /// </summary>
        private void ApplyNavLock()
        {
            try
            {
                bool auto   = AppBusy.AutoRunning;
                bool manual = AppBusy.ManualRunning;

                // Only the false-to-true change of AutoRunning navigates. If Changed fires twice
                // during one run, the second call sees _autoWasRunning already true and leaves the
                // current page alone.
                if (auto && !_autoWasRunning) ShowAutoPackageNow();
                _autoWasRunning = auto;

                // The reasons reported by AppBusy are embedded in the tooltips shown on locked
                // buttons.
                string autoWhy   = $"Auto Package is running ({AppBusy.AutoReason}). Manual features are unavailable until it finishes.";
                string manualWhy = $"A manual feature is running ({AppBusy.ManualReason}). Auto Package is unavailable until it finishes.";

                // Every OTHER tab is locked while Auto Package is RUNNING (not just whenever it is active).
                foreach (var b in new[] { BtnMstEditor, BtnSourceValidation, BtnCreatePackage, BtnExecutePackage,
                                          BtnPerformQA, BtnCreateIntunewin, BtnPublishDeploy, BtnTabDocument })
                    SetNavButtonLock(b, auto, autoWhy);
                // Auto Package itself is locked while any manual feature is running.
                SetNavButtonLock(BtnAutoPackage, manual, manualWhy);
                // New resets everything - lock only while a run is in progress.
                SetNavButtonLock(BtnNew, auto || manual, auto ? autoWhy : manualWhy);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Locking disables the button, shows the reason as its tooltip and dims it to 0.45
        /// opacity. Unlocking re-enables it, clears the tooltip and restores full opacity. A null
        /// button is ignored, and being internal and static lets other classes lock their own
        /// buttons the same way.
        /// </summary>
        internal static void SetNavButtonLock(Button b, bool locked, string why)
        {
            if (b == null) return;
            b.IsEnabled = !locked;
            b.ToolTip   = locked ? why : null;
            b.Opacity   = locked ? 0.45 : 1.0;
        }

        /// <summary>
        /// Page instances are created with the window. All of them except _autoPackagePage are
        /// reassigned by BtnNew_Click, so callbacks must be wired again after that.
        /// </summary>
        private EditMSIPage _mstEditorPage = new EditMSIPage();
        private CreatePackagePage _pkgPage = new CreatePackagePage();
        private ExecutePackagePage _execPage = new ExecutePackagePage();
        private CreateIntunewinPage _intunePage = new CreateIntunewinPage();
        private PublishPackagePage _publishPage = new PublishPackagePage();
        private readonly AutoPackagePage _autoPackagePage = new AutoPackagePage();
        internal ValidatePackagePage _qaPage = new ValidatePackagePage();
        private ValidateSourcePage _sourceValPage = new ValidateSourcePage();
        private CreateDocumentPage _docPage = new CreateDocumentPage();
        /// <summary>
        /// Set when an Install deployment completes and cleared by an Uninstall, by New, and by the
        /// Publish tab once it has used the flag to force an installed-app refresh.
        /// </summary>
        private bool _execInstallCompleted;
        private SourceDownloadPage? _sourceDownloadPage;
        /// <summary>
        /// Describes the most recent .intunewin file: its path, its package root and its size text.
        /// The root is two folders above the file; for example, D:\Pkg\Out\App.intunewin has root
        /// D:\Pkg. These are cleared when the execute page's script moves to another root or is
        /// emptied.
        /// </summary>
        private string? _lastIntunewinPath;
        private string? _lastIntunewinPackageRoot;
        private string? _lastIntunewinFileSize;
        /// <summary>
        /// Timer that drives scheduled downloads every ten seconds; it is created when the window
        /// loads.
        /// </summary>
        private DispatcherTimer? _globalScheduleTimer;
        /// <summary>
        /// The previous AutoRunning value, kept so ApplyNavLock can detect the moment an auto run
        /// starts.
        /// </summary>
        private bool _autoWasRunning;
        /// <summary>
        /// Holds the license session passed to SetSession.
        /// </summary>
        private LicenseSession? _session;
        /// <summary>
        /// Inputs for one document build. The overload of BuildDocumentSession that takes arguments
        /// sets them and clears them in a finally block, so the parameterless build sees them only
        /// during that call.
        /// </summary>
        private string? _explicitDocPs1;
        private string? _explicitDeployMode;
        private string? _explicitDeployLog;
        /// <summary>
        /// Hook type and mouse message identifiers compared against wParam in LowLevelMouseHook.
        /// </summary>
        private const int WH_MOUSE_LL = 14;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_MOUSEMOVE = 0x0200;
        /// <summary>
        /// Sequential layout with two 32-bit integers matches the native POINT, so it marshals
        /// directly to and from Win32 calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        /// <summary>
        /// Mirrors the native low-level mouse hook structure; only pt is read, and it must stay the
        /// first field for the layout to match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nint dwExtraInfo; }

        /// <summary>
        /// Signature of the low-level mouse callback; the instance kept in _mouseHookProc has this
        /// type.
        /// </summary>
        private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Hook management imports: SetWindowsHookEx installs, UnhookWindowsHookEx removes and
        /// CallNextHookEx forwards events along the hook chain.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll")]
        private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Returns the handle of a loaded module by name; used to supply the module argument that
        /// SetWindowsHookEx takes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandle(string? lpModuleName);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Returns the window under a screen point; the POINT is passed by value, as the native
        /// signature expects.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint WindowFromPoint(POINT point);

        private LowLevelMouseProc? _mouseHookProc;
        /// <summary>
        /// Flag for GetAncestor that asks for the root window by walking the parent chain.
        /// </summary>
        private const uint GA_ROOT = 2;

        [DllImport("user32.dll")]
        private static extern nint GetAncestor(nint hwnd, uint gaFlags);

        /// <summary>
        /// Fills the buffer with the window's class name, up to nMaxCount characters.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// The order of setup matters. The source download page exists before InitializeComponent
        /// and receives the window afterwards. Auto Package is the starting tab. The busy
        /// subscription and a first ApplyNavLock make the buttons reflect the current state before
        /// any Changed event. Then the pages are wired, the saved theme is loaded and close
        /// confirmation is attached.
        /// </summary>
        public MainWindow()
        {
            _sourceDownloadPage = new SourceDownloadPage();
            InitializeComponent();
            _sourceDownloadPage.SetMainWindow(this);

            // Scheduled downloads start only once the window has loaded, not during construction.
            Loaded += (_, _) => StartGlobalScheduleTimer();

            _activeNavButton = BtnAutoPackage;
            MainFrame.Navigate(_autoPackagePage);

            // The window subscribes to AppBusy.Changed here and detaches on Unloaded, so a closed
            // window stops receiving busy notifications.
            AppBusy.Changed += OnAppBusyChanged;
            Unloaded += (_, _) => AppBusy.Changed -= OnAppBusyChanged;
            ApplyNavLock();

            SourceInitialized += MainWindow_SourceInitialized;

            WireUpPages();

            ThemeManager.LoadSaved();
            UpdateThemeToggleButton();

            // A requested sign-out was already confirmed in BtnSignOut_Click, so it skips the
            // close prompt. Otherwise the user confirms first, and then the Create Package page
            // can still cancel the close through its save prompt.
            Closing += (_, e) =>
            {
                if (!App.SignOutRequested && !ShowStyledConfirm("Close SwiftPack Studio?",
                    "Any unsaved work will be lost and cannot be restored the next time you open the app. Are you sure you want to close?"))
                {
                    e.Cancel = true;
                    return;
                }
                if (!_pkgPage.PromptSaveAndClose()) e.Cancel = true;
            };
        }

        /// <summary>
        /// Connects callbacks and events between the current page instances. The constructor calls
        /// it and so does BtnNew_Click after replacing the pages, because handlers attached to the
        /// old instances do not carry over. It ends by putting the Intune sign-in button in its
        /// signed-out look.
        /// </summary>
        private void WireUpPages()
        {
            // Load persisted Create Package settings before wiring callbacks.
            _pkgPage.ApplyCreatePackageConfig();

            // A newly created script invalidates the remembered .intunewin path and size but keeps
            // its package root. It is then handed to the execute and Intune pages, with all
            // updates marshalled onto the UI thread.
            _pkgPage.OnScriptPathCreated = ps1 =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _lastIntunewinPath = null;
                    _lastIntunewinFileSize = null;
                    _execPage.SetScriptPath(ps1);
                    _intunePage.AutoFillFromScript(ps1);
                }));
            };

            // Keeps the .intunewin information only while the execute page's script belongs to the
            // same package root. For example, with a stored root D:\Pkg\AppA, a new script
            // D:\Pkg\AppB\Sub\x.ps1 gives D:\Pkg\AppB and clears the information. An empty script
            // path clears it at once.
            _execPage.OnScriptPathChanged = (newPs1) =>
            {
                if (string.IsNullOrEmpty(newPs1))
                {
                    _lastIntunewinPath = null;
                    _lastIntunewinPackageRoot = null;
                    _lastIntunewinFileSize = null;
                    return;
                }
                // With no stored root there is nothing to compare, so the information is left as
                // it is.
                if (string.IsNullOrEmpty(_lastIntunewinPackageRoot)) return;
                var newRoot = Path.GetDirectoryName(Path.GetDirectoryName(newPs1) ?? "") ?? "";
                if (!string.IsNullOrEmpty(newRoot)
                    && !newRoot.Equals(_lastIntunewinPackageRoot, StringComparison.OrdinalIgnoreCase))
                {
                    _lastIntunewinPath = null;
                    _lastIntunewinPackageRoot = null;
                    _lastIntunewinFileSize = null;
                }
            };

            // Runs after each deployment on the UI thread. Both remembered log paths are cleared
            // first and then only the current mode's log is set. An install followed by an
            // uninstall therefore leaves only the uninstall log on the execute page.
            _execPage.OnDeployCompleted = (deployMode, logPath, scriptPath) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _execPage.LastInstallLogPath = null;
                    _execPage.LastUninstallLogPath = null;

                    // Build and persist a document session after any deployment.
                    Action buildDocNow = () =>
                    {
                        // Fields are cleared before loading so values that the new session does
                        // not set are not left over from an earlier document; the export then
                        // writes the result out.
                        _docPage.ClearAllFields();
                        _docPage.LoadSession(BuildDocumentSession(scriptPath, deployMode, logPath));
                        _docPage.AutoExportToDocuments();
                    };

                    // Install completion records the log, raises the Publish refresh flag and, two
                    // seconds later, prefills Publish, prefills its file rule and builds the
                    // document. The delay continues on the thread pool, so the work is posted back
                    // to the dispatcher, and each step has its own try so one failure does not
                    // stop the next.
                    if (deployMode.Equals("Install", StringComparison.OrdinalIgnoreCase))
                    {
                        _execPage.LastInstallLogPath = logPath;
                        _execInstallCompleted = true;

                        // After a short delay: prefill Publish, then build the document. A failure in one
                        // step must not block the next.
                        _ = Task.Delay(2000).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                // The execute page's last script is preferred over the one Create
                                // Package produced, and forceInstalledRefresh makes Publish
                                // re-read the installed application state.
                                _publishPage.AutoFillFromPackage(
                                    _execPage.LastScriptPath ?? _pkgPage.LastCreatedScriptPath,
                                    _pkgPage.LastMainFilePath,
                                    _pkgPage.LastAppName,
                                    _pkgPage.LastAppVendor,
                                    _pkgPage.LastAppVersion,
                                    _intunePage.LastIntunewinPath,
                                    forceInstalledRefresh: true);
                            }
                            catch { /* publish prefill failure must not block document creation */ }

                            // Uses the Create Package page's last name and vendor to find the
                            // installed application for the file detection rule.
                            try { _publishPage.PrefillFileRuleFromInstalledApp(_pkgPage.LastAppName, _pkgPage.LastAppVendor); }
                            catch { }

                            try { buildDocNow(); } catch { }
                        })));
                    }
                    else if (deployMode.Equals("Uninstall", StringComparison.OrdinalIgnoreCase))
                    {
                        // Uninstall clears the Publish refresh flag so the next visit to Publish
                        // does not force an installed-app refresh.
                        _execPage.LastUninstallLogPath = logPath;
                        _execInstallCompleted = false;
                    }

                    // Ensure Document page can auto-discover the deployed package + logs. The package
                    // is this deployment's, handed over for Perform QA and the Document page to take.
                    var packageRoot = "";
                    // The package root is the script's grandparent folder; for example,
                    // D:\Pkg\Sub\script.ps1 gives D:\Pkg. It is handed to the QA page through a
                    // static field and sets the documents folder to D:\Pkg\Documents.
                    if (!string.IsNullOrEmpty(scriptPath))
                    {
                        var toolkitFolder = Path.GetDirectoryName(scriptPath) ?? "";
                        if (!string.IsNullOrEmpty(toolkitFolder))
                            packageRoot = Path.GetDirectoryName(toolkitFolder) ?? toolkitFolder;
                        if (!string.IsNullOrEmpty(packageRoot))
                            ValidatePackagePage.PendingPackageFolder = packageRoot;
                    }

                    if (!string.IsNullOrEmpty(packageRoot))
                    {
                        CreateDocumentPage.RuntimeDocumentsFolder = Path.Combine(packageRoot, "Documents");
                    }

                    // Non-install modes build the document immediately. Install builds it in the
                    // delayed block above, which runs after the static folders here have been set.
                    if (!deployMode.Equals("Install", StringComparison.OrdinalIgnoreCase))
                    {
                        buildDocNow();
                    }
                }));
            };

            // Records a new .intunewin file. The size text uses MB with one decimal place from
            // 1,048,576 bytes upward and KB below that. For example, 5,242,880 bytes gives "5.0
            // MB" and 512,000 bytes gives "500.0 KB". If the file cannot be read, the size is an
            // empty string.
            Action<string> handleIntunewinCreated = (intunewinPath) =>
            {
                _lastIntunewinPath = intunewinPath;
                _lastIntunewinPackageRoot = Path.GetDirectoryName(Path.GetDirectoryName(intunewinPath) ?? "") ?? "";
                try
                {
                    var fi = new FileInfo(intunewinPath);
                    var sizeBytes = fi.Length;
                    _lastIntunewinFileSize = sizeBytes >= 1_048_576
                        ? $"{sizeBytes / 1_048_576.0:F1} MB"
                        : $"{sizeBytes / 1024.0:F1} KB";
                }
                catch { _lastIntunewinFileSize = ""; }

                // The root is copied to a local so the background search uses the value from this
                // moment, even if the field changes meanwhile.
                var capturedRoot = _lastIntunewinPackageRoot;
                // The recursive script search runs on the thread pool, and the document is then
                // built back on the UI thread.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    // Never search a drive root - it blocks on inaccessible OS dirs and may find another package's script.
                    bool capturedIsDriveRoot = (capturedRoot ?? "").TrimEnd('\\', '/').Length <= 2;
                    // A root of "C:\" trims to "C:" with length 2 and is not searched; an empty
                    // root has length 0 and gives a null script. Otherwise the newest toolkit
                    // script by write time is used.
                    var toolkitScript = capturedIsDriveRoot ? null : SafeGetFiles(capturedRoot!, "Invoke-AppDeployToolkit.ps1")
                        .OrderByDescending(File.GetLastWriteTime)
                        .FirstOrDefault();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _docPage.ClearAllFields();
                        // A null script passes no explicit script, so BuildDocumentSession falls
                        // back to its other ways of resolving one.
                        _docPage.LoadSession(BuildDocumentSession(toolkitScript, null, null));
                        _docPage.AutoExportToDocuments();
                    }));
                });
            };

            // The Intune page's callback is marshalled to the UI thread before it touches the
            // window's fields and the document page.
            _intunePage.OnIntunewinCreated = (path) =>
                Dispatcher.BeginInvoke(new Action(() => handleIntunewinCreated(path)));

            // The Auto Package page's .intunewin callback is set to a lambda that does nothing, so
            // files it creates do not go through handleIntunewinCreated.
            _autoPackagePage.OnIntunewinCreated = (_) => { };

            // Each change of live data on Publish copies the current fields into the document
            // page, including install behaviour and detection summary; errors are ignored.
            _publishPage.LiveDataChanged += () =>
            {
                try
                {
                    var fields = _publishPage.GetLiveDocumentFields();
                    _docPage.ApplyLivePublishData(fields.AppName, fields.AppVendor, fields.AppVersion, fields.Category, fields.Description,
                        fields.InstallCmd, fields.UninstallCmd, fields.Extra.InstallBehavior, fields.Extra.DetectionSummary);
                }
                catch { }
            };

            // Dispatcher.Invoke is synchronous, so the thread raising the event waits until the
            // button shows the signed-in or signed-out wording.
            _publishPage.IntuneSignedInChanged += signedIn => Dispatcher.Invoke(() =>
            {
                TxtIntuneSignIcon.Text  = signedIn ? "🔓" : "🔑";
                TxtIntuneSignLine1.Text = signedIn ? "Sign out" : "Sign in to";
                TxtIntuneSignLine2.Text = signedIn ? "of Intune" : "Intune";
                BtnSignInIntune.ToolTip = signedIn ? "Sign out of Intune" : "Sign in to Intune now so the next publish does not prompt for login";
            });
            // Publish controls when the sign-in button can be pressed, for example while a sign-in
            // is already running.
            _publishPage.IntuneSignInEnabledChanged += enabled => Dispatcher.Invoke(() => BtnSignInIntune.IsEnabled = enabled);

            // Show the indeterminate waiting bar while the interactive Intune sign-in is in progress.
            _publishPage.IntuneSignInBusyChanged += busy => Dispatcher.Invoke(() =>
            {
                // The progress bar is checked for null before use.
                if (IntuneProgressBar != null)
                    IntuneProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            });

            // Each wiring, including the one after New, resets the sign-in button to the
            // signed-out text and enables it.
            TxtIntuneSignIcon.Text  = "🔑";
            TxtIntuneSignLine1.Text = "Sign in to";
            TxtIntuneSignLine2.Text = "Intune";
            BtnSignInIntune.ToolTip = "Sign in to Intune now so the next publish does not prompt for login";
            BtnSignInIntune.IsEnabled = true;
        }

        /// <summary>
        /// Handles most tab buttons: the clicked button is marked active, then the matching page is
        /// shown. Publish may be prefilled first. Help opens the HTML help file through the shell;
        /// the Help button is marked active, but the frame keeps its current page.
        /// </summary>
        private void NavButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            btn.Tag = "Active";
            _activeNavButton = btn;

            if (btn == BtnMstEditor)          { MainFrame.Navigate(_mstEditorPage); return; }
            if (btn == BtnSourceValidation)   { MainFrame.Navigate(_sourceValPage); return; }
            if (btn == BtnCreatePackage)      { MainFrame.Navigate(_pkgPage); return; }
            if (btn == BtnExecutePackage)     { MainFrame.Navigate(_execPage); return; }
            if (btn == BtnCreateIntunewin)    { MainFrame.Navigate(_intunePage); return; }
            if (btn == BtnPublishDeploy)
            {
                // FindName looks up the app-name box inside the Publish page. If it is not found,
                // the text counts as empty and the prefill runs.
                var appNameTxt = _publishPage.FindName("TxtAppName") as System.Windows.Controls.TextBox;
                bool publishAppNameEmpty = string.IsNullOrWhiteSpace(appNameTxt?.Text);
                // Publish is prefilled after a completed install or when its name is still empty.
                // The flag is cleared afterwards so a forced refresh happens once per install.
                if (_execInstallCompleted || publishAppNameEmpty)
                {
                    _publishPage.AutoFillFromPackage(
                        _execPage.LastScriptPath ?? _pkgPage.LastCreatedScriptPath,
                        _pkgPage.LastMainFilePath,
                        _pkgPage.LastAppName,
                        _pkgPage.LastAppVendor,
                        _pkgPage.LastAppVersion,
                        _intunePage.LastIntunewinPath,
                        forceInstalledRefresh: _execInstallCompleted);
                    _execInstallCompleted = false;
                }
                MainFrame.Navigate(_publishPage); return;
            }
            if (btn == BtnAutoPackage)        { MainFrame.Navigate(_autoPackagePage); return; }
            if (btn == BtnPerformQA)          { MainFrame.Navigate(_qaPage); return; }
            if (btn == BtnHelp)
            {
                // The help file is looked for under a Docs folder next to the application. Using
                // the shell opens it with the default handler for .html.
                string helpPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Docs", "SwiftPack_Help.html");
                if (System.IO.File.Exists(helpPath))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = helpPath,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // A failed shell launch and a missing file show different messages;
                        // neither one throws.
                        ShowStyledMessage("SwiftPack Studio", "Could not open the help document.");
                    }
                }
                else
                {
                    ShowStyledMessage("SwiftPack Studio", "Help file not found - please reinstall the application.");
                }
            }
        }

        /// <summary>Navigate to "Validate Source" or "Auto Package" triggered from Source Download.</summary>
        public void NavigateFromSourceDownload(string page)
        {
            // Any page value other than "AutoPackage" selects Source Validation.
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = page == "AutoPackage" ? BtnAutoPackage : BtnSourceValidation;
            _activeNavButton.Tag = "Active";
            MainFrame.Navigate(page == "AutoPackage" ? _autoPackagePage : _sourceValPage);
        }

        /// <summary>Set file path on Source Validation or Auto Package page.</summary>
        public void SetSourceDownloadPath(string target, string filePath)
        {
            // Targets other than the two recognised names are ignored.
            if (target == "SourceValidation") _sourceValPage.SetSourceFilePath(filePath);
            else if (target == "AutoPackage") _autoPackagePage.SetSourcePath(filePath);
        }

        /// <summary>
        /// Navigate from Source Download to Auto Package and trigger the create action automatically.
        /// </summary>
        public void NavigateAndTriggerAutoPackage(
            string filePath,
            string appVendor = "",
            string appName = "",
            string closeApps = "",
            bool doInstallPkg = false,
            bool doUninstallPkg = false,
            string pkgTemplateFolder = "",
            string appVersion = "",
            string uninstallPath = "")
        {
            // Sets the source path, vendor, name, close apps, version and uninstall path on Auto
            // Package, passing nine empty strings for the remaining metadata. It then starts
            // creation. The after-create callback is registered only when a deploy action was
            // requested, and before TriggerAutoCreate, so it is in place when creation completes.
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = BtnAutoPackage;
            _activeNavButton.Tag = "Active";
            _autoPackagePage.SetSourcePath(filePath);
            _autoPackagePage.SetPackageMetadata(appVendor, appName, closeApps, appVersion,
                uninstallPath, "", "", "", "", "", "", "", "", "");
            _autoPackagePage.SetPackageTemplateFolder(pkgTemplateFolder);

            // When Install/Uninstall after Create are requested, hook the package creation completion
            // to navigate to Deploy & Test with the Install/Uninstall action pre-selected.
            if (doInstallPkg || doUninstallPkg)
            {
                // Both flags set gives Install then Uninstall, Install alone gives Install, and
                // Uninstall alone gives Uninstall. The package folder is read when the callback
                // runs, that is, after creation.
                _autoPackagePage.SetAfterCreateCallback(() =>
                {
                    string? pkgFolder = _autoPackagePage.LastCreatedPackageFolder;
                    if (doInstallPkg)
                    {
                        if (doUninstallPkg)
                            NavigateToExecutePackageAndInstallThenUninstall(pkgFolder);
                        else
                            NavigateToExecutePackageAndInstall(pkgFolder);
                    }
                    else if (doUninstallPkg)
                    {
                        NavigateToExecutePackageAndUninstall(pkgFolder);
                    }
                });
            }

            // The page is shown before creation starts, so its progress is visible.
            MainFrame.Navigate(_autoPackagePage);
            _autoPackagePage.TriggerAutoCreate();
        }

        /// <summary>Navigate to Deploy &amp; Test with Install pre-selected and, if provided, the created package pre-filled.</summary>
        public void NavigateToExecutePackageAndInstall(string? packageFolder)
        {
            // Without a toolkit script in the folder nothing happens: the tab and page stay as
            // they are. The second argument to SetScriptAndInstall is null.
            string? ps1 = FindInvokeScript(packageFolder);
            if (ps1 == null) return;
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = BtnExecutePackage;
            _activeNavButton.Tag = "Active";
            MainFrame.Navigate(_execPage);
            _execPage.SetScriptAndInstall(ps1, null);
        }

        /// <summary>Navigate to Deploy &amp; Test with Install+Uninstall both pre-selected and, if provided, the created package pre-filled.</summary>
        public void NavigateToExecutePackageAndInstallThenUninstall(string? packageFolder)
        {
            // Same lookup as the install-only variant; the execute page is set up for an install
            // followed by an uninstall.
            string? ps1 = FindInvokeScript(packageFolder);
            if (ps1 == null) return;
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = BtnExecutePackage;
            _activeNavButton.Tag = "Active";
            MainFrame.Navigate(_execPage);
            _execPage.SetScriptAndInstallThenUninstall(ps1, null);
        }

        /// <summary>Navigate to Deploy &amp; Test with Uninstall pre-selected and, if provided, the created package pre-filled.</summary>
        public void NavigateToExecutePackageAndUninstall(string? packageFolder)
        {
            // Same lookup as the install-only variant; the execute page is set up for an uninstall
            // only.
            string? ps1 = FindInvokeScript(packageFolder);
            if (ps1 == null) return;
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = BtnExecutePackage;
            _activeNavButton.Tag = "Active";
            MainFrame.Navigate(_execPage);
            _execPage.SetScriptAndUninstall(ps1, null);
        }

        /// <summary>Search a package folder for the Invoke-AppDeployToolkit.ps1 script (native or legacy layout).</summary>
        private static string? FindInvokeScript(string? packageFolder)
        {
            // A blank folder gives null. Fixed paths are tried in order:
            // Native\Invoke-AppDeployToolkit.ps1, then Invoke-AppDeployToolkit.ps1 at the root,
            // then Deploy-Application.ps1 at the root. After that, the first
            // Invoke-AppDeployToolkit.ps1 found directly inside an immediate subfolder is used.
            // Deploy-Application.ps1 is accepted only at the root.
            if (string.IsNullOrWhiteSpace(packageFolder)) return null;

            // Prefer the Native layout, then the root and legacy layouts.
            string[] direct =
            {
                Path.Combine(packageFolder, "Native", "Invoke-AppDeployToolkit.ps1"),
                Path.Combine(packageFolder, "Invoke-AppDeployToolkit.ps1"),
                Path.Combine(packageFolder, "Deploy-Application.ps1"),
            };
            foreach (var p in direct)
                if (File.Exists(p)) return p;

            try
            {
                // This search goes one level deep, not recursively. It follows the order
                // GetDirectories returns, and any IO or access error gives null.
                foreach (var subDir in Directory.GetDirectories(packageFolder))
                {
                    var found = Directory.GetFiles(subDir, "Invoke-AppDeployToolkit.ps1");
                    if (found.Length > 0) return found[0];
                }
            }
            catch { }

            return null;
        }

        /// <summary>Navigate to "Validate Source" page and pass the path, uninstall command,
        /// the file downloaded from Source Download (for label), and optionally trigger Create Package afterwards.
        /// If doUninstall is also checked, Uninstall is chained after Create.</summary>
        public void NavigateToSourceValidationAndExecute(
            string sourcePath,
            string uninstallCmd,
            string downloadedFilePath = "",
            bool doCreatePackage = false,
            bool doUninstall = false,
            string pkgInstallArgs = "",
            string pkgUninstallArgs = "",
            string pkgAppVendor = "",
            string pkgAppName = "",
            string pkgCloseApps = "",
            string pkgSourceAppName = "",
            bool doInstallPkg = false,
            bool doUninstallPkg = false,
            string pkgTemplateFolder = "",
            string pkgAppVersion = "",
            string pkgUninstallPath = "",
            string copyLogsToDocuments = "",
            string copyCsvToDocuments = "",
            string copyHtmlToDocuments = "",
            string copyTxtToDocuments = "",
            string copyDocxToDocuments = "")
        {
            // Blank copy-target arguments become null overrides. RuntimeDocumentsFolder is reset
            // so the folder chosen by the action applies rather than one left from an earlier
            // deployment.
            ExecutePackageConfig.RuntimeCopyLogsOverride = string.IsNullOrWhiteSpace(copyLogsToDocuments) ? null : copyLogsToDocuments;
            ValidatePackagePage.RuntimeCopyCSVOverride = string.IsNullOrWhiteSpace(copyCsvToDocuments) ? null : copyCsvToDocuments;
            ValidatePackagePage.RuntimeCopyHtmlOverride = string.IsNullOrWhiteSpace(copyHtmlToDocuments) ? null : copyHtmlToDocuments;
            CreateDocumentPage.RuntimeDocumentsFolder = null; // reset so action-entered CopyDocTOFolder is used
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = BtnSourceValidation;
            _activeNavButton.Tag = "Active";
            MainFrame.Navigate(_sourceValPage);

            // The registry lookup prefers the source app name and falls back to the package app
            // name.
            var registryLookupName = string.IsNullOrWhiteSpace(pkgSourceAppName) ? pkgAppName : pkgSourceAppName;
            // Source validation gets two callbacks. The first receives the file to package; it
            // configures Auto Package and starts creation with OnCreateComplete chained after it.
            // The second receives an uninstall command and name when creation was not requested.
            // Both use Dispatcher.Invoke to run on the UI thread.
            _sourceValPage.SetSourcePathAndExecute(sourcePath, uninstallCmd, downloadedFilePath, doCreatePackage, doUninstall, filePath =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (_activeNavButton != null) _activeNavButton.Tag = null;
                    _activeNavButton = BtnAutoPackage;
                    _activeNavButton.Tag = "Active";
                    _autoPackagePage.SetSourcePath(filePath);
                    _autoPackagePage.SetInstallUninstallArgs(pkgInstallArgs, pkgUninstallArgs);
                    _autoPackagePage.SetPackageMetadata(pkgAppVendor, pkgAppName, pkgCloseApps, pkgAppVersion,
                        pkgUninstallPath, "", "", "", "", "", "", "", "", "");
                    _autoPackagePage.SetPackageTemplateFolder(pkgTemplateFolder);

                    // OnCreateComplete captures this call's parameters, so the uninstall and
                    // deploy choices made here apply when creation finishes.
                    _autoPackagePage.SetAfterCreateCallback(OnCreateComplete);

                    MainFrame.Navigate(_autoPackagePage);
                    _autoPackagePage.TriggerAutoCreate();
                });
            },
            // onCreateFailed: only fires when Create Package is NOT checked
            uninstCmdAndName =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (doCreatePackage) return; // safety, should not happen
                    // The input has the form "command|name", and splitting into at most two parts
                    // keeps any further pipes in the name. For example, "setup.exe /x|My App"
                    // gives the command "setup.exe /x" and the name "My App". A blank name falls
                    // back to registryLookupName.
                    var parts = uninstCmdAndName.Split('|', 2);
                    var cmd = parts.Length > 0 ? parts[0] : "";
                    var name = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1])
                        ? parts[1] : registryLookupName;
                    _sourceValPage.RunSilentUninstall(cmd, name);
                });
            },
            registryLookupName,
            pkgAppVendor,
            pkgAppVersion);

            // Runs after Create Package finishes: optionally uninstalls the source setup, then runs the requested deploy actions.
            void OnCreateComplete()
            {
                // The folder is read when creation completes, so it refers to the package that was
                // just created.
                string? createdPackageFolder = _autoPackagePage.LastCreatedPackageFolder;

                if (doUninstall)
                {
                    // When uninstallCmd contains no pipe, the split gives back uninstallCmd as the
                    // command and registryLookupName as the name.
                    var parts = (uninstallCmd + "|" + registryLookupName).Split('|', 2);
                    var cmd = parts.Length > 0 ? parts[0] : "";
                    var name = parts.Length > 1 ? parts[1] : registryLookupName;
                    // The source uninstall starts before any deploy navigation below.
                    _sourceValPage.RunSilentUninstall(cmd, name);
                }

                // The same three-way choice between deploy actions as in
                // NavigateAndTriggerAutoPackage; with neither flag set, nothing further happens.
                if (doInstallPkg)
                {
                    if (doUninstallPkg)
                        NavigateToExecutePackageAndInstallThenUninstall(createdPackageFolder);
                    else
                        NavigateToExecutePackageAndInstall(createdPackageFolder);
                }
                else if (doUninstallPkg)
                {
                    NavigateToExecutePackageAndUninstall(createdPackageFolder);
                }
            }
        }

        /// <summary>Silently install/uninstall a source setup and optionally create &amp; install/uninstall a package,
        /// handled by the silent runner.</summary>
        public void RunPsadtCommandAndThenAutoPackage(
            string installCmd,
            string uninstallCmd,
            string appName,
            string sourceAppName = "",
            string appVendor = "",
            string appVersion = "",
            string closeApps = "",
            string uninstallPath = "",
            string templateFolder = "",
            string downloadedFile = "",
            bool doCreatePackage = false,
            bool doInstallPkg = false,
            bool doUninstallPkg = false,
            string pkgInstallArgs = "",
            string pkgUninstallArgs = "",
            string unifiedLogPath = "",
            string copyLogsToDocuments = "",
            string copyCsvToDocuments = "",
            string copyHtmlToDocuments = "",
            string copyTxtToDocuments = "",
            string copyDocxToDocuments = "")
        {
            // Every argument goes straight to AutoSilentRunner, with this window as its host; what
            // to run and in what order is decided there.
            AutoSilentRunner.Run(this,
                installCmd, uninstallCmd, appName, sourceAppName, appVendor, appVersion, closeApps,
                uninstallPath, templateFolder, downloadedFile,
                doCreatePackage, doInstallPkg, doUninstallPkg, pkgInstallArgs, pkgUninstallArgs, unifiedLogPath,
                copyLogsToDocuments, copyCsvToDocuments, copyHtmlToDocuments, copyTxtToDocuments,
                copyDocxToDocuments);
        }

        /// <summary>Navigate to Auto Package and trigger package creation automatically.</summary>
        public void StartAutoPackageChain(
            string downloadedFile,
            string pkgInstallArgs,
            string pkgUninstallArgs,
            string appVendor,
            string appName,
            string closeApps,
            string appVersion,
            string uninstallPath,
            string templateFolder,
            bool doInstallPkg,
            bool doUninstallPkg)
        {
            // Like NavigateAndTriggerAutoPackage, but it also passes install and uninstall
            // arguments. It registers the after-create callback every time, even when neither flag
            // is set, which replaces any callback registered earlier.
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = BtnAutoPackage;
            _activeNavButton.Tag = "Active";
            _autoPackagePage.SetSourcePath(downloadedFile);
            _autoPackagePage.SetInstallUninstallArgs(pkgInstallArgs, pkgUninstallArgs);
            _autoPackagePage.SetPackageMetadata(appVendor, appName, closeApps, appVersion,
                uninstallPath, "", "", "", "", "", "", "", "", "");
            _autoPackagePage.SetPackageTemplateFolder(templateFolder);

            // Hook completion: when the package is created, navigate to Deploy & Test if either action was checked.
            _autoPackagePage.SetAfterCreateCallback(() =>
            {
                // The package folder is read when creation completes, just before choosing the
                // deploy action.
                string? packageFolder = _autoPackagePage.LastCreatedPackageFolder;
                if (doInstallPkg)
                {
                    if (doUninstallPkg)
                        NavigateToExecutePackageAndInstallThenUninstall(packageFolder);
                    else
                        NavigateToExecutePackageAndInstall(packageFolder);
                }
                else if (doUninstallPkg)
                {
                    NavigateToExecutePackageAndUninstall(packageFolder);
                }
            });

            // The page is shown before creation starts.
            MainFrame.Navigate(_autoPackagePage);
            _autoPackagePage.TriggerAutoCreate();
        }

        /// <summary>Called after the .intunewin is created: prefill Publish and navigate to it.</summary>
        public void NavigateToPublishDeploy(string intunewinPath)
        {
            // The Tag is set on BtnPublishDeploy before it becomes the active button; the result
            // is the same as in the other navigation methods.
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            BtnPublishDeploy.Tag = "Active";
            _activeNavButton = BtnPublishDeploy;
            // This prefill uses the Create Package page's script, not the execute page's, and
            // leaves forceInstalledRefresh at its default.
            _publishPage.AutoFillFromPackage(
                _pkgPage.LastCreatedScriptPath,
                _pkgPage.LastMainFilePath,
                _pkgPage.LastAppName,
                _pkgPage.LastAppVendor,
                _pkgPage.LastAppVersion,
                intunewinPath);
            MainFrame.Navigate(_publishPage);
        }

        /// <summary>Write intune_setting.json to the selected output folder. intunewinPath is preferred - its folder
        /// is the canonical package root; sourcePs1 is fallback only. Reads AppName/AppVendor/AppVersion from the toolkit .ps1.</summary>
        public void ExportIntuneAppSettings(string outputFolder, string? intunewinPath = null, string? sourcePs1 = null)
        {
            // The script is resolved in order: sourcePs1 if it exists, otherwise the newest
            // toolkit script under the .intunewin's package root. Name, vendor and version are
            // read from that script, with blanks passed on as null, and the Publish page writes
            // the JSON. Any exception is swallowed.
            try
            {
                string? appName = null;
                string? appVendor = null;
                string? appVersion = null;
                string? targetPs1 = (!string.IsNullOrEmpty(sourcePs1) && File.Exists(sourcePs1)) ? sourcePs1 : null;

                // FIRST: derive anchor from .intunewin path -> intunewin folder -> package root (parent) -> newest toolkit .ps1
                if (targetPs1 == null && !string.IsNullOrEmpty(intunewinPath))
                {
                    // The root is two folders above the file; for example,
                    // D:\Pkg\Out\App.intunewin gives D:\Pkg. D:\Out\App.intunewin gives "D:\",
                    // which is not searched.
                    var iwPackageRoot = Path.GetDirectoryName(Path.GetDirectoryName(intunewinPath) ?? "") ?? "";
                    // Never search a drive root - it blocks on inaccessible OS dirs and never returns.
                    bool iwIsDriveRoot = iwPackageRoot.TrimEnd('\\', '/').Length <= 2;
                    if (iwPackageRoot.Length > 0 && !iwIsDriveRoot)
                    {
                        targetPs1 = SafeGetFiles(iwPackageRoot, "Invoke-AppDeployToolkit.ps1")
                            .OrderByDescending(File.GetLastWriteTime)
                            .FirstOrDefault();
                    }
                }

                // The file is checked again because the recursive search can return null or a
                // script that has since been removed.
                if (!string.IsNullOrEmpty(targetPs1) && File.Exists(targetPs1))
                {
                    var ps1TextScan = File.ReadAllText(targetPs1);
                    appName    = Ps1Val(ps1TextScan, "AppName");
                    appVendor  = Ps1Val(ps1TextScan, "AppVendor");
                    appVersion = Ps1Val(ps1TextScan, "AppVersion");
                }

                // The .intunewin path is passed through unchanged, even when no script values were
                // found.
                _publishPage.WriteIntuneAppSettingsJson(
                    outputFolder,
                    string.IsNullOrEmpty(appName)    ? null : appName,
                    string.IsNullOrEmpty(appVendor)  ? null : appVendor,
                    string.IsNullOrEmpty(appVersion) ? null : appVersion,
                    intunewinPath);
            }
            catch { }
        }

        /// <summary>
        /// Scheduled downloads are checked every ten seconds on the UI thread. One run also starts
        /// immediately, so schedules that are due at startup do not wait for the first tick.
        /// </summary>
        private void StartGlobalScheduleTimer()
        {
            _globalScheduleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _globalScheduleTimer.Tick += async (_, _) =>
            {
                // The tick reads _sourceDownloadPage each time, so after New it uses the
                // replacement page; exceptions are swallowed.
                try { await _sourceDownloadPage!.RunScheduledDownloadsAsync(); } catch { }
            };
            _globalScheduleTimer.Start();
            // This first run is not awaited; the discard keeps the call fire-and-forget.
            _ = _sourceDownloadPage!.RunScheduledDownloadsAsync();
        }

        // ---------------- Theme toggle ----------------

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // After the theme changes, the source download page refreshes its visuals, and any
            // error there is ignored before the button updates.
            ThemeManager.Toggle();
            try { _sourceDownloadPage?.RefreshAfterThemeChange(); } catch { }
            UpdateThemeToggleButton();
        }

        private void UpdateThemeToggleButton()
        {
            // The button shows the theme a click switches to: in dark mode the label reads
            // "Light", and in light mode it reads "Dark".
            bool dark = ThemeManager.Current == AppTheme.Dark;
            if (TxtThemeIcon  != null) TxtThemeIcon.Text  = dark ? "\u2600" : "\U0001F319";
            if (TxtThemeLabel != null) TxtThemeLabel.Text = dark ? "Light" : "Dark";
            if (BtnThemeToggle != null) BtnThemeToggle.ToolTip = dark ? "Switch to Light theme" : "Switch to Dark theme";
        }

        /// <summary>
        /// Stores the license session for later use by the window.
        /// </summary>
        public void SetSession(LicenseSession session)
        {
            _session = session;
        }

        /// <summary>NEW button click: resets all pages to their newly-opened state and navigates to Auto Package.</summary>
        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // After confirmation, every page except the readonly Auto Package page is replaced,
            // including the source download page, which is linked back to this window. The
            // callbacks are wired again because the old handlers belong to the discarded
            // instances. Remembered package state and the static hand-off folders are cleared,
            // then Auto Package is shown.
            if (!ShowStyledConfirm("Start new",
                "This resets every section to its newly-opened state."))
                return;

            _mstEditorPage = new EditMSIPage();
            _pkgPage = new CreatePackagePage();
            _execPage = new ExecutePackagePage();
            _intunePage = new CreateIntunewinPage();
            _publishPage = new PublishPackagePage();
            _qaPage = new ValidatePackagePage();
            _sourceValPage = new ValidateSourcePage();
            _docPage = new CreateDocumentPage();
            _sourceDownloadPage = new SourceDownloadPage();
            _sourceDownloadPage.SetMainWindow(this);

            WireUpPages();

            _lastIntunewinPath = null;
            _lastIntunewinPackageRoot = null;
            _lastIntunewinFileSize = null;
            _execInstallCompleted = false;
            // These static fields are read by the QA and document pages, so clearing them stops
            // the new pages from picking up the previous package.
            ValidatePackagePage.PendingPackageFolder = null;
            CreateDocumentPage.RuntimeDocumentsFolder = null;

            if (_activeNavButton != null) _activeNavButton.Tag = null;
            _activeNavButton = BtnAutoPackage;
            BtnAutoPackage.Tag = "Active";
            MainFrame.Navigate(_autoPackagePage);
        }

        private void BtnSignInIntune_Click(object sender, RoutedEventArgs e)
        {
            // Publish decides whether this signs in or out, based on its current state.
            _publishPage.ToggleIntuneSignIn();
        }

        private void BtnSignOut_Click(object sender, RoutedEventArgs e)
        {
            if (!ShowStyledConfirm("Sign out",
                "Sign out of SwiftPack Studio?"))
                return;
            // The flag is set before Close so the Closing handler skips its own confirmation.
            App.SignOutRequested = true;
            Close();
        }

        /// <summary>
        /// Shows a borderless, transparent modal owned by this window and returns true only when
        /// Yes is clicked. The result starts false, so closing the dialog any other way counts as
        /// No. ShowDialog blocks until the dialog closes.
        /// </summary>
        private bool ShowStyledConfirm(string heading, string body)
        {
            var dlg = new Window
            {
                Owner = this,
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false
            };

            // The 14-unit margin inside the transparent window leaves room for the drop shadow
            // around the rounded card.
            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xF0)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(14),
                Effect = new Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 0, Opacity = 0.22,
                    Color = Color.FromRgb(0x3B, 0x3B, 0x4F)
                }
            };

            var panel = new StackPanel { Margin = new Thickness(28, 26, 28, 26) };

            // The header row holds the optional app icon followed by the product title, centred.
            var headerRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            };
            // The icon is optional; when LoadAppIcon finds none, the header shows the title alone.
            var appImgSrc = LoadAppIcon();
            if (appImgSrc != null)
            {
                headerRow.Children.Add(new Image
                {
                    Source = appImgSrc,
                    Width = 22, Height = 22,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0)
                });
            }
            headerRow.Children.Add(new TextBlock
            {
                Text = "SwiftPack Studio",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x3B, 0x3B, 0x4F)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            panel.Children.Add(headerRow);

            // A 52-unit circle with a corner radius of 26, half its width, so the border renders
            // as a full circle holding the question mark.
            var iconCircle = new Border
            {
                Width = 52, Height = 52,
                CornerRadius = new CornerRadius(26),
                Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEA, 0xFF)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };
            iconCircle.Child = new TextBlock
            {
                Text = "?",
                FontSize = 26, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x6C, 0x63, 0xFF)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(iconCircle);

            // The heading and body texts are centred and the body wraps within the dialog's
            // 380-unit width.
            panel.Children.Add(new TextBlock
            {
                Text = heading,
                FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x3A)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x6B)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 22)
            });

            // The button handlers set this value through their closures before closing the dialog,
            // and it is read after ShowDialog returns.
            bool result = false;
            // A one-row, two-column UniformGrid gives both buttons equal width, with No on the
            // left and Yes on the right.
            var btnRow = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 2 };

            var noBtn = MakeDialogButton("No", false);
            noBtn.Click += (_, _) => { result = false; dlg.Close(); };
            btnRow.Children.Add(noBtn);

            var yesBtn = MakeDialogButton("Yes", true);
            yesBtn.Click += (_, _) => { result = true; dlg.Close(); };
            btnRow.Children.Add(yesBtn);

            panel.Children.Add(btnRow);
            card.Child = panel;
            dlg.Content = card;
            dlg.ShowDialog();
            return result;
        }

        /// <summary>
        /// The same card style as ShowStyledConfirm, with a single centred OK button that only
        /// closes the dialog.
        /// </summary>
        private void ShowStyledMessage(string heading, string body)
        {
            var dlg = new Window
            {
                Owner = this,
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false
            };

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xF0)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(14),
                Effect = new Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 0, Opacity = 0.22,
                    Color = Color.FromRgb(0x3B, 0x3B, 0x4F)
                }
            };

            var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };
            panel.Children.Add(new TextBlock
            {
                Text = heading,
                FontSize = 16, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x3A)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x6B)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // The primary style is used for OK, with a fixed width of 130 and centred, because it
            // is not placed inside a grid.
            var okBtn = MakeDialogButton("OK", true);
            okBtn.Click += (_, _) => dlg.Close();
            okBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            okBtn.Width = 130;
            panel.Children.Add(okBtn);

            card.Child = panel;
            dlg.Content = card;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Tries each embedded pack resource in order, skipping any that throw. It then tries files
        /// next to the executable and returns null when nothing loads.
        /// </summary>
        private Media.ImageSource? LoadAppIcon()
        {
            string[] packUris =
            {
                "pack://application:,,,/swiftpack-icon.png",
                "pack://application:,,,/Resources/swiftpack-icon.png",
                "pack://application:,,,/swiftpack.ico"
            };
            foreach (var uri in packUris)
            {
                try { return new BitmapImage(new Uri(uri)); } catch { }
            }
            try
            {
                // The file fallbacks need an absolute URI, built from the application base
                // directory.
                string[] candidates =
                {
                    System.IO.Path.Combine(System.AppContext.BaseDirectory, "swiftpack-icon.png"),
                    System.IO.Path.Combine(System.AppContext.BaseDirectory, "swiftpack.ico")
                };
                foreach (var c in candidates)
                    if (System.IO.File.Exists(c)) return new BitmapImage(new Uri(c, UriKind.Absolute));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a rounded dialog button. Primary buttons are purple with white text and secondary
        /// ones light grey. The margins leave a 6-unit gap when a secondary button sits left of a
        /// primary one. The custom template draws only a rounded border bound to the button's
        /// Background with centred content, so the default hover and press visuals are not shown.
        /// </summary>
        private Button MakeDialogButton(string text, bool primary)
        {
            var b = new Button
            {
                Content = text,
                Height = 40,
                Margin = new Thickness(primary ? 6 : 0, 0, primary ? 0 : 6, 0),
                Foreground = primary ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x6B)),
                Background = primary
                    ? new SolidColorBrush(Color.FromRgb(0x6C, 0x63, 0xFF))
                    : new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF5)),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var template = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
            // Binding to the templated parent's Background makes the colour set on the button show
            // through the custom border.
            bd.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            bd.AppendChild(cp);
            template.VisualTree = bd;
            b.Template = template;
            return b;
        }

        private void BtnTabDocument_Click(object sender, RoutedEventArgs e)
        {
            // The Document tab has its own handler, using the same marking pattern as
            // NavButton_Click.
            if (sender is not Button btn) return;
            if (_activeNavButton != null) _activeNavButton.Tag = null;
            btn.Tag = "Active";
            _activeNavButton = btn!;
            MainFrame.Navigate(_docPage);
        }

        /// <summary>Recursive file search that skips folders it cannot read.</summary>
        private static IEnumerable<string> SafeGetFiles(string root, string pattern)
        {
            // Recurses one folder at a time instead of using AllDirectories, so an unreadable or
            // failing folder drops only its own subtree. Files already collected in that folder
            // are kept when listing its subfolders fails. The order of the result is not sorted.
            var results = new List<string>();
            try
            {
                results.AddRange(Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly));
                foreach (var dir in Directory.GetDirectories(root))
                    results.AddRange(SafeGetFiles(dir, pattern));
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return results;
        }

        internal CreateDocumentSession BuildDocumentSession(string? explicitPs1Path, string? deployMode = null, string? deployLogPath = null)
        {
            // The explicit inputs are visible to the parameterless build only during this call;
            // the finally block clears them even when the build throws.
            _explicitDocPs1 = explicitPs1Path;
            _explicitDeployMode = deployMode;
            _explicitDeployLog = deployLogPath;
            try { return BuildDocumentSession(); }
            finally { _explicitDocPs1 = null; _explicitDeployMode = null; _explicitDeployLog = null; }
        }

        /// <summary>
        /// Assembles a document session. Without an explicit script, the newest AutoPackage_*.log
        /// in the temp folder is parsed first. The package script is then resolved in priority
        /// order: the explicit script, the execute page's last script, the newest toolkit script
        /// under the .intunewin root, then the script closest in time to the last deploy log. After
        /// that come app identity, package name, command lines, logs, .intunewin details and the
        /// detection summary. Scripts whose path contains "Template" are skipped.
        /// </summary>
        internal CreateDocumentSession BuildDocumentSession()
        {
            var s = new CreateDocumentSession();

            // An explicit script counts only if it exists and its path does not contain
            // "Template". It also decides whether values from the script override the UI fields
            // later on.
            bool hasExplicitPs1 = !string.IsNullOrEmpty(_explicitDocPs1) && File.Exists(_explicitDocPs1)
                && !_explicitDocPs1!.Contains("Template", StringComparison.OrdinalIgnoreCase);

            if (!hasExplicitPs1)
            {
                // Picks the newest AutoPackage_*.log in the temp folder by last write time.
                var newestAutoLog = Directory.GetFiles(Path.GetTempPath(), "AutoPackage_*.log")
                    .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                if (!string.IsNullOrEmpty(newestAutoLog) && File.Exists(newestAutoLog))
                    ParseAutoPackageLog(newestAutoLog, File.ReadAllLines(newestAutoLog), s);
            }

            // These five fields are blanked after the log parse, so later steps supply them: the
            // script, the control fallbacks and the package-name rebuild.
            s.PackageName = ""; s.CloseApps = ""; s.SourceMediaLocation = ""; s.AppLang = "";
            s.AppRevision = "";

            string? packageRootFolder = null;
            string? sourcePs1 = null;

            // For an explicit script, the package root is the parent of the script's folder.
            if (!string.IsNullOrEmpty(_explicitDocPs1) && File.Exists(_explicitDocPs1)
                && !_explicitDocPs1!.Contains("Template", StringComparison.OrdinalIgnoreCase))
            {
                sourcePs1 = _explicitDocPs1;
                packageRootFolder = Directory.GetParent(Path.GetDirectoryName(_explicitDocPs1) ?? "")?.FullName;
            }

            if (string.IsNullOrEmpty(sourcePs1))
            {
                // Second choice: the execute page's last script, under the same existence and
                // "Template" rules.
                var lastPs1 = _execPage.LastScriptPath;
                if (!string.IsNullOrEmpty(lastPs1) && File.Exists(lastPs1)
                    && !lastPs1.Contains("Template", StringComparison.OrdinalIgnoreCase))
                {
                    sourcePs1 = lastPs1;
                    packageRootFolder = Directory.GetParent(Path.GetDirectoryName(lastPs1) ?? "")?.FullName;
                }
            }

            // Third choice: the newest toolkit script under the remembered .intunewin root. This
            // requires the root to exist and not be a drive root, since "C:\" trims to a length of
            // 2.
            if (string.IsNullOrEmpty(sourcePs1) && !string.IsNullOrEmpty(_lastIntunewinPackageRoot)
                && _lastIntunewinPackageRoot.TrimEnd('\\', '/').Length > 2
                && Directory.Exists(_lastIntunewinPackageRoot))
            {
                sourcePs1 = SafeGetFiles(_lastIntunewinPackageRoot, "Invoke-AppDeployToolkit.ps1")
                    .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                if (!string.IsNullOrEmpty(sourcePs1))
                    packageRootFolder = _lastIntunewinPackageRoot;
            }

            if (string.IsNullOrEmpty(sourcePs1))
            {
                // Last choice: under the folder that holds package roots, pick the toolkit script
                // whose write time is closest to a deploy log's. The search root is three levels
                // above the created script, or C:\Packages when none exists. For example,
                // C:\Pkgs\App_1\Sub\x.ps1 gives C:\Pkgs.
                var anyLogPath = _execPage.LastInstallLogPath ?? _execPage.LastUninstallLogPath;
                var createScriptPath = _pkgPage.LastCreatedScriptPath;
                var searchRoot = string.IsNullOrEmpty(createScriptPath)
                    ? "C:\\Packages"
                    : Directory.GetParent(
                        Directory.GetParent(Path.GetDirectoryName(createScriptPath) ?? "")?.FullName ?? ""
                      )?.FullName ?? "C:\\Packages";

                if (!string.IsNullOrEmpty(anyLogPath) && Directory.Exists(searchRoot))
                {
                    // Sorting by absolute distance in seconds picks the closest match. For
                    // example, with a log written at 10:05, a script written at 10:00 (300 s away)
                    // wins over one written at 09:00 (3900 s away).
                    var logTime = File.Exists(anyLogPath) ? File.GetLastWriteTime(anyLogPath) : DateTime.MinValue;
                    sourcePs1 = SafeGetFiles(searchRoot, "Invoke-AppDeployToolkit.ps1")
                        .OrderBy(f => Math.Abs((File.GetLastWriteTime(f) - logTime).TotalSeconds))
                        .FirstOrDefault();
                    if (!string.IsNullOrEmpty(sourcePs1))
                        packageRootFolder = Directory.GetParent(Path.GetDirectoryName(sourcePs1) ?? "")?.FullName;
                }
            }

            // The resolved package root is the document's package location; an Auto Package log's
            // Path1 stands only when none is resolved.
            if (!string.IsNullOrEmpty(packageRootFolder)) s.PackageRootFolder = packageRootFolder;

            // The Create Package page's last name, vendor and version are used as fallbacks only
            // when no package root was resolved.
            bool needAppIdentFallback = string.IsNullOrEmpty(packageRootFolder);

            // Without an explicit script, identity fields still empty after the log parse take the
            // first non-blank value from the Exe-prefixed control, then the Txt control, then the
            // fallback. With an explicit script, the script sets them below instead.
            if (!hasExplicitPs1)
            {
                if (string.IsNullOrEmpty(s.AppName))
                    s.AppName = FirstNonBlank(CtrlText("ExeTxtAppName"), CtrlText("TxtAppName"),
                        needAppIdentFallback ? _pkgPage.LastAppName : "");
                if (string.IsNullOrEmpty(s.AppVendor))
                    s.AppVendor = FirstNonBlank(CtrlText("ExeTxtPublisher"), CtrlText("TxtPublisher"),
                        needAppIdentFallback ? _pkgPage.LastAppVendor : "");
                if (string.IsNullOrEmpty(s.AppVersion))
                    s.AppVersion = FirstNonBlank(CtrlText("ExeTxtAppVersion"), CtrlText("TxtAppVersion"),
                        needAppIdentFallback ? _pkgPage.LastAppVersion : "");
            }

            // The revision is blanked again here, so it comes only from the script or defaults to
            // "01" below.
            s.AppRevision = "";
            // Description and group name always come from the Auto Package controls, replacing any
            // values from the log parse, and become empty when both controls are blank.
            s.Description  = FirstNonBlank(CtrlText("ExeTxtDescription"), CtrlText("TxtDescription"), "");
            s.GroupName     = FirstNonBlank(CtrlText("ExeTxtGroupName"), CtrlText("TxtGroupName"), "");

            // Command lines from the log parse are discarded; they are rebuilt further down from
            // the script or the source setup.
            s.InstallCommandLine = "";
            s.UninstallCommandLine = "";

            // The deployment type from the log is kept unless one of the two radio buttons is
            // checked.
            if (CtrlChecked("ExeRbDeplRequired"))   s.DeploymentType = "Required";
            else if (CtrlChecked("ExeRbDeplAvailable")) s.DeploymentType = "Available";

            bool rbDetectFile = CtrlChecked("ExeRbDetectFile");
            bool rbDetectReg  = CtrlChecked("ExeRbDetectReg");

            // Detection fields are overwritten from the controls. They become empty when no radio
            // is checked or a box is blank, even if the log supplied a value.
            s.DetectionType = rbDetectFile ? "File" : rbDetectReg ? "Registry" : "";
            s.DetectionFilePath    = FirstNonBlank(CtrlText("ExeTxtDetectFilePath"),  "", "");
            s.DetectionFileName    = FirstNonBlank(CtrlText("ExeTxtDetectFileName"),  "", "");
            s.DetectionFileVersion = FirstNonBlank(CtrlText("ExeTxtDetectFileValue"), "", "");
            s.DetectionRegKey      = FirstNonBlank(CtrlText("ExeTxtDetectRegKey"),    "", "");
            s.DetectionRegValue    = FirstNonBlank(CtrlText("ExeTxtDetectRegValue"),  "", "");
            // The product code comes from the first non-blank of the two product-code boxes,
            // replacing any value from the log.
            s.ProductCode = FirstNonBlank(CtrlText("TxtProductCode"), CtrlText("MsiTxtProductCode"), "");


            // Apply values from the resolved package script so the Document matches the package it describes.
            var docPs1Path = sourcePs1 ?? string.Empty;
            // If no script was resolved but a package root is known, it is searched recursively
            // for the newest toolkit script. This search is not protected against unreadable
            // folders.
            if (string.IsNullOrEmpty(docPs1Path) && !string.IsNullOrEmpty(s.PackageRootFolder) && Directory.Exists(s.PackageRootFolder))
                docPs1Path = Directory.GetFiles(s.PackageRootFolder, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTime).FirstOrDefault() ?? string.Empty;
            // The final fallback is the last created script, used only when the vendors agree or
            // either vendor is blank. For example, session vendor "VendorA" and last vendor
            // "VendorB" skip it, while a blank vendor on either side accepts it.
            if (string.IsNullOrEmpty(docPs1Path))
            {
                // Final safety net: the most recently created package script, but ONLY when it is from the same
                // vendor, so a different vendor's script is never pulled into this document.
                string lastScript = _pkgPage.LastCreatedScriptPath ?? string.Empty;
                bool lastMatchesVendor = string.IsNullOrEmpty(s.AppVendor)
                    || string.IsNullOrEmpty(_pkgPage.LastAppVendor)
                    || (_pkgPage.LastAppVendor ?? "").Equals(s.AppVendor, StringComparison.OrdinalIgnoreCase);
                if (lastMatchesVendor) docPs1Path = lastScript;
            }
            // With a readable script, identity is taken from it when the script is explicit or the
            // field is still blank. The language is taken from the script, then the control,
            // defaulting to "EN". The revision is taken from the script, defaulting to "01".
            // CloseProcesses wins over CloseApps, and the source media location becomes the
            // script's folder.
            if (!string.IsNullOrEmpty(docPs1Path) && File.Exists(docPs1Path))
            {
                string ps1Text = File.ReadAllText(docPs1Path);
                // AppVendor / AppName / AppVersion are authoritative in the generated package script. Prefer
                // them over the editable UI fields so the Document always matches the package it describes.
                if (hasExplicitPs1 || string.IsNullOrEmpty(s.AppVendor))  s.AppVendor  = Ps1Val(ps1Text, "AppVendor") ?? "";
                if (hasExplicitPs1 || string.IsNullOrEmpty(s.AppName))    s.AppName    = Ps1Val(ps1Text, "AppName") ?? "";
                if (hasExplicitPs1 || string.IsNullOrEmpty(s.AppVersion)) s.AppVersion = Ps1Val(ps1Text, "AppVersion") ?? "";

                s.AppLang = FirstNonBlank(Ps1Val(ps1Text, "AppLang"), CtrlText("ExeTxtAppLang"), "EN");
                s.AppRevision = FirstNonBlank(s.AppRevision, Ps1Val(ps1Text, "AppRevision"), "01");
                s.ScriptDate = Ps1Val(ps1Text, "AppScriptDate") ?? string.Empty;
                // If neither key is present, the value set earlier is kept; it is the blanked
                // value from above.
                s.CloseApps = Ps1Val(ps1Text, "CloseProcesses") ?? Ps1Val(ps1Text, "CloseApps") ?? s.CloseApps;
                s.SourceMediaLocation = Path.GetDirectoryName(docPs1Path) ?? s.SourceMediaLocation;
            }

            // Recompute PackageName when a package root is known or no name is set yet.
            if (!string.IsNullOrEmpty(packageRootFolder) || string.IsNullOrEmpty(s.PackageName))
            {
                // PackageName was blanked above, so this runs whenever a vendor is known. It is
                // built as Vendor_NameWithoutSpaces_Version_Revision with the revision padded to
                // two digits. For example, "Acme", "Zip Tool", "2.1" and "3" give
                // "Acme_ZipTool_2.1_03".
                if (!string.IsNullOrEmpty(s.AppVendor))
                {
                    string rev = string.IsNullOrEmpty(s.AppRevision) ? "01" : s.AppRevision.PadLeft(2, '0');
                    s.PackageName = $"{s.AppVendor}_{s.AppName.Replace(" ", "")}_{s.AppVersion}_{rev}";
                }
            }

            // Keep Install/Uninstall commands aligned to the resolved Invoke-AppDeployToolkit.ps1.
            if (!string.IsNullOrEmpty(docPs1Path))
            {
                // With a resolved script, both commands run Invoke-AppDeployToolkit.ps1 by its
                // bare file name. Without one, the commands use the setup and uninstall paths from
                // the log parse with /S as the default switch. $env:SystemDrive becomes
                // %SystemDrive% for command-line use.
                s.InstallCommandLine = "powershell.exe -ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File \"Invoke-AppDeployToolkit.ps1\" -DeploymentType Install";
                s.UninstallCommandLine = "powershell.exe -ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File \"Invoke-AppDeployToolkit.ps1\" -DeploymentType Uninstall";
            }
            else
            {
                // Without a package script, build the commands from the source setup (default switch /S).
                if (!string.IsNullOrEmpty(s.InstallExeName) && string.IsNullOrEmpty(s.InstallCommandLine))
                    s.InstallCommandLine = "\"" + s.InstallExeName + "\" " + (string.IsNullOrEmpty(s.InstallArgs) ? "/S" : s.InstallArgs);
                if (!string.IsNullOrEmpty(s.UninstallPath) && string.IsNullOrEmpty(s.UninstallCommandLine))
                    s.UninstallCommandLine = "\"" + s.UninstallPath.Replace("$env:SystemDrive", "%SystemDrive%") + "\" " + (string.IsNullOrEmpty(s.UninstallArgs) ? "/S" : s.UninstallArgs);
            }

            // Apply the EXPLICIT log path passed by the deploy action FIRST (before any IsUsableLog/empty checks),
            // so a freshly-created Install/Uninstall log overrides whatever was restored from the document.
            if (!string.IsNullOrEmpty(_explicitDeployMode) && !string.IsNullOrEmpty(_explicitDeployLog) && File.Exists(_explicitDeployLog))
            {
                // A log passed by the deploy action wins and fills only its own mode's slot; the
                // other slot stays empty unless a later fallback fills it.
                if (_explicitDeployMode.Equals("Install", StringComparison.OrdinalIgnoreCase))   s.InstallLogPath   = _explicitDeployLog;
                else if (_explicitDeployMode.Equals("Uninstall", StringComparison.OrdinalIgnoreCase)) s.UninstallLogPath = _explicitDeployLog;
            }
            else
            {
                // Without an explicit log, the execute page's logs are used if IsUsableLog matches
                // them to the current vendor or app.
                if (IsUsableLog(_execPage.LastInstallLogPath))   s.InstallLogPath   = _execPage.LastInstallLogPath;
                if (IsUsableLog(_execPage.LastUninstallLogPath)) s.UninstallLogPath = _execPage.LastUninstallLogPath;
            }

            // Any explicit Install or Uninstall deploy skips the folder searches below, so only
            // that deployment's own log is used.
            var hasExplicitInstall   = !string.IsNullOrEmpty(_explicitDeployMode) && _explicitDeployMode.Equals("Install", StringComparison.OrdinalIgnoreCase);
            var hasExplicitUninstall = !string.IsNullOrEmpty(_explicitDeployMode) && _explicitDeployMode.Equals("Uninstall", StringComparison.OrdinalIgnoreCase);
            var skipFallbackSearch = hasExplicitInstall || hasExplicitUninstall;

            var uploadedLogFolder = string.Empty;
            if (!skipFallbackSearch)
            {
                try
                {
                    // The QA page's log path may be a file or a folder. A file also fills the
                    // install or uninstall slot depending on whether its name contains
                    // "_Uninstall", but only if that slot is still empty.
                    var path = (_qaPage.FindName("TxtLogPath") is TextBox tb ? tb.Text?.Trim() : null) ?? string.Empty;
                    if (!string.IsNullOrEmpty(path))
                    {
                        uploadedLogFolder = File.Exists(path) ? (Path.GetDirectoryName(path) ?? string.Empty) :
                                            Directory.Exists(path) ? path : string.Empty;
                        if (File.Exists(path))
                        {
                            var logName = Path.GetFileName(path);
                            if (logName.Contains("_Uninstall", StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.IsNullOrEmpty(s.UninstallLogPath)) s.UninstallLogPath = path;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(s.InstallLogPath)) s.InstallLogPath = path;
                            }
                        }
                    }
                }
                catch { }
            }

            // Empty when no package root is known; empty or missing folders are skipped in the
            // loop below.
            var packageDocsFolder = !string.IsNullOrEmpty(s.PackageRootFolder) ? Path.Combine(s.PackageRootFolder, "Documents") : string.Empty;
            if (!skipFallbackSearch)
            {
                // The uploaded log folder is searched before the package's Documents folder, and a
                // slot filled by the first folder is not replaced by the second. The name tests
                // here use case-sensitive ordinal matching on "_Install" and "_Uninstall".
                foreach (var folder in new[] { uploadedLogFolder, packageDocsFolder }.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
                {
                    if (string.IsNullOrEmpty(s.InstallLogPath))
                    {
                        s.InstallLogPath = Directory.GetFiles(folder, "*.log")
                            .Where(f => Path.GetFileName(f).Contains("_Install") && !Path.GetFileName(f).Contains("_Uninstall"))
                            .OrderByDescending(File.GetLastWriteTime)
                            .FirstOrDefault() ?? string.Empty;
                    }
                    if (string.IsNullOrEmpty(s.UninstallLogPath))
                    {
                        s.UninstallLogPath = Directory.GetFiles(folder, "*.log")
                            .Where(f => Path.GetFileName(f).Contains("_Uninstall"))
                            .OrderByDescending(File.GetLastWriteTime)
                            .FirstOrDefault() ?? string.Empty;
                    }
                }
            }

            // An install slot holding an uninstall-named log is corrected: the log moves to the
            // uninstall slot if that is empty, and the install slot is cleared.
            if (!string.IsNullOrEmpty(s.InstallLogPath) && Path.GetFileName(s.InstallLogPath).IndexOf("_Uninstall", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.IsNullOrEmpty(s.UninstallLogPath))
                    s.UninstallLogPath = s.InstallLogPath;
                s.InstallLogPath = string.Empty;
            }

            // When only an uninstall log is known, its folder is searched for the newest log whose
            // name contains "Install" but not "Uninstall", ignoring case. The exclusion is needed
            // because "Uninstall" itself contains "Install".
            if (string.IsNullOrEmpty(s.InstallLogPath) && !string.IsNullOrEmpty(s.UninstallLogPath))
            {
                var uninstallFolder = Path.GetDirectoryName(s.UninstallLogPath) ?? string.Empty;
                if (Directory.Exists(uninstallFolder))
                {
                    s.InstallLogPath = Directory.GetFiles(uninstallFolder, "*.log")
                        .Where(f =>
                        {
                            var name = Path.GetFileName(f);
                            return name.IndexOf("Install", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                   name.IndexOf("Uninstall", StringComparison.OrdinalIgnoreCase) < 0;
                        })
                        .OrderByDescending(File.GetLastWriteTime)
                        .FirstOrDefault() ?? string.Empty;
                }
            }

            try
            {
                string? iwPath = null;
                // The remembered .intunewin is included only if the file exists. When both roots
                // are known, the resolved script's grandparent must also equal the stored root;
                // for example, D:\Pkg\Sub\x.ps1 matches a stored root of D:\Pkg.
                if (!string.IsNullOrEmpty(_lastIntunewinPath) && File.Exists(_lastIntunewinPath))
                {
                    bool matchesCurrentPackage = true;
                    if (!string.IsNullOrEmpty(_lastIntunewinPackageRoot) && !string.IsNullOrEmpty(docPs1Path))
                    {
                        var currentPkgRoot = Path.GetDirectoryName(Path.GetDirectoryName(docPs1Path) ?? "") ?? "";
                        matchesCurrentPackage = string.IsNullOrEmpty(currentPkgRoot)
                            || currentPkgRoot.Equals(_lastIntunewinPackageRoot, StringComparison.OrdinalIgnoreCase);
                    }
                    if (matchesCurrentPackage)
                        iwPath = _lastIntunewinPath;
                }
                if (!string.IsNullOrEmpty(iwPath))
                {
                    s.IntunewinPath = iwPath;
                    s.IntunewinFileSize = _lastIntunewinFileSize ?? "";
                }
                else
                {
                    // When no .intunewin matches, both fields are set to empty strings rather than
                    // left null.
                    s.IntunewinPath = "";
                    s.IntunewinFileSize = "";
                }
            }
            catch { }

            // Detection Rules summary from the Publish tab.
            try { s.DetectionSummary = _publishPage.BuildDetectionSummary(); } catch { }

            // DEBUG
            try
            {
                // The diagnostic text is appended to a temp file named AutoPackage_ plus the
                // package folder name, the script's grandparent. That name matches the
                // AutoPackage_*.log pattern read at the start of this method.
                var debugText = "=== BuildDocumentSession DEBUG [" + DateTime.Now.ToString("HH:mm:ss") + "] ===" + "\n"
                    + "_explicitDocPs1    : " + (_explicitDocPs1 ?? "(null)") + "\n"
                    + "_explicitDeployMode: " + (_explicitDeployMode ?? "(null)") + "\n"
                    + "_explicitDeployLog : " + (_explicitDeployLog ?? "(null)") + "\n"
                    + "hasExplicitPs1     : " + (!string.IsNullOrEmpty(_explicitDocPs1) && File.Exists(_explicitDocPs1) && !_explicitDocPs1!.Contains("Template", StringComparison.OrdinalIgnoreCase)) + "\n"
                    + "s.AppName          : " + s.AppName + "\n"
                    + "s.AppVendor        : " + s.AppVendor + "\n"
                    + "s.AppVersion       : " + s.AppVersion + "\n"
                    + "s.PackageName      : " + s.PackageName + "\n"
                    + "s.InstallLogPath   : " + s.InstallLogPath + "\n"
                    + "s.UninstallLogPath : " + s.UninstallLogPath + "\n"
                    + "s.IntunewinFileSize: " + s.IntunewinFileSize + "\n"
                    + "s.IntunewinPath    : " + s.IntunewinPath + "\n"
                    + "s.DetectionSummary : " + (string.IsNullOrWhiteSpace(s.DetectionSummary) ? "(empty)" : s.DetectionSummary.Replace("\r", "").Replace("\n", " | ")) + "\n"
                    + "_lastIntunewinPath : " + (_lastIntunewinPath ?? "(null)") + "\n"
                    + "_lastIntunewinFileSize: " + (_lastIntunewinFileSize ?? "(null)") + "\n"
                    + "_lastIntunewinPackageRoot: " + (_lastIntunewinPackageRoot ?? "(null)") + "\n"
                    + "intunewin_file_exists: " + (_lastIntunewinPath != null && File.Exists(_lastIntunewinPath)) + "\n"
                    + "explicitInstall    : " + hasExplicitInstall + "\n"
                    + "explicitUninstall  : " + hasExplicitUninstall + "\n"
                    + "skipFallbackSearch : " + skipFallbackSearch;

                var dbgPkgFolder = "";
                try { if (!string.IsNullOrEmpty(docPs1Path)) dbgPkgFolder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(docPs1Path) ?? "") ?? "") ?? ""; } catch { }
                if (!string.IsNullOrWhiteSpace(dbgPkgFolder))
                {
                    var logPath = Path.Combine(Path.GetTempPath(), "AutoPackage_" + dbgPkgFolder + ".log");
                    File.AppendAllText(logPath, System.Environment.NewLine + debugText + System.Environment.NewLine);
                }
                // The separate session log in temp is deleted on each build; failures are ignored.
                var debugPath = Path.Combine(Path.GetTempPath(), "SwiftPack_DocSession.log");
                try { File.Delete(debugPath); } catch { }
            }
            catch { }

            return s;

            // Reads the text of a named control on the Auto Package page (TextBox, TextBlock, ComboBox or checked RadioButton).
            string CtrlText(string controlName)
            {
                // Reads the trimmed text of a named Auto Package control. A checked RadioButton
                // gives its content and an unchecked one gives empty. Missing controls, other
                // control types and lookup errors also give an empty string.
                try
                {
                    var element = _autoPackagePage.FindName(controlName);
                    if (element is TextBox box) return box.Text?.Trim() ?? string.Empty;
                    if (element is TextBlock block) return block.Text?.Trim() ?? string.Empty;
                    if (element is ComboBox combo) return combo.Text?.Trim() ?? string.Empty;
                    if (element is RadioButton radio)
                        return radio.IsChecked == true ? radio.Content?.ToString()?.Trim() ?? string.Empty : string.Empty;
                    return string.Empty;
                }
                catch { return string.Empty; }
            }

            // True when the named RadioButton on the Auto Package page is checked.
            bool CtrlChecked(string controlName)
            {
                // False for a missing control, a control that is not a RadioButton, an unchecked
                // or indeterminate state, or a lookup error.
                try
                {
                    return _autoPackagePage.FindName(controlName) is RadioButton radio && radio.IsChecked == true;
                }
                catch { return false; }
            }

            // A log is usable when it exists and its file name matches the vendor or app (or no identity is known yet).
            bool IsUsableLog(string? logFile)
            {
                // A log counts when it exists and its name contains the vendor or the app name,
                // comparing without whitespace, commas or dots and ignoring case. For example,
                // Acme_ZipTool_2.1_Install becomes Acme_ZipTool_21_Install and matches the app
                // "Zip Tool". With no identity known yet, any existing log counts.
                if (string.IsNullOrEmpty(logFile) || !File.Exists(logFile)) return false;
                if (string.IsNullOrEmpty(s.AppVendor) && string.IsNullOrEmpty(s.AppName)) return true;
                var logName = Regex.Replace(Path.GetFileNameWithoutExtension(logFile), @"[\s,.]", "");
                var vendor = Regex.Replace(s.AppVendor ?? "", @"[\s,.]", "");
                var app = Regex.Replace(s.AppName ?? "", @"[\s,.]", "");
                return (!string.IsNullOrEmpty(vendor) && logName.Contains(vendor, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(app) && logName.Contains(app, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Returns the first candidate that is not null, empty or whitespace, unchanged and not
        /// trimmed; if all are blank it returns an empty string.
        /// </summary>
        private static string FirstNonBlank(params string?[] candidates)
        {
            foreach (var c in candidates)
                if (!string.IsNullOrWhiteSpace(c)) return c;
            return string.Empty;
        }

        private static string? Ps1Val(string ps1, string key)
        {
            // Finds the first key = 'value' or key = "value" assignment, ignoring case. The key
            // must not follow a word character or #, so AppName inside MyAppName does not match,
            // while $appName does. The value cannot contain quote characters. An empty value gives
            // null and others are trimmed; for example, AppVendor = 'Acme' gives "Acme".
            var m = Regex.Match(ps1, @"(?<![#\w])" + Regex.Escape(key) + @"\s*=\s*['""]([^'""]*)['""]", RegexOptions.IgnoreCase);
            return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Fills the session from an Auto Package log. PackageName comes from the file name after
        /// the AutoPackage_ prefix. Lines between the Package Fields markers are read as "Key :
        /// value". Other lines are scanned with patterns, and the first matching value is kept.
        /// </summary>
        private static void ParseAutoPackageLog(string logFilePath, string[] lines, CreateDocumentSession s)
        {
            // Returns the text after the first " : ", trimmed; for example, "AppName : Zip Tool"
            // gives "Zip Tool". A line without the separator gives an empty string.
            string Val(string line)
            {
                var idx = line.IndexOf(" : ");
                return idx < 0 ? string.Empty : line.Substring(idx + 3).Trim();
            }

            var fileName = Path.GetFileNameWithoutExtension(logFilePath);
            s.PackageName = fileName.StartsWith("AutoPackage_", StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring("AutoPackage_".Length)
                : string.Empty;

            bool inFields = false;
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // Strips a bracketed prefix with ']' at index 9 followed by a space, such as
                // "[12:34:56] ". That turns "[12:34:56] AppName : X" into "AppName : X" before the
                // marker and key checks.
                if (line.Length > 11 && line[0] == '[' && line[9] == ']' && line[10] == ' ')
                    line = line.Substring(11).Trim();

                // The marker lines switch between the field block and free-text scanning; they are
                // matched exactly after trimming.
                if (line == "--- Package Fields ---") { inFields = true; continue; }
                if (line == "--- End Package Fields ---") { inFields = false; continue; }

                if (inFields)
                {
                    // Each key is matched with a trailing space, so "AppName " does not also match
                    // longer keys that start with the same letters. A repeated key overwrites the
                    // earlier value. DetectionType lines are joined: "File" then "Registry" gives
                    // "File, Registry". The colon forms of two operator keys are rewritten to " :
                    // " so Val can split them.
                    if (line.StartsWith("AppName "))           s.AppName           = Val(line);
                    else if (line.StartsWith("AppVendor "))    s.AppVendor         = Val(line);
                    else if (line.StartsWith("AppVersion "))   s.AppVersion        = Val(line);
                    else if (line.StartsWith("AppRevision "))  s.AppRevision       = Val(line);
                    else if (line.StartsWith("AppLang "))      s.AppLang           = Val(line);
                    else if (line.StartsWith("PackageName "))  s.PackageName       = Val(line);
                    else if (line.StartsWith("SourcePath "))   s.SourcePath        = Val(line);
                    else if (line.StartsWith("UninstallPath ")) s.UninstallPath    = Val(line);
                    else if (line.StartsWith("InstallArgs "))  s.InstallArgs       = Val(line);
                    else if (line.StartsWith("UninstallArgs ")) s.UninstallArgs    = Val(line);
                    else if (line.StartsWith("InstallCommand "))   s.InstallCommandLine   = Val(line);
                    else if (line.StartsWith("UninstallCommand ")) s.UninstallCommandLine = Val(line);
                    else if (line.StartsWith("CloseApplications ")) s.CloseApps           = Val(line);
                    else if (line.StartsWith("DeploymentType "))   s.DeploymentType       = Val(line);
                    else if (line.StartsWith("Description "))      s.Description          = Val(line);
                    else if (line.StartsWith("GroupName "))        s.GroupName            = Val(line);
                    else if (line.StartsWith("CreateIntunewin "))    s.CreateIntunewin    = Val(line);
                    else if (line.StartsWith("CreateDocument "))      s.CreateDocument     = Val(line);
                    else if (line.StartsWith("InstallBehaviour "))     s.InstallBehaviour    = Val(line);
                    else if (line.StartsWith("ProductCode "))           s.ProductCode         = Val(line);
                    else if (line.StartsWith("DetectionType "))          { var dt = Val(line); s.DetectionType = (string.IsNullOrEmpty(s.DetectionType) || s.DetectionType == dt) ? dt : s.DetectionType + ", " + dt; }
                    else if (line.StartsWith("Detection.MSI.ProductCode ")) s.ProductCode       = Val(line);
                    else if (line.StartsWith("Detection.MSI.Operator "))     s.DetectionMsiOperator = Val(line);
                    else if (line.StartsWith("Detection.MSI.Version "))      s.DetectionMsiVersion  = Val(line);
                    else if (line.StartsWith("Detection.File.Path "))        s.DetectionFilePath    = Val(line);
                    else if (line.StartsWith("Detection.File.Name "))        s.DetectionFileName    = Val(line);
                    else if (line.StartsWith("Detection.File.Version "))s.DetectionFileVersion = Val(line);
                    else if (line.StartsWith("Detection.File.Method "))          s.DetectionFileMethod  = Val(line);
                    else if (line.StartsWith("Detection.File.Operator "))        s.DetectionFileOperator= Val(line);
                    else if (line.StartsWith("Detection.File.Operator:"))        s.DetectionFileOperator= Val(line.Replace("Operator:", "Operator :"));
                    else if (line.StartsWith("Detection.Reg.KeyPath "))          s.DetectionRegKey      = Val(line);
                    else if (line.StartsWith("Detection.Reg.ValueName "))        s.DetectionRegValue    = Val(line);
                    else if (line.StartsWith("Detection.Reg.ValueName:"))        s.DetectionRegValue    = Val(line.Replace("ValueName:", "ValueName :"));
                    else if (line.StartsWith("Detection.Reg.Method "))           s.DetectionRegMethod   = Val(line);
                    else if (line.StartsWith("Detection.Reg.Operator "))         s.DetectionRegOperator = Val(line);
                    else if (line.StartsWith("Detection.Reg.Version "))        s.DetectionRegVersion    = Val(line);
                }
                else
                {
                    // Outside the field block, a Path1 line sets the package root from the first
                    // drive path through to the end of the line; for example, "Path1 : C:\Pkg\App"
                    // gives C:\Pkg\App. Only the first occurrence is used.
                    if (Regex.IsMatch(line, @"Path1\s*:") && string.IsNullOrEmpty(s.PackageRootFolder))
                    {
                        var m = Regex.Match(line, @"([A-Za-z]:\\.+)$");
                        if (m.Success) s.PackageRootFolder = m.Groups[1].Value.Trim();
                    }

                    // The source path comes from the drive path ending a line that mentions "EXE
                    // src", unless the field block already set it.
                    if (Regex.IsMatch(line, @"EXE src\b", RegexOptions.IgnoreCase) && string.IsNullOrEmpty(s.SourcePath))
                    {
                        var m = Regex.Match(line, @"([A-Za-z]:\\.+)$");
                        if (m.Success) s.SourcePath = m.Groups[1].Value.Trim();
                    }

                    // The setup name is taken from everything after "EXE Install:" on lines that
                    // start with it.
                    if (Regex.IsMatch(line, @"^\s*EXE Install:\s+", RegexOptions.IgnoreCase) && string.IsNullOrEmpty(s.InstallExeName))
                    {
                        var m = Regex.Match(line, @"EXE Install:\s+(.+)$", RegexOptions.IgnoreCase);
                        if (m.Success) s.InstallExeName = m.Groups[1].Value.Trim();
                    }

                    if (Regex.IsMatch(line, @"EXE Uninstall", RegexOptions.IgnoreCase) && string.IsNullOrEmpty(s.UninstallPath))
                    {
                        // Any text between "EXE Uninstall" and the first following colon is
                        // skipped, so labelled variants of that line also match.
                        var m = Regex.Match(line, @"EXE Uninstall[^:]*:\s+(.+)$", RegexOptions.IgnoreCase);
                        if (m.Success) s.UninstallPath = m.Groups[1].Value.Trim();
                    }

                    // The close-apps list is read from free text only when neither the field block
                    // nor an earlier line set it.
                    if (Regex.IsMatch(line, @"EXE CloseApps:\s+", RegexOptions.IgnoreCase) && string.IsNullOrEmpty(s.CloseApps))
                    {
                        var m = Regex.Match(line, @"EXE CloseApps:\s+(.+)$", RegexOptions.IgnoreCase);
                        if (m.Success) s.CloseApps = m.Groups[1].Value.Trim();
                    }

                    // The regex takes the drive path up to its last \Files segment, and the parent
                    // folder is stored. For example, "Copying source to D:\Pkg\App\Files" gives
                    // D:\Pkg\App.
                    if (line.Contains("Copying source") && string.IsNullOrEmpty(s.SourceMediaLocation))
                    {
                        var m = Regex.Match(line, @"([A-Za-z]:\\.+\\Files)", RegexOptions.IgnoreCase);
                        if (m.Success) s.SourceMediaLocation = Path.GetDirectoryName(m.Groups[1].Value.Trim()) ?? string.Empty;
                    }
                }
            }
        }
    }
}
