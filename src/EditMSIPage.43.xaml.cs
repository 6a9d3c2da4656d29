using Microsoft.Win32;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SwiftPack.Models;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        private sealed partial class pq
        {
            internal void Commit()
            {
                LocatorWriter locator = new LocatorWriter();
                // This returns while the editor is filling its fields. Otherwise each programmatic
                // assignment would raise a change event and write half-loaded values back into the
                // tables.
                if (dnw._srchEditorLoading)
                {
                    return;
                }
                locator.kind = dog();
                string signature = item.Signature;
                // First throws InvalidOperationException if the current kind has no entry in
                // SearchKinds. Any kind that can be chosen must therefore be listed there.
                string table = EditMSIPage.SearchKinds.First(locator.MatchesKind).Item2;
                // The locator row is rebuilt when the search kind changes, because each kind lives
                // in its own table. The old row is deleted before the new one is added, so a
                // signature never has locator rows in two tables at once.
                if (item.LocatorKind != locator.kind || item.LocatorRow == null)
                {
                    System.Data.DataRow oldRow = item.LocatorRow;
                    // Calling Delete on a row that is already Deleted throws
                    // DeletedRowInaccessibleException, so every delete in these editors checks
                    // RowState first.
                    if (oldRow != null && oldRow.RowState != System.Data.DataRowState.Deleted)
                    {
                        oldRow.Delete();
                    }
                    EditMSIPage.TableState locatorTable = dnw.EnsureTableOrCreate(table);
                    // If the locator table cannot be found or created, the commit stops after the
                    // old row is already deleted. The item then keeps a reference to a row in the
                    // Deleted state.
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
                locator.lr = item.LocatorRow;
                switch (locator.kind)
                {
                    case "reg":
                        {
                            // When the selected item has no int Tag, the root falls back to 2.
                            // Type uses the same fallback at line 74, and the ini and component
                            // types fall back to 1.
                            int root = ((rootBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 2;
                            locator.Set("Root", root.ToString(), true);
                            locator.Set("Key", rkeyB.Text.Trim(), true);
                            locator.Set("Name", rnameB.Text.Trim(), false);
                            int regType = ((rtypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 2;
                            // The 64-bit checkbox ORs 16 into the chosen type. A selected type of
                            // 2 with the box checked is stored as 18.
                            int typeValue = regType | (cReg64.IsChecked.GetValueOrDefault() ? 16 : 0);
                            locator.Set("Type", typeValue.ToString(), false);
                            break;
                        }

                    case "ini":
                        {
                            locator.Set("FileName", ifileB.Text.Trim(), true);
                            locator.Set("Section", isecB.Text.Trim(), true);
                            locator.Set("Key", ikeyB.Text.Trim(), true);
                            locator.Set("Field", ifldB.Text.Trim(), false);
                            int iniType = ((itypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 1;
                            locator.Set("Type", iniType.ToString(), false);
                            break;
                        }

                    case "comp":
                        {
                            locator.Set("ComponentId", cidB.Text.Trim(), true);
                            int compType = ((ctypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?) ?? 1;
                            locator.Set("Type", compType.ToString(), false);
                            break;
                        }

                    default:
                        locator.Set("Parent", dparB.Text.Trim(), false);
                        locator.Set("Path", dpathB.Text.Trim(), false);
                        locator.Set("Depth", ddepB.Text.Trim(), false);
                        break;
                }

                string property = propB.Text.Trim();
                // The cached AppSearch table is used when present. If it is missing and cannot be
                // created, a non-empty property is silently not written.
                EditMSIPage.TableState appSearch = dnw._srchAppSt ?? dnw.EnsureTableOrCreate("AppSearch");
                // An empty property removes the AppSearch row. The summary then reports that the
                // search never runs, because nothing reads its result.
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
                    // A row is created only once per item. Later commits only overwrite Property,
                    // so the row's Signature_ stays the value it had when the row was created.
                    if (item.AppSearchRow == null)
                    {
                        System.Data.DataRow appRow = appSearch.Data.NewRow();
                        appRow["Signature_"] = signature;
                        appSearch.Data.Rows.Add(appRow);
                        item.AppSearchRow = appRow;
                    }
                    item.AppSearchRow["Property"] = property;
                }
                // A Signature row exists only while at least one constraint field holds non-blank
                // text. Clearing all six fields deletes it, so any match is accepted.
                bool constrained = new string[] { sfnB.Text, minvB.Text, maxvB.Text, minsB.Text, maxsB.Text, langB.Text }.Any(x => x.Trim().Length > 0);
                EditMSIPage.TableState signatures = dnw.EnsureTableOrCreate("Signature");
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
                    EditMSIPage.pw s;
                    if (item.SignatureRow == null)
                    {
                        System.Data.DataRow sigRow = signatures.Data.NewRow();
                        sigRow["Signature"] = signature;
                        signatures.Data.Rows.Add(sigRow);
                        item.SignatureRow = sigRow;
                    }
                    s.srow = item.SignatureRow;
                    EditMSIPage.azu("FileName", sfnB.Text.Trim(), true, ref s);
                    EditMSIPage.azu("MinVersion", minvB.Text.Trim(), false, ref s);
                    EditMSIPage.azu("MaxVersion", maxvB.Text.Trim(), false, ref s);
                    EditMSIPage.azu("MinSize", minsB.Text.Trim(), false, ref s);
                    EditMSIPage.azu("MaxSize", maxsB.Text.Trim(), false, ref s);
                    EditMSIPage.azu("Languages", langB.Text.Trim(), false, ref s);
                }
                // A CCPSearch row is added only on the transition to checked while no row is held,
                // and removed only on the transition to unchecked. Repeated commits in the same
                // state change nothing.
                if (cCcp.IsChecked.GetValueOrDefault() && item.CcpRow == null)
                {
                    EditMSIPage.TableState ccp = dnw.EnsureTableOrCreate("CCPSearch");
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
                // The edit count is refreshed before ReadSearch, so the summary is built from rows
                // that already hold this commit's values.
                dnw.UpdateEditCount();
                EditMSIPage.SearchData found = dnw.ReadSearch(item);
                item.Update(signature, EditMSIPage.SearchSummary(item, found));
                // The locator table name is padded to 11 characters so the four lines of the raw
                // preview line up.
                rawText.Text = $"AppSearch   {(item.AppSearchRow != null ? property + "  <-  " + signature : "none, so it never runs")}\n{table,-11} {signature}\nSignature   {(item.SignatureRow != null ? "constrained" : "none, anything found matches")}\nCCPSearch   {(item.CcpRow != null ? "included" : "not included")}";
            }

            /// <summary>
            /// The kind change runs doh before Commit, so the commit sees the state doh leaves
            /// behind.
            /// </summary>
            internal void OnKindChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                doh();
                Commit();
            }

            internal void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                Commit();
            }

            internal void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                Commit();
            }

            internal void OnChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }

            internal void OnUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }
        }

        private sealed class LocatorWriter
        {
            public string kind;

            public System.Data.DataRow lr;

            /// <summary>
            /// Matches on the first tuple element only, which is the kind key.
            /// </summary>
            internal bool MatchesKind(System.ValueTuple<string, string, string> x)
            {
                return x.Item1 == kind;
            }

            /// <summary>
            /// Missing columns are skipped rather than thrown on, so one writer serves tables whose
            /// schemas lack some columns. An empty value becomes DBNull unless it is required, in
            /// which case the empty string is stored.
            /// </summary>
            internal void Set(string col, string value, bool @required = false)
            {
                if (!lr.Table.Columns.Contains(col))
                {
                    return;
                }
                // Example: an empty Name with required false stores DBNull, while an empty Key
                // with required true stores "".
                lr[col] = value.Length > 0 || @required ? value : System.DBNull.Value;
            }
        }

        private sealed class OdbcEditorScope
        {
            public System.Windows.Controls.Grid grid;

            public System.Windows.Media.Brush lblFg;

            public int rr;

            public EditMSIPage page;

            public System.Data.DataRow row;

            public System.Windows.Controls.TextBox descB;

            public System.Windows.Controls.ComboBox compBox;

            public System.Windows.Controls.ComboBox fileBox;

            public System.Windows.Controls.ComboBox setupBox;

            public System.Windows.Controls.ComboBox drvBox;

            public System.Windows.Controls.ComboBox regBox;

            public OdbcItem item;

            public System.Windows.Controls.SelectionChangedEventHandler selectionHandler;

            public System.Windows.RoutedEventHandler routedHandler;

            /// <summary>
            /// Each call adds one Auto-height grid row, with the caption in column 0 and the field
            /// in column 1, then advances rr. rr must equal the number of rows already added, or
            /// captions and fields land on the wrong rows. The same applies in the other editors'
            /// AddRow.
            /// </summary>
            internal void AddRow(string label, System.Windows.FrameworkElement @field)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition()
                {
                    Height = System.Windows.GridLength.Auto
                });
                System.Windows.Controls.TextBlock caption = new System.Windows.Controls.TextBlock()
                {
                    Text = label,
                    FontSize = 11d,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = lblFg,
                    Margin = new System.Windows.Thickness(0d, 9d, 8d, 0d),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                @field.Margin = new System.Windows.Thickness(0d, 4d, 0d, 4d);
                System.Windows.Controls.Grid.SetRow(caption, rr);
                System.Windows.Controls.Grid.SetColumn(caption, 0);
                System.Windows.Controls.Grid.SetRow(@field, rr);
                System.Windows.Controls.Grid.SetColumn(@field, 1);
                grid.Children.Add(caption);
                grid.Children.Add(@field);
                rr++;
            }

            internal void Commit()
            {
                // Same loading guard as the search editor. It keeps field population from writing
                // back into the ODBC row.
                if (page._odbcEditorLoading)
                {
                    return;
                }
                Set("Description", descB.Text.Trim(), true);
                Set("Component_", compBox.Text.Trim(), true);
                if (fileBox != null)
                {
                    Set("File_", fileBox.Text.Trim(), true);
                }
                if (setupBox != null)
                {
                    Set("File_Setup", setupBox.Text.Trim(), false);
                }
                if (drvBox != null)
                {
                    Set("DriverDescription", drvBox.Text.Trim(), true);
                }
                if (regBox != null)
                {
                    // With no selection, or a selection without an int Tag, Registration is stored
                    // as "0".
                    Set("Registration", ((regBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as int?).GetValueOrDefault().ToString(), true);
                }
                page.UpdateEditCount();
                string summary;
                if (item.Kind != OdbcKind.DataSource)
                {
                    string file = fileBox.Text.Trim();
                    summary = "file: " + (file.Length > 0 ? file : "not set");
                }
                else
                {
                    string driver = drvBox.Text.Trim();
                    string scope;
                    // Only a Registration tag of exactly 1 counts as per user. A missing box, a
                    // missing tag or any other value is shown as per machine.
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
                item.Update(descB.Text.Trim(), summary);
            }

            internal void Set(string col, string value, bool @required = false)
            {
                if (!row.Table.Columns.Contains(col))
                {
                    return;
                }
                // Same rule as LocatorWriter.Set: missing columns are ignored, and an empty
                // optional value becomes DBNull.
                row[col] = value.Length > 0 || @required ? value : System.DBNull.Value;
            }

            internal void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                Commit();
            }

            internal void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                Commit();
            }

            internal void OnToggled(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }
        }

        private sealed class DlgEditorScope
        {
            public System.Windows.Controls.Grid grid;

            public System.Windows.Media.Brush lblFg;

            public int rr;

            public EditMSIPage page;

            public System.Data.DataRow row;

            public System.Windows.Media.Brush boxBg;

            public System.Windows.Media.Brush boxBdr;

            public System.Windows.Media.Brush valFg;

            public int rawAttr;

            public System.Collections.Generic.List<System.ValueTuple<System.Windows.Controls.CheckBox, int>> attrBoxes;

            public DlgItem item;

            public System.Windows.Controls.TextBox titleB;

            public System.Windows.Controls.TextBox wB;

            public System.Windows.Controls.TextBox hB;

            public System.Windows.Controls.TextBox hcB;

            public System.Windows.Controls.TextBox vcB;

            public System.Windows.Controls.ComboBox firstBox;

            public System.Windows.Controls.ComboBox defBox;

            public System.Windows.Controls.ComboBox cancelBox;

            public System.Windows.Controls.ComboBox typeBox;

            public System.Windows.Controls.TextBox xB;

            public System.Windows.Controls.TextBox yB;

            public System.Windows.Controls.TextBox cwB;

            public System.Windows.Controls.TextBox chB;

            public System.Windows.Controls.TextBox propB;

            public System.Windows.Controls.TextBox textB;

            public System.Windows.Controls.TextBox nextB;

            public System.Windows.Controls.TextBox helpB;

            public System.Windows.Controls.TextBlock rawText;

            public System.Windows.Controls.TextChangedEventHandler textHandler;

            public System.Windows.Controls.SelectionChangedEventHandler selectionHandler;

            public System.Windows.RoutedEventHandler routedHandler;

            public System.Windows.RoutedEventHandler routedHandler2;

            public System.Windows.RoutedEventHandler routedHandler3;

            internal void AddRow(string label, System.Windows.FrameworkElement @field)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition()
                {
                    Height = System.Windows.GridLength.Auto
                });
                System.Windows.Controls.TextBlock caption = new System.Windows.Controls.TextBlock()
                {
                    Text = label,
                    FontSize = 11d,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = lblFg,
                    Margin = new System.Windows.Thickness(0d, 9d, 8d, 0d),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                @field.Margin = new System.Windows.Thickness(0d, 4d, 0d, 4d);
                System.Windows.Controls.Grid.SetRow(caption, rr);
                System.Windows.Controls.Grid.SetColumn(caption, 0);
                System.Windows.Controls.Grid.SetRow(@field, rr);
                System.Windows.Controls.Grid.SetColumn(@field, 1);
                grid.Children.Add(caption);
                grid.Children.Add(@field);
                rr++;
            }

            /// <summary>
            /// The field starts with the row's current value for col. The tooltip explains why
            /// values here are not pixel sizes.
            /// </summary>
            internal System.Windows.Controls.TextBox AddUnitsField(string col, string label)
            {
                (System.Windows.Controls.Border frame, System.Windows.Controls.TextBox box) = EditMSIPage.MakeRoundedField(EditMSIPage.Col(row, col), boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                box.ToolTip = "In installer units: one horizontal unit is a twelfth of the dialog font's average character width, not a pixel.";
                AddRow(label, frame);
                return box;
            }

            internal System.Windows.Controls.WrapPanel BuildAttributeChecks(System.ValueTuple<int, string>[] bits)
            {
                System.Windows.Controls.WrapPanel panel = new System.Windows.Controls.WrapPanel();
                foreach ((int bit, string text) in bits)
                {
                    System.Windows.Controls.CheckBox check = new System.Windows.Controls.CheckBox()
                    {
                        Content = text,
                        IsChecked = (rawAttr & bit) == bit,
                        Foreground = valFg,
                        FontSize = 12d,
                        Width = 172d,
                        Margin = new System.Windows.Thickness(0d, 5d, 8d, 5d),
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Center
                    };
                    attrBoxes.Add((check, bit));
                    panel.Children.Add(check);
                }
                return panel;
            }

            /// <summary>
            /// The picker is editable, so a control name not in the list can still be typed. The
            /// listed names only seed the drop-down.
            /// </summary>
            internal System.Windows.Controls.ComboBox AddControlPicker(string col, string label, string tip, System.Collections.Generic.List<string> names)
            {
                System.Windows.Controls.ComboBox box = new System.Windows.Controls.ComboBox()
                {
                    FontSize = 12d,
                    Padding = new System.Windows.Thickness(8d, 4d, 8d, 4d),
                    IsEditable = true,
                    Background = boxBg,
                    Foreground = valFg,
                    BorderBrush = boxBdr,
                    Text = EditMSIPage.Col(row, col),
                    ToolTip = tip
                };
                foreach (string name in names)
                {
                    box.Items.Add(name);
                }
                AddRow(label, EditMSIPage.RoundWrapControl(box, boxBg, boxBdr));
                return box;
            }

            internal void Commit()
            {
                // Guard against writing while the dialog editor is being filled.
                if (page._dlgEditorLoading)
                {
                    return;
                }
                // Builds the mask of every bit that has a checkbox. It is rebuilt on each commit
                // from attrBoxes, so it stays in step with whatever BuildAttributeChecks added.
                int known = 0;
                foreach ((System.Windows.Controls.CheckBox _, int bit) in attrBoxes)
                {
                    known |= bit;
                }
                // Bits that have no checkbox are carried over from the value the row had when the
                // editor opened, so saving never clears flags this panel cannot show. Example:
                // rawAttr 0x103 with checkboxes for 0x1 and 0x2, both cleared, gives 0x103 & ~0x3
                // = 0x100.
                int attrs = rawAttr & ~known;
                foreach ((System.Windows.Controls.CheckBox check, int bit) in attrBoxes)
                {
                    if (check.IsChecked.GetValueOrDefault())
                    {
                        attrs |= bit;
                    }
                }
                // Attributes is written before the kind-specific columns and is required, so an
                // empty mask is stored as "0".
                Set("Attributes", attrs.ToString(), true);
                if (item.Kind == DlgKind.Dialog)
                {
                    // Title and, at line 543, Text are written untrimmed, so leading and trailing
                    // spaces in shown text are kept.
                    Set("Title", titleB.Text, false);
                    Set("Width", wB.Text.Trim(), true);
                    Set("Height", hB.Text.Trim(), true);
                    Set("HCentering", hcB.Text.Trim(), true);
                    Set("VCentering", vcB.Text.Trim(), true);
                    Set("Control_First", firstBox.Text.Trim(), true);
                    Set("Control_Default", defBox.Text.Trim(), false);
                    Set("Control_Cancel", cancelBox.Text.Trim(), false);
                    // The list summary joins title and size. For example, "Welcome" with 370 and
                    // 270 gives "Welcome  ·  370 x 270". An empty title gives just "370 x 270".
                    item.Update(item.Name, (titleB.Text.Length > 0 ? titleB.Text + "  ·  " : "") + wB.Text + " x " + hB.Text);
                }
                else
                {
                    Set("Type", typeBox.Text.Trim(), true);
                    Set("X", xB.Text.Trim(), true);
                    Set("Y", yB.Text.Trim(), true);
                    Set("Width", cwB.Text.Trim(), true);
                    Set("Height", chB.Text.Trim(), true);
                    Set("Property", propB.Text.Trim(), false);
                    Set("Text", textB.Text, false);
                    Set("Control_Next", nextB.Text.Trim(), false);
                    Set("Help", helpB.Text.Trim(), false);
                    item.Update(item.Name, typeBox.Text.Trim());
                }
                page.UpdateEditCount();
                // The second line appears only when bits outside the checkbox mask survive. With
                // rawAttr 0x103 and mask 0x3, attrs keeps 0x100, and the line reads "kept from the
                // original: 0x100".
                rawText.Text = $"Attributes {attrs}  (0x{attrs:X})" + (attrs != (attrs & known) ? $"\nkept from the original: 0x{rawAttr & ~known:X}" : "");
            }

            internal void Set(string col, string value, bool @required = false)
            {
                if (!row.Table.Columns.Contains(col))
                {
                    return;
                }
                row[col] = value.Length > 0 || @required ? value : System.DBNull.Value;
            }

            internal void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                Commit();
            }

            internal void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                Commit();
            }

            internal void OnChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }

            internal void OnUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }

            internal void OnBitChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }

            /// <summary>
            /// The commit happens before the editor is rebuilt, so the new control type is already
            /// in the row when ShowDlgEditor reads it.
            /// </summary>
            internal void OnTypeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                Commit();
                page.ShowDlgEditor(item);
            }

            internal void OnBitUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }
        }

        private sealed class TaskEditorScope
        {
            public System.Windows.Controls.Grid grid;

            public System.Windows.Media.Brush lblFg;

            public int rr;

            public EditMSIPage.TaskData d0;

            public TaskItem item;

            public System.Windows.Controls.TextBox nameB;

            public System.Windows.Controls.TextBox progB;

            public System.Windows.Controls.TextBox argB;

            public System.Windows.Controls.ComboBox schedBox;

            public System.Windows.Controls.TextBox intB;

            public System.Windows.Controls.TextBox timeB;

            public System.Windows.Controls.TextBox dateB;

            public System.Windows.Controls.TextBox userB;

            public System.Windows.Controls.TextBox pwdB;

            public System.Windows.Controls.CheckBox cHighest;

            public EditMSIPage page;

            public System.Windows.Controls.Border intF;

            public System.Windows.Controls.Border timeF;

            public System.Windows.Controls.Border dateF;

            public System.Windows.Controls.Border pwdF;

            public System.Windows.Controls.TextBlock cmdText;

            public System.Windows.Controls.TextChangedEventHandler textHandler;

            internal void AddRow(string label, System.Windows.FrameworkElement @field)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition()
                {
                    Height = System.Windows.GridLength.Auto
                });
                System.Windows.Controls.TextBlock caption = new System.Windows.Controls.TextBlock()
                {
                    Text = label,
                    FontSize = 11d,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = lblFg,
                    Margin = new System.Windows.Thickness(0d, 9d, 8d, 0d),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                @field.Margin = new System.Windows.Thickness(0d, 4d, 0d, 4d);
                System.Windows.Controls.Grid.SetRow(caption, rr);
                System.Windows.Controls.Grid.SetColumn(caption, 0);
                System.Windows.Controls.Grid.SetRow(@field, rr);
                System.Windows.Controls.Grid.SetColumn(@field, 1);
                grid.Children.Add(caption);
                grid.Children.Add(@field);
                rr++;
            }

            /// <summary>
            /// Compares against the schedule the editor opened with, not the current selection.
            /// </summary>
            internal bool MatchesInitialSchedule(System.ValueTuple<string, string, bool, bool> x)
            {
                return x.Item1 == d0.Schedule;
            }

            /// <summary>
            /// Snapshots the fields into a TaskData. A schedule item without a string Tag falls
            /// back to "DAILY". The password is taken untrimmed, since spaces can be part of it.
            /// </summary>
            internal EditMSIPage.TaskData ReadFields()
            {
                return new EditMSIPage.TaskData()
                {
                    Key = item.Key,
                    TaskName = nameB.Text.Trim(),
                    Program = progB.Text.Trim(),
                    Arguments = argB.Text.Trim(),
                    Schedule = (schedBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "DAILY",
                    Interval = intB.Text.Trim(),
                    StartTime = timeB.Text.Trim(),
                    StartDate = dateB.Text.Trim(),
                    RunAs = userB.Text.Trim(),
                    Password = pwdB.Text,
                    Highest = cHighest.IsChecked.GetValueOrDefault()
                };
            }

            internal void Commit()
            {
                // Nothing is written while loading, or when the item has no create row to hold the
                // command.
                if (page._taskEditorLoading || item.CreateRow == null)
                {
                    return;
                }
                EditMSIPage.TaskData data = ReadFields();
                // An empty task name stops the commit before any column changes, so the rows keep
                // their last valid commands.
                if (data.TaskName.Length == 0)
                {
                    return;
                }
                // FirstOrDefault yields a default tuple for an unknown schedule: null strings and
                // both flags false. That disables the interval and time fields, and the ?? at line
                // 725 falls back to the raw schedule name.
                System.ValueTuple<string, string, bool, bool> schedule = EditMSIPage.TaskSchedules.FirstOrDefault(x => x.Item1 == data.Schedule);
                // Item3 controls the interval field. Item4 controls both start time and start date
                // together.
                intF.Opacity = schedule.Item3 ? 1d : 0.5;
                intB.IsEnabled = schedule.Item3;
                timeF.Opacity = schedule.Item4 ? 1d : 0.5;
                timeB.IsEnabled = schedule.Item4;
                dateF.Opacity = schedule.Item4 ? 1d : 0.5;
                dateB.IsEnabled = schedule.Item4;
                // A password is asked for only when RunAs is non-empty and is not SYSTEM in any
                // letter case.
                bool needsPassword = !data.RunAs.Equals("SYSTEM", System.StringComparison.OrdinalIgnoreCase) && data.RunAs.Length > 0;
                pwdF.Opacity = needsPassword ? 1d : 0.5;
                pwdB.IsEnabled = needsPassword;
                string create = EditMSIPage.BuildTaskCreate(data);
                string remove = EditMSIPage.BuildTaskRemove(data);
                // Target is written only if the column exists. The remove row is optional, and
                // when it is absent only the create command is updated.
                if (item.CreateRow.Table.Columns.Contains("Target"))
                {
                    item.CreateRow["Target"] = create;
                }
                System.Data.DataRow removeRow = item.RemoveRow;
                if (removeRow != null && removeRow.Table.Columns.Contains("Target"))
                {
                    removeRow["Target"] = remove;
                }
                page.UpdateEditCount();
                item.Update(data.TaskName, schedule.Item2 ?? data.Schedule);
                // The preview shows both generated commands above a fixed description of how the
                // action runs.
                cmdText.Text = "install    " + create + "\nuninstall  " + remove + "\n\nCustomAction type 3106, source SystemFolder, deferred without impersonation";
            }

            internal void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                Commit();
            }

            internal void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                Commit();
            }

            internal void OnChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }

            internal void OnUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                Commit();
            }
        }

        /// <summary>
        /// Holds the TaskData whose Schedule the predicate compares against, matching on the first
        /// tuple element.
        /// </summary>
        private sealed class ScheduleMatch
        {
            public EditMSIPage.TaskData d;

            internal bool Matches(System.ValueTuple<string, string, bool, bool> x)
            {
                return x.Item1 == d.Schedule;
            }
        }

        private sealed partial class CertEditorScope
        {
            public System.Windows.Controls.Grid grid;

            public System.Windows.Media.Brush lblFg;

            public int rr;

            public EditMSIPage page;

            public EditMSIPage.CertData d0;

            public CertItem item;

            public System.Windows.Controls.ComboBox scopeBox;

            public System.Windows.Controls.TextBox fileB;

            public System.Windows.Controls.ComboBox storeBox;

            public System.Windows.Controls.TextBox remB;

            public System.Windows.Controls.TextBlock cmdText;

            internal void AddRow(string label, System.Windows.FrameworkElement @field)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition()
                {
                    Height = System.Windows.GridLength.Auto
                });
                System.Windows.Controls.TextBlock caption = new System.Windows.Controls.TextBlock()
                {
                    Text = label,
                    FontSize = 11d,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = lblFg,
                    Margin = new System.Windows.Thickness(0d, 9d, 8d, 0d),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                @field.Margin = new System.Windows.Thickness(0d, 4d, 0d, 4d);
                System.Windows.Controls.Grid.SetRow(caption, rr);
                System.Windows.Controls.Grid.SetColumn(caption, 0);
                System.Windows.Controls.Grid.SetRow(@field, rr);
                System.Windows.Controls.Grid.SetColumn(@field, 1);
                grid.Children.Add(caption);
                grid.Children.Add(@field);
                rr++;
            }

            /// <summary>
            /// Builds a wrapped caption-coloured note, used for help text under fields.
            /// </summary>
            internal System.Windows.Controls.TextBlock Hint(string t)
            {
                return new System.Windows.Controls.TextBlock()
                {
                    Text = t,
                    FontSize = 11d,
                    Foreground = lblFg,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                };
            }

            /// <summary>
            /// The file picker starts from the file recorded when the editor opened.
            /// </summary>
            internal string PickFile()
            {
                return page.PickFileFromPackage("Select a file", d0.File);
            }

            /// <summary>
            /// Matches a store entry by key against the store the editor opened with.
            /// </summary>
            internal bool MatchesInitialStore(System.ValueTuple<string, string> x)
            {
                return x.Item1 == d0.Store;
            }
        }
    }
}
