using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        // Reads the vendor install's uninstall key (Add/Remove Programs): DisplayName, Publisher, DisplayVersion,
        // InstallLocation and InstallSource. Two lookups, in order:
        // 1) ProductCode if supplied (exact subkey), 2) caller-supplied app name substring (catches MSIX/Appx
        //    whose display name differs from the repackage name, e.g. Adobe Acrobat Reader DC -> "Adobe Acrobat").
        private (string displayName, string publisher, string version, string installLoc, string installSource) ReadUninstallRegistry(
            string appNameContains, string productCode)
        {
            // Vendor folder root from an UninstallString's executable path. MSI installers leave
            // InstallLocation empty but the uninstall exe still lives under the vendor's folder,
            // so the root is the path minus its file.
            static string LocFromUninstallString(string uninst)
            {
                try
                {
                    uninst = (uninst ?? "").Trim();
                    if (uninst.Length == 0) return "";
                    string exe = uninst.StartsWith("\"")
                        ? uninst.Substring(1, Math.Max(0, uninst.IndexOf('"', 1) - 1))
                        : (uninst.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is int ix && ix > 0
                            ? uninst.Substring(0, ix + 4)
                            : uninst.Split(' ')[0]);
                    // Any parse failure ends in the catch and returns "", so callers only ever see
                    // a folder or an empty string.
                    return System.IO.Path.GetDirectoryName(exe) ?? "";
                }
                catch { return ""; }
            }
            string displayName = "", publisher = "", version = "", installLoc = "", installSource = "";
            try
            {
                // Check HKLM and HKCU, each under the native and the WOW6432Node uninstall path
                var hives = new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser };
                var basePaths = new[]
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };
                // Search order is HKLM native, HKLM WOW6432Node, HKCU native, HKCU WOW6432Node.
                // The first location that yields a result wins, so a machine-wide entry beats a
                // per-user one with the same name.
                foreach (var hive in hives)
                foreach (var basePath in basePaths)
                {
                    using var root = hive.OpenSubKey(basePath);
                    if (root == null) continue;
                    // The ProductCode lookup runs before the name scan in every location, not only
                    // in the first one.
                    if (!string.IsNullOrWhiteSpace(productCode))
                    {
                        using var pk = root.OpenSubKey(productCode);
                        if (pk != null)
                        {
                            displayName = pk.GetValue("DisplayName") as string ?? "";
                            publisher = pk.GetValue("Publisher") as string ?? "";
                            version = pk.GetValue("DisplayVersion") as string ?? "";
                            installLoc = pk.GetValue("InstallLocation") as string ?? "";
                            if (string.IsNullOrWhiteSpace(installLoc))
                                installLoc = LocFromUninstallString(pk.GetValue("UninstallString") as string ?? "");
                            installSource = pk.GetValue("InstallSource") as string ?? "";
                            // A ProductCode key without a DisplayName does not return. Its values
                            // stay in the locals and survive to the final return unless a later
                            // name match overwrites them.
                            if (!string.IsNullOrWhiteSpace(displayName)) return (displayName, publisher, version, installLoc, installSource);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(appNameContains))
                    {
                        // Any DisplayName that contains the text matches, case-insensitively. The
                        // first subkey in registry enumeration order wins, so a broad name can
                        // pick a different product.
                        foreach (var sub in root.GetSubKeyNames())
                        {
                            // A subkey that cannot be opened gives null. The null-conditional
                            // reads then turn it into "" and it never matches a non-empty name.
                            using var sk = root.OpenSubKey(sub);
                            var dn = sk?.GetValue("DisplayName") as string ?? "";
                            if (dn.IndexOf(appNameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                displayName = dn;
                                publisher = sk?.GetValue("Publisher") as string ?? "";
                                version = sk?.GetValue("DisplayVersion") as string ?? "";
                                installLoc = sk?.GetValue("InstallLocation") as string ?? "";
                                if (string.IsNullOrWhiteSpace(installLoc))
                                    installLoc = LocFromUninstallString(sk?.GetValue("UninstallString") as string ?? "");
                                installSource = sk?.GetValue("InstallSource") as string ?? "";
                                // Stop at the first hive/basePath that has a match
                                return (displayName, publisher, version, installLoc, installSource);
                            }
                        }
                    }
                }
            }
            catch { }
            // This is reached when nothing returned early. All fields may be "", or they may hold
            // a ProductCode entry that had no DisplayName. Registry access errors are swallowed,
            // so a denied key looks the same as an absent one.
            return (displayName, publisher, version, installLoc, installSource);
        }

        // Lookup order for a package's uninstall-registry footprint: exact ProductCode first, then the
        // SOURCE installer's own name, and only then the destination Intune name. Order
        // matters because a repackage renames the App while the Source keeps its original name, so the
        // Intune name would match the stale recording (e.g. a per-user MSI left behind on the build machine)
        // instead of the freshly installed one. For a pure re-wrap the Source and Intune names match anyway.
        private (string displayName, string publisher, string version, string installLoc, string installSource)
            ReadUninstallRegistryForApp(AutoPackageAppEntry? sel, string productCode)
        {
            // The ProductCode is passed only here. The Intune-name retry below passes "" so the
            // exact key is not checked twice.
            var byName = ReadUninstallRegistry(sel?.SourceAppName ?? "", productCode);
            if (!string.IsNullOrWhiteSpace(byName.displayName)) return byName;
            var intuneName = sel?.IntuneAppName ?? "";
            if (!string.IsNullOrWhiteSpace(intuneName)
                && !intuneName.Equals(sel?.SourceAppName ?? "", StringComparison.OrdinalIgnoreCase))
            {
                var byIntune = ReadUninstallRegistry(intuneName, "");
                if (!string.IsNullOrWhiteSpace(byIntune.displayName)) return byIntune;
            }
            // The first result is kept even when empty, because it may still carry an
            // InstallLocation from a ProductCode key without a DisplayName.
            return byName;
        }

        public void CaptureUninstallRegistryForDocument()
        {
            try
            {
                // This reads the shared selection once, so both lookups below use the same entry
                // even if the selection changes meanwhile.
                AutoPackageAppEntry? sel = _staticSelectedApp;
                (string dn, string pub, string ver, string installLoc, string installSource) = ReadUninstallRegistryForApp(sel, sel?.DetectionMsiProductCode ?? "");
                // Persist when there is a registry footprint OR a captured vendor folder, so an empty
                // registry entry does not clobber a good captured folder.
                if (!string.IsNullOrWhiteSpace(dn) || !string.IsNullOrWhiteSpace(installLoc))
                {
                    // All five fields are replaced together, including with empty values, so
                    // publisher or version from an earlier capture do not mix with a new folder.
                    _docRegDisplayName     = dn;
                    _docRegPublisher       = pub;
                    _docRegVersion         = ver;
                    _docRegInstallLocation = installLoc;
                    _docRegInstallSource   = installSource;
                }
            }
            catch { }
        }

        // Read the source location from the AutoPackage log (its SourcePath / EXE src / Folder: lines).
        // The log is named after the SOURCE installer ("AutoPackage_{Vendor}_{SourceAppName}_{version}.log"),
        // so look for that first - matching on SOURCE app name (e.g. "Plan 2 Desktop") rather than the
        // destination/Intune name (e.g. "Plan 2 Desktop (x64)") that the caller might pass. Then fall back to
        // a directory-level sweep so we still find the log if version extraction somehow failed.
        private string ReadSourceLocationFromLog(AutoPackageAppEntry? sel, string pkgName = "")
        {
            try
            {
                string tempDir = Path.GetTempPath();

                var candidates = new List<string>();

                // Each field falls back from the Source value to the Intune value on its own. A
                // partly filled entry can therefore combine a Source vendor with an Intune name.
                string vendorSafe = SanitizePathFragment(sel?.SourceAppVendor ?? sel?.IntuneAppVendor ?? "");
                string sourceNameSafe = SanitizePathFragment(sel?.SourceAppName ?? sel?.IntuneAppName ?? "");
                // An empty version still produces a candidate, ending in "_.log". The prefix sweep
                // below covers the real file in that case.
                string sourceVersion = (sel?.SourceAppVersion ?? sel?.IntuneAppVersion ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(vendorSafe) && !string.IsNullOrWhiteSpace(sourceNameSafe))
                {
                    // This is the first candidate, so a log named after the source installer is
                    // preferred over the package-name log.
                    candidates.Add(Path.Combine(tempDir, $"AutoPackage_{vendorSafe}_{sourceNameSafe}_{sourceVersion}.log"));
                }

                // PS's Start-Logging names the log "AutoPackage_<packageName>.log" where
                // <packageName> is the Win32 App this autopackage produced (e.g. "Plan 2 Desktop_1").
                // Dedup-suffix `_<N>` is stripped.
                if (string.IsNullOrWhiteSpace(pkgName))
                {
                    // Reading the text box can throw when called off the UI thread. The catch
                    // leaves pkgName empty so only the vendor/name candidates remain.
                    try { pkgName = TxtPackageName?.Text?.Trim() ?? ""; } catch { }
                }

                if (!string.IsNullOrWhiteSpace(pkgName))
                {
                    // Only a trailing underscore and digits are removed. "Plan 2 Desktop_1"
                    // becomes "Plan 2 Desktop", and "App_2_3" becomes "App_2".
                    var pkgBase = Regex.Replace(pkgName, @"_\d+$", "");
                    candidates.Add(Path.Combine(tempDir, $"AutoPackage_{pkgBase}.log"));
                }


                // A candidate that is missing, or that has no banner, yields "" and the next one
                // is tried.
                foreach (var c in candidates)
                {
                    var s = ReadSourceFolderFromFile(c);
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }

                // Fallback: directory-level sweep matching either candidate base:
                //   "AutoPackage_<package name>.log"
                //   "AutoPackage_{vendor}_{sourceApp}_*.log"
                // Newest first so a fresh AutoPackage log beats any stale log from a prior run.
                try
                {
                    var searchBases = new List<string>();
                    if (!string.IsNullOrWhiteSpace(pkgName))
                        searchBases.Add("AutoPackage_" + Regex.Replace(pkgName, @"_\d+$", ""));
                    if (!string.IsNullOrWhiteSpace(vendorSafe) && !string.IsNullOrWhiteSpace(sourceNameSafe))
                        searchBases.Add($"AutoPackage_{vendorSafe}_{sourceNameSafe}");
                    if (searchBases.Count > 0)
                    {
                        // This is a prefix match, so "AutoPackage_Plan 2" also catches
                        // "AutoPackage_Plan 2 Desktop_....log". Newest-first ordering limits the
                        // chance of reading an unrelated log.
                        var logs = Directory.GetFiles(tempDir, "AutoPackage_*.log")
                            .Where(p => searchBases.Any(b => Path.GetFileName(p).StartsWith(b, StringComparison.OrdinalIgnoreCase)))
                            .OrderByDescending(p => File.GetLastWriteTimeUtc(p));
                        foreach (var cand in logs)
                        {
                            var s = ReadSourceFolderFromFile(cand);
                            if (!string.IsNullOrWhiteSpace(s)) return s;
                        }
                    }
                }
                catch { }
            }
            catch { }
            // The result is "" when no log has the banner or when the temp folder cannot be
            // listed.
            return "";
        }

        // Locates the packaged app's Invoke-AppDeployToolkit.ps1 under the package root.
        // Returns the full path, or null if none found.
        private static string? FindDeploymentPs1(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return null;
            try
            {
                // The recursive search aborts on the first inaccessible folder. That ends in the
                // catch, and the method returns null as if no script existed.
                var files = Directory.GetFiles(root, "Invoke-AppDeployToolkit.ps1", SearchOption.AllDirectories);
                if (files.Length == 0) return null;
                // Prefer one outside a \PSAppDeployToolkit\ folder, then the shallowest path, then the shortest.
                return files.OrderBy(p => p.IndexOf(@"\PSAppDeployToolkit\", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                            .ThenBy(p => p.Count(c => c == '\\' || c == '/'))
                            .ThenBy(p => p.Length)
                            .FirstOrDefault();
            }
            catch { }
            return null;
        }

        // Output base for a package: the folder above the one holding the deployment script.
        // Falls back to the package root when the script can't be found.
        private static string ResolveOutputBase(string packageRoot)
        {
            if (string.IsNullOrWhiteSpace(packageRoot)) return packageRoot ?? "";
            try
            {
                string? script = FindDeploymentPs1(packageRoot);
                if (script != null)
                {
                    string? outputBase = Path.GetDirectoryName(Path.GetDirectoryName(script) ?? packageRoot);
                    if (!string.IsNullOrWhiteSpace(outputBase)) return outputBase;
                }
            }
            catch { }
            return packageRoot;
        }

        // Directory-equality that tolerates casing and a trailing separator.
        private static bool SamePath(string? a, string? b)
        {
            try
            {
                // Relative paths resolve against the process's current directory. A null or
                // invalid path throws, and the comparison falls back to plain trimmed text.
                return string.Equals(Path.GetFullPath(a!).TrimEnd('\\', '/'),
                                     Path.GetFullPath(b!).TrimEnd('\\', '/'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        }

        public void GeneratePackageDocuments(Action<string>? log = null)
        {
            try
            {
                AutoPackageAppEntry? sel = _staticSelectedApp;
                // Either the global config or the selected app can turn a format on. A "Yes" in
                // one cannot be switched off by the other.
                bool wantTxt = string.Equals(_cfg?.CopytxtToDocuments, "Yes", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(sel?.CopytxtToDocuments, "Yes", StringComparison.OrdinalIgnoreCase);
                bool wantDocx = string.Equals(_cfg?.CopydocxToDocuments, "Yes", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(sel?.CopydocxToDocuments, "Yes", StringComparison.OrdinalIgnoreCase);
                if (!wantTxt && !wantDocx) return;

                // Without a resolved package folder, fall back to the package root.
                if (string.IsNullOrWhiteSpace(_docPackageLocation) && !string.IsNullOrWhiteSpace(_packageRootPath))
                    _docPackageLocation = _packageRootPath;

                AutoDocumentPage.DocumentModel model;
                // The model is built on the UI thread. Invoke blocks this worker until it is
                // ready, so the model is complete before files are written.
                if (Dispatcher.CheckAccess())
                    model = BuildDocumentModel();
                else
                    model = Dispatcher.Invoke(() => BuildDocumentModel());

                // Prefer the resolved package folder (_docPackageLocation); fall back to the package root.
                string? packRoot = !string.IsNullOrWhiteSpace(_docPackageLocation) ? _docPackageLocation : _packageRootPath;
                if (string.IsNullOrWhiteSpace(packRoot))
                {
                    log?.Invoke("[Document] No package location - skipping document generation.");
                    return;
                }

                // Documents are grouped in the Documents folder under the output base.
                string docsDir = Path.Combine(ResolveOutputBase(packRoot), "Documents");

                // Write the documents, then show the model on the UI thread.
                List<string> copiedTo = AutoDocumentPage.GenerateDocuments(model, docsDir, wantTxt, wantDocx, log);

                // This is synchronous, so the panel shows the model before the copied paths are
                // logged.
                Dispatcher.Invoke(() =>
                {
                    try { _autoDocumentPage?.Populate(model); }
                    catch { /* UI panel may not be wired; copy already done */ }
                });

                foreach (var p in copiedTo) log?.Invoke($"[Document] Copied to Documents: {p}");
            }
            catch (Exception ex)
            {
                // The log delegate itself may throw. Guarding it keeps document errors from
                // escaping into the packaging flow.
                try { log?.Invoke($"[Document] generation error: {ex.Message}"); } catch { }
            }
        }

        // Removes the build logs from the Documents folder when the "CopyLogsToDocuments"
        // config toggle is not "Yes". The saved config file overrides the loaded setting.
        private void EnforceCopyLogsToDocuments(Action<string>? log = null)
        {
            try
            {
                // When nothing is configured the default is "No", so logs are deleted unless a
                // setting says "Yes".
                string copyLogs = _cfg?.CopyLogsToDocuments ?? "No";
                try
                {
                    // The file on disk is read fresh on each call, so an edit saved after the
                    // config was loaded takes effect.
                    if (File.Exists(ConfigPath))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath),
                            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                        // Only a string value is used. A JSON true or a misspelled key leaves the
                        // loaded setting, and a parse error leaves it too.
                        if (doc.RootElement.TryGetProperty("CopyLogsToDocuments", out var v) && v.ValueKind == JsonValueKind.String)
                            copyLogs = v.GetString() ?? copyLogs;
                    }
                }
                catch { }

                if (string.Equals(copyLogs, "Yes", StringComparison.OrdinalIgnoreCase)) { log?.Invoke("[Document] Logs kept in Documents (CopyLogsToDocuments=Yes)"); return; }

                if (string.IsNullOrWhiteSpace(_docPackageLocation) && !string.IsNullOrWhiteSpace(_packageRootPath))
                    _docPackageLocation = _packageRootPath;
                string? packRoot = !string.IsNullOrWhiteSpace(_docPackageLocation) ? _docPackageLocation : _packageRootPath;
                if (string.IsNullOrWhiteSpace(packRoot)) return;

                // Remove the build logs from the Documents folder when CopyLogsToDocuments is
                // not set to Yes.
                string docsRemove = Path.Combine(ResolveOutputBase(packRoot), "Documents");
                if (!Directory.Exists(docsRemove)) return;
                // Only *.log files directly in Documents are removed, not those in subfolders. A
                // locked file is skipped and the rest are still deleted.
                foreach (var f in Directory.GetFiles(docsRemove, "*.log"))
                { try { File.Delete(f); log?.Invoke($"[Document] Removed log (CopyLogsToDocuments=No): {Path.GetFileName(f)}"); } catch { } }
            }
            catch { }
        }

        // Lazily creates the AutoPublishPage and wires the completion callback.
        private void EnsureAutoPublishPageLoaded()
        {
            // The page and its callback are created once. Later calls neither re-wire the handler
            // nor navigate again.
            if (_autoPublishPage != null) return;

            _autoPublishPage = new AutoPublishPage();
            _autoPublishPage.SetContext(new AutoIntunewinContext(this));
            // When publishing finishes: record the outcome, report a failure, show the status popup and
            // advance or abort the flow when publishing is its last step.
            _autoPublishPage.OnPublishComplete = () =>
            {
                void Handle()
                {
                    // The publish state is read when the callback fires. Anything other than Ok
                    // counts as not published, including a state that was never set.
                    var st = AutoFlowStatus.Get("PublishToIntune");
                    bool published = st == AutoFlowStatus.State.Ok;
                    // The supersedence step follows the publish outcome.
                    if (AutoFlowStatus.IsWanted("AddSupersedence"))
                        AutoFlowStatus.Set("AddSupersedence",
                            published ? AutoFlowStatus.State.Ok : AutoFlowStatus.State.None);
                    // Tell the user what actually went wrong: a failed Intune upload carries its own
                    // error line in the publish log.
                    if (!published)
                    {
                        string pubLog = _autoPublishPage?.PublishLogPath ?? "";
                        string why = ReadPublishError(pubLog);
                        ReportPackageErrorToDownloadTab(
                            "Publish to intune failed",
                            string.IsNullOrWhiteSpace(why) ? "The publish script did not complete." : why,
                            string.IsNullOrWhiteSpace(pubLog) ? "Open the Publish tab, Log for the full output." : $"Full output: {pubLog}");
                    }
                    // The AutoShowMessageBox setting gates the result popup. Published, failed and
                    // not-completed all show it.
                    if (AutoShowMessageBox.Value)
                    {
                        try
                        {
                            DateTime t0 = _autoPublishPage?.PublishStartTime ?? DateTime.Now;
                            DateTime t1 = _autoPublishPage?.PublishEndTime   ?? DateTime.Now;
                            TimeSpan d  = t1 - t0;
                            // Minutes truncate. 125.4 s gives "2m 5s", 12.7 s gives "12s" and 0.4
                            // s gives "400ms". A missing time uses Now, so the duration can be
                            // near zero.
                            string dur  = d.TotalMinutes >= 1
                                ? $"{(int)d.TotalMinutes}m {d.Seconds}s"
                                : d.TotalSeconds >= 1 ? $"{(int)d.TotalSeconds}s" : $"{(int)d.TotalMilliseconds}ms";
                            string appName = _autoPublishPage?.AppName ?? "";
                            string logPath = _autoPublishPage?.PublishLogPath ?? "";
                            string phrase  = published ? "Published to Intune"
                                : st == AutoFlowStatus.State.Failed ? "Publish failed" : "Publish not completed";
                            string title   = published ? "Publish - Complete" : "Publish - Failed";

                            var rows = new List<(string key, string value, bool good)>
                            {
                                ("Time",   $"Started: {t0:HH:mm:ss}  Finished: {t1:HH:mm:ss}  Duration: {dur}", false),
                                ("App",    appName,                                                              false),
                                ("Status", phrase,                                                               published),
                            };
                            if (!string.IsNullOrWhiteSpace(logPath)) rows.Add(("Log", logPath, false));

                            AutoStatusDialog.Show(this, title, "🚀", published, rows, null, logPath);
                        }
                        catch { /* never block flow advance on a status-window failure */ }
                    }
                    // The flag is cleared before the flow is advanced or aborted, so a second
                    // completion callback cannot finish the flow twice.
                    if (_publishToIntuneIsTerminus)
                    {
                        _publishToIntuneIsTerminus = false;
                        if (published)
                            RaiseAutoFlowComplete();
                        else
                            AbortAutoFlow();
                    }
                }

                // The status dialog and flow control touch UI state, so Handle always runs on the
                // dispatcher. Invoke waits for it to finish.
                if (Dispatcher.CheckAccess()) Handle();
                else Dispatcher.Invoke(Handle);
            };

            FramePublish?.Navigate(_autoPublishPage);
        }

        // Extracts the most useful error line from a publish log.
        // We prefer an explicit "ERROR:" line over the generic "Publish failed with exit code N"
        // since the former names the cause.
        private static string ReadPublishError(string logPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath)) return "";
                var lines = File.ReadAllLines(logPath);
                // Walk from the end over the last 400 lines. Strip the timestamp prefix ([HH:mm:ss])
                // so the user doesn't see redundant time stamps in the messagebox.
                string error = "";
                string fallback = "";
                // At most the last 400 lines are scanned, counting backwards. Blank lines count
                // toward that limit.
                for (int i = lines.Length - 1; i >= 0 && i >= lines.Length - 400; i--)
                {
                    var s = lines[i].Trim();
                    if (s.Length == 0) continue;
                    int br = s.IndexOf(']');
                    // Only a bracket within the first 12 characters is treated as a timestamp.
                    // "[12:34:56] ERROR: x" has ']' at index 9, while a long bracketed text is
                    // kept intact.
                    if (s.StartsWith("[") && br > 0 && br < 12)
                        s = s.Substring(br + 1).Trim();
                    // Because the scan runs backwards, the first ERROR: line found is the latest
                    // one, and it ends the scan immediately.
                    if (error.Length == 0 && s.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase)) { error = s; break; }
                    // The latest exit-code line is kept and is used only when no ERROR: line
                    // exists within the window.
                    if (fallback.Length == 0 && s.IndexOf("Publish failed with exit code", StringComparison.OrdinalIgnoreCase) >= 0)
                        fallback = s;
                }
                string result = error.Length > 0 ? error : fallback;
                // Messages longer than 300 characters are cut to 300 and get "..." appended, which
                // keeps the popup readable.
                return result.Length > 300 ? result.Substring(0, 300) + "..." : result;
            }
            catch { }
            return "";
        }

        // Surfaces a publish failure on the Download tab.
        private static void ReportPackageErrorToDownloadTab(string title, string message, string hint)
        {
            try
            {
                // The target page is found by reflection, first by full name and then by simple
                // name across the loaded assemblies. Assemblies whose types cannot load are
                // skipped.
                var t = Type.GetType("SwiftPack.Views.SourceDownloadPage")
                     ?? AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                        .FirstOrDefault(tt => tt.Name == "SourceDownloadPage");
                // If the type or the public static method is absent, nothing happens. A signature
                // mismatch throws inside Invoke and is swallowed.
                var m = t?.GetMethod("ReportPackageError", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                m?.Invoke(null, new object?[] { title, message, hint });
            }
            catch { }
        }

        // Lazily creates the AutoExecutePage.
        private void EnsureAutoExecPageLoaded()
        {
            if (_autoExecPage != null) return;
            _autoExecPage = new AutoExecutePage();
            _autoExecPage.SetContext(new AutoIntunewinContext(this));
            FrameExecute?.Navigate(_autoExecPage);
        }

        // Lazily creates the AutoDocumentPage.
        private void EnsureAutoDocumentPageLoaded()
        {
            if (_autoDocumentPage != null) return;
            _autoDocumentPage = new AutoDocumentPage();
            FrameDocument?.Navigate(_autoDocumentPage);
        }

        // Fills the Document tab from the current package.
        private void RefreshDocumentTab()
        {
            if (string.IsNullOrWhiteSpace(_docPackageLocation) && !string.IsNullOrWhiteSpace(_packageRootPath))
                _docPackageLocation = _packageRootPath;
            _autoDocumentPage?.Populate(BuildDocumentModel());
        }

        // The Document step's model: package and registry facts captured during the run, the
        // Publish step's form, then the selected app for anything left blank.
        private AutoDocumentPage.DocumentModel BuildDocumentModel()
        {
            AutoPackageAppEntry? sel = _staticSelectedApp;
            var pub = _autoPublishPage;
            bool exe = TabExe?.IsSelected == true;
            string pkgName = (exe ? ExeTxtPackageName?.Text : TxtPackageName?.Text)?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(pkgName) && !string.IsNullOrWhiteSpace(_docPackageLocation))
                pkgName = Path.GetFileName(_docPackageLocation.TrimEnd('\\', '/'));
            string source = ReadSourceLocationFromLog(sel, pkgName);
            if (string.IsNullOrWhiteSpace(source)) source = exe ? _exePath : _msiPath;
            var rules = pub?.DetectionRules ?? new List<AutoDetectionRule>();
            return new AutoDocumentPage.DocumentModel
            {
                PackageName       = pkgName,
                DisplayName       = ValueOrFallback(_docRegDisplayName, exe ? ExeTxtAppName?.Text : TxtAppName?.Text),
                Publisher         = ValueOrFallback(_docRegPublisher, exe ? ExeTxtPublisher?.Text : TxtPublisher?.Text),
                Version           = ValueOrFallback(_docRegVersion, exe ? ExeTxtAppVersion?.Text : TxtAppVersion?.Text),
                SourceLocation    = source ?? "",
                PackageLocation   = _docPackageLocation,
                InstallLocation   = _docRegInstallLocation,
                IntuneName        = ValueOrFallback(pub?.AppName, sel?.IntuneAppName),
                IntunePublisher   = ValueOrFallback(pub?.AppVendor, sel?.IntuneAppVendor),
                IntuneDescription = ValueOrFallback(pub?.Description, sel?.Description),
                IntuneCategory    = ValueOrFallback(pub?.Category, sel?.IntuneCategory),
                InstallCommand    = ValueOrFallback(pub?.InstallCmd, sel?.InstallCommand),
                UninstallCommand  = ValueOrFallback(pub?.UninstallCmd, sel?.UninstallCommand),
                InstallBehavior   = ValueOrFallback(pub?.InstallBehavior, sel?.InstallBehavior),
                DetectionRule     = string.Join(", ", rules.Select(r => r.RuleType).Where(t => !string.IsNullOrWhiteSpace(t))),
                Dependencies      = string.Join(", ", (sel?.Dependencies ?? new()).Select(d => d.AppName).Where(n => !string.IsNullOrWhiteSpace(n))),
                Supersedence      = string.Join(", ", (sel?.Supersedences ?? new()).Select(d => d.AppName).Where(n => !string.IsNullOrWhiteSpace(n))),
                Assignments       = string.Join(", ", new[] { sel?.AssignmentsRequired, sel?.AssignmentsAvailable }.Where(a => !string.IsNullOrWhiteSpace(a))),
                AppOwnerEmail     = sel?.AppOwnerEmail ?? "",
            };
        }

        // A name as it appears in the silent runner's log file name: trimmed, spaces removed.
        private static string SanitizePathFragment(string value) => (value ?? "").Trim().Replace(" ", "");

        // Lazily creates the AutoIntunewinPage.
        private void EnsureIntunewinPageLoaded()
        {
            // This is created once, like the publish page, so repeated calls keep the same
            // instance and context.
            if (_autoIntunewinPage != null) return;
            _autoIntunewinPage = new AutoIntunewinPage();
            _autoIntunewinPage.SetContext(new AutoIntunewinContext(this));
            FrameIntunewin?.Navigate(_autoIntunewinPage);
        }

        // ── Auto flow: running state, end, and the hand-offs the step pages use ──

        // Key under which a running auto flow holds MainWindow's tab lock (AppBusy).
        private const string AutoFlowBusyKey = "Auto Package";

        /// <summary>Marks the auto flow running: MainWindow locks the manual features until it ends.</summary>
        internal void BeginAutoFlow()
        {
            AppBusy.SetAuto(AutoFlowBusyKey, true);
            AutoFlowStatus.FlowRunning = true;
        }

        // Ends the auto flow: pending follow-ups are dropped and the tab lock is released.
        private void EndAutoFlow()
        {
            _onAfterCreateComplete = null;
            _pendingAfterExecuteChain = null;
            _pendingAfterPublishUninstallExecute = null;
            _intunewinIsTerminus = false;
            _publishToIntuneIsTerminus = false;
            AutoFlowStatus.Finish();
            AppBusy.SetAuto(AutoFlowBusyKey, false);
        }

        /// <summary>The auto flow ran through its last step.</summary>
        internal void RaiseAutoFlowComplete()
        {
            // The Document step closes the flow: the documents the settings ask for, then the
            // Documents folder's logs kept or removed by CopyLogsToDocuments.
            GeneratePackageDocuments(AppendPkgEventLog);
            EnforceCopyLogsToDocuments(AppendPkgEventLog);
            AppendPkgEventLog($"[{DateTime.Now:HH:mm:ss}] Auto flow complete.");
            EndAutoFlow();
        }

        /// <summary>A step failed or was cancelled: the rest of the flow does not run.</summary>
        internal void AbortAutoFlow()
        {
            AppendPkgEventLog($"[{DateTime.Now:HH:mm:ss}] Auto flow aborted.");
            if (_busy) { _busy = false; SetBusy(false); }
            EndAutoFlow();
        }

        /// <summary>The silent source phase ended without a package to build.</summary>
        internal void NotifyAutoFlowFinishedNoChain() => EndAutoFlow();

        /// <summary>
        /// Calls <paramref name="method"/> (BeginSilentPhase / EndSilentPhase) on the Source Download
        /// page in the Download frame, with <paramref name="arg"/> when the method takes one.
        /// </summary>
        public void ForwardSilentPhaseToDownload(string method, string? arg)
        {
            try
            {
                var page = FrameDownload?.Content;
                var m = page?.GetType().GetMethod(method);
                m?.Invoke(page, m.GetParameters().Length == 0 ? null : new object?[] { arg });
            }
            catch { }
        }

        /// <summary>Appends a line to the Package tab's event log; callable from any thread.</summary>
        internal void AppendPkgEventLog(string line)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => AppendPkgEventLog(line)); return; }
            if (PkgEventLog == null) return;
            PkgEventLog.AppendText(line + Environment.NewLine);
            PkgEventLogScroller?.ScrollToEnd();
        }

        /// <summary>Keeps the .intunewin the IntuneWin step created, for Publish and the document.</summary>
        internal void CaptureIntunewinPath(string intunewinPath)
        {
            _lastCreatedIntunewinPath = intunewinPath ?? "";
            _docIntunewinPath = _lastCreatedIntunewinPath;
            // Nothing follows the .intunewin: the flow ends with it.
            if (_intunewinIsTerminus)
            {
                _intunewinIsTerminus = false;
                RaiseAutoFlowComplete();
            }
        }

        /// <summary>Hands out the follow-up queued after the Execute step once, then clears it.</summary>
        internal Action? ConsumePendingAfterExecuteChain()
        {
            var chain = _pendingAfterExecuteChain;
            _pendingAfterExecuteChain = null;
            return chain;
        }

        /// <summary>Navigates to the Execute tab from outside the page (e.g. the Package tab) and configures it.</summary>
        public void NavigateToExecuteTab(string scriptPath, string installPackage = "No", string uninstallPackage = "No",
                                         Action? onAfterExecute = null, Action? onAfterInstall = null)
        {
            // The work runs synchronously on the UI thread, so the tab is configured before this
            // method returns.
            if (Dispatcher.CheckAccess())
                NavigateToExecuteTabOnUi();
            else
                Dispatcher.Invoke(NavigateToExecuteTabOnUi);

            void NavigateToExecuteTabOnUi()
            {
                // Opening the Execute tab loads its step page.
                ActivateTopTab("Execute");
                var exec = _autoExecPage!;
                exec.CodicilSourceName.Text = scriptPath;
                // The template name is built from the argument, e.g. "CodicilInstallPackageYes".
                // An unknown value finds no RadioButton and leaves the current choice unchanged.
                var radioPkg = exec.FindTemplate($"CodicilInstallPackage{installPackage}") as RadioButton;
                if (radioPkg != null) radioPkg.IsChecked = true;
                var radioUnpkg = exec.FindTemplate($"CodicilUninstallPackage{uninstallPackage}") as RadioButton;
                if (radioUnpkg != null) radioUnpkg.IsChecked = true;
                // These replace any callbacks set by an earlier call, including with null.
                _codicilOnAfterExecuteCallback = onAfterExecute;
                _codicilOnAfterInstallCallback = onAfterInstall;
                exec.Run(_codicilOnAfterExecuteCallback, _codicilOnAfterInstallCallback);
            }
        }
    }
}
