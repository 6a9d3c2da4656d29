// Stand-in for WixToolset.Dtf.WindowsInstaller (not served here): see README.md.
// A database query opened through msi.dll.
namespace WixToolset.Dtf.WindowsInstaller;

public class View : IDisposable
{
    private uint _handle;

    internal View(uint handle) => _handle = handle;

    /// <summary>Runs the query; the record's fields fill its "?" parameters in order.</summary>
    public void Execute(Record? executeParams)
        => MsiApi.Check(MsiApi.MsiViewExecute(_handle, executeParams?.Handle ?? 0));

    public void Dispose()
    {
        if (_handle != 0) { MsiApi.MsiViewClose(_handle); MsiApi.MsiCloseHandle(_handle); _handle = 0; }
        GC.SuppressFinalize(this);
    }
}
