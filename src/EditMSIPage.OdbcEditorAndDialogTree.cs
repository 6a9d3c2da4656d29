/*
 * Builds two editing panes over the MSI tables held in memory, and every change goes straight into
 * their DataRows. For an ODBC tree item, ShowOdbcEditor generates a label/input grid and hooks
 * each input to a local Commit, which writes trimmed values back into the item's row.
 * BindOdbcAttributes then shows the matching attribute rows through a filtered DataView, and the
 * add and delete handlers change that table and rebind it. For dialogs, ShowDialogsForm rebuilds
 * the whole Dialog/Control tree from the tables, and each new or delete handler edits rows, calls
 * UpdateEditCount, rebuilds the tree and, when it adds a row, calls SelectDlgNode to select it.
 * The _odbcEditorLoading flag blocks write-back while a form is being built, and _dlgSt keeps the
 * Dialog table that was shown last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ═════════ the ODBC table editor ═════════
        //
        // Per-item editor for the ODBC tables (ODBCDriver, ODBCTranslator, ODBCDataSource, ODBCAttribute): a ScrollViewer hosts the generated form.

        private void ShowOdbcEditor(OdbcItem item)
        {
            // Without a host or a row it returns at once, so the editor that was showing before
            // stays in place.
            if (OdbcEditorHost == null || item.Row == null) return;
            // Commit checks this flag and returns while it is set, so events raised while the form
            // is being built write nothing into the row.
            _odbcEditorLoading = true;
            var row = item.Row;
            // Each brush is looked up in the application theme, with a fixed colour as fallback
            // when the resource is missing.
            var inputBg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            var inputBrd = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            var lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var inputFg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            // There are two columns: labels sit in a fixed 118-pixel column, and inputs fill the
            // rest.
            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // rr is the next free grid row. AddRow appends an auto-height row, puts the label in
            // column 0 and the input in column 1, then advances rr, so fields appear in the order
            // they are added.
            int rr = 0;
            void AddRow(string label, UIElement input)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = label + ":", FontSize = 11.5, Foreground = lblFg,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 5, 10, 5)
                };
                Grid.SetRow(lbl, rr); Grid.SetColumn(lbl, 0); grid.Children.Add(lbl);
                Grid.SetRow(input, rr); Grid.SetColumn(input, 1); grid.Children.Add(input);
                rr++;
            }
            // ComboBox with the theme's brushes applied (!important, or they'll stay light mode on the dark theme).
            ComboBox Combo(string text) => new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4), IsEditable = true,
                Background = inputBg, Foreground = inputFg, BorderBrush = inputBrd, Text = text
            };

            // Description. On drivers it is the key the data sources use to name their driver.
            (Border descBorder, TextBox descBox) = MakeRoundedField(Col(row, "Description"), inputBg, inputBrd, inputFg, false, null, "📁", "Browse");
            // Only drivers get this warning, because data sources refer to a driver by its
            // Description text.
            if (item.Kind == OdbcKind.Driver) descBox.ToolTip = "Data sources point at a driver by this text, so changing it breaks any DSN that names the old description.";
            AddRow("Description", descBorder);

            // Component.
            var compBox = Combo(Col(row, "Component_"));
            // The first element of each pair from KeysFrom fills the list, and the box stays
            // editable, so a value that is not listed can still be typed.
            foreach (var (key, _) in KeysFrom("Component", "Component")) compBox.Items.Add(key);
            AddRow("Component", RoundWrapControl(compBox, inputBg, inputBrd));

            // Driver-side file references.
            ComboBox fileBox = null, setupBox = null, drvBox = null, regBox = null;
            // Drivers and translators get the two file pickers. Every other kind falls to the else
            // branch and gets the driver and registration inputs instead.
            if (item.Kind == OdbcKind.Driver || item.Kind == OdbcKind.Translator)
            {
                // The file list is built once from the Value of each pair and then fills both the
                // driver-file box and the setup-file box.
                var fileKeys = KeysFrom("File", "File").Select(x => x.Value).ToList();
                fileBox = Combo(Col(row, "File_"));
                foreach (string k in fileKeys) fileBox.Items.Add(k);
                fileBox.ToolTip = "The driver DLL, as a key from the File table.";
                AddRow("Driver file", RoundWrapControl(fileBox, inputBg, inputBrd));
                setupBox = Combo(Col(row, "File_Setup"));
                foreach (string k in fileKeys) setupBox.Items.Add(k);
                setupBox.ToolTip = "Setup DLL. Blank means the driver file handles setup itself.";
                AddRow("Setup file", RoundWrapControl(setupBox, inputBg, inputBrd));
            }
            else
            {
                // Data source: driver description and registration.
                drvBox = Combo(Col(row, "DriverDescription"));
                // Driver choices come from the cached ODBCDriver table, skipping deleted rows and
                // blank descriptions.
                var drvTbl = EnsureTableCached("ODBCDriver");
                if (drvTbl != null)
                    foreach (DataRow dr in drvTbl.Data.Rows)
                        if (dr.RowState != DataRowState.Deleted)
                        {
                            string d = Col(dr, "Description");
                            if (d != null && d.Length > 0) drvBox.Items.Add(d);
                        }
                drvBox.ToolTip = "Matched against the driver's Description text, not its key. It may also name a driver already installed on the machine.";
                AddRow("Uses driver", RoundWrapControl(drvBox, inputBg, inputBrd));
                // Unlike the boxes built by Combo, this one is not editable, so only the two
                // tagged items can be chosen.
                regBox = new ComboBox
                {
                    FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                    Background = inputBg, Foreground = inputFg, BorderBrush = inputBrd
                };
                regBox.Items.Add(new ComboBoxItem { Content = "Per machine (system DSN)", Tag = 0 });
                regBox.Items.Add(new ComboBoxItem { Content = "Per user", Tag = 1 });
                // Any stored value other than "1", empty included, shows as per machine.
                regBox.SelectedIndex = Col(row, "Registration") == "1" ? 1 : 0;
                AddRow("Registration", RoundWrapControl(regBox, inputBg, inputBrd));
            }

            // Wire the write-back.
            descBox.TextChanged += OdbcEdit_Changed;
            foreach (var c in new[] { compBox, fileBox, setupBox, drvBox, regBox })
                if (c != null)
                {
                    c.SelectionChanged += OdbcEdit_Selection;
                    c.LostFocus += OdbcEdit_LostFocus;
                }

            OdbcEditorHost.Content = grid;
            _odbcEditorLoading = false;
            // Attributes are bound after the flag is cleared, once the form is in the host.
            BindOdbcAttributes(item);

            // Each call rewrites every field this form shows, not just the one that changed, then
            // bumps the edit count and rebuilds the tree item's summary.
            void Commit()
            {
                if (_odbcEditorLoading)
                {
                    return;
                }
                // Description and Component_ are required, so an emptied box stores an empty
                // string rather than DBNull.
                Set("Description", descBox.Text.Trim(), true);
                Set("Component_", compBox.Text.Trim(), true);
                if (fileBox != null)
                {
                    Set("File_", fileBox.Text.Trim(), true);
                }
                if (setupBox != null)
                {
                    // File_Setup is optional: a blank box stores DBNull.
                    Set("File_Setup", setupBox.Text.Trim(), false);
                }
                if (drvBox != null)
                {
                    Set("DriverDescription", drvBox.Text.Trim(), true);
                }
                if (regBox != null)
                {
                    // The selected item's Tag is read as int?, and with nothing selected the value
                    // falls back to 0, written as "0".
                    Set("Registration", ((regBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?).GetValueOrDefault().ToString(), true);
                }
                UpdateEditCount();
                string summary;
                // For drivers and translators the summary names the file. For example, a File_ of
                // drvfile gives "file: drvfile", and a blank box gives "file: not set".
                if (item.Kind != OdbcKind.DataSource)
                {
                    string file = fileBox.Text.Trim();
                    summary = "file: " + (file.Length > 0 ? file : "not set");
                }
                else
                {
                    string driver = drvBox.Text.Trim();
                    string scope;
                    // Per user is shown only when the selected Tag is 1. A missing box or missing
                    // selection counts as per machine.
                    if (regBox == null || ((regBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?).GetValueOrDefault() != 1)
                    {
                        scope = "  ·  per machine";
                    }
                    else
                    {
                        scope = "  ·  per user";
                    }
                    summary = "driver: " + (driver.Length > 0 ? driver : "not set") + scope;
                }
                // The item receives the trimmed description and the new summary together.
                item.Update(descBox.Text.Trim(), summary);
            }

            // Set writes only to columns this table's schema has, so a missing column is skipped
            // silently.
            void Set(string col, string value, bool @required = false)
            {
                if (!row.Table.Columns.Contains(col))
                {
                    return;
                }
                // An empty value is stored as-is when required and as DBNull otherwise. For
                // example, Set("File_Setup", "", false) stores DBNull, while Set("Component_", "",
                // true) stores "".
                row[col] = value.Length > 0 || @required ? value : System.DBNull.Value;
            }

            // These local adapters capture this form's row and boxes, so each rebuilt editor's new
            // controls get handlers bound to their own row.
            void OdbcEdit_Changed(object sender, TextChangedEventArgs e) => Commit();
            void OdbcEdit_Selection(object sender, SelectionChangedEventArgs e) => Commit();
            void OdbcEdit_LostFocus(object sender, RoutedEventArgs e) => Commit();
        }

        // The attribute grid under the editor: the attribute table filtered to the selected item. DataView is DataBinding-able, so edits commit straight into the MSI table.
        private void BindOdbcAttributes(OdbcItem item)
        {
            // The view is dropped first so that no early return leaves a view of the previous item
            // behind.
            _odbcAttrView = null;
            if (OdbcAttrGrid == null || item.Row == null) return;
            // OdbcAttrTarget gives the attribute table, its column that points at the owner, and
            // the owner's key column in the item's row. An empty table name means this kind has no
            // attributes.
            var (table, keyCol, parentKeyCol) = OdbcAttrTarget(item.Kind);
            if (table.Length == 0)                        // translators carry no attributes.
            {
                OdbcAttrGrid.ItemsSource = null;
                if (OdbcAttrTitle != null) OdbcAttrTitle.Text = "Attributes - translators do not have any";
                if (OdbcAttrAdd != null) OdbcAttrAdd.IsEnabled = false;
                if (OdbcAttrDel != null) OdbcAttrDel.IsEnabled = false;
                return;
            }
            // The attribute table is created if the package lacks it, so the grid can still be
            // bound.
            var st = EnsureTableOrCreate(table);
            if (st == null) { OdbcAttrGrid.ItemsSource = null; return; }
            string key = Col(item.Row, parentKeyCol);
            // Only the owner's rows are shown, sorted by Attribute name. For example, key column K
            // and owner key Drv1 give the filter K = SqlLit("Drv1").
            _odbcAttrView = new DataView(st.Data)
            {
                RowFilter = keyCol + " = " + SqlLit(key),
                Sort = "Attribute"
            };
            OdbcAttrGrid.ItemsSource = _odbcAttrView;
            // The count is that of the filtered view, so it covers only this item's attributes.
            if (OdbcAttrTitle != null) OdbcAttrTitle.Text = $"Attributes  ({table}, {_odbcAttrView.Count})";
            if (OdbcAttrAdd != null) OdbcAttrAdd.IsEnabled = true;
            if (OdbcAttrDel != null) OdbcAttrDel.IsEnabled = true;
        }

        // + : a new attribute row for the selected item, named by popup.
        private void OdbcAttrAdd_Click(object s, RoutedEventArgs e)
        {
            // The owner comes from the ODBC tree selection, not from the grid.
            var item = OdbcTree?.SelectedItem as OdbcItem;
            if (item?.Row == null) return;
            var (table, keyCol, parentKeyCol) = OdbcAttrTarget(item.Kind);
            if (table.Length == 0) return;
            var st = EnsureTableOrCreate(table);
            if (st == null) return;
            string name = PromptText("New Attribute", "Attribute name", "Attribute");
            if (string.IsNullOrWhiteSpace(name)) return;
            // The duplicate check is ordinal and case-sensitive against the trimmed name, and
            // deleted rows are ignored.
            foreach (DataRow r in st.Data.Rows)
                if (r.RowState != DataRowState.Deleted
                    && string.Equals(Col(r, keyCol), Col(item.Row, parentKeyCol), StringComparison.Ordinal)
                    && string.Equals(Col(r, "Attribute"), name.Trim(), StringComparison.Ordinal))
                { MstMessage(name.Trim() + " already exists.", "New Attribute", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Only the owner key and the Attribute name are filled in. Every other column keeps
            // the DataTable default.
            var newRow = st.Data.NewRow();
            newRow[keyCol] = Col(item.Row, parentKeyCol);
            newRow["Attribute"] = name.Trim();
            // The new row is added only when the same owner has no attribute of the same name.
            st.Data.Rows.Add(newRow);
            UpdateEditCount();
            // Rebinding refreshes the filtered view and the count in the title.
            BindOdbcAttributes(item);
        }

        // - : delete the attribute row selected in the grid.
        private void OdbcAttrDel_Click(object s, RoutedEventArgs e)
        {
            // Only a DataRowView selected in the grid can be deleted.
            if (!(OdbcAttrGrid?.SelectedItem is DataRowView drv)) return;
            var item = OdbcTree?.SelectedItem as OdbcItem;
            if (item == null) return;
            // The state check avoids calling Delete on a row already marked deleted. Rows added in
            // this session are removed outright by Delete.
            if (drv.Row.RowState != DataRowState.Deleted) drv.Row.Delete();
            UpdateEditCount();
            BindOdbcAttributes(item);
        }

        // ═════════ the Dialogs and Controls view ═════════
        //
        // A tree of Dialogs with their Controls, the selected row shown in the right hand pane.

        // Bit values for the type-specific words of the Attributes column, per control Type.
        private static (int Bit, string Meaning)[] CtlTypeBits(string type)
        {
            // Type names are matched case-insensitively, and unknown types get an empty array.
            // Each bit is 65536 or above, so it lies above the low 16 bits of Attributes. For
            // example, a ComboBox whose Attributes has 131072 set reads as "Drop-down list only".
            switch (type.ToLowerInvariant())
            {
                case "text": case "scrollabletext": return new[] {
                    (65536, "Transparent"), (131072, "No prefix"), (262144, "No wrap"),
                    (524288, "Format as size"), (1048576, "User's language") };
                case "edit": case "maskededit": return new[] {
                    (65536, "Multiline"), (2097152, "Password input") };
                case "listbox": case "listview": case "selectiontree": return new[] {
                    (65536, "Sorted") };
                case "combobox": return new[] {
                    (65536, "Sorted"), (131072, "Drop-down list only") };
                case "pushbutton": return new[] {
                    (65536, "Image is a handle"), (262144, "Bitmap"), (524288, "Icon"),
                    (1048576, "Fixed size"), (8388608, "Elevation shield"), (16777216, "Has border") };
                case "checkbox": case "radiobuttongroup": return new[] {
                    (65536, "Image is a handle"), (131072, "Push-like"), (262144, "Bitmap"),
                    (524288, "Icon"), (16777216, "Has border") };
                case "icon": case "bitmap": return new[] {
                    (65536, "Image is a handle"), (1048576, "Fixed size") };
                case "volumecostlist": case "directorycombo": case "directorylist": case "volumeselectcombo": return new[] {
                    (65536, "Removable drives"), (131072, "Fixed drives"), (262144, "Network drives"),
                    (524288, "CD-ROM drives"), (1048576, "RAM disks"), (2097152, "Floppy drives") };
                default: return Array.Empty<(int, string)>();
            }
        }

        /// <summary>
        /// The tree is rebuilt in full on every call, and _dlgSt records the table so the new and
        /// delete handlers can rebuild it later.
        /// </summary>
        private void ShowDialogsForm(TableState dlgSt)
        {
            _dlgSt = dlgSt;
            var ctlSt = EnsureTableCached("Control");
            // Dialog names are keyed case-insensitively, so a control's Dialog_ finds its dialog
            // whatever the case.
            var dlgItems = new Dictionary<string, DlgItem>(StringComparer.OrdinalIgnoreCase);
            var dlgs = new List<DlgItem>();                       // sorted by name before they go into the tree.
            int controlCount = 0;
            foreach (DataRow r in dlgSt.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // Rows with an empty Dialog name are left out of the tree.
                string n = Col(r, "Dialog"); if (n.Length == 0) continue;
                string title = Col(r, "Title");
                // The summary is "Title  ·  Width x Height". For example, Welcome, 370 and 270
                // give "Welcome  ·  370 x 270", and with no title it is just "370 x 270".
                var di = new DlgItem(DlgKind.Dialog, n, (title.Length > 0 ? title + "  ·  " : "") + Col(r, "Width") + " x " + Col(r, "Height")) { Row = r, DialogName = n };
                // Two names that differ only in case both go in the list, but the later one
                // replaces the earlier in the dictionary, so controls attach to the later dialog.
                dlgItems[n] = di;
                dlgs.Add(di);
            }
            // Controls are added in name order. A control whose Dialog_ names no live dialog is
            // left out and not counted.
            if (ctlSt != null)
                foreach (DataRow r in ctlSt.Data.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted)
                                                     .OrderBy(x => Col(x, "Control"), StringComparer.OrdinalIgnoreCase))
                {
                    string dlgName = Col(r, "Dialog_");
                    if (dlgItems.TryGetValue(dlgName, out var parent))
                    {
                        parent.Children.Add(new DlgItem(DlgKind.Control, Col(r, "Control"), Col(r, "Type")) { Row = r, DialogName = dlgName });
                        controlCount++;
                    }
                }
            dlgs.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // The root has no Row, so selecting it clears the editor, and its summary gives the
            // dialog and control totals.
            var root = new DlgItem(DlgKind.Root, "Dialogs", $"{dlgs.Count} dialog(s), {controlCount} control(s)") { IsExpanded = true };
            foreach (var d in dlgs) root.Children.Add(d);
            // A new collection replaces the old tree each time, so earlier expansion and selection
            // are lost.
            if (DlgTree != null) DlgTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<DlgItem> { root };
            if (DlgCount != null) DlgCount.Text = root.Summary;
            ClearDlgEditor();
            if (FormDialogsPanel != null) FormDialogsPanel.Visibility = Visibility.Visible;
            // The first dialog is marked selected after the editor has been cleared.
            if (root.Children.Count > 0) root.Children[0].IsSelected = true;
        }

        private void DlgTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The root and anything without a Row clear the editor.
            if (e.NewValue is DlgItem d && d.Row != null) ShowDlgEditor(d);
            else ClearDlgEditor();
            // keep the design surface in step while it is showing.
            if (DlgCanvasArea?.Visibility == Visibility.Visible) RenderDlgCanvas();
        }

        private void ClearDlgEditor()
        {
            if (DlgEditorHost != null) DlgEditorHost.Content = null;
            if (DlgSubGrid != null) { DlgSubGrid.ItemsSource = null; DlgSubGrid.Columns.Clear(); }
            if (DlgSubTitle != null) DlgSubTitle.Text = "Behaviour";
        }

        // Right-click menu: "Dialog" on the Dialogs root or with nothing selected, "Control" on a Dialog, Delete on any row.
        private void DlgMenu_Opened(object sender, RoutedEventArgs e)
        {
            var d = DlgTree?.SelectedItem as DlgItem;
            // New Dialog is enabled on the root or with no selection, New Control only on a
            // dialog, and Delete on any node with a row.
            SetMenuItemEnabled(MiDlgNewDialog, d == null || d.Kind == DlgKind.Root);
            SetMenuItemEnabled(MiDlgNewControl, d?.Kind == DlgKind.Dialog);
            SetMenuItemEnabled(MiDlgDelete, d?.Row != null);
        }

        // A fresh Dialog. Only the name is asked for, the rest gets default values.
        private void DlgNewDialog_Click(object sender, RoutedEventArgs e)
        {
            // The Dialog table shown last is used, or the table is created when there is none yet.
            var dlgSt = _dlgSt ?? EnsureTableOrCreate("Dialog");
            if (dlgSt == null) return;
            string name = PromptText("New Dialog", "Dialog name", "MyDialog");
            if (string.IsNullOrWhiteSpace(name)) return;
            // The name is trimmed and sanitized first, so the duplicate check and the stored key
            // use the same string.
            string key = SanitizeKey(name.Trim());
            if (FindLiveRow(dlgSt, "Dialog", key) != null) { MstMessage(key + " already exists.", "New Dialog", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var newRow = dlgSt.Data.NewRow();
            void Put(string col, string v) { if (dlgSt.Data.Columns.Contains(col)) newRow[col] = v; }
            // The Dialog key is written directly, not through Put, so that column must exist.
            newRow["Dialog"] = key;
            // Columns missing from this table's schema are skipped by Put, so a reduced Dialog table
            // still accepts the row.
            Put("HCentering", "50"); Put("VCentering", "50");
            Put("Width", "370"); Put("Height", "270");
            Put("Attributes", "3");            // visible + modal.
            Put("Title", key);
            Put("Control_First", "");
            dlgSt.Data.Rows.Add(newRow);
            // Rebuilding the tree selects its first dialog, and SelectDlgNode then moves the
            // selection to the new one.
            UpdateEditCount(); ShowDialogsForm(dlgSt);
            SelectDlgNode(key, null);
        }

        private void DlgNewControl_Click(object sender, RoutedEventArgs e)
        {
            var it = DlgTree?.SelectedItem as DlgItem;
            if (it == null || it.Kind != DlgKind.Dialog) return;
            var ctlSt = EnsureTableOrCreate("Control");
            if (ctlSt == null) return;
            string name = PromptText("New Control", "Control name", "MyControl");
            if (string.IsNullOrWhiteSpace(name)) return;
            string key = SanitizeKey(name.Trim());
            // Control names are unique per dialog. This check compares Dialog_ and Control
            // ordinally, so the case must match.
            foreach (DataRow r in ctlSt.Data.Rows)
                if (r.RowState != DataRowState.Deleted
                    && string.Equals(Col(r, "Dialog_"), it.DialogName, StringComparison.Ordinal)
                    && string.Equals(Col(r, "Control"), key, StringComparison.Ordinal))
                { MstMessage(key + " already exists.", "New Control", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var newRow = ctlSt.Data.NewRow();
            void Put(string col, string v) { if (ctlSt.Data.Columns.Contains(col)) newRow[col] = v; }
            // Dialog_ takes the tree node's DialogName, which is the Dialog key as stored. It
            // never takes a display title. Like new dialogs, the control name is checked above for
            // an existing row in the same dialog.
            Put("Dialog_", it.DialogName); Put("Control", key);
            Put("Type", "Text");
            Put("X", "10"); Put("Y", "10"); Put("Width", "100"); Put("Height", "17");
            Put("Attributes", "3");                // visible + enabled.
            ctlSt.Data.Rows.Add(newRow);
            // The tree is rebuilt from _dlgSt, which holds a value here because a dialog node
            // could only be selected after ShowDialogsForm ran.
            UpdateEditCount(); ShowDialogsForm(_dlgSt);
            // The parent dialog is expanded and the new control selected.
            SelectDlgNode(it.DialogName, key);
        }

        private void DlgDelete_Click(object sender, RoutedEventArgs e)
        {
            var it = DlgTree?.SelectedItem as DlgItem;
            if (it == null || it.Row == null) return;
            bool isDlg = it.Kind == DlgKind.Dialog;
            // The confirmation wording depends on whether a dialog or a control is being deleted.
            string what = isDlg ? "Delete dialog “" + it.Name + "” with all of its controls, events and conditions?" : "Delete control “" + it.Name + "” and its events and conditions?";
            if (MstMessage(what, "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // a dialog takes its control rows with it, a control takes its sub rows, both checks go by the Dialog key.
            foreach (string t in new[] { "Control", "ControlEvent", "ControlCondition", "EventMapping" })
            {
                var st = EnsureTableCached(t);
                if (st == null) continue;
                // The rows are copied to a list first, because Delete on an added row removes it
                // from the collection being walked.
                foreach (DataRow r in st.Data.Rows.Cast<DataRow>().ToList())
                    if (r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached
                        && string.Equals(Col(r, "Dialog_"), it.DialogName, StringComparison.OrdinalIgnoreCase)
                        && (isDlg || string.Equals(Col(r, t == "Control" ? "Control" : "Control_"), it.Name, StringComparison.OrdinalIgnoreCase)))
                        r.Delete();
            }
            // For a control, its own row was already marked deleted in the loop above, so the
            // state check stops a second Delete.
            if (it.Row.RowState != DataRowState.Deleted) it.Row.Delete();
            // After the rebuild the first dialog is selected again.
            UpdateEditCount(); ShowDialogsForm(_dlgSt);
        }

        // Selects the tree node matching the given names, expanding its Dialog first.
        private void SelectDlgNode(string dialog, string control)
        {
            // Search starts under each root and stops at the first dialog whose name matches,
            // ignoring case.
            var source = DlgTree?.ItemsSource;
            if (source == null) return;
            foreach (var root in source.OfType<DlgItem>())
            {
                foreach (var dlgNode in root.Children)
                {
                    if (!string.Equals(dlgNode.Name, dialog, StringComparison.OrdinalIgnoreCase)) continue;
                    // A null control selects the dialog itself. Otherwise the dialog is expanded
                    // first so the control node can be shown.
                    if (control == null) { dlgNode.IsSelected = true; return; }
                    dlgNode.IsExpanded = true;
                    foreach (var c in dlgNode.Children)
                        if (string.Equals(c.Name, control, StringComparison.OrdinalIgnoreCase)) { c.IsSelected = true; return; }
                    // If no control of that name is found under the matching dialog, nothing is
                    // selected and the search ends without checking later dialogs.
                    return;
                }
            }
        }
    }
}
