// Stand-in for WixToolset.Dtf.WindowsInstaller (not served here): see README.md.
namespace WixToolset.Dtf.WindowsInstaller;

/// <summary>How a database is opened: the persist modes of MsiOpenDatabase.</summary>
public enum DatabaseOpenMode
{
    ReadOnly = 0,
    Transact = 1,
    Direct = 2,
    Create = 3,
    CreateDirect = 4,
}
