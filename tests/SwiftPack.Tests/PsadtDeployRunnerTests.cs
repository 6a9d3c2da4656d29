/*
 * Tests PsadtDeployRunner: which exit codes count as success, how FindLog picks a log written
 * after a run began, and the command line Run logs before starting PowerShell. The log test gives
 * files modification times relative to a start time and checks the pick again after each new file.
 */
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class PsadtDeployRunnerTests
{
    [Fact]
    public void IsSuccess_AcceptsOnlyTheToolkitsSuccessAndRebootCodes()
    {
        // Only 0, 3010 and 1641 pass; 1603, 60001 and a negative code fail.
        Assert.All(new[] { 0, 3010, 1641 }, c => Assert.True(PsadtDeployRunner.IsSuccess(c)));
        Assert.All(new[] { 1, 1603, 60001, -1 }, c => Assert.False(PsadtDeployRunner.IsSuccess(c)));
    }

    [Fact]
    public void FindLog_TakesALogSinceTheRun_NamingTheDeploymentTypeFirst_ThenTheNewest()
    {
        string dir = Directory.CreateTempSubdirectory("psadt").FullName;
        DateTime since = DateTime.Now.AddMinutes(-10);
        string Log(string relative, int minutesAfterSince)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "log");
            File.SetLastWriteTime(path, since.AddMinutes(minutesAfterSince));
            return path;
        }

        // With no logs at all, FindLog returns an empty string rather than null.
        Assert.Equal("", PsadtDeployRunner.FindLog(dir, "Install", since));
        Log("Acme_Tool_Install.log", -5);               // before the run
        // Subfolders are searched, and this is the only log written after the start.
        string older = Log("Logs/Acme_Tool_Deploy.log", 1);
        Assert.Equal(older, PsadtDeployRunner.FindLog(dir, "Install", since));
        // When no name contains the deployment type, the newer log wins.
        string newest = Log("Other.log", 3);
        Assert.Equal(newest, PsadtDeployRunner.FindLog(dir, "Install", since));
        // This log is older than Other.log but its name holds the type, matched without regard to
        // case, so it wins. For Uninstall no name matches, so the newest one applies again.
        string named = Log("Logs/Acme_Tool_1.0_PSAppDeployToolkit_Install.log", 2);
        Assert.Equal(named, PsadtDeployRunner.FindLog(dir, "install", since));
        Assert.Equal(newest, PsadtDeployRunner.FindLog(dir, "Uninstall", since));
    }

    [Fact]
    public void Run_RunsTheChosenScript_InItsFolder()
    {
        string dir = Directory.CreateTempSubdirectory("psadt").FullName;
        var lines = new List<string>();
        // Without powershell.exe (as on Linux) the start fails after the command line is logged.
        try { PsadtDeployRunner.Run(Path.Combine(dir, "Deploy-Application.ps1"), "Install", false, lines.Add); }
        catch (System.ComponentModel.Win32Exception) { }

        // Run must use the script's folder as the working folder and pass only the file name. The
        // logged line ends with two spaces and that folder in parentheses.
        Assert.Equal($"powershell.exe -ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File \"Deploy-Application.ps1\" -DeploymentType Install  (in {dir})", lines[0]);
    }
}
