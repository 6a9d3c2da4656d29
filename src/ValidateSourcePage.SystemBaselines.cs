using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SwiftPack.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : Page
    {
        /// <summary>
        /// Recursively collect leaf task paths under a \Tasks subtree (e.g. \Microsoft\Windows\...).
        /// A leaf value is a key that has an 'Id' value; folder keys just contain child keys.
        /// </summary>
        private static void WalkTaskTree(RegistryKey key, string prefix, List<string> found, int depth)
        {
            // Depth cap stops runaway recursion on very deep or cyclic-looking trees.
            if (depth > 12) return; // safety
            foreach (string name in key.GetSubKeyNames())
            {
                string path = prefix + @"\" + name;
                try
                {
                    using (var child = key.OpenSubKey(name))
                    {
                        if (child == null) continue;
                        // A key with an Id value is treated as a task; any other key is walked as
                        // a folder.
                        if (child.GetValue("Id") != null)
                            found.Add(path);                    // a real task
                        else
                            WalkTaskTree(child, path, found, depth + 1);  // a folder
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Author/Description and the raw command line of a captured scheduled task, read
        /// from its XML (<c>System32\Tasks\&lt;TaskPath&gt;</c>; under WOW64 the 64-bit copy is at
        /// <c>Sysnative\Tasks</c>). The Command is the consolidated command line (exe + args)
        /// exactly as written in the task definition. Returns blank values if the XML isn't readable.
        /// </summary>
        private static (string Author, string Description, string Command) ReadTaskXml(string taskPath)
        {
            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Sysnative is tried first because a 32-bit process is redirected away from the
                // real System32\Tasks; in a 64-bit process Sysnative does not exist and System32
                // is used.
                foreach (string dir in new[] { "Sysnative", "System32" })
                {
                    // taskPath already starts with a backslash, so it is appended rather than
                    // combined.
                    string file = Path.Combine(windows, dir, "Tasks") + taskPath;
                    if (File.Exists(file))
                    {
                        var doc = new XmlDocument();
                        // Namespace-agnostic, first-match local-name lookup.
                        string Pick(string localName)
                        {
                            // Returns the first non-blank element with that name anywhere in the
                            // document, regardless of namespace.
                            foreach (XmlNode n in doc.GetElementsByTagName(localName))
                                if (!string.IsNullOrWhiteSpace(n.InnerText)) return n.InnerText.Trim();
                            return "";
                        }
                        doc.Load(file);
                        string args = Pick("Arguments");
                        return (Pick("Author"), Pick("Description"), args.Length == 0 ? Pick("Command") : Pick("Command") + " " + args);
                    }
                }
            }
            catch (Exception ex) { Debug.WriteLine("[Diag] ReadTaskXml: " + ex.Message); }
            return ("", "", "");
        }
        /// <summary>
        /// Record the PIDs already running so that only processes started afterwards
        /// are captured, and clear the processes seen so far.
        /// </summary>
        private void SnapshotProcessBaseline()
        {
            // Both sets are cleared together; otherwise PIDs from an earlier capture would hide
            // new processes.
            _seenProcs.Clear();
            _knownPids.Clear();
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try { _knownPids.Add(p.Id); }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
            }
            catch (Exception ex) { Debug.WriteLine("[Diag] SnapshotProcessBaseline: " + ex.Message); }
        }
        /// <summary>
        /// Background PID enumeration. A 200 ms loop diffs Process.GetProcesses() against
        /// the known PID set and records every new PID, enriched on this same background
        /// thread with its full command line and exe path (Win32_Process). A final sweep
        /// runs once the poller is cancelled.
        /// </summary>
        private void StartProcessPoller()
        {
            // Cancels any previous poller first so two loops never share the PID sets.
            StopProcessPoller();
            var cts = new CancellationTokenSource();
            _procPollCts = cts;
            var token = cts.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    PollProcessesOnce();
                    try { await Task.Delay(200, token); }
                    catch (OperationCanceledException) { break; }
                }
                // Runs after cancellation to catch processes started between the last poll and
                // stop.
                PollProcessesOnce();   // final sweep in the quiet tail
            }, token);
        }

        /// <summary>Cancel the poller. Folding the seen set into _allItems happens once post-capture.</summary>
        private void StopProcessPoller()
        {
            try { _procPollCts?.Cancel(); } catch { }
            // Only clears the reference; the running loop still holds its own token and finishes
            // its final sweep.
            _procPollCts = null;
        }

        /// <summary>Full command line + exe path for one PID via Win32_Process (one fast query).</summary>
        private static (string CommandLine, string ExePath) ProcessDetailsFromWmi(int pid)
        {
            try
            {
                using var query = new ManagementObjectSearcher(
                    "SELECT CommandLine, ExecutablePath FROM Win32_Process WHERE ProcessId = " + pid);
                foreach (ManagementBaseObject mo in query.Get())
                {
                    using (mo)
                    {
                        string cmd = (mo["CommandLine"]?.ToString() ?? "").Trim();
                        string exe = (mo["ExecutablePath"]?.ToString() ?? "").Trim();
                        return (cmd, exe);
                    }
                }
            }
            catch (Exception ex) { Debug.WriteLine("[Diag] ProcessDetailsFromWmi: " + ex.Message); }
            return ("", "");
        }

        /// <summary>Background-thread half of the process capture: WMI details only, no UI.</summary>
        private void PollProcessesOnce()
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        int pid = p.Id;
                        // HashSet.Add returns false for known PIDs and also adds new ones, so each
                        // PID is processed once even across polls.
                        if (!_knownPids.Add(pid)) continue;          // already known - ignore
                        string name = ""; try { name = p.ProcessName; } catch { }
                        // Processes that exited or deny access give no name and are dropped; their
                        // PID stays in the known set, so they are not retried.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        string started = ""; try { started = p.StartTime.ToString("HH:mm:ss"); } catch { }
                        string exePath = ""; try { exePath = p.MainModule?.FileName ?? ""; } catch { }
                        var (cmdLine, wmiExe) = ProcessDetailsFromWmi(pid);
                        // MainModule often fails across bitness or for elevated processes; WMI
                        // ExecutablePath is the fallback.
                        if (exePath.Length == 0) exePath = wmiExe;
                        // Keyed by PID plus name, so a reused PID with a different name is kept as
                        // a separate entry.
                        _seenProcs[pid + "|" + name] = new SnapItem
                        {
                            Category = "Process",
                            DisplayPath = name,                      // process name
                            Value = pid.ToString(),                  // PID
                            Data = started,                          // local start time (HH:mm:ss)
                            DataType = exePath,                      // full exe path
                            CommandLine = cmdLine,                   // full command line
                            IsIncluded = true
                        };
                    }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
            }
            catch (Exception ex) { Debug.WriteLine("[Diag] PollProcessesOnce: " + ex.Message); }
        }

        /// <summary>
        /// Fold the poller's seen set into _allItems (new keys only), logging what was
        /// captured. Returns true if anything merged.
        /// </summary>
        private bool MergeNewProcesses()
        {
            bool changed = false;
            foreach (var kv in _seenProcs)
            {
                // The "Process|" prefix keeps these keys separate from other categories in
                // _allItems.
                string key = "Process|" + kv.Key;
                if (_allItems.ContainsKey(key)) continue;
                _allItems[key] = kv.Value;
                LogAction($"Process observed: {kv.Value.DisplayPath} (PID {kv.Value.Value})");
                changed = true;
            }
            return changed;
        }

        /// <summary>Last-write time of a registry key (UTC) via the native RegQueryInfoKey.</summary>
        private static DateTime KeyLastWriteUtc(RegistryKey key)
        {
            try
            {
                int r = RegQueryInfoKey(key.Handle, null, null, IntPtr.Zero,
                    out _, out _, out _, out _, out _, out _, out _, out FILETIME ft);
                // A nonzero return is a Win32 error code; MinValue then makes the key never look
                // updated.
                if (r != 0) return DateTime.MinValue;
                // FILETIME is two 32-bit halves; the low part is cast to uint so its top bit is
                // not sign-extended into the high half.
                return DateTime.FromFileTimeUtc(((long)ft.dwHighDateTime << 32) | (uint)ft.dwLowDateTime);
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>Enumerate realized installs (subkeys of each Uninstall hive) with key write times.</summary>
        private static List<(string Scope, string SubKey, string DisplayName, string Publisher, string DisplayVersion, string RegPath, DateTime WriteTime)> EnumInstalledApps()
        {
            var list = new List<(string, string, string, string, string, string, DateTime)>();
            foreach (var scope in AppScopes)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(scope.Hive, scope.View))
                    using (var root = baseKey.OpenSubKey(UninstallPath))
                    {
                        if (root == null) continue;
                        foreach (var name in root.GetSubKeyNames())
                        {
                            try
                            {
                                using (var sub = root.OpenSubKey(name))
                                {
                                    if (sub == null) continue;
                                    string dn = sub.GetValue("DisplayName")?.ToString() ?? "";
                                    if (string.IsNullOrWhiteSpace(dn)) continue;
                                    // Entries flagged SystemComponent=1 are hidden from the
                                    // installed-programs list and skipped here as well.
                                    if ("1".Equals(sub.GetValue("SystemComponent")?.ToString())) continue;
                                    string hiveName = scope.Hive == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
                                    // Under the 32-bit view the key physically lives under
                                    // WOW6432Node, so the displayed path is rewritten to that real
                                    // location.
                                    string viewPath = scope.View == RegistryView.Registry32
                                        ? UninstallPath.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\")
                                        : UninstallPath;
                                    string regPath = hiveName + "\\" + viewPath + "\\" + name;
                                    list.Add((scope.Label, name, dn,
                                              sub.GetValue("Publisher")?.ToString() ?? "",
                                              sub.GetValue("DisplayVersion")?.ToString() ?? "",
                                              regPath, KeyLastWriteUtc(sub)));
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex) { Debug.WriteLine("[Diag] EnumInstalledApps " + scope.Label + ": " + ex.Message); }
            }
            return list;
        }

        /// <summary>Snapshot installed-app keys; the baseline time is set one second before mark-in.</summary>
        private void SnapshotAppBaseline()
        {
            // One second earlier than now, so a key written within the same second as mark-in
            // still compares as after the baseline.
            _appBaselineUtc = DateTime.UtcNow.AddSeconds(-1);
            try { _appBaseline = new HashSet<string>(EnumInstalledApps().Select(a => a.Scope + "|" + a.SubKey), StringComparer.OrdinalIgnoreCase); }
            catch { _appBaseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Diff installs/updates against the baseline and merge NEW or CHANGED (write time past
        /// the baseline) ones into _allItems as InstalledApp rows (checked by default).
        /// </summary>
        private bool MergeNewApps()
        {
            if (_appBaseline == null) return false;
            List<(string Scope, string SubKey, string DisplayName, string Publisher, string DisplayVersion, string RegPath, DateTime WriteTime)> now;
            try { now = EnumInstalledApps(); } catch { return false; }
            bool changed = false;
            foreach (var (scope, sub, dn, pub, dv, regPath, writeTime) in now)
            {
                bool isNew = !_appBaseline.Contains(scope + "|" + sub);
                // A pre-existing key counts as updated when its last-write time is past the
                // baseline; with the one-second margin, a write just before mark-in can still
                // count.
                bool isUpdated = writeTime > _appBaselineUtc;
                if (!isNew && !isUpdated) continue;
                string key = "InstalledApp|" + scope + "|" + sub;
                // First capture wins; later polls never refresh the row, so a newer DisplayVersion
                // shows only after the row is cleared.
                if (_allItems.ContainsKey(key)) continue;
                _allItems[key] = new SnapItem { Category = "InstalledApp", DisplayPath = dn, Value = pub, Data = dv, DataType = scope, SourceOnDisk = regPath, IsIncluded = true };
                LogAction($"Application {(isNew ? "registered" : "updated")}: {dn} {dv} [{scope}]");
                changed = true;
            }
            return changed;
        }

        /// <summary>Snapshot scheduled-task leaf paths before mark-in.</summary>
        private void SnapshotTaskBaseline()
        {
            try { _taskBaseline = new HashSet<string>(EnumScheduledTasks(), StringComparer.OrdinalIgnoreCase); }
            catch { _taskBaseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>Merge scheduled tasks present now but absent at the baseline (leaf path).</summary>
        private bool MergeNewTasks()
        {
            if (_taskBaseline == null) return false;
            List<string> now;
            try { now = EnumScheduledTasks(); } catch { return false; }

            // Include choices keyed by folder + name concatenated with no separator, matching the
            // lookup below; duplicates keep the first row's choice.
            var prevIncluded = _allItems.Values.Where(i => i.Category == "SchedTask")
                .GroupBy(i => i.Value + i.DisplayPath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().IsIncluded, StringComparer.OrdinalIgnoreCase);

            // Rebuilds every SchedTask row from the current diff so tasks deleted since mark-in
            // drop out; include choices carry over by folder+name.
            var fresh = new List<(string Key, SnapItem Item)>();
            foreach (string leaf in now)
            {
                if (_taskBaseline.Contains(leaf)) continue;   // pre-existing
                int sep = leaf.LastIndexOf('\\');
                string name = sep >= 0 ? leaf.Substring(sep + 1) : leaf;
                string folder = sep > 0 ? leaf.Substring(0, sep) : "\\";
                var info = ReadTaskXml(leaf);
                var item = new SnapItem { Category = "SchedTask", DisplayPath = name, Value = folder, Data = string.IsNullOrWhiteSpace(info.Author) ? info.Description : info.Author, DataType = info.Command, IsIncluded = prevIncluded.TryGetValue(folder + name, out var prev) ? prev : true };
                fresh.Add(("SchedTask|" + leaf, item));
            }

            var existingKeys = _allItems.Where(kv => kv.Value.Category == "SchedTask").Select(kv => kv.Key).ToList();
            var newKeySet = new HashSet<string>(fresh.Select(r => r.Key));
            // Changed only if the key set differs; a task whose XML changed but whose path did not
            // keeps its old row and values.
            bool changed = newKeySet.Count != existingKeys.Count || existingKeys.Any(k => !newKeySet.Contains(k));
            if (!changed) return false;

            // Remove all old SchedTask rows before re-adding, so a task removed from the machine
            // disappears from the list.
            foreach (var key in existingKeys) _allItems.TryRemove(key, out _);
            foreach (var r in fresh)
            {
                _allItems[r.Key] = r.Item;
                // Log only tasks not seen in an earlier merge, so repeated polls don't re-log the
                // same task.
                if (!prevIncluded.ContainsKey(r.Item.Value + r.Item.DisplayPath))
                    LogAction("Scheduled task captured: " + r.Item.Value + "\\" + r.Item.DisplayPath);
            }
            return true;
        }

        /// <summary>
        /// Snapshot the current system-DSN set. Call when capture starts.
        /// </summary>
        private void SnapshotOdbcBaseline()
        {
            try { _odbcBaseline = new HashSet<string>(EnumOdbcDataSources().Select(d => d.Scope + "|" + d.Name), StringComparer.OrdinalIgnoreCase); }
            catch { _odbcBaseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Diff the current system-DSN set against the mark-in baseline; reconcile the captured ODBC
        /// items into the ONE list: new items merge in, surviving items are rebuilt keeping the
        /// author's include choice, and items removed from the machine since mark-in drop out.
        /// Returns true if anything changed (caller refreshes the list).
        /// </summary>
        private bool MergeNewOdbc()
        {
            if (_odbcBaseline == null) return false;
            List<(string Scope, string Name, string Driver, string RegistryPath)> now;
            try { now = EnumOdbcDataSources(); } catch { return false; }
            // Keyed Value|DisplayPath, i.e. Scope|Name, the same shape as k below, so a surviving
            // DSN keeps its include choice.
            var prevIncluded = _allItems.Values.Where(i => i.Category == "Odbc")
                .GroupBy(i => i.Value + "|" + i.DisplayPath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().IsIncluded, StringComparer.OrdinalIgnoreCase);

            var fresh = new List<(string Key, SnapItem Item)>();
            foreach (var (scope, name, driver, regPath) in now)
            {
                string k = scope + "|" + name;
                // Baseline is Scope|Name, so renaming a DSN or moving it to another scope counts
                // as a new entry.
                if (_odbcBaseline.Contains(k)) continue; // pre-existing - not ours
                var item = new SnapItem { Category = "Odbc", DisplayPath = name, Value = scope, Data = driver, DataType = regPath, IsIncluded = prevIncluded.TryGetValue(k, out var prev) ? prev : true };
                fresh.Add(("Odbc|" + k, item));
            }

            var existingKeys = _allItems.Where(kv => kv.Value.Category == "Odbc").Select(kv => kv.Key).ToList();
            var newKeySet = new HashSet<string>(fresh.Select(r => r.Key));
            // Same reconcile as scheduled tasks: only a change in the set of Scope|Name keys
            // triggers a rebuild; edits to an existing DSN's details are not picked up.
            bool changed = newKeySet.Count != existingKeys.Count || existingKeys.Any(k => !newKeySet.Contains(k));
            if (!changed) return false;

            foreach (var key in existingKeys) _allItems.TryRemove(key, out _);
            foreach (var r in fresh)
            {
                _allItems[r.Key] = r.Item;
                if (!prevIncluded.ContainsKey(r.Item.Value + "|" + r.Item.DisplayPath))
                    LogAction($"ODBC data source captured: {r.Item.DisplayPath} [{r.Item.Value}] driver: {r.Item.Data}");
            }
            return true;
        }

        /// <summary>Per-user temp directory with no trailing backslash, or "" if unavailable.</summary>
        private static string UserTempDir()
        {
            try { return Path.GetTempPath().TrimEnd('\\'); } catch { return ""; }
        }

        /// <summary>Snapshot every file+folder path under the per-user temp dir (baseline).</summary>
        private static HashSet<string> EnumTempEntries()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string dir = UserTempDir();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return set;
            try
            {
                var stack = new Stack<string>();
                stack.Push(dir);
                while (stack.Count > 0)
                {
                    string cur = stack.Pop();
                    try
                    {
                        // Iterative stack walk avoids recursion depth limits; a directory that
                        // fails only skips its own subtree.
                        foreach (var d in Directory.EnumerateDirectories(cur)) { set.Add(d); stack.Push(d); }
                        foreach (var f in Directory.EnumerateFiles(cur)) set.Add(f);
                    }
                    catch { /* skip inaccessible dirs */ }
                }
            }
            catch { }
            return set;
        }

        /// <summary>Snapshot the temp baseline at capture start (single enumeration, before paths change).</summary>
        private void SnapshotTempBaseline()
        {
            try { _tempBaseline = EnumTempEntries(); }
            catch { _tempBaseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Re-enumerate the temp dir and merge any entries that weren't in the baseline into
        /// _tempItems (UNCHECKED by default).
        /// </summary>
        private void MergeTempItems()
        {
            if (_tempBaseline == null) return;
            HashSet<string> now;
            try { now = EnumTempEntries(); }
            catch { return; }
            foreach (var path in now)
            {
                if (_tempBaseline.Contains(path)) continue;   // pre-existing - skip
                // Entries that vanish between enumeration and this check are skipped.
                bool isDir; try { isDir = Directory.Exists(path); } catch { continue; }
                string cat = isDir ? "Folder" : "File";
                // The trailing separator keeps the key shape Category|Path|; a path that is now a
                // folder and once a file gets separate keys.
                string key = cat + "|" + path + "|";
                if (_tempItems.ContainsKey(key)) continue;     // already captured
                // Temp entries start unchecked, unlike the other categories.
                var item = new SnapItem { Category = cat, DisplayPath = path, IsIncluded = false };
                item.EnrichFromDisk();                          // Size / Modified
                _tempItems[key] = item;
            }
        }

        /// <summary>
        /// Reset the collected events and mark the moment the capture window opens;
        /// MergeEventLog accumulates every event written after it.
        /// </summary>
        private void SnapshotEventBaseline()
        {
            _eventItems.Clear();
            _eventRecordIds.Clear();
            _eventBaselineUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Pull every Application-log event written since the baseline into _eventItems,
        /// skipping records already collected.
        /// </summary>
        private void MergeEventLog()
        {
            // MinValue means no baseline has been taken, so nothing is read.
            if (_eventBaselineUtc == DateTime.MinValue) return;
            try
            {
                string xPath = "*[System[TimeCreated[@SystemTime>='" +
                               _eventBaselineUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture) +
                               "']]]";
                var query = new EventLogQuery("Application", PathType.LogName, xPath);
                using var reader = new EventLogReader(query);
                for (EventRecord? rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
                {
                    using (rec)
                    {
                        // Records without a RecordId cannot be de-duplicated and are skipped.
                        if (rec.RecordId is not long recId) continue;
                        // The query re-reads everything since the baseline on each call, so the
                        // record-id set prevents duplicate rows.
                        if (!_eventRecordIds.Add(recId)) continue;

                        string level = ""; try { level = rec.LevelDisplayName ?? ""; } catch { }
                        string msg = ""; try { msg = rec.FormatDescription() ?? ""; } catch { }
                        string provider = ""; try { provider = rec.ProviderName ?? ""; } catch { }
                        string logged = ""; try { logged = rec.TimeCreated?.ToString("dd-MM-yyyy HH:mm:ss") ?? ""; } catch { }

                        _eventItems.Add(new EventLogRow
                        {
                            Level = level,
                            Logged = logged,
                            Source = provider,
                            EventId = rec.Id.ToString(CultureInfo.InvariantCulture),
                            Message = msg.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim()
                        });
                    }
                }
            }
            catch { /* Log may be unavailable; ignore. */ }
        }

        /// <summary>
        /// File name of the captured source if it is an .inf; "" otherwise.
        /// </summary>
        private string SourceInfName()
        {
            string src = _lastCapturedSource ?? "";
            // Only an .inf source gives a name; any other source, or none, gives "".
            if (!src.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) return "";
            return Path.GetFileName(src);
        }

        /// <summary>
        /// The set of package folders currently present in the DriverStore FileRepository -
        /// the driver-store baseline.
        /// </summary>
        private static HashSet<string> EnumDriverPackageFolders()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(DriverStoreRepo))
                    foreach (var dir in Directory.GetDirectories(DriverStoreRepo))
                        set.Add(Path.GetFileName(dir));
            }
            catch { }
            return set;
        }
    }
}
