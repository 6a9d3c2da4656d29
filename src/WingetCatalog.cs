/*
 * Keeps a local copy of the winget package index and answers version and search queries from it.
 * EnsureAsync downloads the source msix, pulls the SQLite index out of it into a temp file and
 * moves that over the cached index. The query methods read whatever index file exists and return
 * null or an empty list when it is missing. A semaphore allows one download at a time, and a
 * static flag records a failed download so later unforced calls reuse an existing stale index
 * instead of retrying. Queries open the database read-only without pooling and check which of two
 * table layouts it has.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SwiftPack.Views {
    internal static class WingetCatalog {

        private const string SourceMsixUrl =
            "https://cdn.winget.microsoft.com/cache/source2.msix";

        private const string IndexEntryName = "Public/index.db";

        /// <summary>
        /// An index written less than 12 hours ago is used without downloading again.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

        /// <summary>
        /// One permit, so only one download or replace runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set by any failed download and cleared by a successful one; not reset when MaxAge
        /// passes.
        /// </summary>
        private static bool _unavailable;

        internal sealed class WingetPackage {
            public string Id      { get; set; } = "";
            public string Name    { get; set; } = "";
            public string Version { get; set; } = "";
            public override string ToString() => Id;
        }

        /// <summary>
        /// For example, under the per-user local application data folder, at
        /// SwiftPack\winget\index.db.
        /// </summary>
        internal static string IndexPath {
            get {
                string baseDir = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(baseDir, "SwiftPack", "winget", "index.db");
            }
        }

        /// <summary>
        /// A zero-length file counts as stale, and so does any error reading file info.
        /// </summary>
        private static bool IsFresh() {
            try {
                var fi = new FileInfo(IndexPath);
                return fi.Exists && fi.Length > 0 && DateTime.UtcNow - fi.LastWriteTimeUtc < MaxAge;
            } catch { return false; }
        }

        internal static async Task<bool> EnsureAsync(
            HttpClient http, Action<string> log = null, bool force = false)
        {
            // Fast path without taking the gate; force skips this check and the next one.
            if (!force && IsFresh()) return true;
            // After an earlier failure, an existing index is accepted however old it is, so
            // unforced calls do not retry while it exists.
            if (!force && _unavailable && File.Exists(IndexPath)) return true;

            await _gate.WaitAsync().ConfigureAwait(false);
            try {
                // Checks freshness again because a caller that waited on the gate may find that
                // another caller has just finished a download.
                if (!force && IsFresh()) return true;
                string dir = Path.GetDirectoryName(IndexPath);
                Directory.CreateDirectory(dir);
                // Both temp files sit in the index directory, so the final move stays within one
                // folder.
                string tmpMsix = Path.Combine(dir, "source2.msix.tmp");
                string tmpDb   = IndexPath + ".tmp";
                log?.Invoke($"[WingetCatalog] downloading {SourceMsixUrl}");
                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered in memory first.
                using (var resp = await http.GetAsync(SourceMsixUrl, HttpCompletionOption.ResponseHeadersRead)
                                            .ConfigureAwait(false)) {
                    resp.EnsureSuccessStatusCode();
                    using (var src  = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst  = File.Create(tmpMsix))
                        await src.CopyToAsync(dst).ConfigureAwait(false);
                }
                using (var zip = ZipFile.OpenRead(tmpMsix)) {
                    // Entry names are compared with backslashes turned into slashes and with case
                    // ignored.
                    var entry = zip.Entries.FirstOrDefault(e =>
                        e.FullName.Replace('\\', '/').Equals(
                            IndexEntryName, StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                        throw new FileNotFoundException("Public/index.db not found inside source2.msix");
                    using (var src = entry.Open())
                    using (var dst = File.Create(tmpDb))
                        await src.CopyToAsync(dst).ConfigureAwait(false);
                }
                try {
                    // If the move fails, the previous index file stays in place.
                    File.Move(tmpDb, IndexPath, overwrite: true);
                } catch (Exception moveEx) {
                    log?.Invoke($"[WingetCatalog] downloaded, but could not replace the index: {moveEx.Message}");
                    // The rethrow is caught by the outer handler below, which sets the failure
                    // flag.
                    throw;
                } finally {
                    // Cleanup runs whether or not the move succeeded; tmpDb is normally gone after
                    // a good move, hence the existence check.
                    try { File.Delete(tmpMsix); } catch { }
                    try { if (File.Exists(tmpDb)) File.Delete(tmpDb); } catch { }
                }
                _unavailable = false;
                log?.Invoke($"[WingetCatalog] index ready ({new FileInfo(IndexPath).Length / 1024 / 1024} MB)");
                return true;
            } catch (Exception ex) {
                _unavailable = true;
                log?.Invoke($"[WingetCatalog] download failed, falling back to the GitHub API: {ex.Message}");
                return File.Exists(IndexPath);
            } finally {
                _gate.Release();
            }
        }

        /// <summary>
        /// Returns null for a blank id, a missing index, an unknown schema, an unknown package or
        /// any error.
        /// </summary>
        internal static string TryGetLatestVersion(string packageId, Action<string> log = null) {
            if (string.IsNullOrWhiteSpace(packageId) || !File.Exists(IndexPath))
                return null;
            try {
                var csb = new SqliteConnectionStringBuilder {
                    DataSource = IndexPath,
                    Mode       = SqliteOpenMode.ReadOnly,
                    Pooling    = false
                };
                using (var cn = new SqliteConnection(csb.ToString())) {
                    // Looks for a table by name in sqlite_master; only called after cn.Open below.
                    bool Has(string table) {
                        using (var t = cn.CreateCommand()) {
                            t.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n LIMIT 1";
                            t.Parameters.AddWithValue("$n", table);
                            return t.ExecuteScalar() != null;
                        }
                    }
                    cn.Open();

                    // The packages layout stores the latest version directly, so one row gives the
                    // answer.
                    if (Has("packages")) {
                        using (var cmd = cn.CreateCommand()) {
                            cmd.CommandText =
                                "SELECT latest_version FROM packages " +
                                "WHERE id = $id COLLATE NOCASE LIMIT 1";
                            cmd.Parameters.AddWithValue("$id", packageId);
                            return cmd.ExecuteScalar() as string;
                        }
                    }

                    // In the manifest layout, versions are collected for the id and ranked here,
                    // because the index does not mark a latest one.
                    if (Has("manifest") && Has("ids") && Has("versions")) {
                        var versions = new List<string>();
                        using (var cmd = cn.CreateCommand()) {
                            cmd.CommandText =
                                "SELECT v.version FROM manifest m " +
                                "JOIN ids i      ON m.id      = i.rowid " +
                                "JOIN versions v ON m.version = v.rowid " +
                                "WHERE i.id = $id COLLATE NOCASE";
                            cmd.Parameters.AddWithValue("$id", packageId);
                            using (var rd = cmd.ExecuteReader()) {
                                while (rd.Read()) {
                                    string v = rd.GetValue(0) as string;
                                    if (!string.IsNullOrEmpty(v)) versions.Add(v);
                                }
                            }
                        }
                        // A literal "Latest" sorts first, then the padded keys compare in
                        // descending ordinal order. For example, "1.10.0" gives
                        // 000000000001.000000000010.000000000000, which beats "1.9" with
                        // 000000000001.000000000009.
                        var ordered = versions
                            .OrderByDescending(v => string.Equals(v, "Latest", StringComparison.OrdinalIgnoreCase))
                            .ThenByDescending(VersionSortKey, StringComparer.Ordinal);
                        return ordered.FirstOrDefault();
                    }

                    log?.Invoke("[WingetCatalog] unrecognised index schema - no packages/manifest table");
                    return null;
                }
            } catch (Exception ex) {
                log?.Invoke($"[WingetCatalog] lookup failed for {packageId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Errors are swallowed, and rows read before an error are still returned.
        /// </summary>
        internal static List<WingetPackage> SearchPackages(string query, int max = 20000) {
            var results = new List<WingetPackage>();
            string q = (query ?? "").Trim();
            if (!File.Exists(IndexPath)) return results;
            try {
                var csb = new SqliteConnectionStringBuilder {
                    DataSource = IndexPath,
                    Mode       = SqliteOpenMode.ReadOnly,
                    Pooling    = false
                };
                using (var cn = new SqliteConnection(csb.ToString())) {
                    bool Has(string table) {
                        using (var t = cn.CreateCommand()) {
                            t.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n LIMIT 1";
                            t.Parameters.AddWithValue("$n", table);
                            return t.ExecuteScalar() != null;
                        }
                    }
                    cn.Open();
                    using (var cmd = cn.CreateCommand()) {
                        if (Has("packages")) {
                            // An empty query lists packages alphabetically by name. Otherwise it
                            // matches the query as a substring of id or name and ranks name-prefix
                            // matches, then id-prefix matches, ahead of the rest.
                            cmd.CommandText = q.Length == 0
                                ? "SELECT id, name, latest_version FROM packages " +
                                  "ORDER BY name COLLATE NOCASE ASC, id COLLATE NOCASE ASC LIMIT $max"
                                : "SELECT id, name, latest_version FROM packages " +
                                  "WHERE id LIKE $q OR name LIKE $q " +
                                  "ORDER BY (name LIKE $pfx) DESC, (id LIKE $pfx) DESC, " +
                                  "name COLLATE NOCASE ASC, id COLLATE NOCASE ASC LIMIT $max";
                        } else if (Has("ids")) {
                            // With only an ids table, rows carry just the id, and name and version
                            // come back as empty strings.
                            cmd.CommandText = q.Length == 0
                                ? "SELECT id, '', '' FROM ids ORDER BY id COLLATE NOCASE ASC LIMIT $max"
                                : "SELECT id, '', '' FROM ids WHERE id LIKE $q " +
                                  "ORDER BY (id LIKE $pfx) DESC, id COLLATE NOCASE ASC LIMIT $max";
                        } else {
                            // With neither table present, the result is an empty list.
                            return results;
                        }
                        if (q.Length > 0) {
                            cmd.Parameters.AddWithValue("$q",   "%" + q + "%");
                            cmd.Parameters.AddWithValue("$pfx", q + "%");
                        }
                        cmd.Parameters.AddWithValue("$max", max);
                        using (var rd = cmd.ExecuteReader()) {
                            while (rd.Read()) {
                                string pid = rd.IsDBNull(0) ? "" : rd.GetString(0);
                                // Rows with a null or empty id are skipped, so every result has an
                                // Id.
                                if (pid.Length == 0) continue;
                                results.Add(new WingetPackage {
                                    Id      = pid,
                                    Name    = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                    Version = rd.IsDBNull(2) ? "" : rd.GetString(2)
                                });
                            }
                        }
                    }
                }
            } catch {
            }
            return results;
        }

        /// <summary>
        /// Uses the same ranking as SearchPackages but keeps only ids, with a small default limit.
        /// </summary>
        internal static List<string> SearchIds(string query, int max = 15)
            => SearchPackages(query, max).Select(p => p.Id).ToList();

        /// <summary>
        /// Splits on '.', '-' and '+', keeps each part's leading digits (or "0" when there are
        /// none) and left-pads each to 12 characters, so ordinal order matches numeric order. For
        /// example, "2.0-beta3" becomes 000000000002.000000000000.000000000000.
        /// </summary>
        internal static string VersionSortKey(string v) {
            var parts = v.Split('.', '-', '+');
            return string.Join(".", parts.Select(p => {
                string digits = new string(p.TakeWhile(char.IsDigit).ToArray());
                return (digits.Length > 0 ? digits : "0").PadLeft(12, '0');
            }));
        }
    }
}
