using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;

namespace SwiftPack.Views;

public partial class EditMSIPage
{
    // Snapshot a table from the file via the installer COM automation object.
    // Rows are streamed with a hard cap so a huge File table can't run away with memory,
    // and the check honors the cancellation token.
    private static TableSnapshot? SnapshotFromFile(dynamic db, string table, CancellationToken token)
    {
        dynamic? view = null;
        try
        {
            // Table names are identifiers; a backtick would break out of the quoted name.
            if (table == null || table.Contains('`')) return null;

            view = db.OpenView("SELECT * FROM `" + table + "`");
            view.Execute();

            var snap = new TableSnapshot();

            // Column info records: 0 = names, 1 = types
            dynamic ci = view.ColumnInfo[0];
            dynamic types = view.ColumnInfo[1];
            int fieldCount = (int)ci.FieldCount;
            var colKind = new char[fieldCount + 1]; // 'i','v','s' per 1-based column
            for (int c = 1; c <= fieldCount; c++)
            {
                string name = (string)ci.StringData(c);
                string type = (string)types.StringData(c);
                char lead = char.ToLowerInvariant(type.Length > 0 ? type[0] : 's');

                // Type codes i/j map to integer, v/o to binary stream, and anything else,
                // including an empty code, to string.
                char kind = lead == 'i' || lead == 'j' ? 'i'
                          : lead == 'v' || lead == 'o' ? 'v'
                          : 's';
                colKind[c] = kind;
                snap.Columns.Add(name);
                snap.ColKind[name] = kind;

                // s<num> carries the declared length for string columns
                int maxLen = 0;
                // Digits start after the type letter: "s72" yields 72, and the scan stops at the
                // first non-digit once a number has begun.
                for (int t = 1; t < type.Length; t++)
                {
                    if (char.IsDigit(type[t])) maxLen = maxLen * 10 + (type[t] - '0');
                    else if (maxLen > 0) break;
                }
                if (kind == 's' && maxLen > 0)
                    snap.ColMaxLen[name] = maxLen;
            }
            Release(ci);
            Release(types);

            // Primary key columns
            try
            {
                dynamic keys = db.PrimaryKeys[table];
                for (int k = 1; k <= (int)keys.FieldCount; k++)
                    snap.KeyCols.Add((string)keys.StringData(k));
                Release(keys);
            }
            catch { }

            // When the key lookup fails or returns nothing, the first column stands in as the key
            // so the snapshot always has one when it has columns.
            if (snap.KeyCols.Count == 0 && snap.Columns.Count > 0)
                snap.KeyCols.Add(snap.Columns[0]);

            // Stream rows, capped
            int rows = 0;
            while (true)
            {
                // The token is checked only every 1024 rows (rows 0, 1024, 2048...), so
                // cancellation can lag by up to 1023 fetches; the rethrow below keeps it from
                // being swallowed as a null result.
                if ((rows % 1024) == 0) token.ThrowIfCancellationRequested();
                dynamic? rec = view.Fetch();
                if (rec == null) break;

                var cells = new string[fieldCount];
                for (int c = 1; c <= fieldCount; c++)
                {
                    // Binary cells are never read, only shown as a placeholder.
                    cells[c - 1] = colKind[c] == 'v'
                        ? "(binary)"
                        : (string)rec.StringData(c);
                }
                snap.Rows.Add(cells);
                Release(rec);
                // The cap is checked after adding, so a capped snapshot holds exactly 20,000 rows;
                // Capped is set even when that was the last row.
                if (++rows >= 20000) { snap.Capped = true; break; }
            }
            return snap;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
        finally
        {
            try { view?.Close(); } catch { }
            Release(view);
        }
    }
}
