/*
 * Builds an in-memory snapshot of one table from a dynamic database object, keyed by primary-key
 * values, so row contents can be compared by key. Column names and types are read first, key
 * positions are resolved next, and rows are then fetched one at a time. Each COM object is
 * released as soon as it has been used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // -------- snapshot helpers --------
        // Returns a map: RowKey (PK columns joined with \x1F) -> FullRow (all columns joined with \x1F).
        // Binary/object columns are rendered as "(binary)".
        private static Dictionary<string, string> SnapshotTableFrom(dynamic db, string table)
        {
            dynamic view = null;
            try
            {
                // The name is wrapped in backticks in the query, so a name containing one yields
                // null instead of a query.
                if (table == null || table.IndexOf('`') >= 0) return null;

                view = db.OpenView("SELECT * FROM `" + table + "`");
                view.Execute();
                dynamic cols = view.ColumnInfo[0];
                dynamic colTypes = view.ColumnInfo[1];
                int n = (int)cols.FieldCount;

                // Capture column names + types to figure out PK positions.
                string[] colNames = new string[n + 1];
                // Arrays are 1-based to match StringData indexing, so slot 0 stays unused.
                bool[] isVarOrObj = new bool[n + 1]; // 'v'=Binary, 'o'=Object
                for (int i = 1; i <= n; i++)
                {
                    colNames[i] = (string)cols.StringData(i);
                    string t = (string)colTypes.StringData(i);
                    // An empty type string counts as 's', and the first letter is lowercased, so
                    // 'V' and 'v' both mark binary.
                    char kind = char.ToLowerInvariant(t.Length > 0 ? t[0] : 's');
                    isVarOrObj[i] = (kind == 'v' || kind == 'o');
                }

                Release(cols);
                Release(colTypes);

                // Identify PK columns via the database's PrimaryKeys record.
                List<int> pkPositions = new List<int>();
                // If the key lookup throws, pkPositions stays empty and the fallback below
                // applies.
                try
                {
                    dynamic pkView = db.PrimaryKeys[table];
                    int pkN = (int)pkView.FieldCount;
                    var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i <= pkN; i++) names.Add((string)pkView.StringData(i));
                    Release(pkView);

                    for (int i = 1; i <= n; i++) if (names.Contains(colNames[i])) pkPositions.Add(i);
                }
                catch { /* fallback below */ }
                // For example, a table with three columns and no known keys is keyed by column 1
                // alone.
                if (pkPositions.Count == 0 && n >= 1) pkPositions.Add(1);

                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                while (true)
                {
                    dynamic row = view.Fetch();
                    if (row == null) break;

                    var keys = new List<string>();
                    var full = new List<string>();
                    for (int i = 1; i <= n; i++)
                    {
                        string v = isVarOrObj[i] ? "(binary)" : (string)row.StringData(i);
                        full.Add(v);
                        if (pkPositions.Contains(i)) keys.Add(v);
                    }
                    // For key values "A" and "1" the key is "A\x1F1". A later row with the same
                    // key overwrites an earlier one.
                    map[string.Join("\x1F", keys)] = string.Join("\x1F", full);

                    Release(row);
                }
                return map;
            }
            catch
            {
                // Any failure returns null, which is distinct from an empty map for a table with
                // no rows.
                return null;
            }
            finally
            {
                // Errors from Close are swallowed so that Release still runs.
                try { if (view != null) view.Close(); } catch { }
                Release(view);
            }
        }
    }
}
