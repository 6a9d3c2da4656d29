using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        // Builds the WHERE clause that finds a row by its original key values, each
        // quoted by the column's kind.
        private static string SqlKeyWhere(TableState st, DataRow r)
        {
            return string.Join(" AND ", st.KeyCols.Select(k =>
            {
                // The original version is used because a key edit changes the current value, and
                // the row in the database still carries the old one.
                string v = Cv(r[k, DataRowVersion.Original]);
                // An empty original value matches with IS NULL, since the database stores empty
                // strings as null; "=" would never match such a row.
                return v.Length > 0 ? "`" + k + "`=" + SqlVal(st.ColKind[k], v)
                                    : "`" + k + "` IS NULL";
            }));
        }

        private static string SqlInsertRow(string table, TableState st, DataRow r)
        {
            // Stream columns, kind 'v', are never part of the insert, so a row inserted here has
            // no stream data.
            var cols = st.Data.Columns.Cast<DataColumn>().Where(c => st.ColKind[c.ColumnName] != 'v').ToList();
            return "INSERT INTO `" + table + "` (" +
                   string.Join(", ", cols.Select(c => "`" + c.ColumnName + "`")) + ") VALUES (" +
                   string.Join(", ", cols.Select(c => SqlVal(st.ColKind[c.ColumnName], Cv(r[c])))) + ")";
        }

        // Writes every edited table back to the open database: deleted rows are removed,
        // added rows inserted and changed rows updated. Stream columns are left out.
        private void ApplyTableEdits(dynamic db)
        {
            foreach ((string table, TableState st) in _tables.Select(kv => (kv.Key, kv.Value)))
            {
                // A table with a CREATE statement is created before its new rows go in;
                // if it already exists the failure is ignored.
                if (st.CreateSql.Length > 0 && st.Data.Rows.Cast<DataRow>().Any(r => r.RowState == DataRowState.Added))
                {
                    // createView is declared outside the try so the finally block can close and
                    // release it even when OpenView or Execute throws.
                    dynamic createView = null;
                    try
                    {
                        createView = db.OpenView(st.CreateSql);
                        createView.Execute();
                    }
                    catch { }
                    finally { try { createView?.Close(); } catch { } Release(createView); }
                }

                // The rows are copied to a list first so the loop reads a fixed set while
                // statements run.
                foreach (DataRow r in st.Data.Rows.Cast<DataRow>().ToList())
                {
                    var stmts = new List<string>();
                    // Rows marked for deletion are deleted even if they were also modified, and a
                    // delete uses the original key values so a row whose key was edited is still
                    // found. An added row marked for deletion was never written, so it is skipped.
                    if (r.RowState == DataRowState.Added && st.MarkedDelete.Contains(r)) continue;
                    if (st.MarkedDelete.Contains(r) || r.RowState == DataRowState.Deleted)
                        stmts.Add("DELETE FROM `" + table + "` WHERE " + SqlKeyWhere(st, r));
                    else if (r.RowState == DataRowState.Added)
                    {
                        // Rows whose stream is still to be embedded are written by
                        // EmbedAddedStreams instead.
                        var pending = PendingStreamRows(table, out string keyCol);
                        // An added Icon or Binary row whose file is still waiting is skipped here,
                        // so it is not inserted twice; a row with no matching key column falls
                        // through to a plain insert.
                        if (pending != null && st.Data.Columns.Contains(keyCol)
                                            && pending.ContainsKey(Cv(r[keyCol])))
                            continue;
                        stmts.Add(SqlInsertRow(table, st, r));
                    }
                    else if (r.RowState == DataRowState.Modified)
                    {
                        var changed = st.Data.Columns.Cast<DataColumn>()
                            .Where(c => st.ColKind[c.ColumnName] != 'v')
                            .Where(c => !Equals(r[c, DataRowVersion.Original], r[c, DataRowVersion.Current])).ToList();
                        // A row can be Modified while every value matches its original, for
                        // example after an edit was typed back; nothing is written then.
                        if (changed.Count == 0) continue;
                        if (changed.Any(c => st.KeyCols.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase)))
                        {
                            // An UPDATE cannot change the key, so the row is deleted and
                            // inserted again. A table holding a stream cannot carry it across.
                            if (st.ColKind.Values.Any(k => k == 'v'))
                                throw new InvalidOperationException(
                                    "A row in the " + table + " table has had a key column changed, " +
                                    "and that table stores a stream which cannot be carried across the " +
                                    "rewrite. Undo the key change and edit the row's other columns instead.");
                            // The delete must run before the insert; in the other order the new
                            // row would clash with the old key when only the case or other columns
                            // differ, or the delete would remove the new row when the key is
                            // unchanged.
                            stmts.Add("DELETE FROM `" + table + "` WHERE " + SqlKeyWhere(st, r));
                            stmts.Add(SqlInsertRow(table, st, r));
                        }
                        else
                        {
                            string set = string.Join(", ", changed.Select(c =>
                                "`" + c.ColumnName + "`=" + SqlVal(st.ColKind[c.ColumnName], Cv(r[c]))));
                            // Only changed columns go into SET, so unchanged values, including
                            // ones the grid may format differently, are left as they are.
                            stmts.Add("UPDATE `" + table + "` SET " + set + " WHERE " + SqlKeyWhere(st, r));
                        }
                    }
                    foreach (string sql in stmts)
                    {
                        dynamic view = null;
                        // Each statement gets its own view, and a failure here is not caught, so
                        // the remaining edits are not applied once one statement fails.
                        try { view = db.OpenView(sql); view.Execute(); }
                        finally { try { view?.Close(); } catch { } Release(view); }
                    }
                }
            }
        }

        // File attributes for a newly added file: vital, and compressed unless it is
        // copied beside the package uncompressed.
        private static string FileAttrsFor(FileMedia media) => media == FileMedia.Uncompressed
            ? "8704"                  // msidbFileAttributesVital | msidbFileAttributesNoncompressed
            : "16896";                // msidbFileAttributesVital | msidbFileAttributesCompressed
        // Folder the package is sitting in, which is where uncompressed copies of the
        // files have to go: installers look loose files up next to the MSI, not inside it.
        // During a transform that is the original package, not the transform being shown.
        private string PackageFolder()
        {
            // A transform path with no original package recorded falls back to the open package's
            // own path.
            string basePath = _viewingTransform && _transformOriginalMsi.Length > 0
                ? _transformOriginalMsi : _msiPath;
            // GetDirectoryName can throw on a malformed path and returns null for a root; both
            // give "".
            try { return System.IO.Path.GetDirectoryName(basePath) ?? ""; }
            catch { return ""; }
        }

        // Asks where the files being added should be stored; null when the user cancels.
        private FileMedia? AskFileMedia(int fileCount)
        {
            var win = BuildNewDialog("Add files");
            var (_, shellGrid, _, _, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, "Add files");

            int row = 0;
            shellGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var count = new TextBlock
            {
                Text = $"Where should {(fileCount == 1 ? "the file" : $"these {fileCount} files")} " +
                       "sit once the package is saved?",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = valFg,
                Margin = new Thickness(0, 2, 0, 8)
            };
            Grid.SetRow(count, row);
            Grid.SetColumn(count, 1);
            shellGrid.Children.Add(count);
            row++;

            // One choice per location, the first one checked.
            var panel = new StackPanel();
            RadioButton Row(string head, string sub, bool check)
            {
                var rb = new RadioButton
                {
                    IsChecked = check,
                    Margin = new Thickness(0, 2, 0, 6),
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = head, FontSize = 12, Foreground = valFg },
                            new TextBlock { Text = sub, FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = lblFg }
                        }
                    }
                };
                panel.Children.Add(rb);
                return rb;
            }
            Row("Inside the package", "A new cabinet is built and stored in the MSI itself, "
                + "so the package stays one self-contained file. This is what Intune needs.", true);
            var rbCab = Row("In a cabinet beside the package", "A new .cab is written next to "
                + "the MSI. The two files have to travel together.", false);
            var rbLoose = Row("Uncompressed beside the package", "The files are copied to wherever "
                + "this package makes the installer look for loose files, which for most packages "
                + "is the folder the MSI sits in. Everything has to travel together.", false);

            shellGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock
            {
                Text = "Location", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = lblFg, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 8, 0)
            };
            Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
            Grid.SetRow(panel, row); Grid.SetColumn(panel, 1);
            shellGrid.Children.Add(lbl);
            shellGrid.Children.Add(panel);
            row++;

            FileMedia? picked = null;
            shellGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decisionIcon = NdDecisionIcon();
            Grid.SetRow(decisionIcon, row);
            Grid.SetColumn(decisionIcon, 0);
            shellGrid.Children.Add(decisionIcon);
            var buttons = NdMakeButtons(btnStyle,
                ("✔ Add",
                    () =>
                    {
                        // The loose option is checked first, then the cabinet beside the package;
                        // with neither checked, the inside-the-package choice is the answer.
                        picked = rbLoose.IsChecked == true ? FileMedia.Uncompressed
                               : rbCab.IsChecked == true ? FileMedia.ExternalCab
                               : FileMedia.StreamedCab;
                        win.DialogResult = true;
                    }),
                ("Cancel", () => win.DialogResult = false));
            Grid.SetRow(buttons, row);
            Grid.SetColumn(buttons, 1);
            shellGrid.Children.Add(buttons);
            win.ShowDialog();
            // picked stays null when the dialog is closed without Add, which the caller reads as a
            // cancel.
            return picked;
        }

        // The DefaultDir column is "Target:Source" (or one name for both), each part
        // "Short|Long", where a "." means the parent folder itself. What matters here is
        // the long name of the source part.
        private static string MsiSourceDirName(string defaultDir)
        {
            if (string.IsNullOrEmpty(defaultDir)) return "";
            int colon = defaultDir.IndexOf(':');
            string s = colon >= 0 ? defaultDir.Substring(colon + 1) : defaultDir;   // Short|Long
            // A value ending in ":" has an empty source part and then falls back to the whole
            // string.
            if (s.Length == 0) s = defaultDir;
            int pipe = s.IndexOf('|');
            string folder = pipe >= 0 ? s.Substring(pipe + 1) : s;
            // "." means the parent folder itself, so it adds no path segment. For example
            // "Prog|Program:." gives "", while "App|Application" gives "Application".
            return folder == "." ? "" : folder;
        }

        // The path of a directory below the source root, built from the Directory table's
        // source names up to TARGETDIR. This is not the target path.
        private string ResolveSourceDirPath(string dirKey)
        {
            var parts = new List<string>();
            string cur = dirKey;
            // The guard caps the walk at 64 levels so a cycle in Directory_Parent cannot loop
            // forever.
            for (int guard = 0; guard < 64 && cur.Length > 0; guard++)
            {
                DataRow d = FindTableRow("Directory", "Directory", cur);
                if (d == null) break;
                string parent = d.Table.Columns.Contains("Directory_Parent") ? Cv(d["Directory_Parent"]) : "";
                // A row with no parent, or one that names itself as its parent, is the root and
                // adds no segment.
                if (parent.Length == 0 || string.Equals(parent, cur, StringComparison.OrdinalIgnoreCase)) break;
                string name = MsiSourceDirName(d.Table.Columns.Contains("DefaultDir") ? Cv(d["DefaultDir"]) : "");
                // Names are inserted at the front because the walk goes from the leaf upward. For
                // example FOO under BAR under TARGETDIR gives "Bar\Foo".
                if (name.Length > 0) parts.Insert(0, name);
                // The walk stops after adding the child of TARGETDIR, so the path is relative to
                // the source root.
                if (string.Equals(parent, "TARGETDIR", StringComparison.OrdinalIgnoreCase)) break;
                cur = parent;
            }
            return parts.Count > 0 ? string.Join("\\", parts) : "";
        }

        private string ComponentDirectoryKey(string component)
        {
            // An empty component key returns "" without looking anything up.
            if (component.Length == 0) return "";
            DataRow c = FindTableRow("Component", "Component", component);
            return c != null && c.Table.Columns.Contains("Directory_") ? Cv(c["Directory_"]) : "";
        }

        // The part of FileName after '|', which is the name the file carries in the
        // package rather than its own 8.3 alias.
        private static string SourceFileName(DataRow fileRow)
        {
            if (fileRow == null || !fileRow.Table.Columns.Contains("FileName")) return "";
            string fn = Cv(fileRow["FileName"]);
            int pipe = fn.IndexOf('|');
            // A name with no '|' is used whole. For example "PROGRA~1.EXE|Program.exe" gives
            // "Program.exe".
            return pipe < 0 ? fn : fn.Substring(pipe + 1);
        }

        // How many newly added files are still to be written into a cabinet stored
        // inside the package.
        private int PendingEmbeddedFileCount()
        {
            if (_addedFileSources.Count == 0) return 0;
            if (!_tables.TryGetValue("File", out TableState fst)) return 0;
            int n = 0;
            foreach (DataRow r in fst.Data.Rows)
            {
                if (r.RowState != DataRowState.Added) continue;
                string key = Cv(r["File"]);
                // A file with no recorded media counts as going into a cabinet inside the package,
                // the dialog's default choice.
                if (key.Length > 0 && _addedFileSources.ContainsKey(key)
                                   && (!_addedFileMedia.TryGetValue(key, out FileMedia m)
                                       || m == FileMedia.StreamedCab))
                    n++;
            }
            return n;
        }

        // The files picked for new Icon or Binary rows, by the rows' Name key; null for
        // any other table.
        private Dictionary<string, string> PendingStreamRows(string table, out string keyCol)
        {
            // keyCol is set before the table check so both stream tables report "Name"; any other
            // table gets "" together with null.
            keyCol = "Name";
            if (string.Equals(table, "Icon", StringComparison.OrdinalIgnoreCase)) return _addedIconSources;
            if (string.Equals(table, "Binary", StringComparison.OrdinalIgnoreCase)) return _addedBinarySources;
            keyCol = ""; return null;
        }

        // Writes the streams of the newly added Icon and Binary rows, one table at a time.
        private void EmbedAddedStreams(dynamic db, dynamic inst)
        {
            // Icon is written before Binary; each call handles only the rows of its own table.
            EmbedStreamRows(db, inst, "Icon");
            EmbedStreamRows(db, inst, "Binary");
        }
    }
}
