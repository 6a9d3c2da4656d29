/*
 * Writes rows the user added to an open installer database, together with their binary content.
 * Tables with a stream column get each added row inserted with its key and the data read from the
 * chosen source file. Added File rows are grouped by media, given new Sequence numbers and one
 * Media row per group. Their content is stored as an embedded cabinet stream, as an external
 * cabinet beside the package, or as loose files. Both embedding methods read the cached tables in
 * _tables and touch only rows whose DataRowState is Added, and every record and view they open is
 * closed and released in finally blocks.
 */
namespace SwiftPack.Views {
    public partial class EditMSIPage : System.Windows.Controls.Page {
        /// <summary>
        /// For each added row whose key has a pending source file, inserts a new row holding the
        /// key and that file's content as the Data stream. It returns quietly when nothing is
        /// pending, the table is not cached, or the key column is missing.
        /// </summary>
        private void EmbedStreamRows(dynamic db, dynamic inst, string table) {
            System.Collections.Generic.Dictionary<string, string> streamSources;
            string streamCol;
            // PendingStreamRows maps each key to its source path and reports, through streamCol,
            // which column holds the key.
            streamSources = PendingStreamRows(table, out streamCol);
            if (streamSources == null || streamSources.Count == 0) {
                return;
            }

            EditMSIPage.TableState tableState;
            if (!_tables.TryGetValue(table, out tableState)) {
                return;
            }

            if (!tableState.Data.Columns.Contains(streamCol)) {
                return;
            }

            foreach (System.Data.DataRow dataRow in tableState.Data.Rows) {
                if (dataRow.RowState == System.Data.DataRowState.Added) {
                    string key = Cv(dataRow[streamCol]);
                    string source;
                    // An empty key, a key with no pending source, or a source file deleted since
                    // it was chosen skips the row instead of failing.
                    if (key.Length != 0 && streamSources.TryGetValue(key, out source) && System.IO.File.Exists(source)) {
                        dynamic record = null;
                        dynamic view = null;
                        try {
                            // The one-field record binds to the single ? parameter, and SetStream
                            // loads the file's content into it.
                            record = inst.CreateRecord(1);
                            record.SetStream(1, source);
                            view = db.OpenView("INSERT INTO `" + table + "` (`" + streamCol + "`, `Data`) VALUES ('" + Esc(key) + "', ?)");
                            view.Execute(record);
                        } finally {
                            // Close errors are swallowed so both objects are still released even
                            // when Execute threw.
                            try {
                                view?.Close();
                            } catch {
                            }
                            Release(view);
                            Release(record);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups added File rows by media, then gives each group a contiguous Sequence range,
        /// places its content and adds one Media row ending at that range. With embedStreams false,
        /// files meant for the embedded cabinet are left out, but uncompressed and external-cabinet
        /// files are still handled.
        /// </summary>
        private void EmbedAddedFiles(dynamic db, dynamic inst, bool embedStreams = true) {
            if (_addedFileSources.Count == 0) {
                return;
            }

            EditMSIPage.TableState fileTable;
            if (!_tables.TryGetValue("File", out fileTable)) {
                return;
            }

            System.Collections.Generic.Dictionary<EditMSIPage.FileMedia, System.Collections.Generic.List<System.ValueTuple<string, string>>> byMedia = new System.Collections.Generic.Dictionary<EditMSIPage.FileMedia, System.Collections.Generic.List<System.ValueTuple<string,string>>>();
            foreach (System.Data.DataRow dataRow in fileTable.Data.Rows) {
                if (dataRow.RowState == System.Data.DataRowState.Added) {
                    string file = Cv(dataRow["File"]);
                    string source;
                    if (file.Length != 0 && _addedFileSources.TryGetValue(file, out source) && System.IO.File.Exists(source)) {
                        EditMSIPage.FileMedia media;
                        // A file with no recorded media choice defaults to the embedded cabinet.
                        if (!_addedFileMedia.TryGetValue(file, out media)) {
                            media = EditMSIPage.FileMedia.StreamedCab;
                        }
                        if (media != EditMSIPage.FileMedia.StreamedCab || embedStreams) {
                            System.Collections.Generic.List<System.ValueTuple<string, string>> entries;
                            if (!byMedia.TryGetValue(media, out entries)) {
                                byMedia[media] = (entries = new System.Collections.Generic.List<System.ValueTuple<string, string>>());
                            }
                            entries.Add(new System.ValueTuple<string, string>(file, source));
                        }
                    }
                }
            }

            if (byMedia.Count == 0) {
                return;
            }

            EditMSIPage.TableState mediaTable = EnsureTableCached("Media");
            int maxSequence = MaxIntInColumn(fileTable.Data, "Sequence");
            int maxLastSequence = mediaTable != null ? MaxIntInColumn(mediaTable.Data, "LastSequence") : 0;
            int diskId = (mediaTable != null) ? MaxIntInColumn(mediaTable.Data, "DiskId") : 0;
            // Example: File sequences up to 12 and a Media LastSequence of 15 give 16. A group of
            // 3 files then gets 16, 17 and 18 and a Media row with LastSequence 18, and the next
            // group starts at 19.
            int nextSequence = System.Math.Max(maxSequence, maxLastSequence) + 1;
            // Dictionary order decides which media group gets the lower sequence range.
            foreach (System.Collections.Generic.KeyValuePair<EditMSIPage.FileMedia, System.Collections.Generic.List<System.ValueTuple<string, string>>> group in byMedia) {
                System.Collections.Generic.List<System.ValueTuple<string, string>> files = group.Value;
                for (int j = 0; j < files.Count; j++) {
                    ExecSql(db, "UPDATE `File` SET `Sequence`=" + (nextSequence + j) + " WHERE `File`='" + Esc(files[j].Item1) + "'");
                }
                int lastSequence = nextSequence + files.Count - 1;
                nextSequence = lastSequence + 1;
                // diskId starts at the highest existing DiskId, or 0 with no Media table, and is
                // raised before each group so each group gets a new disk number.
                diskId++;
                if (group.Key == EditMSIPage.FileMedia.Uncompressed) {
                    CopyFilesBesidePackage(files);
                    ExecSql(db, "INSERT INTO `Media` (`DiskId`, `LastSequence`) VALUES (" + diskId + ", " + lastSequence + ")");
                } else if (group.Key == EditMSIPage.FileMedia.ExternalCab) {
                    // The name is swpk plus the first six hex digits of a new GUID.
                    string cab = "swpk" + System.Guid.NewGuid().ToString("N").Substring(0, 6) + ".cab";
                    // The whole folder containing the returned cabinet path is deleted in the
                    // finally block, whether or not the copy succeeded.
                    string dir = BuildCabinet(files, cab);

                    try {
                        string folder = PackageFolder();
                        if (folder.Length == 0) {
                            throw new System.Exception("The package folder could not be worked out, so the cabinet has nowhere to go.");
                        }
                        System.IO.File.Copy(dir, System.IO.Path.Combine(folder, cab), true);
                    }
                    finally {
                        try {
                            // Cleanup failures are ignored so they cannot replace an exception
                            // thrown by the copy.
                            System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(dir) ?? "", true);
                        } catch { }
                    }
                    // A Cabinet value without a leading # names a cabinet file kept beside the
                    // package.
                    ExecSql(db, "INSERT INTO `Media` (`DiskId`, `LastSequence`, `Cabinet`) " + "VALUES (" + diskId + ", " + lastSequence + ", '" + Esc(cab) + "')");
                }
                else {
                    string name = "swpk" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
                    string cabPath = BuildCabinet(files, name + ".cab");

                    try {
                        dynamic record = null;
                        dynamic view = null;
                        try {
                            record = inst.CreateRecord(1);
                            record.SetStream(1, cabPath);
                            // The stream is stored before the Media row is written, so a failure
                            // here leaves no Media row pointing at a missing stream.
                            view = db.OpenView("INSERT INTO `_Streams` (`Name`, `Data`) VALUES ('" + Esc(name) + "', ?)");
                            view.Execute(record);
                        } finally {
                            try {
                                view?.Close();
                            } catch {
                            }
                            Release(view);
                            Release(record);
                        }
                    }
                    finally {
                        try {
                            System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(cabPath) ?? "", true);
                        }
                        catch {
                        }
                    }
                    // The leading # marks the cabinet as a stream inside the package, named
                    // exactly as it was stored in _Streams.
                    ExecSql(db, "INSERT INTO `Media` (`DiskId`, `LastSequence`, `Cabinet`) " + "VALUES (" + diskId + ", " + lastSequence + ", '#" + name + "')");
                }
            }
        }

        // Reads the compressed bit of the Word_Count summary property, from the
        // user's pending edit when there is one, otherwise from the file itself.
        // When neither can tell, the package is taken as compressed.
        private bool SourceIsCompressed() {
            string edited;
            int wordCount;
            // A pending edit that is not a number falls through to the value stored in the file.
            if (_summaryEdits.TryGetValue(MsiApi.PID_WORDCOUNT, out edited) && int.TryParse(edited, out wordCount)) {
                return (wordCount & 2) != 0;
            }
            try {
                string stored;
                int storedWordCount;
                // Any failure while reading the file's summary is swallowed and treated as
                // unknown.
                if (ReadSummary(_msiPath).TryGetValue(MsiApi.PID_WORDCOUNT, out stored) && int.TryParse(stored, out storedWordCount)) {
                    return (storedWordCount & 2) != 0;
                }
            } catch {
            }
            return true;
        }

        // An uncompressed file does not live in _Streams, the installer copies it in
        // from beside the package. So instead of a cab the files go, as they lie, in
        // the folders the Directory table names.
        private void CopyFilesBesidePackage(System.Collections.Generic.List<System.ValueTuple<string, string>> items) {
            string folder = PackageFolder();
            if (folder.Length == 0) {
                throw new System.Exception("The package folder could not be worked out, so uncompressed files have nowhere to go.");
            }
            // When the package is marked compressed, files go straight into the package folder;
            // only an uncompressed package gets the Directory-table subfolders.
            bool compressed = SourceIsCompressed();
            foreach (System.ValueTuple<string, string> item in items) {
                System.Data.DataRow fileRow = FindTableRow("File", "File", item.Item1);
                // A file row missing from the cache, or a table without a Component_ column, gives
                // an empty component id.
                string componentID = fileRow != null && fileRow.Table.Columns.Contains("Component_") ? Cv(fileRow["Component_"]) : "";
                string subDir = compressed ? "" : ResolveSourceDirPath(ComponentDirectoryKey(componentID));
                // The name from the File row is used first, and the source's own file name is the
                // fallback when that is empty.
                string fileName = SourceFileName(fileRow);
                if (fileName.Length == 0) {
                    fileName = System.IO.Path.GetFileName(item.Item2);
                }
                string target = (subDir.Length > 0) ? System.IO.Path.Combine(folder, subDir) : folder;
                System.IO.Directory.CreateDirectory(target);
                // A file already at the target path is overwritten.
                System.IO.File.Copy(item.Item2, System.IO.Path.Combine(target, fileName), true);
            }
        }
    }
}
