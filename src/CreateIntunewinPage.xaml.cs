/*
 * Collects a source folder, a setup file name and an output folder, either by hand through the
 * pickers or from a package script through IntuneWinAppUtilRunner.FromScript. It then runs
 * IntuneWinAppUtilRunner.Run on a worker thread. The tool's output and any exception go into one
 * log, which is shown on the page and saved to a temp file. On success, the path is stored in
 * LastIntunewinPath, passed to OnIntunewinCreated, shown in a success dialog and finally handed to
 * the main window's Publish navigation, in that order.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// "Create Intunewin": wraps a package folder into a .intunewin with IntuneWinAppUtil.exe.
    /// </summary>
    public partial class CreateIntunewinPage : Page
    {
        /// <summary>The last .intunewin this page created.</summary>
        public string? LastIntunewinPath { get; private set; }

        /// <summary>Called with the new .intunewin's path after each successful creation.</summary>
        public Action<string>? OnIntunewinCreated { get; set; }

        public CreateIntunewinPage()
        {
            InitializeComponent();
        }

        /// <summary>Fills the source folder, setup file and output folder from the package script.</summary>
        public void AutoFillFromScript(string ps1)
        {
            // A blank or missing script path leaves all three boxes as they were.
            if (string.IsNullOrWhiteSpace(ps1) || !File.Exists(ps1)) return;
            var (source, setup, output) = IntuneWinAppUtilRunner.FromScript(ps1);
            TxtSourceFolder.Text = source;
            TxtSetupFile.Text = setup;
            TxtOutputFolder.Text = output;
        }

        /// <summary>
        /// The current text seeds the dialog's starting folder; a cancelled dialog returns null, so
        /// callers keep their text.
        /// </summary>
        private static string? PickFolder(string current)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = current };
            return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
        }

        private void BtnBrowseSource_Click(object sender, RoutedEventArgs e)
        {
            if (PickFolder(TxtSourceFolder.Text) is { } folder) TxtSourceFolder.Text = folder;
        }

        private void BtnBrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            if (PickFolder(TxtOutputFolder.Text) is { } folder) TxtOutputFolder.Text = folder;
        }

        private void BtnBrowseSetup_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the source folder only when that folder exists; otherwise the
            // empty InitialDirectory leaves the start folder to the dialog.
            var dlg = new Microsoft.Win32.OpenFileDialog { InitialDirectory = Directory.Exists(TxtSourceFolder.Text) ? TxtSourceFolder.Text : "" };
            if (dlg.ShowDialog() != true) return;
            // The setup file is given to the tool by its name inside the source folder.
            if (string.IsNullOrWhiteSpace(TxtSourceFolder.Text)) TxtSourceFolder.Text = Path.GetDirectoryName(dlg.FileName)!;
            TxtSetupFile.Text = Path.GetFileName(dlg.FileName);
        }

        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed values are used both for the checks below and for the run itself.
            string source = TxtSourceFolder.Text.Trim(), setup = TxtSetupFile.Text.Trim(), output = TxtOutputFolder.Text.Trim();
            if (source.Length == 0 || setup.Length == 0 || output.Length == 0)
            {
                TxtStatus.Text = "Fill in the source folder, setup file and output folder.";
                return;
            }
            // A missing folder and a folder with no file at any depth get the same dialog, and the
            // tool is not started.
            if (!Directory.Exists(source) || !Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Any())
            {
                new NoFilesInFolderDialog(source) { Owner = Window.GetWindow(this) }.ShowDialog();
                return;
            }

            // Disabling the button stops a second click from starting another run; the catch below
            // lets execution always reach the re-enable.
            BtnCreate.IsEnabled = false;
            TxtStatus.Text = "Creating .intunewin...";
            // The start time names the log file and is passed to the success dialog.
            var start = DateTime.Now;
            var log = new StringBuilder();
            string path;
            try
            {
                // An exception from creating the folder or from the runner ends in the catch,
                // which logs it and sets an empty path.
                Directory.CreateDirectory(output);
                // Task.Run keeps the window responsive; after the await, the code continues on the
                // UI thread, so the controls below can be touched.
                path = await Task.Run(() => IntuneWinAppUtilRunner.Run(source, setup, output, log));
            }
            catch (Exception ex)
            {
                log.AppendLine("  ⚠ " + ex.Message);
                path = "";
            }
            BtnCreate.IsEnabled = true;
            TxtLog.Text = log.ToString();
            // The name has one-second precision, so two runs started in the same second write to
            // the same file, and the later run overwrites it.
            string logPath = Path.Combine(Path.GetTempPath(), $"CreateIntunewin_{start:yyyyMMdd_HHmmss}.log");
            // If the log cannot be written, the success dialog is given an empty log path instead.
            try { File.WriteAllText(logPath, TxtLog.Text); } catch { logPath = ""; }

            // An empty path means failure, whether the runner returned it or the catch set it.
            if (path.Length == 0)
            {
                TxtStatus.Text = "The .intunewin was not created; see the log.";
                return;
            }
            LastIntunewinPath = path;
            TxtStatus.Text = "Created " + path;
            OnIntunewinCreated?.Invoke(path);
            // ShowDialog blocks until the user closes the dialog, so navigation to Publish happens
            // only afterwards.
            new IntunewinSuccessDialog(path, Path.GetDirectoryName(path)!, logPath, start) { Owner = Window.GetWindow(this) }.ShowDialog();
            // The main window then prefills Publish with the new package and shows it.
            (Window.GetWindow(this) as MainWindow)?.NavigateToPublishDeploy(path);
        }
    }
}
