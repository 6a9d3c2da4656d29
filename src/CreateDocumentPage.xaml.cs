using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SwiftPack.Models;

namespace SwiftPack.Views
{
    /// <summary>
    /// "Document": the package's handover document. Its fields show the document session that
    /// MainWindow builds and the live data of the Publish form; export writes the .txt and .docx.
    /// </summary>
    public partial class CreateDocumentPage : Page
    {
        /// <summary>Where the documents go for this run, taken by the page's next export; null = the user's Documents folder.</summary>
        public static string? RuntimeDocumentsFolder { get; set; }
        /// <summary>Yes/No for this run; null = write that format.</summary>
        public static string? RuntimeCopyTxtOverride { get; set; }
        public static string? RuntimeCopyDocxOverride { get; set; }

        private CreateDocumentModel _model = new();
        private CreateDocumentSession? _session;
        // The Documents folder the page last took from RuntimeDocumentsFolder, for its later exports.
        private string? _documentsFolder;

        /// <summary>One editable row: a string property of the model, shown by its name.</summary>
        public sealed class FieldRow
        {
            private readonly CreateDocumentModel _m;
            private readonly PropertyInfo _p;
            public FieldRow(CreateDocumentModel m, PropertyInfo p) { _m = m; _p = p; }
            public string Name => _p.Name;
            public string Value { get => (string?)_p.GetValue(_m) ?? ""; set => _p.SetValue(_m, value); }
        }

        public CreateDocumentPage()
        {
            InitializeComponent();
            ShowModel();
        }

        private void ShowModel() =>
            LstFields.ItemsSource = typeof(CreateDocumentModel).GetProperties()
                .Where(p => p.PropertyType == typeof(string) && p.CanWrite)
                .Select(p => new FieldRow(_model, p)).ToList();

        public void ClearAllFields()
        {
            _model = new CreateDocumentModel();
            _session = null;
            TxtStatus.Text = "";
            ShowModel();
        }

