/*
 * Reads an MSI database's File and Media tables to collect existing file keys and raise the
 * caller's maxSeq and maxDisk to the largest values found. Each table is read in its own try
 * block, so if one query fails the other can still contribute. The finally block releases whatever
 * installer objects remain.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// Interaction logic for EditMSIPage.xaml
    /// </summary>
    public partial class EditMSIPage : Page
    {
        private void ReadFileAndMediaState(HashSet<string> fileKeys, ref int maxSeq, ref int maxDisk)
        {
            dynamic installer = null;
            dynamic db = null;
            dynamic view = null;
            dynamic rec = null;
            try
            {
                installer = NewInstaller();
                // Mode 0 opens the database read-only.
                db = installer.OpenDatabase(_msiPath, 0);

                try
                {
                    view = db.OpenView("SELECT `File`,`Sequence` FROM `File`");
                    view.Execute();
                    while ((rec = view.Fetch()) != null)
                    {
                        fileKeys.Add((string)rec.StringData(1));
                        // Sequence values that are empty or non-numeric are skipped, and duplicate
                        // keys are absorbed by the set.
                        if (int.TryParse((string)rec.StringData(2), out int seq) && seq > maxSeq) maxSeq = seq;
                        // Nulling the record after release keeps the finally block from releasing
                        // it twice.
                        Release(rec); rec = null;
                    }
                    view.Close();
                    Release(view); view = null;
                } catch { }

                try
                {
                    view = db.OpenView("SELECT `DiskId`,`LastSequence` FROM `Media`");
                    view.Execute();
                    while ((rec = view.Fetch()) != null)
                    {
                        if (int.TryParse((string)rec.StringData(1), out int disk) && disk > maxDisk) maxDisk = disk;
                        // LastSequence also counts, so maxSeq reaches past the File table when
                        // Media ends higher.
                        if (int.TryParse((string)rec.StringData(2), out int seq) && seq > maxSeq) maxSeq = seq;
                        Release(rec); rec = null;
                    }
                    view.Close();
                    Release(view); view = null;
                }
                catch { }
            }
            finally
            {
                // A view is still open here only if a table read threw partway through.
                try { if (view != null) view.Close(); } catch { }
                Release(rec);
                Release(view);
                Release(db);
                Release(installer);
            }
        }
    }
}
