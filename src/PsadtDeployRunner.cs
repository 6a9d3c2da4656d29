using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SwiftPack.Views
{
    /// <summary>
    /// Runs a package's deployment script (Invoke-AppDeployToolkit.ps1 unless another is chosen)
    /// with -DeploymentType Install or Uninstall through PowerShell, and finds the toolkit log
    /// that run wrote. One runner for the Auto Package Execute step and the Execute Package page.
    /// </summary>
    public static class PsadtDeployRunner
    {
        public const string ScriptName = "Invoke-AppDeployToolkit.ps1";

        public static string Arguments(string deploymentType, string scriptName = ScriptName) =>
            $"-ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File \"{scriptName}\" -DeploymentType {deploymentType}";

        /// <summary>The command line, run from the script's folder, that installs or uninstalls the package.</summary>
        public static string CommandLine(string deploymentType, string scriptName = ScriptName) => "powershell.exe " + Arguments(deploymentType, scriptName);

        /// <summary>The toolkit's success codes: 0, 3010 (soft reboot) and 1641 (hard reboot).</summary>
        public static bool IsSuccess(int exitCode) => exitCode is 0 or 3010 or 1641;

        /// <summary>
        /// Runs the deployment script in its folder and returns the exit code; -1 when cancelled.
        /// In system context the run goes through a one-off scheduled task under SYSTEM, whose
        /// result is the exit code.
        /// </summary>
        public static int Run(string scriptPath, string deploymentType, bool systemContext,
                              Action<string> log, CancellationToken token = default)
        {
            string scriptDir = Path.GetDirectoryName(scriptPath)!, scriptName = Path.GetFileName(scriptPath);
            string args = Arguments(deploymentType, scriptName);
            var psi = new ProcessStartInfo("powershell.exe", args)
            {
                WorkingDirectory       = scriptDir,
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true
            };
            if (systemContext)
            {
                string Q(string s) => "'" + s.Replace("'", "''") + "'";
                string task = "SwiftPack_" + Guid.NewGuid().ToString("N");
                string ps =
                    $"$a = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument {Q(args)} -WorkingDirectory {Q(scriptDir)}\n" +
                    $"Register-ScheduledTask -TaskName '{task}' -Action $a -User 'NT AUTHORITY\\SYSTEM' -RunLevel Highest -Force | Out-Null\n" +
                    $"Start-ScheduledTask -TaskName '{task}'\n" +
                    $"do {{ Start-Sleep -Seconds 2 }} while ((Get-ScheduledTask -TaskName '{task}').State -in 'Running','Queued')\n" +
                    $"$r = (Get-ScheduledTaskInfo -TaskName '{task}').LastTaskResult\n" +
                    $"Unregister-ScheduledTask -TaskName '{task}' -Confirm:$false\n" +
                    "exit $r";
                psi.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                              + Convert.ToBase64String(Encoding.Unicode.GetBytes(ps));
            }
            log($"{(systemContext ? "[SYSTEM] " : "")}{CommandLine(deploymentType, scriptName)}  (in {scriptDir})");

            using var proc = Process.Start(psi)!;
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) log(e.Data); };
            proc.ErrorDataReceived  += (_, e) => { if (e.Data != null) log(e.Data); };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // A cancel kills the run with its child processes.
            using (token.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } }))
                proc.WaitForExit();
            return token.IsCancellationRequested ? -1 : proc.ExitCode;
        }

        /// <summary>
        /// The newest toolkit log written since <paramref name="since"/>, in the Windows software-log
        /// folder (the toolkit's default) or under the script's folder; one whose name holds the
        /// deployment type comes first. "" when there is none.
        /// </summary>
        public static string FindLog(string scriptDir, string deploymentType, DateTime since)
        {
            var folders = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "Software"), scriptDir };
            var logs = folders.Where(Directory.Exists)
                .SelectMany(d => { try { return Directory.GetFiles(d, "*.log", SearchOption.AllDirectories); } catch { return Array.Empty<string>(); } })
                .Where(f => File.GetLastWriteTime(f) >= since)
                .OrderByDescending(f => Path.GetFileName(f).Contains(deploymentType, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(File.GetLastWriteTime);
            return logs.FirstOrDefault() ?? "";
        }
    }
}
