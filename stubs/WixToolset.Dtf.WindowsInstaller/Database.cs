// Stand-in for WixToolset.Dtf.WindowsInstaller (not served here): see README.md.
// An installer database opened through msi.dll.
namespace WixToolset.Dtf.WindowsInstaller;

public class Database : IDisposable
{
    private uint _handle;
    private SummaryInfo? _summaryInfo;

    /// <summary>Opens (or, with Create, creates) the database at the path; the mode is MsiOpenDatabase's persist value.</summary>
    public Database(string filePath, DatabaseOpenMode mode)
        => MsiApi.Check(MsiApi.MsiOpenDatabaseW(filePath, (nint)mode, out _handle));

    /// <summary>The summary information stream; what is set on it is written by Commit.</summary>
    public SummaryInfo SummaryInfo => _summaryInfo ??= new SummaryInfo(_handle);

    /// <summary>Runs one SQL statement that returns no rows (CREATE TABLE, INSERT ...).</summary>
    public void Execute(string sql)
    {
        using var view = OpenView(sql);
        view.Execute(null);
    }

    public View OpenView(string sql)
    {
        MsiApi.Check(MsiApi.MsiDatabaseOpenViewW(_handle, sql, out uint view));
        return new View(view);
    }

    /// <summary>Writes the summary information, then commits the database's changes to the file.</summary>
    public void Commit()
    {
        _summaryInfo?.Persist();
        MsiApi.Check(MsiApi.MsiDatabaseCommit(_handle));
    }

    public void Dispose()
    {
        _summaryInfo?.Close();
        if (_handle != 0) { MsiApi.MsiCloseHandle(_handle); _handle = 0; }
        GC.SuppressFinalize(this);
    }
}
