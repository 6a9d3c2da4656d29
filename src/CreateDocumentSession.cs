/*
 * Holds one session's packaging and documentation details as a flat set of string properties, with
 * no logic of its own. Every property starts as an empty string, so a fresh instance can be read
 * field by field without null checks, though a caller must still allow for null if one is assigned
 * later. It has a public parameterless constructor and public getters and setters, so it fits
 * System.Text.Json's default serialization, which writes and reads each property by its name.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views;

/// <summary>
/// No validation or cross-field rules are enforced here: any mix of filled and empty properties is
/// a valid instance, and callers decide which fields matter.
/// </summary>
public class CreateDocumentSession {
    public string PackageName { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string AppVendor { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string PackageRootFolder { get; set; } = string.Empty;
    public string SourceMediaLocation { get; set; } = string.Empty;
    public string PackageCreatedBy { get; set; } = string.Empty;
    public string PackageValidatedBy { get; set; } = string.Empty;
    public string CloseApps { get; set; } = string.Empty;
    public string Shortcuts { get; set; } = string.Empty;
    public string InstallLogPath { get; set; } = string.Empty;
    public string UninstallLogPath { get; set; } = string.Empty;
    /// <summary>
    /// Request and contact fields, including the email addresses, are free text, and nothing here
    /// checks their format.
    /// </summary>
    public string RequestNumber { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string RequestorName { get; set; } = string.Empty;
    public string RequestorEmail { get; set; } = string.Empty;
    public string AppOwnerName { get; set; } = string.Empty;
    public string AppOwnerEmail { get; set; } = string.Empty;
    public string DepartmentName { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string IntunewinFileName { get; set; } = string.Empty;
    /// <summary>
    /// The file size is kept as text rather than a number, so any arithmetic or sorting on it needs
    /// the caller to parse it first.
    /// </summary>
    public string IntunewinFileSize { get; set; } = string.Empty;
    public string IntunewinPath { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string InstallCommandLine { get; set; } = string.Empty;
    public string UninstallCommandLine { get; set; } = string.Empty;
    public string InstallBehaviour { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    /// <summary>
    /// ScriptDate is also plain text: its format is whatever the writer chose, and it is not parsed
    /// here.
    /// </summary>
    public string ScriptDate { get; set; } = string.Empty;
    public string DetectionType { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string DetectionSummary { get; set; } = string.Empty;
    /// <summary>
    /// Detection settings come in prefixed groups (Msi, File, Reg). Every group stays present
    /// whatever DetectionType holds, so unused groups simply keep their empty defaults.
    /// </summary>
    public string DetectionMsiOperator { get; set; } = string.Empty;
    public string DetectionMsiVersion { get; set; } = string.Empty;
    public string DetectionFilePath { get; set; } = string.Empty;
    public string DetectionFileName { get; set; } = string.Empty;
    public string DetectionFileVersion { get; set; } = string.Empty;
    public string DetectionFileMethod { get; set; } = string.Empty;
    public string DetectionFileOperator { get; set; } = string.Empty;
    public string DetectionRegKey { get; set; } = string.Empty;
    public string DetectionRegValue { get; set; } = string.Empty;
    public string DetectionRegMethod { get; set; } = string.Empty;
    public string DetectionRegOperator { get; set; } = string.Empty;
    public string DetectionRegVersion { get; set; } = string.Empty;
    public string Dependencies { get; set; } = string.Empty;
    public string Supersedence { get; set; } = string.Empty;
    public string DeploymentType { get; set; } = string.Empty;
    public string AssignmentGroup { get; set; } = string.Empty;
    public string UatUsers { get; set; } = string.Empty;
    public string RollbackPlan { get; set; } = string.Empty;
    public string KnownIssues { get; set; } = string.Empty;
    public string AdditionalInformation { get; set; } = string.Empty;
    public string AppLang { get; set; } = string.Empty;
    public string AppRevision { get; set; } = string.Empty;
    public string InstallExeName { get; set; } = string.Empty;
    public string UninstallPath { get; set; } = string.Empty;
    public string InstallArgs { get; set; } = string.Empty;
    public string UninstallArgs { get; set; } = string.Empty;
    /// <summary>
    /// These two flags are strings, not booleans, so callers must agree on which text means yes.
    /// </summary>
    public string CreateIntunewin { get; set; } = string.Empty;
    public string CreateDocument { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}
