#pragma warning disable 1591

namespace SwiftPack.Views {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    
    
    /// <summary>
    /// EditMSIPage
    /// </summary>
    public partial class EditMSIPage : System.Windows.Controls.Page {
        
        #pragma warning restore 1591

        // Give every file the merge added a sequence number after the project's own files, keeping their relative order.
        private int SequenceMergedFiles(HashSet<string> before, int maxSeq, int maxDisk, bool embedCab, string tempCab) {
            dynamic installer = null, db = null, view = null, rec = null;
            try {
                installer = NewInstaller();
                db = installer.OpenDatabase(_msiPath, 1);   // read-write

                var inserts = new List<(string File, int Sequence)>();
                view = db.OpenView("SELECT `File`,`Sequence` FROM `File`");
                view.Execute();
                while ((rec = view.Fetch()) != null) {
                    string f = (string)rec.StringData(1);
                    if (!before.Contains(f))
                        inserts.Add((f, int.TryParse((string)rec.StringData(2), out int p) ? p : 0));
                    Release(rec); rec = null;
                }
                view.Close();
                Release(view); view = null;

                // No merged files to sequence → leave the MSI as the merger built it.
                if (inserts.Count == 0) { db.Commit(); return 0; }

                // Sorting by the merger's own sequence keeps the merged files in their original
                // relative order; an unparsable Sequence counts as 0 and so sorts first.
                inserts.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
                // Numbering starts just past the project's highest sequence, so three merged files
                // above maxSeq 120 become 121, 122 and 123.
                int next = maxSeq;
                foreach (var (file, _) in inserts) {
                    next += 1;
                    // The file key is escaped with Esc because it is spliced into the SQL text
                    // instead of bound as a parameter.
                    view = db.OpenView("UPDATE `File` SET `Sequence` = " + next +
                        " WHERE `File` = '" + Esc(file) + "'");
                    view.Execute();
                    view.Close();
                    Release(view); view = null;
                }

                // Route the merged files into their own cabinet — after the project's own — and set
                // LastSequence so they install instead of being rejected as unmapped.
                string cab = "mergecab" + (maxDisk + 1) + ".cab";
                // The leading "#" is the only thing that marks the cabinet as embedded rather than
                // external.
                string stored = embedCab ? "#" + cab : cab;
                // LastSequence takes the last number handed out, so this Media row covers exactly
                // the range maxSeq+1 through next.
                view = db.OpenView("INSERT INTO `Media` (`DiskId`, `LastSequence`, `Cabinet`) " +
                    "VALUES (" + (maxDisk + 1) + ", " + next + ", '" + Esc(stored) + "')");
                view.Execute();
                view.Close();
                Release(view); view = null;

                if (embedCab) {
                    // A #name value makes the installer read that cabinet out of the MSI's own
                    // _Streams table, so embed the cabinet the merger just built.
                    if (!System.IO.File.Exists(tempCab))
                        throw new System.IO.FileNotFoundException(
                            "The module's cabinet could not be extracted, so its files would have no bytes behind them.");
                    // The stream goes in through a record parameter because cabinet bytes cannot
                    // be written as a SQL literal.
                    rec = installer.CreateRecord(1);
                    rec.SetStream(1, tempCab);
                    view = db.OpenView("INSERT INTO `_Streams` (`Name`, `Data`) VALUES ('" + Esc(cab) + "', ?)");
                    view.Execute(rec);
                    view.Close();
                    Release(view); view = null;
                    Release(rec); rec = null;
                } else {
                    // External: drop the cabinet next to the MSI, where Cabinet=name resolves it.
                    string dest = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_msiPath) ?? "", cab);
                    // Overwriting keeps a rerun from failing on a cabinet left behind by an
                    // earlier merge.
                    System.IO.File.Copy(tempCab, dest, overwrite: true);
                }

                // Nothing is saved before this Commit; an exception anywhere above leaves the MSI
                // unchanged on disk.
                db.Commit();
                return inserts.Count;
            } finally {
                // The view may still be open here if an exception fired mid-query, and a failing
                // Close must not hide the original exception.
                try { if (view != null) view.Close(); } catch { }
                Release(rec);
                Release(view);
                Release(db);
                Release(installer);
            }
        }
    }
}

#pragma warning restore 1591
