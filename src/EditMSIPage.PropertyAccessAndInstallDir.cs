/*
 * Backs the MSI editor's install-folder controls and a small text prompt, working on cached
 * in-memory copies of the package's Property, Directory, Component and File tables. Property
 * values are read and written through one shared table cache, so every edit lands in the same
 * DataTable that later saves and edit counts see. The install folder is detected from known keys
 * or from where most files live, and shown in a header field with a fallback hint. Picking a
 * folder goes from the Browse button to PickInstallDirectory, then ApplyInstallDirPath, which
 * rewrites Directory rows and clears INSTALLDIR, then RefreshInstallDirField. Absolute paths and
 * bracketed "[Folder]tail" paths are converted using a process-wide, longest-first list of Windows
 * folder roots.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>Text prompt in the app's look — the same window as the MSI actions. Returns the entered text, or null if cancelled.</summary>
        private string PromptText(string title, string label, string initial)
        {
            // The dialog content is a two-column grid: labels and the icon go in column 0, the
            // input and the button bar in column 1.
            var win = BuildNewDialog(title);
            var (_, grid, cardBg, cardBorder, muted, textBrush, btnStyle) = BuildNewDialogShell(win, title);
            // r is the next free grid row, and each row must be added to RowDefinitions before
            // children are placed in it.
            int r = 0;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = muted, VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox { Text = initial, FontSize = 12, Padding = new Thickness(8, 5, 8, 5), Background = Brushes.Transparent, Foreground = textBrush, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
            var boxBorder = new Border { Background = cardBg, BorderBrush = cardBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), SnapsToDevicePixels = true, Child = box };
            Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0); Grid.SetRow(boxBorder, r); Grid.SetColumn(boxBorder, 1);
            grid.Children.Add(lbl); grid.Children.Add(boxBorder);
            // Moves past the input row, then passes the spacer row and increments again, so the
            // rows run input 0, spacer 1, buttons 2.
            r++; NdAddSpacer(grid, r++, 8);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var ico = NdDecisionIcon();
            Grid.SetRow(ico, r); Grid.SetColumn(ico, 0); grid.Children.Add(ico);
            // Stays null unless OK or Enter sets it, so closing the window any other way reads as
            // a cancel.
            string? result = null;
            var bar = NdMakeButtons(btnStyle,
                ("✔ OK",    () => { result = box.Text; win.Close(); }),
                ("✕ Cancel", () => { result = null; win.Close(); }));
            Grid.SetRow(bar, r); Grid.SetColumn(bar, 1); grid.Children.Add(bar);
            // Runs once the box is in the visual tree, so the initial text is selected and the
            // first keystroke replaces it.
            box.Loaded += (_, _) => { box.SelectAll(); box.Focus(); };
            // Enter confirms exactly as OK does, keeping whatever text is in the box.
            box.KeyDown += (_, ev) => { if (ev.Key == Key.Enter) { result = box.Text; win.Close(); } };
            // Blocks until one of the handlers above closes the window, and only then is result
            // read.
            win.ShowDialog();
            return result;
        }

        // ---------- Typed property access (the Property table) ----------

        private TableState? EnsureTableCached(string name)
        {
            // An empty path means no package is open, so nothing is loaded and the cache is left
            // alone.
            if (_msiPath.Length == 0) return null;
            // Every caller shares the cached TableState, so edits made through one call are seen
            // by the next; a failed load (null) is not cached and is retried on the next call.
            if (_tables.TryGetValue(name, out var cached)) return cached;
            var st = LoadTable(name);
            if (st != null) _tables[name] = st;
            return st;
        }

        /// <summary>First row of <paramref name="st"/> whose <paramref name="keyCol"/> equals <paramref name="keyVal"/>, skipping deleted rows. Case-sensitive — Windows Installer compares identifiers exactly.</summary>
        private static DataRow? FindLiveRow(TableState st, string keyCol, string keyVal)
        {
            // A table without the key column yields null rather than an indexer exception.
            if (!st.Data.Columns.Contains(keyCol)) return null;
            foreach (DataRow row in st.Data.Rows)
            {
                // Reading a column value from a Deleted row throws in ADO.NET, so those rows must
                // be skipped before the comparison.
                if (row.RowState == DataRowState.Deleted) continue;
                // Ordinal comparison, so "installdir" does not match "INSTALLDIR".
                if (string.Equals((row[keyCol] ?? "").ToString(), keyVal, StringComparison.Ordinal)) return row;
            }
            return null;
        }

        /// <summary>Value of a Property row, or "" when the property is not set.</summary>
        private string GetProperty(string prop)
        {
            var st = EnsureTableCached("Property");
            // Returns "" both when the table cannot be loaded and when the property is absent, so
            // callers cannot tell the two cases apart.
            if (st == null || !st.Data.Columns.Contains("Value")) return "";
            var row = FindLiveRow(st, "Property", prop);
            return row != null ? (row["Value"] ?? "").ToString() ?? "" : "";
        }

        /// <summary>
        /// Sets a Property row, creating it when missing and deleting it when the value is
        /// empty, so an empty property is simply absent rather than present-but-blank.
        /// </summary>
        private void SetProperty(string prop, string value)
        {
            var st = EnsureTableCached("Property");
            if (st == null || !st.Data.Columns.Contains("Property") || !st.Data.Columns.Contains("Value")) return;
            // A null value is treated the same as an empty one.
            value ??= "";
            var row = FindLiveRow(st, "Property", prop);
            if (row != null)
            {
                // Writing an identical value is a no-op, so the edit count does not move.
                if ((row["Value"] ?? "").ToString() == value) return;
                // Only a row added in this session is removed when emptied; Delete on an Added row
                // drops it from the table outright, while a row loaded from the file keeps its
                // place and gets "" as its value.
                if (value.Length == 0 && row.RowState == DataRowState.Added) row.Delete();
                else row["Value"] = value;
            }
            else
            {
                // Clearing a property that does not exist changes nothing.
                if (value.Length == 0) return;
                var nr = st.Data.NewRow();
                nr["Property"] = prop;
                nr["Value"] = value;
                st.Data.Rows.Add(nr);
            }
            // Reached only after a real change, since both no-op cases returned earlier.
            UpdateEditCount();
        }

        // ---------- Install directory (INSTALLDIR Property, Directory table) ----------

        /// <summary>
        /// Resolved destination folder: the path of the detected install-directory key, or "" when there is none.
        /// </summary>
        private string DetectInstallDirectory()
        {
            // Needs a key first because the folder path is derived from the Directory table by
            // ResolveDirectoryPath.
            string key = DetectInstallDirectoryKey();
            return key.Length > 0 ? ResolveDirectoryPath(key) : "";
        }

        /// <summary>
        /// Directory-table key that the header field describes and the selector edits — the folder the package installs into. A known install-folder key present in the Directory table first, then the folder that owns the most files.
        /// </summary>
        private string DetectInstallDirectoryKey()
        {
            // The order of InstallDirKeys sets priority, and the first key with a Directory row
            // wins.
            foreach (var key in InstallDirKeys)
            {
                // TARGETDIR is the root of the whole directory tree, so it is never taken as the
                // install folder even when listed.
                if (string.Equals(key, "TARGETDIR", StringComparison.OrdinalIgnoreCase)) continue;
                if (FindTableRow("Directory", "Directory", key) != null) return key;
            }

            // Which folder owns the most files.
            var compDir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var compSt = EnsureTableCached("Component");
            if (compSt != null && compSt.Data.Columns.Contains("Component") && compSt.Data.Columns.Contains("Directory_"))
                foreach (DataRow r in compSt.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    string k = Cv(r["Component"]);
                    if (k.Length > 0) compDir[k] = Cv(r["Directory_"]);
                }

            // Counts files per directory through their component; a file whose component is
            // unknown or has no directory is not counted.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var fileSt = EnsureTableCached("File");
            if (fileSt != null && fileSt.Data.Columns.Contains("Component_"))
                foreach (DataRow r in fileSt.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (!compDir.TryGetValue(Cv(r["Component_"]), out string? dir) || dir.Length == 0) continue;
                    counts[dir] = counts.TryGetValue(dir, out int c) ? c + 1 : 1;
                }

            // A package without countable files has no fallback, so the result is "".
            if (counts.Count == 0) return "";
            // The comparison is strict, so on a tie the first directory met in enumeration is
            // kept; for example counts A=3, B=5, C=5 give whichever of B and C is enumerated
            // first.
            string best = ""; int bestN = -1;
            foreach (var kv in counts)
                if (kv.Value > bestN) { best = kv.Key; bestN = kv.Value; }
            return best;
        }

        /// <summary>
        /// Refreshes the muted hint shown under the install-directory box. It appears only while the box is empty, and shows where the field would point by default.
        /// </summary>
        private void RefreshInstallDirHint()
        {
            // The named controls may still be null before the page's markup has been built.
            if (FpInstallDirHint == null) return;
            // The hint is a fallback, so any text in the box hides it.
            if (!string.IsNullOrWhiteSpace(FpInstallDir?.Text))
            {
                FpInstallDirHint.Visibility = Visibility.Collapsed;
                return;
            }
            string detected = "";
            // Any failure while reading the tables leaves detected as "", which hides the hint
            // below.
            try { detected = DetectInstallDirectory(); } catch { /* leave the field unset */ }
            FpInstallDirHint.Text = detected;
            // The tooltip is set only when there is a detected folder to explain.
            FpInstallDirHint.ToolTip = detected.Length > 0
                ? "Detected from the Directory table. This package defines no INSTALLDIR property; browse to set one."
                : null;
            FpInstallDirHint.Visibility = detected.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        
        // ---------- Shared base for the install folder selector ----------

        private static string MsiEnvDir(string variable)
        {
            // A failed lookup yields "", which MsiAddFolderRoot later drops because it is shorter
            // than two characters.
            try { return Environment.GetEnvironmentVariable(variable) ?? ""; }
            catch { return ""; }
        }

        private static string MsiSpecialDir(Environment.SpecialFolder folder)
        {
            try { return Environment.GetFolderPath(folder) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Strips whitespace, surrounding quotes and trailing separators, e.g. "\"C:\\Tools\\\" "
        /// becomes "C:\\Tools" and "C:\\" becomes "C:".
        /// </summary>
        private static string MsiTrimDirSep(string path) =>
            (path ?? "").Trim().Trim('"').TrimEnd('\\', '/');

        private static void MsiAddFolderRoot(List<KeyValuePair<string, string>> list, string path, string token)
        {
            string p = MsiTrimDirSep(path);
            // Drops empty results from failed lookups and any single-character remnant.
            if (p.Length < 2) return;
            // The first token registered for a path wins, so when ProgramFiles names the same
            // folder as ProgramW6432 or ProgramFiles(x86), the token added earlier is kept.
            foreach (var kv in list)
                if (string.Equals(kv.Key, p, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(new KeyValuePair<string, string>(p, token));
        }

        /// <summary>
        /// Known folder locations, longest first so the most specific root wins: 64-bit Program Files is a prefix of 32-bit Program Files, and the Windows folder is a prefix of System32.
        /// </summary>
        private static List<KeyValuePair<string, string>> MsiFolderRoots()
        {
            // Built once per process into a static field, so folder changes made after the first
            // call are not picked up.
            if (_msiFolderRoots != null) return _msiFolderRoots;

            var l = new List<KeyValuePair<string, string>>();
            MsiAddFolderRoot(l, MsiEnvDir("CommonProgramW6432"), "CommonFiles64Folder");
            MsiAddFolderRoot(l, MsiEnvDir("CommonProgramFiles(x86)"), "CommonFilesFolder");
            MsiAddFolderRoot(l, MsiEnvDir("CommonProgramFiles"), "CommonFilesFolder");
            MsiAddFolderRoot(l, MsiEnvDir("ProgramW6432"), "ProgramFiles64Folder");
            MsiAddFolderRoot(l, MsiEnvDir("ProgramFiles(x86)"), "ProgramFilesFolder");
            MsiAddFolderRoot(l, MsiEnvDir("ProgramFiles"), "ProgramFilesFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.CommonApplicationData), "CommonAppDataFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.LocalApplicationData), "LocalAppDataFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.ApplicationData), "AppDataFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.DesktopDirectory), "DesktopFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.Programs), "ProgramMenuFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.StartMenu), "StartMenuFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.Startup), "StartupFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.MyDocuments), "PersonalFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.MyPictures), "MyPicturesFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.Favorites), "FavoritesFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.Templates), "TemplateFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.AdminTools), "AdminToolsFolder");
            MsiAddFolderRoot(l, MsiSpecialDir(Environment.SpecialFolder.Fonts), "FontsFolder");
            string windows = MsiTrimDirSep(MsiSpecialDir(Environment.SpecialFolder.Windows));
            // Falls back to the SystemRoot variable when the special-folder lookup gives nothing.
            if (windows.Length == 0) windows = MsiTrimDirSep(MsiEnvDir("SystemRoot"));
            if (windows.Length > 0)
            {
                // On a 64-bit system, System32 holds the 64-bit system files and SysWOW64 the
                // 32-bit ones, which is why they map to System64Folder and SystemFolder
                // respectively.
                if (Environment.Is64BitOperatingSystem)
                {
                    MsiAddFolderRoot(l, windows + "\\System32", "System64Folder");
                    MsiAddFolderRoot(l, windows + "\\SysWOW64", "SystemFolder");
                }
                else
                    MsiAddFolderRoot(l, windows + "\\System32", "SystemFolder");
                MsiAddFolderRoot(l, windows + "\\System", "System16Folder");
                MsiAddFolderRoot(l, windows, "WindowsFolder");
            }
            try
            {
                // The volume root such as "C:\\" trims to "C:", which is just long enough to pass
                // the two-character check.
                string volume = MsiTrimDirSep(Path.GetPathRoot(windows.Length > 0 ? windows : "C:\\") ?? "");
                MsiAddFolderRoot(l, volume, "WindowsVolume");
            }
            catch { }
            // Longest first, so MsiTokenizePath and MsiExpandPath meet "C:\\Windows\\System32"
            // before "C:\\Windows" and "C:".
            l.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            _msiFolderRoots = l;
            return l;
        }

        /// <summary>
        /// Matches root only at a folder boundary, and on success gives the rest of the path after
        /// the separator in tail.
        /// </summary>
        private static bool MsiPathHasRoot(string path, string root, out string tail)
        {
            tail = "";
            if (root.Length == 0 || path.Length < root.Length) return false;
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
            // An exact match is the root itself, with an empty tail.
            if (path.Length == root.Length) return true;
            char c = path[root.Length];
            // Rejects a prefix that stops inside a name, e.g. root "C:\\Windows" against
            // "C:\\WindowsApps\\X", where the next character is 'A'.
            if (c != '\\' && c != '/') return false;
            // Normalises the tail to backslashes, the separator Directory-table paths use.
            tail = path.Substring(root.Length + 1).Replace('/', '\\');
            return true;
        }

        /// <summary>
        /// Writes an absolute path in Directory-table form, e.g. "C:\Program Files (x86)\MyApp\One" becomes "[ProgramFilesFolder]MyApp\One". Paths that start with "[" already are, and a path with no recognised root is returned unchanged.
        /// </summary>
        private static string MsiTokenizePath(string absolute)
        {
            string p = MsiTrimDirSep(absolute);
            // Bracketed input is returned trimmed but otherwise untouched.
            if (p.Length == 0 || p[0] == '[') return p;
            // With roots sorted longest first, "C:\\Windows\\System32\\Drivers" becomes
            // "[System64Folder]Drivers" on a 64-bit system rather than a WindowsFolder path.
            foreach (var root in MsiFolderRoots())
                if (MsiPathHasRoot(p, root.Key, out string tail))
                    return tail.Length > 0 ? "[" + root.Value + "]" + tail : "[" + root.Value + "]";
            // A path under no known root, for example on a drive that is not the Windows volume,
            // stays absolute.
            return p;
        }

        /// <summary>
        /// Turns a bracketed Directory-table path back into an absolute one. A path without brackets is returned as it is; an unknown root gives "".
        /// </summary>
        private static string MsiExpandPath(string bracketed)
        {
            string p = (bracketed ?? "").Trim();
            if (p.Length == 0) return "";
            if (p[0] != '[') return p;
            int close = p.IndexOf(']');
            // close is -1 when no ']' exists and 1 for "[]"; both leave no key, so the result is
            // "".
            if (close < 2) return "";
            string key = p.Substring(1, close - 1);
            string tail = p.Substring(close + 1).TrimStart('\\', '/');
            foreach (var root in MsiFolderRoots())
                if (string.Equals(root.Value, key, StringComparison.OrdinalIgnoreCase))
                    return tail.Length > 0 ? root.Key + "\\" + tail : root.Key + "\\";
            // Keys the package defines itself are not in the root list, so they also give "".
            return "";
        }

        private static bool MsiIsShortName(string name)
        {
            // Windows Installer's short (8.3) form: up to eight characters, a dot, up to three more.
            if (name.Length == 0 || name.Length > 12) return false;
            int dot = name.IndexOf('.');
            // More than one dot is rejected: "a.b.c" fails, while "README.TXT" passes.
            if (dot != name.LastIndexOf('.')) return false;
            string b = dot < 0 ? name : name.Substring(0, dot);
            string x = dot < 0 ? "" : name.Substring(dot + 1);
            // Lower-case letters are accepted, so "Tools" counts as a short name, while "My App"
            // fails later on its space.
            if (b.Length == 0 || b.Length > 8 || x.Length > 3) return false;
            foreach (char c in name)
                if (c == ' ' || "\\?|><:/*\"+,;=[]".IndexOf(c) >= 0) return false;
            return true;
        }

        /// <summary>
        /// A short (8.3) name for a folder: the first six usable characters in upper case, followed by "~1".
        /// </summary>
        private static string MsiShortName(string name)
        {
            var sb = new System.Text.StringBuilder();
            // Upper-cases first and then keeps only ASCII letters, digits and the listed
            // punctuation, so other letters are dropped.
            foreach (char c in name.ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "_-$#&!%(){}@^'".IndexOf(c) >= 0)
                    sb.Append(c);
            string s = sb.ToString();
            // For example "Program Files" gives "PROGRAMFILES", cut to "PROGRA", and the method
            // returns "PROGRA~1"; a name with no usable character becomes "FOLDER~1".
            if (s.Length > 6) s = s.Substring(0, 6);
            if (s.Length == 0) s = "FOLDER";
            return s + "~1";
        }

        /// <summary>
        /// Makes a package-name DefaultDir value for a folder: the short form alone when the name is already 8.3-safe, otherwise "SHORT|Long Name" so both spellings travel together. A source part (":..." ) of the existing value is kept.
        /// </summary>
        private static string MsiDefaultDirValue(string folderName, string existing)
        {
            string source = "";
            // Everything from the first colon onward is the source part, e.g. existing
            // "APP|App:SRC" keeps ":SRC".
            int colon = (existing ?? "").IndexOf(':');
            if (colon >= 0) source = existing!.Substring(colon);
            // With that existing value, "My Tools" gives "MYTOOL~1|My Tools:SRC", while "Tools"
            // gives "Tools:SRC".
            return (MsiIsShortName(folderName) ? folderName : MsiShortName(folderName) + "|" + folderName) + source;
        }

        /// <summary>
        /// A Directory-table key for a new folder — letters, digits and underscores only, which Windows Installer requires of every identifier.
        /// </summary>
        private string MsiNewDirectoryKey(string folderName)
        {
            // The "D_" prefix makes the key start with a letter even when the folder name starts
            // with a digit.
            var sb = new System.Text.StringBuilder("D_");
            // Every character outside ASCII letters and digits becomes an underscore, so "My App"
            // gives "D_My_App".
            foreach (char c in folderName)
                sb.Append(c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') ? c : '_');
            string baseKey = sb.ToString();
            // Capped at 60 characters so an added suffix of up to "_999" still stays short.
            if (baseKey.Length > 60) baseKey = baseKey.Substring(0, 60);
            string key = baseKey;
            // Tries "D_My_App", then "D_My_App_2", "D_My_App_3" and so on, stopping at the first
            // key with no Directory row or after "_999".
            for (int i = 2; i < 1000 && FindTableRow("Directory", "Directory", key) != null; i++) key = baseKey + "_" + i;
            return key;
        }

        /// <summary>
        /// Adds a Directory-table row that did not exist.
        /// </summary>
        private void MsiAddDirectoryRow(string key, string parent, string defaultDir)
        {
            var st = EnsureTableCached("Directory");
            // Does nothing when the Directory table cannot be loaded or has no key column.
            if (st == null || !st.Data.Columns.Contains("Directory")) return;
            var row = st.Data.NewRow();
            row["Directory"] = key;
            // Optional columns are filled only if the loaded table has them.
            if (st.Data.Columns.Contains("Directory_Parent")) row["Directory_Parent"] = parent;
            if (st.Data.Columns.Contains("DefaultDir")) row["DefaultDir"] = defaultDir;
            st.Data.Rows.Add(row);
            UpdateEditCount();
        }

        /// <summary>
        /// Points an existing Directory-table row at a new parent and name, without ever touching either row's key — the key is what every Component and Property row refers to.
        /// </summary>
        private void MsiSetDirectoryRow(string key, string parent, string defaultDir)
        {
            var row = FindTableRow("Directory", "Directory", key);
            // A key with no row yet is added instead, so callers can use this for both cases.
            if (row == null) { MsiAddDirectoryRow(key, parent, defaultDir); return; }
            bool changed = false;
            if (row.Table.Columns.Contains("Directory_Parent") && Cv(row["Directory_Parent"]) != parent)
            { row["Directory_Parent"] = parent; changed = true; }
            if (row.Table.Columns.Contains("DefaultDir") && Cv(row["DefaultDir"]) != defaultDir)
            { row["DefaultDir"] = defaultDir; changed = true; }
            // Bumps the edit count only when a value actually changed.
            if (changed) UpdateEditCount();
        }

        /// <summary>
        /// The Directory-table key of the child of <paramref name="parentKey"/> whose folder name is the given one, creating the row when there is none.
        /// </summary>
        private string MsiChildDirectoryKey(string parentKey, string folderName, string skipKey)
        {
            var st = EnsureTableCached("Directory");
            // Without all three columns no existing child can be matched, so a new row is always
            // created.
            if (st != null && st.Data.Columns.Contains("Directory") && st.Data.Columns.Contains("Directory_Parent") && st.Data.Columns.Contains("DefaultDir"))
                foreach (DataRow r in st.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    string key = Cv(r["Directory"]);
                    // skipKey is excluded because the caller re-points that row afterwards, and
                    // reusing it as an intermediate folder would make it its own ancestor.
                    if (key.Length == 0 || string.Equals(key, skipKey, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(Cv(r["Directory_Parent"]), parentKey, StringComparison.OrdinalIgnoreCase)) continue;
                    // Names are compared case-insensitively on the long name that MsiLongDirName
                    // takes from DefaultDir.
                    if (!string.Equals(MsiLongDirName(Cv(r["DefaultDir"])), folderName, StringComparison.OrdinalIgnoreCase)) continue;
                    return key;
                }
            string newKey = MsiNewDirectoryKey(folderName);
            // The new child starts with no source part, since there is no earlier DefaultDir to
            // keep.
            MsiAddDirectoryRow(newKey, parentKey, MsiDefaultDirValue(folderName, ""));
            return newKey;
        }

        /// <summary>
        /// Re-points the install directory at a folder. A bracketed folder is a Directory-table edit, for which INSTALLDIR is left blank so Windows Installer uses the table. A plain path is given as the INSTALLDIR property instead.
        /// </summary>
        private void ApplyInstallDirPath(string value)
        {
            string v = (value ?? "").Trim();
            // An empty value only clears INSTALLDIR and leaves the Directory table as it is.
            if (v.Length == 0) { SetProperty("INSTALLDIR", ""); return; }
            // Anything not starting with '[' is stored verbatim as the INSTALLDIR value.
            if (v[0] != '[') { SetProperty("INSTALLDIR", v); return; }

            int close = v.IndexOf(']');
            // close > 1 requires at least one character between the brackets.
            string key = close > 1 ? v.Substring(1, close - 1).Trim() : "";
            // The tail is normalised to backslashes without leading or trailing separators, e.g.
            // "[ProgramFilesFolder]/Acme/Tool/" gives tail "Acme\\Tool".
            string tail = close > 1 ? v.Substring(close + 1).Replace('/', '\\').Trim().Trim('\\') : "";
            if (key.Length == 0)
            {
                MstMessage("That is not a location this package can resolve.\n\nUse a form such as [ProgramFilesFolder]MyApp, or browse for a folder.",
                    "Install location", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string installKey = "";
            try { installKey = DetectInstallDirectoryKey(); } catch { }
            // Editing needs an existing install row to re-point, so a package with no detectable
            // one is refused.
            if (installKey.Length == 0)
            {
                MstMessage("This package has no install folder in its Directory table, so there is nothing to point somewhere else.",
                    "Install location", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string typed = tail.Length > 0 ? "[" + key + "]" + tail : "[" + key + "]";
            // Nothing to do when INSTALLDIR is unset and the detected folder already resolves to
            // exactly the typed bracketed path.
            if (GetProperty("INSTALLDIR").Length == 0
                && string.Equals(ResolveDirectoryPath(installKey), typed, StringComparison.OrdinalIgnoreCase))
                return;

            // The bracketed root must either be a Directory row already or a folder Windows
            // Installer itself provides.
            if (FindTableRow("Directory", "Directory", key) == null)
            {
                if (!MsiSystemFolders.Contains(key))
                {
                    MstMessage("[" + key + "] is neither a folder this package defines nor one Windows Installer provides.",
                        "Install location", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A provided folder gets its own row under TARGETDIR with DefaultDir ".", so the
                // chain below has a parent to refer to.
                MsiAddDirectoryRow(key, "TARGETDIR", ".");
            }

            string parentKey = key;
            string[] segments = tail.Length > 0 ? tail.Split('\\') : Array.Empty<string>();
            // Every segment but the last becomes a child row, found or created under the previous
            // one; empty segments are skipped.
            for (int i = 0; i < segments.Length - 1; i++)
                if (segments[i].Length > 0)
                    parentKey = MsiChildDirectoryKey(parentKey, segments[i], installKey);

            // The last segment becomes the install row's own name; for example
            // "[ProgramFilesFolder]Acme\\Tool" puts the install row under a child named Acme with
            // DefaultDir "Tool".
            string last = segments.Length > 0 ? segments[segments.Length - 1] : "";
            var installRow = FindTableRow("Directory", "Directory", installKey);
            // The current DefaultDir is read so MsiDefaultDirValue can keep its source part.
            string existing = installRow != null && installRow.Table.Columns.Contains("DefaultDir")
                ? Cv(installRow["DefaultDir"]) : "";
            // With no tail at all, "." makes the install row the bracketed folder itself.
            MsiSetDirectoryRow(installKey, parentKey, last.Length > 0 ? MsiDefaultDirValue(last, existing) : ".");
            // INSTALLDIR is cleared so the edited Directory table, not a property, decides the
            // folder.
            SetProperty("INSTALLDIR", "");
            // A Property row named after the install key is cleared too, because a property of
            // that name would otherwise set the folder in place of the table.
            if (!string.Equals(installKey, "INSTALLDIR", StringComparison.OrdinalIgnoreCase))
                SetProperty(installKey, "");
        }

        /// <summary>
        /// Shows the install location in the header field.
        /// </summary>
        private void RefreshInstallDirField()
        {
            if (FpInstallDir == null) return;
            string display = "";
            try
            {
                // An explicit INSTALLDIR value is shown first, and the detected folder only when
                // there is none.
                display = GetProperty("INSTALLDIR");
                if (display.Length == 0) display = DetectInstallDirectory();
            }
            catch { }
            // The previous flag value is restored rather than reset to false, so a caller already
            // loading the form keeps that state even if setting the text throws.
            bool was = _loadingForm;
            _loadingForm = true;
            try { FpInstallDir.Text = display; }
            finally { _loadingForm = was; }
            RefreshInstallDirHint();
        }

        /// <summary>
        /// Browse… button beside the install directory, in the window's look. The folder the package installs into is a selection, not something to type into a text box.
        /// </summary>
        private void BtnBrowseInstallDir_Click(object sender, RoutedEventArgs e)
        {
            if (_msiPath.Length == 0) return;
            string current = (FpInstallDir?.Text ?? "").Trim();
            // With the field empty, browsing starts from the detected folder shown in the hint.
            if (current.Length == 0) current = (FpInstallDirHint?.Text ?? "").Trim();
            string? picked = PickInstallDirectory(current);
            // null or "" means the picker was cancelled, so nothing is applied.
            if (picked == null || picked.Length == 0) return;
            ApplyInstallDirPath(picked);
            // Re-reads the tables so the field reflects what ApplyInstallDirPath actually stored.
            RefreshInstallDirField();
        }

        private List<InstallDirNode> BuildInstallDirTree()
        {
            var roots = new List<InstallDirNode>();
            var st = EnsureTableCached("Directory");
            if (st == null || !st.Data.Columns.Contains("Directory")) return roots;

            var nodes = new Dictionary<string, InstallDirNode>(StringComparer.OrdinalIgnoreCase);
            var parent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow r in st.Data.Rows)
            {
                // Rows marked for deletion are left out of the tree as well as rows already
                // deleted.
                if (r.RowState == DataRowState.Deleted || st.MarkedDelete.Contains(r)) continue;
                string key = Cv(r["Directory"]);
                // A key that appears twice keeps only its first row.
                if (key.Length == 0 || nodes.ContainsKey(key)) continue;
                nodes[key] = new InstallDirNode
                {
                    Key = key,
                    Name = MsiLongDirName(st.Data.Columns.Contains("DefaultDir") ? Cv(r["DefaultDir"]) : ""),
                };
                parent[key] = st.Data.Columns.Contains("Directory_Parent") ? Cv(r["Directory_Parent"]) : "";
            }
            if (nodes.Count == 0) return roots;

            var componentDir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var compSt = EnsureTableCached("Component");
            if (compSt != null && compSt.Data.Columns.Contains("Component") && compSt.Data.Columns.Contains("Directory_"))
                foreach (DataRow r in compSt.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    string k = Cv(r["Component"]);
                    if (k.Length > 0) componentDir[k] = Cv(r["Directory_"]);
                }
            var fileSt = EnsureTableCached("File");
            if (fileSt != null && fileSt.Data.Columns.Contains("Component_"))
                foreach (DataRow r in fileSt.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    // Files are attached to the node of their component's directory; files
                    // pointing at unknown directories are not shown.
                    if (!componentDir.TryGetValue(Cv(r["Component_"]), out var dir) || dir.Length == 0) continue;
                    if (!nodes.TryGetValue(dir, out var node)) continue;
                    node.Files++;
                    node.FileRows.Add(r);
                }

            foreach (var pair in nodes)
            {
                string p = parent[pair.Key];
                // A row with no parent, a parent equal to itself, or a parent missing from the
                // table becomes a root.
                if (p.Length > 0 && !string.Equals(p, pair.Key, StringComparison.OrdinalIgnoreCase) && nodes.TryGetValue(p, out var parentNode))
                    parentNode.Children.Add(pair.Value);
                else
                    roots.Add(pair.Value);
            }
            // Paths and subtree file totals are filled in top-down from each root.
            foreach (var root in roots) ResolveInstallDirNode(root, "");
            SortInstallDirNodes(roots);
            return roots;
        }

        /// <summary>
        /// Sets Display and the bracketed path for node and its subtree, and returns the subtree's
        /// total file count, which also replaces node.Files.
        /// </summary>
        private static int ResolveInstallDirNode(InstallDirNode node, string parentPath)
        {
            // A root, or any folder Windows Installer provides, is addressed by its own key in
            // brackets.
            if (parentPath.Length == 0 || MsiSystemFolders.Contains(node.Key))
            {
                // A root, or a folder Windows Installer defines itself.
                node.Display = "[" + node.Key + "]";
                node.Bracketed = "[" + node.Key + "]";
            }
            else if (node.Name.Length == 0)
            {
                node.Display = "[" + node.Key + "]";
                node.Bracketed = parentPath;
            }
            else
            {
                node.Display = node.Name;
                // Appends directly after ']' and with a backslash otherwise, e.g.
                // "[ProgramFilesFolder]" plus Acme gives "[ProgramFilesFolder]Acme", then
                // "[ProgramFilesFolder]Acme\\Tool".
                node.Bracketed = parentPath.EndsWith("]", StringComparison.Ordinal) ? parentPath + node.Name : parentPath + "\\" + node.Name;
            }

            // Children of TARGETDIR receive an empty parent path, so each one is addressed as a
            // bracketed root such as "[ProgramFilesFolder]".
            string childParent = string.Equals(node.Key, "TARGETDIR", StringComparison.OrdinalIgnoreCase) ? "" : node.Bracketed;
            int total = node.Files;
            foreach (var child in node.Children) total += ResolveInstallDirNode(child, childParent);
            node.Files = total;
            return total;
        }

        private static void SortInstallDirNodes(List<InstallDirNode> list)
        {
            // Sorted by the displayed text, case-insensitively, at every level of the tree.
            list.Sort((a, b) => string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase));
            foreach (var n in list) SortInstallDirNodes(n.Children);
        }
    }
}
