/*
 * Reads one table of an MSI database through the Windows Installer API into a TableState holding
 * column names, type definitions, nullability, primary keys and up to 5000 rows as strings.
 * Database, view and column-info handles are opened in sequence and released in the finally block,
 * and any failed call or exception yields null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using MWD = Microsoft.Win32;
using System.Security.RightsManagement;

namespace SwiftPack.Views;

/// <summary>
/// MSI Editor — native MSI database editing via the Windows Installer API
/// </summary>
public partial class EditMSIPage : Page
{

    private static TableState BuildTableStateNative(string msiPath, string table)
    {
        uint db=0, view=0, colRec=0, typeRec=0;
        try {
            // A backtick would end the quoted table name in the SQL query, so such names are
            // refused.
            if (table != null && table.Contains('`')) return null;
            if (MsiApi.MsiOpenDatabaseW(msiPath, IntPtr.Zero, out db)!=0) return null;
            if (MsiApi.MsiDatabaseOpenViewW(db, "SELECT * FROM `"+table+"`", out view)!=0) return null;
            if (MsiApi.MsiViewExecute(view, 0)!=0) return null;
            var ts = new TableState();
            // Get column names
            if (MsiApi.MsiViewGetColumnInfo(view, MsiApi.MSICOLINFO_NAMES, out colRec)!=0) return null;
            if (MsiApi.MsiViewGetColumnInfo(view, MsiApi.MSICOLINFO_TYPES, out typeRec)!=0) return null;
            int cols = (int)MsiApi.MsiRecordGetFieldCount(colRec);
            if (cols<=0) return null;
            var kinds = new char[cols+1];
            for (int c=1;c<=cols;c++) {
                string name = MsiGetString(colRec,(uint)c);
                string def  = MsiGetString(typeRec,(uint)c);
                // The type definition's first letter gives the kind, and an uppercase letter marks
                // the column as nullable; for example "S72" gives 's' and nullable, while an empty
                // definition counts as string.
                char   kind = char.ToLowerInvariant(def.Length>0?def[0]:'s');
                if (def.Length>0 && char.IsUpper(def[0])) ts.NullableCols.Add(name);
                // Maps i/j to integer and v/o to binary; kinds is 1-based to match MSI record
                // field indices.
                kinds[c] = kind=='i'||kind=='j'?'i':(kind=='v'||kind=='o')?'v':'s';
                ts.ColKind[name]=kinds[c]; ts.ColType[name]=def;
                ts.Data.Columns.Add(name,typeof(string));
            }
            // Get primary keys
            uint pkRec;
            if (MsiApi.MsiDatabaseGetPrimaryKeysW(db,table,out pkRec)==0 && pkRec!=0) {
                int keyCount=(int)MsiApi.MsiRecordGetFieldCount(pkRec);
                for(int i=1;i<=keyCount;i++) ts.KeyCols.Add(MsiGetString(pkRec,(uint)i));
                MsiApi.MsiCloseHandle(pkRec);
            }
            // When no primary keys are reported, the first column is used as the key.
            if (ts.KeyCols.Count==0 && ts.Data.Columns.Count>0)
                ts.KeyCols.Add(ts.Data.Columns[0].ColumnName);
            // Fetch rows
            int rowCount=0;
            // Loading stops at 5000 rows, so RowCount can be below the table's real size.
            while (rowCount<5000) {
                uint row;
                if (MsiApi.MsiViewFetch(view,out row)!=0 || row==0) break;
                var vals=new object[cols];
                for(int c=1;c<=cols;c++)
                    vals[c-1] = kinds[c]=='v'?"(binary)" : MsiGetString(row,(uint)c);
                ts.Data.Rows.Add(vals);
                MsiApi.MsiCloseHandle(row); rowCount++;
            }
            // Marks loaded rows unchanged so later edits show up as DataTable changes.
            ts.Data.AcceptChanges();
            ts.RowCount = rowCount;
            return ts;
        } catch { return null; }
        finally {
            if (colRec!=0)  MsiApi.MsiCloseHandle(colRec);
            if (typeRec!=0) MsiApi.MsiCloseHandle(typeRec);
            // The view is closed before its handle, and the database handle is released last.
            if (view!=0)    { MsiApi.MsiViewClose(view); MsiApi.MsiCloseHandle(view); }
            if (db!=0)      MsiApi.MsiCloseHandle(db);
        }
    }
}
