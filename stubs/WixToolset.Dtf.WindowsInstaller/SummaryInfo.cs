// Stand-in for WixToolset.Dtf.WindowsInstaller (not served here): see README.md.
// The summary information stream of an open database, through msi.dll; Database.Commit persists it.
namespace WixToolset.Dtf.WindowsInstaller;

public class SummaryInfo
{
    // Property ids and the variant types of their values.
    private const uint PID_CODEPAGE = 1, PID_TITLE = 2, PID_SUBJECT = 3, PID_AUTHOR = 4, PID_KEYWORDS = 5,
        PID_COMMENTS = 6, PID_TEMPLATE = 7, PID_REVNUMBER = 9, PID_PAGECOUNT = 14, PID_WORDCOUNT = 15;
    private const uint VT_I2 = 2, VT_I4 = 3, VT_LPSTR = 30;
    // How many properties may be changed before the stream is persisted: all the ids above.
    private const uint UpdateCount = 20;

    private uint _handle;

    internal SummaryInfo(uint databaseHandle)
        => MsiApi.Check(MsiApi.MsiGetSummaryInformationW(databaseHandle, null, UpdateCount, out _handle));

    public short CodePage { set => SetInt(PID_CODEPAGE, VT_I2, value); }
    public string Title { set => SetString(PID_TITLE, value); }
    public string Subject { set => SetString(PID_SUBJECT, value); }
    public string Author { set => SetString(PID_AUTHOR, value); }
    public string Keywords { set => SetString(PID_KEYWORDS, value); }
    public string Comments { set => SetString(PID_COMMENTS, value); }
    public string Template { set => SetString(PID_TEMPLATE, value); }
    public string RevisionNumber { set => SetString(PID_REVNUMBER, value); }
    public int PageCount { set => SetInt(PID_PAGECOUNT, VT_I4, value); }
    public int WordCount { set => SetInt(PID_WORDCOUNT, VT_I4, value); }

    private void SetInt(uint property, uint type, int value)
    {
        long fileTime = 0;
        MsiApi.Check(MsiApi.MsiSummaryInfoSetPropertyW(_handle, property, type, value, ref fileTime, null));
    }

    private void SetString(uint property, string value)
    {
        long fileTime = 0;
        MsiApi.Check(MsiApi.MsiSummaryInfoSetPropertyW(_handle, property, VT_LPSTR, 0, ref fileTime, value));
    }

    internal void Persist() => MsiApi.Check(MsiApi.MsiSummaryInfoPersist(_handle));

    internal void Close()
    {
        if (_handle != 0) { MsiApi.MsiCloseHandle(_handle); _handle = 0; }
    }
}
