/*
 * Provides the package editor's environment-variable and service forms, plus the grid that shows
 * any standard table. Environment rows are decoded from the Name prefix characters and the [~]
 * marker in Value into EnvData. A generated form edits that data, and each control change encodes
 * it straight back into the same DataRow. Service rows from ServiceInstall and ServiceControl are
 * merged into a tree keyed by service name, with helpers that turn bit fields into booleans and
 * back. Each Show*Form rebuilds its tree and selects the first child, which fires the tree's
 * SelectedItemChanged handler and opens the editor. That handler and the editor share _envEditRow,
 * _envEditorLoading and _svcSel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Label = System.Windows.Controls.Label;

namespace SwiftPack.Views;

public partial class EditMSIPage
{
    // ======================================================
    // Standard-table editor: one grid bound to the chosen
    // cached table.
    // ======================================================
    void BindGroupTable(string table)
    {
        // table absent from the MSI? fall back to an empty one built
        // from the standard schema
        var st = EnsureTableCached(table) ?? CreateEmptyStandardTable(table);
        // Neither a cached table nor a schema was found, so the grid state is cleared and the
        // panel only shows a notice; _formGridTable is left empty rather than naming a table that
        // has no data.
        if (st == null)
        {
            _formGridTable = "";
            _gridView = null;
            FormGrid.ItemsSource = null;
            if (FormGridTitle != null)
                FormGridTitle.Text = table + " - not in this package, and no built-in schema";
            if (FormGridPanel != null) FormGridPanel.Visibility = Visibility.Visible;
            return;
        }
        _formGridTable = table;
        // A fresh DataView over the table's own DataTable, so grid edits land directly in the
        // cached rows; the filter box is reset to match the unfiltered view.
        _gridView = new DataView(st.Data);
        FormGrid.ItemsSource = _gridView;
        if (TxtGridFilter != null) TxtGridFilter.Text = "";
        if (FormGridTitle != null)
            FormGridTitle.Text = $"{table} - {_gridView.Count} row(s)";
        if (FormGridPanel != null) FormGridPanel.Visibility = Visibility.Visible;
        // Bolds the group-strip button whose Tag equals the chosen table name and sets every other
        // button back to normal weight.
        if (FormGroupStrip != null)
            foreach (var child in FormGroupStrip.Children)
                if (child is Button b) b.FontWeight =
                    b.Tag as string == table ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
    }

    // ======================================================
    // Environment variables form (MSI Environment table)
    // Table rows store Name with an action prefix (= + ! - and an
    // optional * for system) and a Value that may embed [~].
    // ======================================================
    static EnvData ReadEnvRow(DataRow r)
    {
        // The key is read without a column check, while Component_, Name and Value fall back to ""
        // when their column is absent.
        var d = new EnvData
        {
            Key = Cv(r["Environment"]),
            Component = r.Table.Columns.Contains("Component_") ? Cv(r["Component_"]) : ""
        };
        string n = r.Table.Columns.Contains("Name") ? Cv(r["Name"]) : "";
        bool actionSeen = false, removeSeen = false;
        int i = 0;
        // Scans the leading flag characters: '*' sets System and '-' sets removal, in any order.
        // The first of = + ! sets Action, and a second one ends the prefix. Example: "=-*PATH"
        // gives Action "=", RemoveOnUninstall, System, Name "PATH"; "==X" stops at the second '='
        // and gives Name "=X".
        while (i < n.Length)
        {
            char c = n[i];
            if (c == '*') d.System = true;
            else if (c == '-') removeSeen = true;
            else if (c == '=' || c == '+' || c == '!')
            {
                if (actionSeen) break;
                d.Action = c.ToString();
                actionSeen = true;
            }
            else break;
            i++;
        }
        d.Name = n.Substring(i);
        d.RemoveOnUninstall = removeSeen;
        // A removal flag with no action character is read as a plain set. For example, "-PATH"
        // gives Action "=" with RemoveOnUninstall true.
        if (!actionSeen && removeSeen) d.Action = "=";
        string v = r.Table.Columns.Contains("Value") ? Cv(r["Value"]) : "";
        // Checked before the trailing form, so a value that both starts and ends with [~] is read
        // as "last", with the trailing marker left inside Value. Example: "[~];C:\bin" gives
        // Separator ";" and Value "C:\bin", and a bare "[~]" gives Separator ";" and an empty
        // Value.
        if (v.StartsWith("[~]", StringComparison.Ordinal))
        {
            d.Part = "last";
            string rest = v.Substring(3);
            d.Separator = rest.Length > 0 ? rest.Substring(0, 1) : ";";
            d.Value = rest.Length > 0 ? rest.Substring(1) : "";
        }
        else if (v.EndsWith("[~]", StringComparison.Ordinal))
        {
            d.Part = "first";
            string head = v.Substring(0, v.Length - 3);
            d.Separator = head.Length > 0 ? head.Substring(head.Length - 1) : ";";
            d.Value = head.Length > 0 ? head.Substring(0, head.Length - 1) : "";
        }
        else
        {
            // Separator keeps whatever EnvData starts with, since a whole-value entry carries
            // none.
            d.Part = "all";
            d.Value = v;
        }
        return d;
    }

    /// <summary>
    /// Inverse of ReadEnvRow, with the flags always in the order action, '-', '*', name. Example:
    /// Action "=", remove and system on, Name "PATH" gives "=-*PATH", which reads back to the same
    /// fields.
    /// </summary>
    static (string name, string value) EncodeEnv(EnvData d)
    {
        string name = d.Action
            + (d.RemoveOnUninstall ? "-" : "")
            + (d.System ? "*" : "")
            + d.Name;
        // Only the first character of the separator is used, and an empty separator becomes ";".
        // Example: Part "first", Value "C:\bin", Separator ";" encodes to "C:\bin;[~]".
        string sep = d.Separator.Length > 0 ? d.Separator.Substring(0, 1) : ";";
        string value = d.Part switch
        {
            "first" => d.Value + sep + "[~]",
            "last" => "[~]" + sep + d.Value,
            _ => d.Value
        };
        return (name, value);
    }

    static void WriteEnvRow(DataRow r, EnvData d)
    {
        var (name, value) = EncodeEnv(d);
        if (r.Table.Columns.Contains("Environment")) r["Environment"] = d.Key;
        if (r.Table.Columns.Contains("Name")) r["Name"] = name;
        // An empty value is stored as DBNull rather than an empty string, as with a remove action
        // that writes no value.
        if (r.Table.Columns.Contains("Value")) r["Value"] = value.Length > 0 ? value : DBNull.Value;
        if (r.Table.Columns.Contains("Component_")) r["Component_"] = d.Component;
    }

    static string EnvSummary(EnvData d)
    {
        // The "+" and "!" actions take precedence over placement, and only a set action reports
        // prepend, append or set. Example: Action "=", Part "last", not system gives "user  ·
        // append".
        string act = d.Action switch { "+" => "create if absent", "!" => "remove on install", _ => d.Part switch { "first" => "prepend", "last" => "append", _ => "set" } };
        return (d.System ? "system" : "user") + "  ·  " + act
            + (d.RemoveOnUninstall ? "  ·  removed on uninstall" : "");
    }

    /// <summary>
    /// Rebuilds the whole tree from the table on each call, keeping the table in _envSt for the New
    /// and Delete handlers.
    /// </summary>
    void ShowEnvironmentForm(TableState envSt)
    {
        _envSt = envSt;
        var items = new List<EnvItem>();
        foreach (DataRow r in envSt.Data.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            var d = ReadEnvRow(r);
            // Rows with neither a name nor a key are left out of the tree, and rows without a name
            // are labelled by their key.
            if (d.Name.Length == 0 && d.Key.Length == 0)
                continue;
            items.Add(new EnvItem(r, d.Name.Length > 0 ? d.Name : d.Key, EnvSummary(d)));
        }
        items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        string countStr = items.Count == 1 ? "1 variable" : $"{items.Count} variables";
        // The warning about missing sequence actions is only shown when there is at least one
        // variable, and only on the root node; EnvCount gets the bare count.
        string warnCount = items.Count > 0 && EnvActionsMissing() ? "  ·  WriteEnvironmentStrings or RemoveEnvironmentStrings is missing" : "";
        var root = new EnvItem(null, "Environment Variables", countStr + warnCount) { IsRoot = true, IsExpanded = true };
        foreach (var it in items) root.Children.Add(it);
        if (EnvTree != null) EnvTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<EnvItem> { root };
        if (EnvCount != null) EnvCount.Text = countStr;

        // The editor is cleared before the first child is selected, so an empty table leaves no
        // stale editor. Selecting the first child fires EnvTree_SelectedItemChanged, which opens
        // that row.
        ClearEnvEditor();
        if (FormEnvPanel != null) FormEnvPanel.Visibility = Visibility.Visible;
        if (root.Children.Count > 0) root.Children[0].IsSelected = true;
    }

    void EnvTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only a variable node that carries a row opens the editor; the root or a cleared
        // selection empties it.
        if (e.NewValue is EnvItem it && !it.IsRoot && it.Row != null)
            ShowEnvEditor(it.Row);
        else
            ClearEnvEditor();
    }

    void ClearEnvEditor()
    {
        _envEditRow = null;
        if (EnvEditorHost != null) EnvEditorHost.Content = null;
    }

    void EnvMenu_Opened(object sender, RoutedEventArgs e)
    {
        var it = EnvTree?.SelectedItem as EnvItem;
        // New is enabled when nothing or the root is selected, and Delete only while a variable
        // node is selected.
        bool editing = it != null && !it.IsRoot;
        SetMenuItemEnabled(MiEnvNew, !editing);
        SetMenuItemEnabled(MiEnvDelete, editing);
    }

    // Make sure InstallExecuteSequence has a row for the given action so a
    // newly added Environment variable is actually written at install time.
    // Returns whether a row was added (for a status note).
    bool EnsureExecuteAction(string action, int sequence)
    {
        var seq = EnsureTableOrCreate("InstallExecuteSequence");
        // False when the sequence table cannot be obtained or lacks an Action column, so the
        // caller reports nothing as added.
        if (seq == null || !seq.Data.Columns.Contains("Action")) return false;
        // An existing row is left as it is, including its sequence number.
        if (FindCaSeqRow(seq, action) != null) return false;
        var row = seq.Data.NewRow();
        row["Action"] = action;
        if (seq.Data.Columns.Contains("Sequence")) row["Sequence"] = sequence.ToString();
        seq.Data.Rows.Add(row);
        return true;
    }

    bool EnvActionsMissing()
    {
        // A null sequence table counts as missing, and the check is true if either of the two
        // actions has no row.
        var seq = EnsureTableCached("InstallExecuteSequence");
        if (seq == null) return true;
        return FindCaSeqRow(seq, "WriteEnvironmentStrings") == null
            || FindCaSeqRow(seq, "RemoveEnvironmentStrings") == null;
    }

    void EnvNew_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to getting or creating the Environment table when no form has been shown yet.
        var st = _envSt ?? EnsureTableOrCreate("Environment");
        if (st == null) { MstMessage("This MSI has no Environment table.", "New Variable", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (st.Data.Columns.Contains("Name"))
            foreach (DataRow r in st.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // Existing names are compared without their flag characters and surrounding
                // semicolons, and case-insensitively.
                string n = Cv(r["Name"]).TrimStart('=', '+', '-', '*', '!').Trim(';');
                if (n.Length > 0) existing.Add(n);
            }
        string baseName = "MY_VARIABLE"; int k = 2;
        // Example: with MY_VARIABLE and MY_VARIABLE_2 taken, the loop tries _2, then settles on
        // MY_VARIABLE_3.
        while (existing.Contains(baseName))
            baseName = "MY_VARIABLE_" + (k++);
        // The key is built from "env_" plus the chosen name, then sanitized and made unique within
        // the Environment column. The component is the package's first one, or "" if there is
        // none.
        var d = new EnvData
        {
            Key = UniqueKey(st.Data, "Environment", SanitizeKey("env_" + baseName)),
            Name = baseName,
            Component = FirstComponentKey()
        };
        var row = st.Data.NewRow();
        WriteEnvRow(row, d);
        st.Data.Rows.Add(row);
        var added = new List<string>();
        // The remove action is ensured before the write action, and each is recorded for the
        // status line only if it was actually added.
        if (EnsureExecuteAction("RemoveEnvironmentStrings", SeqRemoveEnvironmentStrings))
            added.Add("RemoveEnvironmentStrings");
        if (EnsureExecuteAction("WriteEnvironmentStrings", SeqWriteEnvironmentStrings))
            added.Add("WriteEnvironmentStrings");
        UpdateEditCount();
        // The tree is rebuilt first, which selects the first child, and SelectEnvByName then moves
        // the selection to the new variable.
        ShowEnvironmentForm(st);
        SelectEnvByName(d.Name);
        if (added.Count > 0 && TxtStatus != null)
            TxtStatus.Text = "Added " + d.Name + ". " + string.Join(" and ", added)
                + (added.Count == 1 ? " was missing from InstallExecuteSequence and has" : " were missing from InstallExecuteSequence and have")
                + " been added, or the variable would never have been written.";
    }

    void EnvDelete_Click(object sender, RoutedEventArgs e)
    {
        var it = EnvTree?.SelectedItem as EnvItem;
        if (it == null || it.IsRoot || it.Row == null) return;
        var st = _envSt ?? EnsureTableCached("Environment");
        if (st == null) return;
        if (MstMessage("Delete environment variable “" + it.Name + "”?", "Delete Variable", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // DataRow.Delete removes a row added in this session outright and only marks an existing
        // row as Deleted. Either way, the rebuilt tree skips it.
        if (it.Row.RowState != DataRowState.Deleted) it.Row.Delete();
        UpdateEditCount();
        ShowEnvironmentForm(st);
    }

    void SelectEnvByName(string name)
    {
        // Matches against display names, which are the Name or the key fallback, expands each root
        // and stops at the first case-insensitive match.
        if (EnvTree?.ItemsSource is not IEnumerable src) return;
        foreach (var root in src)
            if (root is EnvItem r)
            {
                r.IsExpanded = true;
                foreach (var child in r.Children)
                    if (string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase))
                    { child.IsSelected = true; return; }
            }
    }

    // First component in the package, or "" if there are none.
    string FirstComponentKey()
    {
        var st = EnsureTableCached("Component");
        if (st == null || !st.Data.Columns.Contains("Component")) return "";
        // Returns the first non-deleted row in table order.
        foreach (DataRow r in st.Data.Rows)
            if (r.RowState != DataRowState.Deleted) return Cv(r["Component"]);
        return "";
    }

    // ---------- Environment variable editor controls ----------
    void ShowEnvEditor(DataRow row)
    {
        if (EnvEditorHost == null) return;
        // Set while the form is built and cleared just before the first refresh, so ApplyEnvEdit
        // ignores events raised during the build.
        _envEditorLoading = true;
        _envEditRow = row;
        var data = ReadEnvRow(row);
        // Theme brushes come from application resources, with fixed colours as fallbacks when a
        // key is absent.
        var boxBg = System.Windows.Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
        var boxBdr = System.Windows.Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
        var lblFg = System.Windows.Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
        var valFg = System.Windows.Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

        var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int rr = 0;
        // Each field takes two grid rows, its content row and a 6-pixel spacer, so field n sits on
        // row 2n. Single-line controls get a vertically centred label.
        void Add(string label, FrameworkElement ctrl, bool center = false)
        {
            var l = new Label
            {
                Content = label, FontSize = 11.5, Foreground = lblFg,
                VerticalAlignment = center ? VerticalAlignment.Center : VerticalAlignment.Top,
                Margin = new Thickness(4, center ? 0 : 6, 0, 0)
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
            Grid.SetColumn(l, 0);
            Grid.SetRow(l, rr * 2);
            grid.Children.Add(l);
            Grid.SetColumn(ctrl, 1);
            Grid.SetRow(ctrl, rr * 2);
            grid.Children.Add(ctrl);
            rr++;
        }

        var (nameBorder, nameBox) = MakeRoundedField(data.Name, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Add("Name", nameBorder, true);
        var (valFieldBorder, valBox) = MakeRoundedField(data.Value, boxBg, boxBdr, valFg, true, null, "📁", "Browse");
        Add("Value", valFieldBorder);

        var compBox = new ComboBox
        {
            FontSize = 12, Padding = new Thickness(8, 4, 8, 4), IsEditable = true,
            Background = boxBg, Foreground = valFg, BorderBrush = boxBdr, Text = data.Component
        };
        // The component box is editable, so a key not in the suggestion list can still be typed.
        foreach (var (key, label) in KeysFrom("Component", "Component"))
            compBox.Items.Add(key);
        Add("Component", RoundWrapControl(compBox, boxBg, boxBdr), true);

        // Option tags are the same action codes that ReadEnvRow and EncodeEnv use; the text is
        // only for display.
        var actBox = ChoiceCombo(new[] { ("=", "Set the value (create it if absent)"), ("+", "Create only if it does not already exist"), ("!", "Remove the variable during install") }, data.Action);
        Add("On install", RoundWrapControl(actBox, boxBg, boxBdr));
        var partBox = ChoiceCombo(new[] { ("all", "Replace the whole value"), ("last", "Append to the existing value"), ("first", "Prepend to the existing value") }, data.Part);
        var partWrap = RoundWrapControl(partBox, boxBg, boxBdr);
        Add("Placement", partWrap);
        var (sepBorder, sepBox) = MakeRoundedField(data.Separator, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        sepBox.ToolTip = "Character placed between the existing value and the new one.";
        Add("Separator", sepBorder);
        var cSystem = ToggleCheck("System variable (all users)", data.System);
        var cRemove = ToggleCheck("Remove on uninstall", data.RemoveOnUninstall);
        var flagWrap = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        flagWrap.Children.Add(cSystem);
        flagWrap.Children.Add(cRemove);
        Add("Options", flagWrap);

        var rawText = new TextBlock
        {
            FontSize = 11, FontFamily = new FontFamily("Consolas"),
            Foreground = lblFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
        };
        Add("Table row", rawText);

        // The Name, Value and Separator boxes write their single column directly. They skip
        // ApplyEnvEdit's loading and empty-name checks, and they are subscribed only after the
        // boxes already hold the row's values.
        nameBox.TextChanged += (s, e) => { if (_envEditRow != null) { _envEditRow["Name"] = EncodeEnv(ReadEnvEdit()).name; MarkRowDirty(_envEditRow); } };
        valBox.TextChanged += (s, e) => { if (_envEditRow != null) { _envEditRow["Value"] = EncodeEnv(ReadEnvEdit()).value; MarkRowDirty(_envEditRow); } };
        sepBox.TextChanged += (s, e) => { if (_envEditRow != null) { _envEditRow["Value"] = EncodeEnv(ReadEnvEdit()).value; MarkRowDirty(_envEditRow); } };
        // LostFocus catches a typed component key, and SelectionChanged catches one picked from
        // the list.
        compBox.LostFocus += (s, e) => { if (_envEditRow != null && _envEditRow.Table.Columns.Contains("Component_")) { _envEditRow["Component_"] = compBox.Text?.Trim() ?? ""; MarkRowDirty(_envEditRow); } };
        compBox.SelectionChanged += (s, e) => { if (_envEditRow != null && _envEditRow.Table.Columns.Contains("Component_")) { _envEditRow["Component_"] = compBox.SelectedItem as string ?? ""; MarkRowDirty(_envEditRow); } };
        // Action, placement and flag changes go through ApplyEnvEdit, which rewrites every column
        // of the row.
        actBox.SelectionChanged += (s, e) => { if (_envEditRow != null) { ApplyEnvEdit(ReadEnvEdit()); MarkRowDirty(_envEditRow); } };
        partBox.SelectionChanged += (s, e) =>
        {
            if (_envEditRow != null)
            {
                ApplyEnvEdit(ReadEnvEdit()); MarkRowDirty(_envEditRow);
            }
        };
        cSystem.Checked += (s, e) => { if (_envEditRow != null) { ApplyEnvEdit(ReadEnvEdit()); MarkRowDirty(_envEditRow); } };
        cSystem.Unchecked += (s, e) => { if (_envEditRow != null) { ApplyEnvEdit(ReadEnvEdit()); MarkRowDirty(_envEditRow); } };
        cRemove.Checked += (s, e) => { if (_envEditRow != null) { ApplyEnvEdit(ReadEnvEdit()); MarkRowDirty(_envEditRow); } };
        cRemove.Unchecked += (s, e) => { if (_envEditRow != null) { ApplyEnvEdit(ReadEnvEdit()); MarkRowDirty(_envEditRow); } };

        EnvEditorHost.Content = grid;
        _envEditorLoading = false;
        // Sets the enabled state of placement, separator and value for the loaded row before any
        // user change.
        RefreshEnvEditor(data);

        ComboBox ChoiceCombo((string, string)[] opts, string current)
        {
            var cb = new ComboBox
            {
                FontSize = 12,
                Padding = new Thickness(8, 4, 8, 4),
                Background = boxBg,
                Foreground = valFg,
                BorderBrush = boxBdr
            };
            foreach (var (tag, text) in opts)
            {
                cb.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
            }
            // An action or placement code not among the options falls back to the first option.
            // This happens before handlers are attached, so no write occurs.
            int idx = Array.FindIndex(opts, x => x.Item1 == current);
            cb.SelectedIndex = idx >= 0 ? idx : 0;
            return cb;
        }

        CheckBox ToggleCheck(string label, bool on)
        {
            return new CheckBox
            {
                Content = label,
                IsChecked = on,
                Foreground = valFg,
                FontSize = 12,
                Margin = new Thickness(0, 6, 16, 6),
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        // The key comes from the loaded data because it has no control. Name and component are
        // trimmed but the value is not. An unselected combo gives "=" or "all", and an empty
        // separator gives ";".
        EnvData ReadEnvEdit()
        {
            return new EnvData
            {
                Key = data.Key,
                Name = nameBox.Text.Trim(),
                Value = valBox.Text,
                Component = compBox.Text.Trim(),
                Action = (actBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "=",
                Part = (partBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "all",
                Separator = sepBox.Text.Length > 0 ? sepBox.Text : ";",
                System = cSystem.IsChecked.GetValueOrDefault(),
                RemoveOnUninstall = cRemove.IsChecked.GetValueOrDefault()
            };
        }

        // Only a set action enables placement, only a set with first or last placement enables the
        // separator, and a remove action disables the value. Example: Action "+" greys out both
        // placement and separator.
        void RefreshEnvEditor(EnvData d)
        {
            bool isSet = d.Action == "=";
            partBox.IsEnabled = isSet;
            partWrap.Opacity = isSet ? 1.0 : 0.5;
            partWrap.ToolTip = isSet ? null : "Only a variable being set can be appended to. Create-if-absent writes the whole value, and remove does not write one at all.";

            bool usesSep = isSet && d.Part != "all";
            sepBox.IsEnabled = usesSep;
            sepBorder.Opacity = usesSep ? 1.0 : 0.5;

            bool hasValue = d.Action != "!";
            valBox.IsEnabled = hasValue;
            valFieldBorder.Opacity = hasValue ? 1.0 : 0.5;

            var (rawName, rawValue) = EncodeEnv(d);
            // Previews the encoded Name and Value exactly as EncodeEnv would store them, showing
            // "(none)" for an empty value.
            rawText.Text = "Name   " + rawName + "\nValue  " + (rawValue.Length > 0 ? rawValue : "(none)");

            // Assumes the selected tree node is the one bound to _envEditRow and relabels it with
            // the new name and summary.
            if (EnvTree?.SelectedItem is EnvItem item && !item.IsRoot)
            {
                item.Update(d.Name.Length > 0 ? d.Name : d.Key, EnvSummary(d));
            }
        }

        // Every radio and flag change goes through here. Changes are ignored while the editor is
        // being filled, so loading a row does not write it back. They are also ignored when no
        // row is being edited. An empty name is never written, and the previous row contents
        // stay in place until a name is typed.
        void ApplyEnvEdit(EnvData d)
        {
            if (_envEditorLoading || _envEditRow == null)
            {
                return;
            }
            if (d.Name.Length == 0)
            {
                return;
            }
            // Writes Environment, Name, Value and Component_ together from the snapshot.
            WriteEnvRow(_envEditRow, d);
        }

        // After a write the pending count is refreshed and the controls, preview and tree
        // label follow what the row now holds.
        void MarkRowDirty(DataRow r)
        {
            UpdateEditCount();
            // Reads back from the row, not the controls, so when ApplyEnvEdit skipped the write,
            // the preview still shows the stored contents.
            RefreshEnvEditor(ReadEnvRow(r));
        }
    }

    // ======================================================
    // Services form
    // ServiceInstall and ServiceControl rows are grouped by service
    // name. A service can be controlled without being installed by
    // this package; such a service has a ServiceControl row and no
    // ServiceInstall row and is shown as "controlled only".
    // ======================================================

    // List columns keep their items separated by [~]; the editor shows
    // one per line. Blank lines in the editor are dropped on the way out
    // so the "[~]" separator never ends up dangling at the start/end of
    // the value.
    static string SvcListToLines(string packed)
        => string.Join("\n", packed.Split(new[] { "[~]" }, StringSplitOptions.None).Where(x => x.Length > 0));

    /// <summary>
    /// Example: "a\r\n\r\n b " gives "a[~]b"; stray carriage returns are removed before splitting.
    /// </summary>
    static string SvcLinesToList(string lines)
        => string.Join("[~]",
            lines.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0));

    /// <summary>
    /// A missing column reads as "" and a non-numeric ServiceType, StartType or ErrorControl reads
    /// as 0.
    /// </summary>
    static SvcData ReadSvcRow(DataRow r)
    {
        string C(string c) => r.Table.Columns.Contains(c) ? Cv(r[c]) : "";
        int I(string c) => int.TryParse(C(c), out var v) ? v : 0;
        // ServiceType 0x10 or 0 gives OwnProcess true and 0x20 gives false. ErrorControl is split
        // so that, for example, 1 | SvcErrorVital reads back as ErrorControl 1 with Vital true.
        int type = I("ServiceType"), err = I("ErrorControl");
        return new SvcData
        {
            Key = C("ServiceInstall"), Name = C("Name"), DisplayName = C("DisplayName"),
            Description = C("Description"), Component = C("Component_"),
            Arguments = C("Arguments"), StartName = C("StartName"), Password = C("Password"),
            LoadOrderGroup = C("LoadOrderGroup"),
            Dependencies = SvcListToLines(C("Dependencies")),
            OwnProcess = (type & 0x20) == 0,                 // default = own process
            Interactive = (type & SvcInteractive) != 0,
            StartType = I("StartType"),
            ErrorControl = err & ~SvcErrorVital,
            Vital = (err & SvcErrorVital) != 0
        };
    }

    /// <summary>
    /// Required columns are written even when empty, while empty optional ones become DBNull.
    /// </summary>
    static void WriteSvcRow(DataRow r, SvcData d)
    {
        void Put(string c, string v, bool required)
        {
            if (r.Table.Columns.Contains(c)) r[c] = (v.Length == 0 && !required) ? DBNull.Value : v;
        }
        Put("ServiceInstall", d.Key, true);
        Put("Name", d.Name, true);
        Put("DisplayName", d.DisplayName, false);
        Put("Description", d.Description, false);
        Put("Component_", d.Component, true);
        Put("Arguments", d.Arguments, false);
        Put("StartName", d.StartName, false);
        Put("Password", d.Password, false);
        Put("LoadOrderGroup", d.LoadOrderGroup, false);
        Put("Dependencies", SvcLinesToList(d.Dependencies), false);
        // Only the process-type bit and the interactive bit are rebuilt, so any other ServiceType
        // bits the row held are not written back. Example: own process plus interactive gives 0x10
        // | SvcInteractive.
        int type = (d.OwnProcess ? 0x10 : 0x20) | (d.Interactive ? SvcInteractive : 0);
        Put("ServiceType", type.ToString(), true);
        Put("StartType", d.StartType.ToString(), true);
        Put("ErrorControl", (d.ErrorControl | (d.Vital ? SvcErrorVital : 0)).ToString(), true);
    }

    static SvcCtlData ReadSvcCtlRow(DataRow r)
    {
        string C(string c) => r.Table.Columns.Contains(c) ? Cv(r[c]) : "";
        // A missing or non-numeric Event reads as 0, meaning no actions. Each flag maps to one
        // bit, with uninstall-time delete held in SvcEvtUninstallDelete.
        var ev = int.TryParse(C("Event"), out var n) ? n : 0;
        // A blank Wait reads as "wait"; only an explicit 0 turns it off.
        string wait = C("Wait");
        return new SvcCtlData
        {
            Key = C("ServiceControl"), Name = C("Name"), Component = C("Component_"),
            Arguments = SvcListToLines(C("Arguments")),
            StartInstall   = (ev & 0x0001) != 0,
            StopInstall    = (ev & 0x0002) != 0,
            DeleteInstall  = (ev & 0x0008) != 0,
            StartUninstall = (ev & 0x0010) != 0,
            StopUninstall  = (ev & 0x0020) != 0,
            DeleteUninstall= (ev & SvcEvtUninstallDelete) != 0,
            Wait = wait.Length == 0 || wait != "0"
        };
    }

    /// <summary>
    /// Inverse of the Event decoding. Example: start on install plus stop on uninstall gives 0x0001
    /// | 0x0020 = 0x21, stored as "33".
    /// </summary>
    static int SvcCtlEvents(SvcCtlData d)
        => (d.StartInstall ? 0x0001 : 0) | (d.StopInstall ? 0x0002 : 0)
         | (d.DeleteInstall ? 0x0008 : 0)
         | (d.StartUninstall ? 0x0010 : 0) | (d.StopUninstall ? 0x0020 : 0)
         | (d.DeleteUninstall ? SvcEvtUninstallDelete : 0);

    static void WriteSvcCtlRow(DataRow r, SvcCtlData d)
    {
        void Put(string c, string v, bool required)
        {
            if (r.Table.Columns.Contains(c)) r[c] = (v.Length == 0 && !required) ? DBNull.Value : v;
        }
        Put("ServiceControl", d.Key, true);
        Put("Name", d.Name, true);
        Put("Component_", d.Component, true);
        Put("Event", SvcCtlEvents(d).ToString(), true);
        Put("Arguments", SvcLinesToList(d.Arguments), false);
        // Wait is always written as "1" or "0", never left blank.
        Put("Wait", d.Wait ? "1" : "0", true);
    }

    void ShowServicesForm(TableState svcSt)
    {
        _svcSt = svcSt;
        // The ServiceControl table is fetched alongside ServiceInstall so both can be grouped, and
        // it may be null.
        _svcCtlSt = EnsureTableCached("ServiceControl");

        // ServiceName → (install row, control row, extra control rows).
        // Rows are keyed by name and sorted, not by ServiceInstall/Component_.
        var byName = new Dictionary<string, SvcItem>(StringComparer.OrdinalIgnoreCase);
        SvcItem Node(string name)
        {
            // Names are compared case-insensitively, so "Svc" and "svc" share one node.
            if (!byName.TryGetValue(name, out var it)) { it = new SvcItem(name, ""); byName[name] = it; }
            return it;
        }
        foreach (DataRow r in svcSt.Data.Rows)
        {
            if (r.RowState == DataRowState.Deleted) continue;
            string nm = Cv(r["Name"]);
            // If two install rows share a name, the later one replaces the earlier as InstallRow.
            if (nm.Length > 0) Node(nm).InstallRow = r;
        }
        if (_svcCtlSt != null)
            foreach (DataRow r in _svcCtlSt.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                string nm = Cv(r["Name"]);
                if (nm.Length == 0) continue;
                var it = Node(nm);
                // The first control row for a name becomes the editable one, and further rows are
                // only counted in ExtraControlRows.
                if (it.ControlRow == null) it.ControlRow = r;
                else it.ExtraControlRows++;
            }

        var items = byName.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Summaries are computed once here from the rows; later edits do not change them until the
        // form is rebuilt.
        foreach (var it in items) it.Update(it.Name, SvcSummary(it));

        var root = new SvcItem("Services",
            items.Count == 1 ? "1 service" : $"{items.Count} services")
            { IsRoot = true, IsExpanded = true };
        foreach (var it in items) root.Children.Add(it);
        if (SvcTree != null)
            SvcTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<SvcItem> { root };
        if (SvcCount != null) SvcCount.Text = root.Summary;

        ClearSvcEditor();
        if (FormServicesPanel != null) FormServicesPanel.Visibility = Visibility.Visible;
        // Selecting the first service fires SvcTree_SelectedItemChanged, which opens its editor.
        if (root.Children.Count > 0) root.Children[0].IsSelected = true;
    }

    static string SvcSummary(SvcItem it)
    {
        var parts = new List<string>();
        if (it.InstallRow != null)
        {
            var d = ReadSvcRow(it.InstallRow);
            // StartType 2 reads as automatic and 4 as disabled, and every other value, including 3
            // and a missing 0, reads as manual.
            parts.Add(d.StartType switch { 2 => "automatic", 4 => "disabled", _ => "manual" });
            if (d.Interactive) parts.Add("interactive");
        }
        else parts.Add("controlled only, not installed by this package");
        if (it.ControlRow != null)
        {
            var c = ReadSvcCtlRow(it.ControlRow);
            var acts = new List<string>();
            // Only install-time actions are listed. Example: StartType 2 with start and stop on
            // install gives "automatic  ·  on install: start/stop".
            if (c.StartInstall) acts.Add("start"); if (c.StopInstall) acts.Add("stop"); if (c.DeleteInstall) acts.Add("delete");
            if (acts.Count > 0) parts.Add("on install: " + string.Join("/", acts));
        }
        return string.Join("  ·  ", parts);
    }

    void SvcTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The root node and a cleared selection both end with _svcSel null, since ClearSvcEditor
        // resets it.
        _svcSel = e.NewValue as SvcItem;
        if (_svcSel != null && !_svcSel.IsRoot) ShowSvcEditor(_svcSel);
        else ClearSvcEditor();
    }

    void ClearSvcEditor()
    {
        _svcSel = null;
        if (SvcEditorHost != null) SvcEditorHost.Content = null;
    }

    void SvcMenu_Opened(object sender, RoutedEventArgs e)
    {
        var it = SvcTree?.SelectedItem as SvcItem;
        // Mirrors the environment menu: New applies when nothing or the root is selected, and
        // Delete only applies to a service node.
        bool editing = it != null && !it.IsRoot;
        SetMenuItemEnabled(MiSvcNew, !editing);
        SetMenuItemEnabled(MiSvcDelete, editing);
    }
}
