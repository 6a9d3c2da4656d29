/*
 * Reads one table of an MSI database into a TableState through the Windows Installer COM object.
 * It records each column's name, kind, nullability and type string, then the primary keys, then up
 * to 5000 rows as strings. Any failure returns null, and the finally block closes the view and
 * releases every COM object it created.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        private static TableState BuildTableStateCom(string msiPath, string table)
        {
            dynamic installer = null;
            dynamic db = null;
            dynamic view = null;
            try
            {
                // A backtick in the name would end the quoted identifier in the SQL below, so such
                // names are refused.
                if (table == null || table.IndexOf('`') >= 0) return null;
                installer = NewInstaller();
                // 0 = read-only
                db = installer.OpenDatabase(msiPath, 0);
                view = db.OpenView("SELECT * FROM `" + table + "`");
                view.Execute();

                var ts = new TableState();
                dynamic colInfo = view.ColumnInfo[0];        // column names
                dynamic types   = view.ColumnInfo[1];        // column types -> nullability
                int n = (int)colInfo.FieldCount;

                // Slot 0 is left unused so indexes match the 1-based field numbers that StringData
                // takes.
                var charTypes = new char[n + 1];
                for (int i = 1; i <= n; i++)
                {
                    string name = (string)colInfo.StringData(i);
                    string ty   = (string)types.StringData(i);
                    char kind = char.ToLowerInvariant(ty.Length > 0 ? ty[0] : 's');
                    // An uppercase first letter marks a nullable column; for example "I2" is
                    // nullable with kind 'i'.
                    if (ty.Length > 0 && char.IsUpper(ty[0])) ts.NullableCols.Add(name);
                    // i and j fold to integer, v and o to binary, and anything else to string.
                    charTypes[i] = kind == 'i' || kind == 'j' ? 'i' : (kind == 'v' || kind == 'o' ? 'v' : 's');
                    ts.ColKind[name] = charTypes[i];
                    ts.ColType[name] = ty;
                    ts.Data.Columns.Add(name, typeof(string));
                }
                Release(colInfo);
                Release(types);

                // primary keys (ordered column names)
                try
                {
                    // If key lookup fails, the fallback below makes the first column the key.
                    dynamic pkObj = db.PrimaryKeys[table];
                    int keyCount = (int)pkObj.FieldCount;
                    for (int i = 1; i <= keyCount; i++) ts.KeyCols.Add((string)pkObj.StringData(i));
                    Release(pkObj);
                }
                catch { }
                if (ts.KeyCols.Count == 0 && ts.Data.Columns.Count > 0)
                    ts.KeyCols.Add(ts.Data.Columns[0].ColumnName);

                // rows
                int r = 0;
                while (true)
                {
                    dynamic rec = view.Fetch();
                    if (rec == null) break;
                    var vals = new object[n];
                    for (int i = 1; i <= n; i++)
                        vals[i - 1] = charTypes[i] == 'v' ? "(binary)" : (string)rec.StringData(i);
                    ts.Data.Rows.Add(vals);
                    r++;
                    Release(rec);
                    // RowCount therefore never exceeds 5000, even for larger tables.
                    if (r >= 5000) break;
                }
                // Marks the loaded rows as unchanged, so only later edits show up as changes.
                ts.Data.AcceptChanges();
                ts.RowCount = r;
                return ts;
            }
            catch { return null; }
            finally
            {
                try { view?.Close(); } catch { }
                Release(view);
                Release(db);
                Release(installer);
            }
        }
    }
}
