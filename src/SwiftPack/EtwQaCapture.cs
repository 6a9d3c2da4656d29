/*
 * Records what an installer adds to the machine by comparing the system before and after it runs.
 * StartCapture takes baselines of machine environment variables, service names, uninstall subkey
 * names and keyword-matching registry values. It then starts FileSystemWatchers on the install
 * roots and a background task that polls the uninstall keys every 500 ms. StopCapture tears down
 * the watchers, rescans the folders they reported and diffs the registry against the baselines. It
 * then writes everything, plus the items that match the ValidateSource.json exclusion patterns, to
 * an .svr JSON file. The concurrent collections are shared by watcher callbacks, the polling task
 * and the stop path, so StartCapture must come before the install and StopCapture after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SwiftPack
{
    /// <summary>
    /// Diff-based QA capture.
    /// Reliable on elevated machines — no ETW kernel provider required.
    ///
    /// Capture sequence:
    ///   1. Snapshot registry BEFORE install  (service names, env var keys/values, uninstall keys)
    ///   2. Start FileSystemWatchers on install directories
    ///   3. Run the install
    ///   4. Snapshot registry AFTER install
    ///   5. Diff registry to get new services + new env vars
    ///   6. Collect all file/folder paths from watchers
    ///   7. Write JSON snapshot to _QAsnap\
    /// </summary>
    public class EtwQaCapture : IDisposable
    {
        /// <summary>
        /// _exeName feeds the output and log names, the keyword registry scans and the snapshot's
        /// FileName and FilePath. _exeFullPath, set separately, drives the extension checks and the
        /// Section 3b keyword in DiffAndCollectRegistry.
        /// </summary>
        private readonly string _exeName;
        private readonly string _exeArgs;
        private readonly string _outputPath;
        private readonly string _diagPath;
        private readonly Action<string> _log;
        private CancellationTokenSource? _cts;
        private Task? _captureTask;
        /// <summary>
        /// Stays empty until SetSourcePath runs. When it is empty, GetExtension returns an empty
        /// string, so the MSI retry, the Section 3b fallback (a keyword of length 0 is below 3) and
        /// the Section 4 installer check all skip their work.
        /// </summary>
        private string _exeFullPath = "";
        private string _msiProductCode = "";   // populated in SetSourcePath / DiffAndCollectRegistry; used to target correct uninstall entry

        /// <summary>
        /// Adds extra file paths that are included in the post-install scan
        /// (and whose parent folders are recorded) when capture stops.
        /// </summary>
        public void AddExplicitScanFiles(IEnumerable<string>? files)
        {
            // A null sequence is ignored and blank entries are dropped. A trailing backslash is
            // trimmed, so "C:\App\a.dll\" and "c:\app\a.dll" become one case-insensitive key. Only
            // ScanInstallDirectories reads the set, during StopCapture, so files added after that
            // call never reach the snapshot.
            if (files == null) return;
            foreach (var f in files)
                if (!string.IsNullOrWhiteSpace(f))
                    _explicitScanFiles.TryAdd(f.TrimEnd('\\'), 0);
        }

        /// <summary>
        /// Both paths are fixed in the constructor from the same base name, so callers can show
        /// them before capture starts.
        /// </summary>
        public string OutputPath => _outputPath;
        public string DiagPath => _diagPath;  // diagnostic log file in TEMP

        public void SetSourcePath(string fullPath)
        {
            // Stores the source path that DiffAndCollectRegistry uses. For an existing .msi or
            // .msp it also reads the ProductCode at once, and every later poll of the uninstall
            // keys uses that code to match the product's entry even when the entry already
            // existed.
            _exeFullPath = fullPath;
            // Read MSI ProductCode early — needed for targeted uninstall registry snapshot.
            var ext = System.IO.Path.GetExtension(fullPath).ToLowerInvariant();
            if ((ext == ".msi" || ext == ".msp") && File.Exists(fullPath))
            {
                try
                {
                    // Uses the Windows Installer automation object through COM late binding.
                    // OpenDatabase with mode 0 opens the package read-only, the view selects the
                    // ProductCode row of the Property table, and StringData[1] is the first and
                    // only column of that record.
                    var msiType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                    if (msiType != null)
                    {
                        dynamic msi  = Activator.CreateInstance(msiType)!;
                        dynamic db   = msi.OpenDatabase(fullPath, 0);
                        dynamic view = db.OpenView("SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'");
                        view.Execute();
                        dynamic rec  = view.Fetch();
                        // Fetch returns null when the package has no ProductCode row, which leaves
                        // the code empty.
                        _msiProductCode = rec == null ? "" : (rec.StringData[1] as string ?? "");
                        File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] MSI ProductCode read: {_msiProductCode}\n");
                    }
                }
                catch (Exception ex)
                {
                    // A failure leaves _msiProductCode empty. DiffAndCollectRegistry repeats the
                    // same read at stop time if the code is still empty then.
                    File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] MSI ProductCode read FAILED: {ex.Message}\n");
                }
            }
        }

        // ---------------------------------------------------------------
        // Discovered items — concurrent collections, live during capture
        // ---------------------------------------------------------------
        private readonly ConcurrentDictionary<string, byte> _files = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _folders = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only by Created events for directories. These are the roots that
        /// ScanInstallDirectories scans recursively, whereas _folders also receives directories
        /// that merely changed.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _createdFolders = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _explicitScanFiles = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _shortcuts = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _certs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by "&lt;full key path&gt;|&lt;value name&gt;". Writes use the indexer, so a later
        /// capture of the same value replaces the earlier entry with current data.
        /// </summary>
        private readonly ConcurrentDictionary<string, QaRegEntry> _registry = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, QaEnvVar> _envVars = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, QaService> _services = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<FileSystemWatcher> _watchers = new();

        // Registry state captured before the install
        private Dictionary<string, string> _regEnvBefore = new();
        /// <summary>
        /// The service and uninstall baselines map each name to itself; the diffs consult only
        /// whether a name is present.
        /// </summary>
        private Dictionary<string, string> _regSvcBefore = new();
        private Dictionary<string, string> _regUninstallBefore = new();
        /// <summary>
        /// Baseline of keyword-matching values, keyed like _registry. Each entry holds the compared
        /// form of the value's data, which is hex text for binary values.
        /// </summary>
        private Dictionary<string, string> _regKeywordBefore = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True only while SnapshotKeywordRegistry runs. It switches ScanRegistryForKeyword from
        /// recording baseline values to collecting new or changed ones.
        /// </summary>
        private bool _snapKeywordOnly;

        /// <summary>
        /// Each access copies the current keys or values into a new list, so callers can read
        /// progress while the watchers and the polling task keep adding.
        /// </summary>
        public IReadOnlyList<string> LiveFiles => _files.Keys.ToList();
        public IReadOnlyList<string> LiveFolders => _folders.Keys.ToList();
        public IReadOnlyList<string> LiveShortcuts => _shortcuts.Keys.ToList();
        public IReadOnlyList<QaRegEntry> LiveRegistry => _registry.Values.ToList();
        public IReadOnlyList<QaService> LiveServices => _services.Values.ToList();
        public IReadOnlyList<string> LiveCerts => _certs.Keys.ToList();

        /// <summary>
        /// Works out the output and log paths and creates both folders straight away. Nothing is
        /// watched until StartCapture runs.
        /// </summary>
        public EtwQaCapture(string exeName, string exeArgs, Action<string> log)
        {
            _exeName = exeName;
            _exeArgs = exeArgs;

            var outputDir = ResolveQAsnapDir();
            var outputBase = BuildInitialBaseName(exeName);
            _outputPath = System.IO.Path.Combine(outputDir, outputBase + ".svr");

            // Log path = "ValidateSource_" + SVR base name + .log, in TEMP.
            var tempDir = System.IO.Path.GetTempPath().TrimEnd(System.IO.Path.DirectorySeparatorChar);
            // With a base name of Foo_Bar_1.0, the snapshot goes to <QAsnap dir>\Foo_Bar_1.0.svr
            // and the log to %TEMP%\ValidateSource_Foo_Bar_1.0.log.
            _diagPath = System.IO.Path.Combine(tempDir, "ValidateSource_" + outputBase + ".log");
            _log = log;
            Directory.CreateDirectory(outputDir);
            Directory.CreateDirectory(tempDir);
        }

        /// <summary>
        /// Builds a reasonable base name before the Start Install button is hit.
        ///
        /// When the file has known metadata (CompanyName, ProductName, ProductVersion),
        /// uses: Company_ProductName_Version, underscore-joined, spaces removed.
        /// Falls back to the file name without extension when metadata is absent.
        /// </summary>
        private static string BuildInitialBaseName(string exeName)
        {
            // Replaces characters that are invalid in file names with underscores, removes spaces,
            // then trims whitespace and underscores from the ends. For example, " My App: Pro "
            // becomes "MyApp_Pro".
            string Sanitise(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return "";
                foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
                s = s.Replace(" ", "");
                return s.Trim().Trim('_');
            }

            string? company = null, product = null, version = null;
            try
            {
                // exeName may be a bare file name, which File.Exists resolves against the current
                // directory. If the file is not found, all three values stay null and the
                // file-name fallback is used. Errors while reading version info are swallowed and
                // lead to the same fallback.
                if (File.Exists(exeName))
                {
                    var vi = FileVersionInfo.GetVersionInfo(exeName);
                    company = vi.CompanyName?.Trim();
                    product = vi.ProductName?.Trim();
                    version = vi.ProductVersion?.Trim();
                    // A blank ProductName falls back to FileDescription, and a blank
                    // ProductVersion falls back to FileVersion.
                    if (string.IsNullOrWhiteSpace(product))
                        product = vi.FileDescription?.Trim();
                    if (string.IsNullOrWhiteSpace(version))
                        version = vi.FileVersion?.Trim();
                }
            }
            catch { }

            // Empty parts are dropped before joining, so company "Foo Ltd", no product name and
            // version "2.0" give "FooLtd_2.0".
            var parts = new[] { Sanitise(company ?? ""), Sanitise(product ?? ""), Sanitise(version ?? "") }
                        .Where(p => !string.IsNullOrEmpty(p))
                        .ToArray();

            // Reached when no metadata survives sanitising; "setup v2.exe" gives "setupv2".
            if (parts.Length == 0)
                return Sanitise(Path.GetFileNameWithoutExtension(exeName));

            return string.Join("_", parts);
        }

        // ---------------------------------------------------------------
        // Capture lifecycle
        // ---------------------------------------------------------------
        public void StartCapture()
        {
            // Must run before the installer starts, because the baselines taken here are what
            // every later diff is measured against.
            _log("[QA Capture] Starting capture for: " + _exeName);
            _log("[QA Capture] Output: " + _outputPath);
            File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] StartCapture: {_exeName}\n");

            // Snapshot registry BEFORE install
            _regEnvBefore = SnapshotEnvVarRegistry();
            _regSvcBefore = SnapshotServiceRegistry();
            _regUninstallBefore = SnapshotUninstallRegistry();
            SnapshotKeywordRegistry();

            // Each call creates a new token source; StopCapture and Dispose cancel it.
            _cts = new CancellationTokenSource();
            StartFileWatchers();

            // Polling runs on a thread-pool task and writes into _registry at the same time as the
            // watcher callbacks.
            _captureTask = Task.Run(() => PollRegistryLoop(_cts.Token));

            _log("[QA Capture] Watching: files, folders, shortcuts, registry, env vars, services...");
        }

        /// <summary>
        /// Ends capture and writes the snapshot file before returning. An exception from the final
        /// file write in WriteSnapshot is not caught here and reaches the caller.
        /// </summary>
        public void StopCapture()
        {
            try { File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] StopCapture called\n"); } catch { }
            // The watchers are disabled and disposed before the rescan, so no file event adds
            // entries while ScanInstallDirectories and WriteSnapshot enumerate the collections.
            _cts?.Cancel();
            foreach (var w in _watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
            _watchers.Clear();
            // The poll loop notices cancellation after at most one 500 ms sleep and one collection
            // pass. The 3-second wait caps how long the stop can block, and any exception from the
            // wait is ignored.
            try { _captureTask?.Wait(3000); } catch { }
            // The order matters: the scan adds files and folders, the diff adds env vars, services
            // and registry values, and only then does WriteSnapshot read every collection.
            ScanInstallDirectories();
            DiffAndCollectRegistry();
            WriteSnapshot();

            _log("[QA Capture] Capture complete. Snapshot saved: " + _outputPath);
        }

        /// <summary>
        /// After install completes, enumerate every file in every directory where an
        /// install-time FileRecord was created.
        /// Two passes:
        ///  1. Flat scan of loose files in _files-derived dirs (catches apps that drop
        ///     exe/dll/lnk files directly into Program Files without creating subdirs).
        ///  2. Deep scan of explicitly captured folders (catches standard MSI folder tree installs).
        /// Then adds any explicitly requested scan files. Noise paths are skipped.
        /// </summary>
        private void ScanInstallDirectories()
        {
            try
            {
                // Pass 1: flat scan of directories that had install-time FileRecords.
                // Catches loose files dropped into Program Files root, desktop, AppData, etc.
                var looseDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Pass 1 takes the parent folder of every file recorded so far, including files
                // that only raised Changed events. A log file modified in C:\ProgramData\X
                // therefore brings that folder's top-level files into the result.
                foreach (var filePath in _files.Keys)
                {
                    var dir = System.IO.Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        looseDirs.Add(dir);
                }
                File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] ScanInstallDirectories: {looseDirs.Count} targeted dirs\n");
                foreach (var dir in looseDirs)
                {
                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(dir))
                        {
                            // Each candidate is checked again with File.Exists and the noise
                            // filter. These scans do not flag certificates; only RecordEntry does.
                            if (File.Exists(file) && !IsNoisePath(file))
                            {
                                _files.TryAdd(file, 0);
                                if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                                    _shortcuts.TryAdd(file, 0);
                            }
                        }
                    }
                    catch { }
                }

                // Pass 2: deep recursive scan of folders reported by CreatedFolder events.
                var scanTargets = _createdFolders.Keys.ToList();
                // RecordEntry has already put the created folders into _folders, so this pass adds
                // their files and every nested subfolder. The loop runs over a copy, so later
                // additions to _createdFolders do not affect it.
                foreach (var folder in scanTargets)
                {
                    if (!Directory.Exists(folder) || IsNoisePath(folder)) continue;
                    try
                    {
                        // An exception anywhere in this recursive enumeration lands in the catch
                        // and ends the scan of this folder; the loop then moves on to the next
                        // created folder.
                        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                        {
                            if (File.Exists(file) && !IsNoisePath(file))
                            {
                                _files.TryAdd(file, 0);
                                if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                                    _shortcuts.TryAdd(file, 0);
                            }
                        }
                        foreach (var subDir in Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories))
                        {
                            if (!IsNoisePath(subDir))
                                _folders.TryAdd(subDir, 0);
                        }
                    }
                    catch { }
                }

                // An explicit file is added only if it still exists and is not noise. Its parent
                // folder is recorded even if no watcher saw it.
                foreach (var extraFile in _explicitScanFiles.Keys)
                {
                    try
                    {
                        if (!File.Exists(extraFile) || IsNoisePath(extraFile)) continue;
                        _files.TryAdd(extraFile, 0);
                        if (extraFile.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                            _shortcuts.TryAdd(extraFile, 0);
                        var extraDir = System.IO.Path.GetDirectoryName(extraFile);
                        if (!string.IsNullOrEmpty(extraDir) && Directory.Exists(extraDir) && !IsNoisePath(extraDir))
                            _folders.TryAdd(extraDir, 0);
                    }
                    catch { }
                }

                // The logged count covers files from watcher events and from all three passes.
                File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] ScanInstallDirectories complete. Files: {_files.Count}\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] ScanInstallDirectories FAILED: {ex.Message}\n");
            }
        }

        // ---------------------------------------------------------------
        // File watchers
        // ---------------------------------------------------------------
        // Directories to watch — the install roots across all users
        private static readonly string[] _watchPaths =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),       // per-user AppData\Roaming
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),  // per-user AppData\Local
        };

        // Path fragments that are noise — IPC queues, crash dumps, temp files, WER, etc.
        private static readonly string[] _noisePaths =
        {
            @"\Microsoft\Windows\WER\",
            @"\Microsoft\Windows\Caches\",
            @"\CryptnetUrlCache\",
            @"\Windows\SoftwareDistribution\",
            @"\Windows\Prefetch\",
            @"\Temp\",
            @"\AppData\Local\Temp\",
            @"\AppData\Roaming\Microsoft\Windows\Recent\",
            @"\ConnectedDevicesPlatform\",
            @"\INetCache\IE\",
            @"\AppData\Local\Packages\",
            @"\AppData\Local\Microsoft\Windows\Notifications\",
            @"\AppData\Local\Microsoft\Windows\WebCache\",
            @"\AppData\Local\Microsoft\Windows\Explorer\",
            @"\AppData\Local\Microsoft\Windows\INetCache\",
            @"\AppData\Local\D3DSCache\",
            @"\AppData\Local\Microsoft\CLR_v",
            @"\AppData\Local\ConnectedDevicesPlatform\",
        };

        /// <summary>
        /// Creates one recursive watcher for each install root in _watchPaths. That array is
        /// static, so its values are read once per process, and the per-user roots belong to the
        /// account running this process. Empty or missing roots are skipped, Distinct stops a
        /// folder being watched twice, and a root whose watcher cannot be created is skipped
        /// without a log entry.
        /// </summary>
        private void StartFileWatchers()
        {
            foreach (var path in _watchPaths.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p)).Distinct())
            {
                try
                {
                    // LastWrite in the filter raises Changed events for modified files, and
                    // FileName and DirectoryName raise Created for new entries.
                    var w = new FileSystemWatcher(path)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                                   NotifyFilters.LastWrite,
                        EnableRaisingEvents = true,
                        InternalBufferSize = 65536  // 64KB — reduces missed events during busy installs
                    };

                    // Only Created and Changed are handled, so a rename or a deletion produces no
                    // record.
                    w.Created += OnEntryCreated;
                    w.Changed += OnEntryChanged;
                    _watchers.Add(w);
                }
                catch { }
            }
        }

        /// <summary>
        /// Both handlers run on watcher threads and pass the path to RecordEntry; the flag tells
        /// new folders apart from folders that only changed.
        /// </summary>
        private void OnEntryCreated(object sender, FileSystemEventArgs e) => RecordEntry(e.FullPath, created: true);
        private void OnEntryChanged(object sender, FileSystemEventArgs e) => RecordEntry(e.FullPath, created: false);

        /// <summary>
        /// Sorts a path by what exists on disk when the event is handled, not by the event type.
        /// Errors are swallowed so a failing event never escapes the watcher callback.
        /// </summary>
        private void RecordEntry(string fullPath, bool created)
        {
            try
            {
                if (IsNoisePath(fullPath)) return;

                // Directories are checked first. A Changed event on a folder adds it to _folders
                // but not to _createdFolders, so that folder is not deep-scanned later.
                if (Directory.Exists(fullPath))
                {
                    _folders.TryAdd(fullPath, 0);
                    if (created) _createdFolders.TryAdd(fullPath, 0);
                    return;
                }

                // An entry deleted before the handler runs, such as a short-lived temp file, is
                // neither a file nor a directory at this point and is dropped.
                if (!File.Exists(fullPath)) return;

                _files.TryAdd(fullPath, 0);

                // Flag shortcuts
                if (fullPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    _shortcuts.TryAdd(fullPath, 0);

                // Flag certificates
                if (fullPath.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) ||
                    fullPath.EndsWith(".crt", StringComparison.OrdinalIgnoreCase) ||
                    fullPath.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) ||
                    fullPath.EndsWith(".p12", StringComparison.OrdinalIgnoreCase))
                    _certs.TryAdd(fullPath, 0);
            }
            catch { }
        }

        /// <summary>
        /// Tests the path against _noisePaths as a case-insensitive substring. The fragments
        /// include their separators, so "\Temp\" matches a folder named Temp at any depth but not
        /// "Templates". The CLR_v fragment has no trailing separator, so it matches any folder name
        /// that starts with it.
        /// </summary>
        private static bool IsNoisePath(string path)
        {
            foreach (var noise in _noisePaths)
                if (path.IndexOf(noise, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        // ---------------------------------------------------------------
        // Registry diff polling
        // Polls registry every 500ms during capture to catch new uninstall entries.
        // ---------------------------------------------------------------
        private static string RegDataToString(object? val) =>
            val switch {
                string s          => s,
                string[] multi    => string.Join("; ", multi),
                null              => "",
                _                 => val.ToString() ?? ""
            };

        /// <summary>
        /// Keeps reading the uninstall keys during the install, because an entry can be added and
        /// removed again before StopCapture runs. Entries already copied into _registry stay there.
        /// </summary>
        private void PollRegistryLoop(CancellationToken ct)
        {
            // Collect uninstall keys while the install runs (MSI may self-cleanup before we stop)
            // and continue polling until stop.
            while (!ct.IsCancellationRequested)
            {
                // The first collection happens 500 ms after start. An exception from the sleep
                // ends the loop.
                try { Thread.Sleep(500); }
                catch { break; }

                // Checked again after the sleep, so a cancel that arrives during the sleep skips
                // one more registry pass.
                if (ct.IsCancellationRequested) break;

                CollectNewRegistryEntries();
            }
        }

        /// <summary>
        /// Copies every value of qualifying uninstall subkeys into _registry. A subkey qualifies
        /// when its name was absent from the before-snapshot or equals the MSI ProductCode, and it
        /// has a non-empty string DisplayName. Any exception abandons the rest of this pass
        /// silently, and the next poll tries again.
        /// </summary>
        private void CollectNewRegistryEntries()
        {
            try
            {
                // Normalised MSI ProductCode for targeted match (strips braces, uppercases)
                var pcClean = _msiProductCode.Trim('{', '}').ToUpperInvariant();

                // 1+2. Capture uninstall keys — targeted: new vs before-snapshot OR matching ProductCode.
                // ALWAYS captures any key matching pcClean regardless of before-snapshot (covers
                // crash-recovery states where cleanup ran before our snap-before was taken).
                foreach (var (uRoot, uKeyPath) in new[] {
                    (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall") })
                {
                    // HKCU is read here but not in the stop-time Section 3 re-check, so per-user
                    // uninstall entries come only from this loop.
                    using var uKey = uRoot.OpenSubKey(uKeyPath);
                    if (uKey == null) continue;
                    foreach (var sub in uKey.GetSubKeyNames())
                    {
                        // The before-snapshot holds bare subkey names from all three roots, so a
                        // name that existed under any root counts as existing under every root.
                        bool isNew     = !_regUninstallBefore.ContainsKey(sub);
                        // Braces are stripped and letter case folded on both sides. A product code
                        // of {ab12-cd} becomes AB12-CD and matches a subkey named {AB12-CD} or
                        // AB12-CD.
                        bool matchesPC = !string.IsNullOrEmpty(pcClean)
                                         && sub.Trim('{', '}').ToUpperInvariant() == pcClean;
                        if (!isNew && !matchesPC) continue;
                        using var sk = uKey.OpenSubKey(sub);
                        if (sk == null) continue;
                        // Subkeys without a string DisplayName are skipped, including ones whose
                        // DisplayName is written later in the install; a later poll picks those
                        // up.
                        if (string.IsNullOrEmpty(sk.GetValue("DisplayName") as string)) continue;

                        // Capture ALL values under this uninstall key, including empty strings —
                        // QuietUninstallString='' is meaningful.
                        var prefix = uRoot == Registry.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                        // For example:
                        // HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\MyApp.
                        var keyPath = $"{prefix}\\{uKeyPath}\\{sub}";  // full HKLM\SOFTWARE\... form
                        foreach (var valName in sk.GetValueNames())
                        {
                            var val = sk.GetValue(valName);
                            if (val == null) continue;
                            // Kinds not listed here, including String, map to REG_SZ.
                            var kind = sk.GetValueKind(valName) switch
                            {
                                RegistryValueKind.DWord       => "REG_DWORD",
                                RegistryValueKind.QWord       => "REG_QWORD",
                                RegistryValueKind.Binary      => "REG_BINARY",
                                RegistryValueKind.MultiString => "REG_MULTI_SZ",
                                RegistryValueKind.ExpandString=> "REG_EXPAND_SZ",
                                _                             => "REG_SZ"
                            };
                            // RegDataToString keeps strings unchanged and joins multi-strings with
                            // "; ", so a and b become "a; b". DWORD and QWORD values come out as
                            // decimal text and null as empty. The unnamed default value is stored
                            // as "(Default)".
                            _registry[keyPath + "|" + valName] = new QaRegEntry
                            {
                                Key  = keyPath,
                                Value = string.IsNullOrEmpty(valName) ? "(Default)" : valName,
                                Data  = RegDataToString(val),
                                Type  = kind
                            };
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads machine-level environment variables only, so per-user variables are not compared.
        /// GetValue without options returns REG_EXPAND_SZ data already expanded, so before and
        /// after are compared in expanded form.
        /// </summary>
        private Dictionary<string, string> SnapshotEnvVarRegistry()
        {
            var snap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
                if (key != null)
                    foreach (var name in key.GetValueNames())
                        snap[name] = key.GetValue(name)?.ToString() ?? "";
            }
            catch { }
            return snap;
        }

        /// <summary>
        /// Builds the keyword baseline by running ScanRegistryForKeyword in snapshot mode over
        /// HKLM\SOFTWARE and HKCU\SOFTWARE. The finally block clears the mode flag even if a scan
        /// throws, so Section 4 later scans in diff mode.
        /// </summary>
        private void SnapshotKeywordRegistry()
        {
            _regKeywordBefore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The keyword is the first space-separated word of the file name, minus trailing
                // digits, dots, underscores and hyphens. "Foobar-2.1 setup.exe" gives "Foobar".
                // Section 4 derives its keyword the same way, so the baseline keys line up.
                var kw = System.IO.Path.GetFileNameWithoutExtension(_exeName).Split(' ')[0];
                kw = Regex.Replace(kw, @"[\d._-]+$", "").Trim();
                // A keyword shorter than 4 characters gets no baseline, and Section 4 skips it
                // too.
                if (kw.Length >= 4)
                {
                    _snapKeywordOnly = true;
                    ScanRegistryForKeyword(Registry.LocalMachine, @"SOFTWARE", @"HKEY_LOCAL_MACHINE\SOFTWARE", kw, 0);
                    ScanRegistryForKeyword(Registry.CurrentUser, @"SOFTWARE", @"HKEY_CURRENT_USER\SOFTWARE", kw, 0);
                }
            }
            catch { }
            finally { _snapKeywordOnly = false; }
        }

        /// <summary>
        /// Records the name of every subkey under Services. A service counts as new only if its
        /// name is absent here.
        /// </summary>
        private Dictionary<string, string> SnapshotServiceRegistry()
        {
            var snap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services");
                if (key != null)
                    foreach (var name in key.GetSubKeyNames())
                        snap[name] = name;
            }
            catch { }
            return snap;
        }
        // ---------------------------------------------------------------
        // Diff registry before/after and add new entries to our sets
        // ---------------------------------------------------------------
        private void DiffAndCollectRegistry()
        {
            // Retry MSI ProductCode read if SetSourcePath was called too early (file may
            // not have existed / been fully written when SetSourcePath ran at startup).
            if (string.IsNullOrEmpty(_msiProductCode))
            {
                // Repeats the COM read from SetSourcePath, only when the code is still empty and
                // the source is an existing .msi or .msp.
                var ext = System.IO.Path.GetExtension(_exeFullPath).ToLowerInvariant();
                if ((ext == ".msi" || ext == ".msp") && File.Exists(_exeFullPath))
                {
                    try
                    {
                        var msiType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                        if (msiType != null)
                        {
                            dynamic msi  = Activator.CreateInstance(msiType)!;
                            dynamic db   = msi.OpenDatabase(_exeFullPath, 0);
                            dynamic view = db.OpenView("SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'");
                            view.Execute();
                            dynamic rec  = view.Fetch();
                            _msiProductCode = rec == null ? "" : (rec.StringData[1] as string ?? "");
                            File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] MSI ProductCode retry succeeded: {_msiProductCode}\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] MSI ProductCode retry FAILED: {ex.Message}\n");
                    }
                }
            }

            // Env vars
            try
            {
                // Reports variables that were added or changed, not removed ones. Values compare
                // case-insensitively, so Path going from C:\A to C:\A;C:\B is recorded with its
                // whole new value, while a change only in letter case is not.
                var afterEnv = SnapshotEnvVarRegistry();
                foreach (var kv in afterEnv)
                {
                    if (!_regEnvBefore.TryGetValue(kv.Key, out var before) ||
                        !string.Equals(before, kv.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        _envVars[kv.Key] = new QaEnvVar
                        {
                            Name = kv.Key,
                            Value = kv.Value
                        };
                    }
                }
            }
            catch { }

            // Services
            try
            {
                // Only services whose key name was absent before the install are described;
                // changes to existing services are not recorded.
                var svcAfter = SnapshotServiceRegistry();
                foreach (var svcName in svcAfter.Keys)
                {
                    if (!_regSvcBefore.ContainsKey(svcName))
                    {
                        using var key = Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Services\" + svcName);
                        if (key == null) continue;

                        // DisplayName falls back to the key name, and ImagePath falls back to
                        // empty.
                        var displayName = key.GetValue("DisplayName") as string ?? svcName;
                        var imagePath = key.GetValue("ImagePath") as string ?? "";
                        var start = key.GetValue("Start");
                        // Start is read as an int: 2, 3 and 4 map to names, other numbers such as
                        // 0 or 1 stay as digits, and a missing or non-DWORD value gives an empty
                        // string.
                        var startStr = start is int st
                            ? st switch { 2 => "Automatic", 3 => "Manual", 4 => "Disabled", _ => st.ToString() }
                            : "";

                        _services[svcName] = new QaService
                        {
                            Name = svcName,
                            DisplayName = displayName,
                            Binary = imagePath,
                            StartType = startStr
                        };
                    }
                }
            }
            catch { }

            // Uninstall registry — Section 3 re-verify: catch any HKLM entries not caught in the 500ms loop
            try
            {
                // Use ProductCode already read at SetSourcePath time (file may be deleted by now)
                var pcClean = _msiProductCode.Trim('{', '}').ToUpperInvariant();
                // The buffered log is written only when the whole section succeeds; if it throws,
                // only the error line is logged.
                var section3Log = new System.Text.StringBuilder();
                section3Log.AppendLine($"[{DateTime.Now:HH:mm:ss}] Section3: pcClean={pcClean}, beforeCount={_regUninstallBefore.Count}");
                // Re-checks the HKLM uninstall roots at stop time with the same new-or-ProductCode
                // rule as the polling loop. This catches entries created after the last poll.
                foreach (var (uRoot, uKeyPath) in new[] {
                    (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall") })
                {
                    using var uKey = uRoot.OpenSubKey(uKeyPath);
                    if (uKey == null) continue;
                    foreach (var sub in uKey.GetSubKeyNames())
                    {
                        bool isNew = !_regUninstallBefore.ContainsKey(sub);
                        bool matchesPC = !string.IsNullOrEmpty(pcClean)
                                          && sub.Trim('{','}').ToUpperInvariant() == pcClean;
                        // Logged even for a pre-existing key, which is still captured because it
                        // matches the product code.
                        if (matchesPC) section3Log.AppendLine($"  MSI match found: sub={sub} isNew={isNew}");

                        if (!isNew && !matchesPC) continue;
                        using var sk = uKey.OpenSubKey(sub);
                        if (sk == null) continue;
                        var displayName = sk.GetValue("DisplayName") as string ?? "";
                        if (string.IsNullOrEmpty(displayName)) continue;
                        section3Log.AppendLine($"  Capturing uninstall entry: {displayName} [{sub}]");
                        var prefix = uRoot == Registry.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                        var keyPath = $"{prefix}\\{uKeyPath}\\{sub}";
                        foreach (var valName in sk.GetValueNames())
                        {
                            var val = sk.GetValue(valName);
                            if (val == null) continue;
                            var kind = sk.GetValueKind(valName) switch
                            {
                                RegistryValueKind.DWord => "REG_DWORD",
                                RegistryValueKind.QWord => "REG_QWORD",
                                RegistryValueKind.Binary => "REG_BINARY",
                                RegistryValueKind.MultiString => "REG_MULTI_SZ",
                                RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                                _ => "REG_SZ"
                            };
                            // Store ALL values including empty strings — meaningful for QuietUninstallString suppression
                            _registry[keyPath + "|" + valName] = new QaRegEntry
                            {
                                Key = keyPath,
                                Value = string.IsNullOrEmpty(valName) ? "(Default)" : valName,
                                Data = RegDataToString(val),
                                Type = kind
                            };
                        }
                    }
                }
                File.AppendAllText(_diagPath, section3Log.ToString());
            }
            catch (Exception ex)
            {
                File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] Section3 ERROR: {ex.Message}\n");
            }

            // Section 3b: fallback uninstall scan by a keyword derived from the source file name.
            // Targeted scan with guards to prevent capturing unrelated registry entries.
            try
            {
                // Section 3b keyword example: "MyTool_Setup_2.0.exe" lower-cases to
                // "mytool_setup_2.0". The first regex strips "_2.0" and the second strips
                // "_setup", leaving "mytool".
                var rawBase = System.IO.Path.GetFileNameWithoutExtension(_exeFullPath).ToLowerInvariant();
                // Strip trailing version digits and separators
                var exeKeyword = Regex.Replace(rawBase, @"[\s._\-]*[\d][\d._\-]*$", "").Trim();
                // Strip a single trailing setup/install/architecture word
                exeKeyword = Regex.Replace(exeKeyword, @"[\s_]*(setup|install|installer|x64|x86)[\s_]*$", "", RegexOptions.IgnoreCase).Trim();
                // A keyword under 3 characters skips the fallback, including the empty keyword
                // produced when no source path was set.
                if (exeKeyword.Length >= 3)
                {
                    File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] Section3b: MSI fallback scan, keyword='{exeKeyword}'\n");
                    foreach (var (uRoot, uKeyPath) in new[] {
                        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                        (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall") })
                    {
                        using var uKey = uRoot.OpenSubKey(uKeyPath);
                        if (uKey == null) continue;
                        foreach (var sub in uKey.GetSubKeyNames())
                        {
                            // Unlike Section 3, this fallback never takes a pre-existing subkey,
                            // even if its DisplayName contains the keyword.
                            if (_regUninstallBefore.ContainsKey(sub)) continue;
                            using var sk = uKey.OpenSubKey(sub);
                            if (sk == null) continue;
                            var dn = sk.GetValue("DisplayName") as string ?? "";
                            // DisplayName must contain the keyword as a case-insensitive
                            // substring; "mytool" matches "MyTool Pro 2.0".
                            if (dn.IndexOf(exeKeyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            var fullKey = $"{uRoot}\\{uKeyPath}\\{sub}";
                            // Skips a key that Section 3 or the polling loop has already captured.
                            // RegistryKey.ToString() returns the hive name, such as
                            // "HKEY_LOCAL_MACHINE", so fullKey uses the same "HIVE\path\sub"
                            // form as those entries and the prefix test can match them.
                            if (_registry.Keys.Any(k => k.StartsWith(fullKey, StringComparison.OrdinalIgnoreCase))) continue;
                            File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] Section3b: Capturing fallback entry '{dn}' [{sub}]\n");
                            foreach (var valName in sk.GetValueNames())
                            {
                                var val = sk.GetValue(valName);
                                if (val == null) continue;
                                var kind = sk.GetValueKind(valName) switch
                                {
                                    RegistryValueKind.DWord => "REG_DWORD",
                                    RegistryValueKind.QWord => "REG_QWORD",
                                    RegistryValueKind.Binary => "REG_BINARY",
                                    RegistryValueKind.MultiString => "REG_MULTI_SZ",
                                    RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                                    _ => "REG_SZ"
                                };
                                // Stored under the same "key|value" scheme as the other uninstall
                                // captures.
                                _registry[fullKey + "|" + valName] = new QaRegEntry
                                {
                                    Key = fullKey,
                                    Value = string.IsNullOrEmpty(valName) ? "(Default)" : valName,
                                    Data = RegDataToString(val),
                                    Type = kind
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] Section3b ERROR: {ex.Message}\n");
            }

            // Section 4: Product-named and company-named registry keys created during install.
            // Skip for generic exe/msi filenames (Test.exe, Setup.exe, app.exe, installer.msi, etc.)
            // where the keyword is too broad and would capture unrelated product registry entries.
            // Also skip entirely if the filename suggests it's not a real product install.
            try
            {
                // The Section 4 keyword comes from _exeName rather than _exeFullPath and is
                // derived as in SnapshotKeywordRegistry. For example, "Setup_1.0.exe" gives
                // "Setup", which is in genericWords, so the scan is skipped.
                var baseForKeyword = System.IO.Path.GetFileNameWithoutExtension(_exeName);
                baseForKeyword = baseForKeyword.Split(' ')[0];
                baseForKeyword = Regex.Replace(baseForKeyword, @"[\d._-]+$", "").Trim();
                // Generic words that would match unrelated registry keys — skip section 4 for these
                var genericWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { "test", "setup", "install", "installer", "update", "updater", "app",
                      "main", "run", "start", "temp", "data", "tool", "tools", "win", "win32", "win64",
                      "x64", "x86", "the", "new", "out", "script", "batch", "exec", "execute",
                      "cmd", "bat", "ps1" };
                // The extension test uses _exeFullPath, so Section 4 runs only for .exe, .msi or
                // .msp sources and is skipped when SetSourcePath was never called.
                var runExt = System.IO.Path.GetExtension(_exeFullPath).ToLowerInvariant();
                bool isInstaller = runExt == ".exe" || runExt == ".msi" || runExt == ".msp";
                // Skip Section4 if keyword is generic or file extension not a known installer type
                if (baseForKeyword.Length >= 4 && !genericWords.Contains(baseForKeyword) && isInstaller)
                {
                    // _snapKeywordOnly is false here, so these calls collect values that are new
                    // or differ from the baseline taken in StartCapture.
                    ScanRegistryForKeyword(Registry.LocalMachine, @"SOFTWARE", @"HKEY_LOCAL_MACHINE\SOFTWARE", baseForKeyword, 0);
                    ScanRegistryForKeyword(Registry.CurrentUser, @"SOFTWARE", @"HKEY_CURRENT_USER\SOFTWARE", baseForKeyword, 0);
                }
                else
                {
                    File.AppendAllText(_diagPath, $"[{DateTime.Now:HH:mm:ss}] Section4 skipped: keyword='{baseForKeyword}', ext='{runExt}' (generic/short/non-installer)\n");
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks a registry hive depth-first from subPath and collects values of keys whose own
        /// name contains the keyword. displayPath carries the same path with a hive prefix, for use
        /// in stored keys. In snapshot mode the walk only records baseline data; otherwise it adds
        /// new or changed values to _registry. An error on a key, such as denied access, ends the
        /// walk of that key and of subkeys not yet visited.
        /// </summary>
        private void ScanRegistryForKeyword(Microsoft.Win32.RegistryKey hive,
            string subPath, string displayPath, string keyword, int depth)
        {
            // Depth counts levels below the start key, so keys more than five levels below
            // SOFTWARE are not visited.
            if (depth > 5) return;
            try
            {
                using var key = hive.OpenSubKey(subPath);
                if (key == null) return;

                // Only capture values from keys whose own name contains the keyword.
                bool keyMatches = (subPath.Contains('\\') ? subPath.Substring(subPath.LastIndexOf('\\') + 1) : subPath)
                    .IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
                // The keyword is matched as a substring of the last path segment, so "Foobar"
                // matches keys named Foobar, FoobarTools or MyFoobar.
                if (keyMatches)
                {
                    foreach (var valName in key.GetValueNames())
                    {
                        var val = key.GetValue(valName);
                        if (val == null) continue;
                        // Example entry key: HKEY_CURRENT_USER\SOFTWARE\Foobar\Settings|Theme.
                        var entryKey = displayPath + "|" + valName;
                        // Binary data is compared by content; RegDataToString gives only its type name.
                        var snapData = val is byte[] bytes ? Convert.ToHexString(bytes) : RegDataToString(val);
                        if (_snapKeywordOnly) { _regKeywordBefore[entryKey] = snapData; continue; }
                        // A value found in the baseline with identical data counts as pre-existing
                        // and is skipped; new values and changed data fall through.
                        if (_regKeywordBefore.TryGetValue(entryKey, out var beforeData) && beforeData == snapData) continue;
                        // A value already captured by an uninstall section keeps that entry.
                        if (!_registry.ContainsKey(entryKey))
                        {
                            var kind = key.GetValueKind(valName) switch
                            {
                                RegistryValueKind.DWord => "REG_DWORD",
                                RegistryValueKind.QWord => "REG_QWORD",
                                RegistryValueKind.Binary => "REG_BINARY",
                                RegistryValueKind.MultiString => "REG_MULTI_SZ",
                                RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                                _ => "REG_SZ"
                            };
                            _registry[entryKey] = new QaRegEntry
                            {
                                Key = displayPath,
                                Value = string.IsNullOrEmpty(valName) ? "(Default)" : valName,
                                Data = RegDataToString(val),
                                Type = kind
                            };
                        }
                    }
                }

                // Recurse into subkeys (to find our matching subkeys).
                foreach (var sub in key.GetSubKeyNames())
                {
                    // At depth 0 (SOFTWARE) every child is visited. Below that, the walk enters
                    // only matching subkeys, or every subkey of a matching key. So SOFTWARE\Vendor
                    // is visited and SOFTWARE\Vendor\Other is not, while SOFTWARE\Vendor\Foobar
                    // and everything under it are visited, down to the depth limit.
                    bool subMatches = sub.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
                    // Recurse if this key or subkey matches, or at the top level.
                    if (keyMatches || subMatches || depth < 1)
                        ScanRegistryForKeyword(hive, subPath + "\\" + sub, displayPath + "\\" + sub, keyword, depth + 1);
                }
            }
            catch { }
        }

        // -------------------------------------------------------------------
        // ValidateSource exclusion pattern loader + computed ExcludedPaths.
        // Patterns are read from ValidateSource.json at CAPTURE time. We only read
        // the patterns here, compute which captured items match, and store the
        // result as ExcludedPaths[].
        //
        // ExcludedPaths[] is the fixed snapshot of which items were blocklisted,
        // immune to future pattern changes.
        //
        // Result format: "{Type}|{PathOrKey}|{Value}"
        //   File:     "File|C:\...\foo.lnk|"
        //   Folder:   "Folder|C:\...\certificates|"
        //   Shortcut: "Shortcut|C:\...\Setup.lnk|"
        //   Registry: "Registry|HKEY_LOCAL_MACHINE\...\EasyFlag|"  (key-prefix match)
        // -------------------------------------------------------------------
        private sealed class ExclPatterns
        {
            /// <summary>
            /// Each list holds fragments from the JSON property of the same name. Most are
            /// substrings; FileExtensions are compared whole against extensions such as ".log", and
            /// RegistryKeys are key prefixes.
            /// </summary>
            public List<string> FilePaths      = new();
            public List<string> FileExtensions = new();
            public List<string> RegistryKeys   = new();
            public List<string> ShortcutNames  = new();
            public List<string> FolderPaths    = new();
        }

        /// <summary>
        /// Returns empty lists when no file is found or parsing fails, and in that case the
        /// exclusion matching reports nothing.
        /// </summary>
        private static ExclPatterns LoadExclusionPatterns()
        {
            var excl = new ExclPatterns();
            try
            {
                // ValidateSource.json — read at capture time.
                // Search order: common install, Templates\ subfolder, side-by-side with exe.
                var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                // The candidates are tried in this order: the fixed Program Files path first, then
                // the folders beside the running assembly, then the app base directory.
                var candidates = new[]
                {
                    @"C:\Program Files\Solvelix\SwiftPack Studio\Templates\ValidateSource.json",
                    Path.Combine(exeDir, "Templates", "ValidateSource.json"),
                    Path.Combine(exeDir, "ValidateSource.json"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "ValidateSource.json"),
                };
                // Only the first existing file is used. If it fails to parse, the exception goes
                // to the outer catch and later candidates are not tried.
                foreach (var c in candidates)
                {
                    if (!File.Exists(c)) continue;
                    using var doc  = JsonDocument.Parse(File.ReadAllText(c));
                    var       root = doc.RootElement;

                    // A missing property or one that is not an array is ignored, and null or blank
                    // strings inside the array are skipped.
                    void Fill(string prop, List<string> list)
                    {
                        if (root.TryGetProperty(prop, out var arr) &&
                            arr.ValueKind == JsonValueKind.Array)
                            foreach (var el in arr.EnumerateArray())
                            {
                                var v = el.GetString();
                                if (!string.IsNullOrWhiteSpace(v)) list.Add(v);
                            }
                    }

                    Fill("FilePaths",      excl.FilePaths);
                    Fill("FileExtensions", excl.FileExtensions);
                    Fill("RegistryKeys",   excl.RegistryKeys);
                    Fill("ShortcutNames",  excl.ShortcutNames);
                    Fill("FolderPaths",    excl.FolderPaths);
                    // The break ends the search after the first file, whether or not any property
                    // held values.
                    break;
                }
            }
            catch { }
            return excl;
        }

        /// <summary>
        /// Returns list of "Type|PathOrKey|Value" strings for items captured in this
        /// snapshot that match ValidateSource.json blocklist patterns.
        /// </summary>
        private static List<string> ComputeExcludedPaths(QaSnapshot snap, ExclPatterns p)
        {
            // Case-insensitive substring test in which blank patterns are skipped.
            bool MatchPath(string path, List<string> patterns)
            {
                foreach (var pat in patterns)
                {
                    if (string.IsNullOrWhiteSpace(pat)) continue;
                    if (path.IndexOf(pat, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                return false;
            }

            var result = new List<string>();

            // A file is excluded when its path contains any FilePaths or FolderPaths fragment, or
            // when its extension equals a FileExtensions entry. GetExtension keeps the dot, so
            // C:\App\run.log matches the entry ".log" but not "log".
            foreach (var f in snap.Files)
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (MatchPath(f, p.FilePaths) ||
                    MatchPath(f, p.FolderPaths) ||
                    p.FileExtensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)))
                    result.Add($"File|{f}|");
            }

            // Folders are tested against both path lists but not against extensions.
            foreach (var d in snap.Folders)
                if (MatchPath(d, p.FilePaths) || MatchPath(d, p.FolderPaths))
                    result.Add($"Folder|{d}|");

            // Shortcut names are matched as substrings of the full shortcut path.
            foreach (var s in snap.Shortcuts)
                if (MatchPath(s, p.ShortcutNames))
                    result.Add($"Shortcut|{s}|");

            // Registry entries match by key prefix, and break stops at the first matching pattern,
            // so each value is listed once. The pattern HKEY_LOCAL_MACHINE\SOFTWARE\Foo matches
            // the key HKEY_LOCAL_MACHINE\SOFTWARE\Foo\Bar and also
            // HKEY_LOCAL_MACHINE\SOFTWARE\FooBar.
            foreach (var r in snap.Registry)
                foreach (var pat in p.RegistryKeys)
                {
                    if (string.IsNullOrWhiteSpace(pat)) continue;
                    if (r.Key.StartsWith(pat, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add($"Registry|{r.Key}|{r.Value}");
                        break;
                    }
                }

            return result;
        }

        // ---------------------------------------------------------------
        // Write JSON snapshot
        // ---------------------------------------------------------------
        private void WriteSnapshot()
        {
            // Builds the snapshot from the collections. Files and folders are kept only if they
            // still exist, .lnk paths are left out of Files and appear under Shortcuts, and
            // certificate paths are written without an existence check. Each list is sorted so the
            // output order stays stable between runs.
            var snap = new QaSnapshot
            {
                FileName = _exeName,
                FilePath = _exeName,
                Arguments = _exeArgs,
                CaptureTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                Files = _files.Keys.Where(f => File.Exists(f) && !f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).Select(f => f).OrderBy(f => f).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Folders = _folders.Keys.Where(f => Directory.Exists(f)).Select(f => f).OrderBy(f => f).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Shortcuts = _shortcuts.Keys.Where(f => File.Exists(f)).Select(s => s).OrderBy(s => s).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Registry = _registry.Values.OrderBy(r => r.Key).ThenBy(r => r.Value).ToList(),
                EnvVars = _envVars.Values.OrderBy(e => e.Name).ToList(),
                Services = _services.Values.OrderBy(s => s.Name).ToList(),
                Certificates = _certs.Keys.OrderBy(c => c).ToList()
            };

            // Pre-filter ValidateSource.json patterns at capture time and store the
            // blocklist as ExcludedPaths.
            try
            {
                // Exclusions are computed from the finished lists, so ExcludedPaths can only name
                // items that were written. Any failure leaves an empty list instead of stopping
                // the write.
                var excl = LoadExclusionPatterns();
                snap.ExcludedPaths = ComputeExcludedPaths(snap, excl);
            }
            catch { snap.ExcludedPaths = new List<string>(); }

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.Never  // must emit [] not null for empty lists
            };

            var json = JsonSerializer.Serialize(snap, options);
            // Writes UTF-8 without a byte order mark and replaces any file already at the output
            // path.
            File.WriteAllText(_outputPath, json, new System.Text.UTF8Encoding(false));

            // The counts are logged only after a successful write; a failed write throws before
            // reaching this line.
            File.AppendAllText(_diagPath,
                $"[{DateTime.Now:HH:mm:ss}] Snapshot written: {_outputPath} " +
                $"(files={snap.Files.Count}, folders={snap.Folders.Count}, " +
                $"shortcuts={snap.Shortcuts.Count}, registry={snap.Registry.Count}, " +
                $"envVars={snap.EnvVars.Count}, services={snap.Services.Count}, " +
                $"excluded={snap.ExcludedPaths.Count})\n");
        }

        // ---------------------------------------------------------------
        // Uninstall registry snapshot helpers
        // ---------------------------------------------------------------
        /// <summary>
        /// Snapshot all subkey names under HKLM/HKCU Uninstall + WOW6432Node
        /// before an install — used to diff and detect new uninstall entries.
        /// </summary>
        private Dictionary<string, string> SnapshotUninstallRegistry()
        {
            // Names from all three roots go into one case-insensitive dictionary, so a name found
            // under more than one root is stored once.
            var snap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var (root, path) in new[] {
                    (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall") })
                {
                    using var k = root.OpenSubKey(path);
                    if (k == null) continue;
                    foreach (var sub in k.GetSubKeyNames())
                        snap[sub] = sub;
                }
            }
            catch { }
            return snap;
        }
        // ---------------------------------------------------------------
        // Diagnostic log path — written to TEMP during validate
        // ---------------------------------------------------------------
        /// <summary>
        /// Derives a log filename from the PS1 AppVendor, AppName and AppVersion assignments:
        ///   ValidatePackage + AppVendor + AppName + AppVersion → sanitised → e.g. ValidatePackage_Vendor_App_1.2.3.log
        /// Falls back to ValidatePackage.log if metadata is absent.
        /// </summary>
        private static string BuildDiagLogPath(string ps1Path)
        {
            // Strip any character that is not alphanumeric, dot, hyphen, or underscore
            static string Safe(string s) =>
                System.Text.RegularExpressions.Regex.Replace(s, @"[^\w\-.]", "");

            // Any failure while reading the script falls back to ValidatePackage.log in TEMP.
            try
            {
                var text = File.ReadAllText(ps1Path, System.Text.Encoding.UTF8);

                // Pull the first quoted assignment of the given variable
                string ExtractParam(string p)
                {
                    // Matches a line that starts with the name, then an equals sign and a quoted
                    // value; a line AppName = 'Bar App' yields "Bar App". Only the first such line
                    // counts, and values that contain a quote character do not match.
                    var m = System.Text.RegularExpressions.Regex.Match(text,
                        $@"(?m)^\s*{p}\s*=\s*['""]([^'""]+)['""]",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    return m.Success ? m.Groups[1].Value.Trim() : "";
                }

                var vendor  = ExtractParam("AppVendor");
                var name    = ExtractParam("AppName");
                var version = ExtractParam("AppVersion");

                // Safe keeps only letters, digits, underscore, hyphen and dot. Vendor "Foo", name
                // "Bar App" and version "1.2" give ValidatePackage_Foo_BarApp_1.2.log.
                var parts = new[] { Safe(vendor), Safe(name), Safe(version) }
                            .Where(p => !string.IsNullOrEmpty(p));

                var filename = string.Join("_", new[] { "ValidatePackage" }.Concat(parts));
                if (string.IsNullOrEmpty(filename)) filename = "ValidatePackage";

                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), filename + ".log");
            }
            catch
            {
                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ValidatePackage.log");
            }
        }

        // ---------------------------------------------------------------
        // Public utility
        // ---------------------------------------------------------------

        /// <summary>
        /// Scans the PS1 and every .ps1 file under its folder for a Start-ADTProcess .exe
        /// installer call and extracts the installer filename + its ArgumentList.
        /// </summary>
        public static (string exeName, string args)? DetectExeInstall(string ps1Path)
        {
            // The log name comes from the script's metadata when the script exists, and each
            // outcome below appends its buffered trace to that file.
            var diagLog = System.IO.File.Exists(ps1Path)
                ? BuildDiagLogPath(ps1Path)
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ValidatePackage.log");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] DetectExeInstall called: {ps1Path}");

            if (!File.Exists(ps1Path))
            {
                sb.AppendLine("  ps1 file does not exist!");
                File.AppendAllText(diagLog, sb.ToString());
                return null;
            }

            try
            {
                // Ensure C:\Temp exists for validation diagnostics
                System.IO.Directory.CreateDirectory(@"C:\Temp");

                // Search the full extracted snap folder — ADT script may not be at
                // Files\AppDeployToolkit\ depending on WiX staging layout.
                var allScripts = new System.Collections.Generic.List<string> { ps1Path };
                // The given script is searched first, then every other .ps1 under its folder and
                // subfolders, with duplicates removed case-insensitively.
                var pkgDir = System.IO.Path.GetDirectoryName(ps1Path);
                if (pkgDir != null)
                {
                    foreach (var f in System.IO.Directory.GetFiles(pkgDir, "*.ps1",
                                 System.IO.SearchOption.AllDirectories))
                    {
                        if (!allScripts.Contains(f, StringComparer.OrdinalIgnoreCase))
                            allScripts.Add(f);
                    }
                }
                sb.AppendLine($"  Searching {allScripts.Count} ps1 files...");

                // The first script that yields a valid .exe name ends the search; scripts that
                // cannot be read are skipped.
                foreach (var scriptPath in allScripts)
                {
                    string text;
                    try { text = File.ReadAllText(scriptPath, System.Text.Encoding.UTF8); }
                    catch { continue; }

                    var hasAdt = text.IndexOf("Start-ADTProcess",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                    sb.AppendLine($"  {Path.GetFileName(scriptPath)}: hasStart-ADTProcess={hasAdt}");
                    if (!hasAdt) continue;

                    // Extract FilePath
                    // Method 1: same-line backtick continuation  -FilePath "foo.exe"
                    var fpMatch = System.Text.RegularExpressions.Regex.Match(text,
                        @"Start-ADTProcess\s*`?\s*-FilePath\s+[\""']([^\""']+\.exe)[\""']",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                        System.Text.RegularExpressions.RegexOptions.Multiline);
                    // Method 2: newline separated (handles backtick continuation lines in generated PS1)
                    if (!fpMatch.Success)
                        fpMatch = System.Text.RegularExpressions.Regex.Match(text,
                            @"Start-ADTProcess[\s\S]{0,400}?-FilePath\s+[\""']([^\""']+\.exe)[\""']",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // Method 3: no quotes at all (bare Foobar2000Installer.exe)
                    if (!fpMatch.Success)
                        fpMatch = System.Text.RegularExpressions.Regex.Match(text,
                            @"Start-ADTProcess[\s\S]{0,400}?-FilePath\s+(\S+\.exe)",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    sb.AppendLine($"    regex match success={fpMatch.Success}" +
                        (fpMatch.Success ? $", group1={fpMatch.Groups[1].Value}" : ""));

                    // The three patterns are tried in turn, and the first to succeed supplies the
                    // path. Methods 2 and 3 look up to 400 characters past Start-ADTProcess for
                    // -FilePath, and each pattern returns its first match in the file.
                    if (!fpMatch.Success) continue;
                    var fp = fpMatch.Groups[1].Value.Trim(new[] { '\'', '"' });
                    // Strip a leading PowerShell variable prefix such as $(envProgramFilesX86)/
                    // or $envProgramFilesX86\ before taking the file name
                    fp = System.Text.RegularExpressions.Regex.Replace(fp, @"^\$\([^)]+\)[/\\]?", string.Empty,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    fp = System.Text.RegularExpressions.Regex.Replace(fp, @"^\$\w+[/\\]?", string.Empty,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // For example, $(envProgramFiles)\App\setup.exe becomes App\setup.exe after
                    // prefix stripping, then setup.exe after GetFileName; $dirFiles\tool.exe
                    // becomes tool.exe.
                    var exeName = System.IO.Path.GetFileName(fp);
                    sb.AppendLine($"    exeName={exeName}");
                    // The unquoted Method 3 can capture text that is not a plain file name, so the
                    // result is checked again for an .exe ending.
                    if (string.IsNullOrWhiteSpace(exeName) || !exeName.EndsWith(".exe",
                        StringComparison.OrdinalIgnoreCase)) continue;

                    // Extract ArgumentList from up to 600 characters following the Start-ADTProcess match.
                    // e.g. -ArgumentList '-s' or -ArgumentList "(-s)"
                    var startIdx = fpMatch.Index;
                    // The slice starts at the Start-ADTProcess match and stops at the end of the
                    // text, so -ArgumentList must appear within 600 characters of it. With
                    // -ArgumentList '/S', the lazy group stops at the first closing quote or
                    // parenthesis and yields /S.
                    var sliceLen = Math.Min(600, text.Length - startIdx);
                    var argMatch = System.Text.RegularExpressions.Regex.Match(text.Substring(startIdx, sliceLen),
                        @"-ArgumentList\s+[\('""](.*?)[\)'""]",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                    // A missing -ArgumentList gives empty arguments rather than a failure.
                    var silentArgs = argMatch.Success ? argMatch.Groups[1].Value.Trim() : "";
                    sb.AppendLine($"  FOUND: exeName={exeName}, args={silentArgs}");
                    File.AppendAllText(diagLog, sb.ToString());
                    return (exeName, silentArgs);
                }
                sb.AppendLine("  No EXE install found in any ps1 file.");
                File.AppendAllText(diagLog, sb.ToString());
                return null;
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as an unreadable folder during the .ps1 search, are
                // logged and reported as no install found.
                File.AppendAllText(diagLog, sb.ToString()
                    + $"  EXCEPTION: {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// Reads the snapshot output path (SVRPath / QasnapPath / QAsnapPath) from ValidateSource.json,
        /// expands system environment variables, creates the directory, and returns it.
        /// Falls back to C:\Temp\Validate Source if missing or inaccessible.
        /// </summary>
        private static string ResolveQAsnapDir()
        {
            // Reads the first ValidateSource.json found among the same candidates as
            // LoadExclusionPatterns. It takes the first non-blank value of SVRPath, QasnapPath or
            // QAsnapPath and expands %VAR% references in it. A file without those settings, no
            // file at all, or a parse error all lead to C:\Temp\Validate Source.
            string? raw = null;
            try
            {
                var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                var candidates = new[]
                {
                    @"C:\Program Files\Solvelix\SwiftPack Studio\Templates\ValidateSource.json",
                    Path.Combine(exeDir, "Templates", "ValidateSource.json"),
                    Path.Combine(exeDir, "ValidateSource.json"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "ValidateSource.json"),
                };
                foreach (var c in candidates)
                {
                    if (!File.Exists(c)) continue;
                    using var doc = JsonDocument.Parse(File.ReadAllText(c));
                    foreach (var prop in new[] { "SVRPath", "QasnapPath", "QAsnapPath" })
                    {
                        if (doc.RootElement.TryGetProperty(prop, out var v))
                        {
                            var s = v.GetString()?.Trim() ?? "";
                            if (!string.IsNullOrEmpty(s))
                            {
                                raw = Environment.ExpandEnvironmentVariables(s);
                                break;
                            }
                        }
                    }
                    // Stops after the first existing file, whether or not it configured a path.
                    if (raw != null) break;
                    raw = @"C:\Temp\Validate Source";  // file found, but setting absent
                    break;
                }
            }
            catch { }

            // Resolve to effective path
            var dir = !string.IsNullOrEmpty(raw) ? raw : @"C:\Temp\Validate Source";

            // Try to create; fall back if inaccessible (e.g. unmounted drive)
            try { Directory.CreateDirectory(dir); }
            catch
            {
                // If the configured folder cannot be created, for example on a drive that is not
                // present, the default folder is used. If that also fails, the path is still
                // returned, and the error shows up when the snapshot is written.
                dir = @"C:\Temp\Validate Source";
                try { Directory.CreateDirectory(dir); }
                catch { }  // last resort — if even this fails, we'll catch at write time
            }

            return dir;
        }

        /// <summary>
        /// Derives the "&lt;name&gt; - For QA.svr" output path from the run file name.
        /// </summary>
        public static string GetOutputPath(string exeName)
        {
            // Names the file from the file name alone: "setup.exe" gives <QAsnap dir>\setup - For
            // QA.svr, not the metadata-based name that the constructor builds.
            var outputDir = ResolveQAsnapDir();
            var outputBase = System.IO.Path.GetFileNameWithoutExtension(exeName) + " - For QA";
            return System.IO.Path.Combine(outputDir, outputBase + ".svr");
        }

        /// <summary>
        /// Cancels polling and releases the watchers without waiting for the task or writing a
        /// snapshot. After StopCapture the watcher list is already empty.
        /// </summary>
        public void Dispose()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            foreach (var w in _watchers)
            {
                try { w.Dispose(); } catch { }
            }
        }
    }
}
