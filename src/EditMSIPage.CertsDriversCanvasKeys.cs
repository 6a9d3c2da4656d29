/*
 * Turns pointer drags and arrow keys on the dialog canvas into X, Y, Width and Height values on
 * the control's row, then redraws the canvas. It also manages certificate and driver installs,
 * each stored as a pair of CustomAction rows: an add action and a delete action whose names are a
 * fixed prefix plus the same key. The command line in each Target is built by BuildCertAdd,
 * BuildCertDel or the driver builders, and read back by ParseCertCommand or ParseDrvCommand.
 * ShowCertsForm and ShowDriversForm rebuild their whole tree from the live rows after every
 * change. They keep the table in _certCaSt or _drvCaSt so that the later New and Delete handlers
 * edit the same table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace SwiftPack.Views
{
public partial class EditMSIPage : Page {

        // ─────────────────────────────────────────────────────────────────────
        // Dialog composition canvas. MouseMove while a control is grabbed
        // moves -- or, with the corner held, resizes -- it in design units.
        // ─────────────────────────────────────────────────────────────────────
        private void DlgCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A drag needs a grabbed item that has a row and a left button that is still down; a
            // move after the button was released elsewhere changes nothing.
            if (_dlgDragItem?.Row == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var p       = e.GetPosition(DlgCanvas);
            // The pointer offset is measured from the grab point and divided by the canvas scale
            // to give design units, rounded to the nearest one. For example, 30 pixels at scale
            // 1.5 is 20 units.
            var designX = (int)System.Math.Round((p.X - _dlgDragStart.X) / _dlgScale);
            var designY = (int)System.Math.Round((p.Y - _dlgDragStart.Y) / _dlgScale);
            var row     = _dlgDragItem.Row;
            // The offset counts from the grab point, so it is added to the size or position held
            // in _dlgDragW/_dlgDragH/_dlgDragX/_dlgDragY rather than to the row's current value;
            // adding it to the row would compound on every move.
            if (_dlgResizing)
            {
                // A size never falls below 1 unit, and a position (below) never falls below 0.
                // Nothing caps the upper end.
                SetUnit(row, "Width",  System.Math.Max(1, _dlgDragW + designX));
                SetUnit(row, "Height", System.Math.Max(1, _dlgDragH + designY));
            }
            else
            {
                // Dragging left of or above the origin pins the control at 0 instead of storing a
                // negative coordinate.
                SetUnit(row, "X", System.Math.Max(0, _dlgDragX + designX));
                SetUnit(row, "Y", System.Math.Max(0, _dlgDragY + designY));
            }
            // The canvas is redrawn on every move, so the control follows the pointer live.
            RenderDlgCanvas();
        }

        /// <summary>
        /// Values are stored as invariant-free integer text; a table that lacks the column is left
        /// untouched without any error.
        /// </summary>
        private static void SetUnit(DataRow r, string col, int v)
        { if (r.Table.Columns.Contains(col)) r[col] = v.ToString(); }

        /// <summary>
        /// An edit is counted whenever a drag was in progress, even if the pointer never moved. The
        /// drag state is then cleared so that the next MouseMove ignores the control.
        /// </summary>
        private void DlgCanvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_dlgDragItem != null)
                UpdateEditCount();
            _dlgDragItem = null;
            _dlgResizing = false;
            DlgCanvas?.ReleaseMouseCapture();
        }

        // Arrows move a picked control by one design unit, five with Shift;
        // with Ctrl held they resize it instead.
        private void DlgCanvas_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keys act only when the tree's selection is a control item with a row; dialogs and
            // other nodes let the key pass through.
            if (DlgTree?.SelectedItem is not DlgItem { Kind: DlgKind.Control, Row: { } row }) return;
            // Shift selects a step of 5 and Ctrl selects resizing, so Ctrl+Shift resizes by 5
            // units.
            var step  = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? 5 : 1;
            var resizing = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
            var wCol     = resizing ? "Width"  : "X";
            var hCol     = resizing ? "Height" : "Y";
            // For example, with Ctrl held and a Width of 3, Left gives 2, then 1, then stays at 1;
            // without Ctrl, X stops at 0.
            var floor    = resizing ? 1 : 0;

            switch (e.Key)
            {
                case System.Windows.Input.Key.Left:  SetUnit(row, wCol, System.Math.Max(floor, UnitOf(row, wCol) - step)); break;
                case System.Windows.Input.Key.Right: SetUnit(row, wCol, UnitOf(row, wCol) + step); break;
                case System.Windows.Input.Key.Up:    SetUnit(row, hCol, System.Math.Max(floor, UnitOf(row, hCol) - step)); break;
                case System.Windows.Input.Key.Down:  SetUnit(row, hCol, UnitOf(row, hCol) + step); break;
                // Other keys return before Handled is set, so they reach the rest of the page.
                default: return;
            }
            UpdateEditCount();
            RenderDlgCanvas();
            // The key is marked handled only after an arrow has changed the row, so that arrow is
            // not processed any further.
            e.Handled = true;
        }

        // ---------------------------------------------------------------------
        // Certificates
        //
        // Command lines are written here, not left to a person typing into a
        // property: the -user switch and the store name decide where certutil
        // puts the certificate.
        // ---------------------------------------------------------------------

        private static string BuildCertAdd(CertData d) =>
            $"certutil.exe -f{(d.MachineStore ? "" : " -user")} -addstore \"{d.Store}\" \"{d.File}\"";

        /// <summary>
        /// No -f switch here; the certificate is deleted by the RemoveBy value. For example, a user
        /// store "Root" with RemoveBy "MyCert" gives: certutil.exe -user -delstore "Root" "MyCert".
        /// </summary>
        private static string BuildCertDel(CertData d) =>
            $"certutil.exe{(d.MachineStore ? "" : " -user")} -delstore \"{d.Store}\" \"{d.RemoveBy}\"";

        /// <summary>
        /// Reads back what the two builders wrote. Machine scope is assumed unless " -user"
        /// appears. The first quoted string is the store and the second is the file, which for a
        /// delete command is the RemoveBy value (ShowCertEditor relies on this). With fewer quotes,
        /// Store and File keep whatever CertData starts with.
        /// </summary>
        private static CertData ParseCertCommand(string key, string cmd)
        {
            var d = new CertData { Key = key, MachineStore = cmd.IndexOf(" -user", System.StringComparison.OrdinalIgnoreCase) < 0 };
            var q = System.Text.RegularExpressions.Regex.Matches(cmd, "\"([^\"]*)\"");
            if (q.Count >= 1) d.Store = q[0].Groups[1].Value;
            if (q.Count >= 2) d.File  = q[1].Groups[1].Value;
            return d;
        }

        /// <summary>
        /// Rebuilds the certificate tree from scratch on each call, so every create, edit or delete
        /// ends by calling it again.
        /// </summary>
        private void ShowCertsForm(TableState caSt)
        {
            // Remembered so that CertNew_Click and CertDelete_Click work on this same table.
            _certCaSt = caSt;
            var managed = new List<CertItem>();
            var foreign = new List<CertItem>();

            foreach (DataRow r in caSt.Data.Rows)
            {
                // Rows marked deleted are pending removal and are left out of every list and
                // pairing here.
                if (r.RowState == DataRowState.Deleted) continue;
                var action = Col(r, "Action");
                var target = Col(r, "Target");

                if (action.StartsWith(CertAddPrefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The text after the add prefix is the key shared with the delete action; for
                    // example, the prefix followed by "MyCert" gives key "MyCert".
                    var d     = ParseCertCommand(action[CertAddPrefix.Length..], target);
                    // The store tag is shown by its label from CertStores. An unknown tag gives a
                    // default tuple whose label is null, so the raw store name is shown instead.
                    var store = CertStores.FirstOrDefault(x => x.Item1 == d.Store).Item2 ?? d.Store;
                    // The item is named after the certificate file's name; when the command has no
                    // file, the action name is used.
                    managed.Add(new CertItem(CertKind.Managed, d.File.Length > 0 ? Path.GetFileName(d.File) : action,
                        store + (d.MachineStore ? "  ·  machine" : "  ·  current user")) { AddRow = r, Key = d.Key });
                    continue;
                }
                // Delete actions are not listed on their own; the pairing loop below attaches them
                // to their install.
                if (action.StartsWith(CertDelPrefix, System.StringComparison.OrdinalIgnoreCase)) continue;

                // A certificate the package already installs through its own
                // action: shown so it is not overlooked, edited under Custom
                // actions where it lives.
                if (target.IndexOf("certutil", System.StringComparison.OrdinalIgnoreCase) >= 0
                 || target.IndexOf("-addstore", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    foreign.Add(new CertItem(CertKind.Foreign, action, "custom action written elsewhere") { AddRow = r });
            }

            // Pair each install with its removal by the shared key.
            foreach (var c in managed)
                foreach (DataRow r in caSt.Data.Rows)
                    if (r.RowState != DataRowState.Deleted
                        && string.Equals(Col(r, "Action"), CertDelPrefix + c.Key, System.StringComparison.OrdinalIgnoreCase))
                    { c.DelRow = r; break; }

            // Names are sorted case-insensitively, so the tree order does not depend on row order
            // in the table.
            managed.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));

            // Drawn from the rows as they stand right now, so the count never
            // goes stale after a certificate is created, edited or deleted.
            var root = new CertItem(CertKind.Root, "Certificates", managed.Count == 1 ? "1 installed" : $"{managed.Count} installed") { IsExpanded = true };
            // Managed items sit directly under the root. The groups that follow are appended after
            // them, and only when they have children.
            foreach (var c in managed) root.Children.Add(c);

            // Signing certificates carried as MsiDigitalCertificate rows, each
            // with what in the package refers to it.
            var carried = new CertItem(CertKind.Group, "Signing certificates in the package", "") { IsExpanded = true };
            // The table may be absent, in which case no signing certificates are listed.
            var digTable = EnsureTableCached("MsiDigitalCertificate");
            if (digTable is not null)
                foreach (DataRow r in digTable.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    var key = Col(r, "DigitalCertificate");
                    // A row with an empty key is skipped, because the key is what references and
                    // deletions match on.
                    if (key.Length == 0) continue;
                    carried.Children.Add(new CertItem(CertKind.Signing, key, CertUsage(key)) { AddRow = r, Key = key });
                }
            if (carried.Children.Count > 0)
            {
                // The group's summary is set only once its children are counted.
                carried.Update(carried.Name, $"{carried.Children.Count} carried");
                root.Children.Add(carried);
            }

            if (foreign.Count > 0)
            {
                // Certificate actions found in the table but not named with SwiftPack's prefixes
                // are listed for visibility; they are not paired or deleted here.
                var other = new CertItem(CertKind.Group, "Other certutil custom actions", $"{foreign.Count} found, not written by SwiftPack") { IsExpanded = true };
                foreach (var c in foreign) other.Children.Add(c);
                root.Children.Add(other);
            }

            // The tree always has exactly one top node; CertCount repeats the root's summary.
            if (CertTree is not null) CertTree.ItemsSource = new ObservableCollection<CertItem> { root };
            if (CertCount is not null) CertCount.Text = root.Summary;
            // The editor is emptied before a new selection is made, so it never shows an item from
            // the previous tree.
            ClearCertEditor();

            if (FormCertsPanel is not null) FormCertsPanel.Visibility = Visibility.Visible;

            var first = root.Children.FirstOrDefault(c => c.Kind == CertKind.Managed);
            // The first managed certificate in sorted order is marked selected; when there is
            // none, nothing is selected.
            if (first is not null) first.IsSelected = true;
        }

        // What one carried certificate is used for, worked out from the tables
        // that reference certificates; one nothing references is shown as such.
        private string CertUsage(string key)
        {
            // One entry per table, not per row. Check stops at the first row whose
            // DigitalCertificate_ equals the key, ignoring case.
            var uses = new List<string>();
            void Check(string table, string col, string what)
            {
                var t = EnsureTableCached(table);
                // A missing table or column counts as no use, so the result can be "carried but
                // never referenced".
                if (t is null || !t.Data.Columns.Contains(col)) return;
                foreach (DataRow r in t.Data.Rows)
                    if (r.RowState != DataRowState.Deleted && string.Equals(Col(r, col), key, System.StringComparison.OrdinalIgnoreCase))
                    { uses.Add(what); return; }
            }
            // For example, a key referenced only by MsiPackageCertificate yields "signs the
            // package"; keys referenced by both patches and the package list the two uses joined
            // by a dot.
            Check("MsiPatchCertificate",   "DigitalCertificate_", "signs patches for this product");
            Check("MsiPackageCertificate", "DigitalCertificate_", "signs the package");
            Check("MsiDigitalSignature",   "DigitalCertificate_", "signs an external cabinet");
            return uses.Count > 0 ? string.Join("  ·  ", uses) : "carried but never referenced";
        }

        private void CertTree_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            // Only items with an AddRow have an editor; the root and the group nodes clear it.
            if (e.NewValue is CertItem { AddRow: not null } c) ShowCertEditor(c);
            else ClearCertEditor();
        }

        private void ClearCertEditor() { if (CertEditorHost is not null) CertEditorHost.Content = null; }

        /// <summary>
        /// New is offered only with nothing or the root selected. Delete is offered only for
        /// managed and signing items, so foreign actions and groups cannot be deleted from this
        /// menu.
        /// </summary>
        private void CertMenu_Opened(object sender, System.Windows.RoutedEventArgs e)
        {
            var sel = CertTree?.SelectedItem as CertItem;
            SetMenuItemEnabled(MiCertNew,    sel is null || sel.Kind == CertKind.Root);
            SetMenuItemEnabled(MiCertDelete, sel is { Kind: CertKind.Managed or CertKind.Signing });
        }

        // A certificate the script installs is two custom actions -- one copies
        // it into the store, one removes it when the package is uninstalled --
        // sequenced after InstallFiles and InstallInitialize.
        private void CertNew_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses the table the form was built from, otherwise fetches or creates CustomAction;
            // when neither is available, nothing happens.
            var caSt = _certCaSt ?? EnsureTableOrCreate("CustomAction");
            if (caSt is null) return;

            // A blank result means the picker was cancelled.
            var file = PickFileFromPackage("Select a file", "");
            if (string.IsNullOrWhiteSpace(file)) return;

            // The actions run from SystemFolder, so the Directory table must
            // declare it for the install to resolve it.
            EnsureSystemFolderDirectories();

            // A file reference written as "[#Key]" is reduced to its key to name the certificate.
            // For example, "[#MyCert.cer]" gives RemoveBy "MyCert", while File keeps the bracketed
            // form for the command line.
            var f = file.Trim();
            var fileRef = f.StartsWith("[#", System.StringComparison.Ordinal) && f.EndsWith("]", System.StringComparison.Ordinal)
                        ? f[2..^1] : f;
            // New certificates default to the machine Root store; the editor can change both.
            var d = new CertData
            {
                File      = f,
                Store     = "Root",
                MachineStore = true,
                RemoveBy  = Path.GetFileNameWithoutExtension(fileRef),
            };
            // Uniqueness is checked on the full add-action name and the prefix is then stripped
            // back off. When the file name yields nothing, "cert" is used.
            d.Key = UniqueKey(caSt.Data, "Action", CertAddPrefix + SanitizeKey(d.RemoveBy.Length > 0 ? d.RemoveBy : "cert"))[CertAddPrefix.Length..];

            // Type, Source and Target are written only when the table has those columns.
            void MakeCa(string action, string target)
            {
                var row = caSt.Data.NewRow();
                row["Action"] = action;
                if (caSt.Data.Columns.Contains("Type"))   row["Type"]   = "3106";
                if (caSt.Data.Columns.Contains("Source")) row["Source"] = "SystemFolder";
                if (caSt.Data.Columns.Contains("Target")) row["Target"] = target;
                caSt.Data.Rows.Add(row);
            }

            // Both rows are added before either is sequenced.
            MakeCa(CertAddPrefix + d.Key, BuildCertAdd(d));
            MakeCa(CertDelPrefix + d.Key, BuildCertDel(d));

            // The conditions use the standard installer properties. The add action runs only when
            // the product is not yet installed, and the delete action runs only on a full removal.
            PlaceTaskAction(CertAddPrefix + d.Key, "InstallFiles",      "NOT Installed");
            PlaceTaskAction(CertDelPrefix + d.Key, "InstallInitialize", "REMOVE=\"ALL\"");

            UpdateEditCount();
            // The form is redrawn, so the new certificate appears and is counted.
            ShowCertsForm(caSt);
        }

        // -------------------------------------------------------------
        // Directories
        //
        // Declares WindowsFolder and SystemFolder under the install root
        // when the Directory table lacks them, so a path into them resolves.
        // -------------------------------------------------------------
        private void EnsureSystemFolderDirectories()
        {
            // The Directory table is created if it is missing; a table without a Directory column
            // is left alone.
            var dirSt = EnsureTableOrCreate("Directory");
            if (dirSt is null || !dirSt.Data.Columns.Contains("Directory")) return;

            // A fresh package names its install root TARGETDIR; a table whose
            // root is something else keeps it rather than gaining a second one.
            var root = TargetDirNode()?.Key ?? "TARGETDIR";

            // Set when a row is added or restored, so the cached directory state is reset only
            // when the table really changed.
            var added = false;
            void Ensure(string key, string parent, string defaultDir)
            {
                // A key that already has a live row is kept as it is, including its parent and
                // DefaultDir.
                if (FindLiveRow(dirSt, "Directory", key) is not null) return;

                // Reuse a row an earlier removal left behind rather than adding
                // a second one for the same key -- an installer build rejects a
                // Directory table with duplicate keys outright.
                if (UndeleteDirRow(dirSt, key) is not null) { added = true; return; }

                // A fresh row is made only when no live row and no deleted row exists for the key.
                var row = dirSt.Data.NewRow();
                row["Directory"] = key;
                if (dirSt.Data.Columns.Contains("Directory_Parent")) row["Directory_Parent"] = parent;
                if (dirSt.Data.Columns.Contains("DefaultDir"))       row["DefaultDir"]       = defaultDir;
                dirSt.Data.Rows.Add(row);
                added = true;
            }
            // WindowsFolder is ensured first because SystemFolder names it as its parent.
            Ensure("WindowsFolder", root,             ".");
            Ensure("SystemFolder",  "WindowsFolder",  "System32");
            // _dirRoots and _dirTreeBuiltFor are reset so that state built from the Directory
            // table before these rows were added is not reused.
            if (added) { _dirRoots = null; _dirTreeBuiltFor = "\0"; }
        }
        private void CertDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only items backed by a row can be deleted; the root and group nodes return at once.
            var item = CertTree?.SelectedItem as CertItem;
            if (item is not { AddRow: not null }) return;
            // When no table is available the deletion still happens, but the form is not redrawn
            // at the end.
            var caSt = _certCaSt ?? EnsureTableCached("CustomAction");

            // A signing certificate is removed together with every row that refers to it, rather
            // than leaving references to a key that no longer exists.
            if (item.Kind == CertKind.Signing)
            {
                if (MstMessage($"Remove certificate “{item.Key}” and everything that refers to it?",
                        "Delete Certificate", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                foreach (var t in new[] { "MsiPatchCertificate", "MsiPackageCertificate", "MsiDigitalSignature" })
                {
                    var st = EnsureTableCached(t);
                    if (st is null || !st.Data.Columns.Contains("DigitalCertificate_")) continue;
                    // The rows are copied into a list first, because deleting a newly added row
                    // removes it from the collection that is being enumerated.
                    foreach (DataRow r in st.Data.Rows.Cast<DataRow>().ToList())
                        if (r.RowState != DataRowState.Deleted && string.Equals(Col(r, "DigitalCertificate_"), item.Key, System.StringComparison.OrdinalIgnoreCase))
                            r.Delete();
                }
                // The certificate's own row goes last, after everything that pointed to it.
                if (item.AddRow.RowState != DataRowState.Deleted) item.AddRow.Delete();
            }
            else
            {
                if (MstMessage($"Delete “{item.Name}” and both of its custom actions?", "Delete Certificate", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // The sequence rows of both actions are removed before the CustomAction rows,
                // matched by action name through FindCaSeqRow.
                foreach (var a in new[] { CertAddPrefix + item.Key, CertDelPrefix + item.Key })
                {
                    var seqSt = EnsureTableCached("InstallExecuteSequence");
                    var row = seqSt is null ? null : FindCaSeqRow(seqSt, a);
                    if (row is not null && row.RowState != DataRowState.Deleted) row.Delete();
                }
                // DelRow is null when the install action never had a paired delete action; only
                // the rows that exist are deleted.
                foreach (var r in new[] { item.AddRow, item.DelRow })
                    if (r is not null && r.RowState != DataRowState.Deleted) r.Delete();
            }

            UpdateEditCount();
            if (caSt is not null) ShowCertsForm(caSt);
        }

        /// <summary>
        /// Builds the editor afresh for each selected item and replaces whatever CertEditorHost
        /// showed before.
        /// </summary>
        private void ShowCertEditor(CertItem item)
        {
            if (CertEditorHost is null || item.AddRow is null) return;
            // Set while the fields are being built and cleared on each of the three return paths
            // below.
            _certEditorLoading = true;

            // Each colour comes from the application's theme resources, with a fixed brush as
            // fallback when the resource is missing.
            var inputBg  = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            var inputBdr = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            var lblFg    = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var inputFg  = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

            var grid = new Grid { Margin = new System.Windows.Thickness(12, 10, 12, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each field call adds one auto-height grid row holding a label in the 118-pixel
            // column and the element in the stretching column, then moves on to the next row.
            int row = 0;
            void field(string label, FrameworkElement el)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                var lb = new TextBlock { Text = label, FontSize = 12, Foreground = lblFg, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 6) };
                Grid.SetRow(lb, row); Grid.SetColumn(lb, 0); grid.Children.Add(lb);
                Grid.SetRow(el, row); Grid.SetColumn(el, 1); grid.Children.Add(el);
                row++;
            }
            // The editor's state, shared with the change handlers below.
            var cert = new CertEditorScope { page = this, grid = grid, lblFg = lblFg, item = item };

            // A carried certificate is a stream in the database; this editor
            // writes SQL, so it can remove one but not replace it -- and says so
            // rather than offering a Browse that could not do anything with the
            // file it returned.
            if (item.Kind == CertKind.Signing)
            {
                // Signing certificates are read-only here; only deleting them is possible.
                field("Key",       new TextBlock { Text = item.Key, FontSize = 12, Foreground = inputFg });
                field("Used for",  cert.Hint(CertUsage(item.Key)));
                field("", cert.Hint("The certificate itself is a binary stream in MsiDigitalCertificate. SwiftPack writes table rows as SQL, which cannot carry a stream, so a certificate can be removed here but not added. To add one, import it with Orca or re-sign the package with the tool that produced it."));
                CertEditorHost.Content = grid;
                _certEditorLoading = false;
                return;
            }

            if (item.Kind == CertKind.Foreign)
            {
                // Foreign actions are shown as their raw name and command, wrapped, without any
                // editable field.
                field("Custom action", new TextBlock { Text = Col(item.AddRow, "Action"), FontSize = 12, Foreground = inputFg, TextWrapping = TextWrapping.Wrap });
                field("Command",       new TextBlock { Text = Col(item.AddRow, "Target"), FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = inputFg, TextWrapping = TextWrapping.Wrap });
                field("", cert.Hint("This package already installs a certificate through its own custom action. Edit it under Custom actions; this view manages only the ones it wrote itself."));
                CertEditorHost.Content = grid;
                _certEditorLoading = false;
                return;
            }

            // The current values are parsed back from the install command, so the editor reflects
            // the row even if it was changed elsewhere.
            var d0 = ParseCertCommand(item.Key, Col(item.AddRow, "Target"));
            // RemoveBy is the second quoted value of the delete command, which ParseCertCommand
            // stores as File; it is empty when no delete action is paired.
            d0.RemoveBy = item.DelRow is null ? "" : ParseCertCommand(item.Key, Col(item.DelRow, "Target")).File;
            cert.d0 = d0;

            var (fileRow, fileB) = MakeRoundedField(d0.File, inputBg, inputBdr, inputFg, false, cert.PickFile, "📁", "Browse");
            fileB.ToolTip = "Path to the .cer on the target machine. Directory properties and [#FileKey] references both work: the command line is resolved when the install script is written.";
            field("Certificate file", fileRow);

            var storeBox = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = inputBg, Foreground = inputFg, BorderBrush = inputBdr };
            foreach (var (tag, label) in CertStores) storeBox.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
            // The store list is matched against the parsed store; an unmatched store falls back to
            // the first entry.
            var si = Array.FindIndex(CertStores, cert.MatchesInitialStore);
            storeBox.SelectedIndex = si >= 0 ? si : 0;
            field("Store", RoundWrapControl(storeBox, inputBg, inputBdr));

            var scopeBox = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = inputBg, Foreground = inputFg, BorderBrush = inputBdr };
            scopeBox.Items.Add(new ComboBoxItem { Content = "Local machine (all users)", Tag = "machine" });
            scopeBox.Items.Add(new ComboBoxItem { Content = "The installing user",      Tag = "user" });
            // Index 0 is the machine store and index 1 the user store, in the order the items were
            // added above.
            scopeBox.SelectedIndex = d0.MachineStore ? 0 : 1;
            field("Install into", RoundWrapControl(scopeBox, inputBg, inputBdr));

            // Unlike the file field, Remove by has no picker action (null), because its value is a
            // certificate name rather than a file.
            var (removeRow, remB) = MakeRoundedField(d0.RemoveBy, inputBg, inputBdr, inputFg, false, null, "📁", "Browse");
            remB.ToolTip = "certutil matches the certificate to delete by common name, serial number or thumbprint. The file name is not enough unless it happens to match.";
            field("Remove by", removeRow);

            // The output shows what will actually run, because the switches are
            // the part a person gets wrong by hand.
            var cmdText = new TextBlock { FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = lblFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            // The command preview starts empty and is filled by the change handler called at the
            // end.
            field("Commands", cmdText);

            (cert.fileB, cert.storeBox, cert.scopeBox, cert.remB, cert.cmdText) = (fileB, storeBox, scopeBox, remB, cmdText);
            // Handlers are attached only after the initial values are set, so loading the fields
            // triggers no change.
            fileB.TextChanged += cert.OnFileTextChanged;
            remB.TextChanged  += cert.OnRemoveByTextChanged;
            storeBox.SelectionChanged += cert.OnStoreSelectionChanged;
            scopeBox.SelectionChanged += cert.OnScopeSelectionChanged;

            CertEditorHost.Content = grid;
            _certEditorLoading = false;
            // The shared change handler runs once without committing, after the loading flag has
            // been cleared.
            cert.OnCertFieldChanged(commit: false);
        }

        // -------------------------------------------------------------
        // Drivers
        //
        // pnputil.exe adds and installs the driver package. Removal is
        // PowerShell's: it finds the published driver whose
        // OriginalFileName matches the INF and deletes it with pnputil.
        // -------------------------------------------------------------
        private static string BuildDrvAdd(DrvData d) =>
            $"pnputil.exe /add-driver \"{d.Inf}\"{(d.Subdirs ? " /subdirs" : "")} /install";

        /// <summary>
        /// The delete command finds the published driver by the INF name alone. For example,
        /// "[#Drv.inf]" and "C:\drivers\Drv.inf" both reduce to "Drv.inf".
        /// </summary>
        private static string BuildDrvDel(DrvData d)
        {
            // Matched on the INF's own file name, so a [#File] reference or a
            // path is reduced to its last part first.
            var inf = d.Inf;
            if (inf.StartsWith("[#", System.StringComparison.Ordinal) && inf.EndsWith("]", System.StringComparison.Ordinal))
                inf = inf[2..^1];
            var slash = inf.LastIndexOfAny(new[] { '\\', '/' });
            if (slash >= 0) inf = inf[(slash + 1)..];
            // Single quotes are doubled so that the name stays inside PowerShell's single-quoted
            // -like pattern; for example, O'Brien.inf becomes O''Brien.inf.
            inf = inf.Replace("'", "''");
            // The pattern '*\name' matches any OriginalFileName ending in a backslash and the INF
            // name; every matching driver is deleted and uninstalled.
            return "powershell.exe -NonInteractive -ExecutionPolicy Bypass -Command \"Get-WindowsDriver -Online | Where-Object { $_.OriginalFileName -like '*\\" + inf + "' } | ForEach-Object { pnputil.exe /delete-driver $_.Driver /uninstall /force }\"";
        }

        /// <summary>
        /// The INF is the quoted value after /add-driver. Subdirs is true if "/subdirs" appears
        /// anywhere in the command, ignoring case.
        /// </summary>
        private static DrvData ParseDrvCommand(string key, string cmd)
        {
            var d = new DrvData { Key = key };
            var m = System.Text.RegularExpressions.Regex.Match(cmd, @"/add-driver\s+""([^""]*)""");
            if (m.Success) d.Inf = m.Groups[1].Value;
            d.Subdirs = cmd.IndexOf("/subdirs", System.StringComparison.OrdinalIgnoreCase) >= 0;
            return d;
        }

        // Whether the package has a custom action that runs MsiProcessDrivers.
        private bool HasDifxProcessDrivers()
        {
            // Matched on the action's name containing MsiProcessDrivers, ignoring case, not on its
            // command.
            var caTable = EnsureTableCached("CustomAction");
            if (caTable is null) return false;
            foreach (System.Data.DataRow r in caTable.Data.Rows)
                if (r.RowState != System.Data.DataRowState.Deleted
                    && Col(r, "Action").IndexOf("MsiProcessDrivers", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Rebuilds the driver tree the same way ShowCertsForm does, remembering the table in
        /// _drvCaSt.
        /// </summary>
        private void ShowDriversForm(TableState caSt)
        {
            _drvCaSt = caSt;
            var managed = new List<DrvItem>();
            var foreign = new List<DrvItem>();

            foreach (DataRow r in caSt.Data.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                var action = Col(r, "Action");
                var target = Col(r, "Target");

                if (action.StartsWith(DrvAddPrefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The key follows the add prefix, and only the last path segment of the INF is
                    // shown as the item's name.
                    var d = ParseDrvCommand(action[DrvAddPrefix.Length..], target);
                    var name = d.Inf;
                    var slash = name.LastIndexOfAny(new[] { '\\', '/' });
                    if (slash >= 0) name = name[(slash + 1)..];
                    managed.Add(new DrvItem(DrvKind.Managed, name.Length > 0 ? name : action, d.Subdirs ? "with subfolders" : "single INF") { AddRow = r, Key = d.Key });
                    continue;
                }
                if (action.StartsWith(DrvDelPrefix, System.StringComparison.OrdinalIgnoreCase)) continue;

                // Any action whose command mentions pnputil, dpinst or /add-driver, and whose name
                // lacks both prefixes, is listed as foreign.
                if (target.IndexOf("pnputil", System.StringComparison.OrdinalIgnoreCase) >= 0
                 || target.IndexOf("dpinst", System.StringComparison.OrdinalIgnoreCase) >= 0
                 || target.IndexOf("/add-driver", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    foreign.Add(new DrvItem(DrvKind.Foreign, action, "custom action written elsewhere") { AddRow = r });
            }

            // Pair each install with its removal by the shared key.
            foreach (var d in managed)
                foreach (DataRow r in caSt.Data.Rows)
                    if (r.RowState != DataRowState.Deleted
                        && string.Equals(Col(r, "Action"), DrvDelPrefix + d.Key, System.StringComparison.OrdinalIgnoreCase))
                    { d.DelRow = r; break; }

            // Sorted by displayed INF name, ignoring case.
            managed.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));

            var root = new DrvItem(DrvKind.Root, "Drivers", managed.Count == 1 ? "1 INF installed" : $"{managed.Count} INFs installed") { IsExpanded = true };
            foreach (var d in managed) root.Children.Add(d);

            // Driver packages listed in MsiDriverPackages; they are only acted
            // on when the package also runs MsiProcessDrivers.
            var carried = new DrvItem(DrvKind.Group, "DIFxApp driver packages", "") { IsExpanded = true };
            var dpTable = EnsureTableCached("MsiDriverPackages");
            if (dpTable is not null)
                foreach (DataRow r in dpTable.Data.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    var comp = Col(r, "Component");
                    if (comp.Length == 0) continue;
                    // Flags are shown as 0 when the column is not a number; the sequence is
                    // appended only when present.
                    carried.Children.Add(new DrvItem(DrvKind.Difx, comp,
                        $"flags {(int.TryParse(Col(r, "Flags"), out var f) ? f : 0)}" + (Col(r, "Sequence") is { Length: > 0 } seq ? "  ·  sequence " + seq : ""))
                        { AddRow = r, Key = comp });
                }
            if (carried.Children.Count > 0)
            {
                // The summary warns when no custom action names MsiProcessDrivers.
                carried.Update(carried.Name, $"{carried.Children.Count} package(s)" + (HasDifxProcessDrivers() ? "" : "  ·  MsiProcessDrivers is missing"));
                root.Children.Add(carried);
            }

            if (foreign.Count > 0)
            {
                var other = new DrvItem(DrvKind.Group, "Other driver custom actions", $"{foreign.Count} found, not written by SwiftPack") { IsExpanded = true };
                foreach (var d in foreign) other.Children.Add(d);
                root.Children.Add(other);
            }

            // As with certificates, the tree has a single root, and the count text repeats its
            // summary.
            if (DrvTree is not null) DrvTree.ItemsSource = new ObservableCollection<DrvItem> { root };
            if (DrvCount is not null) DrvCount.Text = root.Summary;
            ClearDrvEditor();

            if (FormDriversPanel is not null) FormDriversPanel.Visibility = Visibility.Visible;

            var first = root.Children.FirstOrDefault(c => c.Kind == DrvKind.Managed);
            if (first is not null) first.IsSelected = true;
        }

        /// <summary>
        /// Only items with an AddRow open an editor; the root and the group nodes clear it.
        /// </summary>
        private void DrvTree_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is DrvItem { AddRow: not null } d) ShowDrvEditor(d);
            else ClearDrvEditor();
        }
    }
}
