/*
 * Holds the live state of the MSI edit page's item editors (certificate, driver, driver flags,
 * firewall rule), a permissions dialog, and the fields of a registry value editor. In each editor,
 * control events lead to one recompute method. It reads every field, rebuilds the install and
 * uninstall command strings, and writes them into the item's CustomAction rows when the table has
 * the column. It then asks the page to recount edits, refreshes the item's list summary and
 * redraws a preview text. Per-editor loading flags on the page make these handlers return early
 * while fields are being filled. The permissions dialog keeps a list of user entries and a current
 * entry, and it redraws its name list and rights checkboxes through delegates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ---- certificate editor ----------------------------------------------------------------------
        private sealed partial class CertEditorScope
        {
            // commit false only draws the preview, leaving the rows as they are.
            internal void OnCertFieldChanged(bool commit = true)
            {
                // Returns while the page is filling the editor's fields, so setting the first
                // values does not write rows or count edits; it also returns when the item has no
                // install row to write into.
                if (page._certEditorLoading || item.AddRow == null) return;
                // MachineStore is true unless the selected scope item's tag is exactly "user", so
                // no selection means the machine store; Store falls back to "Root" when nothing is
                // selected or the tag is not a string.
                var data = new CertData
                {
                    Key = item.Key,
                    File = fileB.Text.Trim(),
                    Store = (storeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Root",
                    MachineStore = ((scopeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string) != "user",
                    RemoveBy = remB.Text.Trim(),
                };
                string addCmd = BuildCertAdd(data), delCmd = BuildCertDel(data);
                // The custom action type follows the scope, so the machine and current-user cases
                // get different types, matching the preview's wording about impersonation.
                int t = data.MachineStore ? CertCaSystem : CertCaUser;
                // Local writer that skips a missing row and any column the table lacks; it
                // captures t, so both rows get the same type.
                void Set(DataRow r, string target)
                {
                    if (r == null) return;
                    if (r.Table.Columns.Contains("Target")) r["Target"] = target;
                    if (r.Table.Columns.Contains("Type")) r["Type"] = t.ToString();
                }
                // Only a commit writes the rows and recounts edits; the summary and preview below
                // are refreshed on either path.
                if (commit)
                {
                    Set(item.AddRow, addCmd); Set(item.DelRow, delCmd);
                    page.UpdateEditCount();
                }
                // When no store tag matches, FirstOrDefault yields a default tuple whose Item2 is
                // null, so the raw tag is shown through the ?? below.
                string storeName = CertStores.FirstOrDefault(x => x.Item1 == data.Store).Item2;
                // The title shows only the file name, so "C:\certs\ca.cer" shows "ca.cer"; blank
                // file text falls back to the item key.
                item.Update(data.File.Length > 0 ? System.IO.Path.GetFileName(data.File) : item.Key,
                    (storeName ?? data.Store) + (data.MachineStore ? "  ·  machine" : "  ·  current user"));
                cmdText.Text = "install    " + addCmd + "\nuninstall  " + delCmd
                    + $"\n\nCustomAction type {t}, source SystemFolder, deferred "
                    + (data.MachineStore ? "without impersonation so it runs as SYSTEM and reaches the machine store"
                                         : "impersonated so it reaches the installing user's own store");
            }

            /// <summary>
            /// The four change handlers below all recompute with commit left true, so every edit is
            /// written to the rows.
            /// </summary>
            internal void OnFileTextChanged(object sender, TextChangedEventArgs e) => OnCertFieldChanged();

            internal void OnRemoveByTextChanged(object sender, TextChangedEventArgs e) => OnCertFieldChanged();

            internal void OnScopeSelectionChanged(object sender, SelectionChangedEventArgs e) => OnCertFieldChanged();

            internal void OnStoreSelectionChanged(object sender, SelectionChangedEventArgs e) => OnCertFieldChanged();
        }

        // One labelled row of a detail form: the label in column 0, the field in column 1.
        private static void AddDetailRow(Grid grid, ref int rr, string label, UIElement field, Brush lblFg)
        {
            // Each call appends one Auto row and puts the label and field at index rr, then
            // increments rr through the ref, so the caller's counter stays equal to the next free
            // row.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = VerticalAlignment.Top };
            // The margin is set only when the field is a FrameworkElement; other elements keep
            // their own spacing.
            if (field is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(lbl, rr); Grid.SetColumn(lbl, 0);
            Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(field);
            rr++;
        }

        // ---- driver editor ---------------------------------------------------------------------------
        private sealed class DriverEditorScope
        {
            /// <summary>
            /// The caller fills these before wiring the handlers; d0 is the data the editor opened
            /// with, and it serves only as the picker's starting path.
            /// </summary>
            public Brush lblFg;
            public EditMSIPage page;
            public DrvItem item;
            public DrvData d0;
            public TextBox infB;
            public CheckBox cSub;
            public CheckBox cRemove;
            public TextBlock cmdText;

            internal TextBlock Note(string t) =>
                new TextBlock { Text = t, FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap };

            /// <summary>
            /// The picker starts from the INF the editor opened with, not from the current text.
            /// </summary>
            internal string PickInf() => page.PickFileFromPackage("Select a file", d0.Inf);

            internal void OnDrvFieldChanged()
            {
                if (page._drvEditorLoading || item.AddRow == null) return;
                var d = new DrvData { Key = item.Key, Inf = infB.Text.Trim(),
                    Subdirs = cSub.IsChecked == true, RemoveOnUninstall = cRemove.IsChecked == true };
                // The install row is rewritten on every change; its Target is the only column
                // touched here.
                if (item.AddRow.Table.Columns.Contains("Target")) item.AddRow["Target"] = BuildDrvAdd(d);
                // Uses the page's cached CustomAction table if there is one, otherwise ensures the
                // table; if ca is still null, no uninstall row can be created.
                var ca = page._drvCaSt ?? page.EnsureTableOrCreate("CustomAction");
                // There are three cases. With remove checked and no row, it creates the uninstall
                // CustomAction row and sequence entry. With remove cleared and a row present, it
                // deletes both. Otherwise it refreshes the existing row's Target.
                if (d.RemoveOnUninstall && item.DelRow == null && ca != null)
                {   // turn the uninstall dispatcher on
                    var row = ca.Data.NewRow();
                    row["Action"] = DrvDelPrefix + d.Key;
                    if (ca.Data.Columns.Contains("Type")) row["Type"] = DrvCaType.ToString();
                    if (ca.Data.Columns.Contains("Source")) row["Source"] = "SystemFolder";
                    if (ca.Data.Columns.Contains("Target")) row["Target"] = BuildDrvDel(d);
                    ca.Data.Rows.Add(row);
                    // Keeping the new row on the item is how later calls see the uninstall action
                    // as on, so a second change does not add a duplicate row.
                    item.DelRow = row;
                    // Places the action at InstallInitialize with the condition REMOVE="ALL", so
                    // it runs only on a full uninstall.
                    page.PlaceTaskAction(DrvDelPrefix + d.Key, "InstallInitialize", "REMOVE=\"ALL\"");
                }
                else if (!d.RemoveOnUninstall && item.DelRow != null)
                {   // turn it off
                    var seq = page.EnsureTableCached("InstallExecuteSequence");
                    var r = seq == null ? null : FindCaSeqRow(seq, DrvDelPrefix + d.Key);
                    // Both deletes skip rows already marked deleted, so repeated toggling does not
                    // delete a row twice.
                    if (r != null && r.RowState != DataRowState.Deleted) r.Delete();
                    if (item.DelRow.RowState != DataRowState.Deleted) item.DelRow.Delete();
                    // Clearing the reference lets a later check of Remove create a fresh row.
                    item.DelRow = null;
                }
                else if (item.DelRow != null && item.DelRow.Table.Columns.Contains("Target")) item.DelRow["Target"] = BuildDrvDel(d);
                page.UpdateEditCount();
                string inf = d.Inf;
                // Keeps only the part after the last backslash or slash, so "drivers\net\x.inf"
                // becomes "x.inf"; text without a separator is kept whole.
                int sl = inf.LastIndexOfAny(new[] { '\\', '/' });
                if (sl >= 0) inf = inf.Substring(sl + 1);
                item.Update(inf.Length > 0 ? inf : item.Key, d.Subdirs ? "with subfolders" : "single INF");
                cmdText.Text = "install    " + BuildDrvAdd(d)
                    + (d.RemoveOnUninstall ? "\n\nuninstall  " + BuildDrvDel(d) : "\n\nuninstall  (driver left installed)")
                    + "\n\nCustomAction type 3106, source SystemFolder, deferred without impersonation";
            }

            internal void OnInfTextChanged(object sender, TextChangedEventArgs e) => OnDrvFieldChanged();

            internal void OnSubdirsChecked(object sender, RoutedEventArgs e) => OnDrvFieldChanged();

            internal void OnSubdirsUnchecked(object sender, RoutedEventArgs e) => OnDrvFieldChanged();

            internal void OnRemoveChecked(object sender, RoutedEventArgs e) => OnDrvFieldChanged();

            internal void OnRemoveUnchecked(object sender, RoutedEventArgs e) => OnDrvFieldChanged();
        }

        // ---- driver flags editor ---------------------------------------------------------------------
        private sealed class DriverFlagsScope
        {
            /// <summary>
            /// Each checkbox is paired with its bit; flags is the value the editor opened with.
            /// </summary>
            public List<(CheckBox Box, int Flag)> boxes;
            public int flags;
            public DataRow row;
            public ComboBox compBox;
            public TextBox seqB;
            public TextBlock rawText;
            public DriverEditorScope driver;
            public RoutedEventHandler checkedHandler;
            public RoutedEventHandler uncheckedHandler;

            internal void OnFlagsFieldChanged()
            {
                // Only the page's loading flag is checked; the row is assumed to be set.
                if (driver.page._drvEditorLoading) return;
                // Builds the mask of every bit that has a checkbox, then starts from the loaded
                // bits outside it, so bits with no checkbox are kept. For example, flags 0x13 with
                // boxes for 0x1 and 0x2, both unchecked, gives known 0x3 and value 0x10.
                int known = 0;
                foreach (var (_, flag) in boxes) known |= flag;
                int value = flags & ~known;
                foreach (var (box, flag) in boxes)
                    if (box.IsChecked == true) value |= flag;
                if (row.Table.Columns.Contains("Component")) row["Component"] = compBox.Text.Trim();
                if (row.Table.Columns.Contains("Flags")) row["Flags"] = value.ToString();
                if (row.Table.Columns.Contains("Sequence"))
                    row["Sequence"] = seqB.Text.Trim().Length > 0 ? seqB.Text.Trim() : (object)DBNull.Value;
                driver.page.UpdateEditCount();
                // With value 19 and sequence 5, the summary reads "flags 19  ·  sequence 5".
                driver.item.Update(compBox.Text.Trim(), $"flags {value}"
                    + (seqB.Text.Trim().Length > 0 ? "  ·  sequence " + seqB.Text.Trim() : ""));
                // Shows decimal and hex, so 19 appears as "Flags 19  (0x13)".
                rawText.Text = $"Flags {value}  (0x{value:X})";
            }

            internal void OnComponentSelectionChanged(object sender, SelectionChangedEventArgs e) => OnFlagsFieldChanged();

            /// <summary>
            /// Losing focus catches text typed into the component box, which a selection change
            /// does not report.
            /// </summary>
            internal void OnComponentLostFocus(object sender, RoutedEventArgs e) => OnFlagsFieldChanged();

            internal void OnSequenceTextChanged(object sender, TextChangedEventArgs e) => OnFlagsFieldChanged();

            internal void OnFlagChecked(object sender, RoutedEventArgs e) => OnFlagsFieldChanged();

            internal void OnFlagUnchecked(object sender, RoutedEventArgs e) => OnFlagsFieldChanged();
        }

        // ---- firewall rule editor --------------------------------------------------------------------
        private sealed class FirewallEditorScope
        {
            /// <summary>
            /// grid and rr are the form being built and its next row index; the brushes style the
            /// controls the helpers create; the two event handler fields hold delegates the scope
            /// keeps.
            /// </summary>
            public Grid grid;
            public Brush lblFg;
            public int rr;
            public Brush boxBg;
            public Brush valFg;
            public Brush boxBdr;
            public EditMSIPage page;
            public FwData d0;
            public FwItem item;
            public TextBox nameB;
            public ComboBox dirBox;
            public ComboBox actBox;
            public TextBox progB;
            public TextBox portB;
            public TextBox ripB;
            public ComboBox protoBox;
            public TextBox descB;
            public CheckBox cDomain;
            public CheckBox cPrivate;
            public CheckBox cPublic;
            public CheckBox cEnabled;
            public Border portF;
            public TextBlock cmdText;
            public TextChangedEventHandler textHandler;
            public SelectionChangedEventHandler selectionHandler;
            public RoutedEventHandler checkedHandler;
            public RoutedEventHandler uncheckedHandler;

            /// <summary>
            /// Does the same as the page's AddDetailRow, but on this scope's own grid and counter;
            /// it takes a FrameworkElement, so the field's margin is always set.
            /// </summary>
            internal void AddRow(string label, FrameworkElement field)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = VerticalAlignment.Top };
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(lbl, rr); Grid.SetColumn(lbl, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
                grid.Children.Add(lbl);
                grid.Children.Add(field);
                rr++;
            }

            internal TextBlock Note(string t) =>
                new TextBlock { Text = t, FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap };

            internal ComboBox MakeCombo((string Tag, string Text)[] opts, string current)
            {
                var box = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr };
                foreach (var (tag, text) in opts)
                    box.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = text, Tag = tag });
                // Preselects the option whose tag matches current, ignoring case; no match picks
                // the first option.
                int idx = Array.FindIndex(opts, x => string.Equals(x.Tag, current, StringComparison.OrdinalIgnoreCase));
                box.SelectedIndex = idx >= 0 ? idx : 0;
                return box;
            }

            /// <summary>
            /// Browsing starts from the program path the editor opened with.
            /// </summary>
            internal string BrowseProgram() => page.PickFileFromPackage("Select a file", d0.Program);

            internal void UpdateCommands()
            {
                if (page._fwEditorLoading || item.AddRow == null) return;
                // The selections fall back to "in", "allow" and "any" when nothing is selected or
                // the tag is not a string.
                var selDir = (dirBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "in";
                var selAct = (actBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "allow";
                var selProto = (protoBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "any";
                var d = new FwData { Key = item.Key, Name = nameB.Text.Trim(),
                    Direction = selDir,
                    Action = selAct,
                    Program = progB.Text, Ports = portB.Text, RemoteIp = ripB.Text,
                    Protocol = selProto, Description = descB.Text,
                    Domain = cDomain.IsChecked == true, Private = cPrivate.IsChecked == true,
                    Public = cPublic.IsChecked == true, Enabled = cEnabled.IsChecked == true };
                // A blank name returns before any write. The rows, summary and preview keep their
                // last values, and the port field's enabled state is not updated on this path.
                if (d.Name.Length == 0) return;
                // netsh rejects localport= until a protocol is set, so the port field is
                // disabled rather than letting the action fail.
                bool proto = !d.Protocol.Equals("any", StringComparison.OrdinalIgnoreCase);
                // The port box and its frame are dimmed together; the port text is still passed
                // into FwData when disabled.
                portB.IsEnabled = proto;
                portF.Opacity = proto ? 1.0 : 0.5;
                portF.ToolTip = proto ? null : "Choose TCP or UDP before setting ports: netsh will not take a port without one.";
                // Both commands are built first; a null uninstall row is skipped, but the
                // uninstall command still appears in the preview.
                string add = BuildFwAdd(d), del = BuildFwDel(d);
                if (item.AddRow.Table.Columns.Contains("Target")) item.AddRow["Target"] = add;
                if (item.DelRow != null && item.DelRow.Table.Columns.Contains("Target")) item.DelRow["Target"] = del;
                page.UpdateEditCount();
                // With direction "in", action "allow", a protocol P and ports "443", the summary
                // reads "inbound  ·  allow  ·  P 443"; the protocol part is left out when it is
                // "any".
                item.Update(d.Name, d.Direction + "bound  ·  " + d.Action
                    + (proto ? "  ·  " + d.Protocol + (d.Ports.Trim().Length > 0 ? " " + d.Ports.Trim() : "") : ""));
                cmdText.Text = "install    " + add + "\n\nuninstall  " + del
                    + "\n\nCustomAction type 3106, source SystemFolder, deferred without impersonation";
            }

            internal void OnTextChanged(object sender, TextChangedEventArgs e) => UpdateCommands();

            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateCommands();

            internal void OnChecked(object sender, RoutedEventArgs e) => UpdateCommands();

            internal void OnUnchecked(object sender, RoutedEventArgs e) => UpdateCommands();
        }

        // ---- permissions dialog ----------------------------------------------------------------------
        private sealed class PermissionsDialogScope
        {
            /// <summary>
            /// The dialog's state and its controls. cg and r are the grid and its next row; current
            /// is the selected entry or null. The handlers call rebuildNames and showRights rather
            /// than the methods directly. New entries start with addedMask. SetRight keeps only
            /// bits inside fullMask. syncing mutes SetRight, and ok records acceptance.
            /// </summary>
            public Grid cg;
            public Brush lblFg;
            public int r;
            public List<(PermEntry Entry, Border Row)> rowBorders;
            public PermEntry current;
            public SolidColorBrush selectedBrush;
            public StackPanel namesPanel;
            public List<PermEntry> entries;
            public Action rebuildNames;
            public Action<PermEntry> showRights;
            public Brush valFg;
            public Brush boxBdr;
            public int addedMask;
            public StackPanel rightsPanel;
            public List<(CheckBox Box, int Mask)> named;
            public bool syncing;
            public TextBlock maskText;
            public int fullMask;
            public bool ok;
            public Window win;

            /// <summary>
            /// Each section takes two grid rows, a label row and then the field row, both spanning
            /// two columns; first drops the label's top margin.
            /// </summary>
            internal void AddSection(string text, FrameworkElement field, bool first = false)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, first ? 0 : 10, 0, 4) };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0); Grid.SetColumnSpan(lbl, 2);
                cg.Children.Add(lbl);
                r++;
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(field, r); Grid.SetColumn(field, 0); Grid.SetColumnSpan(field, 2);
                cg.Children.Add(field);
                r++;
            }

            internal void HighlightCurrent()
            {
                // Matches by reference, so two entries with the same user and domain are still
                // highlighted one at a time.
                foreach (var (entry, row) in rowBorders)
                    row.Background = ReferenceEquals(entry, current) ? selectedBrush : Brushes.Transparent;
            }

            internal void RebuildNames()
            {
                // Rebuilds from scratch, clearing the panel and rowBorders so that both stay in
                // step with entries.
                namesPanel.Children.Clear();
                rowBorders.Clear();
                foreach (var entry in entries)
                {
                    var row = new Border { Padding = new Thickness(6, 3, 4, 3), CornerRadius = new CornerRadius(4) };
                    var dock = new DockPanel();
                    var removeBtn = new Button { Content = "✕", Width = 22, Height = 22, FontSize = 10, Cursor = Cursors.Hand,
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = lblFg,
                        ToolTip = "Remove this user" };
                    // Removing the current entry selects the first remaining one, or null when the
                    // list is empty; showRights(null) then disables the rights boxes.
                    removeBtn.Click += (s, e) =>
                    {
                        entries.Remove(entry);
                        if (ReferenceEquals(current, entry)) current = entries.Count > 0 ? entries[0] : null;
                        rebuildNames();
                        showRights(current);
                    };
                    DockPanel.SetDock(removeBtn, Dock.Right);
                    dock.Children.Add(removeBtn);
                    var domBox = DomainBox(entry);
                    DockPanel.SetDock(domBox, Dock.Left);
                    dock.Children.Add(domBox);
                    var userBox = new TextBox { Text = entry.User, FontSize = 12, Foreground = valFg,
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                        Padding = new Thickness(6, 2, 4, 2), VerticalContentAlignment = VerticalAlignment.Center,
                        ToolTip = "User or group name, resolved on the target machine at install time." };
                    // The edit writes straight into the entry without rebuilding, so the box keeps
                    // focus while typing.
                    userBox.TextChanged += (s, e) => entry.User = userBox.Text;
                    dock.Children.Add(userBox);
                    row.Child = dock;
                    // Clicking the row or focusing either text box makes this entry current and
                    // shows its rights.
                    row.MouseLeftButtonDown += (s, e) => { current = entry; HighlightCurrent(); showRights(entry); };
                    domBox.GotFocus += (s, e) => { current = entry; HighlightCurrent(); showRights(entry); };
                    userBox.GotFocus += (s, e) => { current = entry; HighlightCurrent(); showRights(entry); };
                    rowBorders.Add((entry, row));
                    namesPanel.Children.Add(row);
                }
                // Reapplies the highlight after the rebuild, because the new borders start without
                // a background.
                HighlightCurrent();
            }

            // One name's Domain field.
            internal TextBox DomainBox(PermEntry entry)
            {
                var domBox = new TextBox { Text = entry.Domain, Width = 150, FontSize = 12, Foreground = valFg,
                    Background = Brushes.Transparent, BorderBrush = boxBdr, BorderThickness = new Thickness(0, 0, 1, 0),
                    Padding = new Thickness(4, 2, 4, 2), VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = "Domain or machine name. Leave blank for Everyone, Administrators, and other well-known names, which Windows Installer resolves on its own." };
                // The domain text writes straight into the entry as it changes.
                domBox.TextChanged += (s, e) => entry.Domain = domBox.Text;
                return domBox;
            }

            internal void OnAddClick(object sender, RoutedEventArgs e)
            {
                // A new entry starts as "Everyone" with addedMask and becomes current before the
                // list is redrawn, so it shows highlighted.
                var entry = new PermEntry { User = "Everyone", Permission = addedMask };
                entries.Add(entry);
                current = entry;
                rebuildNames();
                showRights(entry);
            }

            internal void AddRight(string text, int mask, string tip)
            {
                var box = new CheckBox { Content = text, FontSize = 12, Foreground = valFg,
                    Margin = new Thickness(0, 0, 0, 5), ToolTip = tip };
                rightsPanel.Children.Add(box);
                // The pair is what ShowRights walks to set each box from the entry's Permission.
                named.Add((box, mask));
            }

            internal void ShowRights(PermEntry entry)
            {
                // While syncing is true, the Checked and Unchecked events raised by setting
                // IsChecked reach SetRight and return at once, instead of rewriting Permission.
                syncing = true;
                bool has = entry != null;
                foreach (var (box, mask) in named)
                {
                    box.IsEnabled = has;
                    // A box is checked only when all of its mask's bits are set, so Permission 0x3
                    // leaves a 0x7 box unchecked.
                    box.IsChecked = has && (entry.Permission & mask) == mask;
                }
                maskText.Text = has ? $"Permission = {entry.Permission} (0x{entry.Permission:X8})" : "Select a name to set its rights.";
                syncing = false;
            }

            internal void SetRight(int mask, bool add)
            {
                if (syncing || current == null) return;
                // Bits outside fullMask are dropped on any toggle. With fullMask 0xFF and
                // Permission 0x100F, clearing mask 0x1 gives 0x0E.
                int p = current.Permission & fullMask;
                if (add) p |= mask;
                else p &= ~mask;
                current.Permission = p;
                // Redraws every box, so boxes whose masks share the changed bits update too.
                showRights(current);
            }

            internal void Accept()
            {
                // ok is set before Close, so the caller reading it after the window closes sees
                // the dialog as accepted.
                ok = true;
                win.Close();
            }

            internal void Cancel()
            {
                // Closing without Accept leaves ok false unless it was already set.
                win.Close();
            }
        }

        /// <summary>
        /// Binds one mask to the dialog, so each rights checkbox's handlers pass their own bits to
        /// SetRight.
        /// </summary>
        private sealed class PermRightToggle
        {
            public int mask;
            public PermissionsDialogScope dialog;

            internal void OnChecked(object sender, RoutedEventArgs e) => dialog.SetRight(mask, true);

            internal void OnUnchecked(object sender, RoutedEventArgs e) => dialog.SetRight(mask, false);
        }

        // ---- value editor ----------------------------------------------------------------------------
        private sealed partial class RegEditorScope
        {
            /// <summary>
            /// Fields of the registry value editor's scope: the page, the label brush, the name and
            /// data boxes, and curType.
            /// </summary>
            public Brush lblFg;
            public EditMSIPage page;
            public TextBox nameBox;
            public string curType;
            public TextBox dataBox;
        }
    }
}
