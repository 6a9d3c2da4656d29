/*
 * Supports the MSI editor's transform-changes panel. It reads a table's column and primary-key
 * names from an MSI through the installer COM object and picks a short display value for a row. It
 * also builds a key for a deleted row from its original values, and moves the grid to the row a
 * double-clicked change names. Row signatures separate values with '\x1f', while change keys join
 * them with '/'.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SwiftPack.Views;

namespace SwiftPack.Views;

public partial class EditMSIPage : Page
{
    private static (List<string> cols, List<string> keyCols) ReadTableShape(string msiPath, string table)
    {
        var cols = new List<string>();
        var keyCols = new List<string>();

        // A table name containing a backtick cannot be quoted in the query below, so two empty
        // lists are returned.
        if (table?.Contains('`') == true)
            return (cols, keyCols);

        dynamic? installer = null;
        dynamic? db = null;
        dynamic? view = null;
        try
        {
            installer = NewInstaller();
            db = installer.OpenDatabase(msiPath, 0);

            view = db.OpenView("SELECT * FROM `" + table + "`");
            view.Execute();

            // Field indexes in installer records start at 1, hence the loops from 1 to FieldCount.
            dynamic rec = view.ColumnInfo[0];
            int fields = rec.FieldCount;
            for (int i = 1; i <= fields; i++)
                cols.Add((string)rec.StringData(i));
            Release(rec);

            // Reading primary keys is wrapped separately so a failure there still keeps the column
            // names. Any earlier failure is swallowed, and whatever was collected, possibly
            // nothing, is returned.
            try
            {
                dynamic pkRec = db.PrimaryKeys[table];
                int pkCount = pkRec.FieldCount;
                for (int i = 1; i <= pkCount; i++)
                    keyCols.Add((string)pkRec.StringData(i));
                Release(pkRec);
            }
            catch
            {
            }
        }
        catch
        {
        }
        finally
        {
            // The view is closed before the COM objects are released, in reverse order of
            // creation.
            try { if (view != null) view.Close(); } catch { }
            Release(view);
            Release(db);
            Release(installer);
        }

        return (cols, keyCols);
    }

    /// <summary>
    /// Example: signature "7\x1fRun\x1fx" with columns Id, Name, Extra and key Id gives
    /// Trunc("Run"). If every non-key part is empty, the first part is used.
    /// </summary>
    private static string FirstNonKeyValue(string rowSig, List<string> cols, List<string> keyCols)
    {
        var parts = rowSig.Split('\x1f');
        for (int i = 0; i < parts.Length && i < cols.Count; i++)
        {
            if (!keyCols.Contains(cols[i]) && parts[i].Length > 0)
                return Trunc(parts[i]);
        }
        return parts.Length > 0 ? Trunc(parts[0]) : "";
    }

    private static string FirstCellValue(DataRow r, TableState st)
    {
        // Key names are matched case-insensitively here, unlike the case-sensitive list lookup in
        // FirstNonKeyValue.
        var skip = new HashSet<string>(st.KeyCols, StringComparer.OrdinalIgnoreCase);
        foreach (DataColumn c in st.Data.Columns)
        {
            if (!skip.Contains(c.ColumnName))
            {
                var v = (r[c] ?? "").ToString()!;
                if (v.Length > 0) return Trunc(v);
            }
        }
        return st.Data.Columns.Count > 0 ? Trunc((r[0] ?? "").ToString()!) : "";
    }

    /// <summary>
    /// Original values are read because a row marked Deleted has no current version. With no key
    /// columns the first column stands in, and key names missing from the table are skipped.
    /// </summary>
    private static string RowKeyOfStateDeleted(TableState st, DataRow r)
    {
        var keyCols = st.KeyCols.Count > 0
            ? st.KeyCols
            : (st.Data.Columns.Count > 0 ? new List<string> { st.Data.Columns[0].ColumnName } : new List<string>());
        var parts = keyCols
            .Where(k => st.Data.Columns.Contains(k))
            .Select(k => (r[k, DataRowVersion.Original] ?? "").ToString());
        return string.Join("/", parts);
    }

    private void LstTransform_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LstTransform.SelectedItem is not TransformChange ch || string.IsNullOrEmpty(ch.Table))
            return;

        if (!string.Equals(_currentTable, ch.Table, StringComparison.OrdinalIgnoreCase))
            LstTables.SelectedItem = ch.Table;

        // The search is queued at Background priority so it runs after the table-selection change
        // above has been handled.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (GridRows.ItemsSource is not DataView dv)
                return;
            if (!_tables.TryGetValue(ch.Table, out var st))
                return;

            // Both keys are turned into '\x1f' form and compared ordinally, and only the first
            // matching row is selected.
            var targetKey = ch.RowKey.Replace('/', '\x1f');
            foreach (DataRowView drv in dv)
            {
                var k = RowKeyOfState(st, drv.Row).Replace('/', '\x1f');
                if (string.Equals(k, targetKey, StringComparison.Ordinal))
                {
                    GridRows.SelectedItem = drv;
                    GridRows.ScrollIntoView(drv);
                    break;
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ClearTransformChanges()
    {
        _transformChanges.Clear();
        if (TabTransform?.IsChecked == true && TxtPanelSummary != null)
            TxtPanelSummary.Text = "";
    }
}
