/*
 * Tests PackageQa on package folders built in a temp directory. Run yields named checks, each with
 * a Pass or Fail result, and WriteReports saves them. The first test lays out a toolkit folder,
 * install and uninstall logs and an Intune JSON file. The second holds only a JSON file that names
 * a detection script.
 */
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class PackageQaTests
{
    [Fact]
    public void Qa_ReadsScriptLogsAndDetection_AndWritesReportsWithCopy()
    {
        var root = Directory.CreateTempSubdirectory("qa").FullName;
        var toolkit = Directory.CreateDirectory(Path.Combine(root, "Acme_Tool_1.0_01")).FullName;
        // The script defines only Install-ADTDeployment, so the install section check passes and
        // the uninstall section check fails.
        File.WriteAllText(Path.Combine(toolkit, "Invoke-AppDeployToolkit.ps1"), "function Install-ADTDeployment {}\n");
        Directory.CreateDirectory(Path.Combine(toolkit, "Files"));
        File.WriteAllText(Path.Combine(toolkit, "Files", "setup.msi"), "x");
        // Each log is judged by its bracketed exit code: 3010 passes the Install check, and 1603
        // fails the Uninstall check.
        File.WriteAllText(Path.Combine(root, "Tool_Install.log"), "started\n... completed with exit code [3010].\n");
        File.WriteAllText(Path.Combine(root, "Tool_Uninstall.log"), "... completed with exit code [1603].\n");
        Directory.CreateDirectory(Path.Combine(root, "Intune"));
        // MSI detection with a product code is enough for the detection check to pass.
        File.WriteAllText(Path.Combine(root, "Intune", "Acme_Tool_1.0_01.json"), "{\"DetectionTypeMSI\":\"Yes\",\"DetectionMsiProductCode\":\"{ABC}\"}");

        var checks = PackageQa.Run(root, null);
        string Result(string check) => checks.Single(c => c.Check == check).Result;
        Assert.Equal(PackageQa.Pass, Result("Install section"));
        Assert.Equal(PackageQa.Fail, Result("Uninstall section"));
        Assert.Equal(PackageQa.Pass, Result("Install"));
        Assert.Equal(PackageQa.Fail, Result("Uninstall"));
        Assert.Equal(PackageQa.Pass, Result("Detection rules"));

        // The CSV must exist under Documents, whose path is in the returned list, and also in the
        // root, where its content is read. No HTML file may appear in Documents.
        var written = PackageQa.WriteReports(root, checks, "Yes", null);
        Assert.Contains(Path.Combine(root, "Documents", "QA_Report.csv"), written);
        Assert.False(File.Exists(Path.Combine(root, "Documents", "QA_Report.html")));
        // Every CSV field is double-quoted, and the details of the failed uninstall begin with its
        // exit code.
        Assert.Contains("\"Uninstall\",\"Fail\",\"Exit code 1603", File.ReadAllText(Path.Combine(root, "QA_Report.csv")));
    }

    [Fact]
    public void Qa_AcceptsTheDetectionScriptThatPublishNames()
    {
        var root = Directory.CreateTempSubdirectory("qa").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Intune"));
        File.WriteAllText(Path.Combine(root, "Intune", "Acme_Tool_1.0_01.json"),
            "{\"RulesFormat\":\"Use a custom detection script\",\"DetectionScriptFile\":\"C:\\\\Scripts\\\\detect.ps1\"}");

        // The JSON holds an escaped Windows path, and the details must show it unescaped after the
        // word Script.
        var detection = PackageQa.Run(root, null).Single(c => c.Check == "Detection rules");
        Assert.Equal(PackageQa.Pass, detection.Result);
        Assert.Equal(@"Script C:\Scripts\detect.ps1", detection.Details);
    }
}
