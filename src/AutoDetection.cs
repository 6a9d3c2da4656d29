/*
 * Plain mutable records for a detection rule and for assignment, dependency and supersedence
 * entries; every string property starts as an empty string instead of null, and every bool starts
 * false.
 */
namespace SwiftPack.Views;

/// <summary>
/// One class carries the MSI, file and registry fields side by side; nothing here links RuleType to
/// which group is filled, so unused groups simply stay empty.
/// </summary>
public sealed class AutoDetectionRule
{
    public bool IsDefault { get; set; }
    public string RuleType { get; set; } = "";
    public string MsiProductCode { get; set; } = "";
    public string MsiCheck { get; set; } = "";
    public string MsiOperator { get; set; } = "";
    public string MsiVersion { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FileCheck { get; set; } = "";
    public string FileOperator { get; set; } = "";
    public string FileValue { get; set; } = "";
    public bool File32Bit { get; set; }
    public string RegKeyPath { get; set; } = "";
    public string RegValue { get; set; } = "";
    public string RegCheck { get; set; } = "";
    public string RegOperator { get; set; } = "";
    public string RegValueData { get; set; } = "";
    public bool Reg32Bit { get; set; }
}

public sealed class AutoAssignmentEntry
{
    public string AssignType { get; set; } = "";
    public string GroupName  { get; set; } = "";
}

public sealed class AutoDependencyEntry
{
    public bool AutoInstall { get; set; }
    public string AppName { get; set; } = "";
}

public sealed class AutoSupersedenceEntry
{
    public bool UninstallPrevious { get; set; }
    public string AppName { get; set; } = "";
}
