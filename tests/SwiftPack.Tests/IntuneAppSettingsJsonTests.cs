/*
 * Tests IntuneAppSettingsJson: how a detection rule's date and time fields become a UTC timestamp
 * string, and how Write saves a settings dictionary as a JSON file. The expected dates are built
 * with Utc, so they follow the machine's time zone. The write test reads the file back both as raw
 * bytes and as parsed JSON.
 */
using System.Text;
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class IntuneAppSettingsJsonTests
{
    /// <summary>
    /// Treats the given wall-clock time as local and converts it to UTC with a trailing Z. For
    /// example, 13:30 local on 4 March becomes that instant in UTC.
    /// </summary>
    private static string Utc(int y, int mo, int d, int h = 0, int mi = 0)
        => new DateTime(y, mo, d, h, mi, 0, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

    [Fact]
    public void DetectionFileDate_ReadsMonthFirstAndIsoDatesAsUtc_AndGivesBlankOtherwise()
    {
        // 03/04/2026 must be read as 4 March, month first, and the 12-hour time 01:30:00 PM as
        // 13:30.
        Assert.Equal(Utc(2026, 3, 4, 13, 30), IntuneAppSettingsJson.DetectionFileDateUtc("Date modified", "03/04/2026", "01:30:00 PM"));
        // A null time means midnight. The rule name is matched without regard to case, and spaces
        // around an ISO date are ignored.
        Assert.Equal(Utc(2026, 3, 4), IntuneAppSettingsJson.DetectionFileDateUtc("Date created", "03-04-2026", null));
        Assert.Equal(Utc(2026, 12, 31, 23, 5), IntuneAppSettingsJson.DetectionFileDateUtc("date modified", " 2026-12-31 ", "23:05:00"));

        // A non-date rule, a null rule, a blank date or an unparsable date each give an empty
        // string.
        Assert.Equal("", IntuneAppSettingsJson.DetectionFileDateUtc("Version", "03/04/2026", ""));
        Assert.Equal("", IntuneAppSettingsJson.DetectionFileDateUtc(null, "03/04/2026", ""));
        Assert.Equal("", IntuneAppSettingsJson.DetectionFileDateUtc("Date modified", " ", "10:00:00"));
        Assert.Equal("", IntuneAppSettingsJson.DetectionFileDateUtc("Date modified", "not a date", ""));
    }

    [Fact]
    public void Write_CreatesTheFolder_AndStoresPlainUtf8WithBase64Commands()
    {
        // Both folder levels are new, so Write has to create them. The file name holds an
        // ampersand and spaces.
        string path = Path.Combine(Path.GetTempPath(), "IntuneJson_" + Guid.NewGuid().ToString("N"), "Intune", "Acme & Co.json");
        IntuneAppSettingsJson.Write(path, new Dictionary<string, object>
        {
            ["IntuneAppName"] = "Café <Tool>",
            ["InstallCommand"] = IntuneAppSettingsJson.Base64Encode("setup.exe /S \"é\""),
            ["UninstallCommand"] = IntuneAppSettingsJson.Base64Encode(""),
        });

        byte[] bytes = File.ReadAllBytes(path);
        // 0xEF would begin a UTF-8 byte-order mark, so the file must be written without one.
        Assert.NotEqual(0xEF, bytes[0]);
        string text = Encoding.UTF8.GetString(bytes);
        // Accented letters and angle brackets must appear literally rather than as escapes, and
        // base64 of an empty command is an empty string.
        Assert.Contains("\"IntuneAppName\": \"Café <Tool>\"", text);
        Assert.Contains("\"UninstallCommand\": \"\"", text);
        string install = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("InstallCommand").GetString()!;
        Assert.Equal("setup.exe /S \"é\"", Encoding.UTF8.GetString(Convert.FromBase64String(install)));
    }
}
