using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// "Perform QA": checks a package's structure and script, the install/uninstall results in its
    /// logs and its detection settings, and writes the QA report (CSV and HTML) into the package.
    /// </summary>
    public partial class ValidatePackagePage : Page
    {
        /// <summary>The package MainWindow hands over after a deployment.</summary>
        public static string? PendingPackageFolder { get; set; }
        /// <summary>Where the report copies go for this run (a folder, or Yes for the package's Documents); null = no copy.</summary>
        public static string? RuntimeCopyCSVOverride { get; set; }
        public static string? RuntimeCopyHtmlOverride { get; set; }

        public ValidatePackagePage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A handed-over package is taken once, so a later visit keeps the user's folder and
            // the next deployment hands over its own package.
            if (!string.IsNullOrWhiteSpace(PendingPackageFolder))
                TxtPackageFolder.Text = PendingPackageFolder;
            PendingPackageFolder = null;
        }

        private void BtnBrowsePackage_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Select the package folder" };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TxtPackageFolder.Text = dlg.SelectedPath;
        }

        private void BtnBrowseLog_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Log files (*.log)|*.log|All files (*.*)|*.*" };
            if (dlg.ShowDialog() == true)
                TxtLogPath.Text = dlg.FileName;
        }

        private void BtnRunQa_Click(object sender, RoutedEventArgs e)
        {
            var folder = TxtPackageFolder.Text.Trim();
            try
            {
                var checks = PackageQa.Run(folder, TxtLogPath.Text.Trim());
                LstResults.ItemsSource = checks;
                if (!Directory.Exists(folder))
                {
                    TxtStatus.Text = "Choose an existing package folder.";
                    return;
                }
                var written = PackageQa.WriteReports(folder, checks, RuntimeCopyCSVOverride, RuntimeCopyHtmlOverride);
                int failed = checks.Count(c => c.Result == PackageQa.Fail);
                TxtStatus.Text = $"{checks.Count} checks, {failed} failed. Report: {string.Join(", ", written)}";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "QA failed: " + ex.Message;
            }
        }
    }
}
