using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        /// <summary>
        /// Inline editor for the selected sequence row; each box writes back to the row when it loses focus.
        /// </summary>
        private Grid BuildSequenceEditor()
        {
            var lblFg = ThemeBrushOrFallback("ThemeTextMuted");
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rr = 0;

            TextBlock Label(string t) => new TextBlock
            {
                Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                Margin = new Thickness(0, 9, 8, 0), VerticalAlignment = VerticalAlignment.Top,
            };

            void Row(string label, FrameworkElement field)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = Label(label);
                field.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(l, rr); Grid.SetColumn(l, 0);
                Grid.SetRow(field, rr); Grid.SetColumn(field, 1);
                grid.Children.Add(l);
                grid.Children.Add(field);
                rr++;
            }

            string? PickAction() => PickFromPackage("Select an action", SeqActionChoices(), null, null, "");

            // When no row is selected, all three boxes start empty. The commit methods then return
            // straight away.
            DataRow? row = _seqEditItem?.Row;
            var acBox = CaTextBox(row != null && row.Table.Columns.Contains("Action") ? Cv(row["Action"]) : "");
            var seqBox = CaTextBox(row != null && row.Table.Columns.Contains("Sequence") ? Cv(row["Sequence"]) : "");
            var condBox = CaTextBox(row != null && row.Table.Columns.Contains("Condition") ? Cv(row["Condition"]) : "");

            Row("Action", CaBrowseField(acBox, PickAction));
            Row("Sequence", seqBox);
            Row("Condition", condBox);

            // Writes happen only on lost focus, so a value typed and never left is not saved.
            acBox.LostFocus += (s, e) => CommitSeqFromEditor(acBox, seqBox, condBox);
            seqBox.LostFocus += (s, e) => CommitSeqFromEditor(acBox, seqBox, condBox);
            condBox.LostFocus += (s, e) => CommitSeqFromEditor(acBox, seqBox, condBox);
            return grid;
        }

        /// <summary>
        /// Writes the inline sequence editor's boxes back to the selected sequence row. A box whose
        /// text already matches the row writes nothing.
        /// </summary>
        private void CommitSeqFromEditor(TextBox acBox, TextBox seqBox, TextBox condBox)
        {
            // Renames the action, refusing a name another row of the table already uses.
            void CommitAction()
            {
                if (_seqEditorLoading || _seqEditItem == null) return;
                DataRow r = _seqEditItem.Row;
                if (!r.Table.Columns.Contains("Action")) return;
                string newName = acBox.Text.Trim();
                string oldName = Cv(r["Action"]);
                if (newName.Length == 0)
                {
                    acBox.Text = oldName;
                    return;
                }
                // The comparison ignores case, so a case-only change is not applied here. The
                // duplicate check below also ignores case.
                if (string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase)) return;

                string tableName = CurrentSeqTable();
                var table = tableName.Length > 0 ? EnsureTableCached(tableName) : null;
                if (table != null)
                {
                    // Deleted rows and the row being edited are skipped. Any other match reverts
                    // the box to the old name.
                    foreach (DataRow other in table.Data.Rows)
                    {
                        if (other.RowState != DataRowState.Deleted && !ReferenceEquals(other, r)
                            && string.Equals(Cv(other["Action"]), newName, StringComparison.OrdinalIgnoreCase))
                        {
                            acBox.Text = oldName;
                            return;
                        }
                    }
                }
                // If the column assignment throws, the box reverts to the old name.
                try { r["Action"] = newName; }
                catch
                {
                    acBox.Text = oldName;
                    return;
                }
                _seqEditItem.UpdateAction(newName);
                UpdateEditCount();
            }

            void CommitSequence()
            {
                if (_seqEditorLoading || _seqEditItem == null) return;
                DataRow r = _seqEditItem.Row;
                if (!r.Table.Columns.Contains("Sequence")) return;
                string text = seqBox.Text.Trim();
                if (string.Equals(text, Cv(r["Sequence"]), StringComparison.Ordinal)) return;
                // An empty sequence is stored as null. A rejected value leaves the box as typed,
                // with no revert.
                try { r["Sequence"] = text.Length > 0 ? (object)text : DBNull.Value; }
                catch { return; }
                _seqEditItem.UpdateSeq(text);
                UpdateEditCount();
            }

            void CommitCondition()
            {
                if (_seqEditorLoading || _seqEditItem == null) return;
                DataRow r = _seqEditItem.Row;
                if (!r.Table.Columns.Contains("Condition")) return;
                // Unlike Action and Sequence, the condition is not trimmed. Only a completely
                // empty box becomes null.
                string text = condBox.Text;
                if (string.Equals(text, Cv(r["Condition"]), StringComparison.Ordinal)) return;
                try { r["Condition"] = text.Length > 0 ? (object)text : DBNull.Value; }
                catch { return; }
                _seqEditItem.UpdateCondition(text);
                UpdateEditCount();
            }

            CommitAction();
            CommitSequence();
            CommitCondition();
        }
    }
}
