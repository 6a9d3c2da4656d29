using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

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
            if (string.IsNullOrWhiteSpace(ps1) || !File.Exists(ps1)) return;
            var (source, setup, output) = IntuneWinAppUtilRunner.FromScript(ps1);
            TxtSourceFolder.Text = source;
            TxtSetupFile.Text = setup;
            TxtOutputFolder.Text = output;
        }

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
            var dlg = new Microsoft.Win32.OpenFileDialog { InitialDirectory = Directory.Exists(TxtSourceFolder.Text) ? TxtSourceFolder.Text : "" };
            if (dlg.ShowDialog() != true) return;
            // The setup file is given to the tool by its name inside the source folder.
            if (string.IsNullOrWhiteSpace(TxtSourceFolder.Text)) TxtSourceFolder.Text = Path.GetDirectoryName(dlg.FileName)!;
            TxtSetupFile.Text = Path.GetFileName(dlg.FileName);
        }

        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            string source = TxtSourceFolder.Text.Trim(), setup = TxtSetupFile.Text.Trim(), output = TxtOutputFolder.Text.Trim();
            if (source.Length == 0 || setup.Length == 0 || output.Length == 0)
            {
                TxtStatus.Text = "Fill in the source folder, setup file and output folder.";
                return;
            }
            if (!Directory.Exists(source) || !Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Any())
            {
                new NoFilesInFolderDialog(source) { Owner = Window.GetWindow(this) }.ShowDialog();
                return;
            }

            BtnCreate.IsEnabled = false;
            TxtStatus.Text = "Creating .intunewin...";
            var start = DateTime.Now;
            var log = new StringBuilder();
            string path;
            try
            {
                Directory.CreateDirectory(output);
                path = await Task.Run(() => IntuneWinAppUtilRunner.Run(source, setup, output, log));
            }
            catch (Exception ex)
            {
                log.AppendLine("  ⚠ " + ex.Message);
                path = "";
            }
            BtnCreate.IsEnabled = true;
            TxtLog.Text = log.ToString();
            string logPath = Path.Combine(Path.GetTempPath(), $"CreateIntunewin_{start:yyyyMMdd_HHmmss}.log");
            try { File.WriteAllText(logPath, TxtLog.Text); } catch { logPath = ""; }

            if (path.Length == 0)
            {
                TxtStatus.Text = "The .intunewin was not created; see the log.";
                return;
            }
            LastIntunewinPath = path;
            TxtStatus.Text = "Created " + path;
            OnIntunewinCreated?.Invoke(path);
            new IntunewinSuccessDialog(path, Path.GetDirectoryName(path)!, logPath, start) { Owner = Window.GetWindow(this) }.ShowDialog();
            // The main window then prefills Publish with the new package and shows it.
            (Window.GetWindow(this) as MainWindow)?.NavigateToPublishDeploy(path);
        }

        // Shows a custom-drawn "decision prompt" icon (a blue question mark)
        // on the left side of the dialog, vertically centered by the host Grid.
        internal static TextBlock CiDecisionIcon()
        {
            // A new TextBlock is created on every call. A UIElement can have only one visual
            // parent, so it cannot be shared between dialogs.
            return new TextBlock
            {
                Text = "\u2753", // question mark - "decision prompt"
                FontSize = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5)), // blue accent, #429BF5
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        // Re-styles a Button as the blue primary action (the yes/ok 'safe'
        // default look). Click handlers already wired to it stay in place.
        internal static void CiApplyPrimaryLook(Button b)
        {
            Brush fill = (Application.Current.TryFindResource("DlgBtnBlueBgBrush") as Brush)
                         ?? new SolidColorBrush(Color.FromRgb(0x42, 0x9B, 0xF5));
            Brush fore = (Application.Current.TryFindResource("DlgBtnBlueFgBrush") as Brush)
                         ?? Brushes.White;
            // When no border resource exists, the edge reuses the fill brush, so the outline
            // blends into the button.
            Brush edge = (Application.Current.TryFindResource("DlgBtnBlueBorderBrush") as Brush) ?? fill;

            b.Background = fill;
            b.Foreground = fore;
            b.BorderBrush = edge;
            b.BorderThickness = new Thickness(1);
            b.Cursor = System.Windows.Input.Cursors.Hand;

            // A small ControlTemplate replaces the default Button chrome
            // and adds a hover treatment.
            System.Windows.Controls.ControlTemplate tmpl = new System.Windows.Controls.ControlTemplate(typeof(Button));
            // The template's Border binds fill and edge directly rather than via TemplateBinding,
            // so later changes to b.Background or b.BorderBrush will not show. The brushes must be
            // resolved before this point.
            var bd = new System.Windows.FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, fill);
            bd.SetValue(Border.BorderBrushProperty, edge);
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            var cp = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            tmpl.VisualTree = bd;

            // The hover trigger dims the whole button to 0.85 opacity instead of swapping brushes,
            // so it works with any fill.
            System.Windows.Trigger hoverTrig = new System.Windows.Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrig.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            tmpl.Triggers.Add(hoverTrig);

            b.Template = tmpl;
        }
    }
}
