using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SwiftPack.Views
{
    /// <summary>One line of the QA report: what was checked, Pass/Fail/Warning, and why.</summary>
    public sealed record QaCheck(string Area, string Check, string Result, string Details);

    /// <summary>
    /// The checks behind "Perform QA": the package's structure and script, the install/uninstall
    /// results from its logs, its detection settings, and the CSV/HTML report.
    /// </summary>
    public static class PackageQa
    {
        public const string Pass = "Pass", Fail = "Fail", Warning = "Warning";

        // A PSADT log closes with "... exit code [N]"; 3010 and 1641 are successes that ask for a reboot.
        private static readonly Regex ExitCodeRx = new(@"exit code \[?(-?\d+)\]?", RegexOptions.IgnoreCase);
        private static readonly int[] SuccessCodes = { 0, 1641, 3010 };

        public static List<QaCheck> Run(string packageFolder, string? logPath)
        {
            var checks = new List<QaCheck>();
            // With no folder, the report holds this single Fail and nothing else is checked.
            if (!Directory.Exists(packageFolder))
            {
                checks.Add(new("Structure", "Package folder", Fail, "Folder not found: " + packageFolder));
                return checks;
            }
            checks.Add(new("Structure", "Package folder", Pass, packageFolder));

            // The whole tree is searched, and the first script found is the one checked. Its Files
            // folder is expected beside it.
            var script = Directory.EnumerateFiles(packageFolder, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories).FirstOrDefault();
            if (script == null)
                checks.Add(new("Structure", "Invoke-AppDeployToolkit.ps1", Fail, "No deployment script in the package."));
            else
            {
                checks.Add(new("Structure", "Invoke-AppDeployToolkit.ps1", Pass, script));
                var files = Path.Combine(Path.GetDirectoryName(script)!, "Files");
                // An empty or absent Files folder is only a Warning, not a Fail.
                bool hasFiles = Directory.Exists(files) && Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).Any();
                checks.Add(new("Structure", "Files folder", hasFiles ? Pass : Warning, hasFiles ? files : "No installer files in " + files));

                var text = File.ReadAllText(script);
                foreach (var mode in new[] { "Install", "Uninstall" })
                {
                    bool has = Regex.IsMatch(text, @"function\s+" + mode + @"-ADTDeployment\b", RegexOptions.IgnoreCase);
                    checks.Add(new("Script", mode + " section", has ? Pass : Fail, has ? mode + "-ADTDeployment found" : mode + "-ADTDeployment missing"));
                }
            }

            // A null or nonexistent logPath makes both Exists calls false, so the package folder
            // is searched instead.
            var logFolder = File.Exists(logPath) ? Path.GetDirectoryName(logPath)! : Directory.Exists(logPath) ? logPath! : packageFolder;
            var logs = Directory.EnumerateFiles(logFolder, "*.log", SearchOption.AllDirectories).ToList();
            // The chosen log file is added even when it lacks a .log extension. Adding it twice
            // would not matter, since only the newest candidate is read.
            if (File.Exists(logPath) && !logs.Contains(logPath!)) logs.Add(logPath!);
            // A log whose name contains both "_Install" and "_Uninstall" is judged only as an
            // uninstall log.
            checks.Add(LogCheck("Install", logs.Where(f => Path.GetFileName(f).Contains("_Install", StringComparison.OrdinalIgnoreCase)
                                                          && !Path.GetFileName(f).Contains("_Uninstall", StringComparison.OrdinalIgnoreCase))));
            checks.Add(LogCheck("Uninstall", logs.Where(f => Path.GetFileName(f).Contains("_Uninstall", StringComparison.OrdinalIgnoreCase))));

            checks.Add(DetectionCheck(packageFolder));
            return checks;
        }

        private static QaCheck LogCheck(string mode, IEnumerable<string> candidates)
        {
            // When several logs match, the one most recently written wins.
            var log = candidates.OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            if (log == null) return new("Deployment", mode, Warning, "No " + mode.ToLowerInvariant() + " log found.");
            // Only the last match counts, because the final exit code is the deployment's result.
            // Brackets are optional, so "exit code 5" also matches.
            var last = ExitCodeRx.Matches(File.ReadAllText(log)).LastOrDefault();
            if (last == null) return new("Deployment", mode, Warning, "No exit code in " + log);
            int code = int.Parse(last.Groups[1].Value);
            return new("Deployment", mode, SuccessCodes.Contains(code) ? Pass : Fail, $"Exit code {code} ({log})");
        }

        // The detection settings are the ones the Publish step saved to <package>\Intune\<name>.json.
        private static QaCheck DetectionCheck(string packageFolder)
        {
            var intune = Path.Combine(packageFolder, "Intune");
            // Only the top level of Intune is searched. If several .json files exist, enumeration
            // order picks one.
            var json = Directory.Exists(intune) ? Directory.EnumerateFiles(intune, "*.json").FirstOrDefault() : null;
            if (json == null) return new("Detection", "Detection rules", Warning, "No Intune settings saved in " + intune);
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            // A missing or non-string property reads as "". A rule therefore counts only when its
            // flag is exactly "Yes" (case-sensitive) and its value is non-empty.
            string Get(string key) => doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var rules = new List<string>();
            if (Get("DetectionTypeMSI") == "Yes" && Get("DetectionMsiProductCode") != "") rules.Add("MSI " + Get("DetectionMsiProductCode"));
            if (Get("DetectionTypeFile") == "Yes" && Get("DetectionFileFolderPath") != "") rules.Add("File " + Get("DetectionFileFolderPath"));
            if (Get("DetectionTypeRegistry") == "Yes" && Get("DetectionRegKeyPath") != "") rules.Add("Registry " + Get("DetectionRegKeyPath"));
            // The script rule is keyed by RulesFormat containing "script" in any case, not by a
            // Yes flag.
            if (Get("RulesFormat").Contains("script", StringComparison.OrdinalIgnoreCase) && Get("DetectionScriptFile") != "") rules.Add("Script " + Get("DetectionScriptFile"));
            return rules.Count > 0
                ? new("Detection", "Detection rules", Pass, string.Join("; ", rules))
                : new("Detection", "Detection rules", Fail, "No complete detection rule in " + json);
        }

        public static string BuildCsv(IEnumerable<QaCheck> checks)
        {
            // Every field is quoted and inner quotes are doubled, so commas, quotes and line
            // breaks in Details stay in one cell. For example, a"b becomes "a""b".
            static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
            var sb = new StringBuilder("Area,Check,Result,Details\r\n");
            foreach (var c in checks) sb.Append(string.Join(",", Q(c.Area), Q(c.Check), Q(c.Result), Q(c.Details))).Append("\r\n");
            return sb.ToString();
        }

        public static string BuildHtml(string packageFolder, IEnumerable<QaCheck> checks)
        {
            // Encoding keeps paths and log text containing < or & from breaking the markup.
            static string Html(string s) => WebUtility.HtmlEncode(s);
            var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>QA Report</title></head><body>");
            // The timestamp is local time.
            sb.Append("<h1>QA Report</h1><p>").Append(Html(packageFolder)).Append("<br>").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append("</p>");
            sb.Append("<table border=\"1\" cellpadding=\"4\"><tr><th>Area</th><th>Check</th><th>Result</th><th>Details</th></tr>");
            foreach (var c in checks)
                sb.Append("<tr><td>").Append(Html(c.Area)).Append("</td><td>").Append(Html(c.Check)).Append("</td><td>")
                  .Append(Html(c.Result)).Append("</td><td>").Append(Html(c.Details)).Append("</td></tr>");
            return sb.Append("</table></body></html>").ToString();
        }

        /// <summary>
        /// Writes QA_Report.csv/.html into the package folder and copies each where its override
        /// names: a folder path, or Yes for the package's Documents folder. Returns the written paths.
        /// </summary>
        public static List<string> WriteReports(string packageFolder, IReadOnlyList<QaCheck> checks, string? csvCopy, string? htmlCopy)
        {
            var written = new List<string>();
            // The package-folder report is always written first. Each copy is taken from that file
            // and overwrites any existing file at the target.
            foreach (var (ext, content, copy) in new[] { ("csv", BuildCsv(checks), csvCopy), ("html", BuildHtml(packageFolder, checks), htmlCopy) })
            {
                var path = Path.Combine(packageFolder, "QA_Report." + ext);
                File.WriteAllText(path, content);
                written.Add(path);
                // A null target means this report is not copied.
                var target = ExecutePackageConfig.CopyTarget(copy, packageFolder);
                if (target == null) continue;
                Directory.CreateDirectory(target);
                var dest = Path.Combine(target, Path.GetFileName(path));
                File.Copy(path, dest, true);
                written.Add(dest);
            }
            return written;
        }
    }
}
