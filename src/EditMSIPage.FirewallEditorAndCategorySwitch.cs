/*
 * Builds the side editor for one firewall entry and switches the form area to whichever category
 * is picked in the category list. ShowFwEditor chooses one of three layouts by the entry's kind: a
 * read-only view for a foreign custom action, a read-only view for WiX firewall rows, or editable
 * netsh-rule fields. In the editable case a scope object holds the controls and the handlers that
 * refresh the command preview. ShowCategory hides every form panel, then routes the selected
 * item's tag to the product view, the sequences view, a table group, a dedicated table form or a
 * generic grid, and creates an empty table from a known layout when the package lacks one.
 * FormGrid_AutoGeneratingColumn adjusts the generic grid's columns, and BtnGoTables_Click jumps to
 * the raw table list; these methods share _formGridTable, _placeholderTable and _fwEditorLoading.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Fills FwEditorHost with an editor for one firewall entry. Nothing happens when the host
        /// is missing or the item has no AddRow, and the host content is replaced on every other
        /// path.
        /// </summary>
        private void ShowFwEditor(FwItem item)
        {
            // ctx carries the page, the item, the brushes, the grid, a row counter and every input
            // control, so the handlers attached at the end can still reach them after this method
            // returns.
            EditMSIPage.FirewallEditorScope ctx = new EditMSIPage.FirewallEditorScope();
            ctx.page = this;
            ctx.item = item;
            // This check comes before _fwEditorLoading is set, so leaving early here never leaves
            // the flag stuck at true.
            if (this.FwEditorHost == null || ctx.item.AddRow == null)
            {
                return;
            }
            // The flag stays set for the whole build, and each of the three exit paths below
            // clears it only after the grid has been placed in the host.
            this._fwEditorLoading = true;
            // Theme brushes come from the application resources, with a fixed fallback whenever a
            // key is missing or its value is not a Brush.
            ctx.boxBg = (Application.Current.TryFindResource("InputBgBrush") as Brush) ?? Brushes.White;
            ctx.boxBdr = (Application.Current.TryFindResource("BorderMainBrush") as Brush) ?? Brushes.Gray;
            ctx.lblFg = (Application.Current.TryFindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray;
            ctx.valFg = (Application.Current.TryFindResource("TextPrimaryBrush") as Brush) ?? Brushes.Black;
            ctx.grid = new Grid
            {
                Margin = new Thickness(12.0, 10.0, 12.0, 10.0)
            };
            // The labels sit in a fixed 118-unit column, and the star column gives all remaining
            // width to the values.
            ctx.grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118.0) });
            ctx.grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            // The row counter starts at zero for this grid before any AddRow call.
            ctx.rr = 0;
            // Foreign entry: only the custom action name and its Target command are shown, with a
            // note, and no editable controls or handlers are created.
            if (ctx.item.Kind == FwKind.Foreign)
            {
                ctx.AddRow("Custom action", new TextBlock
                {
                    Text = EditMSIPage.Col(ctx.item.AddRow, "Action"),
                    FontSize = 12.0,
                    Foreground = ctx.valFg,
                    TextWrapping = TextWrapping.Wrap
                });
                ctx.AddRow("Command", new TextBlock
                {
                    Text = EditMSIPage.Col(ctx.item.AddRow, "Target"),
                    FontSize = 11.0,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = ctx.valFg,
                    TextWrapping = TextWrapping.Wrap
                });
                ctx.AddRow("", ctx.Note("This package already changes the firewall through its own custom action. Edit it under Custom actions."));
                this.FwEditorHost.Content = ctx.grid;
                this._fwEditorLoading = false;
                return;
            }
            // WiX entry: every value is shown as plain text from the row, so nothing here can
            // change the table.
            if (ctx.item.Kind == FwKind.Wix)
            {
                DataRow addRow = ctx.item.AddRow;
                int parsedProtocol;
                // A missing or non-numeric Protocol becomes 0, which the text choice below shows
                // as "not set" unless it equals one of the protocol constants.
                int protocol = (int.TryParse(EditMSIPage.Col(addRow, "Protocol"), out parsedProtocol) ? parsedProtocol : 0);
                int parsedProfile;
                // A missing or non-numeric Profile is treated as FwProfileAll, so such a row reads
                // "all profiles".
                int prof = (int.TryParse(EditMSIPage.Col(addRow, "Profile"), out parsedProfile) ? parsedProfile : EditMSIPage.FwProfileAll);
                ctx.AddRow("Name", new TextBlock
                {
                    Text = EditMSIPage.Col(addRow, "Name"),
                    FontSize = 12.0,
                    Foreground = ctx.valFg
                });
                ctx.AddRow("Program", new TextBlock
                {
                    Text = EditMSIPage.Col(addRow, "Program"),
                    FontSize = 12.0,
                    Foreground = ctx.valFg,
                    TextWrapping = TextWrapping.Wrap
                });
                ctx.AddRow("Port", new TextBlock
                {
                    Text = EditMSIPage.Col(addRow, "Port"),
                    FontSize = 12.0,
                    Foreground = ctx.valFg
                });
                // The UDP constant gives "UDP (17)" and the TCP constant gives "TCP (6)"; any
                // other value, including the 0 fallback, gives "not set".
                string protocolText;
                if (protocol != EditMSIPage.FwProtoUdp)
                {
                    if (protocol == EditMSIPage.FwProtoTcp)
                    {
                        protocolText = "TCP (6)";
                    }
                    else
                    {
                        protocolText = "not set";
                    }
                }
                else
                {
                    protocolText = "UDP (17)";
                }
                TextBlock textBlock = new TextBlock { Text = protocolText };
                textBlock.FontSize = 12.0;
                textBlock.Foreground = ctx.valFg;
                ctx.AddRow("Protocol", textBlock);
                ctx.AddRow("Remote", new TextBlock
                {
                    Text = EditMSIPage.Col(addRow, "RemoteAddresses"),
                    FontSize = 12.0,
                    Foreground = ctx.valFg
                });
                // The profile value is a bitmask: an exact FwProfileAll shows "all profiles", and
                // otherwise the name of each FwProfiles entry whose Bit is set is joined with ",
                // ". For example, prof = 0 matches no entry, so the text is empty and the row
                // below reads "none (0)".
                string profilesText = ((prof == EditMSIPage.FwProfileAll) ? "all profiles" : string.Join(", ", EditMSIPage.FwProfiles.Where(x => (prof & x.Bit) != 0).Select(x => x.Name)));
                ctx.AddRow("Profiles", new TextBlock
                {
                    Text = ((profilesText.Length > 0) ? profilesText : ("none (" + prof.ToString() + ")")),
                    FontSize = 12.0,
                    Foreground = ctx.valFg
                });
                ctx.AddRow("Component", new TextBlock
                {
                    Text = EditMSIPage.Col(addRow, "Component_"),
                    FontSize = 12.0,
                    Foreground = ctx.valFg
                });
                // The note depends on whether the package carries the WiX firewall custom action
                // that acts on these rows.
                if (!this.HasWixFirewallCa())
                {
                    ctx.AddRow("", ctx.Note("This package has no WiX firewall custom action, so these rows are inert. A netsh rule above does the same job without the dependency."));
                }
                else
                {
                    ctx.AddRow("", ctx.Note("Written by the WiX firewall extension. Shown here for reference; delete it and author a netsh rule if you need to change it."));
                }
                this.FwEditorHost.Content = ctx.grid;
                this._fwEditorLoading = false;
                return;
            }
            // netsh entry: the rule's fields are parsed from the item key and the Target command,
            // and d0 supplies the starting value for every control below.
            ctx.d0 = EditMSIPage.ParseFwCommand(ctx.item.Key, EditMSIPage.Col(ctx.item.AddRow, "Target"));
            // MakeRoundedField returns the Border that goes into the grid and the inner TextBox
            // that is kept on ctx for reading. Of all the text fields, only the Program field
            // passes a browse callback (ctx.BrowseProgram).
            ValueTuple<Border, TextBox> field = EditMSIPage.MakeRoundedField(ctx.d0.Name, ctx.boxBg, ctx.boxBdr, ctx.valFg, false, null, "📁", "Browse");
            Border nameWrap = field.Item1;
            ctx.nameB = field.Item2;
            ctx.nameB.ToolTip = "The rule name Windows shows, and what the uninstall command matches on.";
            ctx.AddRow("Rule name", nameWrap);
            // Each pair is a value and its display text, and the parsed value from d0 selects the
            // starting item.
            ctx.dirBox = ctx.MakeCombo(new ValueTuple<string, string>[]
            {
                new ValueTuple<string, string>("in", "Inbound"),
                new ValueTuple<string, string>("out", "Outbound")
            }, ctx.d0.Direction);
            ctx.AddRow("Direction", EditMSIPage.RoundWrapControl(ctx.dirBox, ctx.boxBg, ctx.boxBdr));
            ctx.actBox = ctx.MakeCombo(new ValueTuple<string, string>[]
            {
                new ValueTuple<string, string>("allow", "Allow the connection"),
                new ValueTuple<string, string>("block", "Block the connection")
            }, ctx.d0.Action);
            ctx.AddRow("Action", EditMSIPage.RoundWrapControl(ctx.actBox, ctx.boxBg, ctx.boxBdr));
            // The same field helper is reused here, with BrowseProgram as the only callback passed
            // to it.
            field = EditMSIPage.MakeRoundedField(ctx.d0.Program, ctx.boxBg, ctx.boxBdr, ctx.valFg, false, ctx.BrowseProgram, "📁", "Browse");
            Border programWrap = field.Item1;
            ctx.progB = field.Item2;
            ctx.progB.ToolTip = "Optional. Restricts the rule to one executable. Directory properties and [#FileKey] references both work.";
            ctx.AddRow("Program", programWrap);
            // The protocol choices are "any", "TCP" and "UDP", and the parsed protocol picks the
            // starting item.
            ctx.protoBox = ctx.MakeCombo(new ValueTuple<string, string>[]
            {
                new ValueTuple<string, string>("any", "Any protocol"),
                new ValueTuple<string, string>("TCP", "TCP"),
                new ValueTuple<string, string>("UDP", "UDP")
            }, ctx.d0.Protocol);
            ctx.AddRow("Protocol", EditMSIPage.RoundWrapControl(ctx.protoBox, ctx.boxBg, ctx.boxBdr));
            field = EditMSIPage.MakeRoundedField(ctx.d0.Ports, ctx.boxBg, ctx.boxBdr, ctx.valFg, false, null, "📁", "Browse");
            // Unlike the other field wrappers, the port Border is also stored on ctx (portF) and
            // not just placed in the grid.
            ctx.portF = field.Item1;
            ctx.portB = field.Item2;
            ctx.portB.ToolTip = "One port, a list like 80,443, or a range like 5000-5010.";
            ctx.AddRow("Local ports", ctx.portF);
            field = EditMSIPage.MakeRoundedField(ctx.d0.RemoteIp, ctx.boxBg, ctx.boxBdr, ctx.valFg, false, null, "📁", "Browse");
            Border remoteWrap = field.Item1;
            ctx.ripB = field.Item2;
            ctx.ripB.ToolTip = "any, localsubnet, or an address or range.";
            ctx.AddRow("Remote address", remoteWrap);
            // The three profile checkboxes share a fixed width of 110 so they line up as columns
            // inside the WrapPanel.
            ctx.cDomain = new CheckBox
            {
                Content = "Domain",
                IsChecked = ctx.d0.Domain,
                Foreground = ctx.valFg,
                FontSize = 12.0,
                Width = 110.0,
                Margin = new Thickness(0.0, 5.0, 8.0, 5.0)
            };
            ctx.cPrivate = new CheckBox
            {
                Content = "Private",
                IsChecked = ctx.d0.Private,
                Foreground = ctx.valFg,
                FontSize = 12.0,
                Width = 110.0,
                Margin = new Thickness(0.0, 5.0, 8.0, 5.0)
            };
            ctx.cPublic = new CheckBox
            {
                Content = "Public",
                IsChecked = ctx.d0.Public,
                Foreground = ctx.valFg,
                FontSize = 12.0,
                Width = 110.0,
                Margin = new Thickness(0.0, 5.0, 8.0, 5.0)
            };
            WrapPanel wrapPanel = new WrapPanel();
            foreach (CheckBox checkBox in new CheckBox[] { ctx.cDomain, ctx.cPrivate, ctx.cPublic })
            {
                wrapPanel.Children.Add(checkBox);
            }
            ctx.AddRow("Profiles", wrapPanel);
            // The enabled checkbox gets an empty label, so it sits under the value column with no
            // caption.
            ctx.cEnabled = new CheckBox
            {
                Content = "Rule is enabled",
                IsChecked = ctx.d0.Enabled,
                Foreground = ctx.valFg,
                FontSize = 12.0,
                Margin = new Thickness(0.0, 6.0, 0.0, 6.0)
            };
            ctx.AddRow("", ctx.cEnabled);
            // The description field is the only text field that passes true as the fifth argument;
            // the others pass false.
            field = EditMSIPage.MakeRoundedField(ctx.d0.Description, ctx.boxBg, ctx.boxBdr, ctx.valFg, true, null, "📁", "Browse");
            Border descWrap = field.Item1;
            ctx.descB = field.Item2;
            ctx.AddRow("Description", descWrap);
            // This TextBlock is the command preview; it starts empty and is filled by
            // UpdateCommands.
            ctx.cmdText = new TextBlock
            {
                FontSize = 11.0,
                FontFamily = new FontFamily("Consolas"),
                Foreground = ctx.lblFg,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            };
            ctx.AddRow("Commands", ctx.cmdText);
            // Handlers are attached only after every control holds its starting value, so setting
            // IsChecked and the initial texts above raises no change handler.
            foreach (TextBox textBox in new TextBox[]
            {
                ctx.nameB,
                ctx.progB,
                ctx.portB,
                ctx.ripB,
                ctx.descB
            })
            {
                textBox.TextChanged += ctx.OnTextChanged;
            }
            // Selection changes on all three combos go to the same ctx handler as the text fields.
            foreach (ComboBox comboBox in new ComboBox[] { ctx.dirBox, ctx.actBox, ctx.protoBox })
            {
                comboBox.SelectionChanged += ctx.OnSelectionChanged;
            }
            // Both Checked and Unchecked are wired, so ticking or clearing any profile box or the
            // enabled box reaches ctx.
            foreach (CheckBox checkBox in new CheckBox[]
            {
                ctx.cDomain,
                ctx.cPrivate,
                ctx.cPublic,
                ctx.cEnabled
            })
            {
                checkBox.Checked += ctx.OnChecked;
                checkBox.Unchecked += ctx.OnUnchecked;
            }
            // The grid is placed and the flag cleared before UpdateCommands runs, so the preview
            // is built once with every control in place.
            this.FwEditorHost.Content = ctx.grid;
            this._fwEditorLoading = false;
            ctx.UpdateCommands();
        }

        /// <summary>
        /// Shows the form for the selected category, decided by the string in the selected
        /// ListBoxItem's Tag.
        /// </summary>
        private void ShowCategory()
        {
            // With no list or no selection, every panel keeps its current visibility.
            ListBoxItem listBoxItem = this.LstCategories?.SelectedItem as ListBoxItem;
            if (listBoxItem == null)
            {
                return;
            }
            string tag;
            // A Tag that is not a string is treated as empty, which later yields no table name and
            // ends at the placeholder.
            if ((tag = listBoxItem.Tag as string) == null)
            {
                tag = "";
            }
            // Every form panel is collapsed first so that only the one chosen below ends up
            // visible; each is null-checked before use.
            if (this.FormProductScroll != null)
            {
                this.FormProductScroll.Visibility = Visibility.Collapsed;
            }
            if (this.FormGridPanel != null)
            {
                this.FormGridPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormPropsPanel != null)
            {
                this.FormPropsPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormFilesPanel != null)
            {
                this.FormFilesPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormRegistryPanel != null)
            {
                this.FormRegistryPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormShortcutsPanel != null)
            {
                this.FormShortcutsPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormFeaturesPanel != null)
            {
                this.FormFeaturesPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormCustomActionsPanel != null)
            {
                this.FormCustomActionsPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormSequencesPanel != null)
            {
                this.FormSequencesPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormUpgradePanel != null)
            {
                this.FormUpgradePanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormEnvPanel != null)
            {
                this.FormEnvPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormServicesPanel != null)
            {
                this.FormServicesPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormIniPanel != null)
            {
                this.FormIniPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormSearchPanel != null)
            {
                this.FormSearchPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormOdbcPanel != null)
            {
                this.FormOdbcPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormDialogsPanel != null)
            {
                this.FormDialogsPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormTasksPanel != null)
            {
                this.FormTasksPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormCertsPanel != null)
            {
                this.FormCertsPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormDriversPanel != null)
            {
                this.FormDriversPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormFirewallPanel != null)
            {
                this.FormFirewallPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormMergeModPanel != null)
            {
                this.FormMergeModPanel.Visibility = Visibility.Collapsed;
            }
            if (this.FormPlaceholder != null)
            {
                this.FormPlaceholder.Visibility = Visibility.Collapsed;
            }
            // Search state is cleared on every category switch, before the new panel is shown.
            ClearAllPanelSearches();
            // Product view: both table trackers are emptied, so the column hook returns early and
            // Go to tables selects nothing left from an earlier table.
            if (tag == "product")
            {
                this._placeholderTable = "";
                this._formGridTable = "";
                if (this.FormProductScroll != null)
                {
                    this.FormProductScroll.Visibility = Visibility.Visible;
                }
                this.PopulateProductInfo();
                return;
            }
            // Sequences view: only the grid tracker is cleared, and _placeholderTable keeps its
            // previous value.
            if (tag == "sequences")
            {
                this._formGridTable = "";
                this.ShowSequencesForm();
                return;
            }
            // The display label is read once here and is used in group titles, the placeholder
            // text and the status line.
            string categoryLabel = EditMSIPage.CategoryLabel(listBoxItem);
            // This check must come before the generic "group:" prefix test, because
            // "group:mergemod" also starts with that prefix and would otherwise go to
            // ShowTableGroup.
            if (tag == "group:mergemod")
            {
                this._placeholderTable = "";
                this._formGridTable = "";
                if (this.FormGroupStripHost != null)
                {
                    this.FormGroupStripHost.Visibility = Visibility.Collapsed;
                }
                this.ShowMergeModulesForm();
                return;
            }
            // "group:" is 6 characters, so Substring(6) leaves the group id; for example
            // "group:abc" becomes "abc".
            if (tag.StartsWith("group:", StringComparison.Ordinal))
            {
                this._placeholderTable = "";
                this.ShowTableGroup(tag.Substring(6), categoryLabel);
                return;
            }
            // Every non-group category hides the group strip that a group view may have left
            // visible.
            if (this.FormGroupStripHost != null)
            {
                this.FormGroupStripHost.Visibility = Visibility.Collapsed;
            }
            // "table:" is also 6 characters; a tag without that prefix gives an empty name, which
            // leads to the placeholder below.
            string tableName = tag.StartsWith("table:") ? tag.Substring(6) : "";
            // The category's own name is remembered before the remap below, so Go to tables looks
            // for, say, "Firewall" and not "CustomAction".
            this._placeholderTable = tableName;
            // Scheduled tasks, certificates, drivers and firewall rules load their data from the
            // CustomAction table. For example, "table:Firewall" gives tableName "CustomAction",
            // caches that table and later reaches ShowFirewallForm through the tag test.
            if (string.Equals(tableName, "ScheduledTasks", StringComparison.OrdinalIgnoreCase) || string.Equals(tableName, "Certificates", StringComparison.OrdinalIgnoreCase) || string.Equals(tableName, "Drivers", StringComparison.OrdinalIgnoreCase) || string.Equals(tableName, "Firewall", StringComparison.OrdinalIgnoreCase))
            {
                tableName = "CustomAction";
            }
            // EnsureTableCached is called only for a non-empty name, so an empty name goes
            // straight to the placeholder path.
            EditMSIPage.TableState state = ((tableName.Length > 0) ? this.EnsureTableCached(tableName) : null);
            bool createdEmpty = false;
            // If the package lacks the table, an empty one is made from a known column layout.
            // createdEmpty records this so the status line can say that saving will create the table.
            if (state == null && tableName.Length > 0)
            {
                state = this.CreateEmptyStandardTable(tableName);
                createdEmpty = state != null;
            }
            // Nothing to show: every list, tree and editor host is emptied so no rows from the
            // previous table or package remain bound, and the placeholder is shown.
            if (state == null)
            {
                this._formGridTable = "";
                this._gridView = null;
                this._propsView = null;
                this.FormGrid.ItemsSource = null;
                if (this.PropList != null)
                {
                    this.PropList.ItemsSource = null;
                }
                if (this.DirTree != null)
                {
                    this.DirTree.ItemsSource = null;
                }
                if (this.DirFileList != null)
                {
                    this.DirFileList.ItemsSource = null;
                }
                if (this.RegTree != null)
                {
                    this.RegTree.ItemsSource = null;
                }
                if (this.RegValueList != null)
                {
                    this.RegValueList.ItemsSource = null;
                }
                if (this.RegValueEditorHost != null)
                {
                    this.RegValueEditorHost.Content = null;
                }
                if (this.ScTree != null)
                {
                    this.ScTree.ItemsSource = null;
                }
                if (this.ScEditorHost != null)
                {
                    this.ScEditorHost.Content = null;
                }
                if (this.FeatTree != null)
                {
                    this.FeatTree.ItemsSource = null;
                }
                if (this.FeatCompList != null)
                {
                    this.FeatCompList.ItemsSource = null;
                }
                if (this.CaList != null)
                {
                    this.CaList.ItemsSource = null;
                }
                if (this.CaEditorHost != null)
                {
                    this.CaEditorHost.Content = null;
                }
                if (this.SeqList != null)
                {
                    this.SeqList.ItemsSource = null;
                }
                if (this.SeqEditorHost != null)
                {
                    this.SeqEditorHost.Content = null;
                }
                if (this.UpgList != null)
                {
                    this.UpgList.ItemsSource = null;
                }
                if (this.UpgEditorHost != null)
                {
                    this.UpgEditorHost.Content = null;
                }
                if (this.FormPlaceholder != null)
                {
                    this.FormPlaceholder.Visibility = Visibility.Visible;
                }
                if (this.FormPlaceholderText != null)
                {
                    // An empty _msiPath means no package is open, so the text asks the user to
                    // open one; otherwise it says the table is missing and cannot be created.
                    this.FormPlaceholderText.Text = ((this._msiPath.Length != 0) ? ("This package has no " + categoryLabel + " table, and SwiftPack does not have its column layout to create one.") : ("Open an MSI to edit " + categoryLabel + "."));
                }
                return;
            }
            // Property gets its own list view with a filter and, when the column exists, an
            // ascending sort by Property.
            if (string.Equals(tableName, "Property", StringComparison.OrdinalIgnoreCase))
            {
                this._formGridTable = "Property";
                // The filter is built from empty search text, so the list starts from the
                // unsearched view.
                this._propsView = new DataView(state.Data)
                {
                    RowFilter = BuildPropFilter("")
                };
                if (state.Data.Columns.Contains("Property"))
                {
                    this._propsView.Sort = "Property ASC";
                }
                this.PropList.ItemsSource = this._propsView;
                this.UpdatePropCount();
                // Earlier search hits and their count are dropped, and the search box placeholder
                // is reset to match.
                this._propFind.Go.Clear();
                if (this.PropSearchCount != null)
                {
                    this.PropSearchCount.Text = "";
                }
                EditMSIPage.SearchPh(this.PropSearch, this.PropSearchPh);
                if (this.FormPropsPanel != null)
                {
                    this.FormPropsPanel.Visibility = Visibility.Visible;
                }
            }
            else if (string.Equals(tableName, "File", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowFilesForm(state);
            }
            else if (string.Equals(tableName, "Registry", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowRegistryForm(state);
            }
            else if (string.Equals(tableName, "Shortcut", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowShortcutsForm(state);
            }
            else if (string.Equals(tableName, "Feature", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowFeaturesForm(state);
            }
            else if (string.Equals(tag, "table:ScheduledTasks", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowTasksForm(state);
            }
            else if (string.Equals(tag, "table:Certificates", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowCertsForm(state);
            }
            else if (string.Equals(tag, "table:Drivers", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowDriversForm(state);
            }
            else if (string.Equals(tag, "table:Firewall", StringComparison.OrdinalIgnoreCase))
            {
                // The firewall form receives the CustomAction state and null as its second
                // argument.
                this.ShowFirewallForm(state, null);
            }
            else if (string.Equals(tableName, "CustomAction", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowCustomActionsForm(state);
            }
            else if (string.Equals(tableName, "Upgrade", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowUpgradeForm(state);
            }
            else if (string.Equals(tableName, "Environment", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowEnvironmentForm(state);
            }
            else if (string.Equals(tableName, "ServiceInstall", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowServicesForm(state);
            }
            else if (string.Equals(tableName, "IniFile", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowIniForm(state);
            }
            else if (string.Equals(tableName, "AppSearch", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowSearchForm(state);
            }
            else if (string.Equals(tableName, "ODBCDriver", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowOdbcForm(state);
            }
            else if (string.Equals(tableName, "Dialog", StringComparison.OrdinalIgnoreCase))
            {
                this.ShowDialogsForm(state);
            }
            else
            {
                // The generic grid's table name is set before ItemsSource, so
                // FormGrid_AutoGeneratingColumn can find the table by that name when it builds the
                // columns.
                this._formGridTable = tableName;
                this._gridView = new DataView(state.Data);
                this.FormGrid.ItemsSource = this._gridView;
                if (this.TxtGridFilter != null)
                {
                    this.TxtGridFilter.Text = "";
                }
                // The title shows the table name and the row count of the new view, for example
                // "Media - 3 row(s)".
                this.FormGridTitle.Text = tableName + " - " + this._gridView.Count.ToString() + " row(s)";
                if (this.FormGridPanel != null)
                {
                    this.FormGridPanel.Visibility = Visibility.Visible;
                }
            }
            // The status line is written only when the table was just created empty, and warns
            // that saving will add it to the package.
            if (createdEmpty && this.TxtStatus != null)
            {
                this.TxtStatus.Text = categoryLabel + ": this package has no " + tableName + " table yet. Adding anything here creates it when you Save or Create MST.";
            }
        }

        /// <summary>
        /// Switches to the raw table view and, when the list holds the remembered table name,
        /// selects it and scrolls it into view.
        /// </summary>
        private void BtnGoTables_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetViewMode(false);
            // An empty name (product, group and merge module views clear it) or a name missing
            // from the list leaves the selection unchanged.
            if (this._placeholderTable.Length > 0 && this.LstTables.Items.Contains(_placeholderTable))
            {
                this.LstTables.SelectedItem = _placeholderTable;
                this.LstTables.ScrollIntoView(_placeholderTable);
            }
        }

        /// <summary>
        /// Adjusts each column the generic grid generates: it makes some columns read-only, turns
        /// reference columns into editable combos and adds header tooltips.
        /// </summary>
        private void FormGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            EditMSIPage.TableState tableState;
            // This returns when no generic-grid table is active or the table is not in the _tables
            // cache, so other views keep the default columns.
            if (this._formGridTable.Length == 0 || !this._tables.TryGetValue(this._formGridTable, out tableState))
            {
                return;
            }
            char c;
            // Columns whose recorded kind is 'v' cannot be edited in the grid.
            if (tableState.ColKind.TryGetValue(e.PropertyName, out c) && c == 'v')
            {
                e.Column.IsReadOnly = true;
            }
            string refTable;
            string refColumn;
            bool hasReference = TryGetColumnReference(this._formGridTable, e.PropertyName, out refTable, out refColumn);
            if (hasReference)
            {
                // _currentTable is switched to the grid's table only for the ForeignKeyChoices
                // call and restored right after, so other code still sees the previous value.
                string currentTable = this._currentTable;
                this._currentTable = this._formGridTable;
                List<string> choices = this.ForeignKeyChoices(refTable, refColumn, e.PropertyName);
                this._currentTable = currentTable;
                if (choices.Count > 0)
                {
                    // The display template is a TextBlock bound to the column, with side margins
                    // and vertical centering.
                    FrameworkElementFactory cellFactory = new FrameworkElementFactory(typeof(TextBlock));
                    cellFactory.SetBinding(TextBlock.TextProperty, new Binding(e.PropertyName));
                    cellFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(6.0, 0.0, 6.0, 0.0));
                    cellFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    // The editing ComboBox is editable and bound TwoWay with PropertyChanged, so
                    // each keystroke updates the row and values not in the list can still be
                    // typed.
                    FrameworkElementFactory editFactory = new FrameworkElementFactory(typeof(ComboBox));
                    editFactory.SetValue(ComboBox.IsEditableProperty, true);
                    editFactory.SetValue(ItemsControl.IsTextSearchEnabledProperty, true);
                    editFactory.SetValue(ItemsControl.ItemsSourceProperty, choices);
                    editFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0.0));
                    editFactory.SetBinding(ComboBox.TextProperty, new Binding(e.PropertyName)
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                    // The template column replaces the generated one, and SortMemberPath keeps
                    // header-click sorting on the same field.
                    e.Column = new DataGridTemplateColumn
                    {
                        Header = e.PropertyName,
                        CellTemplate = new DataTemplate
                        {
                            VisualTree = cellFactory
                        },
                        CellEditingTemplate = new DataTemplate
                        {
                            VisualTree = editFactory
                        },
                        SortMemberPath = e.PropertyName
                    };
                }
            }
            string colType;
            // A header tooltip is added only when a column type is recorded and is longer than one
            // character.
            if (tableState.ColType.TryGetValue(e.PropertyName, out colType) && colType.Length > 1)
            {
                // The tip holds the name and type, then whether the column is in the primary key,
                // whether it is optional or required, and, for reference columns, the table and
                // column it refers to.
                string tip = (e.PropertyName + "  (" + colType + ")");
                if (tableState.KeyCols.Contains(e.PropertyName, StringComparer.OrdinalIgnoreCase))
                {
                    tip += "\nPart of the primary key.";
                }
                tip += (tableState.NullableCols.Contains(e.PropertyName) ? "\nOptional." : "\nRequired.");
                if (hasReference)
                {
                    tip = string.Concat(new string[] { tip, "\nRefers to ", refTable, ".", refColumn, "." });
                }
                // The new style is based on the grid's existing header style, so theme setters are
                // kept and only the tooltip is added.
                Style style = new Style(typeof(DataGridColumnHeader), this.FormGrid.ColumnHeaderStyle);
                style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, tip));
                e.Column.HeaderStyle = style;
            }
        }
    }
}
