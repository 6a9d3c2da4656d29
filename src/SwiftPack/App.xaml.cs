/*
 * Boots the WPF application and keeps the user's theme choice. On startup it turns off automatic
 * shutdown. StartSession then either resumes a saved license session or shows a modal login. It
 * opens the main window with that session, hooks horizontal mouse-wheel messages and starts a
 * heartbeat. Closing the main window stops the heartbeat, then either signs out and reruns
 * StartSession or shuts down. ThemeManager swaps the theme resource dictionary, raises
 * ThemeChanged and stores the choice in a small JSON file.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using SwiftPack.Views;

namespace SwiftPack
{
    /// <summary>
    /// Theme management — Light (default) / Dark. Persists the user's choice.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Apply finds the previous theme dictionary by looking for "Theme.xaml" in its source, so
        /// both paths must keep that suffix.
        /// </summary>
        private const string LightUri = "Resources/LightTheme.xaml";
        private const string DarkUri  = "Resources/DarkTheme.xaml";

        public static AppTheme Current { get; private set; } = AppTheme.Light;

        /// <summary>Raised after the theme changes, so components baked at load
        /// time can re-read the theme.</summary>
        public static event System.Action? ThemeChanged;

        public static void Apply(AppTheme theme)
        {
            Current = theme;
            string uri = theme == AppTheme.Dark ? DarkUri : LightUri;

            var merged = Application.Current.Resources.MergedDictionaries;
            // Scans backwards and removes only the last theme dictionary it finds. The new one is
            // appended at the end, where merged-dictionary lookups give it precedence over earlier
            // entries.
            for (int i = merged.Count - 1; i >= 0; i--)
                if ((merged[i].Source?.OriginalString ?? "").Contains("Theme.xaml"))
                { merged.RemoveAt(i); break; }
            merged.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) });
            // Handler exceptions are caught so that a failing subscriber cannot interrupt a theme
            // switch that has already been applied.
            try { ThemeChanged?.Invoke(); } catch { }
        }

        public static void Toggle()
        {
            var next = Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light;
            Apply(next);
            // Only Toggle saves the choice. Apply alone, as LoadSaved calls it, does not write the
            // file.
            Save();
        }

        private static string SettingsPath =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "SwiftPack Studio", "settings.json");

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // The JSON is built by hand with a single Theme field. LoadSaved does not parse it
                // and only looks for the quoted word Dark.
                File.WriteAllText(SettingsPath,
                    "{ \"Theme\": \"" + (Current == AppTheme.Dark ? "Dark" : "Light") + "\" }");
            }
            catch { }
        }

        public static void LoadSaved()
        {
            try
            {
                // A quoted "Dark" anywhere in the file, in any letter case, selects Dark. A
                // missing or unreadable file, or any other content, falls through to Light.
                if (File.Exists(SettingsPath) &&
                    File.ReadAllText(SettingsPath).Contains("\"Dark\"", StringComparison.OrdinalIgnoreCase))
                { Apply(AppTheme.Dark); return; }
            }
            catch { }
            Apply(AppTheme.Light);
        }
    }

    /// <summary>
    /// Application entry point. Gates the app behind sign-in: shows <see cref="LoginWindow"/>
    /// (or restores a saved session), then the main window; quits on close.
    /// </summary>
    public partial class App : Application
    {
        private LicenseHeartbeat? _heartbeat;
        private LicenseSession?   _session;
        private const int WM_MOUSEHWHEEL = 0x020E;

        /// <summary>Set when the user signs out — MainWindow closes, this loop restarts the gate.</summary>
        public static bool SignOutRequested { get; set; }

        /// <summary>True while a modal result window is up, so batch progress popups stay hidden.</summary>
        public bool PackageBatchProgressSilencedForModalUi { get; private set; }

        public void SetPackageBatchProgressSilencedForModalUi(bool silenced) => PackageBatchProgressSilencedForModalUi = silenced;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Turns on WPF's pointer-based touch and stylus input. The switch is set before
            // base.OnStartup, before any window exists.
            AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.EnablePointerSupport", true);
            base.OnStartup(e);
            // With explicit shutdown, closing the login dialog or the main window does not end the
            // process by itself. Every exit path calls Shutdown, which is what lets a sign-out
            // reopen the login window.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            StartSession();
        }

        /// <summary>
        /// Runs as async void from both OnStartup and MainWindow_Closed. It therefore resets the
        /// sign-out flag and the session on every pass through the gate.
        /// </summary>
        private async void StartSession()
        {
            SignOutRequested = false;
            _session = null;

            // 1) Try to resume a saved session.
            LicenseSession? resumed = null;
            // Resuming runs on the thread pool, and any exception is treated as having no saved
            // session.
            try { resumed = await System.Threading.Tasks.Task.Run(() => LicenseClient.ResumeAsync()); }
            catch { resumed = null; }

            if (resumed != null)
            {
                _session = resumed;
            }
            else
            {
                // 2) Send to the login screen.
                var login = new LoginWindow();
                // A cancelled dialog, or one that closes without a session, ends the application.
                if (login.ShowDialog() != true || login.Session == null)
                { Shutdown(); return; }
                _session = login.Session;
            }

            var w = new MainWindow();
            // Paid licenses show the end date taken from TrialEnd. Any other license type shows
            // the remaining trial days.
            w.Title += _session.LicenseType == "Paid"
                ? $"  -  {_session.Username}  ·  Licensed until {LicenseClient.FriendlyDate(_session.TrialEnd)}"
                : $"  -  {_session.Username}  ·  Trial: {_session.DaysLeft} day(s) left";
            w.SetSession(_session);
            MainWindow = w;
            w.Closed += MainWindow_Closed;
            w.Show();
            // The hook is added after Show because the window's HwndSource only exists once its
            // handle is created. Before that, FromVisual yields no HwndSource and no hook is
            // added.
            InstallHWheelHook(w);

            _heartbeat = new LicenseHeartbeat(_session);
        }

        /// <summary>Route WM_MOUSEHWHEEL to the scrollviewer under the mouse.</summary>
        private void InstallHWheelHook(Window w)
        {
            if (PresentationSource.FromVisual(w) is HwndSource src)
                src.AddHook(HWheelHook);
        }

        private IntPtr HWheelHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_MOUSEHWHEEL)
            {
                // The high word of wParam holds the signed wheel delta, and a positive delta
                // scrolls right.
                short delta = unchecked((short)((long)wParam >> 16 & 0xFFFF));
                var sv = ScrollViewerUnderMouse();
                if (sv != null && sv.ScrollableWidth > 0 && delta != 0)
                {
                    // Scrolls one line per 40 units of delta, with a minimum of one. A standard
                    // notch of 120 scrolls 3 lines, and a delta of 30 still scrolls 1 line.
                    int lines = Math.Max(1, Math.Abs((int)delta) / 40);
                    for (int i = 0; i < lines; i++)
                    {
                        if (delta > 0) sv.LineRight();
                        else sv.LineLeft();
                    }
                    // The message is marked handled only when a scroll viewer actually moved.
                    // Otherwise it passes on to default processing.
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        private static ScrollViewer? ScrollViewerUnderMouse()
        {
            var d = Mouse.DirectlyOver as DependencyObject;
            while (d != null)
            {
                if (d is ScrollViewer sv && sv.ScrollableWidth > 0) return sv;
                // Walks up visual parents only. A non-visual element under the mouse, such as a
                // text element, ends the search with null.
                d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(d) : null;
            }
            return null;
        }

        private async void MainWindow_Closed(object? sender, EventArgs e)
        {
            // The heartbeat is stopped before any sign-out, so it does not keep running for the
            // session that is ending.
            _heartbeat?.Stop();
            _heartbeat = null;
            // Sign out: free the seat, then return to the login window.
            if (SignOutRequested && _session != null)
            {
                var s = _session;
                // Sign-out errors are ignored so that the login window still comes back.
                try { await LicenseClient.SignOutAsync(s.Username, s.InstanceId); } catch { }
                StartSession();   // back to the login window
                return;
            }
            Shutdown();
        }
    }
}
