/*
 * Edits the open MSI's ServiceInstall, ServiceControl, IniFile and RemoveIniFile tables through
 * two tree-and-form editors, writing each change straight into the DataTable rows and then calling
 * UpdateEditCount. For services, the new and delete handlers add or remove rows and rebuild the
 * tree with ShowServicesForm, while ShowSvcEditor builds a form for one SvcItem whose handlers
 * rewrite its install row and create, update or remove its control row. For INI files, ShowIniForm
 * groups the rows of both tables into a Root, File, Section, Entry tree, and the add and import
 * handlers insert IniFile rows, rebuild that tree and select the new entry. The fields _svcCtlSt,
 * _iniSt and _iniRemoveSt hold table states between handlers; where one is still null the handlers
 * look the table up or create it instead.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        // ---- Services

        private void SvcNew_Click(object sender, RoutedEventArgs e)
        {
            // A cached table state is reused; otherwise the ServiceInstall table is fetched or
            // created, and a null result means the package cannot take a service.
            var st = _svcSt ?? EnsureTableOrCreate("ServiceInstall");
            if (st == null) { MstMessage("This MSI has no ServiceInstall table.", "New Service", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Names are gathered case-insensitively so that a new default name never differs from
            // an existing one only by case.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Deleted rows are skipped because their values can no longer be read through the
            // normal row indexer; if the table has no Name column the set stays empty.
            foreach (DataRow r in st.Data.Rows)
                if (r.RowState != DataRowState.Deleted && st.Data.Columns.Contains("Name"))
                {
                    var n = Cv(r["Name"]);
                    if (n.Length > 0) existing.Add(n);
                }
            var name = "MyService";
            // The numbering starts at 2, so with MyService and MyService2 already present the loop
            // tries MyService2, then MyService3, and stops there.
            for (int i = 2; existing.Contains(name); i++) name = "MyService" + i;

            // The new row's key is derived from the chosen name, passed through SanitizeKey and
            // then UniqueKey against this table, and the component defaults to whatever
            // FirstComponentKey returns.
            var d = new SvcData
            {
                Key = UniqueKey(st.Data, "ServiceInstall", SanitizeKey("svc_" + name)),
                Name = name, DisplayName = name,
                Component = FirstComponentKey()
            };
            // The row is filled before it is added to the table, so it enters the table already
            // holding the service's values.
            var newRow = st.Data.NewRow();
            WriteSvcRow(newRow, d);
            st.Data.Rows.Add(newRow);
            UpdateEditCount();
            // The whole services tree is rebuilt from the tables, so the new row appears as an
            // item before SelectSvcByName looks for it.
            ShowServicesForm(st);
            SelectSvcByName(name);
        }

        private void SvcDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only a real service can be deleted; the root node and an empty selection return at
            // once.
            if (SvcTree?.SelectedItem is not SvcItem it || it.IsRoot) return;
            var st = _svcSt ?? EnsureTableCached("ServiceInstall");
            if (st == null) return;
            if (MstMessage($"Delete service “{it.Name}”, including its control row?",
                    "Delete Service", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Both rows of the service go together, and each is checked first so a row that is
            // already deleted, or absent, is left alone.
            if (it.InstallRow != null && it.InstallRow.RowState != DataRowState.Deleted)
                it.InstallRow.Delete();
            if (it.ControlRow != null && it.ControlRow.RowState != DataRowState.Deleted)
                it.ControlRow.Delete();
            UpdateEditCount();
            // Rebuilding the form drops the deleted rows from the tree, because it only reads rows
            // that are not deleted.
            ShowServicesForm(st);
        }

        private void SelectSvcByName(string name)
        {
            // Only the children of each root are searched, and every root on the way is expanded
            // so the selected child is visible.
            if (SvcTree?.ItemsSource is not System.Collections.IEnumerable roots) return;
            foreach (var o in roots)
            {
                if (o is not SvcItem root) continue;
                root.IsExpanded = true;
                // The first case-insensitive name match wins and the search ends there, so with
                // duplicate names only the first is selected.
                foreach (var c in root.Children)
                    if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                        { c.IsSelected = true; return; }
            }
        }

        /// <summary>
        /// Builds the editor for one service as a two-column grid, wires each control to
        /// SvcSettingChanged, and shows it in SvcEditorHost.
        /// </summary>
        private void ShowSvcEditor(SvcItem it)
        {
            if (SvcEditorHost == null) return;
            // The flag stays set until the grid is in the host, so any change event raised while
            // the form is being built is ignored by SvcSettingChanged.
            _svcEditorLoading = true;
            // Theme brushes fall back to fixed colours when the application has no such resource.
            Brush boxBg = Application.Current.TryFindResource("InputBgBrush")       as Brush ?? Brushes.White;
            Brush boxBdr = Application.Current.TryFindResource("BorderMainBrush")    as Brush ?? Brushes.Gray;
            Brush lblFg  = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            Brush valFg  = Application.Current.TryFindResource("TextPrimaryBrush")   as Brush ?? Brushes.Black;

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // rr is the next free grid row; SvcRow and SvcHeading each add one row definition and
            // advance it.
            int rr = 0;

            // A service that is only controlled, with no install row, gets no install fields, and
            // those control variables stay null.
            var installData = it.InstallRow != null ? ReadSvcRow(it.InstallRow) : null;
            TextBox? dispBox = null, descBox = null, argBox = null, acctBox = null, pwdBox = null,
                     grpBox = null, depBox = null, svcNameBox = null;
            ComboBox? compBox = null, procBox = null, startBox = null, errBox = null;
            CheckBox? cInteractive = null, cVital = null;

            if (installData != null)
            {
                // ---- Install settings
                SvcHeading("Install settings");

                (var nameBorder, svcNameBox) = MakeRoundedField(installData.Name, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                svcNameBox.ToolTip = "The service name Windows registers, as used by sc.exe and net start. Not the friendly name shown in services.msc.";
                // The true argument marks the label with a red asterisk.
                SvcRow("Service name", nameBorder, true);
                (var dispBorder, dispBox) = MakeRoundedField(installData.DisplayName, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                SvcRow("Display name", dispBorder);
                (var descBorder, descBox) = MakeRoundedField(installData.Description, boxBg, boxBdr, valFg, true, null, "📁", "Browse");
                SvcRow("Description", descBorder);

                // Component is a free-typed name in the column and almost always one
                // of the package's own, so it is offered as a combo but not locked to
                // the list - a component the grid does not know about yet is a real thing.
                compBox = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), IsEditable = true,
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr, Text = installData.Component };
                // Offers every key of the Component table, while the editable combo still accepts
                // a name not in the list.
                foreach (var (key, _) in KeysFrom("Component", "Component")) compBox.Items.Add(key);
                compBox.ToolTip = "The service executable must be this component's key path.";
                // Typed text in an editable combo raises no SelectionChanged, so the LostFocus
                // handler further down writes this value on its own.
                SvcRow("Component", RoundWrapControl(compBox, boxBg, boxBdr), true);

                (var argBorder, argBox) = MakeRoundedField(installData.Arguments, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                SvcRow("Arguments", argBorder);

                // Each combo item's Tag carries the table value, so a true OwnProcess selects 16
                // and anything else selects 32.
                procBox = SvcChoiceCombo(new[] { (16, "Runs in its own process"), (32, "Shares a process with other services") }, installData.OwnProcess ? 16 : 32);
                SvcRow("Service type", RoundWrapControl(procBox, boxBg, boxBdr), true);
                // A StartType not among 2, 3 and 4 falls back to the first option in
                // SvcChoiceCombo.
                startBox = SvcChoiceCombo(new[] { (2, "Automatic (starts at boot)"), (3, "Manual (started on demand)"), (4, "Disabled") }, installData.StartType);
                SvcRow("Start type", RoundWrapControl(startBox, boxBg, boxBdr), true);
                errBox = SvcChoiceCombo(new[] { (0, "Ignore a start failure"), (1, "Log a start failure and carry on"), (3, "Critical: restart or fail the boot") }, installData.ErrorControl);
                SvcRow("On failure", RoundWrapControl(errBox, boxBg, boxBdr), true);

                (var acctBorder, acctBox) = MakeRoundedField(installData.StartName, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                acctBox.ToolTip = "Blank runs as LocalSystem. Otherwise DOMAIN\\User, NT AUTHORITY\\LocalService or NT AUTHORITY\\NetworkService.";
                SvcRow("Run as", acctBorder);
                (var pwdBorder, pwdBox) = MakeRoundedField(installData.Password, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                SvcRow("Password", pwdBorder);
                (var grpBorder, grpBox) = MakeRoundedField(installData.LoadOrderGroup, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                SvcRow("Load order group", grpBorder);
                (var depBorder, depBox) = MakeRoundedField(installData.Dependencies, boxBg, boxBdr, valFg, true, null, "📁", "Browse");
                depBox.ToolTip = "One per line. Prefix a load-order group with + to depend on the group rather than on a service. Stored as a [~] separated list.";
                SvcRow("Depends on", depBorder);

                // WrapPanel rather than two rows: the field column is one narrow
                // column and two checkboxes side by side need nowhere near it.
                cInteractive = SvcCheck("Can interact with the desktop", installData.Interactive);
                cVital = SvcCheck("Failure to start is fatal", installData.Vital);
                var opts = new WrapPanel();
                opts.Children.Add(cInteractive);
                opts.Children.Add(cVital);
                SvcRow("Options", opts);
            }
            else
            {
                SvcHeading("Install settings");
                SvcRow("", new TextBlock { Text = $"This package does not install {it.Name}. It only controls a service that is expected to be there already.", FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap });
            }

            // ---- Control settings
            SvcHeading("Control settings");
            // With no control row the form shows an all-clear event set under the service's name;
            // no row is written until an event is ticked.
            var controlData = it.ControlRow == null
                ? new SvcCtlData { Name = it.Name }
                : ReadSvcCtlRow(it.ControlRow!);

            var cStartI = SvcCheck("Start on install", controlData.StartInstall);
            var cStopI = SvcCheck("Stop on install", controlData.StopInstall);
            var cDelI = SvcCheck("Delete on install", controlData.DeleteInstall);
            var cStartU = SvcCheck("Start on uninstall", controlData.StartUninstall);
            var cStopU = SvcCheck("Stop on uninstall", controlData.StopUninstall);
            var cDelU = SvcCheck("Delete on uninstall", controlData.DeleteUninstall);
            var eventsPanel = new WrapPanel();
            // All six event checkboxes share one WrapPanel, so they flow side by side within the
            // field column.
            foreach (var cb in new[] { cStartI!, cStopI!, cDelI!, cStartU!, cStopU!, cDelU! }) eventsPanel.Children.Add(cb);
            SvcRow("Events", eventsPanel);

            var (ctlArgBorder, ctlArgBox) = MakeRoundedField(controlData.Arguments, boxBg, boxBdr, valFg, true, null, "📁", "Browse");
            ctlArgBox.ToolTip = "Passed to the service when it is started. One per line; stored as a [~] list.";
            SvcRow("Start arguments", ctlArgBorder);
            var cWait = SvcCheck("Wait for the service to settle", controlData.Wait);
            SvcRow("", cWait);

            // Only the first ServiceControl row for the name is bound to this form; the note tells
            // the user the count of the rest.
            if (it.ExtraControlRows > 0)
            {
                SvcRow("", new TextBlock
                {
                    Text = $"{it.ExtraControlRows} further ServiceControl row(s) exist for this name. " +
                           "This editor changes the first; the rest are in the Tables view.",
                    FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap
                });
            }

            // This read-only line shows the raw column values after each edit and is refreshed by
            // RefreshSvcControlStates.
            var rawText = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Consolas"),
                Foreground = lblFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            SvcRow("Table values", rawText);

            // Handlers are attached only after every control holds its loaded value; the null
            // checks skip the install fields of a control-only service.
            foreach (var tb in new[] { svcNameBox, dispBox, descBox, argBox, acctBox, pwdBox, grpBox, depBox, ctlArgBox })
                if (tb != null) tb.TextChanged += SvcField_Changed;
            foreach (var cb in new[] { compBox, procBox, startBox, errBox })
                if (cb != null) cb.SelectionChanged += (_, _) => SvcSettingChanged();
            // The LostFocus write goes through SetRowValue, which does nothing when the service
            // has no install row or when the text is unchanged.
            if (compBox != null)
                compBox.LostFocus += (_, _) =>
                    SetRowValue(it.InstallRow, "Component_", (compBox.Text ?? "").Trim(), "svc-comp", it.ServiceInstallKey);
            foreach (var cb in new[] { cInteractive, cVital, cStartI, cStopI, cDelI, cStartU, cStopU, cDelU, cWait })
                if (cb != null) { cb.Checked += (_, _) => SvcSettingChanged(); cb.Unchecked += (_, _) => SvcSettingChanged(); }

            // Assigning Content replaces any editor shown for the previously selected service.
            SvcEditorHost.Content = grid;
            _svcEditorLoading = false;
            // Fills the raw-values line once from the rows as loaded.
            RefreshSvcControlStates();

            // Adds one labelled field in a new auto-height grid row, with the label in column 0
            // and the field in column 1.
            void SvcRow(string label, FrameworkElement field, bool required = false)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    TextWrapping = System.Windows.TextWrapping.Wrap };
                l.Inlines.Add(new Run(label));
                if (required)
                    l.Inlines.Add(new Run(" *") { Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), FontWeight = FontWeights.Bold });
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1); grid.Children.Add(l); grid.Children.Add(field); rr++;
            }

            // A heading spans both columns; the first one gets no top margin, and later ones get
            // 14 to separate the groups.
            void SvcHeading(string text)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var h = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = valFg,
                    Margin = new Thickness(0, rr == 0 ? 0 : 14, 0, 2) };
                Grid.SetRow(h, rr); Grid.SetColumn(h, 0); Grid.SetColumnSpan(h, 2);
                grid.Children.Add(h); rr++;
            }

            // Builds a fixed-choice combo whose items carry their integer value in Tag, selecting
            // the option that matches current or else index 0.
            ComboBox SvcChoiceCombo((int Val, string Text)[] opts, int current)
            {
                var c = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr };
                foreach (var (val, text) in opts)
                    c.Items.Add(new ComboBoxItem { Content = text, Tag = val });
                // Example: with options 2, 3 and 4 and current 3, idx is 1, so Manual is selected.
                int idx = Array.FindIndex(opts, x => x.Val == current);
                c.SelectedIndex = idx >= 0 ? idx : 0;
                return c;
            }

            CheckBox SvcCheck(string label, bool on)
            {
                return new CheckBox { Content = label, IsChecked = on,
                    Foreground = valFg, FontSize = 12, MinWidth = 168, Margin = new Thickness(0, 5, 10, 5),
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            }

            // Rebuilds the whole install and control data from every control on each change,
            // rather than patching one column at a time.
            void SvcSettingChanged()
            {
                // Events raised while the form is loading would otherwise write the freshly loaded
                // values back into the rows.
                if (_svcEditorLoading) return;

                string name = it.Name;
                // Both tests hold together, since installData is only read when InstallRow is set;
                // they leave the install boxes non-null inside the block.
                if (it.InstallRow is not null && installData is not null)
                {
                    // A blank service name keeps the loaded one.
                    name = svcNameBox.Text.Trim();
                    if (name.Length == 0) name = it.Name;

                    // Text values are trimmed except Arguments, Password and Dependencies, which
                    // are written exactly as typed.
                    var data = new SvcData
                    {
                        Key = installData.Key,
                        Name = name,
                        DisplayName = dispBox.Text.Trim(),
                        Description = descBox.Text.Trim(),
                        Component = compBox.Text.Trim(),
                        Arguments = argBox.Text,
                        StartName = acctBox.Text.Trim(),
                        Password = pwdBox.Text,
                        LoadOrderGroup = grpBox.Text.Trim(),
                        Dependencies = depBox.Text,
                        OwnProcess = ((procBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 16) == 16,
                        Interactive = cInteractive.IsChecked == true,
                        StartType = (startBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 3,
                        ErrorControl = (errBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 1,
                        Vital = cVital.IsChecked == true,
                    };
                    WriteSvcRow(it.InstallRow, data);
                }

                // ServiceControl. If the service has none, one is created as soon as any
                // event is ticked; if every event is cleared, the existing row is removed.
                {
                    // The key starts as the one that was loaded; the cases below replace it when a
                    // row is created or when the existing row already has a key.
                    var ctl = new SvcCtlData
                    {
                        Key = controlData.Key,
                        Name = name,
                        // With an install row the Component box above is the source of truth.
                        Component = it.InstallRow is not null && compBox is not null
                            ? compBox.Text.Trim() : controlData.Component,
                        Arguments = ctlArgBox.Text,
                        StartInstall   = cStartI.IsChecked == true, StopInstall   = cStopI.IsChecked == true, DeleteInstall   = cDelI.IsChecked == true,
                        StartUninstall = cStartU.IsChecked == true, StopUninstall = cStopU.IsChecked == true, DeleteUninstall = cDelU.IsChecked == true,
                        Wait = cWait.IsChecked == true,
                    };
                    // Three cases follow: no row and some event ticked creates a row; a row with
                    // no events left is deleted; a row with events is rewritten.
                    if (it.ControlRow is null && SvcCtlEvents(ctl) != 0)
                    {
                        // The created or found ServiceControl table is kept in _svcCtlSt, so later
                        // edits reuse it without another lookup.
                        var st = _svcCtlSt ?? EnsureTableOrCreate("ServiceControl");
                        if (st is not null)
                        {
                            _svcCtlSt = st;
                            // The new key is built from the name the service was loaded with, not
                            // from any name just typed.
                            ctl.Key = UniqueKey(st.Data, "ServiceControl", SanitizeKey($"ctl_{it.Name}"));
                            if (ctl.Component.Length == 0) ctl.Component = FirstComponentKey();
                            var row = st.Data.NewRow();
                            WriteSvcCtlRow(row, ctl);
                            st.Data.Rows.Add(row);
                            // The item now points at the new row, so the next change takes the
                            // rewrite branch and does not create a second row.
                            it.ControlRow = row;
                        }
                    }
                    else if (it.ControlRow is not null)
                    {
                        if (SvcCtlEvents(ctl) == 0)
                        {
                            // Clearing the reference means that ticking an event again creates a
                            // fresh row through the first branch.
                            if (it.ControlRow.RowState != DataRowState.Deleted) it.ControlRow.Delete();
                            it.ControlRow = null;
                        }
                        else
                        {
                            // Keep the row's own key. If there is no key at all, fall back to
                            // a fresh one based on the service name.
                            string curKey = it.ControlRow.Table.Columns.Contains("ServiceControl")
                                ? Cv(it.ControlRow["ServiceControl"]) : "";
                            if (curKey.Length > 0)
                                ctl.Key = curKey;
                            else if (ctl.Key.Length == 0)
                            {
                                var st = _svcCtlSt ?? EnsureTableOrCreate("ServiceControl");
                                ctl.Key = st is not null ? UniqueKey(st.Data, "ServiceControl", SanitizeKey($"ctl_{it.Name}"))
                                                         : SanitizeKey($"ctl_{it.Name}");
                            }
                            // An empty component is filled from FirstComponentKey here, in the
                            // same way as for a newly created row.
                            if (ctl.Component.Length == 0) ctl.Component = FirstComponentKey();
                            WriteSvcCtlRow(it.ControlRow, ctl);
                        }
                    }
                }

                UpdateEditCount();
                // The tree item takes the possibly changed name and a new summary, so the tree
                // label follows the edit.
                it.Update(name, SvcSummary(it));
                RefreshSvcControlStates();
            }

            void RefreshSvcControlStates()
            {
                // Reads the stored columns of the install row, not the controls, so the line shows
                // what was actually written.
                string table = it.InstallRow is not null ? $"ServiceType {Cv(it.InstallRow["ServiceType"])}  StartType {Cv(it.InstallRow["StartType"])}  ErrorControl {Cv(it.InstallRow["ErrorControl"])}" : "no ServiceInstall row";
                rawText.Text = $"{table}\nEvent {(it.ControlRow is not null ? Cv(it.ControlRow["Event"]) : "no ServiceControl row")}";
            }

            // Adapts TextChanged to the shared handler so all text boxes go through one path.
            void SvcField_Changed(object s, TextChangedEventArgs a) => SvcSettingChanged();
        }

        /// <summary>
        /// Writes one field of an editor straight into its row, for typed text that raises no
        /// change event of its own. A missing or deleted row, a column the table lacks or an
        /// unchanged value writes nothing; tag and id name the field and its item in the status line.
        /// </summary>
        private void SetRowValue(DataRow? row, string col, string val, string tag, string id)
        {
            // Cv normalises the stored value before comparing, so writing the same text twice
            // changes nothing and does not raise the edit count.
            if (row == null || row.RowState == DataRowState.Deleted || !row.Table.Columns.Contains(col) || Cv(row[col]) == val) return;
            row[col] = val;
            UpdateEditCount();
            // The status line reads like "svcKey: Component_ set to “X” (svc-comp).", with the id
            // first and the tag last.
            if (TxtStatus != null) TxtStatus.Text = $"{id}: {col} set to “{val}” ({tag}).";
        }

        // ---- INI files

        // IniFile.Action: 0 sets the line, 1 creates it only if absent, 3 appends a tag.
        // RemoveIniFile.Action: 2 removes the line, 4 removes a tag.
        private static bool IniActionRemoves(int a) => a is 2 or 4;
        /// <summary>
        /// Removing actions, 2 and 4, belong to RemoveIniFile, and all other values belong to
        /// IniFile.
        /// </summary>
        private static string IniTableFor(int a) => IniActionRemoves(a) ? "RemoveIniFile" : "IniFile";

        /// <summary>
        /// Any value not listed, 0 included, is shown as "set".
        /// </summary>
        private static string IniActionText(int a) => a switch
        {
            1 => "create if absent",
            2 => "remove entry",
            3 => "append tag",
            4 => "remove tag",
            _ => "set"
        };
        /// <summary>
        /// The primary key column is named after its table, so the Key property takes it, while the
        /// table's Key column becomes the entry's Name.
        /// </summary>
        private static IniData ReadIniRow(DataRow r, bool inRemoveTable)
        {
            // A column the table lacks reads as an empty string instead of throwing.
            string C(string c) => r.Table.Columns.Contains(c) ? Cv(r[c]) : "";
            return new IniData
            {
                Key = C(inRemoveTable ? "RemoveIniFile" : "IniFile"), FileName = C("FileName"), DirProperty = C("DirProperty"),
                Section = C("Section"), Name = C("Key"), Value = C("Value"),
                Action = int.TryParse(C("Action"), out var a) ? a : 0, Component = C("Component_")
            };
        }
        /// <summary>
        /// Writes each IniData field to its column through SetOrClear, passing for each column
        /// whether it is marked as required.
        /// </summary>
        private static void WriteIniRow(DataRow r, IniData d, bool inRemoveTable)
        {
            string idCol = inRemoveTable ? "RemoveIniFile" : "IniFile";
            Set(idCol, d.Key, true, r);
            Set("FileName", d.FileName, true, r);
            Set("DirProperty", d.DirProperty, false, r);
            Set("Section", d.Section, true, r);
            Set("Key", d.Name, true, r);
            // Value is marked required only in IniFile and only when Action is not 2.
            Set("Value", d.Value, !inRemoveTable && d.Action != 2, r);
            Set("Action", d.Action.ToString(), true, r);
            Set("Component_", d.Component, true, r);

            static void Set(string col, string value, bool required, DataRow row) => SetOrClear(row, col, value, required);
        }

        /// <summary>
        /// A blank key name shows as "(no key)", as the entry editor labels it.
        /// </summary>
        private static string NormalId(string name) => name.Length > 0 ? name : "(no key)";

        /// <summary>
        /// Adds child under parent, whose level is given, and hands it the file, directory and
        /// section it belongs to, which the rename, add and delete handlers read from any node. An
        /// entry also learns from its row whether it lives in RemoveIniFile.
        /// </summary>
        private static IniItem CreateItem(IniItem parent, IniItem child, IniLevel level)
        {
            // A file node read from rows carries its name in Name, so FileName is filled from it
            // the first time a section is added under it.
            if (level == IniLevel.File && parent.FileName.Length == 0) parent.FileName = parent.Name;
            child.FileName = parent.FileName;
            child.DirProperty = parent.DirProperty;
            // At file level the child is a section, so its Section is its own name; an entry
            // inherits the section of its parent.
            child.Section = level == IniLevel.File ? child.Name : parent.Section;
            // Only RemoveIniFile has a column of that name, so its presence tells which table the
            // row came from.
            if (child.Row != null) child.InRemoveTable = child.Row.Table.Columns.Contains("RemoveIniFile");
            parent.Children.Add(child);
            return child;
        }

        /// <summary>
        /// Rebuilds the whole INI tree from the non-deleted rows of IniFile and RemoveIniFile and
        /// resets the editor.
        /// </summary>
        private void ShowIniForm(TableState iniSt)
        {
            _iniSt = iniSt;
            _iniRemoveSt = EnsureTableCached("RemoveIniFile");

            // Files are grouped case-insensitively, so rows naming a.ini and A.INI share one file
            // node named after whichever came first.
            var files = new Dictionary<string, IniItem>(StringComparer.OrdinalIgnoreCase);
            var order = new List<IniItem>();
            int total = 0;
            void Place(DataRow r, bool inRemoveTable)
            {
                // total counts every placed row from both tables and becomes the root's summary.
                total++;
                var d = ReadIniRow(r, inRemoveTable);
                if (!files.TryGetValue(d.FileName, out var file))
                {
                    // Only the first file is expanded.
                    file = new IniItem(IniLevel.File, d.FileName, "") { DirProperty = d.DirProperty, IsExpanded = order.Count == 0 };
                    files[d.FileName] = file;
                    order.Add(file);
                }
                // Sections are matched case-insensitively inside their own file, and the first row
                // naming a section creates it.
                IniItem sec = file.Children.FirstOrDefault(c => string.Equals(c.Name, d.Section, StringComparison.OrdinalIgnoreCase))
                    ?? CreateItem(file, new IniItem(IniLevel.Section, d.Section, ""), IniLevel.File);
                CreateItem(sec, new IniItem(IniLevel.Entry, NormalId(d.Name), IniActionText(d.Action)) { Row = r }, IniLevel.Section);
            }
            // IniFile rows are placed before RemoveIniFile rows, so within a section the set
            // actions come before the removals.
            foreach (DataRow r in iniSt.Data.Rows)
                if (r.RowState != DataRowState.Deleted) Place(r, false);
            if (_iniRemoveSt != null)
                foreach (DataRow r in _iniRemoveSt.Data.Rows)
                    if (r.RowState != DataRowState.Deleted) Place(r, true);
            // Files are shown alphabetically; sections and entries keep the order in which their
            // rows were placed.
            order.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            // Example: three rows give the summary "3 changes", one row gives "1 change", and no
            // rows give "0 changes".
            var root = new IniItem(IniLevel.Root, "INI Files", total == 1 ? "1 change" : $"{total} changes") { IsExpanded = true };
            foreach (var f in order) root.Children.Add(f);
            if (IniTree != null) IniTree.ItemsSource = new ObservableCollection<IniItem> { root };
            if (IniCount != null) IniCount.Text = root.Summary;
            // The editor is emptied first, so a stale form from before the rebuild never stays
            // next to the new tree.
            ClearIniEditor();
            if (FormIniPanel != null) FormIniPanel.Visibility = Visibility.Visible;

            // Picks the first entry of the first section of the first file after sorting; an empty
            // tree selects nothing.
            var first = order.FirstOrDefault()?.Children.FirstOrDefault()?.Children.FirstOrDefault();
            if (first != null) first.IsSelected = true;
        }

        private void IniTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            // Only an entry backed by a row opens the editor; a root, file or section selection
            // clears it.
            if (e.NewValue is IniItem it && it.Level == IniLevel.Entry && it.Row != null)
                ShowIniEditor(it);
            else
                ClearIniEditor();
        }

        private void ClearIniEditor() { if (IniEditorHost != null) IniEditorHost.Content = null; }

        // ---- Add buttons ----

        private void IniMenu_Opened(object sender, RoutedEventArgs e)
        {
            // With nothing selected the menu acts as if the root were selected.
            IniLevel level = (IniTree?.SelectedItem as IniItem)?.Level ?? IniLevel.Root;
            void En(Control c, bool on) => c.IsEnabled = on;
            // New file and import need the root, a new section needs a file, and a new entry needs
            // a section; rename and delete need anything but the root.
            En(MiIniNewFile, level == IniLevel.Root);
            En(MiIniImport, level == IniLevel.Root);
            En(MiIniNewSection, level == IniLevel.File);
            En(MiIniNewEntry, level == IniLevel.Section);
            En(MiIniRename, level != IniLevel.Root);
            En(MiIniDelete, level != IniLevel.Root);
            En(MiIniSep, level is IniLevel.File or IniLevel.Section);
        }

        private void AddIniEntry(string fileName, string dirProperty, string section, string key)
        {
            // Every new entry goes into IniFile, never into RemoveIniFile.
            var st = _iniSt ?? EnsureTableOrCreate("IniFile");
            if (st == null) { MstMessage("This MSI has no IniFile table.", "New INI Entry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // A new entry has Action 0, an empty value and the component from FirstComponentKey,
            // and its row key is built from the entry name.
            var d = new IniData
            {
                Key = UniqueKey(st.Data, "IniFile", SanitizeKey("ini_" + key)),
                FileName = fileName, DirProperty = dirProperty, Section = section,
                Name = key, Value = "", Action = 0, Component = FirstComponentKey()
            };
            var r = st.Data.NewRow();
            WriteIniRow(r, d, false);
            st.Data.Rows.Add(r);

            UpdateEditCount();
            // The tree is rebuilt from the tables, so the new entry exists as a node before it is
            // selected.
            ShowIniForm(st);
            SelectIniEntry(fileName, section, key);
        }

        private static string UniqueIniName(HashSet<string> used, string baseName, bool isFileName)
        {
            // A free name is returned as it is; otherwise a number from 2 up is inserted before
            // the extension.
            if (!used.Contains(baseName)) return baseName;
            string stem = baseName, ext = "";
            if (isFileName)
            {
                int dot = baseName.LastIndexOf('.');
                // Example: settings.ini in use gives settings2.ini, then settings3.ini; a name
                // whose only dot is first, such as .ini, has no stem split and becomes .ini2.
                if (dot > 0) { stem = baseName.Substring(0, dot); ext = baseName.Substring(dot); }
            }
            // The search stops after 999, and baseName is then returned as it came in.
            for (int i = 2; i < 1000; i++)
            {
                string name = stem + i + ext;
                if (!used.Contains(name)) return name;
            }
            return baseName;
        }

        /// <summary>
        /// Collects the non-blank values of one IniFile column, filtered by file and section when
        /// these are not null, for UniqueIniName to avoid.
        /// </summary>
        private HashSet<string> IniNamesInUse(string col, string? fileName, string? section)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var st = _iniSt ?? EnsureTableCached("IniFile");
            // Only IniFile is searched; names used in RemoveIniFile are not in the set.
            if (st == null || !st.Data.Columns.Contains(col)) return set;
            foreach (DataRow r in st.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // A null fileName or section means no filter on that column, and the matches are
                // case-insensitive.
                if (fileName != null && !string.Equals(Cv(r["FileName"]), fileName, StringComparison.OrdinalIgnoreCase)) continue;
                if (section != null && !string.Equals(Cv(r["Section"]), section, StringComparison.OrdinalIgnoreCase)) continue;
                string v = Cv(r[col]);
                if (v.Length > 0) set.Add(v);
            }
            return set;
        }

        private void IniNewFile_Click(object sender, RoutedEventArgs e)
            => AddIniEntry(UniqueIniName(IniNamesInUse("FileName", null, null), "settings.ini", true), "", "Settings", "Key");

        private void IniNewSection_Click(object sender, RoutedEventArgs e)
        {
            // A section exists only through its rows, so adding one also adds a first entry named
            // Key.
            if (IniTree?.SelectedItem is not IniItem it || it.Level != IniLevel.File) return;
            AddIniEntry(it.FileName, it.DirProperty,
                UniqueIniName(IniNamesInUse("Section", it.FileName, null), "Settings", false), "Key");
        }

        private void IniNewEntry_Click(object sender, RoutedEventArgs e)
        {
            if (IniTree?.SelectedItem is not IniItem it || it.Level != IniLevel.Section) return;
            // The new key name is made unique only among keys already in this file and section.
            AddIniEntry(it.FileName, it.DirProperty, it.Section!,
                UniqueIniName(IniNamesInUse("Key", it.FileName, it.Section), "Key", false));
        }

        // Reads an existing .ini rather than having the user retype it: one row for
        // each key=value line that sits under a [Section] header.
        private void IniImport_Click(object sender, RoutedEventArgs e)
        {
            // CheckFileExists makes the dialog itself refuse a name that does not exist.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import INI File",
                Filter = "INI files (*.ini)|*.ini|Configuration files (*.cfg;*.conf)|*.cfg;*.conf|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() != true) return;

            string[] lines;
            // Read failures, such as a locked file or missing rights, are reported and end the
            // import without touching the tables.
            try { lines = System.IO.File.ReadAllLines(dlg.FileName); }
            catch (Exception ex)
            {
                MstMessage("That file could not be read.\n\n" + ex.Message, "Import INI File", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var st = _iniSt ?? EnsureTableOrCreate("IniFile");
            if (st == null) { MstMessage("This MSI has no IniFile table.", "Import INI File", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Only the bare file name is kept, with an empty DirProperty, so imported entries
            // carry no directory.
            string fileName = System.IO.Path.GetFileName(dlg.FileName);
            // All imported rows share one component, fetched once before the loop.
            string comp = FirstComponentKey();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entries already in this file under these sections count too, so that
            // importing the same file twice does not stack duplicate lines.
            foreach (DataRow r in st.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // Existing rows are matched on file name alone, whatever their directory property.
                if (!string.Equals(Cv(r["FileName"]), fileName, StringComparison.OrdinalIgnoreCase)) continue;
                // The section and key are joined with a newline, which cannot occur inside a
                // trimmed line, so the pair forms one lookup string.
                seen.Add(Cv(r["Section"]) + "\n" + Cv(r["Key"]));
            }

            string section = "";
            int added = 0, skipped = 0, outside = 0;
            string firstSec = "", firstKey = "";
            foreach (string raw in lines)
            {
                string t = raw.Trim();
                if (t.Length == 0 || t[0] == ';' || t[0] == '#') continue;   // blank or comment
                // A [Name] header switches the current section; an empty header [] leaves the
                // section blank, so the lines under it count as outside.
                if (t[0] == '[' && t[^1] == ']') { section = t.Substring(1, t.Length - 2).Trim(); continue; }

                // Example: "Port = 8080" under [Main] yields section Main, key Port and value
                // 8080; a line with no '=' or starting with '=' is skipped.
                int eq = t.IndexOf('=');
                if (eq <= 0) continue;
                string key = t.Substring(0, eq).Trim();
                string val = t.Substring(eq + 1).Trim();
                if (key.Length == 0) continue;
                // A line above the first [Section] header has no section to be filed under.
                if (section.Length == 0) { outside++; continue; }
                // HashSet.Add returns false for a pair already seen, which catches both existing
                // rows and repeats within the file being imported.
                if (!seen.Add(section + "\n" + key)) { skipped++; continue; }

                var d = new IniData
                {
                    Key = UniqueKey(st.Data, "IniFile", SanitizeKey("ini_" + key)),
                    FileName = fileName, DirProperty = "", Section = section,
                    Name = key, Value = val, Action = 0, Component = comp
                };
                var r = st.Data.NewRow();
                WriteIniRow(r, d, false);
                st.Data.Rows.Add(r);
                // The first imported entry is remembered so the tree can select it after the
                // rebuild.
                if (added == 0) { firstSec = section; firstKey = key; }
                added++;
            }

            // When nothing was added the tables are unchanged, so the edit count and the tree are
            // left as they were.
            if (added == 0)
            {
                MstMessage(skipped > 0
                    ? "Every entry in " + fileName + " is already in this package, so nothing was added."
                    : "No entries were found in " + fileName + ". A line has to sit under a [Section] header and read key=value to be one.",
                    "Import INI File", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            UpdateEditCount();
            ShowIniForm(st);
            SelectIniEntry(fileName, firstSec, firstKey);
            // Example: one entry gives "Imported 1 entry", five give "Imported 5 entries".
            string msg = $"Imported {added} entr" + (added == 1 ? "y" : "ies") + $" from {fileName}.";
            if (skipped > 0) msg += $" {skipped} already in the package, left alone.";
            if (outside > 0) msg += $" {outside} above the first section header, skipped.";
            if (TxtStatus != null) TxtStatus.Text = msg;
        }

        /// <summary>
        /// Lists the live rows that a tree node stands for, drawn from both INI tables, for the
        /// handlers that act on a whole file or section.
        /// </summary>
        private List<DataRow> IniRowsFor(IniItem it)
        {
            var rows = new List<DataRow>();
            // An entry stands only for its own row, and a deleted row gives an empty list. The
            // root never maps to rows; a file maps to every row of it, whatever its section.
            if (it.Level == IniLevel.Entry) { if (it.Row != null && it.Row.RowState != DataRowState.Deleted) rows.Add(it.Row); return rows; }
            if (it.Level == IniLevel.Root) return rows;
            // File and section are compared here with case-sensitive ==, while ShowIniForm groups
            // them case-insensitively.
            var st = _iniSt ?? EnsureTableCached("IniFile");
            if (st != null)
                foreach (DataRow r in st.Data.Rows)
                    if (r.RowState != DataRowState.Deleted
                        && Cv(r["FileName"]) == it.FileName && (it.Level == IniLevel.File || Cv(r["Section"]) == it.Section))
                        rows.Add(r);
            // RemoveIniFile rows come after the IniFile rows in the returned list.
            if (_iniRemoveSt != null)
                foreach (DataRow r in _iniRemoveSt.Data.Rows)
                    if (r.RowState != DataRowState.Deleted
                        && Cv(r["FileName"]) == it.FileName && (it.Level == IniLevel.File || Cv(r["Section"]) == it.Section))
                        rows.Add(r);
            return rows;
        }
    }
}
