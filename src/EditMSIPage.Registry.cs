/*
 * Handles the Registry part of an MSI editing page: it sets a Component's key path to a registry
 * entry, adds, renames and deletes keys, and exports and imports .reg files. The RegNode tree
 * keeps references to rows of the cached Registry table. Key edits change those rows first, then
 * patch the tree in place and call RegRefreshAfterEdit. Export walks nodes, splits each table
 * Value with DecodeRegValue and writes it with RegDataLine. Import joins continued lines, splits
 * each with FindRegNameValueSplit and ParseRegData, stores rows through EncodeRegValue, then drops
 * the cached tree so it is rebuilt. Rows named "+", "-" or "*" mark keys rather than hold values.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SwiftPack.Models;

namespace SwiftPack.Views;

public partial class EditMSIPage
{
    // ===== key-path related =====

    /// <summary>
    /// "Key Path" on the selected Registry value: the Component that uses it takes it as the key
    /// path.
    /// </summary>
    private void RegSetKeyPath_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected value row; regKey stays empty when that row's table has no Registry
        // column, and the next check then reports the missing component.
        if (RegValueList?.SelectedItem is not RegValueRow r) return;
        string comp = r.Component;
        string regKey = r.Row.Table.Columns.Contains("Registry") ? Cv(r.Row["Registry"]) : "";
        if (comp.Length == 0 || regKey.Length == 0)
        {
            MstMessage("This entry has no component to set a key path on.",
                "Set Key Path", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TableState? compSt = EnsureTableCached("Component");
        if (compSt == null || !compSt.Data.Columns.Contains("KeyPath"))
        {
            MstMessage("The Component table has no KeyPath column.",
                "Set Key Path", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The Component row is found by a case-insensitive match that skips deleted rows; the
        // first match wins.
        DataRow? target = null;
        foreach (DataRow rr in compSt.Data.Rows)
        {
            if (rr.RowState == DataRowState.Deleted) continue;
            if (string.Equals(Cv(rr["Component"]), comp, StringComparison.OrdinalIgnoreCase)) { target = rr; break; }
        }
        if (target == null)
        {
            MstMessage($"Component “{comp}” was not found.",
                "Set Key Path", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // This check compares ordinally, while the lookup above ignores case, so a KeyPath that
        // differs only in case still goes on to the confirmation.
        if (Cv(target["KeyPath"]) == regKey)
        {
            TxtStatus.Text = $"Registry entry {regKey} is already the key path for {comp}.";
            return;
        }
        // ConfirmReplaceKeyPath can cancel here, before any column has been changed.
        if (!ConfirmReplaceKeyPath(target, "Set Key Path")) return;
        target["KeyPath"] = regKey;
        if (compSt.Data.Columns.Contains("Attributes"))
        {
            // Bit 4 of Component Attributes is the Windows Installer flag that makes KeyPath refer
            // to a Registry row. OR keeps the other bits: 0 becomes 4, 1 becomes 5, and an
            // unparsable value counts as 0 and becomes 4.
            int oldAttr = int.TryParse(Cv(target["Attributes"]), out int a) ? a : 0;
            int newAttr = oldAttr | 4;
            target["Attributes"] = newAttr.ToString();
        }
        UpdateEditCount();
        // Re-marks the key path rows in the value list being shown, so the new key path is
        // highlighted without a reload.
        if (_regValueRows != null) MarkKeyPathReg(_regValueRows);
        TxtStatus.Text = $"Key path for {comp} set to registry entry {regKey}.";
    }

    // Registry tree & new/rename/delete key

    private void RegAddKey_Click(object sender, RoutedEventArgs e)
    {
        RegNode? c = SelectedReg();
        if (c == null) return;
        TableState? regSt = EnsureTableCached("Registry");
        if (regSt == null)
        {
            MstMessage("This MSI has no Registry table.", "New Key", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string? name = PromptText("New Key", "Name", "NewKey");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Spaces are trimmed first and then backslashes, so " \Foo\ " becomes "Foo"; a name made
        // only of backslashes ends up empty and is rejected on the next line.
        name = name.Trim().Trim('\\');
        if (name.Length == 0) return;
        string? comp = RegComponentFor(c);
        if (comp == null)
        {
            MstMessage("No component is available to attach the key to.",
                "New Key", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Under a hive the name is the whole key path; otherwise it is appended, e.g. parent
        // "Software\A" plus "B" gives "Software\A\B".
        string full = c.IsHive ? name : c.FullPath + "\\" + name;

        DataRow row = regSt.Data.NewRow();
        // The primary key comes from "reg_" plus the sanitized name and is made unique in the
        // table, so two keys named alike get different Registry values.
        row["Registry"] = UniqueKey(regSt.Data, "Registry", SanitizeKey("reg_" + name));
        if (regSt.Data.Columns.Contains("Root")) row["Root"] = c.Root.ToString();
        if (regSt.Data.Columns.Contains("Key")) row["Key"] = full;
        // A "+" Name makes a key-only row: the key exists in the table, and the .reg export skips
        // such rows as values.
        if (regSt.Data.Columns.Contains("Name")) row["Name"] = "+";
        if (regSt.Data.Columns.Contains("Component_")) row["Component_"] = comp;
        regSt.Data.Rows.Add(row);

        RegNode nn = new RegNode { Root = c.Root, FullPath = full, Display = name, Parent = c };
        nn.Values.Add(row);
        // Finds the first child whose Display sorts after the name, ignoring case, so the children
        // stay ordered; with children "A" and "C", "b" goes in at index 1.
        int at = 0;
        while (at < c.Children.Count && string.Compare(c.Children[at].Display, name, StringComparison.OrdinalIgnoreCase) < 0) at++;
        c.Children.Insert(at, nn);
        c.IsExpanded = true;
        RegRefreshAfterEdit(nn);
    }

    private void RegRenameKey_Click(object sender, RoutedEventArgs e)
    {
        RegNode? n = SelectedReg();
        if (n == null || n.IsHive)
        {
            MstMessage("Select a key (not a hive) to rename.", "Rename Key", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TableState? regSt = EnsureTableCached("Registry");
        if (regSt == null) return;
        string? name = PromptText("Rename Key", "Name", n.Display);
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim().Trim('\\');
        // The comparison is case-sensitive, so a rename that only changes case still goes through.
        if (name.Length == 0 || string.Equals(name, n.Display, StringComparison.Ordinal)) return;

        // Only the last path part changes: "Software\Old" becomes "Software\New", and a top-level
        // key with no backslash becomes just the new name.
        int slash = n.FullPath.LastIndexOf('\\');
        string parent = slash >= 0 ? n.FullPath.Substring(0, slash) : "";
        string newPath = parent.Length > 0 ? parent + "\\" + name : name;

        string oldPath = n.FullPath;
        // Rewrites every live row of the same root at the old path or below it, e.g.
        // "Software\Old\Sub" becomes "Software\New\Sub". The trailing backslash in the prefix test
        // keeps "Software\Older" from matching.
        foreach (DataRow row in regSt.Data.Rows)
        {
            if (row.RowState == DataRowState.Deleted) continue;
            if (ParseRoot(Cv(row["Root"])) != n.Root) continue;
            string keyPath = Cv(row["Key"]);
            if (string.Equals(keyPath, oldPath, StringComparison.OrdinalIgnoreCase))
                row["Key"] = newPath;
            else if (keyPath.StartsWith(oldPath + "\\", StringComparison.OrdinalIgnoreCase))
                row["Key"] = newPath + keyPath.Substring(oldPath.Length);
        }
        // The tree is rebased after the rows so node paths match the rewritten Key columns;
        // Display changes last.
        RebaseRegPaths(n, newPath);
        n.Display = name;
        RegRefreshAfterEdit(n);
        RefreshRegValues(n);
    }

    /// <summary>
    /// Recursive: each child's path is rebuilt from the new parent path and the child's own
    /// Display.
    /// </summary>
    private static void RebaseRegPaths(RegNode node, string newPath)
    {
        node.FullPath = newPath;
        foreach (RegNode child in node.Children)
            RebaseRegPaths(child, newPath + "\\" + child.Display);
    }

    private void RegDeleteKey_Click(object sender, RoutedEventArgs e)
    {
        RegNode? n = SelectedReg();
        if (n == null || n.IsHive)
        {
            MstMessage("Select a key (not a hive) to delete.", "Delete Key", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MstMessage($"Delete key “{n.Display}” and all of its values and subkeys?",
            "Delete Key", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // DataRow.Delete marks loaded rows as Deleted and removes rows added since the last
        // AcceptChanges outright. The rows are changed before the node leaves the tree, because
        // the walk needs the node's children.
        DeleteRegSubtree(n);
        // A node without a parent is a root entry, so it is removed from both root lists; Remove
        // on a list that does not hold it does nothing.
        if (n.Parent != null)
            n.Parent.Children.Remove(n);
        else
        {
            _regRoots?.Remove(n);
            _featRegRoots?.Remove(n);
        }

        // The value list may be showing rows of the deleted key, so it is cleared rather than
        // refreshed.
        _regValueRows = null;
        if (RegValueList != null) RegValueList.ItemsSource = null;
        if (RegValuesTitle != null) RegValuesTitle.Text = "Select a key";
        RegRefreshAfterEdit(null);
    }

    /// <summary>
    /// Marks every value row of the key and of all its subkeys as deleted.
    /// </summary>
    private static void DeleteRegSubtree(RegNode n)
    {
        foreach (DataRow v in n.Values)
            if (v.RowState != DataRowState.Deleted) v.Delete();
        foreach (RegNode child in n.Children) DeleteRegSubtree(child);
    }

    /// <summary>
    /// Rename, Delete and Permissions are disabled while a hive is selected.
    /// </summary>
    private void RegMenu_Opened(object sender, RoutedEventArgs e)
    {
        // With nothing selected, hive is false and all three items stay enabled.
        bool hive = SelectedReg()?.IsHive ?? false;
        if (MiRegRename != null) MiRegRename.IsEnabled = !hive;
        if (MiRegDelete != null) MiRegDelete.IsEnabled = !hive;
        if (MiRegPermissions != null) MiRegPermissions.IsEnabled = !hive;
    }

    // ===== .reg Export / Import =====

    private static int RegRootFromHive(string hive) => hive.Trim().ToUpperInvariant() switch
    {
        "HKEY_CLASSES_ROOT" or "HKCR" => 0,
        "HKEY_CURRENT_USER" or "HKCU" => 1,
        "HKEY_LOCAL_MACHINE" or "HKLM" => 2,
        "HKEY_USERS" or "HKU" => 3,
        _ => int.MinValue
    };

    /// <summary>
    /// Maps the Root numbers that RegRootFromHive produces (0 to 3) back to hive names; every other
    /// root, including 2, is written as HKEY_LOCAL_MACHINE.
    /// </summary>
    private static string RegHiveForExport(int root) => root switch
    {
        0 => "HKEY_CLASSES_ROOT",
        1 => "HKEY_CURRENT_USER",
        3 => "HKEY_USERS",
        _ => "HKEY_LOCAL_MACHINE"
    };

    private void RegExport_Click(object sender, RoutedEventArgs e)
    {
        RegNode? n = SelectedReg();
        if (n == null)
        {
            MstMessage("Select a key or hive to export.", "Export Registry", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Export Registry",
            Filter = "Registration files (*.reg)|*.reg|All files (*.*)|*.*",
            DefaultExt = ".reg",
            FileName = SanitizeKey(n.Display) + ".reg"
        };
        if (dlg.ShowDialog() != true) return;

        // The .reg version 5 header; the file is written as UTF-16 (Encoding.Unicode), with a byte
        // order mark.
        var sb = new StringBuilder();
        sb.Append("Windows Registry Editor Version 5.00\r\n");
        int keys = 0;
        void Walk(RegNode node)
        {
            // A hive node adds no section of its own, so exporting a hive writes only the keys
            // below it; keys counts the sections written.
            if (!node.IsHive)
            {
                sb.Append("\r\n[").Append(RegHiveForExport(node.Root)).Append('\\').Append(node.FullPath).Append("]\r\n");
                keys++;
                foreach (DataRow v in node.Values)
                {
                    if (v.RowState == DataRowState.Deleted) continue;
                    string nm = Cv(v["Name"]);
                    // Marker rows describe the key, not a value, so they get no value line.
                    if (nm == "+" || nm == "-" || nm == "*") continue;
                    var (type, data) = DecodeRegValue(Cv(v["Value"]));
                    // An empty Name is the key's default value, written as @.
                    string nameText = nm.Length == 0 ? "@" : "\"" + RegEscape(nm) + "\"";
                    sb.Append(nameText).Append('=').Append(RegDataLine(type, data)).Append("\r\n");
                }
            }
            foreach (RegNode c in node.Children) Walk(c);
        }
        Walk(n);
        try
        {
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.Unicode);
            TxtStatus.Text = $"Exported {keys} key(s) to {Path.GetFileName(dlg.FileName)}.";
        }
        catch (Exception ex)
        {
            MstMessage("Could not write the file: " + ex.Message, "Export Registry", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RegExportAll_Click(object sender, RoutedEventArgs e)
    {
        if (_regRoots == null || _regRoots.Count == 0)
        {
            MstMessage("There are no registry entries to export.", "Export All Registry", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Export All Registry",
            Filter = "Registration files (*.reg)|*.reg|All files (*.*)|*.*",
            DefaultExt = ".reg",
            FileName = "Registry.reg"
        };
        if (dlg.ShowDialog() != true) return;

        var sb = new StringBuilder();
        sb.Append("Windows Registry Editor Version 5.00\r\n");
        int keys = 0;
        void Walk(RegNode node)
        {
            if (!node.IsHive)
            {
                sb.Append("\r\n[").Append(RegHiveForExport(node.Root)).Append('\\').Append(node.FullPath).Append("]\r\n");
                keys++;
                foreach (DataRow v in node.Values)
                {
                    if (v.RowState == DataRowState.Deleted) continue;
                    string nm = Cv(v["Name"]);
                    if (nm == "+" || nm == "-" || nm == "*") continue;
                    var (type, data) = DecodeRegValue(Cv(v["Value"]));
                    string nameText = nm.Length == 0 ? "@" : "\"" + RegEscape(nm) + "\"";
                    sb.Append(nameText).Append('=').Append(RegDataLine(type, data)).Append("\r\n");
                }
            }
            foreach (RegNode c in node.Children) Walk(c);
        }
        // Only _regRoots is walked; the feature-filtered roots are not part of this export.
        foreach (RegNode hive in _regRoots) Walk(hive);
        try
        {
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.Unicode);
            TxtStatus.Text = $"Exported all registry ({keys} key(s)) to {Path.GetFileName(dlg.FileName)}.";
        }
        catch (Exception ex)
        {
            MstMessage("Could not write the file: " + ex.Message, "Export All Registry", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote is
    /// not doubled again.
    /// </summary>
    private static string RegEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static string RegUnescape(string s) => s.Replace("\\\\", "\u0001").Replace("\\\"", "\"").Replace("\u0001", "\\");

    /// <summary>
    /// The data part of one .reg value line, in the file's own .reg syntax.
    /// </summary>
    private static string RegDataLine(string type, string data)
    {
        switch (type)
        {
            case "REG_DWORD":
                // Parsed as long and cast unchecked to uint, keeping the low 32 bits: "10" gives
                // dword:0000000a, "-1" gives dword:ffffffff, and unparsable text gives
                // dword:00000000.
                long num = long.TryParse(data.Trim(), out long lv) ? lv : 0;
                return "dword:" + unchecked((uint)num).ToString("x8", CultureInfo.InvariantCulture);
            case "REG_BINARY":
                return "hex:" + HexCommaWrap(HexStringToBytes(data));
            case "REG_EXPAND_SZ":
                // Written as UTF-16LE with a closing NUL; "%A%" becomes
                // hex(2):25,00,41,00,25,00,00,00.
                return "hex(2):" + HexCommaWrap(Encoding.Unicode.GetBytes(data + "\0"));
            case "REG_MULTI_SZ":
            {
                var bytes = new List<byte>();
                // Each line ends with a NUL, and two more zero bytes end the list; "a" and "b"
                // give 61,00,00,00,62,00,00,00,00,00.
                foreach (string line in data.Replace("\r\n", "\n").Split('\n'))
                    bytes.AddRange(Encoding.Unicode.GetBytes(line + "\0"));
                bytes.AddRange(new byte[] { 0, 0 });
                return "hex(7):" + HexCommaWrap(bytes.ToArray());
            }
            default:
                // REG_SZ and any type not listed is written as a quoted, escaped string.
                return "\"" + RegEscape(data) + "\"";
        }
    }

    /// <summary>
    /// Turns hex digits into bytes, ignoring everything that is not a hex digit (commas, spaces,
    /// line continuations); an odd number of digits gets a leading zero.
    /// </summary>
    private static byte[] HexStringToBytes(string hex)
    {
        string h = HexNormalize(hex);
        // An odd count gets a leading zero, so "abc" is read as 0a,bc.
        if ((h.Length & 1) == 1) h = "0" + h;
        var bytes = new byte[h.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
        return bytes;
    }

    private static string HexNormalize(string hex)
    {
        var sb = new StringBuilder();
        foreach (char c in hex)
            if (Uri.IsHexDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Comma-separated hex pairs, broken onto a continuation line every 25 bytes.
    /// </summary>
    private static string HexCommaWrap(byte[] bytes)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
            if (i > 0) sb.Append(',');
            // A break goes before every 25th byte, after its comma, so each continued line ends in
            // ",\"; an empty array returns an empty string.
            if (i > 0 && i % 25 == 0) sb.Append("\\\r\n  "); // continue on the next line (indented, as .reg continuations are)
            sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private void RegImport_Click(object sender, RoutedEventArgs e)
    {
        TableState? regSt = EnsureTableCached("Registry");
        if (regSt == null) { MstMessage("This MSI has no Registry table.", "Import Registry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // With nothing selected, an empty RegNode is passed so RegComponentFor can still pick a
        // component.
        string? comp = RegComponentFor(SelectedReg() ?? new RegNode());
        if (comp == null)
        {
            MstMessage("No component is available to attach imported entries to.",
                "Import Registry", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dlg = new OpenFileDialog { Title = "Import Registry", Filter = "Registration files (*.reg)|*.reg|All files (*.*)|*.*", CheckFileExists = true };
        if (dlg.ShowDialog() != true) return;

        string[] raw;
        try
        {
            // The last argument turns on byte order mark detection, so UTF-16 files exported by
            // regedit are read correctly; files without a mark are read as Encoding.Default.
            using (var reader = new StreamReader(dlg.FileName, Encoding.Default, true))
                raw = reader.ReadToEnd().Replace("\r\n", "\n").Split('\n');
        }
        catch (Exception ex) { MstMessage("Could not read the file: " + ex.Message, "Import Registry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Join the lines that continue with a trailing backslash, then walk them in order, tracking the current key and appending one row per value under it.
        var lines = new List<string>();
        var pending = new StringBuilder();
        foreach (string r in raw)
        {
            string s = r.TrimEnd();
            // The backslash and any spaces before it are dropped, and the next line is appended as
            // is; its indentation is harmless for hex data because HexNormalize drops it.
            if (s.EndsWith("\\")) { pending.Append(s[..^1].TrimEnd()); continue; }
            pending.Append(s);
            lines.Add(pending.ToString());
            pending.Clear();
        }
        // A continuation still open at the end of the file is kept as a last line.
        if (pending.Length > 0) lines.Add(pending.ToString());

        // root int.MinValue means there is no usable current key, so value lines before any header
        // or under an unknown hive are skipped.
        int root = int.MinValue;
        string key = "";
        int added = 0;
        int skippedUnsupported = 0;
        bool keyHadValue = false; // a key with no values still gets a marker row, so an empty key survives the round trip
        bool keyHasMarker = false;

        // Called before each new section header and once at the end, so every key that got no
        // value row and no marker gets one "+" row.
        void FlushEmptyKey()
        {
            if (root != int.MinValue && key.Length > 0 && !keyHadValue && !keyHasMarker)
            {
                DataRow m = regSt.Data.NewRow();
                m["Registry"] = UniqueKey(regSt.Data, "Registry", SanitizeKey("reg_" + key));
                if (regSt.Data.Columns.Contains("Root")) m["Root"] = root.ToString();
                if (regSt.Data.Columns.Contains("Key")) m["Key"] = key;
                if (regSt.Data.Columns.Contains("Name")) m["Name"] = "+";
                if (regSt.Data.Columns.Contains("Component_")) m["Component_"] = comp;
                regSt.Data.Rows.Add(m);
                added++;
            }
        }

        foreach (string line in lines)
        {
            string t = line.Trim();
            // Blank lines, ; comments and both header forms (version 5 and REGEDIT4) are skipped.
            if (t.Length == 0 || t.StartsWith(";") || t.StartsWith("Windows Registry Editor", StringComparison.OrdinalIgnoreCase) || t.Equals("REGEDIT4", StringComparison.OrdinalIgnoreCase)) continue;

            if (t.StartsWith("[") && t.EndsWith("]"))
            {
                FlushEmptyKey();
                string path = t[1..^1].Trim();
                // A leading "-" inside the brackets, as in [-HKEY_CURRENT_USER\X], marks a key to
                // delete.
                bool deleted = path.StartsWith("-");
                if (deleted) path = path[1..].Trim();
                // Splits at the first backslash: "HKEY_CURRENT_USER\Software\X" gives hive
                // HKEY_CURRENT_USER and key "Software\X". A bare hive gives an empty key, and its
                // values are then skipped.
                int bs = path.IndexOf('\\');
                string hive = bs >= 0 ? path[..bs] : path;
                string rest = bs >= 0 ? path[(bs + 1)..] : "";
                root = RegRootFromHive(hive);
                key = rest.Trim('\\');
                keyHadValue = false;
                keyHasMarker = false;
                // An unknown hive is counted once for its header, and its value lines are skipped
                // silently because root stays int.MinValue.
                if (root == int.MinValue) { skippedUnsupported++; continue; }
                // A deleted key ([-Hive\Path]) becomes a "-" row at its own path.
                if (deleted && key.Length > 0)
                {
                    DataRow m = regSt.Data.NewRow();
                    m["Registry"] = UniqueKey(regSt.Data, "Registry", SanitizeKey("reg_" + key));
                    if (regSt.Data.Columns.Contains("Root")) m["Root"] = root.ToString();
                    if (regSt.Data.Columns.Contains("Key")) m["Key"] = key;
                    if (regSt.Data.Columns.Contains("Name")) m["Name"] = "-";
                    if (regSt.Data.Columns.Contains("Component_")) m["Component_"] = comp;
                    regSt.Data.Rows.Add(m);
                    added++;
                    keyHasMarker = true;
                }
                continue;
            }
            if (root == int.MinValue || key.Length == 0) continue;
            int eq = FindRegNameValueSplit(t);
            if (eq < 0) continue;
            // @ is the default value, and a quoted name is unescaped; any other name only loses
            // stray quotes.
            string namePart = t[..eq].Trim();
            string valuePart = t[(eq + 1)..].Trim();
            string name;
            if (namePart == "@") name = "";
            else if (namePart.Length >= 2 && namePart.StartsWith("\"") && namePart.EndsWith("\""))
                name = RegUnescape(namePart[1..^1]);
            else name = namePart.Trim('"');

            // Value deletions are not counted as unsupported, so a file holding only them reports
            // "Nothing was imported." without the hive hint.
            if (valuePart == "-") continue; // value deletions are skipped
            var (type, data, ok) = ParseRegData(valuePart);
            if (!ok) { skippedUnsupported++; continue; }
            DataRow row = regSt.Data.NewRow();
            // A default value has no name, so its primary key is built from the key path instead.
            row["Registry"] = UniqueKey(regSt.Data, "Registry", SanitizeKey("reg_" + (name.Length > 0 ? name : key)));
            if (regSt.Data.Columns.Contains("Root")) row["Root"] = root.ToString();
            if (regSt.Data.Columns.Contains("Key")) row["Key"] = key;
            if (regSt.Data.Columns.Contains("Name")) row["Name"] = name;
            if (regSt.Data.Columns.Contains("Value")) row["Value"] = EncodeRegValue(type, data);
            if (regSt.Data.Columns.Contains("Component_")) row["Component_"] = comp;
            regSt.Data.Rows.Add(row);
            added++;
            // Once a key has a value, FlushEmptyKey adds no "+" marker for it.
            keyHadValue = true;
        }
        FlushEmptyKey();

        if (added == 0)
        {
            MstMessage(skippedUnsupported > 0
                ? "Nothing was imported. The file may use unsupported hives."
                : "Nothing was imported.",
                "Import Registry", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The imported rows are not in the current tree, so the roots are dropped before
        // ShowRegistryForm runs.
        _regRoots = null;
        _regTreeBuiltFor = "\0"; // forces the tree to be rebuilt
        ShowRegistryForm(regSt);
        UpdateEditCount();
        TxtStatus.Text = skippedUnsupported > 0
            ? $"Imported {added} registry entries, skipped {skippedUnsupported} unsupported."
            : $"Imported {added} registry entries.";
    }

    /// <summary>
    /// Quote-aware: a value name may itself be quoted with an = inside.
    /// </summary>
    private static int FindRegNameValueSplit(string line)
    {
        // For @ or an unquoted name, the first = splits the line.
        if (line.StartsWith("@")) return line.IndexOf('=');
        if (!line.StartsWith("\"")) return line.IndexOf('=');
        bool esc = false;
        // Skips escaped characters to find the closing quote, then takes the first = after it;
        // "a=b"="x" splits at index 5. An unclosed quote returns -1, and the line is skipped.
        for (int i = 1; i < line.Length; i++)
        {
            char c = line[i];
            if (esc) { esc = false; continue; }
            if (c == '\\') { esc = true; continue; }
            if (c == '"') return line.IndexOf('=', i);
        }
        return -1;
    }

    /// <summary>
    /// The data part of one .reg value line, back to a type and data the table holds;
    /// Ok is false for a form that is not understood.
    /// </summary>
    private (string Type, string Data, bool Ok) ParseRegData(string v)
    {
        v = v.Trim();
        if (v.StartsWith("\""))
        {
            // The string ends at the last quote, so trailing text after it is dropped; a lone
            // quote gives an empty REG_SZ.
            int end = v.LastIndexOf('"');
            string body = end > 0 ? v[1..end] : "";
            return ("REG_SZ", RegUnescape(body), true);
        }
        if (v.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
        {
            uint u;
            // Bad hex still succeeds, with data "0". Good values are stored in decimal, so
            // dword:0000000a becomes "10".
            if (!uint.TryParse(v[6..].Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out u))
                return ("REG_DWORD", "0", true);
            return ("REG_DWORD", u.ToString(), true);
        }
        if (v.StartsWith("hex(2):", StringComparison.OrdinalIgnoreCase))
            return ("REG_EXPAND_SZ", BytesToUtf16(HexStringToBytes(v[7..])), true);
        if (v.StartsWith("hex(7):", StringComparison.OrdinalIgnoreCase))
            return ("REG_MULTI_SZ", string.Join("\n", Utf16MultiToList(HexStringToBytes(v[7..]))), true);
        if (v.StartsWith("hex(", StringComparison.OrdinalIgnoreCase))
        {
            // Any other hex(n) type is kept as binary data.
            int colon = v.IndexOf(':');
            // A hex( form without a colon cannot be read and counts as unsupported.
            if (colon <= 0) return ("", "", false);
            return ("REG_BINARY", HexNormalize(v[(colon + 1)..]), true);
        }
        if (v.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
            return ("REG_BINARY", HexNormalize(v[4..]), true);
        return ("", "", false);
    }

    /// <summary>
    /// UTF-16 bytes decoded up to the first NUL.
    /// </summary>
    private static string BytesToUtf16(byte[] b)
    {
        string s = Encoding.Unicode.GetString(b);
        int nul = s.IndexOf('\0');
        return nul < 0 ? s : s[..nul];
    }

    /// <summary>
    /// The NUL-separated UTF-16 strings of a REG_MULTI_SZ, without the empty ones.
    /// </summary>
    private static List<string> Utf16MultiToList(byte[] b)
    {
        var list = new List<string>();
        foreach (string line in Encoding.Unicode.GetString(b).Split('\0'))
            if (line.Length > 0) list.Add(line);
        return list;
    }

    /// <summary>
    /// Splits a Registry table Value into its registry type and data by its prefix marks.
    /// </summary>
    private static (string Type, string Data) DecodeRegValue(string v)
    {
        // The order matters: "#x", "#%" and "##" must be tested before the plain "#". "#x0a1b" is
        // binary "0a1b", "##abc" is the string "#abc" and "#10" is DWORD "10".
        if (v.StartsWith("#x", StringComparison.Ordinal)) return ("REG_BINARY", v[2..]);
        if (v.StartsWith("#%", StringComparison.Ordinal)) return ("REG_EXPAND_SZ", v[2..]);
        if (v.StartsWith("##", StringComparison.Ordinal)) return ("REG_SZ", "#" + v[2..]);
        if (v.StartsWith("#", StringComparison.Ordinal)) return ("REG_DWORD", v[1..]);
        // Any "[~]" makes a multi-string, each mark becoming a line break: "a[~]b" gives lines "a"
        // and "b".
        if (v.Contains("[~]")) return ("REG_MULTI_SZ", v.Replace("[~]", "\n"));
        return ("REG_SZ", v);
    }

    /// <summary>
    /// Turns a registry type and data back into a Registry table Value with its prefix marks.
    /// </summary>
    private static string EncodeRegValue(string type, string data)
    {
        switch (type)
        {
            case "REG_BINARY":
                // Spaces and line breaks are removed so the binary value is one run of hex digits.
                return "#x" + data.Replace(" ", "").Replace("\n", "").Replace("\r", "");
            case "REG_EXPAND_SZ":
                return "#%" + data;
            case "REG_DWORD":
                return "#" + data.Trim();
            case "REG_MULTI_SZ":
            {
                string ms = data.Replace("\r\n", "\n").Replace("\n", "[~]");
                // A single string still needs "[~]" marks, or it would be read back as REG_SZ. They
                // go on both sides: "[~]a[~]" replaces the value, while "a[~]" would be prepended
                // to an existing one.
                return ms.Contains("[~]") ? ms : "[~]" + ms + "[~]";
            }
            default: // REG_SZ and anything else
                // A leading # is doubled so the string is not later read as a DWORD;
                // DecodeRegValue turns "##" back into "#".
                return data.StartsWith("#", StringComparison.Ordinal) ? "#" + data : data;
        }
    }
}
