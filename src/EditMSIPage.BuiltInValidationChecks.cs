/*
 * Runs a set of table checks over an .msi package and returns the problems found as a sorted list
 * of ValidationIssue records. RunValidationCore first decides which tables the checks need. It
 * then takes one snapshot of each, reading through a lazily opened native msi.dll handle, or
 * through the NewInstaller object when that read fails, and caches every snapshot. Tabs edited on
 * the page take precedence over file contents. The checks then run in a fixed sequence and append
 * to one shared issue list. Snapshots stop at a row cap and set Capped, and checks that need a
 * whole table skip capped ones so they never report on partial data.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    /// <summary>
    /// Edits the open .msi's tables. Validation reads the tables through native msi.dll
    /// (MsiOpenDatabase, MsiDatabaseOpenView, MsiViewGetColumnInfo, MsiRecord*).
    /// </summary>
    public partial class EditMSIPage : Page
    {
        /// <summary>
        /// In-process validation of the tables: empty or duplicate primary keys, non-numeric
        /// integers, the `_Validation` constraints (or the built-in foreign keys when the
        /// package has none), duplicate sequence numbers, empty properties, orphan components,
        /// shared component GUIDs, key paths and column lengths.
        /// </summary>
        private static List<ValidationIssue> RunValidationCore(string msiPath, List<string> available, Dictionary<string, TableSnapshot> edited, System.Threading.CancellationToken token)
        {
            // Every check below appends to this one list, which is sorted only at the very end.
            var issues = new List<ValidationIssue>();
            // The cache is seeded with the edited snapshots, so an edited tab always wins over the
            // file's copy. It is case-insensitive, so "property" and "Property" resolve to the
            // same entry.
            var cache = new Dictionary<string, TableSnapshot>(edited, StringComparer.OrdinalIgnoreCase);
            // SnapshotTable reads only names in this set from the file. Any other name yields null
            // unless it is already in the cache.
            var availSet = new HashSet<string>(available, StringComparer.OrdinalIgnoreCase);
            // These three are shared with the local SnapshotTable through closure. A zero handle
            // and null objects mean "not opened yet", and the finally block releases whatever
            // SnapshotTable ended up opening.
            uint hNativeDb = 0;
            dynamic? inst = null;
            dynamic? db = null;
            try
            {
                // Property is always wanted because the empty-value check reads it. Both ends of
                // every built-in foreign key are wanted too.
                var wantNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Property" };
                foreach (var fk in _foreignKeys)
                {
                    if (fk.fromTable.Length > 0) wantNames.Add(fk.fromTable);
                    if (fk.keyTable.Length > 0) wantNames.Add(fk.keyTable);
                }
                foreach (var seqTable in _sequenceTables) wantNames.Add(seqTable); // always, for the duplicate check below
                foreach (var kv in edited) wantNames.Add(kv.Key);                      // every tab on the page

                /* One snapshot per name, used by every check after this loop. */
                var needed = new Dictionary<string, TableSnapshot>(StringComparer.OrdinalIgnoreCase);
                // A name that cannot be snapshotted is simply left out of `needed`. Each later
                // check looks tables up with TryGetValue, so a missing table silently skips its
                // check.
                foreach (var name in wantNames)
                {
                    token.ThrowIfCancellationRequested();
                    var snapshot = SnapshotTable(name);
                    if (snapshot != null) needed[name] = snapshot;
                }
                // This reads through its own native session, separate from hNativeDb. Any failure
                // yields an empty list, which switches the code below to the built-in fallbacks.
                var constraints = ReadColumnConstraints(msiPath, token);
                var haveConstraints = constraints.Count > 0;
                // Nullable "Y" in _Validation = the column may be empty (msidbValidationAllowedNull).
                var nullable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { "Upgrade\x1FVersionMin", "Upgrade\x1FVersionMax", "Upgrade\x1FLanguage" };
                // The key format is table + U+001F + column, the same one CheckPrimaryKeys builds.
                // The three Upgrade columns stay exempt even when the package has no _Validation
                // rows.
                foreach (var constraint in constraints)
                    if (string.Equals(constraint.Nullable, "Y", StringComparison.OrdinalIgnoreCase))
                        nullable.Add(constraint.Table + "\x1F" + constraint.Column);

                // Key and integer checks run on every snapshot, including tabs that no other check
                // reads.
                foreach (var kv in needed)
                {
                    token.ThrowIfCancellationRequested();
                    string table = kv.Key;
                    var st = kv.Value;
                    CheckPrimaryKeys(table, st, issues, nullable);
                    CheckIntegerColumns(table, st, issues);
                }
                // SnapshotTable is passed along so that CheckFromValidationTable can fetch tables
                // outside `needed`. Those tables are cached as well.
                if (haveConstraints)
                    CheckFromValidationTable(constraints, SnapshotTable, issues, token);

                // Foreign keys. Only when _Validation supplied nothing - otherwise _Validation is the
                // constraint authority and the hardcoded _foreignKeys table is only the fallback.
                if (!haveConstraints)
                    foreach (var fk in _foreignKeys)
                    {
                        token.ThrowIfCancellationRequested();
                        if (fk.keyTable.Length == 0) continue; // deliberately skipped
                        // Both the referencing table and its column must exist. Otherwise the key
                        // cannot be checked and nothing is reported.
                        if (needed.TryGetValue(fk.fromTable, out var from))
                        {
                            if (!from.HasColumn(fk.fromColumn)) continue;
                            if (!needed.TryGetValue(fk.keyTable, out var to)) continue; // the KEY table wasn't materialized;
                                                                                        // skip rather than false-flag its children.
                            if (!to.HasColumn(fk.keyColumn)) continue;
                            if (to.Capped) continue;                                    // never emit a wrong "X not in Y" off a capped key table
                            // Key matching is ordinal, so case differences count as mismatches.
                            var keys = new HashSet<string>(StringComparer.Ordinal);
                            var toIdx = to.ColIndex(fk.keyColumn);
                            foreach (var row in to.Rows) keys.Add(row[toIdx]);
                            var fromIdx = from.ColIndex(fk.fromColumn);
                            foreach (var row in from.Rows)
                            {
                                var val = row[fromIdx];
                                // Blank values are treated as null references and not flagged. For
                                // example, a File row whose Component_ is "C1", with no Component
                                // row "C1", produces one Error.
                                if (string.IsNullOrWhiteSpace(val) || keys.Contains(val)) continue;
                                issues.Add(new ValidationIssue
                                {
                                    Severity = "Error", Code = "ICE03-like", Table = fk.fromTable,
                                    RowKey = RowKeyOf(from, row), Column = fk.fromColumn,
                                    Message = $"“{val}” does not exist in {fk.keyTable}.{fk.keyColumn}.",
                                });
                            }
                        }
                    }

                // Two actions sharing the same Sequence number - reported as warning-only.
                foreach (var table in _sequenceTables)
                {
                    // A sequence table that was not read, or has no Sequence column, is skipped.
                    if (!needed.TryGetValue(table, out var st) || !st.HasColumn("Sequence")) continue;
                    var seqCol = st.ColIndex("Sequence");
                    // ColIndex may return -1 here. In that case the action name used in the
                    // message is "".
                    var actIdx = st.ColIndex("Action");
                    var seen = new Dictionary<string, string?>(StringComparer.Ordinal);
                    foreach (var row in st.Rows)
                    {
                        // Values are compared as trimmed text, so "0100" and "100" are not treated
                        // as equal.
                        var sequence = row[seqCol].Trim();
                        // An empty or zero sequence is skipped. With A=100, B=100 and C=100, both
                        // B and C are warned against A, because only the first owner of each
                        // number is remembered.
                        if (sequence.Length == 0 || sequence == "0") continue;
                        var action = actIdx >= 0 ? row[actIdx] : "";
                        if (seen.TryGetValue(sequence, out var other))
                            issues.Add(new ValidationIssue
                            {
                                Severity = "Warning", Code = "ICE-seq", Table = table,
                                RowKey = action, Column = "Sequence",
                                Message = $"Sequence {sequence} is shared with “{other}”.",
                            });
                        else seen[sequence] = action;
                    }
                }

                // Empty Property.Value - allowed by spec, but almost always unintentional.
                if (!haveConstraints && needed.TryGetValue("Property", out var prop) && prop.HasColumn("Property") && prop.HasColumn("Value"))
                {
                    // This runs only without _Validation constraints, where the Property row must
                    // have both columns present.
                    var nameIdx = prop.ColIndex("Property"); var valueIdx = prop.ColIndex("Value");
                    foreach (var row in prop.Rows)
                    {
                        var name = row[nameIdx]; var value = row[valueIdx];
                        // Rows with an empty property name are skipped. Those are already reported
                        // as empty primary keys.
                        if (name.Length > 0 && string.IsNullOrWhiteSpace(value))
                            issues.Add(new ValidationIssue
                            {
                                Severity = "Warning", Code = "ICE-prop", Table = "Property",
                                RowKey = name, Column = "Value", Message = "Property has an empty value.",
                            });
                    }
                }

                // Orphan Component - defined but never reachable from any Feature.
                token.ThrowIfCancellationRequested();
                // A capped Component table is skipped, because its missing rows could hide
                // references.
                if (needed.TryGetValue("Component", out var comp) && comp.HasColumn("Component") && !comp.Capped)
                {
                    var referenced = new HashSet<string>(StringComparer.Ordinal);
                    // If FeatureComponents is absent, `referenced` stays empty and featureComplete
                    // stays true. Every named component is then reported.
                    bool featureComplete = true;
                    if (needed.TryGetValue("FeatureComponents", out var fc) && fc.HasColumn("Component_"))
                    {
                        // This suppresses every orphan warning, but the references are still
                        // collected.
                        if (fc.Capped) featureComplete = false; // a capped Feature-Component table can't prove a component is orphaned
                        var idx = fc.ColIndex("Component_"); foreach (var row in fc.Rows) referenced.Add(row[idx]);
                    }
                    var nameIdx = comp.ColIndex("Component");
                    foreach (var row in comp.Rows)
                    {
                        var name = row[nameIdx];
                        // featureComplete is tested per row, but its value never changes inside
                        // the loop.
                        if (name.Length > 0 && !referenced.Contains(name) && featureComplete)
                            issues.Add(new ValidationIssue
                            {
                                Severity = "Warning", Code = "ICE-orphan", Table = "Component",
                                RowKey = name, Column = "Component",
                                Message = "Component is not referenced by any Feature (won't install).",
                            });
                    }
                }

                // Same GUID used by more than one component (ICE08-like).
                token.ThrowIfCancellationRequested();
                // GUIDs are compared case-insensitively after trimming, and the first component
                // that holds each GUID is kept as its owner.
                if (needed.TryGetValue("Component", out var compForGuids) && compForGuids.HasColumn("Component") && compForGuids.HasColumn("ComponentId") && !compForGuids.Capped)
                {
                    var idIdx = compForGuids.ColIndex("ComponentId"); var nameIdx = compForGuids.ColIndex("Component");
                    var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in compForGuids.Rows)
                    {
                        // Components with no GUID are skipped.
                        var id = row[idIdx].Trim(); if (id.Length == 0) continue;
                        if (seen.TryGetValue(id, out var other))
                            issues.Add(new ValidationIssue
                            {
                                Severity = "Warning", Code = "ICE08-like", Table = "Component",
                                RowKey = row[nameIdx], Column = "ComponentId",
                                Message = $"GUID {id} is also used by component “{other}”.",
                            });
                        else seen[id] = row[nameIdx];
                    }
                }

                // Component.KeyPath must name an actual File or Registry row (ICE-like).
                token.ThrowIfCancellationRequested();
                if (needed.TryGetValue("Component", out var compForKeyPaths) && compForKeyPaths.HasColumn("Component") && compForKeyPaths.HasColumn("KeyPath") && !compForKeyPaths.Capped)
                {
                    // File and Registry keys are collected only from tables that are present and
                    // not capped.
                    var files = new HashSet<string>(StringComparer.Ordinal);
                    if (needed.TryGetValue("File", out var ft) && ft.HasColumn("File") && !ft.Capped)
                    { var idx = ft.ColIndex("File"); foreach (var row in ft.Rows) files.Add(row[idx]); }
                    var regs = new HashSet<string>(StringComparer.Ordinal);
                    if (needed.TryGetValue("Registry", out var rt) && rt.HasColumn("Registry") && !rt.Capped)
                    { var idx = rt.ColIndex("Registry"); foreach (var row in rt.Rows) regs.Add(row[idx]); }
                    // When neither set has entries, the check is skipped entirely rather than
                    // flagging every KeyPath.
                    if (files.Count > 0 || regs.Count > 0)
                    {
                        var keyIdx = compForKeyPaths.ColIndex("KeyPath"); var nameIdx = compForKeyPaths.ColIndex("Component");
                        foreach (var row in compForKeyPaths.Rows)
                        {
                            // An empty KeyPath is skipped. For example, "app.exe" passes when a
                            // File row with key "app.exe" exists.
                            var kp = row[keyIdx].Trim(); if (kp.Length == 0) continue;
                            if (!(files.Contains(kp) || regs.Contains(kp)))
                                issues.Add(new ValidationIssue
                                {
                                    Severity = "Warning", Code = "ICE-keypath", Table = "Component",
                                    RowKey = row[nameIdx], Column = "KeyPath",
                                    Message = $"KeyPath “{kp}” matches no File or Registry row.",
                                });
                        }
                    }
                }

                // Value exceeds the column's declared size.
                token.ThrowIfCancellationRequested();
                // ColMaxLen is filled only for string columns with a nonzero size. A value of 80
                // characters in an "S72" column gives "Value is 80 chars; column max is 72."
                foreach (var kv in needed)
                {
                    var st = kv.Value;
                    foreach (var col in st.Columns)
                    {
                        if (!st.ColMaxLen.TryGetValue(col, out var max) || max <= 0) continue;
                        var idx = st.ColIndex(col);
                        foreach (var row in st.Rows)
                        {
                            var v = row[idx];
                            if (v.Length > max)
                                issues.Add(new ValidationIssue
                                {
                                    Severity = "Warning", Code = "ICE-len", Table = kv.Key,
                                    RowKey = RowKeyOf(st, row), Column = col,
                                    Message = $"Value is {v.Length} chars; column max is {max}.",
                                });
                        }
                    }
                }
            }
            finally
            {
                // Close the native database handle, release the engine objects, then collect
                // so their handles are freed before the next run.
                if (hNativeDb != 0) MsiApi.MsiCloseHandle(hNativeDb);
                Release(db);
                Release(inst);
                GC.Collect(); GC.WaitForPendingFinalizers();
            }

            // Errors come first, then issues are ordered by table name ignoring case. OrderBy is
            // stable, so issues within the same severity and table keep the order in which they
            // were found.
            return issues.OrderBy(i => i.Severity == "Error" ? 0 : 1).ThenBy(i => i.Table, StringComparer.OrdinalIgnoreCase).ToList();

            // Steps in order: an empty name gives null, then the cache is checked, then
            // availability, then the native read, then the fallback object. Only successful reads
            // are cached, so a table that failed is retried on the next call.
            TableSnapshot? SnapshotTable(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                if (cache.TryGetValue(name, out TableSnapshot cached))
                {
                    return cached;
                }
                if (!availSet.Contains(name))
                {
                    return null;
                }

                TableSnapshot snap = null;
                // The native handle is opened once per run, with a null persist argument, which
                // means read-only (MSIDBOPEN_READONLY).
                if (hNativeDb == 0u && MsiApi.MsiOpenDatabaseW(msiPath, IntPtr.Zero, out hNativeDb) != 0u)
                {
                    // The handle is reset to 0 after a failed open so that finally never closes it
                    // and the next call tries to open it again.
                    hNativeDb = 0u;
                }
                if (hNativeDb != 0u)
                {
                    // Native reads stop at ValidationRowCap rows and mark the snapshot Capped.
                    snap = SnapshotTableNative(hNativeDb, name, ValidationRowCap, token);
                }
                if (snap == null)
                {
                    // The fallback objects are created once and reused for every later fallback
                    // read in this run.
                    if (db == null)
                    {
                        inst = NewInstaller();
                        db = inst.OpenDatabase(msiPath, 0);
                    }
                    snap = SnapshotFromFile(db, name, token);
                }
                if (snap != null)
                {
                    cache[name] = snap;
                }
                return snap;
            }
        }

        /// <summary>
        /// First, each empty key cell is flagged unless its table/column is nullable. Then the
        /// row's key cells are joined with U+001F to detect duplicates. For example, keys (Dialog,
        /// Control) with "D1","OK" in two rows report the second row as RowKey "D1/OK", Column
        /// "Dialog+Control".
        /// </summary>
        private static void CheckPrimaryKeys(string table, TableSnapshot st, List<ValidationIssue> issues, HashSet<string> nullablePk)
        {
            /* Tables without a reported primary key fall back to their first column. */
            var keyCols = st.KeyCols.Count > 0 ? st.KeyCols
                : st.Columns.Count > 0 ? new List<string> { st.Columns[0] }
                : new List<string>();
            // A table with no columns has nothing to check.
            if (keyCols.Count == 0) return;
            // Key names that do not resolve to a column are dropped, so these are column positions
            // within the row.
            var keyIdx = keyCols.Select(k => st.ColIndex(k)).Where(ix => ix >= 0).ToArray();
            if (keyIdx.Length == 0) return;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in st.Rows)
            {
                foreach (var i in keyIdx)
                    if (string.IsNullOrWhiteSpace(row[i]) && !nullablePk.Contains(table + "\x1F" + st.Columns[i]))
                        issues.Add(new ValidationIssue
                        {
                            Severity = "Error", Code = "ICE-key", Table = table,
                            RowKey = RowKeyOf(st, row), Column = st.Columns[i],
                            Message = "Primary-key column is empty.",
                        });
                var key = string.Join("\x1F", keyIdx.Select(i => row[i]));
                // An all-empty key trims down to nothing. It was already flagged above, so it is
                // not also reported as a duplicate. Whitespace-only keys are not trimmed away and
                // do take part in the duplicate test.
                if (key.Trim('\x1F').Length > 0 && !seen.Add(key))
                    issues.Add(new ValidationIssue
                    {
                        Severity = "Error", Code = "ICE-dup", Table = table,
                        RowKey = key.Replace('\x1F', '/'), Column = string.Join("+", keyCols),
                        Message = "Duplicate primary key.",
                    });
            }
        }

        /// <summary>
        /// Only columns whose kind is 'i' are checked, which covers MSI "i" and "j" types mapped by
        /// SnapshotTableNative. Blank cells are allowed.
        /// </summary>
        private static void CheckIntegerColumns(string table, TableSnapshot st, List<ValidationIssue> issues)
        {
            for (int c = 0; c < st.Columns.Count; c++)
            {
                if (!st.ColKind.TryGetValue(st.Columns[c], out var kind) || kind != 'i') continue;
                foreach (var row in st.Rows)
                {
                    var v = row[c].Trim();
                    if (v.Length == 0) continue;
                    // For example, "-5" parses as a long and passes, while "12a" produces an
                    // Error.
                    if (!long.TryParse(v, out _))
                        issues.Add(new ValidationIssue
                        {
                            Severity = "Error", Code = "ICE-type", Table = table,
                            RowKey = RowKeyOf(st, row), Column = st.Columns[c],
                            Message = $"Integer column holds non-numeric value “{v}”.",
                        });
                }
            }
        }

        /// <summary>
        /// This uses the same first-column fallback as CheckPrimaryKeys and joins the key cells
        /// with "/". For a row with Dialog "D1" and Control "OK" the result is "D1/OK". A table
        /// with no columns yields "".
        /// </summary>
        private static string RowKeyOf(TableSnapshot st, string[] r)
        {
            var keyCols = st.KeyCols.Count > 0 ? st.KeyCols
                : st.Columns.Count > 0 ? new List<string> { st.Columns[0] }
                : new List<string>();
            return string.Join("/", keyCols.Select(k => st.ColIndex(k)).Where(ix => ix >= 0).Select(ix => r[ix]));
        }

        /// <summary>
        /// Reads a table through an already-open native msi handle (read-only).
        /// Callers own the handle.
        /// </summary>
        private static TableSnapshot? SnapshotTableNative(uint hDb, string table, int cap, System.Threading.CancellationToken token)
        {
            // Every handle starts at 0 and finally closes each nonzero one. hRec is zeroed after
            // every close so it is never closed twice.
            uint hView = 0, hCols = 0, hTypes = 0, hRec = 0;
            try
            {
                // The table name goes into the query between backquotes. Any failing step returns
                // null so the caller can try its fallback.
                if (MsiApi.MsiDatabaseOpenViewW(hDb, "SELECT * FROM `" + table + "`", out hView) != 0) return null;
                if (MsiApi.MsiViewExecute(hView, 0) != 0) return null;
                if (MsiApi.MsiViewGetColumnInfo(hView, MsiApi.MSICOLINFO_NAMES, out hCols) != 0) return null;
                if (MsiApi.MsiViewGetColumnInfo(hView, MsiApi.MSICOLINFO_TYPES, out hTypes) != 0) return null;

                // The column count comes from the names record. A view with no columns is treated
                // as unreadable.
                uint fieldCount = MsiApi.MsiRecordGetFieldCount(hCols);
                if (fieldCount == 0) return null;
                var snapshot = new TableSnapshot();
                // The kinds array is indexed from 1 to match MSI record field numbers, and slot 0
                // is unused.
                var kinds = new char[fieldCount + 1];
                for (int i = 1; i <= fieldCount; i++)
                {
                    var name = MsiGetString(hCols, (uint)i);
                    var typeStr = MsiGetString(hTypes, (uint)i);
                    // The first type letter is lowered because MSI uses its case only to mark
                    // nullability. i/j map to integer and v/o to binary. Everything else,
                    // including an empty type string, maps to string.
                    var kind = char.ToLowerInvariant(typeStr.Length > 0 ? typeStr[0] : 's');
                    kinds[i] = kind == 'i' || kind == 'j' ? 'i' : (kind == 'v' || kind == 'o' ? 'v' : 's');
                    snapshot.Columns.Add(name);
                    snapshot.ColKind[name] = kinds[i];
                    // "L0", "L255", "S72", "D32" - the number that follows the kind is the max visible length.
                    var num = 0;
                    // The digits after the first letter are read, stopping at the first non-digit
                    // after a number. "S72" gives 72, while "L0" gives 0, so no limit is recorded.
                    for (int k = 1; k < typeStr.Length; k++)
                    {
                        if (char.IsDigit(typeStr[k])) num = num * 10 + (typeStr[k] - '0');
                        else if (num > 0) break;
                    }
                    // Only string columns get a length limit. An integer type such as "i2" parses
                    // to 2 but is not stored.
                    if (kinds[i] == 's' && num > 0) snapshot.ColMaxLen[name] = num;
                }

                // When no primary key record comes back, the first column is used as the key
                // below.
                if (MsiApi.MsiDatabaseGetPrimaryKeysW(hDb, table, out hRec) == 0 && hRec != 0)
                {
                    var keyCount = MsiApi.MsiRecordGetFieldCount(hRec);
                    for (int k = 1; k <= keyCount; k++) snapshot.KeyCols.Add(MsiGetString(hRec, (uint)k));
                    MsiApi.MsiCloseHandle(hRec); hRec = 0;
                }
                if (snapshot.KeyCols.Count == 0 && snapshot.Columns.Count > 0)
                    snapshot.KeyCols.Add(snapshot.Columns[0]);

                // Cancellation is checked at rows 0, 1024, 2048 and so on, because (rows & 1023)
                // is zero only at multiples of 1024.
                for (int rows = 0; rows < cap; rows++)
                {
                    if ((rows & 1023) == 0) token.ThrowIfCancellationRequested();
                    // A failed fetch or null record means the view is exhausted. The snapshot is
                    // then complete and Capped stays false.
                    if (MsiApi.MsiViewFetch(hView, out hRec) != 0 || hRec == 0) return snapshot;
                    var fields = new string[fieldCount];
                    for (int i = 1; i <= fieldCount; i++)
                        fields[i - 1] = kinds[i] == 'v' ? "(binary)" : MsiGetString(hRec, (uint)i);
                    snapshot.Rows.Add(fields);
                    MsiApi.MsiCloseHandle(hRec); hRec = 0;
                }
                snapshot.Capped = true; // the row cap was reached before the view ran out
                return snapshot;
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
            finally
            {
                if (hRec != 0) MsiApi.MsiCloseHandle(hRec);
                if (hCols != 0) MsiApi.MsiCloseHandle(hCols);
                if (hTypes != 0) MsiApi.MsiCloseHandle(hTypes);
                if (hView != 0) { MsiApi.MsiViewClose(hView); MsiApi.MsiCloseHandle(hView); }
            }
        }

        /// <summary>Reads the whole `_Validation` table in one native session.</summary>
        private static List<ColConstraint> ReadColumnConstraints(string msiPath, System.Threading.CancellationToken token)
        {
            // A missing column has index -1, so absent optional _Validation columns read as "".
            static string Cell(string[] r, int ix) => ix >= 0 && ix < r.Length ? r[ix] : "";
            var result = new List<ColConstraint>();

            uint hDb = 0;
            try
            {
                // This uses a database handle of its own, closed in finally. An open failure
                // returns an empty list, and RunValidationCore treats that as "no _Validation".
                if (MsiApi.MsiOpenDatabaseW(msiPath, IntPtr.Zero, out hDb) != 0) return result;
                // At most 100000 _Validation rows are read.
                var snapshot = SnapshotTableNative(hDb, "_Validation", 100000, token);
                if (snapshot == null) return result;
                var tableIdx = snapshot.ColIndex("Table"); var columnIdx = snapshot.ColIndex("Column");
                // Without Table and Column no row can be attributed to a column, so the list stays
                // empty.
                if (tableIdx < 0 || columnIdx < 0) return result;
                var nullIdx = snapshot.ColIndex("Nullable");
                var minIdx = snapshot.ColIndex("MinValue"); var maxIdx = snapshot.ColIndex("MaxValue");
                var keyTableIdx = snapshot.ColIndex("KeyTable"); var keyColumnIdx = snapshot.ColIndex("KeyColumn");
                var categoryIdx = snapshot.ColIndex("Category"); var setIdx = snapshot.ColIndex("Set");
                foreach (var row in snapshot.Rows)
                    result.Add(new ColConstraint
                    {
                        Table = Cell(row, tableIdx), Column = Cell(row, columnIdx), Nullable = Cell(row, nullIdx),
                        MinValue = Cell(row, minIdx), MaxValue = Cell(row, maxIdx), KeyTable = Cell(row, keyTableIdx),
                        KeyColumn = Cell(row, keyColumnIdx), Category = Cell(row, categoryIdx), Set = Cell(row, setIdx),
                    });
                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch { return result; }
            finally
            {
                if (hDb != 0) MsiApi.MsiCloseHandle(hDb);
            }
        }

        /// <summary>
        /// True for the _Validation categories Version, Formatted, Template and Condition.
        /// </summary>
        private static bool IsNonKeyCategory(string category) =>
            string.Equals(category, "Version", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "Formatted", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "Template", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "Condition", StringComparison.OrdinalIgnoreCase);
    }
}
