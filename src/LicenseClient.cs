using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    /// Client for the licence server. Registration needs internet; once an account has
    /// signed in, sign-in can fall back to a cached licence token for a limited time.
    /// Tokens are verified locally with an embedded public key, so they can't be forged
    /// without the server's private key.
    public static class LicenseClient
    {
        // ECDSA P-256 public key — must match the server's signing key.
        private const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1I6foDMYi632h6h0/tnEC6MDyQmbwu5znuuVAg1xhchT2ppN1r8ynO3LlqRYjx1JoLKAyB31XVOtGgCNNpSQYw==";

        /// <summary>
        /// Every server call and internet probe shares this client, so each request waits at most 8
        /// seconds before it fails and is reported as ServerUnreachable.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
        private const string DefaultServerUrl = "http://localhost:5180";
        // The licence server URL. Resolved once from license_client.json (next to the
        // executable) with a {"ServerUrl": "https://example.com"} entry, else the default
        // local address.
        private static string? _serverUrl;
        /// <summary>
        /// Resolved lazily on first use and then kept for the life of the process; edits to
        /// license_client.json take effect only after a restart.
        /// </summary>
        public static string ServerUrl => _serverUrl ??= ResolveServerUrl();

        /// <summary>
        /// Any failure (missing file, bad JSON, non-string ServerUrl) yields the default. A
        /// trailing slash is trimmed so "{url}/api/x" never becomes "//api/x".
        /// </summary>
        private static string ResolveServerUrl()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "license_client.json");
                if (File.Exists(path))
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty("ServerUrl", out var su)
                        && !string.IsNullOrWhiteSpace(su.GetString()))
                        return su.GetString()!.TrimEnd('/');
                }
            }
            catch { /* fall through to the default */ }
            return DefaultServerUrl;
        }

        /// Formats an ISO yyyy-MM-dd date as "04th September 2026" for display.
        public static string FriendlyDate(string? isoDate)
        {
            // Input that does not parse is shown as given (null becomes ""), so an odd server
            // value still shows something.
            if (!DateTime.TryParseExact(isoDate ?? "", "yyyy-MM-dd", null,
                System.Globalization.DateTimeStyles.None, out DateTime d))
                return isoDate ?? "";
            // Days 11, 12 and 13 fall to "th" because only 1/21/31, 2/22 and 3/23 are matched; 13
            // gives "13th", not "13rd".
            string suffix = d.Day switch { 1 or 21 or 31 => "st", 2 or 22 => "nd", 3 or 23 => "rd", _ => "th" };
            // Day is zero-padded and month names use the invariant culture, so "2026-09-04" gives
            // "04th September 2026" on any system locale.
            return $"{d.Day:00}{suffix} {d.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}";
        }

        // ── Machine fingerprint (SHA256 of Windows MachineGuid) ──
        private static string MachineFingerprint()
        {
            // The fingerprint seeds both the cache key and the cache file names, so any change to
            // how it is built makes every existing cache unreadable.
            string guid = "";
            try
            {
                // Opened read-only with ExecuteKey rights so an ordinary user account can read the
                // value without elevation.
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography", RegistryKeyPermissionCheck.ReadSubTree,
                    System.Security.AccessControl.RegistryRights.ExecuteKey);
                guid = key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { }
            // Without a readable MachineGuid the machine name is used instead; renaming the
            // machine then changes the key and orphans the cache.
            if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName;
            // The prefix is hashed with the GUID, giving 64 upper-case hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SwiftPack|" + guid)));
        }

        // ══════════════════════════════════════════════════════════
        //  SERVER CALLS
        // ══════════════════════════════════════════════════════════

        public static Task<LicenseResult> RegisterAsync(string email, string password)
            => PostAsync("register", new { email, password });

        public static Task<LicenseResult> VerifyAsync(string email, string code)
            => PostAsync("verify", new { email, code });

        /// <summary>
        /// Normal login. <paramref name="force"/> kicks any other active machine.
        /// If the server is unreachable, falls back to a valid cached token.
        /// </summary>
        public static async Task<LicenseResult> LoginAsync(string user, string password, bool force)
        {
            // This may come from a cache whose offline window has lapsed; it only tells the server
            // which seat to reuse.
            string? cachedInstanceId = OfflineCache.PeekInstanceId(user);
            LicenseResult r = await PostAsync("login", new { username = user, password, instanceId = cachedInstanceId, force });
            // Only a 200 that carries both a token and an instance ID is treated as a granted
            // login. Anything else falls through to the status-specific handling below.
            if (r.Status == LicenseStatus.Ok && r.Token != null && !string.IsNullOrEmpty(r.InstanceId))
            {
                // Defence in depth: verify the server's own signed token locally before trusting
                // its tier claim. A granted login must carry a valid token whose instance and
                // username match this session — otherwise it's a tampered or stale response.
                var tp = TokenVerifier.Verify(r.Token);
                // The user name in the token is compared case-insensitively against the trimmed
                // input, matching how cache files are keyed.
                if (tp == null
                    || !string.Equals(tp.Sid, r.InstanceId, StringComparison.Ordinal)
                    || !string.Equals(tp.User, user.Trim(), StringComparison.OrdinalIgnoreCase))
                    return new LicenseResult { Status = LicenseStatus.Error, Message = "License token validation failed. Contact support." };

                // Saving also clears the signed-out flag and makes this user the one ResumeAsync
                // will pick up next launch.
                OfflineCache.Save(user.Trim(), r.Token, r.InstanceId, tp.IssuedAtUnix);
                // Grace days and session hours come from the verified token, not the response
                // body, so the offline limits match what TryOfflineLogin will later enforce.
                return new LicenseResult { Status = r.Status, Message = r.Message, Token = r.Token, DaysLeft = r.DaysLeft, TrialEnd = r.TrialEnd, InstanceId = r.InstanceId, LicenseType = r.LicenseType, GraceDays = tp.GraceDays, SessionHours = tp.SessionHours };
            }
            // A server-confirmed expired trial must never be bypassed by the cached token
            // (that would make the expiry screen ineffective). Drop the cache and surface it.
            if (r.Status == LicenseStatus.TrialExpired)
            {
                OfflineCache.Invalidate(user);
                return r;
            }
            // Only transport failures and 5xx reach the offline path. A 401, 409 or 423 is
            // returned as-is and never unlocks the cache.
            if (r.Status == LicenseStatus.ServerUnreachable)
            {
                // Find out whether this was a genuine connection problem or the server itself
                // is down, then tell the user accurately in the fallback path too.
                bool inetUp = await IsInternetAvailableAsync();
                // The internet check picks which offline limit applies: grace days if the net is
                // up, session hours if it is down.
                LicenseResult? off = OfflineCache.TryOfflineLogin(user, inetUp);
                if (off != null) return off;
                return new LicenseResult { Status = LicenseStatus.ServerUnreachable,
                    Message = inetUp ? "The license server cannot be reached. Please try again later."
                                     : "Please connect to the internet and try again." };
            }
            return r;
        }

        /// <summary>Returns Ok, SeatConflict, TrialExpired, ServerUnreachable, or Error.</summary>
        public static async Task<LicenseStatus> HeartbeatAsync(string user, string instanceId)
        {
            try
            {
                // A heartbeat response has no body worth reading; the status code alone decides
                // the outcome.
                var resp = await _http.PostAsync($"{ServerUrl}/api/heartbeat", JsonBody(new { username = user, instanceId }));
                // Only a successful heartbeat moves the offline window's clock forward.
                if (resp.IsSuccessStatusCode) { OfflineCache.TouchContact(user); return LicenseStatus.Ok; }
                // The login call maps 401 to InvalidCredentials, but on a heartbeat a 401 means
                // this instance lost its seat.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return LicenseStatus.SeatConflict;
                // The cache is dropped so a later offline launch cannot outlive a server-confirmed
                // expiry.
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden) { OfflineCache.Invalidate(user); return LicenseStatus.TrialExpired; }
                if ((int)resp.StatusCode >= 500) return LicenseStatus.ServerUnreachable;
                return LicenseStatus.Error;
            }
            catch { return LicenseStatus.ServerUnreachable; }
        }

        /// <summary>
        /// Errors are swallowed so sign-out never blocks on an unreachable server.
        /// </summary>
        public static async Task LogoutAsync(string user, string instanceId)
        {
            try { await _http.PostAsync($"{ServerUrl}/api/logout", JsonBody(new { username = user, instanceId })); }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Silently re-establishes the previous session on a fresh process launch when it's
        /// still valid, without prompting for a password. Returns null if there is no
        /// session to resume (or the licence can no longer be confirmed).
        /// </summary>
        public static async Task<LicenseSession?> ResumeAsync()
        {
            // A deliberate sign-out must persist across restarts — don't silently resume
            // the session the user just ended.
            if (OfflineCache.IsSignedOut()) return null;

            var peek = OfflineCache.PeekSession();
            if (peek == null) return null;
            var (user, instanceId) = peek.Value;

            // The heartbeat is sent first so a taken seat or an expired trial stops the resume
            // before any cached state is used.
            LicenseStatus hb = await HeartbeatAsync(user, instanceId);
            if (hb == LicenseStatus.SeatConflict || hb == LicenseStatus.TrialExpired) return null;

            // The internet probe runs only when the heartbeat failed to connect; any answer from
            // the server means the net is up.
            bool inet = hb != LicenseStatus.ServerUnreachable || await IsInternetAvailableAsync();
            // An online resume still goes through the offline checks; its token, expiry and window
            // limits are applied either way.
            LicenseResult? off = OfflineCache.TryOfflineLogin(user, inet);
            if (off == null) return null;

            return new LicenseSession
            {
                Username = user,
                InstanceId = off.InstanceId ?? instanceId,
                DaysLeft = off.DaysLeft,
                TrialEnd = off.TrialEnd ?? "",
                LicenseType = off.LicenseType,
                GraceDays = off.GraceDays,
                SessionHours = off.SessionHours,
                Offline = hb == LicenseStatus.ServerUnreachable
            };
        }

        /// <summary>Tells the server this user signed out, then records the sign-out locally
        /// so a fresh launch won't resume the session.</summary>
        public static async Task SignOutAsync(string user, string instanceId)
        {
            // The local flag is written even if the server call fails, so sign-out always persists
            // on this machine.
            await LogoutAsync(user, instanceId);
            OfflineCache.MarkSignedOut();
        }

        /// <summary>
        /// UTC time of the last successful server contact, for the pre-expiry warning in
        /// LicenseHeartbeat. Null if there's no cached contact.
        /// </summary>
        public static DateTime? LastContactUtc(string user) => OfflineCache.LastContactUtc(user);

        public static Task<LicenseResult> ForgotAsync(string user)
            => PostAsync("forgot", new { username = user });

        public static Task<LicenseResult> ResetAsync(string user, string code, string newPassword)
            => PostAsync("reset", new { username = user, code, newPassword });

        /// <summary>Checks whether an email has an account. Returns null if the server can't be reached.</summary>
        public static async Task<bool?> EmailExistsAsync(string email)
        {
            try
            {
                var resp = await _http.PostAsync($"{ServerUrl}/api/emailexists", JsonBody(new { email }));
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // A 200 body without a usable "exists" boolean counts as false. A non-boolean
                // value throws and becomes null.
                return doc.RootElement.TryGetProperty("exists", out var v) && v.GetBoolean();
            }
            catch { return null; }
        }

        /// <summary>
        /// Probes well-known endpoints and returns true if ANY are reachable (i.e. the
        /// internet actually works), regardless of the licence server's own state. Races all
        /// probes in parallel and returns as soon as one succeeds, capping total wait at
        /// ~1.5s.
        /// </summary>
        public static async Task<bool> IsInternetAvailableAsync()
        {
            string[] urls = { "https://www.google.com/generate_204", "https://cloudflare.com", "https://www.microsoft.com" };
            // One 1.5 s deadline is shared by all probes, so the total wait is capped even when
            // every host is slow.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            var tasks = urls.Select(async url =>
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Head, url);
                    // Any HTTP response, even an error status, proves connectivity; only reading
                    // the headers keeps it fast.
                    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    return true;
                }
                catch { return false; }
            }).ToList();

            while (tasks.Count > 0)
            {
                // Each probe catches its own exceptions, so .Result here never throws; a failed
                // probe just leaves the race.
                Task<bool> done = await Task.WhenAny(tasks);
                // Once one probe succeeds, the rest are cancelled rather than left running.
                if (done.Result) { try { cts.Cancel(); } catch { } return true; }
                tasks.Remove(done);
            }
            return false;
        }

        /// <summary>Message for an unreachable licence server: if the internet works, the
        /// server is down; if not, the user is asked to connect first.</summary>
        public static async Task<string> UnreachableMessageAsync()
            => await IsInternetAvailableAsync()
                ? "The license server cannot be reached. Please try again later."
                : "Please connect to the internet and try again.";

        private static StringContent JsonBody(object o)
            => new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

        private static async Task<LicenseResult> PostAsync(string action, object body)
        {
            try
            {
                // Non-success codes do not throw here; the body is still read so the server's
                // message can be shown.
                var resp = await _http.PostAsync($"{ServerUrl}/api/{action}", JsonBody(body));
                string json = await resp.Content.ReadAsStringAsync();

                // Best-effort message/token even on error statuses
                string msg = "";
                string? token = null, trialEnd = null, instId = null;
                string licType = "Trial";
                int daysLeft = 0;
                // A body that is not JSON, or a field of the wrong type, leaves the remaining
                // defaults in place instead of failing the call.
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("message", out var m)) msg = m.GetString() ?? "";
                    if (root.TryGetProperty("token", out var t)) token = t.GetString();
                    if (root.TryGetProperty("trialEnd", out var te)) trialEnd = te.GetString();
                    if (root.TryGetProperty("instanceId", out var i)) instId = i.GetString();
                    if (root.TryGetProperty("licenseType", out var lt)) licType = lt.GetString() ?? "Trial";
                    if (root.TryGetProperty("daysLeft", out var dl) && dl.ValueKind == JsonValueKind.Number) daysLeft = dl.GetInt32();
                }
                catch { }

                // 423 means the account exists but the e-mail code has not been confirmed yet.
                int code = (int)resp.StatusCode;
                LicenseStatus status = code switch
                {
                    200 => LicenseStatus.Ok,
                    401 => LicenseStatus.InvalidCredentials,
                    403 => LicenseStatus.TrialExpired,
                    409 => LicenseStatus.SeatConflict,
                    423 => LicenseStatus.NotVerified,
                    _ when code >= 500 => LicenseStatus.ServerUnreachable,
                    _ => LicenseStatus.Error
                };
                // Never surface raw transport/HTTP error text — callers show their own clean message.
                if (status == LicenseStatus.ServerUnreachable) msg = "";
                else if (status == LicenseStatus.Error && string.IsNullOrEmpty(msg))
                    msg = $"Server error ({code}).";
                return new LicenseResult
                {
                    Status = status, Message = msg, Token = token,
                    DaysLeft = daysLeft, TrialEnd = trialEnd, InstanceId = instId, LicenseType = licType
                };
            }
            catch (Exception)
            {
                // Timeouts, DNS and connection errors all end up here, so callers see them the
                // same as a 5xx.
                return new LicenseResult { Status = LicenseStatus.ServerUnreachable, Message = "" };
            }
        }

        // ══════════════════════════════════════════════════════════
        //  ECDSA TOKEN VERIFICATION
        // ══════════════════════════════════════════════════════════
        public sealed class TokenPayload
        {
            public string User = "";
            public string Sid = "";
            public string TrialEnd = "";
            public string Day = "";
            public long IssuedAtUnix;
            /// <summary>
            /// The defaults of 7 grace days and 10 session hours apply when a token omits "gd" or
            /// "gh".
            /// </summary>
            public int GraceDays = 7;
            public int SessionHours = 10;
            public string LicenseType = "Trial";
        }

        public static class TokenVerifier
        {
            public static TokenPayload? Verify(string token)
            {
                try
                {
                    // A placeholder key still beginning "PASTE_" rejects every token, so nothing
                    // can verify until a real key is embedded.
                    if (PublicKeyBase64.StartsWith("PASTE_")) return null; // key not configured
                    string[] parts = token.Split('.');
                    // The token is base64url(payload) "." base64url(signature). The signature
                    // covers the raw payload bytes, which are parsed only after they verify.
                    if (parts.Length != 2) return null;

                    byte[] payload = B64Url(parts[0]);
                    byte[] signature = B64Url(parts[1]);

                    using ECDsa ecdsa = ECDsa.Create();
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
                    // VerifyData expects the IEEE P1363 r||s format (64 bytes for P-256), not DER;
                    // the server must sign the same way.
                    if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;

                    using JsonDocument doc = JsonDocument.Parse(payload);
                    var r = doc.RootElement;
                    // "u", "sid", "te", "day" and "iat" are required: a missing one throws and the
                    // token is rejected as null.
                    return new TokenPayload
                    {
                        User = r.GetProperty("u").GetString() ?? "",
                        Sid = r.GetProperty("sid").GetString() ?? "",
                        TrialEnd = r.GetProperty("te").GetString() ?? "",
                        Day = r.GetProperty("day").GetString() ?? "",
                        IssuedAtUnix = r.GetProperty("iat").GetInt64(),
                        GraceDays = r.TryGetProperty("gd", out var g) && g.ValueKind == JsonValueKind.Number ? g.GetInt32() : 7,
                        SessionHours = r.TryGetProperty("gh", out var h) && h.ValueKind == JsonValueKind.Number ? h.GetInt32() : 10,
                        LicenseType = r.TryGetProperty("lt", out var lt) ? (lt.GetString() ?? "Trial") : "Trial"
                    };
                }
                catch { return null; }
            }

            private static byte[] B64Url(string s)
            {
                s = s.Replace('-', '+').Replace('_', '/');
                // Padding is restored to a multiple of 4: a 22-character segment gets "==" to make
                // 24, and a 24-character one gets none.
                s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
                return Convert.FromBase64String(s);
            }
        }

        // ══════════════════════════════════════════════════════════
        //  ENCRYPTED OFFLINE CACHE
        // ══════════════════════════════════════════════════════════
        private static class OfflineCache
        {
            // Keyed per user so logging in as one user can't clobber another's cached
            // session — essential for offline access when more than one user accesses
            // the application on the same machine.
            private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SwiftPack Studio");
            /// <summary>
            /// Flat cache from the single-file layout; it is read for fallback only and never
            /// written.
            /// </summary>
            private static string LegacyFilePath => Path.Combine(Dir, "license.cache");
            private static string FilePathFor(string user)
            {
                // User names are trimmed and lower-cased, so "Bob " and "bob" map to the same
                // file.
                string norm = (user ?? "").Trim().ToLowerInvariant();
                string tag = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes("SwiftPack.User.v1|" + MachineFingerprint() + "|" + norm)))[..16].ToLowerInvariant();
                return Path.Combine(Dir, "license." + tag + ".cache");
            }
            private static string LastUserPath => Path.Combine(Dir, "lastuser.dat");

            /// <summary>
            /// The key is bound to this machine's fingerprint, so a cache copied to another machine
            /// fails to decrypt and reads as absent.
            /// </summary>
            private static byte[] Key()
                => SHA256.HashData(Encoding.UTF8.GetBytes("SwiftPack.LicCache.v1|" + MachineFingerprint()));

            /// <summary>UTC time of the last known server contact for this user's cache,
            /// or null if there's no cache. Used by LicenseHeartbeat to warn shortly before
            /// the offline-session window expires.</summary>
            public static DateTime? LastContactUtc(string user)
            {
                var c = Load(user);
                // A zero LastContact is treated as no contact, so the heartbeat falls back to its
                // own launch-time anchor.
                if (c == null || c.LastContact <= 0) return null;
                return DateTimeOffset.FromUnixTimeSeconds(c.LastContact).UtcDateTime;
            }

            /// <summary>A successful server heartbeat just occurred. Moves this user's
            /// LastContact (the offline-session-window clock) forward, as Save() does but
            /// without requiring a newly issued token — a heartbeat returns no token.</summary>
            public static void TouchContact(string user)
            {
                try
                {
                    var c = Load(user);
                    // A missing cache is not created here; only a full sign-in through Save writes
                    // a new one.
                    if (c == null) return;
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    c.LastContact = now;
                    // Hwm only rises; a heartbeat can lift it but never lower it.
                    c.Hwm = Math.Max(c.Hwm, now);
                    WriteCache(user, c);
                }
                catch { }
            }

            /// <summary>Removes just this user's cached session (e.g. their trial has
            /// expired server-side) without touching anyone else's.</summary>
            public static void Invalidate(string user)
            {
                // Only the per-user file is deleted; a matching legacy flat cache, if any, can
                // still be loaded by Load.
                try { string f = FilePathFor(user); if (File.Exists(f)) File.Delete(f); } catch { }
            }

            /// <summary>
            /// Marks that the user deliberately signed out, so a fresh launch won't silently
            /// resume their session. Cleared again on the next Save (a successful sign-in).
            /// </summary>
            private static string SignedOutFlagPath => Path.Combine(Dir, "signedout.flag");
            /// <summary>
            /// The flag is global, not per user: signing out any user stops the next launch
            /// resuming anyone.
            /// </summary>
            public static void MarkSignedOut()
            { try { Directory.CreateDirectory(Dir); File.WriteAllText(SignedOutFlagPath, "1"); } catch { } }
            public static void ClearSignedOut()
            { try { if (File.Exists(SignedOutFlagPath)) File.Delete(SignedOutFlagPath); } catch { } }
            public static bool IsSignedOut()
            { try { return File.Exists(SignedOutFlagPath); } catch { return false; } }

            private static string? LastUser()
            { try { return File.Exists(LastUserPath) ? File.ReadAllText(LastUserPath).Trim() : null; } catch { return null; } }
            private static void SetLastUser(string user)
            { try { Directory.CreateDirectory(Dir); File.WriteAllText(LastUserPath, user.Trim()); } catch { } }

            /// <summary>The instanceId cached for a specific user, if any. Lets LoginAsync
            /// send only THAT user's own instanceId to the server. Reads the cache directly
            /// (not via TryOfflineLogin) on purpose — TryOfflineLogin refuses a session
            /// whose offline window has expired, and this value is used as an online login's
            /// reuse-of-seat hint, which must work even when the offline window has lapsed.</summary>
            public static string? PeekInstanceId(string user) => Load(user)?.InstanceId;

            /// <summary>The most recently signed-in user's cached identity, if any — used to
            /// silently resume that user's session on a fresh launch.</summary>
            public static (string User, string InstanceId)? PeekSession()
            {
                string? lu = LastUser();
                if (string.IsNullOrEmpty(lu)) return null;
                var c = Load(lu);
                // Only a cache that names both a user and an instance can be resumed; a legacy or
                // partial entry yields null.
                if (c == null || string.IsNullOrEmpty(c.User) || string.IsNullOrEmpty(c.InstanceId)) return null;
                return (c.User, c.InstanceId);
            }

            public static void Save(string user, string token, string instanceId, long issuedAtUnix)
            {
                try
                {
                    Directory.CreateDirectory(Dir);
                    // The flag is cleared before writing, so a successful sign-in re-enables
                    // auto-resume even if the later write fails.
                    ClearSignedOut();
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Hwm is the largest of now, the token's issue time and the stored hwm; a
                    // clock set back before signing in cannot lower it.
                    long hwm = Math.Max(Math.Max(now, issuedAtUnix), Load(user)?.Hwm ?? 0);
                    WriteCache(user, new CacheData { User = user, Token = token, InstanceId = instanceId, Hwm = hwm, LastContact = now });
                    SetLastUser(user);
                }
                catch { }
            }

            private static void WriteCache(string user, CacheData c)
            {
                byte[] plain = JsonSerializer.SerializeToUtf8Bytes(c);
                // A fresh 96-bit random nonce on every write keeps AES-GCM from ever reusing a
                // nonce under the fixed per-machine key.
                byte[] nonce = RandomNumberGenerator.GetBytes(12);
                byte[] cipher = new byte[plain.Length];
                byte[] tag = new byte[16];
                using var aes = new AesGcm(Key(), 16);
                aes.Encrypt(nonce, plain, cipher, tag);
                // FileMode.Create truncates, so a crash mid-write leaves a short or corrupt file,
                // which LoadFrom then reads as absent.
                using var fs = new FileStream(FilePathFor(user), FileMode.Create, FileAccess.Write);
                // The file layout is nonce(12) | tag(16) | ciphertext. LoadFrom slices at the same
                // offsets.
                fs.Write(nonce); fs.Write(tag); fs.Write(cipher);
            }

            private static CacheData? Load(string user)
            {
                var c = LoadFrom(FilePathFor(user));
                if (c != null) return c;
                // Fall back to a pre-per-user flat cache whose stored user matches, so an
                // upgrade to the per-user layout doesn't sign everyone out.
                var legacy = LoadFrom(LegacyFilePath);
                // The legacy file is only returned when it belongs to this user, so one user's old
                // cache is never handed to another.
                if (legacy != null && string.Equals(legacy.User, user.Trim(), StringComparison.OrdinalIgnoreCase)) return legacy;
                return null;
            }

            private static CacheData? LoadFrom(string path)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    byte[] raw = File.ReadAllBytes(path);
                    // A file shorter than 29 bytes (nonce, tag and at least one ciphertext byte)
                    // cannot be valid and is rejected before decrypting.
                    if (raw.Length < 12 + 16 + 1) return null;
                    byte[] nonce = raw[..12], tag = raw[12..28], cipher = raw[28..];
                    byte[] plain = new byte[cipher.Length];
                    using var aes = new AesGcm(Key(), 16);
                    // A wrong key, a different machine or any tampering fails tag verification and
                    // throws; the catch turns that into null.
                    aes.Decrypt(nonce, cipher, tag, plain);
                    return JsonSerializer.Deserialize<CacheData>(plain);
                }
                catch { return null; }
            }

            /// <summary>
            /// Builds an offline login result from a valid cached token while the licence is
            /// in date. Three client-side checks apply:
            ///  1. Token signature + instance ID, verified with the embedded public key
            ///     (cannot be forged without the server's private key).
            ///  2. Clock-rollback protection: the max timestamp ever seen (hwm) is stored
            ///     inside the encrypted cache, so moving the system clock back is refused.
            ///  3. Last-server-contact window: measured from the last confirmed server
            ///     contact (LastContact, refreshed by sign-in and every successful heartbeat).
            ///     With the internet up but the server silent, the token's grace days apply;
            ///     with no internet, its session hours apply.
            /// </summary>
            public static LicenseResult? TryOfflineLogin(string user, bool internetUp)
            {
                var c = Load(user);
                // The stored user is compared too, since the legacy fallback can supply a file
                // written for another user.
                if (c == null || !string.Equals(c.User, user.Trim(), StringComparison.OrdinalIgnoreCase)) return null;

                var p = TokenVerifier.Verify(c.Token);
                // The token must belong to the cached instance, so a valid token cannot be paired
                // with another seat's ID.
                if (p == null || !string.Equals(p.Sid, c.InstanceId, StringComparison.Ordinal)) return null;
                long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Five minutes of slack covers normal clock drift; a clock more than 300 s behind
                // the high-water mark is refused.
                if (nowUnix < c.Hwm - 300) return null;  // time travel detected

                if (!DateTime.TryParseExact(p.TrialEnd, "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime trialEnd))
                    return null;
                DateTime todayUtc = DateTime.UtcNow.Date;
                // The end date is exclusive; offline use stops at 00:00 UTC on that day.
                if (todayUtc >= trialEnd.Date) return null;  // licence has expired — nothing to work offline with

                // Offline-session window, anchored on server-confirmed contact.
                if (c.LastContact <= 0) return null;  // no confirmed contact on record for this cache — refuse
                long gapSinceContact = nowUnix - c.LastContact;
                if (internetUp)
                {
                    // Internet works yet the server didn't respond — grant only a short grace
                    // window since the last confirmed contact, then confirm online instead.
                    int graceDays = p.GraceDays;
                    // A zero or negative grace value switches offline use off. Seven days equals
                    // 604800 s since the last contact.
                    if (graceDays <= 0 || gapSinceContact > graceDays * 86400L) return null;
                }
                else
                {
                    int sessionHours = p.SessionHours;
                    // Ten hours equals 36000 s. The long literal keeps the multiply in 64 bits.
                    if (sessionHours <= 0 || gapSinceContact > sessionHours * 3600L) return null;
                }

                // Whole UTC days up to the end date: with an end of the 10th and today the 7th,
                // this gives 3.
                int daysLeft = Math.Max(0, (trialEnd.Date - todayUtc).Days);
                // A successful offline sign-in counts as a sign-in, so the next launch can resume
                // again.
                ClearSignedOut();
                return new LicenseResult
                {
                    Status = LicenseStatus.Ok,
                    Offline = true,
                    DaysLeft = daysLeft,
                    TrialEnd = p.TrialEnd,
                    InstanceId = c.InstanceId,
                    LicenseType = p.LicenseType,
                    GraceDays = p.GraceDays,
                    SessionHours = p.SessionHours,
                    Message = internetUp ? "License server is unreachable." : "Working offline."
                };
            }

            /// <summary>hwm = high-water mark of any observed timestamp; LastContact = Unix
            /// time of the last successful server contact (save/heartbeat), used to
            /// enforce the offline-session window.</summary>
            private sealed class CacheData
            {
                public string User { get; set; } = "";
                public string Token { get; set; } = "";
                public string InstanceId { get; set; } = "";
                public long Hwm { get; set; }
                public long LastContact { get; set; }
            }
        }
    }
}
