/*
 * Runs the package's deployment script once per requested mode, in order, and reports each result.
 * Paths set through SetScriptPath are stored and announced to OnScriptPathChanged. The buttons and
 * the SetScriptAnd... entry points all go through RunAsync. For each mode, RunAsync runs
 * PsadtDeployRunner.Run on a worker thread and streams its output into the text box. It then looks
 * up that run's log and, when ExecutePackageConfig names a folder, copies the log there. Finally
 * it records the log path and fires OnDeployCompleted.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// "Deploy &amp; Test": runs the package's deployment script with -DeploymentType Install or
    /// Uninstall through PowerShell, shows its output, return code and log, then calls back.
    /// </summary>
    public partial class ExecutePackagePage : Page
    {
        public string? LastScriptPath { get; private set; }
        public string? LastInstallLogPath { get; set; }
        public string? LastUninstallLogPath { get; set; }

        /// <summary>Gets the new script path, or "" when it is cleared.</summary>
        public Action<string>? OnScriptPathChanged { get; set; }

        /// <summary>(deployment type, log path, script path) after each run.</summary>
        public Action<string, string, string>? OnDeployCompleted { get; set; }

        public ExecutePackagePage()
        {
            InitializeComponent();
        }

        public void SetScriptPath(string ps1)
        {
            // An empty or null path is stored as null, so RunAsync refuses to run until a script
            // is chosen again.
            LastScriptPath = string.IsNullOrEmpty(ps1) ? null : ps1;
            TxtScriptPath.Text = ps1 ?? "";
            OnScriptPathChanged?.Invoke(ps1 ?? "");
        }

        /// <summary>
        /// Nothing awaits the task. onDone runs once RunAsync returns, whether the run succeeded,
        /// failed or never started.
        /// </summary>
        public void SetScriptAndInstall(string ps1, Action? onDone) => _ = SetAndRunAsync(ps1, onDone, "Install");

        public void SetScriptAndUninstall(string ps1, Action? onDone) => _ = SetAndRunAsync(ps1, onDone, "Uninstall");

        public void SetScriptAndInstallThenUninstall(string ps1, Action? onDone) => _ = SetAndRunAsync(ps1, onDone, "Install", "Uninstall");

        private async Task SetAndRunAsync(string ps1, Action? onDone, params string[] modes)
        {
            SetScriptPath(ps1);
            await RunAsync(modes);
            onDone?.Invoke();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = $"Deployment script ({PsadtDeployRunner.ScriptName})|{PsadtDeployRunner.ScriptName}|PowerShell scripts (*.ps1)|*.ps1" };
            if (dlg.ShowDialog() == true) SetScriptPath(dlg.FileName);
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e) => SetScriptPath("");

        private async void BtnInstall_Click(object sender, RoutedEventArgs e) => await RunAsync("Install");

        private async void BtnUninstall_Click(object sender, RoutedEventArgs e) => await RunAsync("Uninstall");

        private async void BtnInstallThenUninstall_Click(object sender, RoutedEventArgs e) => await RunAsync("Install", "Uninstall");

        /// <summary>Runs each deployment type in turn; a failed run stops the ones after it.</summary>
        private async Task RunAsync(params string[] modes)
        {
            var script = LastScriptPath;
            if (string.IsNullOrEmpty(script) || !File.Exists(script))
            {
                TxtStatus.Text = "Choose the package's " + PsadtDeployRunner.ScriptName + " first.";
                return;
            }
            string scriptDir = Path.GetDirectoryName(script)!;
            // For example, C:\Pkg\Files\script.ps1 gives scriptDir C:\Pkg\Files and packageRoot
            // C:\Pkg. A scriptDir at a drive root has no parent, so it becomes its own package
            // root.
            string packageRoot = Path.GetDirectoryName(scriptDir) ?? scriptDir;
            bool system = ChkSystemContext.IsChecked == true;
            // The actions stay disabled for the whole sequence so that no second run can start
            // alongside it. The finally block re-enables them after a break or an exception.
            PanelActions.IsEnabled = false;
            try
            {
                foreach (var mode in modes)
                {
                    TxtStatus.Text = mode + " running...";
                    TxtOutput.Clear();
                    // This time is taken before the run starts and is handed to FindLog along with
                    // the mode.
                    var start = DateTime.Now;
                    // Run calls this from the worker thread, so each line is queued to the UI
                    // thread without waiting for it.
                    void Log(string line) => Dispatcher.BeginInvoke(new Action(() => { TxtOutput.AppendText(line + "\n"); TxtOutput.ScrollToEnd(); }));
                    int code;
                    // An exception from the run is shown in the output and counted as return code
                    // -1, so it takes the failure path.
                    try { code = await Task.Run(() => PsadtDeployRunner.Run(script, mode, system, Log)); }
                    catch (Exception ex) { Log(ex.Message); code = -1; }

                    string logPath = PsadtDeployRunner.FindLog(scriptDir, mode, start);
                    // An empty logPath means no log was found. A failed copy is only reported in
                    // the output and does not change the run's result.
                    if (logPath.Length > 0 && ExecutePackageConfig.CopyTarget(ExecutePackageConfig.RuntimeCopyLogsOverride, packageRoot) is { } copyTo)
                    {
                        try
                        {
                            Directory.CreateDirectory(copyTo);
                            File.Copy(logPath, Path.Combine(copyTo, Path.GetFileName(logPath)), true);
                        }
                        catch (Exception ex) { Log("Log copy failed: " + ex.Message); }
                    }
                    // Any mode other than Install is recorded as the uninstall log.
                    if (mode == "Install") LastInstallLogPath = logPath;
                    else LastUninstallLogPath = logPath;

                    bool ok = PsadtDeployRunner.IsSuccess(code);
                    TxtStatus.Text = $"{mode} {(ok ? "succeeded" : "failed")}: return code {code}" + (logPath.Length > 0 ? "  ·  log: " + logPath : "");
                    OnDeployCompleted?.Invoke(mode, logPath, script);
                    // A failed run ends the sequence, so a failed Install skips the Uninstall that
                    // would follow it.
                    if (!ok) break;
                }
            }
            finally
            {
                PanelActions.IsEnabled = true;
            }
        }
    }
}
