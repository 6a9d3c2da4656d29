using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// IntuneWin step of the Auto Package page: packs the created package's script folder into a
    /// .intunewin, hands the path to the page and runs the step that follows.
    /// </summary>
    public partial class AutoIntunewinPage : Page
    {
        private IAutoPackageContext? _ctx;
        private Action? _pendingAfterChain;
        private CancellationTokenSource? _cts;

        public AutoIntunewinPage() => InitializeComponent();

        public void SetContext(IAutoPackageContext ctx) => _ctx = ctx;

        /// <summary>The step run once the .intunewin exists; null when none follows.</summary>
        public void SetPendingAfterChain(Action? chain) => _pendingAfterChain = chain;

        /// <summary>Stops a creation in progress, drops the pending step and empties the page.</summary>
        public void CancelAndClear()
        {
            _cts?.Cancel();
            _cts = null;
            _pendingAfterChain = null;
            TxtIwPackage.Text = TxtIwSourceFolder.Text = TxtIwSetupFile.Text = TxtIwOutputFolder.Text = "";
            TxtIwLog.Clear();
        }

        /// <summary>
        /// Fills the form from a package script: its folder is the source, the toolkit's .exe
        /// launcher beside it (else the script) the setup file, and the Intune folder beside the
        /// script's folder the output.
        /// </summary>
        public void IwAutoFillFromScript(string scriptPath)
        {
            if (string.IsNullOrWhiteSpace(scriptPath) || !File.Exists(scriptPath)) return;
            (TxtIwSourceFolder.Text, TxtIwSetupFile.Text, TxtIwOutputFolder.Text) = IntuneWinAppUtilRunner.FromScript(scriptPath);
        }

        /// <summary>
        /// Fills the form from a package folder and shows the publish details; creates the
        /// .intunewin at once when asked.
        /// </summary>
        public void IwAutoFillFromPublish(string packageFolder, string packageName, string publisher = "",
            string version = "", string description = "", bool startPackageCreationImmediately = false,
            string? packageDisplayHintPath = null)
        {
            TxtIwSourceFolder.Text = TxtIwSetupFile.Text = TxtIwOutputFolder.Text = "";
            try
            {
                var script = Directory.GetFiles(packageFolder, PsadtDeployRunner.ScriptName, SearchOption.AllDirectories)
                    .OrderBy(p => p.Length).FirstOrDefault();
                if (script != null) IwAutoFillFromScript(script);
            }
            catch { }
            TxtIwPackage.Text = string.Join("  |  ", new[] { packageName, publisher, version, description, packageDisplayHintPath }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (startPackageCreationImmediately) Create();
        }

        /// <summary>Shows the IntuneWin tab and creates the .intunewin for the package folder.</summary>
        public void NavigateToIntunewinTabAndCreate(string packageFolder)
        {
            _ctx?.ActivateTopTab("Intunewin");
            IwAutoFillFromPublish(packageFolder, Path.GetFileName(packageFolder.TrimEnd('\\', '/')),
                startPackageCreationImmediately: true);
        }

        private void BtnIwCreate_Click(object sender, RoutedEventArgs e) => Create();

        private async void Create()
        {
            string src = TxtIwSourceFolder.Text.Trim(), setup = TxtIwSetupFile.Text.Trim(), output = TxtIwOutputFolder.Text.Trim();
            _cts?.Cancel();
            var cts = _cts = new CancellationTokenSource();
            var log = new StringBuilder();
            TxtIwLog.Text = "Creating .intunewin…";
            string path = "";
            try
            {
                Directory.CreateDirectory(output);
                path = await Task.Run(() => IntuneWinAppUtilRunner.Run(src, setup, output, log, cts.Token));
            }
            catch (Exception ex) { log.AppendLine("  ⚠ " + ex.Message); }
            TxtIwLog.Text = log.ToString();
            // A cancelled creation (CancelAndClear) ends here, with no hand-on.
            if (cts.IsCancellationRequested) return;
            AutoFlowStatus.Set(AutoFlowStatus.CreateIntunewin, path.Length > 0 ? AutoFlowStatus.State.Ok : AutoFlowStatus.State.Failed);
            var chain = _pendingAfterChain;
            _pendingAfterChain = null;
            if (path.Length == 0) { _ctx?.NotifyAutoFlowAborted(); return; }
            _ctx?.NotifyIntunewinCreated(path);
            (chain ?? _ctx?.ConsumePendingAfterExecuteChain())?.Invoke();
        }
    }
}
