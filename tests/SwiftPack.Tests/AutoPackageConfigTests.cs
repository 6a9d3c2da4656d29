/*
 * Tests how AutoPackageConfig is read from JSON and how it picks its output folder. Booleans
 * accept "Yes", "TRUE" or true, and numbers may be written as text. Values that cannot be read
 * fall back to false or 0, and absent keys keep their defaults. ResolvedPackageOutputFolder uses
 * PackageOutputFolder, then a non-blank PackageRootPath, then the fixed C:\Temp\Auto Package.
 */
using System.Text.Json;
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class AutoPackageConfigTests
{
    // The options AutoPackagePage.LoadConfig reads the config with.
    private static AutoPackageConfig Read(string json) => JsonSerializer.Deserialize<AutoPackageConfig>(json,
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip })!;

    [Fact]
    public void Config_ReadsYesNoTextAndNumbersWrittenAsText_AndBadValuesFallToFalseOrZero()
    {
        // The trailing comma and the // comment parse only because of AllowTrailingCommas and
        // comment skipping. "createintunewin" binds to CreateIntunewin through case-insensitive
        // names.
        var cfg = Read("{ \"CreateMST\": \"Yes\", \"createintunewin\": \"TRUE\", \"AddNoModify\": true, // comment\n" +
                       "  \"AddMsiCommandToPs1\": \"No\", \"AddMstCommandToPs1\": \"maybe\", \"AddExeCommandToPs1\": 1, \"SmtpPort\": \"2525\", }");
        Assert.True(cfg.CreateMST);
        Assert.True(cfg.CreateIntunewin);
        Assert.True(cfg.AddNoModify);
        Assert.False(cfg.AddMsiCommandToPs1);
        Assert.False(cfg.AddMstCommandToPs1);
        // A JSON number 1 is not taken as true.
        Assert.False(cfg.AddExeCommandToPs1);
        Assert.True(cfg.AddMspCommandToPs1); // absent: keeps its default
        Assert.Equal(2525, cfg.SmtpPort);

        Assert.Equal(25, Read("{\"SmtpPort\": 25}").SmtpPort);
        Assert.Equal(0, Read("{\"SmtpPort\": \"abc\"}").SmtpPort);
        // A fractional number gives 0; it is not rounded.
        Assert.Equal(0, Read("{\"SmtpPort\": 587.5}").SmtpPort);
        Assert.Equal(587, Read("{}").SmtpPort);
    }

    [Fact]
    public void PackageOutputFolder_WinsOverAChangedRoot_ThenTheFixedFolder()
    {
        Assert.Equal(@"E:\Out", new AutoPackageConfig { PackageOutputFolder = @"E:\Out", PackageRootPath = @"D:\Pkg" }.ResolvedPackageOutputFolder);
        // A whitespace-only PackageOutputFolder counts as unset.
        Assert.Equal(@"D:\Pkg", new AutoPackageConfig { PackageOutputFolder = " ", PackageRootPath = @"D:\Pkg" }.ResolvedPackageOutputFolder);
        Assert.Equal(@"C:\Temp\Auto Package", new AutoPackageConfig().ResolvedPackageOutputFolder);
        Assert.Equal(@"C:\Temp\Auto Package", new AutoPackageConfig { PackageRootPath = "" }.ResolvedPackageOutputFolder);
    }
}
