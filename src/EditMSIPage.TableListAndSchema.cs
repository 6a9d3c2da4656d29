/*
 * Drives the table pane of the MSI editor. It lists the package's own `_Tables` names plus any
 * standard tables from the embedded schema that the package lacks. It parses the pipe-separated
 * schema strings into column descriptors, which are used to build CREATE TABLE SQL, empty
 * in-memory tables and foreign-key lookups. Selecting a table loads it lazily, trying the native
 * reader first and then COM, caches it in `_tables` and binds it to the grid. Editing controls
 * share one lock state, and `OnMsiReady` lifts that lock only for the current preload generation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// Page for the native MSI editor. Tables come from the package's own _Tables
    /// contents plus the standard tables described by the embedded schema; each
    /// table is loaded on first selection into an in-memory DataTable.
    /// </summary>
    public partial class EditMSIPage : Page
    {
        private void SetEditingLocked(bool locked)
        {
            bool unlocked = !locked;
            _editingUnlocked = unlocked;
            GridRows.IsReadOnly = locked;
            // Add and Delete need editing to be unlocked, form mode to be off and a table to be
            // selected, so they stay disabled until the user picks a table.
            BtnAddRow.IsEnabled = unlocked && !_formMode && !string.IsNullOrWhiteSpace(_currentTable);
            BtnDeleteRow.IsEnabled = unlocked && !_formMode && !string.IsNullOrWhiteSpace(_currentTable);
            UpdateRowButtonState();
            BtnRemoveDesktop.IsEnabled = unlocked;
            BtnApplyProps.IsEnabled = unlocked;
            BtnCreateMst.IsEnabled = unlocked;
            BtnSaveMsi.IsEnabled = unlocked;
            BtnViewMst.IsEnabled = !locked;
            BtnValidate.IsEnabled = !locked;
            if (BtnViewChanges != null) BtnViewChanges.IsEnabled = !locked;
            BtnExportPanel.IsEnabled = !locked;
            // Category items stay disabled while no file is loaded or editing is locked.
            bool loaded = unlocked && _msiPath.Length > 0;
            if (LstCategories != null)
                foreach (object ci in LstCategories.Items)
                    if (ci is ListBoxItem li) li.IsEnabled = loaded;
        }

        private void OnMsiReady(int gen, int tableCount)
        {
            // A completion whose generation no longer matches `_preloadGeneration` is dropped, so
            // it cannot unlock editing or overwrite the status for a different load.
            if (gen != _preloadGeneration) return;
            _preloadComplete = true;
            SetEditingLocked(false);
            TxtStatus.Text = $"{tableCount} table(s). Select a table to view its rows, " +
                "stage property changes below, then click Create MST.";
        }

        /// <summary>
        /// Tables = the MSI's own _Tables contents plus whichever of the standard
        /// Windows Installer tables are not already there, sorted by name.
        /// </summary>
        private List<string> BuildTableListing(List<string> present)
        {
            // Remembered so the Tables header can tell package tables from listed ones.
            _msiTableNames = present;

            // The set is case-insensitive, so a schema key differing only in case from a package
            // table is not listed twice. For example, present [Property, File] with schema keys
            // [Property, Registry] gives [File, Property, Registry].
            var have = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
            List<string> listing = new List<string>(present);
            foreach (string name in MsiTableSchemas.Keys)
                if (!have.Contains(name)) listing.Add(name);
            listing.Sort(StringComparer.OrdinalIgnoreCase);
            return listing;
        }

        /// <summary>
        /// Each '|'-separated part is "Name type", optionally followed by '*' for a key and
        /// "&gt;Table.Column" for a reference. For example "Component_ s72*&gt;Component.Component"
        /// yields (Component_, s72, true, Component.Component).
        /// </summary>
        private static List<(string name, string type, bool key, string references)> ParseTableSchema(string schema)
        {
            var cols = new List<(string, string, bool, string)>();
            foreach (string part in schema.Split('|'))
            {
                int sp = part.IndexOf(' ');
                // Parts with no space, or with a leading space, have no usable name and are
                // skipped.
                if (sp <= 0) continue;
                string name = part.Substring(0, sp);
                string rest = part.Substring(sp + 1).Trim();
                string refs = "";
                int gt = rest.IndexOf('>');
                // The reference is split off before the '*' check, so a key marker written before
                // '>' is still seen.
                if (gt >= 0) { refs = rest.Substring(gt + 1); rest = rest.Substring(0, gt); }
                bool isKey = rest.EndsWith("*", StringComparison.Ordinal);
                if (isKey) rest = rest.Substring(0, rest.Length - 1);
                // The type must keep at least two characters, a kind letter and more, because
                // later code reads `type[0]` and `type.Substring(1)`.
                if (name.Length > 0 && rest.Length > 1)
                    cols.Add((name, rest, isKey, refs));
            }
            return cols;
        }

        private static bool TryGetColumnReference(string table, string column,
            out string refTable, out string refColumn)
        {
            // Both outputs are empty on every false path.
            refTable = refColumn = "";
            if (!MsiTableSchemas.TryGetValue(table, out string schema)) return false;
            foreach (var (name, _, _, refs) in ParseTableSchema(schema))
            {
                if (!string.Equals(name, column, StringComparison.OrdinalIgnoreCase)) continue;
                int dot = refs.IndexOf('.');
                // Only the first matching column decides the result. An empty reference, or one
                // with no dot or a leading dot, means the column points nowhere.
                if (dot <= 0) return false;
                refTable = refs.Substring(0, dot);
                refColumn = refs.Substring(dot + 1);
                return refTable.Length > 0 && refColumn.Length > 0;
            }
            return false;
        }

        /// <summary>
        /// Legal values for a foreign-key cell: everything the referenced table holds
        /// in the referenced column, plus the same column's current values in the
        /// table being edited. Sorted case-insensitively, deduplicated.
        /// </summary>
        private List<string> ForeignKeyChoices(string refTable, string refColumn, string ownColumn)
        {
            // Deduplication is ordinal, but sorting is case-insensitive, so "abc" and "ABC" both
            // appear, next to each other.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<string>();
            void AddValues(TableState t, string col)
            {
                // A missing column gives index -1, and a null table adds nothing; both return
                // quietly.
                if (t == null || !(t.Data.Columns.IndexOf(col) is int index && index >= 0)) return;
                for (int r = 0; r < t.RowCount; r++)
                {
                    object v = t.Data.Rows[r][index];
                    if (v == null || v == DBNull.Value) continue;
                    string s = v.ToString();
                    // Empty strings are skipped, and only the first occurrence of each value is
                    // kept.
                    if (s.Length > 0 && seen.Add(s)) list.Add(s);
                }
            }
            // Referenced values come first; `EnsureTableCached` may return null, in which case
            // this adds nothing.
            AddValues(EnsureTableCached(refTable), refColumn);
            // The edited table's own column only contributes if that table is already in the
            // cache.
            if (_currentTable.Length > 0 && _tables.TryGetValue(_currentTable, out TableState own))
                AddValues(own, ownColumn);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Builds the CREATE TABLE statement for a table from the embedded schema's
        /// column type codes.
        /// </summary>
        private static string BuildCreateTableSql(string table, List<(string name, string type, bool key, string references)> cols)
        {
            var parts = new List<string>();
            foreach (var (name, type, _, _) in cols)
            {
                // The first letter is the kind and the rest is a size. "s72" becomes CHAR(72) NOT
                // NULL, "S0" becomes nullable LONGCHAR, "i2" becomes SHORT, "I4" becomes nullable
                // LONG and "v0" becomes OBJECT.
                char kind = char.ToLowerInvariant(type[0]);
                // A size that is not a number counts as 0, which falls through to LONGCHAR for
                // text kinds.
                int size = int.TryParse(type.Substring(1), out int n) ? n : 0;
                string dataType;
                switch (kind)
                {
                    case 'v': dataType = "OBJECT"; break;
                    case 'i': dataType = size == 2 ? "SHORT" : "LONG"; break;
                    // Kinds other than 'v' and 'i', including 'l', land here. "l0" becomes
                    // LONGCHAR NOT NULL LOCALIZABLE.
                    default:  dataType = size > 0 && size <= 255 ? $"CHAR({size})" : "LONGCHAR"; break;
                }
                // An uppercase kind letter marks the column as nullable; lowercase adds NOT NULL.
                string notNull = char.IsUpper(type[0]) ? "" : " NOT NULL";
                string loc = kind == 'l' ? " LOCALIZABLE" : "";
                parts.Add("`" + name + "` " + dataType + notNull + loc);
            }
            string pk = string.Join(", ", cols.Where(c => c.key).Select(c => "`" + c.name + "`"));
            // Key columns are joined in schema order. One key column "A" of type s72 gives "CREATE
            // TABLE `T` (`A` CHAR(72) NOT NULL  PRIMARY KEY `A`)".
            return $"CREATE TABLE `{table}` ({string.Join(", ", parts)}  PRIMARY KEY {pk})";
        }

        /// <summary>
        /// A standard table the package does not contain, materialised from the
        /// embedded schema so its name can be selected and populated. The CREATE
        /// TABLE statement is kept so the table can be written later.
        /// </summary>
        private TableState CreateEmptyStandardTable(string name)
        {
            // Without an open package there is nothing to add the table to, so null is returned.
            if (_msiPath.Length == 0) return null;
            if (!MsiTableSchemas.TryGetValue(name, out string schema)) return null;
            var cols = ParseTableSchema(schema);
            // A primary key is required because the generated statement always ends in PRIMARY
            // KEY.
            if (cols.Count == 0 || !cols.Any(c => c.key)) return null;

            var ts = new TableState { CreateSql = BuildCreateTableSql(name, cols) };
            foreach (var (colName, type, isKey, _) in cols)
            {
                // Every column holds strings in the grid, and the real type is kept separately in
                // `ColKind` and `ColType`.
                ts.Data.Columns.Add(colName, typeof(string));
                char kind = char.ToLowerInvariant(type[0]);
                // Kinds collapse to 'v', 'i' or 's', so localizable 'l' columns are treated as
                // strings.
                ts.ColKind[colName] = kind == 'v' ? 'v' : (kind == 'i' ? 'i' : 's');
                ts.ColType[colName] = type;
                if (isKey) ts.KeyCols.Add(colName);
                // Nullability follows the same uppercase rule as the SQL.
                if (char.IsUpper(type[0])) ts.NullableCols.Add(colName);
            }
            // Marks the empty table as the unchanged baseline before any user edits.
            ts.Data.AcceptChanges();
            // Cached so a later selection reuses this table instead of creating another.
            _tables[name] = ts;
            return ts;
        }

        private TableState EnsureTableOrCreate(string name) =>
            EnsureTableCached(name) ?? CreateEmptyStandardTable(name);

        /// <summary>
        /// Sets the Tables pane header and its tooltip, which tells how many of the
        /// listed tables the package actually contains.
        /// </summary>
        private void UpdateTablesHeader()
        {
            if (TxtTablesHeader == null) return;
            int shown = LstTables?.Items.Count ?? 0;
            // `_msiTableNames` is set by `BuildTableListing`. With 40 package tables and 85
            // listed, the tooltip reads "40 table(s) in this package, out of 85 listed…".
            int package = _msiTableNames.Count;
            TxtTablesHeader.Text = "Tables";
            // Tooltip appears after 120 ms and stays up for 30 seconds.
            ToolTipService.SetInitialShowDelay(TxtTablesHeader, 120);
            ToolTipService.SetShowDuration(TxtTablesHeader, 30000);
            if (shown == 0)
                TxtTablesHeader.ToolTip = null;
            else
                TxtTablesHeader.ToolTip = package == shown
                    ? $"{shown} table(s) in this package."
                    : $"{package} table(s) in this package, out of {shown} listed. The faded names are " +
                      "standard Windows Installer tables the package does not use.";
        }

        /// <summary>
        /// Reads the MSI's own _Tables contents through the installer COM API
        /// (OpenView -> Execute -> while Fetch) and returns the names sorted.
        /// </summary>
        private static List<string> ReadTableNames(string msi)
        {
            // Declared outside the try so the finally block can release whichever objects were
            // actually created.
            dynamic inst = null, db = null, view = null;
            var names = new List<string>();
            try
            {
                inst = NewInstaller();
                // Mode 0 is the Windows Installer read-only open mode.
                db = inst.OpenDatabase(msi, 0);
                view = db.OpenView("SELECT `Name` FROM `_Tables`");
                view.Execute();
                dynamic rec;
                while ((rec = view.Fetch()) != null)
                {
                    names.Add((string)rec.StringData(1));
                    // Each record is released as soon as its name is read, rather than when the
                    // loop ends.
                    Release(rec);
                }
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return names;
            }
            finally
            {
                // Close failures are swallowed so the three releases below still run.
                try { if (view != null) view.Close(); } catch { }
                Release(view);
                Release(db);
                Release(inst);
            }
        }

        private void LstTables_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Block switching away from an incomplete added row — it would be
            // silently dropped with no indication.
            if (!_suppressTableValidation && !_viewingTransform && e.RemovedItems.Count > 0 &&
                e.RemovedItems[0] is string removed &&
                _tables.TryGetValue(removed, out TableState prevTable) &&
                HasIncompleteAddedRow(prevTable, out _))
            {
                // The flag makes the SelectionChanged raised by this re-selection skip the
                // incomplete-row check.
                _suppressTableValidation = true;
                LstTables.SelectedItem = removed;
                _suppressTableValidation = false;
                // Keeps `_currentTable` pointing at the table the user is kept on.
                _currentTable = removed;
                PromptIncompleteRow(prevTable);
                return;
            }

            // No selection, or no open file, leaves the grid and status unchanged.
            if (!(LstTables.SelectedItem is string table) || string.IsNullOrWhiteSpace(table) ||
                string.IsNullOrWhiteSpace(_msiPath))
                return;
            _currentTable = table;
            // In transform view the diff for this table is prepared before rows are shown.
            if (_viewingTransform) EnsureDiffForTable(table);

            // A table the package does not have is materialised from the embedded
            // schema on first use.
            if (!_tables.TryGetValue(table, out TableState tableState))
            {
                // A null result means the package table could not be read, so the schema fallback
                // is tried.
                tableState = LoadTable(table);
                if (tableState == null)
                {
                    // `CreateEmptyStandardTable` stores its result in `_tables` itself, so only
                    // loaded tables reach the store below.
                    tableState = CreateEmptyStandardTable(table);
                    if (tableState == null)
                    {
                        GridRows.ItemsSource = null;
                        TxtStatus.Text = table + " is not in this package, and SwiftPack does not have " +
                            "its column layout, so there is nothing to edit.";
                        DeferRefreshVisuals();
                        return;
                    }
                    GridRows.ItemsSource = tableState.Data.DefaultView;
                    // While the background pass is still running, stay locked.
                    BtnAddRow.IsEnabled = BtnDeleteRow.IsEnabled = _editingUnlocked && !_formMode;
                    UpdateRowButtonState();
                    TxtStatus.Text = table + ": not in this package yet. Fill in the blank row at the bottom, " +
                        "and the table is created when you Save or Create MST.";
                    DeferRefreshVisuals();
                    UpdateEditCount();
                    return;
                }
                _tables[table] = tableState;
            }

            GridRows.ItemsSource = tableState.Data.DefaultView;
            // For loaded tables, Add and Delete are enabled only after the preload pass has
            // completed.
            if (_preloadComplete) BtnAddRow.IsEnabled = BtnDeleteRow.IsEnabled = true;
            UpdateRowButtonState();
            if (_viewingTransform)
            {
                // The changed count is the number of keys recorded in `_diffKeys` for this table,
                // or 0 when it has none.
                int changed = _diffKeys.TryGetValue(table, out var hs) ? hs.Count : 0;
                TxtStatus.Text = changed > 0
                    ? $"{table}: {tableState.RowCount} row(s) - {changed} changed by the transform (highlighted in yellow)."
                    : $"{table}: {tableState.RowCount} row(s). No changes from the transform in this table.";
            }
            else
            {
                // The "(first 5000)" suffix appears once `RowCount` reaches 5000.
                TxtStatus.Text = !_preloadComplete
                    ? $"{table}: {tableState.RowCount} row(s). Loading remaining tables… editing enabled once complete."
                    : $"{table}: {tableState.RowCount} row(s){(tableState.RowCount >= 5000 ? " (first 5000)" : "")}. Edit cells directly; changes go into the MST.";
            }
            DeferRefreshVisuals();
            UpdateEditCount();
        }

        private TableState LoadTable(string table)
        {
            return BuildTableState(_msiPath, table);
        }

        /// <summary>
        /// COM is used only when the native reader returns null.
        /// </summary>
        private static TableState BuildTableState(string msiPath, string table) =>
            BuildTableStateNative(msiPath, table) ?? BuildTableStateCom(msiPath, table);

        private static string MsiGetString(uint hRec, uint field)
        {
            // A 256-character first attempt covers most fields in one call.
            const int buffer = 256;
            uint charCount = buffer;
            var builder = new StringBuilder(buffer);
            uint rc = MsiApi.MsiRecordGetStringW(hRec, field, builder, ref charCount);
            // On ERROR_MORE_DATA, `charCount` holds the needed length without the terminator. It
            // is raised by one for the null terminator before retrying.
            if (rc == MsiApi.ERROR_MORE_DATA)
            {
                charCount++;
                builder.EnsureCapacity((int)charCount);
                builder.Length = 0;
                rc = MsiApi.MsiRecordGetStringW(hRec, field, builder, ref charCount);
            }
            // Any other failure returns an empty string, which cannot be told apart from an empty
            // field.
            return rc == MsiApi.ERROR_SUCCESS ? builder.ToString() : "";
        }
    }
}
