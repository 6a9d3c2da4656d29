/*
 * Builds a PSADT package folder from a template folder, an optional source payload and the
 * app-info fields, then rewrites variable lines in the copied Invoke-AppDeployToolkit.ps1. The
 * click handler checks inputs and reads every textbox on the UI thread, then hands plain values to
 * a thread-pool worker that copies, clears Files\, copies the source, patches and injects
 * commands. The worker reports progress and its final result through the captured dispatcher.
 * _createCts and _createPause are shared with the cancel button. CopyDir waits on the pause event
 * before each item, so a cancel dialog can freeze copying until the user answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage
    {
        /// <summary>
        /// Every early return before AppBusy.SetManual leaves the UI and disk untouched. These are
        /// missing fields, a template folder with no deployment script, a declined overwrite and a
        /// declined lock dialog.
        /// </summary>
        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // ── Validate required fields ──────────────────────────────────────
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(TxtTemplatePath.Text)) missing.Add("PSADT Template Folder");
            if (string.IsNullOrWhiteSpace(TxtOutputPath.Text)) missing.Add("Package Output Folder");
            if (string.IsNullOrWhiteSpace(TxtPackageName.Text)) missing.Add("PackageName");
            // All missing fields are reported in one dialog; for example, an empty template path
            // and an empty name give two entries.
            if (missing.Count > 0) { ShowValidationError(missing); return; }

            // Template folder must contain Invoke-AppDeployToolkit.ps1 —
            // otherwise it's the wrong folder (e.g. Source).
            if (Directory.Exists(TxtTemplatePath.Text.Trim()) &&
                FindDeploymentPs1(TxtTemplatePath.Text.Trim()) == null)
            {
                // This check runs only when the folder exists. A template path that does not exist
                // passes here, and the worker then fails while copying it and shows the error.
                ShowTemplateScriptMissingDialog(TxtTemplatePath.Text.Trim());
                return;
            }

            var templatePath = TxtTemplatePath.Text.Trim();
            var sourcePath = TxtSourcePath.Text.Trim();
            var mainFile = TxtMainFile.Text.Trim();
            var outputPath = TxtOutputPath.Text.Trim();
            // Strip characters Windows will not accept in a folder name.
            var packageName = System.Text.RegularExpressions.Regex.Replace(
                TxtPackageName.Text.Trim(), @"[^\w\-_.()\[\]]", "_");
            // Example: "My App: v2/beta" first becomes "My_App__v2_beta", then "My_App_v2_beta". A
            // name made only of replaced characters, such as "???", ends up empty, so pkgRoot
            // becomes the output folder itself.
            packageName = System.Text.RegularExpressions.Regex.Replace(packageName, "_+", "_").Trim('_');

            // ReadPatches reads textboxes, so it has to run here, before the worker thread starts.
            var patches = ReadPatches();

            // Install and uninstall arguments are passed in empty.
            string cpInstallArgs = "";
            string cpUninstallSrc = "";
            string cpUninstallArgs = "";
            // Vendor/Name/Version read live from the app-info textboxes.
            string cpAppVendor = TxtAppVendor?.Text.Trim() ?? "";
            string cpAppName = TxtAppName?.Text.Trim() ?? "";
            string cpAppVersion = TxtAppVersion?.Text.Trim() ?? "";

            // Example: output D:\Out with name My_App gives D:\Out\My_App.
            var pkgRoot = Path.Combine(outputPath, packageName);

            // If the folder already exists, warn and let the user decide
            if (Directory.Exists(pkgRoot))
            {
                // Overwriting does not empty the folder. The template copy replaces files with
                // matching names, and files from an earlier package stay in place, except under
                // Files\, which the worker clears.
                if (!ShowFolderExistsDialog(pkgRoot, packageName)) return;

                // If the deployment script is still open and locked, offer to
                // close it in any open editors before overwriting.
                var existingPs1 = System.Linq.Enumerable.FirstOrDefault(
                    Directory.GetFiles(pkgRoot, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories)) ?? "";
                // When no script is found the fallback path is not an existing file, so the lock
                // check is skipped.
                if (File.Exists(existingPs1) && IsFileLocked(existingPs1))
                {
                    if (!ShowPs1LockedDialog(existingPs1)) return;
                    TryClosePs1InEditors(existingPs1);
                    // This sleep runs on the UI thread, and CloseMainWindow only asks the editor
                    // to close. The file may still be locked afterwards; that would surface as an
                    // error from the worker.
                    Thread.Sleep(800); // give editors time to release the file
                }
            }

            // ── Switch to busy state ──────────────────────────────────────────
            AppBusy.SetManual("Create Package", true);
            // Every control disabled here is restored in the dispatcher callback at the end of the
            // worker, whether the run succeeds, fails or is cancelled.
            BtnCreate.IsEnabled = false; BtnCreate.Content = "Creating...";
            SetInfoButtonsEnabled(false);
            if (BtnInfoSave != null) BtnInfoSave.IsEnabled = false;
            TxtStatus.Visibility = Visibility.Collapsed;
            PanelProgress.Visibility = Visibility.Visible;
            PkgProgressBar.Value = 0;
            TxtProgressLabel.Text = "Starting...";

            // The cancel button treats a null _createCts as "nothing running", and the completion
            // callback disposes it and sets it back to null.
            _createCts = new System.Threading.CancellationTokenSource();
            // The token is copied to a local so the worker and the completion callback can still
            // read it after the field has been cleared.
            var token = _createCts.Token;
            // The cancel handler leaves the event reset after a confirmed cancel, so it must be
            // set again here or the first CopyDir item of the new run would block.
            _createPause.Set(); // ensure not paused
            _pkgCreateStartTime = DateTime.Now;
            var disp = Dispatcher;

            // BeginInvoke does not wait, so the worker keeps running while these updates are
            // queued on the UI thread in order.
            void ReportProgress(int pct, string label) => disp.BeginInvoke(() =>
            {
                PkgProgressBar.Value = pct;
                TxtProgressLabel.Text = label;
            });

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // A null err covers both success and cancel; the callback tells them apart through
                // the token.
                string? err = null;
                string? scriptPath = null;
                var actionLog = new System.Collections.Generic.List<string>();
                actionLog.Add("Package Creation Log -- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                actionLog.Add("Package Name     : " + packageName);
                actionLog.Add("PSADT Template Folder : " + templatePath);
                actionLog.Add("Output Location  : " + pkgRoot);
                if (!string.IsNullOrWhiteSpace(sourcePath)) actionLog.Add("Source           : " + sourcePath);
                // The main file is copied only when no source path is given, and the log note
                // reflects that rule.
                if (!string.IsNullOrWhiteSpace(mainFile)) actionLog.Add("Main Source File : " + mainFile + (string.IsNullOrWhiteSpace(sourcePath) ? " (will be copied to Files\\)" : " (reference only)"));
                actionLog.Add(new string('-', 60));

                try
                {
                    // This check comes before any disk write, so a cancel that lands before the
                    // worker runs leaves no folder behind.
                    token.ThrowIfCancellationRequested();

                    // Step 1 — Create package root folder
                    ReportProgress(5, "Creating package folder...");
                    Directory.CreateDirectory(pkgRoot);
                    actionLog.Add("[STEP 1] Package folder created: " + pkgRoot);

                    token.ThrowIfCancellationRequested();

                    // Step 2 — Copy PSADT template into package folder directly.
                    // "Package" subfolder is only added when Invoke-AppDeployToolkit.ps1
                    // sits directly in the chosen template folder.
                    ReportProgress(20, "Copying template...");
                    var srcScript = FindDeploymentPs1(templatePath);
                    var scriptDir = srcScript != null
                        ? (Path.GetDirectoryName(srcScript) ?? templatePath)
                        : templatePath;

                    // Example: with template C:\T containing C:\T\Invoke-AppDeployToolkit.ps1, the
                    // content goes to pkgRoot\Package. With the script at C:\T\Toolkit\ instead,
                    // the content goes straight into pkgRoot, giving pkgRoot\Toolkit\.
                    var contentDst = srcScript != null && SamePath(scriptDir, templatePath)
                        ? Path.Combine(pkgRoot, "Package")
                        : pkgRoot;
                    Directory.CreateDirectory(contentDst);
                    CopyDir(templatePath, contentDst, token, _createPause);
                    // This counts everything under pkgRoot, so files left from an earlier package
                    // in the same folder are included.
                    var fileCount1 = Directory.GetFiles(pkgRoot, "*", SearchOption.AllDirectories).Length;
                    actionLog.Add("[STEP 2] Template copied: " + templatePath + " → " + contentDst + " (" + fileCount1 + " files)");

                    token.ThrowIfCancellationRequested();

                    // Step 3 — Find script
                    ReportProgress(50, "Locating Invoke-AppDeployToolkit.ps1...");
                    // The search is repeated in the copy because later steps must edit the
                    // package's script, not the template's.
                    scriptPath = FindDeploymentPs1(pkgRoot);

                    if (scriptPath != null) actionLog.Add("[STEP 3] Script located: " + scriptPath);
                    else actionLog.Add("[STEP 3] WARNING: Invoke-AppDeployToolkit.ps1 not found in package folder");

                    if (scriptPath != null)
                    {
                        var filesDir = Path.Combine(Path.GetDirectoryName(scriptPath)!, "Files");
                        Directory.CreateDirectory(filesDir);
                        actionLog.Add("[STEP 4] Files folder: " + filesDir);

                        // Wipe Files\ first. The picked template already carries
                        // its own placeholder payload in Files\ — without this the
                        // new package would inherit those stub files alongside the
                        // real source we copy in below.
                        if (Directory.Exists(filesDir))
                        {
                            // A file that cannot be deleted is skipped without error, so it
                            // survives and the run continues.
                            foreach (var f in Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories))
                                try { File.Delete(f); } catch { }
                            // Only the top-level subfolders are listed, and each one is deleted
                            // together with its contents.
                            foreach (var d in Directory.GetDirectories(filesDir).OrderByDescending(x => x.Length))
                                try { Directory.Delete(d, true); } catch { }
                            actionLog.Add("[STEP 4] Files\\ cleared (template leftovers removed)");
                        }

                        token.ThrowIfCancellationRequested();

                        // Step 4 — Copy source files
                        ReportProgress(65, "Copying source files...");
                        // Exactly one branch applies: a folder is copied recursively, a single
                        // file is copied by name, a path that is not found is only logged, and an
                        // empty path does nothing.
                        if (!string.IsNullOrWhiteSpace(sourcePath) && Directory.Exists(sourcePath))
                        {
                            // CopyDir skips any subfolder that contains filesDir, so a package
                            // output placed inside the source folder is not copied into itself.
                            CopyDir(sourcePath, filesDir, token, _createPause);
                            var fileCount = Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories).Length;
                            actionLog.Add("[STEP 4] Source folder copied: " + sourcePath + " → " + filesDir + " (" + fileCount + " files)");
                        }
                        else if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
                        {
                            var dest = Path.Combine(filesDir, Path.GetFileName(sourcePath));
                            File.Copy(sourcePath, dest, true);
                            actionLog.Add("[STEP 4] Source file copied: " + Path.GetFileName(sourcePath) + " → Files\\");
                        }
                        else if (!string.IsNullOrWhiteSpace(sourcePath))
                        {
                            actionLog.Add("[STEP 4] Source path not found (skipped): " + sourcePath);
                        }

                        // Also copy main source file if no separate source path given
                        if (string.IsNullOrWhiteSpace(sourcePath) && !string.IsNullOrWhiteSpace(mainFile) && File.Exists(mainFile))
                        {
                            // When a source path is given, the main file is reference-only and is
                            // not copied, even if it exists.
                            token.ThrowIfCancellationRequested();
                            var dest = Path.Combine(filesDir, Path.GetFileName(mainFile));
                            File.Copy(mainFile, dest, true);
                            actionLog.Add("[STEP 4] Main Source File copied to Files\\: " + Path.GetFileName(mainFile));
                        }
                    }

                    token.ThrowIfCancellationRequested();

                    // Step 5 — Patch var values only
                    ReportProgress(85, "Patching script...");
                    if (scriptPath != null)
                    {
                        // PatchScript searches again from the script's folder and edits the first
                        // Invoke-AppDeployToolkit.ps1 it finds there.
                        PatchScript(Path.GetDirectoryName(scriptPath)!, patches);
                        // The count covers every non-empty value, whether or not the script
                        // actually had a matching line for it.
                        var changed = patches.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => kv.Key + " = " + kv.Value).ToList();
                        actionLog.Add("[STEP 5] Script variables patched (" + changed.Count + " values):");
                        foreach (var c in changed) actionLog.Add("          " + c);

                        token.ThrowIfCancellationRequested();

                        // Step 5b — inject the install commands, gated by the
                        // package-settings flags.
                        var injectFilesDir = Path.Combine(Path.GetDirectoryName(scriptPath)!, "Files");

                        // Vendor/Name/Version from the textboxes go into the config.
                        _cfg.AppVendor = cpAppVendor;
                        // These config writes happen on the worker thread, immediately before
                        // PatchInstallCommands receives _cfg.
                        _cfg.AppName = cpAppName;
                        _cfg.AppVersion = cpAppVersion;

                        // The returned lines are written to the log as they are; the install and
                        // uninstall argument strings passed here are always empty.
                        var cmdResults = PatchInstallCommands(scriptPath, injectFilesDir,
                            cpInstallArgs, cpUninstallSrc, cpUninstallArgs,
                            addMsi:      CreatePackageConfig.Flag(_cfg.AddMsiCommandToPs1),
                            addMst:      CreatePackageConfig.Flag(_cfg.AddMstCommandToPs1),
                            addMsp:      CreatePackageConfig.Flag(_cfg.AddMspCommandToPs1),
                            addExe:      CreatePackageConfig.Flag(_cfg.AddExeCommandToPs1),
                            addBat:      CreatePackageConfig.Flag(_cfg.AddBatCommandToPs1),
                            addIss:      CreatePackageConfig.Flag(_cfg.AddIssCommandToPs1),
                            addReg:      CreatePackageConfig.Flag(_cfg.AddRegCommandToPs1),
                            addCer:      CreatePackageConfig.Flag(_cfg.AddCerCommandToPs1),
                            addInf:      CreatePackageConfig.Flag(_cfg.AddInfCommandToPs1),
                            addPs1:      CreatePackageConfig.Flag(_cfg.AddPS1CommandToPs1),
                            cfg:         _cfg);
                        foreach (var line in cmdResults) actionLog.Add("[STEP 5b] " + line);
                    }
                    actionLog.Add(new string('-', 60));
                    actionLog.Add("Package creation completed successfully at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    ReportProgress(100, "Done!");
                    // The completion callback collapses the progress panel, and this delay keeps
                    // the 100% state on screen for a moment before that happens.
                    Thread.Sleep(300);
                }
                catch (OperationCanceledException)
                {
                    // Files copied before the cancel stay on disk; nothing is rolled back.
                    err = null; // treated as cancel
                    actionLog.Add("[CANCELLED] Package creation was cancelled by the user.");
                }
                catch (Exception ex) { err = ex.Message; actionLog.Add("[ERROR] " + ex.Message); }

                disp.BeginInvoke(() =>
                {
                    // After this, BtnCancelCreate_Click returns immediately until the next run
                    // creates a new source.
                    _createCts?.Dispose(); _createCts = null;
                    // The event is set again in case a confirmed cancel left it reset.
                    _createPause.Set();
                    AppBusy.SetManual("Create Package", false);
                    BtnCreate.IsEnabled = true; BtnCreate.Content = "  Create  ";
                    SetInfoButtonsEnabled(true);
                    PanelProgress.Visibility = Visibility.Collapsed;
                    TxtStatus.Visibility = Visibility.Visible;

                    // Cancellation is checked before err. A cancel confirmed after the worker's
                    // last token check still reports "Cancelled" even though every step ran.
                    if (token.IsCancellationRequested)
                    {
                        if (BtnInfoSave != null) BtnInfoSave.IsEnabled = false;
                        ShowThemedInfoDialog("Cancelled", "Status", "Package creation was cancelled.");
                        return;
                    }

                    if (err != null)
                    {
                        if (BtnInfoSave != null) BtnInfoSave.IsEnabled = false;
                        ShowThemedInfoDialog("Failed", "Error", err);
                        return;
                    }

                    // Success
                    _createdScriptPath = scriptPath;
                    // Without a script there is nothing to load, but the script tab is still
                    // enabled below.
                    if (scriptPath != null)
                        LoadScriptIntoEditor(scriptPath);
                    SetScriptTabEnabled(true);

                    // Enable "Save settings" — re-enabled here because it is
                    // disabled at the start of package creation.
                    if (BtnInfoSave != null) BtnInfoSave.IsEnabled = true;

                    // Subscribers are notified only when a script path was found.
                    if (scriptPath != null)
                        OnScriptPathCreated?.Invoke(scriptPath);

                    ShowSuccessDialogWithScript(pkgRoot, packageName, actionLog);
                });
            });
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Cancel Create — confirmation dialog shown while creation is in flight
        // ══════════════════════════════════════════════════════════════════════
        private void BtnCancelCreate_Click(object? sender, RoutedEventArgs e)
        {
            // This guard ignores clicks when nothing is running or a cancel is already under way.
            if (_createCts == null || _createCts.IsCancellationRequested) return;
            // Pause the copy loop (which waits on _createPause before every item)
            // until the user answers — so the items copied so far stay
            // untouched and in place.
            _createPause.Reset();
            // The dialog is modal, so a worker in the copy loop stays parked on the pause event
            // until the user answers. Later steps do not wait on it, so the run can finish while
            // the dialog is open and clear _createCts.
            if (ShowCancelCreationDialog())
            {
                // With the event still reset, CopyDir's Wait(token) throws
                // OperationCanceledException as soon as the token is cancelled. Steps after the
                // copy stop at their next ThrowIfCancellationRequested.
                _createCts?.Cancel();
                // Leave the paused state set so the worker unwinds promptly and
                // every file copied so far stays in place.
            }
            else
            {
                _createPause.Set(); // resume package creation
            }
        }

        /// <summary>
        /// Only the Yes button sets the result to true; closing the window any other way returns
        /// false, which resumes the run.
        /// </summary>
        private bool ShowCancelCreationDialog()
        {
            bool confirmed = false;
            var win = BuildNewDialog("Create Package - Cancel Creation");
            win.Width = 360; win.MaxWidth = 360;
            // The first element of the returned tuple is not needed here and is discarded.
            var (_, grid, boxBg, boxBdr, lblFg, valFg, footerBtnStyle) =
                BuildNewDialogShell(win, "Create Package - Cancel Creation");

            int row = 0;
            NdAddRow(grid, row++, "Status", "Package creation is in progress.",
                lblFg, boxBg, boxBdr, valFg, false);
            NdAddSpacer(grid, row++, 8);
            NdAddRow(grid, row++, "Action", "Do you want to cancel it?",
                lblFg, boxBg, boxBdr, valFg, false);
            NdAddSpacer(grid, row++, 8);
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            // The icon goes in column 0 and the button bar in column 1 of the same row index.
            var iconCancel = NdDecisionIcon();
            Grid.SetRow(iconCancel, row);
            Grid.SetColumn(iconCancel, 0);
            grid.Children.Add(iconCancel);

            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            var btnBar = NdMakeButtons(footerBtnStyle,
                ("✔ Yes", () => { confirmed = true; win.Close(); }),
                ("✕ No",  () => { confirmed = false;  win.Close(); }));
            Grid.SetRow(btnBar, row);
            Grid.SetColumn(btnBar, 1);
            grid.Children.Add(btnBar);

            // ShowDialog blocks until a button closes the window, and the button lambdas write the
            // captured confirmed flag.
            win.ShowDialog();
            return confirmed;
        }

        // True when another process holds the file open so it cannot be opened exclusively.
        private static bool IsFileLocked(string path)
        {
            // Opening with FileShare.None fails with IOException while any other handle is open,
            // even a read-only one, and that counts as locked. UnauthorizedAccessException, for
            // example on a read-only file, counts as not locked.
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return false; }
        }

        // Asks the script editors whose window shows this file to close it (they prompt for
        // their own unsaved changes).
        private static void TryClosePs1InEditors(string path)
        {
            // The caller always passes a file named Invoke-AppDeployToolkit.ps1. Any listed editor
            // window whose title contains that name is asked to close, even if it shows a
            // different package's script.
            string fileName = Path.GetFileName(path);
            string[] editors = { "powershell_ise", "code", "notepad", "notepad++" };
            foreach (var name in editors)
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Processes without a main window have a zero handle and are skipped.
                        if (p.MainWindowHandle != IntPtr.Zero &&
                            p.MainWindowTitle.Contains(fileName, StringComparison.OrdinalIgnoreCase))
                            p.CloseMainWindow();
                    }
                    catch { /* process gone or not ours */ }
                    finally { p.Dispose(); }
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════════════
        //  Patch helpers
        // ══════════════════════════════════════════════════════════════════════════
        private Dictionary<string, string> ReadPatches()
        {
            // The keys are the script variable names that PatchScript looks for. An empty value is
            // skipped there, so a blank field keeps the template's default.
            var d = new Dictionary<string, string>
            {
                ["AppVendor"] = TxtAppVendor.Text.Trim() ?? "",
                ["AppName"] = TxtAppName.Text.Trim() ?? "",
                ["AppVersion"] = TxtAppVersion.Text.Trim() ?? "",
                ["AppArch"] = TxtAppArch.Text.Trim() ?? "",
                ["AppLang"] = TxtAppLang.Text.Trim() ?? "",
                ["AppRevision"] = TxtAppRevision.Text.Trim() ?? "",
                ["AppScriptVersion"] = TxtScriptVersion.Text.Trim() ?? "",
                ["AppScriptDate"] = TxtScriptDate.Text.Trim() ?? "",
                ["AppScriptAuthor"] = TxtScriptAuthor.Text.Trim() ?? "",
                ["InstallName"] = TxtInstallName.Text.Trim() ?? "",
                ["InstallTitle"] = TxtInstallTitle.Text.Trim() ?? "",
                ["RequireAdmin"] = TxtRequireAdmin.Text.Trim() ?? "",
            };
            // Exit code fields: wrap raw input in @() for PSADT array syntax
            var successCodes = TxtSuccessExitCodes.Text.Trim();
            // Example: "0, 3010" becomes "@(0, 3010)". When the field is blank the key is left out
            // entirely.
            if (!string.IsNullOrWhiteSpace(successCodes))
                d["AppSuccessExitCodes"] = $"@({successCodes})";
            var rebootCodes = TxtRebootExitCodes.Text.Trim();
            if (!string.IsNullOrWhiteSpace(rebootCodes))
                d["AppRebootExitCodes"] = $"@({rebootCodes})";

            // AppProcessesToClose must be emitted as a PSADT array literal —
            // otherwise comma-separated raw input replaces the variable with a bare
            // comma string and breaks PSADT's array operations.
            var procRaw = TxtAppProcesses.Text.Trim();
            if (!string.IsNullOrWhiteSpace(procRaw))
            {
                var items = procRaw.Split(',')
                                    .Select(s => s.Trim())
                                    .Where(s => s.Length > 0);
                // Example: "winword, excel " becomes "@('winword', 'excel')". Input made only of
                // commas, such as ", ,", yields "@('')".
                d["AppProcessesToClose"] = "@('" + string.Join("', '", items) + "')";
            }
            return d;
        }

        /// <summary>
        /// Returns the shallowest Invoke-AppDeployToolkit.ps1 under root, ignoring any path that
        /// contains a \PSAppDeployToolkit\ folder. Ties are broken by shorter path length. Any
        /// exception, such as an unreadable or missing folder, returns null, which callers read as
        /// "no script found".
        /// </summary>
        private static string? FindDeploymentPs1(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return null;
            try
            {
                var hits = Directory.GetFiles(root, "Invoke-AppDeployToolkit.ps1",
                                              SearchOption.AllDirectories)
                                    .Where(p => p.IndexOf(
                                        @"\PSAppDeployToolkit\",
                                        StringComparison.OrdinalIgnoreCase) < 0)
                                    .OrderBy(p => p.Count(c => c == '\\' || c == '/'))
                                    .ThenBy(p => p.Length)
                                    .ToArray();
                return hits.FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares full paths case-insensitively after trimming trailing separators, so "C:\T\"
        /// equals "c:\t". If normalisation throws, the raw strings are compared the same way.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(
                    a?.TrimEnd('\\', '/'),
                    b?.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing files. Before each file or subfolder it waits on
        /// the pause event and checks the token, so a pause stops the copy between items and a
        /// cancel stops it there too.
        /// </summary>
        private static void CopyDir(string src, string dst, System.Threading.CancellationToken token = default, System.Threading.ManualResetEventSlim? pause = null)
        {
            // Guard against dst being inside src (e.g. Output\Source\last\mydir
            // when src is Output\Source\last) — would cause infinite recursion.
            var dstFull = Path.GetFullPath(dst).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;
            // CreateDirectory succeeds if the folder already exists, so copying into an existing
            // package folder is allowed.
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
            { pause?.Wait(token); token.ThrowIfCancellationRequested(); File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true); }
            foreach (var d in Directory.GetDirectories(src))
            {
                pause?.Wait(token);
                token.ThrowIfCancellationRequested();
                var dFull = Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
                // The trailing separator keeps prefixes exact. Example: with src C:\Out and dst
                // C:\Out\Pkg, the subfolder C:\Out\Pkg\ matches and is skipped, while C:\Out\Pkg2\
                // does not match and is copied.
                if (dstFull.StartsWith(dFull, StringComparison.OrdinalIgnoreCase))
                    continue; // skip — would recurse into itself or into dst
                CopyDir(d, Path.Combine(dst, Path.GetFileName(d)), token, pause);
            }
        }

        /// <summary>
        /// Reads the whole script, runs one regex replacement per non-empty patch value, and writes
        /// the file back. Each pattern requires leading whitespace, so only indented assignments
        /// are changed. Regex.Replace changes every matching line, not just the first.
        /// </summary>
        private static void PatchScript(string dest, Dictionary<string, string> patches)
        {
            var script = Directory.GetFiles(dest, "Invoke-AppDeployToolkit.ps1",
                                            SearchOption.AllDirectories).FirstOrDefault();
            if (script == null) return;

            var content = File.ReadAllText(script);

            // Columns that hold either a bare-literal reference (RequireAdmin)
            // or a PSADT @() array literal (AppProcessesToClose,
            // AppSuccessExitCodes, AppRebootExitCodes). Wrapping these values
            // in '...' would produce broken PowerShell, so we replace the
            // remainder of the line up to '#' or end of line.
            var noQuote = new HashSet<string> {
                "RequireAdmin",
                "AppProcessesToClose",
                "AppSuccessExitCodes",
                "AppRebootExitCodes",
            };

            foreach (var kv in patches)
            {
                if (string.IsNullOrEmpty(kv.Value)) continue;
                // Escaping the key keeps any regex characters in a variable name from acting as
                // pattern syntax.
                var escaped = Regex.Escape(kv.Key);
                if (noQuote.Contains(kv.Key))
                {
                    // [^\r\n#]+ stops at '#' so inline comments are preserved.
                    content = Regex.Replace(content,
                        $@"(?m)(^\s+{escaped}\s*=\s*)([^\r\n#]+)",
                        @"${1}" + kv.Value);
                }
                else
                {
                    // Remove apostrophes from replacement value — PS1 single-quoted
                    // strings break if the value contains an apostrophe.
                    content = Regex.Replace(content,
                        $@"(?m)(^\s+{escaped}\s*=\s*')[^']*('|\Z)",
                        @"${1}" + kv.Value.Replace("'", "") + "'");
                }
            }
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(script, content, new UTF8Encoding(true));
        }
    }
}
