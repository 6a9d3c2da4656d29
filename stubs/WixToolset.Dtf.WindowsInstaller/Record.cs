// Stand-in for WixToolset.Dtf.WindowsInstaller (not served here): see README.md.
// A record of fields created through msi.dll; fields are numbered from 1.
namespace WixToolset.Dtf.WindowsInstaller;

public class Record : IDisposable
{
    internal uint Handle { get; private set; }

    public Record(int fieldCount)
    {
        Handle = MsiApi.MsiCreateRecord((uint)fieldCount);
        if (Handle == 0) throw new InvalidOperationException("Windows Installer could not create a record.");
    }

    public void SetString(int field, string value)
        => MsiApi.Check(MsiApi.MsiRecordSetStringW(Handle, (uint)field, value));

    public void SetInteger(int field, int value)
        => MsiApi.Check(MsiApi.MsiRecordSetInteger(Handle, (uint)field, value));

    /// <summary>Sets the field to the contents of the file at the path (read when the record is used).</summary>
    public void SetStream(int field, string filePath)
        => MsiApi.Check(MsiApi.MsiRecordSetStreamW(Handle, (uint)field, filePath));

    public void Dispose()
    {
        if (Handle != 0) { MsiApi.MsiCloseHandle(Handle); Handle = 0; }
        GC.SuppressFinalize(this);
    }
}
