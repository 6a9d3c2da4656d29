using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        /// <summary>
        /// Merges a merge module's contents into the loaded database.
        ///
        /// <para>
        /// Driven through the <c>Msm.Merge2</c> COM factory, which resolves to
        /// <c>mergemod.dll</c>. That component ships with the Windows SDK and with
        /// Visual Studio, but is <b>not installed with Windows itself</b>, so this needs
        /// its own registration test rather than relying on the rest of this page's
        /// dependencies.
        /// </para>
        ///
        /// <para>
        /// A merge rewrites the package on disk, so pending edits have to be saved first
        /// rather than being silently clobbered. A loaded transform view is refused too:
        /// a transform is a set of alterations to a <i>base</i> package, and folding a
        /// whole new set of real rows into it is something neither Orca nor SwiftPack's
        /// individual table editors would have any way of showing afterwards.
        /// </para>
        /// </summary>
        private void MmMerge_Click(object sender, RoutedEventArgs e)
        {
            // With no package loaded there is nothing to merge into, so this returns silently.
            if (_msiPath.Length == 0)
            {
                return;
            }

            if (_viewingTransform)
            {
                MstMessage(
                    "A transform view is read-only, so nothing can be merged into it.",
                    "Merge Modules", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string modulePath = MmPath?.Text?.Trim() ?? "";
            if (modulePath.Length == 0 || !File.Exists(modulePath))
            {
                MstMessage("Pick a merge module (.msm) first.",
                    "Merge Modules", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string feature = MmFeature?.SelectedItem as string ?? "";
            if (feature.Length == 0)
            {
                MstMessage(
                    "This package has no features, and a merge module's components have to join one.",
                    "Merge Modules", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string directory = MmDirectory?.SelectedItem as string ?? "TARGETDIR";
            // Any selection other than index 1, or no media control at all, means files are laid
            // out at the source root.
            bool sourceRoot = MmMedia is null || MmMedia.SelectedIndex != 1;
            short language = 0;
            // An unparsable or blank language leaves 0, since TryParse writes 0 on failure.
            short.TryParse((MmLanguage?.Text ?? "0").Trim(), out language);

            if (HasUnsavedEdits())
            {
                MstMessage(
                    "Save your pending edits first." +
                    "\n\nMerging rewrites the package on disk directly, and the edits staged here " +
                    "would then no longer match the file.",
                    "Merge Modules", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var mergeType = System.Type.GetTypeFromProgID("Msm.Merge2");
            if (mergeType is null)
            {
                MstMessage(
                    "mergemod.dll is not registered on this machine. It ships with the Windows SDK " +
                    "and with Visual Studio, not with Windows itself.",
                    "Merge Modules", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The cabinet name gets a fresh GUID, so concurrent or leftover merges never share a
            // file; finally deletes it whatever the outcome.
            string cab = Path.Combine(Path.GetTempPath(), "swiftpack-merge-" + System.Guid.NewGuid().ToString("N") + ".cab");
            dynamic? module = null;
            try
            {
                TxtStatus.Text = "Merging " + Path.GetFileName(modulePath) + "...";

                // The file keys, last sequence and highest disk are captured before the merge, so
                // the rows the merge adds can be told apart and numbered after the existing ones.
                var existingFiles = new HashSet<string>(System.StringComparer.Ordinal);
                int existingLastSequence = 0;
                int existingMaxDisk = 0;
                ReadFileAndMediaState(existingFiles, ref existingLastSequence, ref existingMaxDisk);

                module = System.Activator.CreateInstance(mergeType)
                        ?? throw new System.InvalidOperationException("mergemod could not start");

                module.OpenDatabase(_msiPath);
                module.OpenModule(modulePath, language);
                // TARGETDIR is passed as an empty string, which the merge treats as the root; any
                // other directory key is passed through as chosen.
                module.Merge(feature, string.Equals(directory, "TARGETDIR", System.StringComparison.OrdinalIgnoreCase) ? "" : directory);

                int conflicts = 0;
                // Counting conflicts is best effort: if enumerating Errors throws, the merge still
                // stands and the count stays at what it reached.
                try { foreach (var _ in module.Errors) conflicts++; } catch { }

                // Extraction failure is swallowed, so the cabinet path may not exist when the
                // merged files are sequenced.
                try { module.ExtractCAB(cab); } catch { }

                module.CloseModule();
                // Closing with true commits the merge to disk before the module is released and
                // the file is reopened.
                module.CloseDatabase(true);
                Release(module);

                // Clearing the reference stops finally from closing the database a second time
                // without committing.
                module = null;

                int inserted = SequenceMergedFiles(existingFiles, existingLastSequence,
                    existingMaxDisk, sourceRoot, cab);
                string moduleName = Path.GetFileNameWithoutExtension(modulePath);

                TxtStatus.Text = $"Merged {moduleName}: {inserted} file(s) into feature {feature}, " +
                    $"directory {directory}." + (conflicts > 0 ? $"  {conflicts} merge conflict(s) were recorded." : "");

                // Reopening reloads the package from disk, so the page shows the rows the merge
                // wrote.
                OpenMsiAt(_msiPath);
                ShowMergeModulesForm();
            }
            catch (System.Exception ex)
            {
                MstMessage(
                    "The merge failed.\n\n" + ex.Message +
                    "\n\nThe package may have been left unchanged; if in doubt, keep a copy before merging.",
                    "Merge Modules", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (module != null)
                {
                    // Reached only when something threw before the commit, so the database is
                    // closed without saving.
                    try { module.CloseDatabase(false); } catch { }
                    Release(module);
                }

                try { if (File.Exists(cab)) File.Delete(cab); } catch { }
            }
        }
    }
}
