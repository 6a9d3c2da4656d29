/*
 * Saves the page's pending edits as a Windows Installer transform (.mst) against the original MSI,
 * and switches the page between the form view and the raw tables view. SaveAsMst never touches the
 * working package: it copies it to a temp MSI, runs the table, stream and file edit helpers on
 * that copy, commits it, diffs it against the original, and copies the resulting transform to the
 * target path. SetViewMode and UpdateSearchEnabled share the _formMode flag to decide which roots,
 * ribbon buttons and search controls are visible or enabled. Category selection drives
 * ShowCategory, and ShowTableGroup builds a strip of table chips with live row counts before
 * binding one table.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>
        /// Needs _transformOriginalMsi to still exist on disk, because the transform is a diff
        /// against it. It stops with a warning when files with embedded bytes are pending, since a
        /// transform cannot carry them.
        /// </summary>
        private void SaveAsMst()
        {
            if (string.IsNullOrWhiteSpace(_transformOriginalMsi) || !File.Exists(_transformOriginalMsi))
            {
                MstMessage("The original MSI is no longer available.", "Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int embeddedCount = PendingEmbeddedFileCount();
            if (embeddedCount > 0)
            {
                MstMessage((embeddedCount == 1
                    ? "A file was added"
                    : embeddedCount + " files were added")
                    + " with its bytes inside the package, and Save writes a transform while a transform is open. "
                    + "A transform cannot carry an embedded cabinet.\n\n"
                    + "Remove them and add them again choosing a cabinet or "
                    + "uncompressed files beside the package, which a transform can point at.",
                    "Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string outMst;
            // When an applied transform path exists and its folder is still there, it is
            // overwritten without asking. A null directory becomes "", which Directory.Exists
            // rejects, so the dialog is shown instead.
            if (_appliedMstPath.Length > 0 && Directory.Exists(Path.GetDirectoryName(_appliedMstPath) ?? ""))
            {
                outMst = _appliedMstPath;
            }
            else
            {
                // The built-in overwrite prompt is turned off because ConfirmOverwrite asks after
                // the dialog closes.
                var dlg = new SaveFileDialog
                {
                    Title = "Save transform (.mst) as",
                    Filter = "Transform (*.mst)|*.mst",
                    FileName = _appliedMstPath.Length > 0
                        ? Path.GetFileName(_appliedMstPath)
                        : Path.GetFileNameWithoutExtension(_transformOriginalMsi) + ".mst",
                    InitialDirectory = SafeDir(_appliedMstPath.Length > 0 ? _appliedMstPath : _transformOriginalMsi),
                    OverwritePrompt = false
                };
                if (dlg.ShowDialog() != true) return;
                outMst = dlg.FileName;
                if (!ConfirmOverwrite(outMst, "Save")) return;
            }

            // A GUID in "N" form keeps concurrent saves apart. The .mst shares the temp MSI's
            // stem, for example SwiftPackMst_<32 hex>.mst.
            string tempView = Path.Combine(Path.GetTempPath(), "SwiftPackMst_" + Guid.NewGuid().ToString("N") + ".msi");
            string tempMst = Path.ChangeExtension(tempView, ".mst");

            dynamic installer = null;
            dynamic original = null;
            dynamic copy = null;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // The copy is edited instead of _msiPath, and the read-only attribute is cleared
                // so the copy can be opened in transact mode (1).
                File.Copy(_msiPath, tempView, true);
                File.SetAttributes(tempView, File.GetAttributes(tempView) & ~FileAttributes.ReadOnly);

                installer = NewInstaller();
                copy = installer.OpenDatabase(tempView, 1);

                ApplyTableEdits(copy);
                EmbedAddedStreams(copy, installer);
                EmbedAddedFiles(copy, installer, false);

                // Commit must come before GenerateTransform, otherwise the diff would not see the
                // applied edits.
                copy.Commit();

                // The original is opened read-only (mode 0) and serves only as the base of the
                // diff.
                original = installer.OpenDatabase(_transformOriginalMsi, 0);

                // GenerateTransform returns false when the edited copy and the original have no
                // differences; the transform file is then left unwritten, so any existing one
                // stays as it was and the applied path is not updated.
                if (!(bool)copy.GenerateTransform(original, tempMst))
                {
                    TxtStatus.Text = "No differences from the original MSI - nothing to save as a transform.";
                    MstMessage("The current state matches the original MSI, so there is nothing to save as a transform.", "Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Both flag arguments are 0, so the summary info carries no suppressed error
                // conditions and no validation flags.
                copy.CreateTransformSummaryInfo(original, tempMst, 0, 0);
                // The transform is generated in temp and only then copied, so an existing target
                // file is replaced only after generation has fully succeeded.
                File.Copy(tempMst, outMst, true);

                // Later saves reuse this path silently, and the edit mark records which edit state
                // is now saved.
                _appliedMstPath = outMst;
                _saveSucceeded = true;
                _savedEditMark = EditStateMark();
                TxtStatus.Text = "Transform saved: " + outMst;
                MstMessage("Transform saved:\n\n" + outMst, "Save", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The wait cursor is cleared before the message box so the box does not show a
                // busy pointer. The finally block clears it again on every path.
                Mouse.OverrideCursor = null;
                MstMessage("Saving the transform failed:\n\n" + ex.Message, "Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;

                // The COM objects are released and then collected and finalized before the temp
                // files are deleted, because open database handles could block deletion. Delete
                // failures are ignored.
                Release(copy);
                Release(original);
                Release(installer);

                GC.Collect();
                GC.WaitForPendingFinalizers();

                try { if (File.Exists(tempView)) File.Delete(tempView); } catch { }
                try { if (File.Exists(tempMst)) File.Delete(tempMst); } catch { }
            }
        }

        private void BtnSearchPrev_Click(object sender, RoutedEventArgs e)
        {
            // -1 searches backward and 1 forward.
            NavigateSearch(-1);
        }

        private void BtnSearchNext_Click(object sender, RoutedEventArgs e)
        {
            NavigateSearch(1);
        }

        // --- Form view wiring ---------------------------------------------

        private void BtnFormView_Click(object sender, RoutedEventArgs e) { SetViewMode(true); }
        private void BtnTablesView_Click(object sender, RoutedEventArgs e) { SetViewMode(false); }

        /// <summary>
        /// Every control is null-checked so the method tolerates elements that have not been
        /// created yet. The Tag "Active" marks the selected toggle button.
        /// </summary>
        private void SetViewMode(bool form)
        {
            _formMode = form;
            if (FormViewRoot != null) FormViewRoot.Visibility = form ? Visibility.Visible : Visibility.Collapsed;
            if (TablesViewRoot != null) TablesViewRoot.Visibility = form ? Visibility.Collapsed : Visibility.Visible;
            if (BtnFormView != null) BtnFormView.Tag = form ? "Active" : "";
            if (BtnTablesView != null) BtnTablesView.Tag = form ? "" : "Active";

            // The form has its own per-list searches, so hide the ribbon's
            // search and row editing while it shows.
            Visibility ribbonVis = form ? Visibility.Collapsed : Visibility.Visible;
            if (SearchBox != null) SearchBox.Visibility = ribbonVis;
            if (BtnSearchPrev != null) BtnSearchPrev.Visibility = ribbonVis;
            if (BtnSearchNext != null) BtnSearchNext.Visibility = ribbonVis;
            if (BtnAddRow != null) BtnAddRow.Visibility = ribbonVis;
            if (BtnDeleteRow != null) BtnDeleteRow.Visibility = ribbonVis;
            if (BtnCopyRow != null) BtnCopyRow.Visibility = ribbonVis;
            if (BtnPasteRow != null) BtnPasteRow.Visibility = ribbonVis;
            // Row add and delete need editing unlocked, the tables view, and a current table.
            if (BtnAddRow != null) BtnAddRow.IsEnabled = _editingUnlocked && !form && !string.IsNullOrWhiteSpace(_currentTable);
            if (BtnDeleteRow != null) BtnDeleteRow.IsEnabled = _editingUnlocked && !form && !string.IsNullOrWhiteSpace(_currentTable);

            // Default the form view to the first category when none is selected.
            if (form)
            {
                // Setting SelectedIndex raises SelectionChanged, which already calls ShowCategory,
                // so ShowCategory is called directly only in the other case, avoiding a double
                // refresh.
                if (LstCategories != null && LstCategories.SelectedItem == null && LstCategories.Items.Count > 0)
                    LstCategories.SelectedIndex = 0;
                else
                    ShowCategory();
            }
            UpdateSearchEnabled();
        }

        private void UpdateSearchEnabled()
        {
            // Search is enabled only in the tables view with a package loaded. Prev/Next are
            // forced off when search is off, but are left unchanged when it is on.
            bool on = !_formMode && !string.IsNullOrWhiteSpace(_msiPath);
            if (SearchBox != null) SearchBox.IsEnabled = on;
            if (TxtSearch != null) TxtSearch.IsEnabled = on;
            if (!on)
            {
                if (BtnSearchPrev != null) BtnSearchPrev.IsEnabled = false;
                if (BtnSearchNext != null) BtnSearchNext.IsEnabled = false;
            }
        }

        private void LstCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowCategory();
        }

        private void ClearAllPanelSearches()
        {
            // Only boxes that have text are reset. Null boxes are skipped.
            foreach (var tb in new[] { PropSearch, FileSearch, RegSearch, FeatSearch, CaSearch, SeqSearch })
                if (tb != null && tb.Text.Length > 0) tb.Text = "";
        }

        // The label of a category row: prefer an explicit label TextBlock child, else Content.
        private static string CategoryLabel(ListBoxItem item)
        {
            if (item.Content is Panel p)
                foreach (var ch in p.Children)
                    if (ch is TextBlock tb && tb.Text.Trim().Length > 0) return tb.Text.Trim();
            // Plain string content is split at the first double space, for example "X  Files"
            // gives "Files". An empty result falls back to "This".
            string c = item.Content as string ?? "";
            int sep = c.IndexOf("  ", StringComparison.Ordinal);
            string label = sep >= 0 ? c.Substring(sep + 2) : c;
            return label.Trim().Length > 0 ? label.Trim() : "This";
        }

        // Show a multi-table group: a chip strip picks the table, the grid below edits it.
        private void ShowTableGroup(string tag, string label)
        {
            // A group is a tuple: Item1 lists the table names and Item2 is the text shown in the
            // status line. An unknown tag does nothing.
            if (!CategoryTableGroups.TryGetValue(tag, out var group)) return;
            if (FormGroupStrip != null)
            {
                FormGroupStrip.Children.Clear();
                foreach (string table in group.Item1)
                {
                    // A cached table is used first, otherwise EnsureTableCached is tried. A null
                    // state means the package lacks the table.
                    var state = _tables.TryGetValue(table, out var st) ? st : EnsureTableCached(table);
                    // Rows marked Deleted are not counted. -1 stands for a missing table and drops
                    // the count from the chip.
                    int rowCount = state == null ? -1 : state.Data.Rows.Cast<DataRow>().Count(r => r.RowState != DataRowState.Deleted);
                    bool known = state != null || MsiTableSchemas.ContainsKey(table);
                    var chip = new Button
                    {
                        Content = rowCount >= 0 ? $"{table}  {rowCount}" : table,
                        Tag = table,
                        FontSize = 11,
                        Height = 24,
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 0, 6, 0),
                        Padding = new Thickness(9, 0, 9, 0),
                        Opacity = rowCount > 0 ? 1.0 : (known ? 0.72 : 0.45),
                        ToolTip = rowCount >= 0
                            ? $"{table}: {rowCount} row(s) in this package"
                            : known
                                ? $"{table}: not in this package. Adding a row creates it."
                                : $"{table}: not in this package, and not a table SwiftPack has a schema for."
                    };
                    chip.Click += GroupTable_Click;
                    FormGroupStrip.Children.Add(chip);
                }
            }
            if (FormGroupStripHost != null) FormGroupStripHost.Visibility = Visibility.Visible;

            // Start on the group's first table that actually has rows; a package
            // with none still opens the first.
            string first = group.Item1.FirstOrDefault(t =>
            {
                var d = _tables.TryGetValue(t, out var s) ? s : EnsureTableCached(t);
                return d != null && d.Data.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted);
            }) ?? group.Item1[0];
            BindGroupTable(first);
            if (TxtStatus != null) TxtStatus.Text = label + ": " + group.Item2;
        }

        private void GroupTable_Click(object sender, RoutedEventArgs e)
        {
            // The chip's Tag holds the table name set in ShowTableGroup.
            if (sender is Button b && b.Tag is string t) BindGroupTable(t);
        }
    }
}
