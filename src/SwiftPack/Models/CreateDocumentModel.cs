/*
 * Holds the fields of a package document as plain mutable properties. These cover package and
 * application identity, request and ownership details, the Intune app settings, detection and
 * deployment data, and sign-off information. Every string starts out empty except
 * InstallBehaviour, so a new instance never hands a null string to code that reads it. UatUsers is
 * the only collection, an observable list of names.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SwiftPack.Models
{
    public class CreateDocumentModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string PackageName { get; set; } = string.Empty;
        public string ApplicationName { get; set; } = string.Empty;
        public string ApplicationVendor { get; set; } = string.Empty;
        public string ApplicationVersion { get; set; } = string.Empty;
        public string SourceMediaLocation { get; set; } = string.Empty;
        public string PackageCreatedBy { get; set; } = string.Empty;
        public string PackageValidatedBy { get; set; } = string.Empty;
        public string CloseApplications { get; set; } = string.Empty;
        public string Shortcuts { get; set; } = string.Empty;
        public string InstallLogPath { get; set; } = string.Empty;
        public string UninstallLogPath { get; set; } = string.Empty;
        public string MsiLogPath { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
        public string SourceLocation { get; set; } = string.Empty;
        public string RequestorName { get; set; } = string.Empty;
        public string ApplicationOwner { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string IntunewinFileName { get; set; } = string.Empty;
        /// <summary>
        /// The file size is kept as a string, like every scalar here, so any formatting must happen
        /// before it is assigned.
        /// </summary>
        public string IntunewinFileSize { get; set; } = string.Empty;
        public string IntuneName { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string IntuneVersion { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string InstallCommandLine { get; set; } = string.Empty;
        public string UninstallCommandLine { get; set; } = string.Empty;
        /// <summary>
        /// This is the one string that does not start empty, so a caller that never sets it still
        /// gets "System".
        /// </summary>
        public string InstallBehaviour { get; set; } = "System";
        public string OperatingSystem { get; set; } = string.Empty;
        public string DetectionType { get; set; } = string.Empty;
        public string Dependencies { get; set; } = string.Empty;
        public string Supersedence { get; set; } = string.Empty;
        public string DeploymentType { get; set; } = string.Empty;
        public string AssignmentGroup { get; set; } = string.Empty;
        /// <summary>
        /// The completion date is stored as text, so its format is whatever the caller writes.
        /// </summary>
        public string PackageCompletedOn { get; set; } = string.Empty;
        public string RollbackPlan { get; set; } = string.Empty;
        /// <summary>
        /// The collection expression [] creates an empty ObservableCollection, so names can be
        /// added at once, and each Add or Remove raises CollectionChanged. Assigning a new
        /// collection through the setter replaces the instance that earlier listeners were attached
        /// to.
        /// </summary>
        public ObservableCollection<string> UatUsers { get; set; } = [];
        public string KnownIssues { get; set; } = string.Empty;
        public string AdditionalInfo { get; set; } = string.Empty;
    }
}
