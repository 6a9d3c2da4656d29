/*
 * Tests EtwQaCapture.DetectExeInstall on deployment scripts written to fresh temp folders. It must
 * pull the installer's file name and arguments from a Start-ADTProcess call split over
 * backtick-continued lines. It must return null when the script has only an MSI call.
 */
using SwiftPack;
using Xunit;

namespace SwiftPack.Tests;

public class EtwQaCaptureTests
{
    private static string WriteScript(string body)
    {
        // Each script gets its own folder: DetectExeInstall also reads every .ps1 beside it.
        string dir = Path.Combine(Path.GetTempPath(), "EtwQaCaptureTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "Invoke-AppDeployToolkit.ps1");
        File.WriteAllText(path, body);
        return path;
    }

    [Fact]
    public void DetectExeInstall_FindsInstallerFileNameAndArguments()
    {
        string ps1 = WriteScript(
            "$adtSession = @{ AppVendor = 'Contoso'; AppName = 'Widget' }\n" +
            "Start-ADTProcess `\n" +
            "    -FilePath \"$($adtSession.DirFiles)\\Widget-Setup.exe\" `\n" +
            "    -ArgumentList '/S /norestart'\n");

        var found = EtwQaCapture.DetectExeInstall(ps1);

        Assert.NotNull(found);
        // Only the file name after the $(...) directory prefix is expected.
        Assert.Equal("Widget-Setup.exe", found.Value.exeName);
        Assert.Equal("/S /norestart", found.Value.args);
    }

    [Fact]
    public void DetectExeInstall_ScriptWithoutInstallCall_ReturnsNull()
    {
        // A Start-ADTMsiProcess call is not taken as an EXE install.
        string ps1 = WriteScript("Start-ADTMsiProcess -Action Install -FilePath 'Widget.msi'\nWrite-Host 'done'\n");

        Assert.Null(EtwQaCapture.DetectExeInstall(ps1));
    }
}
