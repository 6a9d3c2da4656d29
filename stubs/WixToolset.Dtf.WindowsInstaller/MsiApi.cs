// Stand-in for WixToolset.Dtf.WindowsInstaller (not served here): see README.md.
// The calls into Windows Installer (msi.dll) that Database, View, Record and SummaryInfo make.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WixToolset.Dtf.WindowsInstaller;

/// <summary>
/// Any failure code becomes a Win32Exception in this stub, whereas the library's calls throw its
/// own InstallerException type.
/// </summary>
internal static class MsiApi
{
    public const uint ERROR_SUCCESS = 0;

    /// <summary>Throws for any result other than ERROR_SUCCESS, with the system's text for the code.</summary>
    public static void Check(uint result)
    {
        if (result != ERROR_SUCCESS) throw new Win32Exception((int)result);
    }

    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint MsiOpenDatabaseW(string szDatabasePath, nint szPersist, out uint phDatabase);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint MsiDatabaseOpenViewW(uint hDatabase, string szQuery, out uint phView);

    [DllImport("msi.dll", EntryPoint = "MsiViewExecute", ExactSpelling = true)]
    public static extern uint MsiViewExecute(uint hView, uint hRecord);

    [DllImport("msi.dll", EntryPoint = "MsiViewClose", ExactSpelling = true)]
    public static extern uint MsiViewClose(uint hView);

    [DllImport("msi.dll", EntryPoint = "MsiCreateRecord", ExactSpelling = true)]
    public static extern uint MsiCreateRecord(uint cParams);

    [DllImport("msi.dll", EntryPoint = "MsiRecordSetStringW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordSetStringW(uint hRecord, uint iField, string szValue);

    [DllImport("msi.dll", EntryPoint = "MsiRecordSetInteger", ExactSpelling = true)]
    public static extern uint MsiRecordSetInteger(uint hRecord, uint iField, int iValue);

    [DllImport("msi.dll", EntryPoint = "MsiRecordSetStreamW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordSetStreamW(uint hRecord, uint iField, string szFilePath);

    [DllImport("msi.dll", EntryPoint = "MsiGetSummaryInformationW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint MsiGetSummaryInformationW(uint hDatabase, string? szDatabasePath, uint uiUpdateCount, out uint phSummaryInfo);

    [DllImport("msi.dll", EntryPoint = "MsiSummaryInfoSetPropertyW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint MsiSummaryInfoSetPropertyW(uint hSummaryInfo, uint uiProperty, uint uiDataType, int iValue, ref long pftValue, string? szValue);

    [DllImport("msi.dll", EntryPoint = "MsiSummaryInfoPersist", ExactSpelling = true)]
    public static extern uint MsiSummaryInfoPersist(uint hSummaryInfo);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseCommit", ExactSpelling = true)]
    public static extern uint MsiDatabaseCommit(uint hDatabase);

    [DllImport("msi.dll", EntryPoint = "MsiCloseHandle", ExactSpelling = true)]
    public static extern uint MsiCloseHandle(uint hAny);
}
