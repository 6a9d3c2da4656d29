using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        private void BtnCreateMst_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_msiPath)) return;
            // Commit any in-progress grid edit before it is snapshotted.
            if (!CommitGridAndValidate()) return;

            // Embedded-CAB guard: a transform cannot carry an embedded .cab (or an added
            // file's bytes stored inside the package), so the target would get the table
            // change pointing at a missing cab. Warn before writing an incomplete file.
            int streamAdds = PendingEmbeddedFileCount();
            // This check runs before the save dialog, so the user is not asked for a path that
            // would only hold an incomplete transform.
            if (streamAdds > 0)
            {
                MstMessage(
                    (streamAdds == 1 ? "A file was added" : streamAdds + " files were added")
                    + " with its bytes inside the package, and a transform cannot carry an" +
                    " embedded cabinet.\n\nEither use Save to write them into the MSI, or remove" +
                    " them and add them again choosing a cabinet or uncompressed files beside the" +
                    " package, which a transform can point at.",
                    "Create MST", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On a transform view the suggested name and folder come from the original MSI.
            string baseMsi = _viewingTransform && _transformOriginalMsi.Length > 0 ? _transformOriginalMsi : _msiPath;

            // Suggest a name beside the base package.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save transform as",
                Filter = "Transform (*.mst)|*.mst",
                FileName = Path.GetFileNameWithoutExtension(baseMsi)
                         + (_viewingTransform ? "_edits.mst" : ".mst"),
                InitialDirectory = SafeDir(baseMsi),
                OverwritePrompt = false
            };
            if (dlg.ShowDialog() != true) return;
            string mstPath = dlg.FileName;
            // OverwritePrompt is off on the dialog so that this shared confirmation is the only
            // overwrite question the user sees.
            if (!ConfirmOverwrite(mstPath, "Create MST")) return;

            // Work on a reopen so GenerateTransform compares the current edited state
            // against a pristine base, then remove that reopen.
            string reopenPath = Path.Combine(Path.GetTempPath(), "SwiftPackMst_" + Guid.NewGuid().ToString("N") + ".msi");
            string tempMst = Path.ChangeExtension(reopenPath, ".mst");
            bool ok = false;
            dynamic? installer = null, baseDb = null, reopenDb = null;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The copy is taken from _msiPath even on a transform view, so the reopen starts
                // from the same package the base is opened from.
                File.Copy(_msiPath, reopenPath, true);
                var attrs = File.GetAttributes(reopenPath);
                // A read-only source yields a read-only copy, which could not be opened for
                // editing or deleted afterwards; only that flag is cleared and the other
                // attributes are kept.
                File.SetAttributes(reopenPath, attrs & ~FileAttributes.ReadOnly);

                // Open the MSI read-only as the transform BASE — never the edited reopen.
                installer = NewInstaller();
                // Mode 0 opens the untouched package read-only, so the base cannot pick up edits
                // and the diff measures every change made to the reopen.
                baseDb = installer.OpenDatabase(_msiPath, 0);
                // Mode 1 opens the copy for editing, and Commit below is what makes the edits
                // visible to GenerateTransform.
                reopenDb = installer.OpenDatabase(reopenPath, 1);

                // Table edits are applied first, then the stream and file embedding, matching the
                // order the Save path relies on.
                ApplyTableEdits(reopenDb);               // edits go in BEFORE the cabinet
                EmbedAddedStreams(reopenDb, installer);
                EmbedAddedFiles(reopenDb, installer, false);
                reopenDb.Commit();

                // The transform is written fresh to a temp file and copied over any existing one
                // only once it is complete; ConfirmOverwrite has already asked about it.
                // GenerateTransform returns false when the two databases hold no table
                // differences, so this branch ends without any .mst and leaves ok false, which
                // skips the success message and the switch to transform view.
                if (!(bool)reopenDb.GenerateTransform(baseDb, tempMst))
                {
                    TxtStatus.Text = "No differences between the MSI and your edits - an empty transform has nothing to record, so no .mst was written.";
                    MstMessage("There are no differences to capture - the tables match the original MSI, so an empty transform was not written." +
                               "\n\nEdit a cell or stage a property change, then create the MST.",
                               "Create MST", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Write the summary information of the new transform.
                reopenDb.CreateTransformSummaryInfo(baseDb, tempMst, 0, 0);
                File.Copy(tempMst, mstPath, true);

                TxtStatus.Text = _viewingTransform
                    ? $"Second-layer MST created: {mstPath} ({PendingEditCount()} new row edit(s)). It applies on top of the already-applied transform."
                    : $"MST created: {mstPath} ({PendingEditCount()} table row edit(s)).";
                // ok is set only after the summary info is written, so a throw there still counts
                // as a failure.
                ok = true;
                // GenerateTransform only diffs TABLE data; Summary Information rows live in
                // _SummaryInformation (a _Storages row), so they are never part of a transform.
                if (_summaryEdits.Count > 0)
                    TxtStatus.Text += " Note: Summary Information edits are not carried by a transform - use Save to write them into a new MSI.";
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MstMessage("Creating the transform failed:\n\n" + ex.Message, "Create MST",
                           MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // COM references are released reopen first and installer last, before the file
                // delete, because an open database handle keeps the temp file locked.
                Release(reopenDb);
                Release(baseDb);
                Release(installer);
                // Release the last COM refs before deleting the temp reopen.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // A failed delete is swallowed so cleanup never turns a created transform into an
                // error.
                try { if (File.Exists(reopenPath)) File.Delete(reopenPath); } catch { /* reopen still locked — harmless leak */ }
                try { if (File.Exists(tempMst)) File.Delete(tempMst); } catch { }
            }

            // The success message is shown after the finally block, so the wait cursor is cleared
            // and the temp file is gone before it appears.
            if (ok)
            {
                MstMessage((_viewingTransform
                        ? "Second-layer transform created (applies on top of the transform you already applied):\n\n"
                        : "Transform created successfully:\n\n") + mstPath,
                           "Create MST", MessageBoxButton.OK, MessageBoxImage.Information);
                // The first creation in this session switches to the transform view.
                if (!_viewingTransform)
                    EnterTransformView(baseMsi, mstPath);
            }
        }

        private Window BuildNewDialog(string title) => DialogHelpers.BuildNewDialog(this, title);
    }
}
