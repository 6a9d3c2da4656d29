/*
 * Runs a captured uninstall command as a hidden process and reports how it ended.
 * OnUninstallSourceCompleted takes a finished Task<int> holding an exit code, records the
 * auto-flow status, shows a result dialog, deletes the created package folder on failure and then
 * calls the flow continuation. UninstallSourceSilently splits a command line into executable and
 * arguments, starts it, waits on a background task and shows the same kind of dialog on the UI
 * thread. Both paths bracket the process with BeginSilentPhase and EndSilentPhase calls.
 * PublishAfterIntunewin passes a captured .intunewin path to the publish page and starts
 * publishing.
 */
using Microsoft.Identity.Client;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        // ── Source uninstall finished: report result, clean up on failure, continue the flow ──
        private void OnUninstallSourceCompleted(Task<int> t, string exeC, string argsC, DateTime uninstallStart,
            string pkgC, Action<string> log, Action continueAutoFlow)
        {
            // All work is marshalled to the UI thread because it touches status, dialogs and page
            // fields, while the task continuation may run on a pool thread.
            Dispatcher.Invoke(() =>
            {
                bool faulted = t.IsFaulted;
                // Reading Result on a faulted task would throw, so -1 is used as the exit code,
                // and it is also what the dialog shows.
                int code = faulted ? -1 : t.Result;

                // The silent phase is ended first, and its exceptions are swallowed so the rest of
                // the handler always runs.
                try { ForwardSilentPhaseToDownload("EndSilentPhase", null); } catch { }

                // Only exit codes 0, 3010 and 1605 count as success; any other code, e.g. 1603, or
                // a faulted task marks UninstallSource as Failed.
                bool ok = !faulted && (code == 0 || code == 3010 || code == 1605);
                AutoFlowStatus.Set("UninstallSource", ok ? AutoFlowStatus.State.Completed : AutoFlowStatus.State.Failed);

                if (faulted)
                    log("Uninstall source silently FAILED: " + t.Exception?.GetBaseException().Message);
                else
                    log($"Uninstall source silently completed. Exit code: {code} → {(ok ? "OK" : "FAILED")}");

                // ── Source Uninstall result dialog ────────────────
                if (AutoShowMessageBox.Value)
                {
                    // Dialog errors are swallowed so that a display problem cannot skip the
                    // failure cleanup and continueAutoFlow below.
                    try
                    {
                        var finished = DateTime.Now;
                        var elapsed = finished - uninstallStart;
                        // Worked example: 75.4 s gives TotalMinutes 1.26, so "1m 15s"; 8.7 s gives
                        // "8s"; 0.42 s gives "420ms".
                        string uDurStr = elapsed.TotalMinutes >= 1
                            ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
                            : elapsed.TotalSeconds >= 1
                                ? $"{(int)elapsed.TotalSeconds}s"
                                : $"{(int)elapsed.TotalMilliseconds}ms";
                        string uPathShow;
                        // For msiexec the Path row is shortened to "msiexec" plus the /x switch
                        // and the token after it, dropping the remaining switches.
                        if (Path.GetFileName(exeC).Equals("msiexec.exe",    StringComparison.OrdinalIgnoreCase) ||
                            Path.GetFileName(exeC).Equals("msiexec",        StringComparison.OrdinalIgnoreCase))
                        {
                            // Show human-readable msiexec command
                            string shownArgs = argsC;
                            int switchPos = argsC.IndexOf("/x", StringComparison.OrdinalIgnoreCase);
                            if (switchPos >= 0) {
                                string fromSwitch = argsC.Substring(switchPos);
                                // The search starts at index 3 to skip the space right after "/x".
                                // Example: "/x ABC /qn" finds the space after ABC, so shownArgs is
                                // "/x ABC". With no later space, everything from /x is kept.
                                int end = fromSwitch.IndexOf(' ', 3);
                                shownArgs = end > 0 ? fromSwitch.Substring(0, end) : fromSwitch;
                            }
                            uPathShow = ("msiexec " + shownArgs).Trim();
                        }
                        else uPathShow = exeC;

                        // Only the exit code row is highlighted.
                        var uItems = new List<(string Key, string Value, bool Highlight)>
                        {
                            ("Time",      $"Started: {uninstallStart:HH:mm:ss}  Finished: {finished:HH:mm:ss}  Duration: {uDurStr}", false),
                            ("Path",      uPathShow, false),
                            ("Exit Code", code.ToString(), true),
                        };
                        AutoStatusDialog.Show(this,
                            ok ? "Uninstall Source Silently - Complete" : "Uninstall Source Silently - Failed",
                            "↥",
                            ok,
                            uItems);
                    }
                    catch { }
                }
                // If uninstall fails: reset the package status and remove the created package folder
                if (!ok)
                {
                    // This page field records the failure whether or not a folder gets deleted.
                    sourceUninstallFailed = true;
                    // CreatePackage is reset to None because the package it refers to is removed
                    // just below.
                    AutoFlowStatus.Set("CreatePackage", AutoFlowStatus.State.None);
                    // Deletion is attempted only for a non-blank path that exists, so an empty
                    // pkgC skips cleanup but still marks the failure.
                    if (!string.IsNullOrWhiteSpace(pkgC) && Directory.Exists(pkgC))
                    {
                        try
                        {
                            Directory.Delete(pkgC, recursive: true);
                            log("Uninstall failed - deleted package folder: " + pkgC);
                            // The field is cleared only after a successful delete, so it still
                            // names the folder when deletion throws.
                            LastCreatedPackageFolder = "";
                        }
                        catch (Exception ex) { log("Uninstall failed AND could not delete package folder " +
                                                   $"'{pkgC}': {ex.Message}"); }
                    }
                    // This flag is set on every failure, including when no folder existed.
                    _localShowMessageBox = true;
                }
                // The flow continues on both success and failure, and only after the status and
                // cleanup above, so later steps see the updated state.
                continueAutoFlow();
            });
        }

        // ── Hand the created .intunewin to the publish page and start publishing ──
        private void PublishAfterIntunewin(AutoPublishPage pg, string capturedIwPath)
        {
            Dispatcher.Invoke(() =>
            {
                // A path already set on the page is kept; the captured path only fills an empty
                // one, and a blank capture changes nothing.
                if (!string.IsNullOrWhiteSpace(capturedIwPath) && string.IsNullOrWhiteSpace(pg.IntunewinFilePath))
                    pg.SetIntunewinFilePath(capturedIwPath);
                // Publishing is triggered even when no file path ends up set.
                pg.TriggerPublishButton();
            });
        }

        // ── Run the uninstall command silently and show its result ──
        private void UninstallSourceSilently(string capturedCmd)
        {
            // Everything is wrapped so that no error escapes; a null command throws at StartsWith
            // and nothing is started.
            try
            {
                string exe = capturedCmd;
                string args = "";
                if (capturedCmd.StartsWith("\""))
                {
                    int closingQuote = capturedCmd.IndexOf('"', 1);
                    if (closingQuote > 0)
                    {
                        exe = capturedCmd.Substring(1, closingQuote - 1);
                        args = capturedCmd.Substring(closingQuote + 1).Trim();
                    }
                }
                else
                {
                    // Unquoted form splits at the first space: "msiexec /x ABC /qn" gives exe
                    // "msiexec" and args "/x ABC /qn". With no space, the whole command is the
                    // executable.
                    int firstSpace = capturedCmd.IndexOf(' ');
                    if (firstSpace > 0)
                    {
                        exe = capturedCmd.Substring(0, firstSpace);
                        args = capturedCmd.Substring(firstSpace + 1).Trim();
                    }
                }

                // UseShellExecute must be false for CreateNoWindow to take effect, so console
                // uninstallers run without a visible window.
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };

                // The phase begins before the start attempt, and each later path ends it: after
                // exit at the continuation, or in the else branch when no process started.
                try { ForwardSilentPhaseToDownload("BeginSilentPhase", "uninstall"); } catch { }

                DateTime started = DateTime.Now;
                Process up = null;
                // A start failure is swallowed and leaves up null, which routes to the else
                // branch.
                try { up = Process.Start(psi); } catch { }
                if (up != null)
                {
                    // Waiting on a pool thread keeps the UI responsive, and the continuation runs
                    // whether the wait succeeded or threw.
                    Task.Run(() =>
                    {
                        try { up.WaitForExit(); } catch { }
                    }).ContinueWith(_ => Dispatcher.Invoke(() =>
                    {
                        try { ForwardSilentPhaseToDownload("EndSilentPhase", null); } catch { }

                        int code = -1;
                        // If ExitCode cannot be read, code stays -1 and the result is reported as
                        // failed.
                        try { code = up.ExitCode; } catch { }
                        // The success rule matches OnUninstallSourceCompleted, but this path only
                        // reports; it does not set AutoFlowStatus, delete folders or continue the
                        // flow.
                        bool ok = code == 0 || code == 3010 || code == 1605;

                        if (AutoShowMessageBox.Value)
                        {
                            try
                            {
                                var finished = DateTime.Now;
                                var elapsed = finished - started;
                                string elapsedText = elapsed.TotalMinutes >= 1
                                    ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
                                    : elapsed.TotalSeconds >= 1
                                        ? $"{(int)elapsed.TotalSeconds}s"
                                        : $"{(int)elapsed.TotalMilliseconds}ms";

                                // Non-msiexec commands show just the executable, without their
                                // arguments.
                                string shownPath = exe;
                                string exeName = Path.GetFileName(exe);
                                if (exeName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) ||
                                    exeName.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Show human-readable msiexec command
                                    string shownArgs = args;
                                    int switchPos = args.IndexOf("/x", StringComparison.OrdinalIgnoreCase);
                                    if (switchPos >= 0)
                                    {
                                        string fromSwitch = args.Substring(switchPos);
                                        int end = fromSwitch.IndexOf(' ', 3);
                                        shownArgs = end > 0 ? fromSwitch.Substring(0, end) : fromSwitch;
                                    }
                                    shownPath = ("msiexec " + shownArgs).Trim();
                                }

                                AutoStatusDialog.Show(this,
                                    ok ? "Uninstall Source Silently - Complete" : "Uninstall Source Silently - Failed",
                                    "↥",
                                    ok,
                                    new List<(string Key, string Value, bool Highlight)>
                                    {
                                        ("Time",      $"Started: {started:HH:mm:ss}  Finished: {finished:HH:mm:ss}  Duration: {elapsedText}", false),
                                        ("Path",      shownPath, false),
                                        ("Exit Code", code.ToString(), true),
                                    });
                            }
                            catch { }
                        }
                    }));
                }
                else
                {
                    // When the process never started, the phase is closed here so it is not left
                    // open, and no dialog is shown.
                    try { ForwardSilentPhaseToDownload("EndSilentPhase", null); } catch { }
                }
            }
            catch { }
        }
    }
}
