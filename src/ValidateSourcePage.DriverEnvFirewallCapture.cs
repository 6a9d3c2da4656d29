using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Text.Json;
using System.Net.Http;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : Page
    {
        // New-driver detection: diffs the DriverStore\FileRepository package folders against
        // _driverBaseline. A folder is captured when it did not exist in the baseline (a brand-new
        // driver) OR when its INF name matches the source's INF (a staged payload being
        // (re)installed, which may reuse an existing folder name).
        // Returns true if a new capture was merged into _allItems (the caller then re-renders the file list).
        private bool MergeNewDrivers()
        {
            if (_driverBaseline == null) return false;
            HashSet<string> current;
            try { current = EnumDriverPackageFolders(); }
            catch { return false; }

            var sourceInf = SourceInfName();
            // Every FileRepository folder that is new or whose INF matches the source's INF.
            var candidates = new List<(string folder, string inf)>();
            foreach (var folder in current)
            {
                var inf = DriverInfFromFolder(folder);
                if (string.IsNullOrEmpty(inf)) continue;
                bool isNew = !_driverBaseline.Contains(folder);
                // An empty source INF name must not count as a match, or every folder with no INF
                // would be staged; those folders are already skipped above.
                bool isStaged = sourceInf.Length > 0
                    && string.Equals(inf, sourceInf, StringComparison.OrdinalIgnoreCase);
                if (isNew || isStaged) candidates.Add((folder, inf));
            }
            // INF names shared by more than one captured folder get the folder hash appended to
            // their label, so those rows stay distinguishable.
            var collidingFolders = new HashSet<string>(
                candidates.GroupBy(p => p.inf, StringComparer.OrdinalIgnoreCase)
                          .Where(g => g.Count() > 1)
                          .Select(g => g.Key),
                StringComparer.OrdinalIgnoreCase);
            // Records the checkbox state of every driver row already present, keyed by folder, so
            // a rebuild keeps the user's choice and only a never-seen folder defaults to included.
            var folderCheckState = _allItems.Values
                .Where(i => i.Category == "Driver" && !string.IsNullOrEmpty(i.DriverFolder))
                .GroupBy(i => i.DriverFolder, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().IsIncluded, StringComparer.OrdinalIgnoreCase);
            var want = new List<(string key, SnapItem item)>();
            foreach (var (folder, inf) in candidates)
            {
                var label = System.IO.Path.GetFileNameWithoutExtension(inf);
                // A label gets the trailing segment of its folder name only when two or more
                // captured folders share an INF name, e.g. "oem.inf_amd64_abc" and
                // "oem.inf_amd64_def" become "oem (abc)" and "oem (def)", while a lone INF keeps
                // the plain "oem".
                if (collidingFolders.Contains(inf))
                    label = label + " (" + DriverFolderHash(folder) + ")";
                var value = inf;
                var item = new SnapItem
                {
                    Category = "Driver", DisplayPath = label, Value = value,
                    DriverFolder = folder,
                    IsIncluded = folderCheckState.TryGetValue(folder, out var folderChecked) ? folderChecked : true,
                };
                want.Add((item.Category + "|" + item.DisplayPath + "|" + item.Value, item));
            }

            // Replace the driver rows only when the wanted set differs from the current one.
            var existingDriverKeys = _allItems.Where(kv => kv.Value.Category == "Driver").Select(kv => kv.Key).ToList();
            var newKeySet = new HashSet<string>(want.Select(r => r.key));
            // Count plus one-way containment is enough to prove set equality here, because the
            // keys on both sides are unique dictionary or set members.
            bool sameDrivers = (newKeySet.Count == existingDriverKeys.Count)
                               && !existingDriverKeys.Any(k => !newKeySet.Contains(k));
            // Returning early leaves the existing rows and their state untouched, so a poll that
            // finds nothing new causes no re-render.
            if (sameDrivers) return false;

            // All old driver rows are removed before the wanted ones are written, so a folder that
            // has disappeared, or whose label changed because a collision appeared or went away,
            // leaves no stale row behind.
            foreach (var k in existingDriverKeys) _allItems.TryRemove(k, out _);
            foreach (var (key, item) in want)
            {
                _allItems[key] = item;
                // Only folders that had no row before are logged, so a relabelled existing driver
                // is not reported a second time.
                if (!folderCheckState.ContainsKey(item.DriverFolder))
                    LogAction($"Driver captured: {item.Value} [{item.DisplayPath}] (FileRepository folder: {item.DriverFolder})");
            }
            return true;
        }

        // Extracts the INF file name from a DriverStore package folder name (e.g. "name.inf_amd64_hash").
        private static string DriverInfFromFolder(string folderName)
        {
            if (string.IsNullOrEmpty(folderName)) return "";
            int i = folderName.IndexOf(".inf_", StringComparison.OrdinalIgnoreCase);
            // The index plus 4 keeps ".inf" and drops the "_arch_hash" tail, e.g.
            // "net.inf_amd64_1a2b" gives "net.inf".
            if (i >= 0) return folderName.Substring(0, i + 4);
            // A bare folder named like "x.inf" counts as its own INF name; any other name yields
            // "" and the folder is skipped by the caller.
            if (folderName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) return folderName;
            return "";
        }

        // Trailing hash segment of a package folder name, shown in a label when its INF collides
        // with another captured row's INF. Returns the folder name untouched when there is no
        // trailing segment.
        private static string DriverFolderHash(string folderName)
        {
            if (string.IsNullOrEmpty(folderName)) return "";
            int i = folderName.LastIndexOf('_');
            // With no underscore, or an underscore as the last character, there is no segment
            // after it, so the whole name is returned.
            if (i < 0 || i >= folderName.Length - 1) return folderName;
            return folderName.Substring(i + 1);
        }

        // Adds every file of each captured driver package folder to _allItems as an excluded "File"
        // item. Only the final pass (storeFiles=true) adds files; the live tick's pass adds none.
        // force=true re-walks every captured folder instead of only those not yet walked.
        // Returns true if anything was added.
        private bool RefreshDriverPayload(bool storeFiles, bool force = false)
        {
            if (_driverBaseline == null || !storeFiles) return false;
            var captured = _allItems.Values
                .Where(i => i.Category == "Driver" && !string.IsNullOrEmpty(i.DriverFolder))
                .Select(i => i.DriverFolder)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            bool added = false;
            foreach (var folder in captured)
            {
                // _driverPayloadDone makes repeated calls cheap; a folder is marked done even when
                // enumeration throws, so an unreadable folder is not retried unless force is set.
                if (!force && _driverPayloadDone.Contains(folder)) continue;
                var dir = System.IO.Path.Combine(DriverStoreRepo, folder);
                string[] files;
                // A folder that is missing is not marked done, so it is walked again on a later
                // call once it exists.
                try { if (!Directory.Exists(dir)) continue; files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories); }
                catch { _driverPayloadDone.Add(folder); continue; }
                foreach (var f in files)
                {
                    // Payload files are added unchecked, so the user has to opt in to each one.
                    var item = new SnapItem { Category = "File", DisplayPath = f, IsIncluded = false };
                    var key = item.Category + "|" + item.DisplayPath + "|" + item.Value;
                    // An existing file row is kept as is, which preserves any choice the user
                    // already made on it.
                    if (_allItems.ContainsKey(key)) continue;
                    try { item.EnrichFromDisk(); } catch { } // best-effort
                    _allItems[key] = item;
                    added = true;
                }
                _driverPayloadDone.Add(folder);
            }
            return added;
        }

        // Env var capture: snapshot the Machine/User env vars, then merge new or changed ones in as
        // EnvVar rows (+ a Registry row for the persistent Environment key).
        private void SnapshotEnvBaseline() { _envBaseline = EnumEnvVars(); }

        // Key is "Scope|Name" so the same variable name defined at both Machine and User scope
        // registers as two separate items.
        private static Dictionary<string, string> EnumEnvVars()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Read(EnvironmentVariableTarget target, string scope)
            {
                try
                {
                    foreach (System.Collections.DictionaryEntry de in Environment.GetEnvironmentVariables(target))
                    {
                        var name = de.Key?.ToString() ?? "";
                        if (name.Length == 0) continue;
                        d[scope + "|" + name] = de.Value?.ToString() ?? "";
                    }
                }
                catch { }
            }
            Read(EnvironmentVariableTarget.Machine, "Machine");
            Read(EnvironmentVariableTarget.User, "User");
            return d;
        }

        // Returns true if new env var captures were merged into _allItems (caller re-renders).
        // Only variables that are new or changed since the baseline are captured.
        private bool MergeNewEnvVars()
        {
            if (_envBaseline == null) return false;
            var now = EnumEnvVars();
            bool captured = false;
            foreach (var kv in now)
            {
                // A variable counts as captured if its Scope|Name key is absent from the baseline
                // or its value differs; a variable that was removed is never reported.
                if (_envBaseline.TryGetValue(kv.Key, out var before) && before == kv.Value) continue;
                var separatorIdx = kv.Key.IndexOf('|');
                // Keys built by EnumEnvVars always contain the separator; the fallback only covers
                // a key without one, which then has no scope and so gets no Registry row.
                var scope = separatorIdx > 0 ? kv.Key.Substring(0, separatorIdx) : "";
                var name = separatorIdx > 0 ? kv.Key.Substring(separatorIdx + 1) : kv.Key;
                // Exclusions match as case-insensitive substrings of the name, and blank entries
                // are ignored so they cannot exclude everything.
                if (_exclusions.EnvVars?.Any(x => !string.IsNullOrWhiteSpace(x) && name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) == true) continue;
                if (AddEnvVarItem(name, kv.Value, scope)) captured = true;
            }
            return captured;
        }

        private bool AddEnvVarItem(string name, string value, string scope)
        {
            bool added = false;
            var item = new SnapItem { Category = "EnvVar", DisplayPath = name, Value = value, Data = scope };
            // The value is part of the key, so a variable whose value changes again adds a second
            // EnvVar row rather than replacing the first.
            var key = item.Category + "|" + item.DisplayPath + "|" + item.Value;
            if (!_allItems.ContainsKey(key)) { _allItems[key] = item; LogAction($"EnvVar captured: {name}={value} ({scope})"); added = true; }
            if (scope.Equals("Machine", StringComparison.OrdinalIgnoreCase) || scope.Equals("User", StringComparison.OrdinalIgnoreCase))
            {
                var regPath = scope.Equals("Machine", StringComparison.OrdinalIgnoreCase)
                    ? @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment"
                    : @"HKEY_CURRENT_USER\Environment";
                // A value containing '%' is written as REG_EXPAND_SZ so that references such as
                // %SystemRoot% are expanded when the variable is read.
                var type = value.Contains('%') ? "REG_EXPAND_SZ" : "REG_SZ";
                var regItem = new SnapItem { Category = "Registry", DisplayPath = regPath, Value = name, Data = value, DataType = type };
                var regKey = regItem.Category + "|" + regItem.DisplayPath + "|" + regItem.Value;
                if (!_allItems.ContainsKey(regKey)) { _allItems[regKey] = regItem; LogAction($"EnvVar registry captured: {regPath}\\{name}={value} ({type})"); added = true; }
            }
            return added;
        }

        // Captures the Machine/User env vars that the last captured source script sets explicitly
        // (SetEnvironmentVariable/setx calls), reading each variable's current value.
        private bool MergeScriptEnvVars()
        {
            var src = _lastCapturedSource ?? "";
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
            var ext = System.IO.Path.GetExtension(src).ToLowerInvariant();
            if (ext != ".ps1" && ext != ".bat" && ext != ".cmd") return false;
            string text;
            try { text = File.ReadAllText(src); } catch { return false; }

            bool captured = false;
            foreach (var (name, scope) in ParseScriptEnvVarOps(text))
            {
                // Process-scope calls are parsed but skipped here, because they do not persist
                // beyond the running script.
                if (!scope.Equals("Machine", StringComparison.OrdinalIgnoreCase) && !scope.Equals("User", StringComparison.OrdinalIgnoreCase)) continue;
                if (_exclusions.EnvVars?.Any(x => !string.IsNullOrWhiteSpace(x) && name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) == true) continue;
                string value = "";
                try
                {
                    var target = scope.Equals("Machine", StringComparison.OrdinalIgnoreCase) ? EnvironmentVariableTarget.Machine : EnvironmentVariableTarget.User;
                    // The value is read from the machine as it is now, not from the script text; a
                    // variable the script never managed to set is captured with an empty value.
                    value = Environment.GetEnvironmentVariable(name, target) ?? "";
                }
                catch { }
                if (AddEnvVarItem(name, value, scope)) captured = true;
            }
            return captured;
        }

        // Static text parsing (no execution); only variable names written as literals are found.
        private static IEnumerable<(string name, string scope)> ParseScriptEnvVarOps(string text)
        {
            var results = new List<(string name, string scope)>();
            if (string.IsNullOrEmpty(text)) return results;
            // The lazy middle part lets the value argument hold commas, but it never crosses a
            // line break, so the whole call must sit on one line.
            foreach (Match m in Regex.Matches(text, @"SetEnvironmentVariable\(\s*['""](?<name>[^'""]+)['""]\s*,\s*.*?,\s*['""](?<scope>Machine|User|Process)['""]", RegexOptions.IgnoreCase))
                results.Add((m.Groups["name"].Value, m.Groups["scope"].Value));
            foreach (Match m in Regex.Matches(text, @"\bsetx\s+['""]?(?<name>[A-Za-z_][A-Za-z0-9_]*)['""]?\s+(?<rest>[^\r\n]*)", RegexOptions.IgnoreCase))
            {
                // A bare `setx NAME VALUE` writes User scope; `/M` writes Machine scope.
                var scope = Regex.IsMatch(m.Groups["rest"].Value, @"/[mM]\b") ? "Machine" : "User";
                results.Add((m.Groups["name"].Value, scope));
            }
            return results;
        }

        // Firewall rule detection: rules are enumerated live via the HNetCfg.FwPolicy2 COM API.
        private void SnapshotFirewallBaseline()
        {
            _firewallBaseline = EnumFirewallRuleKeys();
            // Clearing this alongside the new baseline makes rules seen under an earlier baseline
            // eligible to be processed again.
            _firewallRegDone.Clear();
        }

        // Identity of a rule is the pair Name|Direction.
        private static HashSet<string> EnumFirewallRuleKeys()
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (t == null) return keys;
                dynamic policy = Activator.CreateInstance(t);
                if (policy == null) return keys;
                foreach (dynamic r in policy.Rules)
                {
                    try
                    {
                        string name = (string)r.Name ?? "";
                        if (name.Length == 0) continue;
                        // Direction is part of the key, so a rule name used for both an inbound
                        // and an outbound rule yields two entries.
                        keys.Add(name + "|" + ((int)r.Direction).ToString());
                    }
                    catch { }
                }
            }
            catch { }
            return keys;
        }
    }
}
