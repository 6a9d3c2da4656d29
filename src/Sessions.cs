/*
 * Keeps one hidden PowerShell process alive and runs commands in it one at a time, detecting the
 * end of each command by a marker line echoed right after it. PsSession forwards every stdout and
 * stderr line to the current caller's log callback. It completes the pending task when the marker
 * carrying the current id arrives, or with -1 if the process exits. IntuneSession holds a single
 * shared PsSession and a connected flag, and raises ConnectedChanged when that flag is set. Its
 * fetch methods send a paging Graph script that reads the Authorization entry from a global header
 * table the session must already hold, capture the JSON printed between start and end markers, and
 * parse it into lists sorted by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SwiftPack.Views
{
    /// <summary>
    /// String fields start empty so that a property missing from the parsed JSON leaves "" rather
    /// than null.
    /// </summary>
    public sealed class IntuneAppItem
    {
        public string Id = "", Name = "", Publisher = "", Version = "";
        public int DependentCount, SupersededCount;
    }

    public sealed class EntraGroup
    {
        public string Id = "", Name = "", Mail = "";
    }

    public sealed class PsSession : IDisposable
    {
        /// <summary>
        /// Null until Start succeeds; IsAlive also treats an exited process as not alive.
        /// </summary>
        private Process? _proc;
        /// <summary>
        /// Task of the one command in flight; cleared by whichever comes first of its marker,
        /// process exit or timeout.
        /// </summary>
        private TaskCompletionSource<int>? _pending;
        /// <summary>
        /// Receives every non-marker output line of the current command and is replaced on each
        /// RunAsync.
        /// </summary>
        private Action<string>? _log;
        /// <summary>
        /// A fresh id per command, so a marker arriving late from an earlier timed-out command no
        /// longer matches and is only logged.
        /// </summary>
        private string _doneId = "";

        public bool IsAlive => _proc != null && !_proc.HasExited;

        public bool Start()
        {
            // Calling Start again on a running session reuses that process.
            if (IsAlive) return true;
            var psi = new ProcessStartInfo
            {
                FileName               = "powershell.exe",
                Arguments              = "-NoProfile -NoLogo -ExecutionPolicy Bypass",
                UseShellExecute        = false,
                RedirectStandardInput  = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding  = Encoding.UTF8
            };
            _proc = Process.Start(psi);
            if (_proc is null) return false;
            _proc.EnableRaisingEvents = true;
            // Completes a waiting command with -1 so that RunAsync fails fast instead of waiting
            // out its timeout.
            _proc.Exited              += (_, __) => { var p = _pending; _pending = null; p?.TrySetResult(-1); };
            _proc.OutputDataReceived  += OnData;
            _proc.ErrorDataReceived   += OnData;
            // Line reading starts only after both handlers are attached, so no early line is
            // missed.
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
            // The blank prompt keeps prompt text out of the forwarded lines, and Continue lets
            // non-terminating errors report without halting the rest of a line, including the
            // marker echo.
            _proc.StandardInput.WriteLine("function prompt { '' }; $ProgressPreference='SilentlyContinue'; $ErrorActionPreference='Continue'");
            _proc.StandardInput.Flush();
            return true;
        }

        private void OnData(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            // Runs on event threads for both streams, so markers and log lines from stdout and
            // stderr interleave in arrival order.
            var idx = e.Data.IndexOf("##PSEXIT##", StringComparison.Ordinal);
            if (idx >= 0)
            {
                // 10 is the length of "##PSEXIT##"; "##PSEXIT##ab12##0" gives rest ["ab12", "0"].
                var rest = e.Data.Substring(idx + 10).Split(new[] { "##" }, StringSplitOptions.None);
                if (rest.Length >= 2 && rest[0] == _doneId)
                {
                    // When no native program has run, $LASTEXITCODE expands to nothing, so
                    // "##PSEXIT##ab12##" yields "" and the code becomes -1.
                    int code = int.TryParse(rest[1].Trim(), out var c) ? c : -1;
                    var p = _pending;
                    _pending = null;
                    p?.TrySetResult(code);
                    return;
                }
            }
            _log?.Invoke(e.Data);
        }

        /// <summary>
        /// Callers must await one call before starting another, because an overlapping call
        /// replaces _pending, _log and _doneId, and the earlier call can then end only by its own
        /// timeout.
        /// </summary>
        public async Task<int> RunAsync(string commandLine, Action<string>? log, int timeoutMs)
        {
            if (!IsAlive) throw new InvalidOperationException("The PowerShell session is not running.");
            _log      = log;
            _doneId   = Guid.NewGuid().ToString("N");
            var tcs   = new TaskCompletionSource<int>();
            _pending  = tcs;
            _proc!.StandardInput.WriteLine(commandLine);
            // The escaped quotes make PowerShell expand $LASTEXITCODE inside a double-quoted
            // string, and because input is read line by line the echo runs after commandLine
            // finishes.
            _proc.StandardInput.WriteLine("Write-Output \"##PSEXIT##" + _doneId + "##$LASTEXITCODE\"");
            _proc.StandardInput.Flush();

            if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) != tcs.Task)
            {
                // The command is not stopped; its later output still reaches the same log callback
                // until the next RunAsync replaces it.
                _pending = null;
                if (!IsAlive) throw new InvalidOperationException("The PowerShell session ended unexpectedly.");
                throw new TimeoutException("The PowerShell command timed out.");
            }
            return await tcs.Task;
        }

        public void Dispose()
        {
            try
            {
                if (IsAlive)
                {
                    // Closing stdin lets PowerShell exit on its own; after 2000 ms the whole
                    // process tree is killed.
                    _proc!.StandardInput.Close();
                    if (!_proc.WaitForExit(2000)) _proc.Kill(entireProcessTree: true);
                }
            }
            catch { }
            try { _proc?.Dispose(); } catch { }
            _proc = null;
        }
    }

    public static class IntuneSession
    {
        /// <summary>
        /// One process shared by the whole application; _connected is set only through SetConnected
        /// and is reset by StartFresh and SignOut.
        /// </summary>
        private static PsSession? _session;
        private static bool _connected;

        public static PsSession? Session => _session;
        public static bool IsConnected => _connected && _session != null && _session.IsAlive;
        public static event Action<bool>? ConnectedChanged;

        /// <summary>
        /// The old session is disposed first; the new one is not started, so the caller must call
        /// Start before any RunAsync.
        /// </summary>
        public static PsSession StartFresh()
        {
            try { _session?.Dispose(); } catch { }
            _session   = new PsSession();
            _connected = false;
            return _session;
        }

        public static void SetConnected(bool connected)
        {
            _connected = connected;
            // Reports the combined IsConnected, so SetConnected(true) on a dead or missing session
            // raises false.
            ConnectedChanged?.Invoke(IsConnected);
        }

        public static void SignOut()
        {
            try { _session?.Dispose(); } catch { }
            _session   = null;
            _connected = false;
            ConnectedChanged?.Invoke(false);
        }

        /// <summary>
        /// Returns null when there is no live session, on a run failure or timeout, on a script
        /// error, or on malformed JSON, and an empty list when no payload was printed.
        /// </summary>
        public static async Task<List<IntuneAppItem>?> FetchAppsAsync(Action<string>? log = null)
        {
            if (_session == null || !_session.IsAlive) return null;
            // Follows @odata.nextLink in pages of 100, keeps only win32LobApp entries and prints
            // the compressed JSON on a single line between markers.
            var cmd = "try { $h=@{ Authorization = $Global:AuthenticationHeader['Authorization'] }; $u='https://graph.microsoft.com/beta/deviceAppManagement/mobileApps?$top=100'; $all=@(); do { $r=Invoke-RestMethod -Uri $u -Headers $h -Method GET -ErrorAction Stop; $all+=$r.value; $u=$r.'@odata.nextLink' } while ($u); $o=@($all | Where-Object { $_.'@odata.type' -eq '#microsoft.graph.win32LobApp' } | ForEach-Object { [pscustomobject]@{ id=$_.id; name=$_.displayName; publisher=$_.publisher; version=$_.displayVersion; depCount=$_.dependentAppCount; supCount=$_.supersededAppCount } }); Write-Output ('##APPS##' + ($o | ConvertTo-Json -Compress -Depth 4) + '##APPSEND##') } catch { Write-Output ('##APPSERR##' + $_.Exception.Message) }";
            string payload = "", err = "";
            try
            {
                await _session.RunAsync(cmd, line =>
                {
                    var i = line.IndexOf("##APPS##", StringComparison.Ordinal);
                    var j = line.IndexOf("##APPSEND##", StringComparison.Ordinal);
                    // The payload is taken only when both markers sit on the same line, which the
                    // single-line Write-Output provides.
                    if (i >= 0 && j > i) { payload = line.Substring(i + "##APPS##".Length, j - (i + "##APPS##".Length)); return; }
                    var k = line.IndexOf("##APPSERR##", StringComparison.Ordinal);
                    if (k >= 0) { err = line.Substring(k + "##APPSERR##".Length); }
                }, 120000);
            }
            catch (Exception ex) { log?.Invoke("Load apps error: " + ex.Message); return null; }

            if (!string.IsNullOrEmpty(err)) { log?.Invoke("Load apps: " + err); return null; }
            var list = new List<IntuneAppItem>();
            // With zero matching apps, ConvertTo-Json gets no input and prints nothing, so the
            // payload stays blank and an empty list comes back.
            if (string.IsNullOrWhiteSpace(payload)) return list;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                // ConvertTo-Json emits a bare object rather than an array when there is exactly
                // one item, so both shapes are accepted.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    foreach (var el in doc.RootElement.EnumerateArray()) list.Add(ParseIntuneApp(el));
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    list.Add(ParseIntuneApp(doc.RootElement));
                list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                return list;
            }
            catch (Exception ex) { log?.Invoke("Load apps parse error: " + ex.Message); return null; }
        }

        private static IntuneAppItem ParseIntuneApp(JsonElement el) => new()
        {
            Id             = JsonString(el, "id"),
            Name           = JsonString(el, "name"),
            Publisher      = JsonString(el, "publisher"),
            Version        = JsonString(el, "version"),
            DependentCount = JsonInt(el, "depCount"),
            SupersededCount = JsonInt(el, "supCount")
        };

        /// <summary>
        /// Follows the same pattern as FetchAppsAsync, using v1.0 groups with only id, displayName
        /// and mail, pages of 200 and no type filter.
        /// </summary>
        public static async Task<List<EntraGroup>?> FetchGroupsAsync(Action<string>? log = null)
        {
            if (_session == null || !_session.IsAlive) return null;
            var cmd = "try { $h=@{ Authorization = $Global:AuthenticationHeader['Authorization'] }; $u='https://graph.microsoft.com/v1.0/groups?$select=id,displayName,mail&$top=200'; $all=@(); do { $r=Invoke-RestMethod -Uri $u -Headers $h -Method GET -ErrorAction Stop; $all+=$r.value; $u=$r.'@odata.nextLink' } while ($u); $o=@($all | ForEach-Object { [pscustomobject]@{ id=$_.id; name=$_.displayName; mail=$_.mail } }); Write-Output ('##GROUPS##' + ($o | ConvertTo-Json -Compress -Depth 4) + '##GROUPSEND##') } catch { Write-Output ('##GROUPSERR##' + $_.Exception.Message) }";
            string payload = "", err = "";
            try
            {
                await _session.RunAsync(cmd, line =>
                {
                    var i = line.IndexOf("##GROUPS##", StringComparison.Ordinal);
                    var j = line.IndexOf("##GROUPSEND##", StringComparison.Ordinal);
                    if (i >= 0 && j > i) { payload = line.Substring(i + "##GROUPS##".Length, j - (i + "##GROUPS##".Length)); return; }
                    var k = line.IndexOf("##GROUPSERR##", StringComparison.Ordinal);
                    if (k >= 0) { err = line.Substring(k + "##GROUPSERR##".Length); }
                }, 120000);
            }
            catch (Exception ex) { log?.Invoke("Load groups error: " + ex.Message); return null; }

            if (!string.IsNullOrEmpty(err)) { log?.Invoke("Load groups: " + err); return null; }
            var list = new List<EntraGroup>();
            if (string.IsNullOrWhiteSpace(payload)) return list;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    foreach (var el in doc.RootElement.EnumerateArray()) list.Add(ParseEntraGroup(el));
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    list.Add(ParseEntraGroup(doc.RootElement));
                list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                return list;
            }
            catch (Exception ex) { log?.Invoke("Load groups parse error: " + ex.Message); return null; }
        }

        private static EntraGroup ParseEntraGroup(JsonElement el) => new()
        {
            Id   = JsonString(el, "id"),
            Name = JsonString(el, "name"),
            Mail = JsonString(el, "mail")
        };

        /// <summary>
        /// Returns "" when the key is missing or its value is null, a number or any other
        /// non-string.
        /// </summary>
        private static string JsonString(JsonElement el, string k)
            => el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

        /// <summary>
        /// Returns 0 when the key is missing, not a number, or outside Int32, for example
        /// 3000000000 or 1.5.
        /// </summary>
        private static int JsonInt(JsonElement el, string k)
            => el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var n) ? n : 0;
    }
}
