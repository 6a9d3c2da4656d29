/*
 * Edits Windows Installer Upgrade and Component rows on this page, and handles the feature tree's
 * menus and its feature add, edit and delete actions. Upgrade rows go through an UpgradeData
 * value: ReadUpgradeData decodes the row and its Attributes bits, the inline form or the modal
 * prompt edits the value, and WriteUpgradeData with ComputeUpgradeAttributes encodes it back. The
 * component form is two-way. ShowComponentForm fills the controls while _compFormLoading is
 * raised. Handlers that HookComponentForm wires once then call CommitComponentForm for later
 * changes, which rebuilds the row while keeping attribute bits the form does not show. The add,
 * edit and delete handlers and the component commit call UpdateEditCount after changing table
 * data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // Show the operator form for one Upgrade row.
        private void ShowUpgEditor(UpgItem item)
        {
            // Without a host there is nowhere to show the form, so the method returns before
            // reading the row and leaves _upgEditRow unchanged.
            if (UpgEditorHost is null) return;
            // The loading flag is raised before the controls are built and seeded, and it is
            // cleared only after the handlers are attached and the form is in the host.
            _upgEditorLoading = true;
            _upgEditRow = item.Row;
            var d = ReadUpgradeData(item.Row);
            // Theme brushes for fields and labels, with plain fallbacks.
            var fieldBg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            var fieldBd = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            var lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var fieldFg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            // Two columns: a fixed 112-pixel label column and a star column that takes the
            // remaining width for the fields.
            var grid = new Grid
            {
                Margin = new Thickness(12, 10, 12, 10)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rr = 0;
            // One rounded text field with a browse button per Upgrade column.
            var (codB, codeBox) = MakeRoundedField(d.UpgradeCode, fieldBg, fieldBd, fieldFg, pickerGlyph: "📁", pickerTip: "Browse");
            // DockRow receives the field's outer element; the text box from the same tuple is kept
            // so the change handler can read its text later.
            DockRow(grid, "Upgrade code", codB);
            var (apB, apBox) = MakeRoundedField(d.ActionProperty, fieldBg, fieldBd, fieldFg, pickerGlyph: "📁", pickerTip: "Browse");
            DockRow(grid, "Action property", apB);
            var (miB, minBox) = MakeRoundedField(d.VersionMin, fieldBg, fieldBd, fieldFg, pickerGlyph: "📁", pickerTip: "Browse");
            DockRow(grid, "Version minimum", miB);
            var (maB, maxBox) = MakeRoundedField(d.VersionMax, fieldBg, fieldBd, fieldFg, pickerGlyph: "📁", pickerTip: "Browse");
            DockRow(grid, "Version maximum", maB);
            var (laB, langBox) = MakeRoundedField(d.Language, fieldBg, fieldBd, fieldFg, pickerGlyph: "📁", pickerTip: "Browse");
            DockRow(grid, "Language", laB);
            var (reB, remBox) = MakeRoundedField(d.Remove, fieldBg, fieldBd, fieldFg, pickerGlyph: "📁", pickerTip: "Browse");
            DockRow(grid, "Features to remove", reB);
            // Each flag from the decoded Attributes value gets its own check box, seeded from the
            // bits that ReadUpgradeData extracted.
            var cMig = MakeUpgCheck("Migrate features", d.MigrateFeatures);
            var cDet = MakeUpgCheck("Detect only (do not remove)", d.OnlyDetect);
            var cIgn = MakeUpgCheck("Ignore remove failure", d.IgnoreRemoveFailure);
            var cMinI = MakeUpgCheck("Minimum version inclusive", d.MinInclusive);
            var cMaxI = MakeUpgCheck("Maximum version inclusive", d.MaxInclusive);
            var cLangX = MakeUpgCheck("Languages exclusive", d.LanguagesExclusive);
            var optPanel = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var cb in new[] { cMig, cDet, cIgn, cMinI, cMaxI, cLangX })
                optPanel.Children.Add(cb);
            DockRow(grid, "Options", optPanel);
            // Text fields commit on LostFocus rather than on every keystroke, so one write happens
            // per field edit instead of one per character.
            foreach (var tb in new[] { codeBox, apBox, minBox, maxBox, langBox, remBox })
                tb.LostFocus += UpgEditor_Changed;
            // Check boxes commit on both Checked and Unchecked, so clearing a flag writes the row
            // just as setting it does.
            foreach (var cb in new[] { cMig, cDet, cIgn, cMinI, cMaxI, cLangX })
            {
                cb.Checked += UpgEditor_Changed;
                cb.Unchecked += UpgEditor_Changed;
            }
            // Replacing Content swaps out any form that was shown for an earlier row.
            UpgEditorHost.Content = grid;
            _upgEditorLoading = false;

            // Any field that is left or ticked writes the whole form back to the row.
            void UpgEditor_Changed(object sender, RoutedEventArgs e) => WriteUpgEditor(item, new UpgradeData
            {
                UpgradeCode = codeBox.Text.Trim(),
                ActionProperty = apBox.Text.Trim(),
                VersionMin = minBox.Text.Trim(),
                VersionMax = maxBox.Text.Trim(),
                Language = langBox.Text.Trim(),
                Remove = remBox.Text.Trim(),
                MigrateFeatures = cMig.IsChecked == true,
                OnlyDetect = cDet.IsChecked == true,
                IgnoreRemoveFailure = cIgn.IsChecked == true,
                MinInclusive = cMinI.IsChecked == true,
                MaxInclusive = cMaxI.IsChecked == true,
                LanguagesExclusive = cLangX.IsChecked == true
            });
        }

        // Select the list item under the right-click so the menu acts on it.
        private void UpgList_RightDown(object sender, MouseButtonEventArgs e)
        {
            // The original source is usually an element inside the item's template, so the loop
            // walks up the visual tree until it reaches the ListBoxItem or runs out of parents.
            var src = e.OriginalSource as DependencyObject;
            while (src is not null && src is not ListBoxItem) src = VisualTreeHelper.GetParent(src);
            // A click on empty list space finds no item and leaves the current selection as it
            // was.
            if (src is ListBoxItem lbi) { lbi.IsSelected = true; lbi.Focus(); }
        }

        // Reads an Upgrade row; missing columns and NULLs read as empty.
        private UpgradeData ReadUpgradeData(DataRow r)
        {
            // For a column missing from the table or holding DBNull, the helper returns an empty
            // string; any other value becomes its string form by concatenation with "".
            string Cl(string c)
            {
                if (!r.Table.Columns.Contains(c) || r[c] == DBNull.Value) return "";
                return r[c] + "";
            }
            // A missing, empty or non-numeric Attributes value reads as 0, so every flag starts
            // false. For example, "257" is 0x101, which sets MigrateFeatures and MinInclusive.
            int a = int.TryParse(Cl("Attributes"), out int av) ? av : 0;
            return new UpgradeData
            {
                UpgradeCode = Cl("UpgradeCode"),
                VersionMin = Cl("VersionMin"),
                VersionMax = Cl("VersionMax"),
                Language = Cl("Language"),
                ActionProperty = Cl("ActionProperty"),
                Remove = Cl("Remove"),
                MigrateFeatures = (a & 1) != 0,
                OnlyDetect = (a & 2) != 0,
                IgnoreRemoveFailure = (a & 4) != 0,
                MinInclusive = (a & 0x100) != 0,
                MaxInclusive = (a & 0x200) != 0,
                LanguagesExclusive = (a & 0x400) != 0
            };
        }

        // Folds every MSI upgrade flag the operator exposes into the Upgrade.Attributes value —
        // bit map: 1 migrate, 2 detect-only, 4 ignore-remove-failure, 256 min inclusive,
        // 512 max inclusive, 1024 languages exclusive.
        private static int ComputeUpgradeAttributes(UpgradeData d)
        {
            // Each flag ORs in its own bit. For example, MigrateFeatures with MinInclusive gives
            // 0x001 | 0x100 = 257, and no flags gives 0. These masks match the ones
            // ReadUpgradeData tests, so the six flags round-trip; UpgradeData carries no other
            // bits.
            int a = 0;
            if (d.MigrateFeatures) a |= 0x001;
            if (d.OnlyDetect) a |= 0x002;
            if (d.IgnoreRemoveFailure) a |= 0x004;
            if (d.MinInclusive) a |= 0x100;
            if (d.MaxInclusive) a |= 0x200;
            if (d.LanguagesExclusive) a |= 0x400;
            return a;
        }

        // Writes the values back to an Upgrade row: empty optional values become NULL and
        // Attributes is rebuilt through ComputeUpgradeAttributes.
        private void WriteUpgradeData(DataRow r, UpgradeData d)
        {
            // A column absent from the table is skipped. An empty optional value is stored as
            // DBNull. A required value is written even when empty, so after a write UpgradeCode
            // and ActionProperty are never NULL.
            void Set(string c, string v, bool required)
            {
                if (r.Table.Columns.Contains(c)) r[c] = v.Length > 0 || required ? (object)v : DBNull.Value;
            }
            // Values are stored exactly as given. The inline form trims its texts before calling,
            // but PromptUpgrade passes them untrimmed.
            Set("UpgradeCode", d.UpgradeCode, true);
            Set("VersionMin", d.VersionMin, false);
            Set("VersionMax", d.VersionMax, false);
            Set("Language", d.Language, false);
            Set("ActionProperty", d.ActionProperty, true);
            Set("Remove", d.Remove, false);
            // Attributes is stored as the decimal string of the integer, for example "257", which
            // ReadUpgradeData parses back with int.TryParse.
            if (r.Table.Columns.Contains("Attributes")) r["Attributes"] = ComputeUpgradeAttributes(d) + "";
        }

        // Upgrade row management: New prompts for the full attribute set and adds a row,
        // Delete removes the selected row; both refresh the upgrade form.
        private void UpgNew_Click(object sender, RoutedEventArgs e)
        {
            // The cached Upgrade table is used if present; otherwise EnsureTableCached is asked
            // for it, and null means the package has no Upgrade table.
            var st = _upgSt ?? EnsureTableCached("Upgrade");
            if (st is null) { MstMessage("This MSI has no Upgrade table.", "New Upgrade Entry", icon: MessageBoxImage.Warning); return; }
            // Defaults for a new entry: migrate features and an inclusive minimum version.
            var seed = new UpgradeData { MigrateFeatures = true, MinInclusive = true };
            // A null result means the dialog was closed without OK.
            var d = PromptUpgrade("New Upgrade Entry", seed);
            if (d is null) return;
            // Only whitespace counts as blank here; the row still receives the untrimmed text from
            // the dialog.
            if (d.UpgradeCode.Trim().Length == 0)
            {
                MstMessage("Enter an upgrade code.", "New Upgrade Entry", icon: MessageBoxImage.Information);
                return;
            }
            // NewRow creates a detached row with the table's schema, and WriteUpgradeData fills it
            // before Rows.Add, so the added row already holds its values.
            var row = st.Data.NewRow();
            WriteUpgradeData(row, d);
            st.Data.Rows.Add(row);
            UpdateEditCount();
            // SelectUpg searches UpgList's current items for the new row, so it is called after
            // ShowUpgradeForm has refreshed the list.
            ShowUpgradeForm(st);
            SelectUpg(row);
        }

        private void UpgDelete_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless an upgrade item is selected.
            if (UpgList?.SelectedItem is not UpgItem item) return;
            var st = _upgSt ?? EnsureTableCached("Upgrade");
            if (st is null) return;
            if (MstMessage($"Delete this upgrade entry ({item.Title})?", "Delete Upgrade Entry",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // On a row that was added since the last accept, Delete removes it from the table; on
            // other rows it marks them Deleted. The guard skips rows already in the Deleted state.
            if (item.Row.RowState != DataRowState.Deleted) item.Row.Delete();
            UpdateEditCount();
            ShowUpgradeForm(st);
        }

        /// <summary>
        /// Matches by DataRow reference rather than by values, so rows with equal content are told
        /// apart. It selects and scrolls to the first match; with no match or no items source, the
        /// selection is left alone.
        /// </summary>
        private void SelectUpg(DataRow row)
        {
            var src = UpgList?.ItemsSource;
            if (src is null) return;
            foreach (var o in src)
                if (o is UpgItem it && ReferenceEquals(it.Row, row))
                {
                    UpgList!.SelectedItem = it;
                    UpgList.ScrollIntoView(it);
                    break;
                }
        }

        // Modal operator dialog for an upgrade row: six text fields plus the flag checkboxes.
        // Returns null unless OK is pressed.
        private UpgradeData PromptUpgrade(string title, UpgradeData init)
        {
            // The window and its shell come from shared helpers; the tuple supplies the content
            // grid cg, the theme brushes and the OK button style.
            var win = BuildNewDialog(title);
            var (g, cg, fieldBg, fieldBd, lblFg, fieldFg, okStyle) = BuildNewDialogShell(win, title);
            win.Width = 540; win.MaxWidth = 540;
            // r is the running row index; AddNewRow takes it by ref and advances it for each row
            // it adds.
            int r = 0;
            var (codB, codeBox) = MakeRoundedField(init.UpgradeCode, fieldBg, fieldBd, fieldFg,
                pickerGlyph: "📁", pickerTip: "Browse");
            // Only the upgrade code row is marked required.
            AddNewRow(cg, ref r, "Upgrade code (GUID of the related product)", codB, required: true);
            var (apB, apBox) = MakeRoundedField(init.ActionProperty, fieldBg, fieldBd, fieldFg,
                pickerGlyph: "📁", pickerTip: "Browse");
            AddNewRow(cg, ref r, "Action property (receives found product codes)", apB);
            var (miB, minBox) = MakeRoundedField(init.VersionMin, fieldBg, fieldBd, fieldFg,
                pickerGlyph: "📁", pickerTip: "Browse");
            AddNewRow(cg, ref r, "Version minimum (optional)", miB);
            var (maB, maxBox) = MakeRoundedField(init.VersionMax, fieldBg, fieldBd, fieldFg,
                pickerGlyph: "📁", pickerTip: "Browse");
            AddNewRow(cg, ref r, "Version maximum (optional)", maB);
            var (laB, langBox) = MakeRoundedField(init.Language, fieldBg, fieldBd, fieldFg,
                pickerGlyph: "📁", pickerTip: "Browse");
            AddNewRow(cg, ref r, "Language (optional)", laB);
            var (reB, remBox) = MakeRoundedField(init.Remove, fieldBg, fieldBd, fieldFg,
                pickerGlyph: "📁", pickerTip: "Browse");
            AddNewRow(cg, ref r, "Features to remove (blank = all features)", reB);
            var cMig = MakeUpgCheck("Migrate features", init.MigrateFeatures);
            var cDet = MakeUpgCheck("Detect only (do not remove)", init.OnlyDetect);
            var cIgn = MakeUpgCheck("Ignore remove failure", init.IgnoreRemoveFailure);
            var cMinI = MakeUpgCheck("Minimum version inclusive", init.MinInclusive);
            var cMaxI = MakeUpgCheck("Maximum version inclusive", init.MaxInclusive);
            var cLangX = MakeUpgCheck("Languages exclusive", init.LanguagesExclusive);
            var optPanel = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var cb in new[] { cMig, cDet, cIgn, cMinI, cMaxI, cLangX })
                optPanel.Children.Add(cb);
            AddNewRow(cg, ref r, "Options", optPanel);
            // After the spacer, r is advanced by hand and one Auto row is added; the decision icon
            // and the button bar share that row, with the buttons spanning both columns.
            NdAddSpacer(cg, r, 8); r++;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var ndIcon = NdDecisionIcon();
            Grid.SetRow(ndIcon, r); Grid.SetColumn(ndIcon, 0); cg.Children.Add(ndIcon);
            // result stays null unless the OK action runs, so Cancel or closing the window returns
            // null.
            UpgradeData? result = null;
            var ndButtons = NdMakeButtons(okStyle, ("✔ OK", () =>
            {
                // Field texts are captured untrimmed; callers such as UpgNew_Click do their own
                // blank checks.
                result = new UpgradeData
                {
                    UpgradeCode = codeBox.Text,
                    ActionProperty = apBox.Text,
                    VersionMin = minBox.Text,
                    VersionMax = maxBox.Text,
                    Language = langBox.Text,
                    Remove = remBox.Text,
                    MigrateFeatures = cMig.IsChecked == true,
                    OnlyDetect = cDet.IsChecked == true,
                    IgnoreRemoveFailure = cIgn.IsChecked == true,
                    MinInclusive = cMinI.IsChecked == true,
                    MaxInclusive = cMaxI.IsChecked == true,
                    LanguagesExclusive = cLangX.IsChecked == true
                };
                win.Close();
            }), ("✕ Cancel", () => { win.Close(); }));
            Grid.SetRow(ndButtons, r); Grid.SetColumn(ndButtons, 0); Grid.SetColumnSpan(ndButtons, 2);
            cg.Children.Add(ndButtons);
            // Focus is deferred to Loaded because the box cannot take keyboard focus until the
            // window has been shown.
            codeBox.Loaded += (_, _) => codeBox.Focus();
            // ShowDialog blocks until the window closes, so result holds its final value when it
            // is returned.
            win.ShowDialog();
            return result;
        }

        private void FeatTree_RightDown(object sender, MouseButtonEventArgs e)
        {
            // Select the tree item under the right-click so the menu actions apply to it.
            var src = e.OriginalSource as DependencyObject;
            while (src is not null && src is not TreeViewItem) src = VisualTreeHelper.GetParent(src);
            // A click outside any item leaves the selection unchanged.
            if (src is TreeViewItem tvi) { tvi.IsSelected = true; tvi.Focus(); }
        }

        private void FeatMenu_Opened(object sender, RoutedEventArgs e)
        {
            // With nothing selected, n is null and all three kind flags are false. Every
            // kind-specific item is hidden, and the expand and collapse section stays visible
            // because !cat is true.
            var n = SelectedFeat();
            bool feat = n?.Kind == FeatNodeKind.Feature;
            bool comp = n?.Kind == FeatNodeKind.Component;
            bool cat = n?.Kind == FeatNodeKind.FilesCat;
            // Feature nodes show the feature items and the two component-adding items. Component
            // nodes show edit, remove and rename for components. The files category node shows
            // only Add files and hides the expand and collapse section.
            SetMenuItemVisible(MiNewFeature, feat);
            SetMenuItemVisible(MiEditFeature, feat);
            SetMenuItemVisible(MiDeleteFeature, feat);
            SetMenuItemVisible(MiRenameFeature, feat);
            SetSeparatorVisible(SepFeat, feat);
            SetMenuItemVisible(MiNewComponent, feat);
            SetMenuItemVisible(MiAddComponent, feat);
            SetMenuItemVisible(MiEditComponent, comp);
            SetMenuItemVisible(MiRemoveComponent, comp);
            SetMenuItemVisible(MiRenameComponent, comp);
            SetMenuItemVisible(MiAddFiles, cat);
            SetSeparatorVisible(SepFeatView, !cat);
            SetMenuItemVisible(MiFeatExpand, !cat);
            SetMenuItemVisible(MiFeatCollapse, !cat);
        }

        private void FeatTree_MenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Suppress the context menu on the registry and shortcuts category nodes.
            var sel = SelectedFeat();
            if (sel != null && (sel.Kind == FeatNodeKind.RegistryCat || sel.Kind == FeatNodeKind.ShortcutsCat)) e.Handled = true;  // No context menu for these, just selecting them to see the contents
        }

        /// <summary>
        /// Linear scan of the Component table that returns the first row not marked Deleted whose
        /// key matches case-insensitively. It returns null when the table is absent or nothing
        /// matches.
        /// </summary>
        private DataRow? ComponentRow(string comp)
        {
            var st = EnsureTableCached("Component");
            if (st is null) return null;
            foreach (DataRow r in st.Data.Rows)
                if (r.RowState != DataRowState.Deleted && string.Equals(Cv(r["Component"]), comp, StringComparison.OrdinalIgnoreCase))
                    return r;
            return null;
        }

        private void HookComponentForm()
        {
            // _compHooked limits the wiring to one time, so ShowComponentForm can call this for
            // every component without stacking handlers that would each commit on every change.
            if (_compHooked) return;
            HookTextCommit(CompGuid);
            HookTextCommit(CompKey);
            HookTextCommit(CompCond);
            if (CompDest is not null)
            {
                // Destination is watched through the routed TextChanged of the text box inside it
                // and through SelectionChanged, so both typing and picking from the list refresh
                // the path hint and commit.
                CompDest.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => { UpdateCompDestPath(); CommitIfEditing(); }));
                CompDest.SelectionChanged += (_, _) => { UpdateCompDestPath(); CommitIfEditing(); };
            }
            HookToggleCommit(CompLocLocal);
            HookToggleCommit(CompLocSource);
            HookToggleCommit(CompLocOptional);
            HookToggleCommit(CompPerm);
            HookToggleCommit(CompNever);
            HookToggleCommit(Comp64);
            HookToggleCommit(CompUninst);
            HookToggleCommit(CompShared);
            _compHooked = true;
        }

        // Resolve the compound Directory_ value to its absolute key path for the hint caption.
        private string DirectoryKeyPath(string dirKey)
        {
            // A null or blank key gives an empty caption. A key with no Directory row gives a
            // message naming it instead of a path.
            string key = (dirKey ?? "").Trim();
            if (key.Length == 0) return "";
            if (FindTableRow("Directory", "Directory", key) is null)
                return key + " is not in the Directory table.";
            return ResolveDirectoryPath(key);
        }

        // Keep the key-path hint caption in sync with the Destination compound.
        private void UpdateCompDestPath()
        {
            if (CompDestPath is null) return;
            CompDestPath.Text = DirectoryKeyPath(CompDest?.Text ?? "");
        }

        // Commit only while the operator is actually editing this component (not while loading it).
        private void CommitIfEditing()
        {
            // Without this guard, setting the controls in ShowComponentForm would fire the hooked
            // handlers and write half-loaded values back to the row.
            if (_compFormLoading) return;
            CommitComponentForm();
        }

        // Show the component operator form (versus the Grid editor). Two-way: loads from the
        // Component table, and changes are committed back live.
        private void ShowComponentForm(string comp)
        {
            // Hooking first ensures the handlers exist before any control is filled.
            HookComponentForm();
            _formComp = comp;
            var row = ComponentRow(comp);
            // When the component has no row, the grid view and its properties are shown instead,
            // and the loading flag is never raised.
            if (row is null) { ShowGridView(); ShowComponentProperties(comp); return; }
            // The finally clears the loading flag even if reading a column throws; otherwise every
            // later edit would be ignored by CommitIfEditing.
            _compFormLoading = true;
            try
            {
                // Rebuild the Destination list from the package Directory table once per package.
                if (CompDest is not null && _compDirsBuiltFor != _msiPath)
                {
                    CompDest.Items.Clear();
                    foreach (var (key, _) in PackageDirs()) CompDest.Items.Add(key);
                    _compDirsBuiltFor = _msiPath;
                }
                int a = int.TryParse(Cv(row["Attributes"]), out int av) ? av : 0;
                // The hooked TextChanged handler only fires when the text actually changes, so
                // UpdateCompDestPath is also called directly to refresh the hint when two
                // components share a directory.
                if (CompDest is not null) CompDest.Text = Cv(row["Directory_"]);
                UpdateCompDestPath();
                if (CompGuid is not null) CompGuid.Text = Cv(row["ComponentId"]);
                if (CompKey is not null) CompKey.Text = Cv(row["KeyPath"]);
                if (CompCond is not null) CompCond.Text = Cv(row["Condition"]);
                // Bits 1 and 2 map to three exclusive location choices. Bit 2 means Optional
                // whatever bit 1 is, bit 1 alone means Source, and neither means Local. For
                // example, 3 gives Optional, 1 gives Source, and 16 gives Local.
                if (CompLocOptional is not null) CompLocOptional.IsChecked = (a & 2) != 0;
                if (CompLocSource is not null) CompLocSource.IsChecked = (a & 2) == 0 && (a & 1) != 0;
                if (CompLocLocal is not null) CompLocLocal.IsChecked = (a & 3) == 0;
                // The remaining flags map one-to-one onto single bits: 16, 128, 256, 1024 and
                // 2048.
                if (CompPerm is not null) CompPerm.IsChecked = (a & 16) != 0;
                if (CompNever is not null) CompNever.IsChecked = (a & 128) != 0;
                if (Comp64 is not null) Comp64.IsChecked = (a & 256) != 0;
                if (CompUninst is not null) CompUninst.IsChecked = (a & 1024) != 0;
                if (CompShared is not null) CompShared.IsChecked = (a & 2048) != 0;
            }
            finally { _compFormLoading = false; }
            if (FeatCompTitle is not null) FeatCompTitle.Text = comp + "  ·  component";
            ShowFormView();
        }

        // Commit the form's values back to the Component row.
        private void CommitComponentForm()
        {
            // Nothing to commit until a component has been loaded, or when its row has since been
            // deleted.
            if (_formComp is null) return;
            var row = ComponentRow(_formComp);
            if (row is null) return;
            // Attributes is re-read from the row before each commit, so the hidden bits reflect
            // the row's current value.
            int a0 = int.TryParse(Cv(row["Attributes"]), out int av) ? av : 0;
            var d = new ComponentData
            {
                Directory = CompDest?.Text?.Trim() ?? "",
                ComponentId = CompGuid?.Text?.Trim() ?? "",
                KeyPath = CompKey?.Text?.Trim() ?? "",
                Condition = CompCond?.Text?.Trim() ?? "",
                Location = CompLocOptional?.IsChecked == true ? "Optional" : CompLocSource?.IsChecked == true ? "Source" : "Local",
                Permanent = CompPerm?.IsChecked == true,
                NeverOverwrite = CompNever?.IsChecked == true,
                Bit64 = Comp64?.IsChecked == true,
                UninstallOnSupersede = CompUninst?.IsChecked == true,
                Shared = CompShared?.IsChecked == true,
                // Attribute bits the form does not show are kept from the row.
                RegKeyPath = (a0 & 4) != 0,
                SharedDll = (a0 & 8) != 0,
                Odbc = (a0 & 32) != 0,
                Transitive = (a0 & 64) != 0,
                DisableReflection = (a0 & 512) != 0
            };
            WriteComponentData(row, d);
            UpdateEditCount();
        }

        // Recursively expand/collapse a feature and its subfeatures.
        private static void SetFeatExpanded(FeatureNode n, bool ex)
        {
            // Sets the node first and then recurses depth-first into its children; a leaf sets
            // only itself.
            n.IsExpanded = ex;
            foreach (var c in n.Children) SetFeatExpanded(c, ex);
        }

        private void FeatExpand_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedFeat() is { } n) SetFeatExpanded(n, true);
        }

        private void FeatCollapse_Click(object sender, RoutedEventArgs e)
        {
            var n = SelectedFeat();
            if (n is null) return;
            // Collapsing the children and then the node itself has the same effect as
            // SetFeatExpanded(n, false).
            foreach (var c in n.Children) SetFeatExpanded(c, false);
            n.IsExpanded = false;
        }

        private void FeatNew_Click(object sender, RoutedEventArgs e)
        {
            var st = EnsureTableCached("Feature");
            if (st is null) { MstMessage("This MSI has no Feature table.", "New Feature", icon: MessageBoxImage.Warning); return; }
            // The nearest feature to the selection becomes the parent; when it is null, the new
            // row gets no parent and the node goes into _featRoots.
            var parent = NearestFeature(SelectedFeat());
            var d = PromptFeature("New Feature", new FeatureData());
            if (d is null) return;
            // A blank title falls back to "Feature", which feeds both the generated key and the
            // subtitle check; UniqueKey keeps the sanitized key from clashing with existing
            // Feature keys.
            string title = d.Title.Length > 0 ? d.Title : "Feature";
            var row = st.Data.NewRow();
            string key = UniqueKey(st.Data, "Feature", SanitizeKey("Feature_" + title));
            row["Feature"] = key;
            // Feature_Parent is written only when the column exists and a parent was found;
            // otherwise the column keeps its default.
            if (st.Data.Columns.Contains("Feature_Parent") && parent is not null) row["Feature_Parent"] = parent.Key;
            WriteFeatureData(row, d);
            st.Data.Rows.Add(row);
            var node = new FeatureNode { Key = key, ParentKey = parent?.Key ?? "", FeatRow = row, Display = key, Parent = parent };
            // The title is shown as a subtitle only when it differs from the key, compared
            // case-sensitively.
            node.Subtitle = title.Length > 0 && !string.Equals(title, key, StringComparison.Ordinal) ? title : "";
            var list = parent?.Children ?? _featRoots;
            if (list is not null)
            {
                // Skips leading feature siblings that sort before the key, ignoring case, and
                // stops at the first non-feature node. For example, with siblings Feature_A,
                // Feature_C and a component, Feature_B is inserted at index 1.
                int pos = 0;
                while (pos < list.Count && list[pos].Kind == FeatNodeKind.Feature && string.Compare(list[pos].Display, key, StringComparison.OrdinalIgnoreCase) < 0) pos++;
                list.Insert(pos, node);
            }
            // The parent is expanded so the new node is visible.
            if (parent is not null) parent.IsExpanded = true;
            UpdateEditCount();
        }

        private void FeatEdit_Click(object sender, RoutedEventArgs e)
        {
            var n = NearestFeature(SelectedFeat());
            if (n?.FeatRow is not { } row)
            { MstMessage("Select a feature to edit.", "Edit Feature", icon: MessageBoxImage.Information); return; }
            // The dialog is seeded with the row's current values; a null result means it was
            // cancelled and nothing is written.
            var d = PromptFeature("Edit Feature", ReadFeatureData(row));
            if (d is null) return;
            WriteFeatureData(row, d);
            // The subtitle is recomputed against the node's key, so it clears when the new title
            // equals the key.
            n.Subtitle = d.Title.Length > 0 && !string.Equals(d.Title, n.Key, StringComparison.Ordinal) ? d.Title : "";
            UpdateEditCount();
            RefreshFeatSelection();
        }

        private void FeatDelete_Click(object sender, RoutedEventArgs e)
        {
            var n = NearestFeature(SelectedFeat());
            if (n?.FeatRow is not { } row)
            { MstMessage("Select a feature to delete.", "Delete Feature", icon: MessageBoxImage.Information); return; }
            // The confirmation names the feature by its title when it has one, and by its
            // displayed key otherwise.
            string name = n.Subtitle.Length > 0 ? n.Subtitle : n.Display;
            if (MstMessage($"Delete feature “{name}”, its subfeatures and their component links?",
                    "Delete Feature", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The FeatureComponents table may be null when the package has none; it is passed to
            // DeleteFeatureSubtree as is.
            var fc = EnsureTableCached("FeatureComponents");
            DeleteFeatureSubtree(n, fc);
            // Removing the node from its parent's children, or from the roots, takes the whole
            // subtree out of the tree view; DeleteFeatureSubtree handles the table rows.
            if (n.Parent is not null) n.Parent.Children.Remove(n);
            else _featRoots?.Remove(n);
            // The detail pane and title are reset because the selected feature no longer exists.
            ClearDetail();
            if (FeatCompTitle is not null) FeatCompTitle.Text = "Select a feature";
            UpdateEditCount();
        }
    }
}
