/*
 * Implements the custom action designer on the MSI editing page. It splits a CustomAction row's
 * numeric Type into separate settings, shows them as controls, and writes the recomputed Type back
 * on every edit. ShowCaEditor reads the row through ReadCustomActionData and builds the form. Its
 * local WriteBack gathers the controls with Collect and stores them through WriteCustomActionData
 * and ComputeCaType. Each sequence table gets a placement combo that ReflectCaSequence fills and
 * ScheduleCa applies, renumbering other actions where needed. The _caEditorLoading field and the
 * local seqSyncing flag silence the handlers while controls are being filled from code, and the
 * click handlers add or delete CustomAction rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SwiftPack.Views;

public partial class EditMSIPage
{
    /// <summary>Builds the designer into the editor host: one labelled row per field (name, type, source, target, execution, return processing, scheduling, options, MSI type) followed by a placement combo and condition per sequence table.</summary>
    private void ShowCaEditor(DataRow row)
    {
        // Without a host nothing is built and neither the row nor the loading state is touched.
        if (CaEditorHost is null)
        {
            return;
        }

        // While this flag is set, WriteBack and the sequence handlers return at once. It is
        // cleared only after the grid has been placed in the host.
        _caEditorLoading = true;
        _caEditRow = row;
        // data is the captured working copy. WriteBack and the name handler replace it, and the
        // sequence handlers read data.Action when they fire, so a rename is followed without
        // rewiring.
        CustomActionData data = ReadCustomActionData(row);

        // Each brush comes from the application resources when defined, otherwise from a fixed
        // colour, so the form still renders without those resources.
        Brush inputBg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? System.Windows.Media.Brushes.White;
        Brush border = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? System.Windows.Media.Brushes.Gray;
        Brush lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? System.Windows.Media.Brushes.Gray;
        Brush fg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? System.Windows.Media.Brushes.Black;

        Grid grid = new()
        {
            Margin = new Thickness(12, 10, 12, 10),
        };
        // Column 0 is a fixed 96-unit label column and column 1 takes the remaining width for the
        // field. rr is the next free grid row and is advanced after each row is placed.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int rr = 0;

        (Border acField, TextBox acBox) = MakeRoundedField(data.Action, inputBg, border, fg, false, null, "📁", "Browse");
        AddRow("Action name", acField);

        ComboBox typeBox = new() { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = inputBg, Foreground = fg, BorderBrush = border };
        foreach (var (v, name, _) in CaTemplates)
        {
            // The item Tag holds the template's base type, which SelectedBaseType reads back as an
            // int.
            typeBox.Items.Add(new ComboBoxItem { Content = name, Tag = v });
        }

        // A base type that matches no template selects the first template. The next WriteBack then
        // stores that template's type, because Collect reads the combo, not data.BaseType.
        int typeIdx = Array.FindIndex(CaTemplates, t => t.Item1 == data.BaseType);
        typeBox.SelectedIndex = typeIdx >= 0 ? typeIdx : 0;
        AddRow("Type of action", RoundWrapControl(typeBox, inputBg, border));

        TextBlock srcTypeText = new() { Text = CaSourceKind(SelectedBaseType()), FontSize = 12, Foreground = fg };
        AddRow("Source type", srcTypeText);

        (Border srcField, TextBox srcBox) = MakeRoundedField(data.Source, inputBg, border, fg, false, () => PickCaSource(SelectedBaseType()), "📁", "Browse");
        AddRow("Source", srcField);

        (Border tgtField, TextBox tgtBox) = MakeRoundedField(data.Target, inputBg, border, fg, true, null, "📁", "Browse");
        // The target row is laid out by hand instead of through AddRow because its label must be
        // kept. ApplyTargetGate renames it when the type changes, while AddRow builds its own
        // label and keeps no reference.
        TextBlock tgtLabel = RowLabel(CaTargetLabel(SelectedBaseType()));

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tgtField.Margin = new Thickness(0, 4, 0, 4);
        Grid.SetRow(tgtLabel, rr);
        Grid.SetColumn(tgtLabel, 0);
        Grid.SetRow(tgtField, rr);
        Grid.SetColumn(tgtField, 1);
        grid.Children.Add(tgtLabel);
        grid.Children.Add(tgtField);
        rr++;

        // Each entry is (label, Execution string, NoImpersonate, TSAware). Collect reads the last
        // three by selected index, and ComputeCaType turns them into bits.
        var execOpts = new[]
        {
            ("Immediate", "Immediate", false, false),
            ("Deferred (user context)", "Deferred", false, false),
            ("Rollback (user context)", "Deferred (rollback)", false, false),
            ("Commit (user context)", "Deferred (commit)", false, false),
            ("Deferred (system context)", "Deferred", true, false),
            ("Rollback (system context)", "Deferred (rollback)", true, false),
            ("Commit (system context)", "Deferred (commit)", true, false),
            ("Deferred (terminal server aware)", "Deferred", false, true),
            ("Rollback (terminal server aware)", "Deferred (rollback)", false, true),
            ("Commit (terminal server aware)", "Deferred (commit)", false, true),
        };
        ComboBox execBox = new() { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = inputBg, Foreground = fg, BorderBrush = border };
        for (int i = 0; i < execOpts.Length; i++)
        {
            execBox.Items.Add(new ComboBoxItem { Content = execOpts[i].Item1, Tag = i });
        }

        // Immediate always maps to index 0. Otherwise all three fields must match: "Deferred
        // (rollback)" with NoImpersonate true and TSAware false gives index 5. A deferred value
        // with no exact match falls back to index 1, Deferred in user context.
        int execIdx = data.Execution == "Immediate" ? 0 : Array.FindIndex(execOpts, o => o.Item2 == data.Execution && o.Item3 == data.NoImpersonate && o.Item4 == data.TSAware);
        execBox.SelectedIndex = execIdx >= 0 ? execIdx : data.Execution != "Immediate" ? 1 : 0;
        AddRow("Execution", RoundWrapControl(execBox, inputBg, border));

        // Each entry is (label, Continue, Async). Continue true with Async false finds index 1,
        // and any combination not listed falls back to index 0.
        var retOpts = new[]
        {
            ("Synchronous, check exit code", false, false),
            ("Synchronous, ignore exit code", true, false),
            ("Asynchronous, wait for exit code", false, true),
            ("Asynchronous, no wait (ignore exit code)", true, true),
        };
        ComboBox retBox = new() { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = inputBg, Foreground = fg, BorderBrush = border };
        for (int i = 0; i < retOpts.Length; i++)
        {
            retBox.Items.Add(new ComboBoxItem { Content = retOpts[i].Item1, Tag = i });
        }

        int retIdx = Array.FindIndex(retOpts, o => o.Item2 == data.Continue && o.Item3 == data.Async);
        retBox.SelectedIndex = retIdx >= 0 ? retIdx : 0;
        AddRow("Return processing", RoundWrapControl(retBox, inputBg, border));

        ComboBox schedBox = new() { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = inputBg, Foreground = fg, BorderBrush = border };
        (string, string)[] schedOpts = new[]
        {
            ("Always", "Always execute"),
            ("Once", "Execute only once"),
            ("OncePerProcess", "Execute only once per process"),
            ("ClientRepeat", "Execute only if running on client after UI sequence"),
        };
        foreach ((string v, string text) in schedOpts)
        {
            // The Tag is the Scheduling string stored in the data. ComputeCaType honours it only
            // for Immediate execution, so Reflect disables this row for every other execution
            // choice.
            schedBox.Items.Add(new ComboBoxItem { Content = text, Tag = v });
        }

        int schedIdx = Array.FindIndex(schedOpts, s => s.Item1 == data.Scheduling);
        schedBox.SelectedIndex = schedIdx >= 0 ? schedIdx : 0;
        var schedWrap = RoundWrapControl(schedBox, inputBg, border);
        AddRow("Scheduling", schedWrap);

        CheckBox c64 = MakeToggle("64-bit script", data.Bit64);
        CheckBox cHide = MakeToggle("Hide target in log", data.HideTarget);
        CheckBox cPatch = MakeToggle("Run during patch uninstall", data.PatchUninstall);
        WrapPanel opts = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (CheckBox cb in new[] { c64, cHide, cPatch })
        {
            opts.Children.Add(cb);
        }

        AddRow("Options", opts);

        TextBlock typeNumText = new() { FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = lblFg, Margin = new Thickness(0, 6, 0, 0) };
        AddRow("MSI type", typeNumText);

        // One placement combo and one condition box per sequence table, keyed case-insensitively
        // so Reflect can refill them. seqSyncing is set only while Reflect refills them, so the
        // handlers ignore the events that the refilling raises.
        Dictionary<string, ComboBox> seqCombos = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, TextBox> seqConds = new(StringComparer.OrdinalIgnoreCase);
        bool seqSyncing = false;
        foreach (var (seqTable, seqLabel) in CaSequenceTables)
        {
            ComboBox combo = new()
            {
                FontSize = 12,
                Padding = new Thickness(8, 4, 8, 4),
                Background = inputBg,
                Foreground = fg,
                BorderBrush = border,
            };
            // condRef starts as null because the Build callback must point at the very box
            // MakeRoundedField returns. It is assigned just below, before any click can occur.
            TextBox condRef = null;
            (Border condField, TextBox condBox) = MakeRoundedField("", inputBg, border, fg, false, () => PromptCondition("Condition Builder", condRef.Text), "🗔", "Build this condition");
            condRef = condBox;
            condBox.FontSize = 11;
            condBox.ToolTip = "Condition for this sequence entry. Blank runs unconditionally.";
            combo.SelectionChanged += (_, _) =>
            {
                if (_caEditorLoading || seqSyncing)
                {
                    return;
                }

                // An item without a string Tag becomes "KEEP", which ScheduleCa treats as no
                // change. Any other choice may renumber other actions in that table.
                ScheduleCa(seqTable, data.Action, (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "KEEP");
                // The condition box stays enabled for every choice except index 0, "Absent from
                // sequence", which deletes the sequence row the condition lives in.
                condBox.IsEnabled = combo.SelectedIndex > 0;
                UpdateEditCount();
            };
            condBox.TextChanged += (_, _) =>
            {
                if (_caEditorLoading || seqSyncing)
                {
                    return;
                }

                // The condition goes onto the current action's row in that sequence table. If the
                // action is not scheduled there, or the table has no Condition column, nothing is
                // written and the edit count is not updated.
                TableState seqSt = EnsureTableCached(seqTable);
                DataRow seqRow = seqSt == null ? null : FindCaSeqRow(seqSt, data.Action);
                if (seqRow != null && seqRow.Table.Columns.Contains("Condition"))
                {
                    // An empty condition is stored as DBNull instead of an empty string.
                    seqRow["Condition"] = condBox.Text.Length == 0 ? DBNull.Value : condBox.Text;
                    UpdateEditCount();
                }
            };
            seqCombos[seqTable] = combo;
            seqConds[seqTable] = condBox;
            AddRow(seqLabel, RoundWrapControl(combo, inputBg, border));
            AddRow("Condition", condField);
        }

        // The name is written only on lost focus, so typing does not rename the row and re-key the
        // sequence lookups on every keystroke. CommitActionName refuses an empty name and moves
        // the action's sequence rows to the new name with it.
        CustomActionEditorScope caScope = new()
        {
            page = this, acBox = acBox, srcBox = srcBox, tgtBox = tgtBox, typeBox = typeBox, execBox = execBox, execOpts = execOpts,
            retBox = retBox, retOpts = retOpts, schedBox = schedBox, c64 = c64, cHide = cHide, cPatch = cPatch,
        };
        // CommitActionName decides whether anything changed. When it reports success, the box and
        // data are refreshed from the row's stored Action, and Reflect rebuilds the sequence
        // combos under that name.
        acBox.LostFocus += (_, _) =>
        {
            if (!caScope.CommitActionName())
            {
                return;
            }

            acBox.Text = data.Action = Cv(row["Action"]);
            Reflect(data);
        };
        srcBox.TextChanged += (_, _) => WriteBack();
        tgtBox.TextChanged += (_, _) => WriteBack();
        // The labels are switched before writing so that the Source type and Target label already
        // describe the new type when the row changes.
        typeBox.SelectionChanged += (_, _) =>
        {
            ApplyTargetGate();
            WriteBack();
        };
        execBox.SelectionChanged += (_, _) => WriteBack();
        retBox.SelectionChanged += (_, _) => WriteBack();
        schedBox.SelectionChanged += (_, _) => WriteBack();
        foreach (CheckBox cb in new[] { c64, cHide, cPatch })
        {
            // Both Checked and Unchecked are wired because a toggle raises only one of them per
            // change, and either way the Type bits change.
            cb.Checked += (_, _) => WriteBack();
            cb.Unchecked += (_, _) => WriteBack();
        }

        // The order matters. The flag is cleared only once the grid is hosted, then Reflect fills
        // the MSI type text, the scheduling enablement and the sequence combos, and
        // ApplyTargetGate sets the type-dependent labels.
        CaEditorHost.Content = grid;
        _caEditorLoading = false;
        Reflect(data);
        ApplyTargetGate();

        TextBlock RowLabel(string text) => new()
        {
            Text = text,
            FontSize = 12,
            Foreground = lblFg,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 8, 4),
        };

        // Places a label and field side by side in row rr and gives the row automatic height. The
        // field's margin is overwritten here.
        void AddRow(string label, FrameworkElement field)
        {
            TextBlock lbl = RowLabel(label);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            field.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(lbl, rr);
            Grid.SetColumn(lbl, 0);
            Grid.SetRow(field, rr);
            Grid.SetColumn(field, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(field);
            rr++;
        }

        // When no item is selected, or its Tag is not an int, the base type last read or written
        // is used instead.
        int SelectedBaseType() => typeBox.SelectedItem is ComboBoxItem { Tag: int v } ? v : data.BaseType;

        CheckBox MakeToggle(string label, bool value) => new()
        {
            Content = label,
            IsChecked = value,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        void ApplyTargetGate()
        {
            int baseType = SelectedBaseType();
            srcTypeText.Text = CaSourceKind(baseType);
            tgtLabel.Text = CaTargetLabel(baseType);
        }

        CustomActionData Collect()
        {
            // Math.Max maps an empty selection (-1) to entry 0, Immediate for execution and "check
            // exit code" for return processing, so indexing never fails.
            var (_, execution, noImpersonate, tsAware) = execOpts[Math.Max(0, execBox.SelectedIndex)];
            var (_, cont, isAsync) = retOpts[Math.Max(0, retBox.SelectedIndex)];
            return new CustomActionData
            {
                Action = acBox.Text,
                Source = srcBox.Text,
                Target = tgtBox.Text,
                BaseType = SelectedBaseType(),
                Execution = execution,
                Scheduling = (schedBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Always",
                Continue = cont,
                Async = isAsync,
                NoImpersonate = noImpersonate,
                TSAware = tsAware,
                Bit64 = c64.IsChecked == true,
                HideTarget = cHide.IsChecked == true,
                PatchUninstall = cPatch.IsChecked == true,
            };
        }

        void WriteBack()
        {
            // A deleted DataRow throws when its fields are written, so edits after the row was
            // deleted are dropped. Edits made during loading are dropped for the reason given at
            // the flag.
            if (_caEditorLoading || row.RowState == DataRowState.Deleted)
            {
                return;
            }

            // Replacing the captured data keeps the sequence handlers and the name handler working
            // from the latest settings.
            data = Collect();
            WriteCustomActionData(row, data);
            Reflect(data);
            UpdateEditCount();
        }

        void Reflect(CustomActionData d)
        {
            typeNumText.Text = ComputeCaType(d).ToString();
            schedWrap.IsEnabled = d.Execution == "Immediate";
            // Refilling the combos' items and setting SelectedIndex and Text raise the handlers.
            // With this flag set they make no schedule or condition changes, and finally clears it
            // even if a table fails to load.
            seqSyncing = true;
            try
            {
                foreach (var (table, _) in CaSequenceTables)
                {
                    ReflectCaSequence(table, d.Action, seqCombos[table], seqConds[table]);
                }
            }
            finally
            {
                seqSyncing = false;
            }
        }
    }

    /// <summary>
    /// Returns the first non-deleted row whose Action equals the given name ignoring case. It
    /// returns null when there is no such row or no Action column at all.
    /// </summary>
    private static DataRow FindCaSeqRow(TableState st, string action) =>
        st.Data.Columns.Contains("Action")
            ? st.Data.Rows.Cast<DataRow>().FirstOrDefault(r => r.RowState != DataRowState.Deleted && string.Equals(Cv(r["Action"]), action, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>
    /// The sequenced actions other than the one being edited, as (action, sequence, row)
    /// entries with a positive sequence number, ordered by sequence.
    /// </summary>
    private static List<(string Action, int Seq, DataRow Row)> CaSeqEntries(TableState st, string except)
    {
        List<(string, int, DataRow)> list = new();
        // A table without an Action column yields an empty list, so the caller sees no other
        // entries.
        if (!st.Data.Columns.Contains("Action"))
        {
            return list;
        }

        foreach (DataRow r in st.Data.Rows)
        {
            if (r.RowState == DataRowState.Deleted)
            {
                continue;
            }

            string a = Cv(r["Action"]);
            if (string.Equals(a, except, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A missing Sequence column or a non-numeric value parses as 0. Entries at 0 or below,
            // such as actions run on termination, are left out, so only positive sequence numbers
            // remain.
            int.TryParse(st.Data.Columns.Contains("Sequence") ? Cv(r["Sequence"]) : "", out int seq);
            if (seq > 0)
            {
                list.Add((a, seq, r));
            }
        }

        // The result is ascending by sequence number, for example C(5), A(10), B(20), which is the
        // order the placement combo lists them in.
        list.Sort((x, y) => x.Item2.CompareTo(y.Item2));
        return list;
    }

    /// <summary>
    /// Schedules one action in one sequence table, shifting later-sequenced
    /// actions up where needed so they do not tie with the inserted one.
    /// </summary>
    private void ScheduleCa(string table, string action, string choice)
    {
        // Unlike ReflectCaSequence, this may create the sequence table when it is missing. An
        // empty action name leaves everything unchanged.
        TableState st = EnsureTableOrCreate(table);
        if (st == null || action.Length == 0)
        {
            return;
        }

        DataRow existing = FindCaSeqRow(st, action);
        if (choice == "KEEP")
        {
            return; // on termination: scheduled already, nothing to move
        }

        if (choice == "ABSENT")
        {
            // Removing the action deletes its row only. The other actions keep their sequence
            // numbers, so a gap may remain.
            existing?.Delete();
            return;
        }

        List<(string Action, int Seq, DataRow Row)> entries = CaSeqEntries(st, action);
        int newSeq;
        if (choice == "FIRST")
        {
            // With no other entries, the default of 2 gives the action sequence 1. If the first
            // entry is at 5, the action takes 4. If it is already at 1, entries 1 and 2 become 2
            // and 3 and the action takes 1.
            int firstSeq = entries.Count > 0 ? entries[0].Seq : 2;
            if (firstSeq <= 1)
            {
                foreach (var (_, seq, r) in entries)
                {
                    r["Sequence"] = (seq + 1).ToString();
                }

                newSeq = 1;
            }
            else
            {
                newSeq = firstSeq - 1;
            }
        }
        else
        {
            // Any other choice is the name of the action to follow. If that action is no longer
            // among the positive entries, nothing is changed.
            int at = entries.FindIndex(x => string.Equals(x.Action, choice, StringComparison.OrdinalIgnoreCase));
            if (at < 0)
            {
                return;
            }

            int prevSeq = entries[at].Seq;
            // Later actions move only when there is no free number right after the chosen one.
            // With A at 10 and B at 11, B becomes 13 and the action takes 11, leaving 12 unused.
            // With B at 15, nothing moves.
            if (at + 1 < entries.Count && entries[at + 1].Seq <= prevSeq + 1)
            {
                foreach (var (_, seq, r) in entries)
                {
                    if (seq > prevSeq)
                    {
                        r["Sequence"] = (seq + 2).ToString();
                    }
                }
            }

            newSeq = prevSeq + 1;
        }

        // An action already in the table keeps its row and its condition, and only its Sequence
        // changes. Otherwise a new row holding just the action name is added.
        if (existing == null)
        {
            existing = st.Data.NewRow();
            existing["Action"] = action;
            st.Data.Rows.Add(existing);
        }

        if (st.Data.Columns.Contains("Sequence"))
        {
            existing["Sequence"] = newSeq.ToString();
        }
    }

    /// <summary>Reflects one sequence table's placement of an action into its combo ("Absent" / "First action" / "After X" / "On termination") and its condition box.</summary>
    private void ReflectCaSequence(string table, string action, ComboBox combo, TextBox condBox)
    {
        // The table is loaded only when the package declares it or it is already cached, so
        // showing the form never creates a table. Without one, the combo offers only "Absent" and
        // "First" and selects "Absent".
        TableState st = _msiTableNames.Contains(table, StringComparer.OrdinalIgnoreCase) || _tables.ContainsKey(table)
            ? EnsureTableCached(table)
            : null;
        DataRow row = st == null ? null : FindCaSeqRow(st, action);
        List<(string Action, int Seq, DataRow Row)> entries = st == null ? new() : CaSeqEntries(st, action);

        // Item positions are fixed: 0 is Absent, 1 is First, and each listed action sits at 2 plus
        // its index in entries. The selection index below relies on this.
        combo.Items.Clear();
        combo.Items.Add(new ComboBoxItem { Content = "Absent from sequence", Tag = "ABSENT" });
        combo.Items.Add(new ComboBoxItem { Content = "First action", Tag = "FIRST" });
        foreach (var (other, oSeq, _) in entries)
        {
            combo.Items.Add(new ComboBoxItem { Content = $"After {other}  ({oSeq})", Tag = other });
        }

        int idx;
        if (row == null)
        {
            idx = 0;
        }
        else
        {
            int.TryParse(st.Data.Columns.Contains("Sequence") ? Cv(row["Sequence"]) : "", out int seq);
            if (seq <= 0)
            {
                // A sequence of 0 or below has no place in the listed order. An extra item tagged
                // "KEEP" is shown and selected, so picking it again changes nothing.
                combo.Items.Add(new ComboBoxItem { Content = $"On termination  ({seq})", Tag = "KEEP" });
                idx = combo.Items.Count - 1;
            }
            else
            {
                // entries is sorted, so pred ends as the last action numbered below this one. With
                // C(5), A(10), B(20) and a sequence of 15, pred is A at entries index 1, giving
                // combo index 3. If nothing is lower, index 1, First, is chosen.
                string pred = null;
                foreach (var (other, oSeq, _) in entries)
                {
                    if (oSeq >= seq)
                    {
                        break;
                    }

                    pred = other;
                }

                idx = pred == null ? 1 : 2 + entries.FindIndex(x => string.Equals(x.Action, pred, StringComparison.OrdinalIgnoreCase));
            }
        }

        combo.SelectedIndex = idx;
        // The condition can only be edited when a sequence row exists to hold it, and a table
        // without a Condition column shows it blank.
        condBox.IsEnabled = row != null;
        condBox.Text = row != null && st.Data.Columns.Contains("Condition") ? Cv(row["Condition"]) : "";
    }

    // ---------- the MSI Type bitset ----

    /// <summary>Recomputes a CustomAction.Type value from the designer's state: base type + execution/scheduling + flags.</summary>
    private static int ComputeCaType(CustomActionData d)
    {
        // Only the low six bits of the base type are kept, and the other settings are ORed above
        // them. For example, base 34 deferred in system context with the exit code ignored gives
        // 34 | 0x400 | 0x800 | 0x40 = 3170.
        int type = d.BaseType & 0x3F;
        bool deferred = d.Execution != "Immediate";

        if (d.Execution == "Deferred")
        {
            type |= 0x400;
        }
        else if (d.Execution == "Deferred (rollback)")
        {
            type |= 0x500;
        }
        else if (d.Execution == "Deferred (commit)")
        {
            type |= 0x600;
        }

        // Scheduling bits apply only to immediate actions, so Once on base 1 gives 257. Deferred
        // actions get none, matching CaScheduling's reading.
        if (!deferred)
        {
            type |= d.Scheduling switch
            {
                "Once" => 0x100,
                "OncePerProcess" => 0x200,
                "ClientRepeat" => 0x300,
                _ => 0,
            };
        }

        if (d.Continue) type |= 0x40;
        if (d.Async) type |= 0x80;
        // The no-impersonate and terminal-server bits are set only for deferred execution. An
        // immediate choice therefore never carries them, even if the data says otherwise.
        if (d.NoImpersonate && deferred) type |= 0x800;
        if (d.TSAware && deferred) type |= 0x4000;
        if (d.Bit64) type |= 0x1000;
        if (d.HideTarget) type |= 0x2000;
        if (d.PatchUninstall) type |= 0x8000;
        return type;
    }

    /// <summary>Decodes the scheduling bits of a Type value.</summary>
    private static string CaScheduling(int type)
    {
        // This test must come first, because the rollback value 0x500 also contains 0x100 and
        // would otherwise read back as Once.
        if ((type & 0x400) != 0)
        {
            return "Always"; // deferred actions carry no scheduling option
        }

        return (type & 0x300) switch
        {
            0x100 => "Once",
            0x200 => "OncePerProcess",
            0x300 => "ClientRepeat",
            _ => "Always",
        };
    }

    /// <summary>The Target label per the action type.</summary>
    private static string CaTargetLabel(int baseType) => baseType switch
    {
        1 or 17 => "Function name",
        2 or 18 or 34 or 50 => "Command line",
        37 or 38 => "Script",
        5 or 6 or 21 or 22 or 53 or 54 => "Entry point",
        7 or 23 or 39 => "Properties (name=value)",
        19 => "Message",
        35 => "Directory path",
        51 => "Property value",
        _ => "Target",
    };

    private CustomActionData ReadCustomActionData(DataRow r)
    {
        // An empty or non-numeric Type parses as 0, so every flag reads as clear and the base type
        // is 0.
        int.TryParse(Cv(r["Type"]), out int t);
        return new CustomActionData
        {
            Action = Cv(r["Action"]),
            Source = Cv(r["Source"]),
            Target = Cv(r["Target"]),
            BaseType = t & 0x3F,
            Execution = CaExecution(t),
            Scheduling = CaScheduling(t),
            Continue = (t & 0x40) != 0,
            Async = (t & 0x80) != 0,
            NoImpersonate = (t & 0x800) != 0,
            TSAware = (t & 0x4000) != 0,
            Bit64 = (t & 0x1000) != 0,
            HideTarget = (t & 0x2000) != 0,
            PatchUninstall = (t & 0x8000) != 0,
        };
    }

    private void WriteCustomActionData(DataRow r, CustomActionData d)
    {
        // Columns missing from the table are skipped. An empty optional value is stored as DBNull,
        // while a required value is stored even when empty.
        void Set(string c, string val, bool required)
        {
            if (r.Table.Columns.Contains(c))
            {
                r[c] = val.Length == 0 && !required ? DBNull.Value : val;
            }
        }

        Set("Action", d.Action, required: true);
        Set("Source", d.Source, false);
        Set("Target", d.Target, false);
        if (r.Table.Columns.Contains("Type"))
        {
            // Type is stored as the decimal string of the recomputed bitmask, overwriting any bits
            // the designer does not model.
            r["Type"] = ComputeCaType(d).ToString();
        }
    }

    private void CaNew_Click(object sender, RoutedEventArgs e)
    {
        // The cached CustomAction state is used when present; otherwise the table is loaded or
        // created. If that still fails, the user is warned and nothing is added.
        TableState st = _caSt ?? EnsureTableOrCreate("CustomAction");
        if (st == null)
        {
            MstMessage("This MSI has no CustomAction table.", "New Custom Action", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CustomActionData data = PromptCustomAction("New Custom Action", new CustomActionData());
        // A null result from the prompt means the dialog was dismissed, so no row is created.
        if (data == null)
        {
            return;
        }

        DataRow r = st.Data.NewRow();
        // An empty name falls back to "CustomAction". The name is then passed through SanitizeKey
        // and UniqueKey against the Action column, and that adjusted name is what is written and
        // selected.
        string key = SanitizeKey(data.Action.Length > 0 ? data.Action : "CustomAction");
        data.Action = UniqueKey(st.Data, "Action", key);
        // The fields are filled before the row is added, so the table never holds a row without
        // its values.
        WriteCustomActionData(r, data);
        st.Data.Rows.Add(r);
        UpdateEditCount();
        ShowCustomActionsForm(st);
        SelectCaByAction(data.Action);
    }

    /// <summary>Adds a custom action straight from a template row of the New menu, skipping the prompt.</summary>
    private void CaNewTyped_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must parse as an int, and it becomes the base type. Any other sender
        // or tag is ignored.
        if (sender is not MenuItem item || item.Tag is not string tag || !int.TryParse(tag, out int type))
        {
            return;
        }

        TableState st = _caSt ?? EnsureTableOrCreate("CustomAction");
        if (st == null)
        {
            MstMessage("This MSI has no CustomAction table.", "New Custom Action", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Apart from the base type, everything keeps CustomActionData's defaults, and the name
        // starts from "NewCustomAction" made unique by UniqueKey.
        CustomActionData data = new() { BaseType = type };
        data.Action = UniqueKey(st.Data, "Action", "NewCustomAction");
        DataRow r = st.Data.NewRow();
        WriteCustomActionData(r, data);
        st.Data.Rows.Add(r);
        UpdateEditCount();
        ShowCustomActionsForm(st);
        SelectCaByAction(data.Action);
        if (TxtStatus != null)
        {
            TxtStatus.Text = $"Added {data.Action} ({CaTemplateLabel(type)}). Fill in its source and target, then schedule it.";
        }
    }

    private void CaDelete_Click(object sender, RoutedEventArgs e)
    {
        // Root entries and entries without a row have nothing to delete.
        if (CaList?.SelectedItem is not CaItem item || item.IsRoot || item.Row == null)
        {
            return;
        }

        TableState st = _caSt ?? EnsureTableCached("CustomAction");
        if (st == null)
        {
            return;
        }

        if (MstMessage("Delete custom action “" + item.Action + "”?", "Delete Custom Action", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Delete is skipped for a row already marked deleted. The list is refreshed either way
        // once the user confirms.
        if (item.Row.RowState != DataRowState.Deleted)
        {
            item.Row.Delete();
        }

        UpdateEditCount();
        ShowCustomActionsForm(st);
    }
}
