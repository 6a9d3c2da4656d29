/*
 * Builds the pieces of an MSI package and reports the result. A modal WPF dialog shows the
 * outcome, GUID helpers supply component and upgrade codes, and shortcut files are read through
 * two COM routes. Start Menu folders become Directory rows, makecab packs the payload into a
 * cabinet, and typed writers fill the MSI tables. Every table writer goes through DtfInsert, which
 * binds one positional parameter per column. EnsureProgramMenuSubDir shares
 * _programMenuDirIdByPath and _programMenuDirCounter across calls, so a folder used by several
 * shortcuts gets a single Directory row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using WixToolset.Dtf.WindowsInstaller;

namespace SwiftPack.Views;

public partial class ValidateSourcePage : Page
{
    // ── Result dialog (light themed, matching MSIX result style) ──────────
    void ShowMsiResultDialog(string msiPath, string logPath, List<string> skipped, string? error)
    {
        // Success needs both a null error and the MSI on disk. When error is null but the file is
        // missing, the error branch shows "Unknown error.".
        bool success = error == null && File.Exists(msiPath);
        string title = "Source Validation - " + (success ? "MSI Created" : "MSI Error");
        var win = SvBuildDialog(title);

        // The content grid has a label column (0) and a value column (1). The rows below are
        // numbered in order, so adding a row means bumping row++ to keep the order.
        var (root, cp, boxBg, boxBdr, lblFg, valFg, btnStyle) =
            SvBuildDialogShell(win, title, "📦");

        int row = 0;

        if (success)
        {
            SvAddRow(cp, row++, "MSI", msiPath, lblFg, boxBg, boxBdr, valFg, isOk: true);
            SvAddSpacer(cp, row++);

            // Skipped block (scrollable)
            if (skipped.Count == 0)
            {
                SvAddRow(cp, row++, "Files", "All included files were packaged.", lblFg, boxBg, boxBdr, valFg);
            }
            else
            {
                // Entries are separated by a blank line and shown in a monospaced box capped at
                // 220 pixels high, so a long list scrolls instead of growing the dialog.
                string skippedText = string.Join("\n\n", skipped);
                SvAddRow(cp, row++, $"Skipped ({skipped.Count})", skippedText,
                    lblFg, boxBg, boxBdr, valFg, isOk: true, mono: true, maxHeight: 220, wrap: true);
            }
            SvAddSpacer(cp, row++);
        }
        else
        {
            SvAddRow(cp, row++, "Error", error ?? "Unknown error.",
                lblFg, boxBg, boxBdr, valFg);
            SvAddSpacer(cp, row++);
        }

        SvAddRow(cp, row++, "Log", string.IsNullOrEmpty(logPath) ? "-" : logPath,
            lblFg, boxBg, boxBdr, valFg);

        SvAddSpacer(cp, row++, 4);
        // The icon and the button panel share the same row index, with the icon in the label
        // column and the buttons in the value column.
        cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var icon = SvDecisionIcon();
        Grid.SetRow(icon, row); Grid.SetColumn(icon, 0);
        cp.Children.Add(icon);
        cp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Open Path is offered only on success and Open Log only when the log file exists; Close
        // is always last.
        var buttons = new List<(string, Action)>();
        if (success)
            buttons.Add(("📂 Open Path", () => { try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{msiPath}\"") { UseShellExecute = true }); } catch (Exception) { } }));
        if (File.Exists(logPath))
            buttons.Add(("📄 Open Log", () => { try { Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true }); } catch (Exception) { } }));
        buttons.Add(("✕ Close", () => win.Close()));

        var btnPanel = SvMakeButtons(btnStyle, buttons.ToArray());
        Grid.SetRow(btnPanel, row); Grid.SetColumn(btnPanel, 1);
        cp.Children.Add(btnPanel);

        // Modal: this call returns only after the window closes.
        win.ShowDialog();
    }

    // ── GUID helpers ──────────────────────────────────────────────────────
    static string NewGuidBraced() => "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";

    // Deterministic UpgradeCode from identity so repeated builds enable Upgrade behavior.
    static string StableUpgradeGuid(string name, string vendor)
    {
        // Hash session name + vendor into a v5-like GUID using MD5.
        string seed = "SwiftPackStudio|UpgradeCode|" + (vendor ?? "").Trim().ToLowerInvariant() + "|" + (name ?? "").Trim().ToLowerInvariant();
        // Example: vendor " MyVendor " and name "Tool" give the seed
        // "SwiftPackStudio|UpgradeCode|myvendor|tool". Trimming and lower-casing make spacing and
        // case variants map to the same code. MD5 yields 16 bytes, exactly what Guid(byte[])
        // needs.
        using var md5 = System.Security.Cryptography.MD5.Create();
        byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed));
        // Set version and variant bits.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50); // version 5
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80); // variant RFC 4122
        // The same name and vendor always produce the same bytes, so a rebuild keeps its
        // UpgradeCode.
        Guid g = new Guid(hash);
        return "{" + g.ToString().ToUpperInvariant() + "}";
    }

    // ── .lnk resolution via WScript.Shell ──
    static (string target, string args, string workDir, string icon) ResolveLnk(string lnkPath)
    {
        // A missing or empty path returns four empty strings instead of throwing.
        if (string.IsNullOrEmpty(lnkPath) || !File.Exists(lnkPath))
            return ("", "", "", "");

        object? shell = null;
        try {
            // Late-bound COM through the ProgID; the type is null when the ProgID is not
            // registered.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return ("", "", "", "");
            shell = Activator.CreateInstance(t);
            dynamic sh = shell!;
            dynamic sc = sh.CreateShortcut(lnkPath);
            // COM properties can come back null, and ?? "" keeps every tuple member non-null.
            string target  = (string)(sc.TargetPath      ?? "");
            string args    = (string)(sc.Arguments       ?? "");
            string workDir = (string)(sc.WorkingDirectory ?? "");
            string icon = "";
            try
            {
                icon = (string)(sc.IconLocation ?? "");
            }
            catch
            {
                // Some environments can't automate this property reliably.
            }

            // Read on every call, even when IconLocation succeeded, so it is ready for the check
            // below.
            string fallbackIcon = ReadLnkIconViaShellLink(lnkPath);
            // Fallback: use the icon location read through IShellLinkW.
            if ((string.IsNullOrWhiteSpace(icon) || icon.StartsWith(",") || icon.Trim() == ",0")
                && !string.IsNullOrWhiteSpace(fallbackIcon))
            {
                // Values such as "," or ",0" carry an index but no path, so they are treated as
                // empty. Example: ",0" with fallback "X:\app\a.exe,0" becomes the fallback.
                icon = fallbackIcon;
            }

            return (target, args, workDir, icon);
        }
        catch { return ("", "", "", ""); }
        finally { if (shell != null) { try { Marshal.ReleaseComObject(shell); } catch { } } }
    }

    static string ReadLnkIconViaShellLink(string lnkPath)
    {
        // The same COM object is used through IShellLinkW and IPersistFile. Load must run before
        // GetIconLocation, or no icon data is available.
        IShellLinkW? link = null;
        try
        {
            link = (IShellLinkW)new ShellLink();
            var pf = (IPersistFile)link;
            pf.Load(lnkPath, 0);

            // The buffer capacity is passed as the maximum length, which bounds the path at 1024
            // characters.
            var sb = new System.Text.StringBuilder(1024);
            int idx;
            link.GetIconLocation(sb, sb.Capacity, out idx);
            string p = sb.ToString();
            if (string.IsNullOrWhiteSpace(p)) return "";
            // Returns "path,index", the same shape as IconLocation, so ResolveLnk can substitute
            // it directly.
            return $"{p},{idx}";
        }
        catch
        {
            // Any COM failure yields "", which ResolveLnk treats as having no fallback.
            return "";
        }
        finally
        {
            if (link != null) { try { Marshal.ReleaseComObject(link); } catch { } }
        }
    }

    // ── Optional MSI Directory tree for shortcut parents (static paths only — never put env-var values in DefaultDir) ──
    string EnsureProgramMenuSubDir(Database db, string lnkFolderAbs)
    {
        if (string.IsNullOrEmpty(lnkFolderAbs)) return "ProgramMenuFolder";
        // Any path containing "\Desktop" maps to DesktopFolder. This is checked before the Start
        // Menu test, so it wins even inside a Start Menu path.
        if (lnkFolderAbs.IndexOf("\\Desktop", StringComparison.OrdinalIgnoreCase) >= 0)
            return "DesktopFolder";

        int idx = lnkFolderAbs.IndexOf("\\Start Menu\\Programs", StringComparison.OrdinalIgnoreCase);
        // 20 is the length of "\Start Menu\Programs". Example: "X:\Start Menu\Programs\Tools\Sub\"
        // gives "Tools\Sub". A path without that marker falls back to the root.
        string relative = idx >= 0 ? lnkFolderAbs.Substring(idx + 20).Trim('\\') : "";
        if (string.IsNullOrEmpty(relative)) return "ProgramMenuFolder";

        string parent = "ProgramMenuFolder";
        string accum = "";
        // Each segment gets a Directory row whose parent is the previous segment. For "Tools\Sub",
        // "Tools" becomes pm0 under ProgramMenuFolder and "Tools\Sub" becomes pm1 under pm0, and
        // pm1 is returned. Cached prefixes are reused by later shortcuts.
        foreach (string seg in relative.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            accum = accum.Length == 0 ? seg : accum + "\\" + seg;
            if (!_programMenuDirIdByPath.TryGetValue(accum, out string? dirId))
            {
                dirId = "pm" + (_programMenuDirCounter++);
                // DefaultDir gets only this segment's name, filtered through MsiSafeDefaultDir;
                // the hierarchy comes from the parent chain.
                InsertDirectory(db, dirId, parent, MsiSafeDefaultDir(seg));
                _programMenuDirIdByPath[accum] = dirId;
            }
            parent = dirId;
        }
        return parent;
    }

    // ── CAB creation via makecab.exe ──────────────────────────────
    bool BuildCab(string payloadDir, List<MsiFileRow> rows, string cabPath, string logPath)
    {
        // Appends timestamped lines as UTF-8 without a BOM and swallows I/O errors, so logging
        // never aborts the cabinet build.
        void Log(string m)
        {
            try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}]   cab: {m}{Environment.NewLine}", new System.Text.UTF8Encoding(false)); } catch { }
        }

        try {
            string ddf = Path.Combine(payloadDir, "payload.ddf");
            var sb = new System.Text.StringBuilder();
            // .OPTION EXPLICIT makes makecab reject unknown variable names. The zero size limits
            // let the whole payload land in one cabinet.
            sb.AppendLine(".OPTION EXPLICIT");
            sb.AppendLine($".Set CabinetNameTemplate=\"{Path.GetFileName(cabPath)}\"");
            sb.AppendLine($".Set DiskDirectory1=\"{payloadDir}\"");
            sb.AppendLine(".Set Cabinet=on");
            sb.AppendLine(".Set Compress=on");
            sb.AppendLine(".Set CompressionType=MSZIP");
            sb.AppendLine(".Set MaxDiskSize=0");
            sb.AppendLine(".Set MaxCabinetSize=0");
            sb.AppendLine(".Set FolderSizeThreshold=0");
            sb.AppendLine(".Set UniqueFiles=off");
            sb.AppendLine(".Set InfFileName=payload.inf");
            sb.AppendLine(".Set RptFileName=payload.rpt");
            foreach (var r in rows)
                sb.AppendLine($"\"{r.SourceAbs}\" {r.Key}");
            File.WriteAllText(ddf, sb.ToString(), new System.Text.UTF8Encoding(false));
            Log($"makecab start ({rows.Count} files)");

            // The timeout is 600000 ms, which is ten minutes. The process result is only logged.
            bool ok = RunProcess("makecab.exe", "/f \"" + ddf + "\"", payloadDir, 600000);
            bool exists = File.Exists(cabPath);
            Log($"makecab done ok={ok} cabExists={exists}");
            // Success is judged by whether the cabinet exists, not by makecab's exit status.
            return exists;
        }
        catch (Exception ex)
        {
            Log("EXCEPTION " + ex.Message);
            return false;
        }
    }

    // ── Generic DTF INSERT wrapper using a record of column values ──
    static void DtfInsert(Database db, string table, params (string col, object? val)[] cols)
    {
        // Column names are back-quoted and every value is a ? marker bound by position. Record
        // fields are 1-based, hence i + 1 below.
        string colList = string.Join(", ", cols.Select(c => "`" + c.col + "`"));
        string qList   = string.Join(", ", cols.Select(_ => "?"));
        string sql = $"INSERT INTO `{table}` ({colList}) VALUES ({qList})";
        using var view = db.OpenView(sql);
        using var rec = new Record(cols.Length);
        for (int i = 0; i < cols.Length; i++)
        {
            object? v = cols[i].val;
            // A new Record's fields start null, so skipping a null writes NULL. Only int goes in
            // as an integer; any other type is stored via ToString.
            if (v == null) { /* leave null */ }
            else if (v is int iv) rec.SetInteger(i + 1, iv);
            else rec.SetString(i + 1, v.ToString());
        }
        // Inserting a row whose primary key already exists makes Execute throw.
        view.Execute(rec);
    }

    // ── Table row writers ──
    static void InsertProperty(Database db, string name, string value)
        => DtfInsert(db, "Property", new[] { ("Property", (object?)name), ("Value", value) });

    static void InsertDirectory(Database db, string dir, string parent, string defaultDir)
        => DtfInsert(db, "Directory", new[] { ("Directory", (object?)dir),
            ("Directory_Parent", parent), ("DefaultDir", defaultDir) });

    /// <summary>
    /// Display 1 and Level 1 make the feature visible and installed by default.
    /// </summary>
    static void InsertFeature(Database db, string feature, string title)
        => DtfInsert(db, "Feature", new[] { ("Feature", (object?)feature),
            ("Feature_Parent", null), ("Title", title), ("Description", null),
            ("Display", 1), ("Level", 1), ("Directory_", null), ("Attributes", 0) });

    /// <summary>
    /// Attribute 256 marks a 64-bit component. A null KeyPath makes the component's directory its
    /// key path.
    /// </summary>
    static void InsertComponent(Database db, string comp, string guid, string dir, string? keyPathFileKey)
        => DtfInsert(db, "Component", new[] { ("Component", (object?)comp),
            ("ComponentId", guid), ("Directory_", dir), ("Attributes", 256),
            ("Condition", null), ("KeyPath", string.IsNullOrEmpty(keyPathFileKey) ? null : keyPathFileKey) });

    static void InsertFeatureComponent(Database db, string feature, string comp)
        => DtfInsert(db, "FeatureComponents", new[] { ("Feature_", (object?)feature), ("Component_", comp) });

    /// <summary>
    /// Attribute 512 marks the file vital. Sequence must not exceed the LastSequence of the Media
    /// row whose cabinet holds the file.
    /// </summary>
    static void InsertFile(Database db, string fileKey, string comp, string fileName, int size, int seq)
        => DtfInsert(db, "File", new[] { ("File", (object?)fileKey), ("Component_", comp), ("FileName", fileName),
            ("FileSize", size), ("Version", null), ("Language", null), ("Attributes", 512), ("Sequence", seq) });

    /// <summary>
    /// LastSequence is the highest File sequence this disk covers, and Cabinet names the cabinet
    /// that holds those files.
    /// </summary>
    static void InsertMedia(Database db, int disk, int lastSeq, string cabinet)
        => DtfInsert(db, "Media", new[] { ("DiskId", (object?)disk), ("LastSequence", lastSeq),
            ("DiskPrompt", null), ("Cabinet", cabinet), ("VolumeLabel", null), ("Source", null) });

    // Upgrade table insert for "Next version uninstalls old" behavior.
    static void InsertUpgrade(Database db, string upgradeCode, string? versionMin, string? versionMax, int attributes, string actionProperty)
        => DtfInsert(db, "Upgrade", new[] { ("UpgradeCode", (object?)upgradeCode), ("VersionMin", string.IsNullOrEmpty(versionMin)?null:(object)versionMin),
            ("VersionMax", string.IsNullOrEmpty(versionMax)?null:(object)versionMax), ("Language", null),
            ("Attributes", attributes), ("Remove", null), ("ActionProperty", actionProperty) });

    /// <summary>
    /// Root uses the MSI codes: 0 HKCR, 1 HKCU, 2 HKLM, 3 HKU, and -1 follows the per-user or
    /// per-machine install.
    /// </summary>
    static void InsertRegistry(Database db, string key, int root, string subKey, string name, string value, string comp)
        => DtfInsert(db, "Registry", new[] { ("Registry", (object?)key), ("Root", root), ("Key", subKey),
            ("Name", name), ("Value", value), ("Component_", comp) });

    /// <summary>
    /// Blank optional values are written as NULL. IconIndex is written only when an icon id is
    /// given, so an index never appears without an icon.
    /// </summary>
    static void InsertShortcut(Database db, string key, string dir, string name, string comp,
            string target, string? arguments = null, string? wkDir = null, string? iconId = null, int iconIndex = 0)
        => DtfInsert(db, "Shortcut", new[] {
            ("Shortcut",    (object?)key),
            ("Directory_",  dir),
            ("Name",        name),
            ("Component_",  comp),
            ("Target",      target),
            ("Arguments",   (object?)(string.IsNullOrWhiteSpace(arguments) ? null : arguments)),
            ("Description", null),
            ("Hotkey",      null),
            ("Icon_",       (object?)(string.IsNullOrWhiteSpace(iconId) ? null : iconId)),
            ("IconIndex",   (object?)(string.IsNullOrWhiteSpace(iconId) ? null : iconIndex)),
            ("ShowCmd",     null),
            ("WkDir",       (object?)(string.IsNullOrWhiteSpace(wkDir) ? null : wkDir))
        });

    /// <summary>
    /// ServiceType 0x10 means the service runs in its own process and ErrorControl 1 is normal
    /// error handling. A null StartName runs it as LocalSystem.
    /// </summary>
    static void InsertServiceInstall(Database db, string key, string name, string display, int startType, string comp)
        => DtfInsert(db, "ServiceInstall", new[] { ("ServiceInstall", (object?)key), ("Name", name),
            ("DisplayName", display), ("ServiceType", 0x10), ("StartType", startType), ("ErrorControl", 1),
            ("LoadOrderGroup", null), ("Dependencies", null), ("StartName", null), ("Password", null),
            ("Arguments", null), ("Component_", comp), ("Description", null) });

    /// <summary>
    /// Event 0xA0 combines stop on uninstall (0x20) with delete on uninstall (0x80), and Wait 1
    /// waits for the stop to finish.
    /// </summary>
    static void InsertServiceControl(Database db, string key, string name, string comp)
        => DtfInsert(db, "ServiceControl", new[] { ("ServiceControl", (object?)key), ("Name", name),
            ("Event", 0xA0), ("Arguments", null), ("Wait", 1), ("Component_", comp) });

    // Sequence tables have columns: Action, Condition, Sequence.
    static void InsertSequence(Database db, string table, string action, string? condition, int seq)
        => DtfInsert(db, table, new[] { ("Action", (object?)action), ("Condition", condition), ("Sequence", seq) });

    /// <summary>
    /// StyleBits flags are 1 bold, 2 italic, 4 underline and 8 strike-through.
    /// </summary>
    static void InsertTextStyle(Database db, string name, string face, int size, int styleBits)
        => DtfInsert(db, "TextStyle", new[] { ("TextStyle", (object?)name), ("FaceName", face), ("Size", size),
            ("Color", null), ("StyleBits", styleBits) });

    /// <summary>
    /// Every dialog is centred at 50/50 with a fixed size of 370 by 270 dialog units; only the
    /// attributes, title and focus controls vary.
    /// </summary>
    static void InsertDialog(Database db, string dlg, int attrs, string title,
        string first, string def, string cancel)
        => DtfInsert(db, "Dialog", new[] { ("Dialog", (object?)dlg), ("HCentering", 50), ("VCentering", 50),
            ("Width", 370), ("Height", 270), ("Attributes", attrs), ("Title", title),
            ("Control_First", first), ("Control_Default", def), ("Control_Cancel", cancel) });

    /// <summary>
    /// Property and Control_Next stay NULL, so controls bind no property and form no tab sequence.
    /// </summary>
    static void InsertControl(Database db, string dlg, string ctl, string type,
        int x, int y, int w, int h, int attrs, string? text)
        => DtfInsert(db, "Control", new[] { ("Dialog_", (object?)dlg), ("Control", ctl), ("Type", type),
            ("X", x), ("Y", y), ("Width", w), ("Height", h), ("Attributes", attrs),
            ("Property", null), ("Text", text), ("Control_Next", null), ("Help", null) });

    /// <summary>
    /// Condition "1" is always true, so the event fires on every click; Ordering 1 places it first.
    /// </summary>
    static void InsertControlEvent(Database db, string dlg, string ctl, string evt, string arg)
        => DtfInsert(db, "ControlEvent", new[] { ("Dialog_", (object?)dlg), ("Control_", ctl),
            ("Event", evt), ("Argument", arg), ("Condition", "1"), ("Ordering", 1) });
}
