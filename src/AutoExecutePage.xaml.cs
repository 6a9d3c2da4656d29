using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// Execute step of the Auto Package page: installs and/or uninstalls the created package by
    /// running its Invoke-AppDeployToolkit script, then hands on to the next step.
    /// </summary>
    public partial class AutoExecutePage : Page
    {
        /// <summary>
        /// Raised after each pass with the deploy mode ("Install"/"Uninstall"), its success, the
        /// log copied into the package, the toolkit's own log and the script folder.
        /// </summary>
        public static event Action<string, bool, string, string, string>? DeployCompleted;

        /// <summary>The log of the latest install and uninstall pass of this session.</summary>
        public static string LastAutoInstallLogPath { get; private set; } = "";
        public static string LastAutoUninstallLogPath { get; private set; } = "";

        private IAutoPackageContext? _ctx;
        private CancellationTokenSource? _cts;

        public AutoExecutePage() => InitializeComponent();

        public void SetContext(IAutoPackageContext ctx) => _ctx = ctx;

        /// <summary>
        /// Finds a named element of the page. Spaces are dropped, so
        /// "CodicilInstallPackageSystem Context" finds the System Context choice.
        /// </summary>
        public object? FindTemplate(string name) => FindName(name.Replace(" ", ""));

        /// <summary>Stops a run in progress and empties the page.</summary>
        public void CancelAndClear()
        {
            _cts?.Cancel();
            _cts = null;
            CodicilSourceName.Text = "";
            CodicilInstallPackageNo.IsChecked = true;
            CodicilUninstallPackageNo.IsChecked = true;
            TxtExecLog.Clear();
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e) => Run();

        /// <summary>
        /// Runs the chosen passes, install first. <paramref name="onAfterInstall"/> follows a
        /// successful install and <paramref name="onAfterExecute"/> the whole run; a failed pass
        /// stops the run and aborts the auto flow.
        /// </summary>
        public async void Run(Action? onAfterExecute = null, Action? onAfterInstall = null)
        {
            string script = CodicilSourceName.Text.Trim();
            string install = Mode("Install"), uninstall = Mode("Uninstall");
            _cts?.Cancel();
            var cts = _cts = new CancellationTokenSource();
            TxtExecLog.Clear();
            if (!File.Exists(script)) { Log("Package script not found: " + script); return; }
            bool ok = true;
            if (install != "No")
            {
                ok = await Deploy(script, "Install", install, cts.Token);
                if (ok && !cts.IsCancellationRequested) onAfterInstall?.Invoke();
            }
            if (ok && uninstall != "No" && !cts.IsCancellationRequested)
                ok = await Deploy(script, "Uninstall", uninstall, cts.Token);
            if (cts.IsCancellationRequested) return;
            if (ok) onAfterExecute?.Invoke();
            else _ctx?.NotifyAutoFlowAborted();
        }

        // The checked choice of a pass: "No", "Administrator" or "System Context".
        private string Mode(string pass) =>
            (FindTemplate($"Codicil{pass}PackageSystemContext") as RadioButton)?.IsChecked == true ? "System Context"
            : (FindTemplate($"Codicil{pass}PackageAdministrator") as RadioButton)?.IsChecked == true ? "Administrator" : "No";

        private async Task<bool> Deploy(string script, string mode, string context, CancellationToken token)
        {
            string dir = Path.GetDirectoryName(script)!;
            var start = DateTime.Now;
            int exit;
            try
            {
                exit = await Task.Run(() => PsadtDeployRunner.Run(script, mode, context == "System Context",
                    s => Dispatcher.InvokeAsync(() => Log(s)), token));
            }
            catch (Exception ex) { Log("⚠ " + ex.Message); exit = -1; }
            if (token.IsCancellationRequested) return false;
            bool ok = PsadtDeployRunner.IsSuccess(exit);
            Log($"{mode} finished with exit code {exit}.");
            AutoFlowStatus.Set(mode == "Install" ? AutoFlowStatus.InstallPackage : AutoFlowStatus.UninstallPackage,
                ok ? AutoFlowStatus.State.Ok : AutoFlowStatus.State.Failed);

            // The toolkit's log is copied into the package's Documents folder, beside the
            // script's folder; the copy is the tracked path when it could be made.
            string psadtLog = PsadtDeployRunner.FindLog(dir, mode, start), logInPkg = "";
            if (psadtLog.Length > 0)
            {
                try
                {
                    string docs = Path.Combine(Path.GetDirectoryName(dir) ?? dir, "Documents");
                    Directory.CreateDirectory(docs);
                    logInPkg = Path.Combine(docs, Path.GetFileName(psadtLog));
                    File.Copy(psadtLog, logInPkg, true);
                    Log("Log: " + logInPkg);
                }
                catch { logInPkg = ""; }
            }
            string tracked = logInPkg.Length > 0 ? logInPkg : psadtLog;
            if (mode == "Install") LastAutoInstallLogPath = tracked;
            else LastAutoUninstallLogPath = tracked;
            DeployCompleted?.Invoke(mode, ok, logInPkg, psadtLog, dir);
            return ok;
        }

        private void Log(string line)
        {
            TxtExecLog.AppendText(line + Environment.NewLine);
            TxtExecLog.ScrollToEnd();
        }
    }
}
