/*
 * Adds, deletes and edits driver-install and firewall-rule custom actions in the package's tables.
 * Driver and firewall entries are stored as CustomAction rows whose Action starts with an add or
 * delete prefix plus a shared key, with the command line in Target. New entries are scheduled in
 * InstallExecuteSequence through PlaceTaskAction. The firewall side writes netsh command lines
 * from FwData and parses them back when the tree is rebuilt, so Target is the only stored form of
 * a rule. Each add or delete calls UpdateEditCount and then redraws its form. ShowDriversForm and
 * ShowFirewallForm keep the table they last drew in _drvCaSt and _fwCaSt, and the click handlers
 * reuse it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views;

public partial class EditMSIPage
{
    // ============================================================
    //  DRIVERS
    // ============================================================

    /// <summary>Empties the driver editor pane.</summary>
    private void ClearDrvEditor()
    {
        // The host may be absent, in which case clearing does nothing.
        if (DrvEditorHost is not null)
            DrvEditorHost.Content = null;
    }

    /// <summary>
    /// New is enabled only when nothing or the root is selected; Delete only for Managed and Difx
    /// items, so Foreign actions and the root cannot be deleted from here.
    /// </summary>
    private void DrvMenu_Opened(object sender, RoutedEventArgs e)
    {
        var item = DrvTree?.SelectedItem as DrvItem;
        MiDrvNew.IsEnabled = item is null || item.Kind == DrvKind.Root;
        MiDrvDelete.IsEnabled = item?.Kind is DrvKind.Managed or DrvKind.Difx;
    }

    // ============================================================
    //  DRIVERS UI WIRING
    // ============================================================

    private void DrvNew_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the table from the last drawn form, falling back to finding or creating
        // CustomAction; with no table nothing is added.
        var caSt = _drvCaSt ?? EnsureTableOrCreate("CustomAction");
        if (caSt is null) return;

        // A cancelled or blank pick returns before any row is touched.
        var picked = PickFileFromPackage("Select a file", "");
        if (string.IsNullOrWhiteSpace(picked)) return;

        // Runs before the new row is added, because that row names SystemFolder as its Source.
        EnsureSystemFolderDirectories();

        // The key comes from the file's name, without [#...] brackets or folders.
        var name = picked.Trim();
        // A file reference such as "[#net_inf]" loses its "[#" and "]" to give "net_inf"; a path
        // such as "drivers\net.inf" is then cut to "net.inf" at the last slash or backslash.
        if (name.StartsWith("[#", StringComparison.Ordinal) && name.EndsWith("]", StringComparison.Ordinal))
            name = name.Substring(2, name.Length - 3);
        var slash = name.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0) name = name.Substring(slash + 1);

        // Inf keeps the picked text as typed, brackets included; only the key is derived from the
        // stripped name.
        var d = new DrvData { Inf = picked.Trim() };
        // Builds prefix plus the sanitized base name (or "driver" if the name is empty), makes it
        // unique against the Action column, then strips the prefix again so d.Key holds the bare
        // key shared by the add and delete actions.
        d.Key = UniqueKey(caSt.Data, "Action", DrvAddPrefix + SanitizeKey(Path.GetFileNameWithoutExtension(name) is { Length: > 0 } n ? n : "driver")).Substring(DrvAddPrefix.Length);

        // Type, Source and Target are set only when the column exists, so a table with fewer
        // columns still accepts the row.
        var row = caSt.Data.NewRow();
        row["Action"] = DrvAddPrefix + d.Key;
        if (caSt.Data.Columns.Contains("Type")) row["Type"] = DrvCaType.ToString(); // exe from a directory, deferred, no impersonation
        if (caSt.Data.Columns.Contains("Source")) row["Source"] = "SystemFolder";
        // The command line is built from d, so it holds the INF path exactly as picked.
        if (caSt.Data.Columns.Contains("Target")) row["Target"] = BuildDrvAdd(d);
        caSt.Data.Rows.Add(row);

        // Scheduled against InstallFiles, on first install only.
        PlaceTaskAction(DrvAddPrefix + d.Key, "InstallFiles", "NOT Installed");

        // The form is redrawn from the table, so the new entry appears in the tree.
        UpdateEditCount();
        ShowDriversForm(caSt);
    }

    /// <summary>
    /// Deletes the selected driver entry after confirmation; the prompt and the rows removed depend
    /// on the item's kind.
    /// </summary>
    private void DrvDelete_Click(object sender, RoutedEventArgs e)
    {
        var item = DrvTree?.SelectedItem as DrvItem;
        // Root and group nodes have no AddRow, so they give nothing to delete.
        if (item?.AddRow is null) return;

        // If no CustomAction table is found, the rows are still removed but the form is not
        // redrawn.
        var caSt = _drvCaSt ?? EnsureTableCached("CustomAction");

        if (item.Kind == DrvKind.Difx)
        {
            // A DIFxApp row: removing the row itself is the whole job.
            if (MstMessage($"Remove the DIFxApp driver package on component “{item.Key}”?",
                    "Delete Driver Package", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // The state check leaves a row that is already marked deleted alone.
            if (item.AddRow.RowState != DataRowState.Deleted) item.AddRow.Delete();
        }
        else
        {
            // Managed drivers own up to two actions, the add and the optional delete, and each may
            // have a sequence row.
            if (MstMessage($"Delete “{item.Name}” and its custom action(s)?", "Delete Driver",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // Sequencing rows first.
            foreach (var ca in new[] { DrvAddPrefix + item.Key, DrvDelPrefix + item.Key })
            {
                // A missing sequence table skips that action's sequence row but still lets the
                // custom action rows below be deleted.
                var seq = EnsureTableCached("InstallExecuteSequence");
                if (seq is null) continue;
                var sr = FindCaSeqRow(seq, ca);
                if (sr is not null && sr.RowState != DataRowState.Deleted) sr.Delete();
            }
            // DelRow is null when the driver has no removal action, and is skipped.
            foreach (var row in new[] { item.AddRow, item.DelRow })
                if (row is not null && row.RowState != DataRowState.Deleted) row.Delete();
        }

        // The edit count is refreshed before the tree is rebuilt from the remaining rows.
        UpdateEditCount();
        if (caSt is not null) ShowDriversForm(caSt);
    }

    /// <summary>
    /// Builds the detail pane in code for one of three kinds: Foreign shows read-only text, Difx
    /// edits a DIFxApp row's component, sequence and flag bits, and Managed edits the add command.
    /// _drvEditorLoading is set while controls are built and cleared before every return.
    /// </summary>
    private void ShowDrvEditor(DrvItem item)
    {
        if (DrvEditorHost is null || item.AddRow is null) return;
        _drvEditorLoading = true;

        // A missing theme resource falls back to the given fixed brush.
        static Brush ThemeBrush(string key, Brush fallback) => (Application.Current.TryFindResource(key) as Brush) ?? fallback;
        var inputBg = ThemeBrush("InputBgBrush", Brushes.White);
        var border = ThemeBrush("BorderMainBrush", Brushes.Gray);
        var fg = ThemeBrush("TextPrimaryBrush", Brushes.Black);
        var labelFg = ThemeBrush("TextSecondaryBrush", Brushes.Gray);

        // Two columns: a 118-pixel label column and a value column taking the rest.
        var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int rr = 0;
        // Each Add call puts the label and control on the next grid row, advancing rr through the
        // ref.
        void Add(string key, UIElement ctl) => AddDetailRow(grid, ref rr, key, ctl, labelFg);
        // The editor's state, shared with the change handlers below.
        var drv = new DriverEditorScope { page = this, lblFg = labelFg, item = item };

        // Foreign actions are shown but never edited here, so no handlers are wired and the pane
        // returns early.
        if (item.Kind == DrvKind.Foreign)
        {
            Add("Custom action", new TextBlock { Text = Col(item.AddRow!, "Action"), FontSize = 12, Foreground = fg, TextWrapping = TextWrapping.Wrap });
            Add("Command", new TextBlock { Text = Col(item.AddRow!, "Target"), FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = fg, TextWrapping = TextWrapping.Wrap });
            Add("", drv.Note("This package already installs a driver through its own custom action. Edit it under Custom actions."));
            DrvEditorHost.Content = grid;
            _drvEditorLoading = false;
            return;
        }

        if (item.Kind == DrvKind.Difx)
        {
            var row = item.AddRow;
            // An unparsable or empty Flags value counts as 0, so every option box starts
            // unchecked.
            var flags = int.TryParse(Col(row, "Flags"), out var fl) ? fl : 0;

            // Editable, so a value that is not a listed component still shows.
            var compBox = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), IsEditable = true, Background = inputBg, Foreground = fg, BorderBrush = border, Text = Col(row, "Component") };
            // Lists existing component keys as choices while still allowing free text.
            foreach (var (compKey, _) in KeysFrom("Component", "Component")) compBox.Items.Add(compKey);
            compBox.ToolTip = "The component holding the driver's INF. Its key path should be the INF.";
            Add("Component", RoundWrapControl(compBox, inputBg, border));

            // The sequence field is given no picker delegate.
            var (seqWrap, seqB) = MakeRoundedField(Col(row, "Sequence"), inputBg, border, fg,
                picker: null, pickerGlyph: "📁", pickerTip: "Browse");
            seqB.ToolTip = "Order among the package's driver packages. Blank leaves it unordered.";
            Add("Sequence", seqWrap);

            // One checkbox per documented flag.
            var boxes = new List<(CheckBox Box, int Bit)>();
            var flagsPanel = new WrapPanel();
            // A box starts checked only when every bit of its entry is set in Flags.
            foreach (var (bit, label) in DrvFlagBits)
            {
                var cb = new CheckBox { Content = label, IsChecked = (flags & bit) == bit, Foreground = fg, FontSize = 12,
                    Width = 300, Margin = new Thickness(0, 5, 8, 5), VerticalContentAlignment = VerticalAlignment.Center };
                boxes.Add((cb, bit));
                flagsPanel.Children.Add(cb);
            }
            // The Raw line starts empty and is filled in through the flags scope.
            Add("Options", flagsPanel);

            var rawText = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = labelFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            Add("Raw", rawText);
            // DIFxApp's row is inert without MsiProcessDrivers, which the DIFxApp merge module adds.
            if (!HasDifxProcessDrivers())
                Add("", drv.Note("This package has no MsiProcessDrivers custom action, which is what DIFxApp uses to act on this table. Without the DIFxApp merge module these rows are inert. Installing through pnputil above avoids the dependency entirely."));

            // Handlers are attached only after every control has its starting value, so filling
            // the controls raises none of them.
            var difx = new DriverFlagsScope { boxes = boxes, flags = flags, row = row, compBox = compBox, seqB = seqB, rawText = rawText, driver = drv };
            compBox.SelectionChanged += difx.OnComponentSelectionChanged;
            compBox.LostFocus += difx.OnComponentLostFocus;
            seqB.TextChanged += difx.OnSequenceTextChanged;
            foreach (var (box, _) in boxes)
            {
                box.Checked += difx.OnFlagChecked;
                box.Unchecked += difx.OnFlagUnchecked;
            }
            DrvEditorHost.Content = grid;
            _drvEditorLoading = false;
            // Called once after the loading flag is cleared, so the flags scope processes the
            // loaded values without any user input.
            difx.OnFlagsFieldChanged();
            return;
        }

        // --- Managed ---
        var d0 = ParseDrvCommand(item.Key, Col(item.AddRow, "Target"));
        d0.RemoveOnUninstall = item.DelRow is not null;
        // d0 holds the parsed starting values for the handlers.
        drv.d0 = d0;

        // The browse button calls drv.PickInf.
        var (infWrap, infB) = MakeRoundedField(d0.Inf, inputBg, border, fg,
            picker: drv.PickInf, pickerGlyph: "📁", pickerTip: "Browse");
        infB.ToolTip = "Path to the .inf on the target machine. Directory properties and [#FileKey] references both work: the command line is resolved when the install script is written.";
        Add("INF file", infWrap);

        // Starts from the subfolder setting parsed out of the command.
        var cSub = new CheckBox { Content = "Also search subfolders for INFs", IsChecked = d0.Subdirs, Foreground = fg, FontSize = 12, Margin = new Thickness(0, 6, 0, 6) };
        Add("", cSub);

        // Starts checked only when a delete action row was found.
        var cRemove = new CheckBox { Content = "Remove the driver on uninstall", IsChecked = d0.RemoveOnUninstall, Foreground = fg, FontSize = 12, Margin = new Thickness(0, 6, 0, 6),
            ToolTip = "Windows renames an installed INF to oemNN.inf, and that name is not known when the package is built. Removal therefore runs PowerShell to find the driver by its original name first, which is slower but reliable." };
        Add("", cRemove);

        // Commands starts empty and is filled in through drv.
        var cmdText = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = labelFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        Add("Commands", cmdText);

        (drv.infB, drv.cSub, drv.cRemove, drv.cmdText) = (infB, cSub, cRemove, cmdText);
        // As with the Difx path, handlers are attached after the fields are filled.
        infB.TextChanged += drv.OnInfTextChanged;
        cSub.Checked += drv.OnSubdirsChecked;
        cSub.Unchecked += drv.OnSubdirsUnchecked;
        cRemove.Checked += drv.OnRemoveChecked;
        cRemove.Unchecked += drv.OnRemoveUnchecked;

        DrvEditorHost.Content = grid;
        _drvEditorLoading = false;
        // Run once after the loading flag is cleared, so the Commands text reflects the loaded
        // values.
        drv.OnDrvFieldChanged();
    }

    // ============================================================
    //  FIREWALL
    // ============================================================

    private static string FwProfileArg(FwData d)
    {
        // All three ticked gives "any"; Domain and Public only gives "domain,public".
        if (d.Domain && d.Private && d.Public) return "any";
        var keep = new List<string>();
        if (d.Domain) keep.Add("domain");
        if (d.Private) keep.Add("private");
        if (d.Public) keep.Add("public");
        // None selected is not expressible as text. Falling back to everything is the sensible
        // reading of a rule with no profiles ticked, and the next parse says "any" back.
        return keep.Count == 0 ? "any" : string.Join(",", keep);
    }

    /// <summary>Drops quotes from a value written inside netsh quotes, so it cannot end them.</summary>
    private static string FwQuoted(string s) => (s ?? "").Replace("\"", "");

    /// <summary>Drops whitespace from a value written without quotes, so it stays one argument.</summary>
    private static string FwBare(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Example: Name "Web", Direction "in", Action "allow", enabled, all profiles, Protocol "TCP",
    /// Ports "80, 443" gives: netsh.exe advfirewall firewall add rule name="Web" dir=in
    /// action=allow enable=yes profile=any protocol=TCP localport=80,443.
    /// </summary>
    private static string BuildFwAdd(FwData d)
    {
        var sb = new StringBuilder();
        sb.Append("netsh.exe advfirewall firewall add rule");
        sb.Append(" name=\"").Append(FwQuoted(d.Name)).Append('"');
        // Direction, Action and Protocol are appended as they stand, without quotes or filtering.
        sb.Append(" dir=").Append(d.Direction);
        sb.Append(" action=").Append(d.Action);
        sb.Append(" enable=").Append(d.Enabled ? "yes" : "no");
        sb.Append(" profile=").Append(FwProfileArg(d));
        // Program is left out when blank after trimming.
        if (d.Program.Trim().Length > 0) sb.Append(" program=\"").Append(FwQuoted(d.Program.Trim())).Append('"');
        // protocol and port only mean something when there is a protocol.
        if (!d.Protocol.Equals("any", StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(" protocol=").Append(d.Protocol);
            if (d.Ports.Trim().Length > 0) sb.Append(" localport=").Append(FwBare(d.Ports));
        }
        // A blank remote address or "any" leaves remoteip out, so netsh uses its own default.
        if (d.RemoteIp.Trim().Length > 0 && !d.RemoteIp.Equals("any", StringComparison.OrdinalIgnoreCase))
            sb.Append(" remoteip=").Append(FwBare(d.RemoteIp));
        if (d.Description.Trim().Length > 0) sb.Append(" description=\"").Append(FwQuoted(d.Description.Trim())).Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Deletes by name alone and quotes the name with the same filtering as the add, so both
    /// commands name the same rule.
    /// </summary>
    private static string BuildFwDel(FwData d)
        => $"netsh.exe advfirewall firewall delete rule name=\"{FwQuoted(d.Name)}\"";

    /// <summary>
    /// Pulls one netsh argument out of a command line. Quoted values keep their spaces; unquoted
    /// ones run to the next space. Case-insensitive because netsh's are.
    /// </summary>
    private static string FwArg(string cmd, string key)
    {
        // Group 2 is the text inside quotes and group 3 an unquoted run up to whitespace. Example:
        // key "name" on 'name="My App" dir=in' gives "My App".
        var m = System.Text.RegularExpressions.Regex.Match(cmd, key + @"=(""([^""]*)""|([^\s]+))",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // No match returns ""; for name="" group 3 does not take part, so the result is also "".
        return !m.Success ? "" : m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value;
    }

    private static FwData ParseFwCommand(string key, string cmd)
    {
        // Direction and Action keep FwData's own values when the command leaves them out.
        var d = new FwData { Key = key, Name = FwArg(cmd, "name") };
        var dir = FwArg(cmd, "dir"); if (dir.Length > 0) d.Direction = dir.ToLowerInvariant();
        var act = FwArg(cmd, "action"); if (act.Length > 0) d.Action = act.ToLowerInvariant();
        // Anything other than "no", including a missing enable argument, counts as enabled.
        d.Enabled = !FwArg(cmd, "enable").Equals("no", StringComparison.OrdinalIgnoreCase);
        d.Program = FwArg(cmd, "program");
        // A given protocol is upper-cased; a missing one becomes lowercase "any", which the tree
        // label tests for exactly.
        var proto = FwArg(cmd, "protocol"); d.Protocol = proto.Length > 0 ? proto.ToUpperInvariant() : "any";
        d.Ports = FwArg(cmd, "localport");
        var rip = FwArg(cmd, "remoteip"); d.RemoteIp = rip.Length > 0 ? rip : "any";
        d.Description = FwArg(cmd, "description");
        var prof = FwArg(cmd, "profile");
        // An empty profile or "any" sets all three; otherwise each profile is set if its name
        // appears anywhere in the text, so "domain,private" sets two.
        if (prof.Length == 0 || prof.Equals("any", StringComparison.OrdinalIgnoreCase))
            d.Domain = d.Private = d.Public = true;
        else
        {
            d.Domain = prof.IndexOf("domain", StringComparison.OrdinalIgnoreCase) >= 0;
            d.Private = prof.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0;
            d.Public = prof.IndexOf("public", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return d;
    }

    /// <summary>Whether the package carries WiX's own firewall custom action.</summary>
    private bool HasWixFirewallCa()
    {
        // Any live row whose Action contains "FirewallException", in any case, counts.
        var caSt = EnsureTableCached("CustomAction");
        if (caSt is null) return false;
        foreach (DataRow row in caSt.Data.Rows)
            if (row.RowState != DataRowState.Deleted &&
                Col(row, "Action").IndexOf("FirewallException", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Rebuilds the firewall tree from the table. Add-prefix rows become Managed rules,
    /// delete-prefix rows are skipped here and matched below, and other rows whose Target mentions
    /// advfirewall or NetFirewallRule are listed as Foreign. WixFirewallException rows form their
    /// own group.
    /// </summary>
    private void ShowFirewallForm(TableState caSt, string? selectKey = null)
    {
        // Cached so the New and Delete handlers use the table this form was drawn from.
        _fwCaSt = caSt;
        var rules = new List<FwItem>();
        var foreign = new List<FwItem>();

        foreach (DataRow row in caSt.Data.Rows)
        {
            if (row.RowState == DataRowState.Deleted) continue;
            var action = Col(row, "Action");
            var target = Col(row, "Target");

            if (action.StartsWith(FwAddPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var d = ParseFwCommand(action.Substring(FwAddPrefix.Length), target);
                // A blank parsed name falls back to the Action; a rule with dir=in, TCP and port
                // 80 shows "inbound · allow · TCP 80".
                rules.Add(new FwItem(FwKind.Managed, d.Name.Length > 0 ? d.Name : action, $"{d.Direction}bound  ·  {d.Action}{(d.Protocol != "any" ? "  ·  " + d.Protocol : "")}{(d.Ports.Length > 0 ? " " + d.Ports : "")}") { AddRow = row, Key = d.Key });
            }
            else if (!action.StartsWith(FwDelPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (target.IndexOf("advfirewall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    target.IndexOf("NetFirewallRule", StringComparison.OrdinalIgnoreCase) >= 0)
                    foreign.Add(new FwItem(FwKind.Foreign, action, "custom action written elsewhere") { AddRow = row });
            }
        }

        // Removal rows are matched by key; the pairing is by construction, not by ordering.
        foreach (var r in rules)
            foreach (DataRow row in caSt.Data.Rows)
                if (row.RowState != DataRowState.Deleted &&
                    string.Equals(Col(row, "Action"), FwDelPrefix + r.Key, StringComparison.OrdinalIgnoreCase)) { r.DelRow = row; break; }

        // Rules are ordered by display name, ignoring case.
        rules.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // The summary reads "1 rule" or, for any other count including zero, "N rules".
        var root = new FwItem(FwKind.Root, "Firewall", rules.Count == 1 ? "1 rule" : $"{rules.Count} rules") { IsExpanded = true };
        foreach (var r in rules) root.Children.Add(r);

        // WiX's own exceptions, read out of the WixFirewallException table.
        var wixNode = new FwItem(FwKind.Group, "WiX firewall exceptions", "") { IsExpanded = true };
        var wixTable = EnsureTableCached("WixFirewallException");
        if (wixTable is not null)
        {
            foreach (DataRow row in wixTable.Data.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                var key = Col(row, "WixFirewallException");
                if (key.Length == 0) continue;
                // Protocol is numeric; values other than the TCP and UDP constants, or unparsable
                // ones, show as "any protocol".
                var proto = int.TryParse(Col(row, "Protocol"), out var pn) ? pn : 0;
                var protoText = proto switch { FwProtoTcp => "TCP", FwProtoUdp => "UDP", _ => "any protocol" };
                wixNode.Children.Add(new FwItem(FwKind.Wix, Col(row, "Name") is { Length: > 0 } n ? n : key,
                    $"{protoText}" + (Col(row, "Port") is { Length: > 0 } p ? "  ·  port " + p : ""))
                { AddRow = row, Key = key });
            }
        }
        // The WiX group appears only when it has exceptions; its summary warns when no firewall
        // action is found.
        if (wixNode.Children.Count > 0)
        {
            wixNode.Update(wixNode.Name,
                $"{wixNode.Children.Count} exception(s)" + (HasWixFirewallCa() ? "" : "  ·  the WiX firewall action is missing"));
            root.Children.Add(wixNode);
        }
        // Foreign actions are grouped only when at least one was found.
        if (foreign.Count > 0)
        {
            var fNode = new FwItem(FwKind.Group, "Other firewall custom actions", $"{foreign.Count} found, not written by SwiftPack") { IsExpanded = true };
            foreach (var f in foreign) fNode.Children.Add(f);
            root.Children.Add(fNode);
        }

        // A new collection replaces the tree contents on every rebuild.
        if (FwTree is not null) FwTree.ItemsSource = new ObservableCollection<FwItem> { root };
        if (FwCount is not null) FwCount.Text = root.Summary;
        // The editor is cleared first; the pane is rebuilt only through a new selection.
        ClearFwEditor();
        if (FormFirewallPanel is not null) FormFirewallPanel.Visibility = Visibility.Visible;

        // Prefers the rule with the requested key, else the first Managed rule; with neither
        // nothing is selected.
        var select = selectKey is not null
            ? root.Children.FirstOrDefault(c => c.Kind == FwKind.Managed && string.Equals(c.Key, selectKey, StringComparison.OrdinalIgnoreCase))
            : null;
        select ??= root.Children.FirstOrDefault(c => c.Kind == FwKind.Managed);
        if (select is not null) select.IsSelected = true;
    }

    private void FwTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only items that carry a row get an editor; the root and group nodes clear the pane.
        if (e.NewValue is FwItem { AddRow: not null } item) ShowFwEditor(item);
        else ClearFwEditor();
    }

    private void ClearFwEditor()
    {
        if (FwEditorHost is not null) FwEditorHost.Content = null;
    }

    private void FwMenu_Opened(object sender, RoutedEventArgs e)
    {
        var item = FwTree?.SelectedItem as FwItem;
        // Same rule as the driver menu, except Delete is enabled for Managed and Wix items.
        MiFwNew.IsEnabled = item is null || item.Kind == FwKind.Root;
        MiFwDelete.IsEnabled = item?.Kind is FwKind.Managed or FwKind.Wix;
    }

    private void FwNew_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the cached table or finds or creates CustomAction; without one no rule is added.
        var caSt = _fwCaSt ?? EnsureTableOrCreate("CustomAction");
        if (caSt is null) return;

        // Adds one action row, setting Type, Source and Target only where the columns exist.
        void MakeCa(string action, string target)
        {
            var row = caSt.Data.NewRow();
            row["Action"] = action;
            if (caSt.Data.Columns.Contains("Type")) row["Type"] = FwCaType.ToString();
            if (caSt.Data.Columns.Contains("Source")) row["Source"] = "SystemFolder";
            if (caSt.Data.Columns.Contains("Target")) row["Target"] = target;
            caSt.Data.Rows.Add(row);
        }

        // Names are read from the add commands of live rows and compared without case, so a new
        // rule gets "My Application", then "My Application 2", "My Application 3" and so on.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in caSt.Data.Rows)
            if (row.RowState != DataRowState.Deleted)
            {
                var a = Col(row, "Action");
                if (a.StartsWith(FwAddPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var nm = ParseFwCommand(a.Substring(FwAddPrefix.Length), Col(row, "Target")).Name;
                    if (nm.Length > 0) taken.Add(nm);
                }
            }
        var baseName = "My Application";
        var name = baseName;
        for (int i = 2; taken.Contains(name); i++) name = baseName + " " + i;

        EnsureSystemFolderDirectories();

        var d = new FwData { Name = name };
        // The key comes from the sanitized name, is made unique against the Action column, and has
        // its prefix stripped again so both actions share it.
        d.Key = UniqueKey(caSt.Data, "Action", FwAddPrefix + SanitizeKey(d.Name)).Substring(FwAddPrefix.Length);
        // Both actions are created at once, so every new rule starts with its delete row.
        MakeCa(FwAddPrefix + d.Key, BuildFwAdd(d));
        MakeCa(FwDelPrefix + d.Key, BuildFwDel(d));

        // The add on first install, the delete on full removal.
        PlaceTaskAction(FwAddPrefix + d.Key, "InstallFiles", "NOT Installed");
        // The delete runs on full removal only, scheduled against InstallInitialize.
        PlaceTaskAction(FwDelPrefix + d.Key, "InstallInitialize", "REMOVE=\"ALL\"");

        UpdateEditCount();
        // Redraws the tree and selects the new rule by its key.
        ShowFirewallForm(caSt, selectKey: d.Key);
    }

    private void FwDelete_Click(object sender, RoutedEventArgs e)
    {
        var item = FwTree?.SelectedItem as FwItem;
        // Only items with a row can be deleted; the root and group nodes return here.
        if (item?.AddRow is null) return;

        // If no CustomAction table is found, the rows are still removed but the form is not
        // redrawn.
        var caSt = _fwCaSt ?? EnsureTableCached("CustomAction");

        if (item.Kind == FwKind.Wix)
        {
            // This row belongs to WiX; removing it is the whole job.
            if (MstMessage($"Remove the WiX firewall exception “{item.Name}”?", "Delete Exception",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Wix items point at a WixFirewallException row, so only that row is deleted.
            if (item.AddRow.RowState != DataRowState.Deleted) item.AddRow.Delete();
        }
        else
        {
            if (MstMessage($"Delete the rule “{item.Name}” and both of its custom actions?", "Delete Rule",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // Removes the sequence rows for both the add and the delete action; a missing sequence
            // table leaves nothing to remove.
            foreach (var ca in new[] { FwAddPrefix + item.Key, FwDelPrefix + item.Key })
            {
                var seq = EnsureTableCached("InstallExecuteSequence");
                var sr = seq is null ? null : FindCaSeqRow(seq, ca);
                if (sr is not null && sr.RowState != DataRowState.Deleted) sr.Delete();
            }
            // The delete row is skipped when the rule has none.
            foreach (var row in new[] { item.AddRow, item.DelRow })
                if (row is not null && row.RowState != DataRowState.Deleted) row.Delete();
        }

        UpdateEditCount();
        // The rebuild selects the first remaining Managed rule, if any.
        if (caSt is not null) ShowFirewallForm(caSt);
    }
}
