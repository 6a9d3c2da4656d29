using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ---- save -------------------------------------------------------------

        private void BtnSaveMsi_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_msiPath)) return;
            // Cleared up front so a failed or aborted save never reports the previous success.
            _saveSucceeded = false;

            // Let the grid's pending cell/row edit and the summary Description box
            // commit first — otherwise the last edited value is missed.
            if (!CommitGridAndValidate()) return;

            // Transforms take their own save path and never reach the temp-copy swap below.
            if (_viewingTransform) { SaveAsMst(); return; }

            // Summary-only edits still count as changes, so they alone trigger a full save.
            if (_changes.Count == 0 && PendingEditCount() == 0 && _summaryEdits.Count == 0)
            { MstMessage("No changes to save.", "Save", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Save to a temp working copy FIRST, then swap it over the source. Never
            // touch the original until the save has actually succeeded — if it fails
            // midway, the original must be intact.
            string temp = Path.Combine(Path.GetTempPath(),
                "SwiftPackSave_" + Guid.NewGuid().ToString("N") + ".msi");
            dynamic? installer = null, db = null;
            bool saved = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // A read-only source would carry that flag over to the copy and
                // make the final overwrite fail.
                File.Copy(_msiPath, temp, overwrite: true);
                File.SetAttributes(temp, File.GetAttributes(temp) & ~FileAttributes.ReadOnly);
                installer = NewInstaller();
                db = installer.OpenDatabase(temp, 1); // 1 = transact
                ApplyTableEdits(db);
                EmbedAddedStreams(db, installer);
                EmbedAddedFiles(db, installer);
                db.Commit();
                Release(db); db = null;
                Release(installer); installer = null;
                // COM objects are freed and finalizers drained before the overwrite, so no
                // lingering handle keeps the temp copy locked when it is read.
                GC.Collect(); GC.WaitForPendingFinalizers();

                // Only now replace the original.
                File.SetAttributes(_msiPath, File.GetAttributes(_msiPath) & ~FileAttributes.ReadOnly);
                // Reached only after Commit succeeded; any earlier throw skips this, leaving the
                // original untouched.
                File.Copy(temp, _msiPath, overwrite: true);
                saved = true;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MstMessage("Save failed:\n\n" + ex.Message, "Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                Release(db);
                Release(installer);
                // Runs again on failure paths, where db and installer may still be live; Release
                // is called with null after a successful save.
                GC.Collect(); GC.WaitForPendingFinalizers();
                // Cleanup failure is swallowed so a locked temp file cannot turn a completed save
                // into an error.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }

            if (saved)
            {
                // Summary edits are written to the final file after the swap, not inside the temp
                // copy.
                WriteSummaryToFile(_msiPath);
                _saveSucceeded = true;
                // Baseline reset happens only on success, so a failed save keeps every edit
                // pending for retry.
                AcceptSavedEdits();                    // baseline = saved state
                _savedEditMark = EditStateMark();
                TxtStatus.Text = "Saved: " + _msiPath;
                MstMessage("Saved:\n\n" + _msiPath, "Save", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
