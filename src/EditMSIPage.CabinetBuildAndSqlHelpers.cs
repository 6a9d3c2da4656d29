using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    /// <summary>
    /// Opens a finished MSI for editing its tables in place.
    /// </summary>
    public partial class EditMSIPage : Page
    {
        // ---------- File writer (for the "Added" tab) ----------
        // Produces a cabinet for a batch of added files: copies them into a temp folder named exactly
        // as their keys, runs makecab with a .ddf whose destination names are those keys, and returns
        // the finished .cab. If building fails, the temp folder is removed again.
        private static string BuildCabinet(List<(string fileKey, string sourcePath)> items, string cabName)
        {
            string folder = Path.Combine(Path.GetTempPath(), "swpkadd_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            try
            {
                var ddf = new StringBuilder();
                ddf.AppendLine(".OPTION EXPLICIT");
                ddf.AppendLine(".Set Cabinet=on");
                ddf.AppendLine(".Set Compress=on");
                ddf.AppendLine(".Set MaxDiskSize=0");
                ddf.AppendLine(".Set CabinetName1=" + cabName);
                // The cabinet is written into the working directory, which is the temp folder, so
                // its path is folder plus cabName.
                ddf.AppendLine(".Set DiskDirectory1=.");
                foreach (var it in items)
                {
                    // Files are copied under their keys so the names stored inside the cabinet are
                    // the keys; overwrite is on, so a repeated key leaves only the last source's
                    // content.
                    File.Copy(it.sourcePath, Path.Combine(folder, it.fileKey), true);
                    ddf.AppendLine("\"" + it.fileKey + "\"");
                }
                string ddfPath = Path.Combine(folder, "files.ddf");
                File.WriteAllText(ddfPath, ddf.ToString());
                var psi = new System.Diagnostics.ProcessStartInfo("makecab.exe", "/F \"" + ddfPath + "\"")
                {
                    WorkingDirectory = folder,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // Output is captured as it arrives rather than with ReadToEnd, and the process gets a
                // deadline; if makecab is still running after it, fail with a readable message.
                var log = new StringBuilder();
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    if (p == null)
                        throw new Exception("makecab could not be started.");
                    p.OutputDataReceived += (_, ea) => { if (ea.Data != null) { lock (log) log.AppendLine(ea.Data); } };
                    p.ErrorDataReceived += (_, ea) => { if (ea.Data != null) { lock (log) log.AppendLine(ea.Data); } };
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Ten minutes, in milliseconds: 10 * 60 * 1000 = 600000.
                    if (!p.WaitForExit(10 * 60 * 1000))
                    {
                        // Killing can fail if makecab exits at that moment; the timeout message is
                        // thrown either way.
                        try { p.Kill(entireProcessTree: true); } catch { }
                        throw new Exception("Building the cabinet gave up after ten minutes. makecab was still running and has been stopped.");
                    }
                    // The timed WaitForExit can return before the redirected output has been fully
                    // read; this untimed call waits for the async readers to finish so the log
                    // below is complete.
                    p.WaitForExit(); // flush the async readers
                }
                string cab = Path.Combine(folder, cabName);
                // makecab's exit code is not checked; a missing cabinet file is what counts as
                // failure.
                if (!File.Exists(cab))
                {
                    string detail;
                    lock (log) { detail = log.ToString(); }
                    // Only the last 600 characters are kept, since makecab's errors tend to come
                    // at the end of its output.
                    if (detail.Length > 600) detail = detail.Substring(detail.Length - 600);
                    throw new Exception("Could not build the cabinet for the added files." + (detail.Trim().Length > 0 ? "\n\nmakecab said:\n" + detail.Trim() : ""));
                }
                return cab;
            }
            catch
            {
                // Building failed, so no Save will ever get the chance to clean this up.
                try { Directory.Delete(folder, true); } catch { }
                // The original exception is rethrown after cleanup so the caller sees the real
                // cause.
                throw;
            }
        }

        // ---------- SQL helpers ----------

        // Execute SQL on a database with no output.
        private static void ExecSql(dynamic db, string sql)
        {
            dynamic v = null;
            try
            {
                v = db.OpenView(sql);
                v.Execute();
            }
            finally
            {
                // Close is attempted even when Execute threw, and its own failure is swallowed so
                // the view is still released.
                try { if (v != null) v.Close(); } catch { }
                Release(v);
            }
        }

        private static int MaxIntInColumn(DataTable t, string col)
        {
            // Starting at zero means an empty table, a missing column or no numeric values all
            // give 0, and negative values are never returned.
            int max = 0;
            if (t.Columns.Contains(col))
            {
                foreach (DataRow r in t.Rows)
                {
                    // Reading a Deleted row's current value throws, so those rows are skipped.
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (r[col] != DBNull.Value && int.TryParse(r[col].ToString(), out int v))
                        if (v > max) max = v;
                }
            }
            return max;
        }

        // Applies a committed property change to the separate Property grid, adding a row when the
        // grid has none for this name. Returns false when the change turned out to alter nothing.
        private bool ApplyChangeToPropertyGrid(string name, string val)
        {
            DataRow target;
            if (!_tables.TryGetValue("Property", out TableState pst))
            {
                pst = LoadTable("Property");
                if (pst == null) return false;
                _tables["Property"] = pst;
            }
            // Falls back to the first and second columns when the grid lacks the expected names;
            // with fewer columns there is nothing to write and the change is reported as not
            // applied.
            string nameCol = pst.Data.Columns.Contains("Property") ? "Property"
                : pst.Data.Columns.Count > 0 ? pst.Data.Columns[0].ColumnName : "";
            string valCol = pst.Data.Columns.Contains("Value") ? "Value"
                : pst.Data.Columns.Count > 1 ? pst.Data.Columns[1].ColumnName : "";
            if (nameCol.Length == 0 || valCol.Length == 0) return false;

            // The name is matched case-insensitively, and rows already deleted or marked for
            // deletion are ignored so a new row is added instead.
            DataRow match = pst.Data.Rows.Cast<DataRow>()
                .FirstOrDefault(r => r.RowState != DataRowState.Deleted &&
                                     !pst.MarkedDelete.Contains(r) &&
                                     string.Equals((r[nameCol] ?? "").ToString(), name, StringComparison.OrdinalIgnoreCase));
            bool changed = true;
            if (match != null)
            {
                match[valCol] = val;
                target = match;
                // Writing the same value back still marks the row Modified; rejecting it returns
                // the row to Unchanged so it is not counted as an edit.
                if (match.RowState == DataRowState.Modified && !RowHasRealEdit(pst, match))
                {
                    match.RejectChanges();
                    changed = false;
                }
            }
            else
            {
                var nr = pst.Data.NewRow();
                // Every column is filled with an empty string first so no cell of the new row
                // stays DBNull.
                foreach (DataColumn c in pst.Data.Columns) nr[c] = "";
                nr[nameCol] = name;
                nr[valCol] = val;
                pst.Data.Rows.Add(nr);
                target = nr;
            }
            RevealPropertyInFormView(target);

            // Switch the table list to Property so its grid is the one shown.
            if (!string.Equals(_currentTable, "Property", StringComparison.OrdinalIgnoreCase))
            {
                // The table switch is programmatic, so the check that would normally run on
                // leaving the current table is held off.
                _suppressTableValidation = true;
                LstTables.SelectedItem = "Property";
                _suppressTableValidation = false;
            }
            // Select the touched row once that view has been bound (the switch above binds it).
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (GridRows.ItemsSource is DataView dv)
                {
                    foreach (DataRowView rv in dv)
                    {
                        // Matched by reference because the same DataRow is shared between the
                        // table and its view.
                        if (ReferenceEquals(rv.Row, target))
                        {
                            GridRows.SelectedItem = rv;
                            GridRows.ScrollIntoView(rv);
                            break;
                        }
                    }
                }
                DeferRefreshVisuals();
            }), DispatcherPriority.Background);
            return changed;
        }

        // Whether a row holds an edit that actually changes something. A Modified row counts only
        // when one of its values differs from the original; an Unchanged row never counts.
        private static bool RowHasRealEdit(TableState st, DataRow r)
        {
            // Added and Deleted rows count as edits; only Unchanged rows do not.
            if (r.RowState != DataRowState.Modified) return r.RowState != DataRowState.Unchanged;
            foreach (DataColumn c in st.Data.Columns)
                if ((r[c, DataRowVersion.Original] ?? "").ToString() != (r[c, DataRowVersion.Current] ?? "").ToString())
                    return true;
            return false;
        }

        private bool PropertyExists(string prop)
        {
            dynamic inst = null, db = null, v = null;
            try
            {
                inst = NewInstaller();
                // Mode 0 opens the package read-only, so this check never writes to it.
                db = inst.OpenDatabase(_msiPath, 0);
                // The name is passed through Esc before it goes into the quoted SQL literal.
                v = db.OpenView("SELECT `Value` FROM `Property` WHERE `Property`='" + Esc(prop) + "'");
                v.Execute();
                dynamic rec = v.Fetch();
                bool exists = rec != null;
                Release(rec);
                return exists;
            }
            catch { return false; }
            finally
            {
                try { if (v != null) v.Close(); } catch { }
                Release(v);
                Release(db);
                Release(inst);
            }
        }
    }
}
