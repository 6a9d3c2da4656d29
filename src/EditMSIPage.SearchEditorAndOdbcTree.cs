/*
 * Builds two editors on the MSI page. The first is a code-built form that edits one setup search
 * spread over AppSearch, a locator table picked by the search's kind, Signature and CCPSearch. The
 * second is a tree of ODBC drivers, translators and data sources. Every text, selection or
 * checkbox change on the search form runs SearchChanged. That method writes the field values into
 * the DataRows held on the SearchItem, creating a row when a field is filled and deleting it when
 * the field is cleared. The _srchEditorLoading flag stops those writes while the form is being
 * built. The ODBC tree is rebuilt from its three tables after each add or delete, and deleting a
 * driver or data source also removes its attribute rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using TextBox = System.Windows.Controls.TextBox;

namespace SwiftPack.Views;

public partial class EditMSIPage : Page
{
    // The setup-search editor.
    private void ShowSearchEditor(SearchItem item)
    {
        // Returns before _srchEditorLoading is touched, so a missing host leaves the flag as it
        // was.
        if (SrchEditorHost == null) return;
        // Stays true until the form is built, so the UpdateKindControls call below reaches
        // SearchChanged without writing rows.
        _srchEditorLoading = true;
        // Supplies the starting value of every field; SearchChanged later calls ReadSearch again
        // on the same item to rebuild its summary.
        var d = ReadSearch(item);

        // Falls back to a fixed brush when the theme resource is missing or is not a Brush.
        var boxBg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
        var boxBdr = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
        var lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
        var valFg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;

        // Two columns: a fixed 118-pixel label column and a star column that takes the rest of the
        // width for the fields.
        var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // rr is the next free grid row; Sec and AddSearchRow both advance it. rowsFor maps a kind
        // group to the labels and fields that only that kind shows.
        int rr = 0;
        var rowsFor = new Dictionary<string, List<FrameworkElement>>();

        void Sec(string t)
        {
            // Every section except the first gets a 10-pixel spacer row above its heading, so a
            // section heading uses two rows and the first uses one.
            if (rr > 0) { grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) }); rr++; }
            var tb = new TextBlock
            {
                Text = t,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = lblFg,
                Margin = new Thickness(0, 2, 0, 4),
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(tb, rr);
            Grid.SetColumnSpan(tb, 2);
            grid.Children.Add(tb);
            rr++;
        }

        // Passes rr by ref so that AddSearchRow advances the same counter that Sec uses.
        void Row(string label, FrameworkElement ctrl, string? group)
            => AddSearchRow(grid, label, ctrl, lblFg, ref rr, group, rowsFor);

        // A ComboBox built from a list of  value, label  pairs. Tag holds the
        // value the MSI stores, so renumbering a list cannot write the wrong one.
        ComboBox AddCombo((int Value, string Label)[] options, int current)
        {
            var cb = new ComboBox
            {
                FontSize = 12,
                Padding = new Thickness(8, 4, 8, 4),
                Background = ((System.Windows.Media.Brush)(Application.Current.TryFindResource("InputBgBrush") ?? System.Windows.Media.Brushes.White)),
                Foreground = ((System.Windows.Media.Brush)(Application.Current.TryFindResource("TextPrimaryBrush") ?? System.Windows.Media.Brushes.Black)),
                BorderBrush = ((System.Windows.Media.Brush)(Application.Current.TryFindResource("BorderMainBrush") ?? System.Windows.Media.Brushes.Gray))
            };
            foreach (var (v, l) in options)
            {
                var option = new ComboBoxItem { Content = l, Tag = v };
                cb.Items.Add(option);
            }

            // FindIndex returns -1 when the stored value is not among the options, and the next
            // line then falls back to the first option. Example: RegType 2 selects index 0, and an
            // unknown 5 also ends on index 0.
            cb.SelectedIndex = Array.FindIndex(options, o => o.Value == current);
            if (cb.SelectedIndex < 0) cb.SelectedIndex = 0;
            return cb;
        }

        Sec("Result");
        // MakeRoundedField returns the bordered wrapper that goes into the grid and the inner
        // TextBox that is read and gets the change handler.
        var (propBorder, propBox) = MakeRoundedField(d.Property, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        ToolTipService.SetToolTip(propBox, "The property the search writes into. Clearing it removes the AppSearch row, " +
                                         "which leaves the search defined but never run.");
        Row("Sets property", propBorder, null);

        var kindBox = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = boxBg, Foreground = valFg, BorderBrush = boxBdr };
        // Each item shows the third element of its SearchKinds entry and carries the kind id, the
        // first element, in Tag; CurrentKind reads that Tag back.
        foreach (var (id, _, cond) in SearchKinds)
        {
            var item1 = new ComboBoxItem { Content = cond, Tag = id };
            kindBox.Items.Add(item1);
        }

        // A kind with no match in SearchKinds shows the first entry instead.
        int kindIx = Array.FindIndex(SearchKinds, k => k.Item1 == d.Kind);
        kindBox.SelectedIndex = kindIx >= 0 ? kindIx : 0;
        Row("Look in", RoundWrapControl(kindBox, boxBg, boxBdr), null);

        Sec("Where to look");
        // The Tag values 0 to 3 are what the Root column receives for the chosen hive.
        var rootBox = AddCombo(new[] { (0, "HKEY_CLASSES_ROOT"), (1, "HKEY_CURRENT_USER"), (2, "HKEY_LOCAL_MACHINE"), (3, "HKEY_USERS") }, d.RegRoot);
        Row("Root", RoundWrapControl(rootBox, boxBg, boxBdr), "reg");
        var (rkeyBorder, rkeyBox) = MakeRoundedField(d.RegKey, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Key", rkeyBorder, "reg");
        var (rnameBorder, rnameBox) = MakeRoundedField(d.RegName, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        ToolTipService.SetToolTip(rnameBox, "Value name. Blank reads the key's default value.");
        Row("Value name", rnameBorder, "reg");
        // The options are listed in the order 2, 1, 0, so a list index never equals its stored
        // value; SearchChanged reads Tag instead.
        var rtypeBox = AddCombo(new[] { (2, "Take the value as it is"), (1, "The value is a path to a file"), (0, "The value is a path to a directory") }, d.RegType);
        Row("Value holds", RoundWrapControl(rtypeBox, boxBg, boxBdr), "reg");
        var cReg64 = new CheckBox
        {
            Content = "Read the 64-bit registry view",
            IsChecked = d.Reg64,
            Foreground = valFg,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 6)
        };
        // An empty label leaves column 0 blank for this row, but the row still belongs to the reg
        // group and hides with it.
        Row("", cReg64, "reg");

        var (ifileBorder, ifileBox) = MakeRoundedField(d.IniFile, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("File name", ifileBorder, "ini");
        var (isecBorder, isecBox) = MakeRoundedField(d.IniSection, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Section", isecBorder, "ini");
        var (ikeyBorder, ikeyBox) = MakeRoundedField(d.IniKey, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Key", ikeyBorder, "ini");
        var (ifldBorder, ifldBox) = MakeRoundedField(d.IniField, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        ToolTipService.SetToolTip(ifldBox, "Which comma-separated field of the value to read. 0 or blank takes the whole line.");
        Row("Field", ifldBorder, "ini");
        var itypeBox = AddCombo(new[] { (2, "Take the value as it is"), (1, "The value is a path to a file"), (0, "The value is a path to a directory") }, d.IniType);
        Row("Value holds", RoundWrapControl(itypeBox, boxBg, boxBdr), "ini");

        var (cidBorder, cidBox) = MakeRoundedField(d.CompId, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        ToolTipService.SetToolTip(cidBox, "The component GUID to look up, not a component key from this package.");
        Row("Component ID", cidBorder, "comp");
        var ctypeBox = AddCombo(new[] { (1, "Its key file"), (0, "Its directory") }, d.CompType);
        Row("Find", RoundWrapControl(ctypeBox, boxBg, boxBdr), "comp");

        var (dparBorder, dparBox) = MakeRoundedField(d.DrParent, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        ToolTipService.SetToolTip(dparBox, "Signature of another search to start from, or a property name. Blank " +
                                         "searches the whole system, which is slow.");
        Row("Start from", dparBorder, "dir");
        var (dpathBorder, dpathBox) = MakeRoundedField(d.DrPath, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Path", dpathBorder, "dir");
        var (ddepBorder, ddepBox) = MakeRoundedField(d.DrDepth, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        ToolTipService.SetToolTip(ddepBox, "How many subdirectory levels below the path to search. Blank or 0 " +
                                         "means the path itself.");
        Row("Depth", ddepBorder, "dir");

        Sec("Match only a file like this (optional)");
        var (sfnBorder, sfnBox) = MakeRoundedField(d.FileName, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        ToolTipService.SetToolTip(sfnBox, "Leave every field here blank and no Signature row is written, which " +
                                        "means anything found counts as a match.");
        Row("File name", sfnBorder, null);
        var (minvBorder, minvBox) = MakeRoundedField(d.MinVersion, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Min version", minvBorder, null);
        var (maxvBorder, maxvBox) = MakeRoundedField(d.MaxVersion, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Max version", maxvBorder, null);
        var (minsBorder, minsBox) = MakeRoundedField(d.MinSize, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Min size", minsBorder, null);
        var (maxsBorder, maxsBox) = MakeRoundedField(d.MaxSize, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Max size", maxsBorder, null);
        var (langBorder, langBox) = MakeRoundedField(d.Languages, boxBg, boxBdr, valFg, false, null, "📁", "Browse");
        Row("Languages", langBorder, null);

        var cCcp = new CheckBox
        {
            Content = "Include in the ready-to-run compliance check (CCPSearch)",
            IsChecked = d.Ccp,
            Foreground = valFg,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 6)
        };
        Row("", cCcp, null);

        var rawText = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            Foreground = lblFg,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Text filled only by UpdateTablesPreview.
        Row("Tables", rawText, null);

        // A kind change goes through UpdateKindControls, which re-hides the rows before writing,
        // rather than calling SearchChanged directly.
        kindBox.SelectionChanged += delegate { UpdateKindControls(); };
        // Every text field writes on each keystroke, so the rows track the form with no separate
        // save step.
        foreach (var tb in new[] { propBox, rkeyBox, rnameBox, ifileBox, isecBox, ikeyBox, ifldBox, cidBox, dparBox, dpathBox, ddepBox,
                                   sfnBox, minvBox, maxvBox, minsBox, maxsBox, langBox })
            tb.TextChanged += delegate { SearchChanged(); };
        foreach (var cb in new[] { rootBox, rtypeBox, itypeBox, ctypeBox })
            cb.SelectionChanged += delegate { SearchChanged(); };
        foreach (var ch in new[] { cReg64, cCcp })
        {
            ch.Checked += delegate { SearchChanged(); };
            ch.Unchecked += delegate { SearchChanged(); };
        }

        // The new grid replaces whatever the host showed for the previous search.
        SrchEditorHost.Content = grid;
        // Sets the initial row visibility. Its SearchChanged call returns at once because the
        // loading flag is still set.
        UpdateKindControls();
        _srchEditorLoading = false;
        // Runs once after the flag is cleared so the preview shows the rows as they were loaded.
        UpdateTablesPreview();

        // Falls back to "reg" when nothing is selected or the Tag is not a string.
        string CurrentKind() => (kindBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "reg";

        // Only the rows that belong to the selected kind stay visible; the change is then
        // written, so the locator moves to the new kind's table.
        void UpdateKindControls()
        {
            string kind = CurrentKind();
            // Only groups named in SearchKinds are touched, so rows added with a null group stay
            // visible for every kind.
            foreach (var k in SearchKinds)
            {
                string g = k.Item1;
                if (rowsFor.TryGetValue(g, out var lst))
                    foreach (var fe in lst) fe.Visibility = g == kind ? Visibility.Visible : Visibility.Collapsed;
            }
            SearchChanged();
        }

        void SearchChanged()
        {
            // Created before the loading check, though nothing is written during loading.
            LocatorWriter locator = new LocatorWriter();
            if (_srchEditorLoading)
            {
                return;
            }
            locator.kind = CurrentKind();
            string signature = item.Signature;
            // The locator table is the second element of the first SearchKinds entry that the
            // writer's MatchesKind accepts; First throws if none does.
            string table = EditMSIPage.SearchKinds.First(locator.MatchesKind).Item2;
            // The locator row is replaced only when the kind has changed or no row exists. The old
            // row is deleted unless it already is, and a new row keyed by the same signature goes
            // into the new kind's table.
            if (item.LocatorKind != locator.kind || item.LocatorRow == null)
            {
                System.Data.DataRow oldRow = item.LocatorRow;
                if (oldRow != null && oldRow.RowState != System.Data.DataRowState.Deleted)
                {
                    oldRow.Delete();
                }
                EditMSIPage.TableState locatorTable = EnsureTableOrCreate(table);
                // When the table cannot be had, the method stops here and nothing further is
                // written for this change.
                if (locatorTable == null)
                {
                    return;
                }
                System.Data.DataRow newRow = locatorTable.Data.NewRow();
                newRow["Signature_"] = signature;
                locatorTable.Data.Rows.Add(newRow);
                item.LocatorRow = newRow;
                item.LocatorKind = locator.kind;
            }
            locator.row = item.LocatorRow;
            switch (locator.kind)
            {
                case "reg":
                    {
                        // When the selected item has no int Tag, the root falls back to 2.
                        // Type uses the same fallback below, and the ini and component
                        // types fall back to 1.
                        int root = ((rootBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 2;
                        locator.Set("Root", root.ToString(), true);
                        locator.Set("Key", rkeyBox.Text.Trim(), true);
                        locator.Set("Name", rnameBox.Text.Trim(), false);
                        int regType = ((rtypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 2;
                        // Type packs the value-type code together with 16 for the 64-bit view.
                        // Example: "path to a file" (1) with the box checked writes 17; "as it is"
                        // (2) unchecked writes 2.
                        int typeValue = regType | (cReg64.IsChecked.GetValueOrDefault() ? 16 : 0);
                        locator.Set("Type", typeValue.ToString(), false);
                        break;
                    }

                case "ini":
                    {
                        locator.Set("FileName", ifileBox.Text.Trim(), true);
                        locator.Set("Section", isecBox.Text.Trim(), true);
                        locator.Set("Key", ikeyBox.Text.Trim(), true);
                        locator.Set("Field", ifldBox.Text.Trim(), false);
                        int iniType = ((itypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 1;
                        locator.Set("Type", iniType.ToString(), false);
                        break;
                    }

                case "comp":
                    {
                        locator.Set("ComponentId", cidBox.Text.Trim(), true);
                        int compType = ((ctypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 1;
                        locator.Set("Type", compType.ToString(), false);
                        break;
                    }

                // Handles "dir" and any kind other than reg, ini or comp, writing Parent, Path and
                // Depth.
                default:
                    locator.Set("Parent", dparBox.Text.Trim(), false);
                    locator.Set("Path", dpathBox.Text.Trim(), false);
                    locator.Set("Depth", ddepBox.Text.Trim(), false);
                    break;
            }

            string property = propBox.Text.Trim();
            // Uses the cached AppSearch state first and only asks for the table when none is
            // cached.
            EditMSIPage.TableState appSearch = _srchAppSt ?? EnsureTableOrCreate("AppSearch");
            // A blank property deletes the AppSearch row and forgets it; a non-blank property with
            // no AppSearch table writes nothing.
            if (property.Length == 0)
            {
                System.Data.DataRow appRow = item.AppSearchRow;
                if (appRow != null && appRow.RowState != System.Data.DataRowState.Deleted)
                {
                    appRow.Delete();
                }
                item.AppSearchRow = null;
            }
            else if (appSearch != null)
            {
                // A missing row is created once, keyed by signature; after that each change only
                // rewrites Property.
                if (item.AppSearchRow == null)
                {
                    System.Data.DataRow appRow = appSearch.Data.NewRow();
                    appRow["Signature_"] = signature;
                    appSearch.Data.Rows.Add(appRow);
                    item.AppSearchRow = appRow;
                }
                item.AppSearchRow["Property"] = property;
            }
            // The search counts as constrained when any one of the six signature fields has
            // non-blank text. Example: only Min version filled still creates a Signature row.
            bool constrained = new string[] { sfnBox.Text, minvBox.Text, maxvBox.Text, minsBox.Text, maxsBox.Text, langBox.Text }.Any(x => x.Trim().Length > 0);
            EditMSIPage.TableState signatures = EnsureTableOrCreate("Signature");
            if (!constrained)
            {
                System.Data.DataRow sigRow = item.SignatureRow;
                if (sigRow != null && sigRow.RowState != System.Data.DataRowState.Deleted)
                {
                    sigRow.Delete();
                }
                item.SignatureRow = null;
            }
            else if (signatures != null)
            {
                if (item.SignatureRow == null)
                {
                    System.Data.DataRow sigRow = signatures.Data.NewRow();
                    // This table's key column is Signature, while the other tables here key on
                    // Signature_.
                    sigRow["Signature"] = signature;
                    signatures.Data.Rows.Add(sigRow);
                    item.SignatureRow = sigRow;
                }
                LocatorWriter s = new LocatorWriter { row = item.SignatureRow };
                s.Set("FileName", sfnBox.Text.Trim(), true);
                s.Set("MinVersion", minvBox.Text.Trim(), false);
                s.Set("MaxVersion", maxvBox.Text.Trim(), false);
                s.Set("MinSize", minsBox.Text.Trim(), false);
                s.Set("MaxSize", maxsBox.Text.Trim(), false);
                s.Set("Languages", langBox.Text.Trim(), false);
            }
            // CCPSearch changes only on a transition: checked with no row adds one, unchecked with
            // a row deletes it, and any other combination leaves the table alone.
            if (cCcp.IsChecked.GetValueOrDefault() && item.CcpRow == null)
            {
                EditMSIPage.TableState ccp = EnsureTableOrCreate("CCPSearch");
                if (ccp != null)
                {
                    System.Data.DataRow ccpRow = ccp.Data.NewRow();
                    ccpRow["Signature_"] = signature;
                    ccp.Data.Rows.Add(ccpRow);
                    item.CcpRow = ccpRow;
                }
            }
            else if (!cCcp.IsChecked.GetValueOrDefault() && item.CcpRow != null)
            {
                if (item.CcpRow.RowState != System.Data.DataRowState.Deleted)
                {
                    item.CcpRow.Delete();
                }
                item.CcpRow = null;
            }
            // Runs after all rows are written, so the edit count, re-read summary and preview all
            // see the final state.
            UpdateEditCount();
            EditMSIPage.SearchData found = ReadSearch(item);
            item.Update(signature, EditMSIPage.SearchSummary(item, found));
            UpdateTablesPreview();
        }

        // Shows which rows the search now has in each of its tables.
        void UpdateTablesPreview()
        {
            string property = propBox.Text.Trim();
            string signature = item.Signature;
            // Matches the kind id directly against SearchKinds, unlike the MatchesKind lookup in
            // SearchChanged; First throws if no entry has this id.
            string table = EditMSIPage.SearchKinds.First(k => k.Item1 == CurrentKind()).Item2;
            // Four aligned lines, one for each table. Example: AppSearch with property INSTALLDIR
            // and signature Sig1 reads "AppSearch   INSTALLDIR  <-  Sig1".
            rawText.Text = $"AppSearch   {(item.AppSearchRow != null ? property + "  <-  " + signature : "none, so it never runs")}\n{table,-11} {signature}\nSignature   {(item.SignatureRow != null ? "constrained" : "none, anything found matches")}\nCCPSearch   {(item.CcpRow != null ? "included" : "not included")}";
        }
    }

        /// <summary>
        /// A field given a group is recorded in rowsFor so UpdateKindControls can show or hide it. Fields
        /// without a group are always visible.
        /// </summary>
        private static void AddSearchRow(Grid grid, string label, FrameworkElement field, Brush lblFg, ref int rr, string? group, Dictionary<string, List<FrameworkElement>> rowsFor)
        {
            // Each call takes one Auto-height row for a label in column 0 and its field in column
            // 1.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
            // Overwrites any margin the caller set on the field, so every field gets the same
            // 4-pixel top and bottom spacing.
            field.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
            Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
            grid.Children.Add(l); grid.Children.Add(field);
            if (group != null)
            {
                // The group's list is created on first use. The label goes in with its field so
                // that hiding the group hides both.
                if (!rowsFor.TryGetValue(group, out var g)) rowsFor[group] = g = new List<FrameworkElement>();
                g.Add(l); g.Add(field);
            }
            // Advances the caller's counter through the ref parameter so the next row does not
            // overlap this one.
            rr++;
        }


    /// <summary>
    /// Quotes a value as a SQL string literal by doubling embedded single quotes. Example: O'Neil
    /// becomes 'O''Neil'.
    /// </summary>
    private static string SqlLit(string v) => "'" + v.Replace("'", "''") + "'";

    // ODBC resources as a tree: drivers, translators and data sources.
    private void ShowOdbcForm(TableState drvSt)
    {
        // Group nodes start expanded with an empty summary; the count is filled in further down.
        OdbcItem Group(string name) => new OdbcItem(OdbcKind.Group, name, "") { IsExpanded = true };

        // Kept so that add and delete can rebuild the tree from the same driver state.
        _odbcDrvSt = drvSt;
        var trSt = EnsureTableCached("ODBCTranslator");
        var dsSt = EnsureTableCached("ODBCDataSource");

        var driversG = Group("Drivers");
        var translG = Group("Translators");
        var dsG = Group("Data sources");
        // The column names passed here are the key columns that OdbcNew_Click writes for each
        // table.
        AddOdbcItems(drvSt, "Driver", driversG, OdbcKind.Driver);
        AddOdbcItems(trSt, "Translator", translG, OdbcKind.Translator);
        AddOdbcItems(dsSt, "DataSource", dsG, OdbcKind.DataSource);

        // The total counts resources in all three groups. Exactly one gives "1 resource", and 0 or
        // 2 give "0 resources" or "2 resources".
        int total = driversG.Children.Count + translG.Children.Count + dsG.Children.Count;
        var root = new OdbcItem(OdbcKind.Root, "ODBC Resources",
            total == 1 ? "1 resource" : $"{total} resources") { IsExpanded = true };
        foreach (var g in new[] { driversG, translG, dsG })
        {
            g.Update(g.Name, g.Children.Count == 1 ? "1 entry" : $"{g.Children.Count} entries");
            root.Children.Add(g);
        }

        // A new one-root collection replaces the old tree each time, so earlier expansion and
        // selection are not carried over.
        if (OdbcTree != null) OdbcTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<OdbcItem> { root };
        if (OdbcCount != null) OdbcCount.Text = root.Summary;
        // Clears the attribute panel before the new selection is made, so it never shows a
        // resource from the old tree.
        ClearOdbcEditor();
        if (FormOdbcPanel != null) FormOdbcPanel.Visibility = Visibility.Visible;

        // Start on the first real resource rather than the bare root.
        var first = root.Children.SelectMany(g => g.Children).FirstOrDefault();
        // When all three groups are empty, nothing is selected and the editor stays cleared.
        if (first != null) first.IsSelected = true;
    }

    private void OdbcTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only resource nodes carry a Row; choosing the root or a group clears the editor.
        if (e.NewValue is OdbcItem item && item.Row != null)
            ShowOdbcEditor(item);
        else
            ClearOdbcEditor();
    }

    private void ClearOdbcEditor()
    {
        // Dropping the view together with the grid source stops later edits from reaching the
        // previous resource's attributes.
        _odbcAttrView = null;
        if (OdbcEditorHost != null) OdbcEditorHost.Content = null;
        if (OdbcAttrGrid != null) OdbcAttrGrid.ItemsSource = null;
        if (OdbcAttrTitle != null) OdbcAttrTitle.Text = "Attributes";
    }

    // ----- Context menu -----------------------------------------------

    private void OdbcMenu_Opened(object sender, RoutedEventArgs e)
    {
        var item = OdbcTree?.SelectedItem as OdbcItem;
        // New is offered only on a group node and Delete only on a resource node; the root enables
        // neither.
        bool onGroup = item?.Kind == OdbcKind.Group;
        bool onResource = item?.Row != null;
        SetMenuItemEnabled(MiOdbcNew, onGroup);
        // TrimEnd drops the trailing s from the group name, so "Data sources" becomes "New Data
        // source...".
        if (MiOdbcNew != null && onGroup) MiOdbcNew.Header = "New " + item!.Name.TrimEnd('s') + "...";
        SetMenuItemEnabled(MiOdbcDelete, onResource);
    }

    private void OdbcNew_Click(object sender, RoutedEventArgs e)
    {
        var item = OdbcTree?.SelectedItem as OdbcItem;
        if (item == null || item.Kind != OdbcKind.Group) return;
        // Maps the group name to its table and key column; any other name, including "Drivers",
        // falls to ODBCDriver.
        var (tableName, keyCol) = item.Name switch
        {
            "Translators" => ("ODBCTranslator", "Translator"),
            "Data sources" => ("ODBCDataSource", "DataSource"),
            _ => ("ODBCDriver", "Driver"),
        };
        var st = EnsureTableOrCreate(tableName);
        // Warns and stops when the table is neither present nor creatable.
        if (st == null) { MstMessage("This MSI has no " + tableName + " table.", "New ODBC Resource", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        string? desc = PromptText("New " + item.Name.TrimEnd('s'), "Description", "My " + item.Name.TrimEnd('s'));
        // A cancelled prompt or a blank description adds nothing.
        if (string.IsNullOrWhiteSpace(desc)) return;
        string d = desc!.Trim();

        System.Data.DataRow row = st.Data.NewRow();
        // The key is built from "odbc_" plus the description, sanitized and then made unique
        // within the key column, so two resources with the same description still get distinct
        // keys.
        row[keyCol] = UniqueKey(st.Data, keyCol, SanitizeKey("odbc_" + d));
        if (st.Data.Columns.Contains("Description")) row["Description"] = d;
        // ODBC rows are linked to their files/registry via the component.
        if (st.Data.Columns.Contains("Component_")) row["Component_"] = FirstComponentKey();
        // A data source must say whether it is per-machine or per-user.
        if (tableName == "ODBCDataSource" && st.Data.Columns.Contains("Registration")) row["Registration"] = "0";
        st.Data.Rows.Add(row);
        UpdateEditCount();
        // Rebuilds the whole tree from the cached driver state, or the ensured driver table, so
        // the new row shows up in its group.
        ShowOdbcForm(_odbcDrvSt ?? EnsureTableOrCreate("ODBCDriver")!);
        // Selects the new node by matching its name to the trimmed description.
        SelectOdbcByDescription(d);
    }

    private void OdbcDelete_Click(object sender, RoutedEventArgs e)
    {
        var item = OdbcTree?.SelectedItem as OdbcItem;
        if (item == null || item.Row == null) return;
        if (MstMessage("Delete “" + item.Name + "” and its attributes?", "Delete ODBC Resource",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Drop the resource's attribute rows.
        var (attrTable, attrKeyCol, parentKeyCol) = OdbcAttrTarget(item.Kind);
        // Translators map to an empty table name, so only their own row is deleted.
        if (attrTable.Length > 0)
        {
            // Attribute rows are linked by the parent's key value, compared without regard to
            // case.
            string pk = Col(item.Row, parentKeyCol);
            var st = EnsureTableCached(attrTable);
            if (st != null)
                foreach (DataRow r in st.Data.Rows.Cast<DataRow>().ToList())
                    if (r.RowState != DataRowState.Deleted && string.Equals(Col(r, attrKeyCol), pk, StringComparison.OrdinalIgnoreCase))
                        r.Delete();
        }
        // The deleted-state check avoids calling Delete a second time on the same row.
        if (item.Row.RowState != DataRowState.Deleted) item.Row.Delete();
        UpdateEditCount();
        ShowOdbcForm(_odbcDrvSt ?? EnsureTableOrCreate("ODBCDriver")!);
    }

    /// <summary>
    /// Gives the attribute table, its column that points at the parent, and the parent's key
    /// column. Kinds without attributes get empty strings, which OdbcDelete_Click reads as having
    /// nothing to remove.
    /// </summary>
    private static (string Table, string KeyCol, string ParentKeyCol) OdbcAttrTarget(OdbcKind k) => k switch
    {
        // Driver_ in the attribute tables is the name of the row it
        // belongs to, not that row's component.
        OdbcKind.Driver => ("ODBCAttribute", "Driver_", "Driver"),
        OdbcKind.DataSource => ("ODBCSourceAttribute", "DataSource_", "DataSource"),
        _ => ("", "", ""),
    };

    /// <summary>
    /// Expands each group it walks through and stops at the first resource whose name equals the
    /// description, ignoring case. With no match, nothing is selected, but the groups it walked
    /// stay expanded.
    /// </summary>
    private void SelectOdbcByDescription(string desc)
    {
        var src = OdbcTree?.ItemsSource;
        if (src == null) return;
        foreach (var o in src)
        {
            if (o is OdbcItem root)
                foreach (var g in root.Children)
                {
                    g.IsExpanded = true;
                    foreach (var child in g.Children)
                        if (string.Equals(child.Name, desc, StringComparison.OrdinalIgnoreCase))
                        { child.IsSelected = true; return; }
                }
        }
    }
}