        public void LoadSession(CreateDocumentSession s)
        {
            _session = s;
            // The session keeps some values only under a sibling name (the .intunewin's path, the
            // vendor, the group); those fill the document's field when its own is empty.
            static string Or(string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;
            _model.PackageName = s.PackageName;
            _model.ApplicationName = s.AppName;
            _model.ApplicationVendor = s.AppVendor;
            _model.ApplicationVersion = s.AppVersion;
            _model.SourceMediaLocation = s.SourceMediaLocation;
            _model.PackageCreatedBy = s.PackageCreatedBy;
            _model.PackageValidatedBy = s.PackageValidatedBy;
            _model.CloseApplications = s.CloseApps;
            _model.Shortcuts = s.Shortcuts;
            _model.InstallLogPath = s.InstallLogPath;
            _model.UninstallLogPath = s.UninstallLogPath;
            _model.RequestId = s.RequestNumber;
            _model.SourceLocation = s.SourcePath;
            _model.RequestorName = s.RequestorName;
            _model.ApplicationOwner = s.AppOwnerName;
            _model.Department = s.DepartmentName;
            _model.Country = s.Country;
            _model.IntunewinFileName = Or(s.IntunewinFileName, Path.GetFileName(s.IntunewinPath));
            _model.IntunewinFileSize = s.IntunewinFileSize;
            _model.IntuneName = s.AppName;
            _model.Publisher = Or(s.Publisher, s.AppVendor);
            _model.IntuneVersion = s.AppVersion;
            _model.CategoryName = s.CategoryName;
            _model.Description = s.Description;
            _model.InstallCommandLine = s.InstallCommandLine;
            _model.UninstallCommandLine = s.UninstallCommandLine;
            if (!string.IsNullOrEmpty(s.InstallBehaviour)) _model.InstallBehaviour = s.InstallBehaviour;
            _model.OperatingSystem = s.OperatingSystem;
            _model.DetectionType = string.IsNullOrEmpty(s.DetectionSummary) ? s.DetectionType : s.DetectionSummary;
            _model.Dependencies = s.Dependencies;
            _model.Supersedence = s.Supersedence;
            _model.DeploymentType = s.DeploymentType;
            _model.AssignmentGroup = Or(s.AssignmentGroup, s.GroupName);
            _model.RollbackPlan = s.RollbackPlan;
            _model.KnownIssues = s.KnownIssues;
            _model.AdditionalInfo = s.AdditionalInformation;
            _model.UatUsers = new(s.UatUsers.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            ShowModel();
        }

        /// <summary>The Publish form's current values (GetLiveDocumentFields' order).</summary>
        public void ApplyLivePublishData(string appName, string vendor, string version, string category, string description,
            string installCmd, string uninstallCmd, string installBehavior, string detectionSummary)
        {
            _model.IntuneName = appName;
            _model.Publisher = vendor;
            _model.IntuneVersion = version;
            _model.CategoryName = category;
            _model.Description = description;
            _model.InstallCommandLine = installCmd;
            _model.UninstallCommandLine = uninstallCmd;
            _model.InstallBehaviour = installBehavior;
            _model.DetectionType = detectionSummary;
            ShowModel();
        }

        /// <summary>
        /// Writes the document as .txt and .docx into RuntimeDocumentsFolder, or Documents. The run's
        /// copy options choose the formats unless the user asked for the export.
        /// </summary>
        public void AutoExportToDocuments(bool userRequest = false)
        {
            var m = _model;
            var doc = new AutoDocumentPage.DocumentModel
            {
                PackageName = m.PackageName,
                DisplayName = m.ApplicationName,
                Publisher = m.ApplicationVendor,
                Version = m.ApplicationVersion,
                SourceLocation = m.SourceLocation,
                PackageLocation = _session?.PackageRootFolder ?? "",
                InstallLogPath = m.InstallLogPath,
                UninstallLogPath = m.UninstallLogPath,
                IntuneName = m.IntuneName,
                IntunePublisher = m.Publisher,
                IntuneDescription = m.Description,
                IntuneCategory = m.CategoryName,
                InstallCommand = m.InstallCommandLine,
                UninstallCommand = m.UninstallCommandLine,
                InstallBehavior = m.InstallBehaviour,
                DetectionRule = m.DetectionType,
                Dependencies = m.Dependencies,
                Supersedence = m.Supersedence,
                Assignments = m.AssignmentGroup,
                AppOwnerEmail = _session?.AppOwnerEmail ?? "",
                UatUsers = string.Join(", ", m.UatUsers),
                // The page's other rows, so every field it offers to edit is written.
                MoreRows = new()
                {
                    ("Source Media Location", m.SourceMediaLocation),
                    ("Package Created By", m.PackageCreatedBy),
                    ("Package Validated By", m.PackageValidatedBy),
                    ("Close Applications", m.CloseApplications),
                    ("Shortcuts", m.Shortcuts),
                    ("MSI log path", m.MsiLogPath),
                    ("Request ID", m.RequestId),
                    ("Requestor Name", m.RequestorName),
                    ("Application Owner", m.ApplicationOwner),
                    ("Department", m.Department),
                    ("Country", m.Country),
                    ("Intunewin File Name", m.IntunewinFileName),
                    ("Intunewin File Size", m.IntunewinFileSize),
                    ("Intune Version", m.IntuneVersion),
                    ("Operating System", m.OperatingSystem),
                    ("Deployment Type", m.DeploymentType),
                    ("Package Completed On", m.PackageCompletedOn),
                    ("Rollback Plan", m.RollbackPlan),
                    ("Known Issues", m.KnownIssues),
                    ("Additional Info", m.AdditionalInfo),
                },
            };
            // A handed-over folder is taken, so it never waits for another package; the page keeps
            // it for its later exports until the next hand-over.
            if (!string.IsNullOrWhiteSpace(RuntimeDocumentsFolder))
            {
                _documentsFolder = RuntimeDocumentsFolder;
                RuntimeDocumentsFolder = null;
            }
            var folder = !string.IsNullOrWhiteSpace(_documentsFolder)
                ? _documentsFolder!
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            bool Want(string? flag) => userRequest || flag == null || flag.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            var created = AutoDocumentPage.GenerateDocuments(doc, folder, Want(RuntimeCopyTxtOverride), Want(RuntimeCopyDocxOverride),
                s => Dispatcher.BeginInvoke(new Action(() => TxtStatus.Text = s)));
            TxtStatus.Text = created.Count > 0 ? "Wrote " + string.Join(", ", created) : "No document written to " + folder;
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e) => AutoExportToDocuments(userRequest: true);

        private void BtnClear_Click(object sender, RoutedEventArgs e) => ClearAllFields();
    }
}
