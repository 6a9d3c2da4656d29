/*
 * Nested helper classes that hold the working state for the page's row editors, each built as a
 * two-column form over a System.Data row. Every editor scope carries a Grid, a caption brush and a
 * running row index rr, and its AddRow places a caption in column 0 and a field in column 1 of a
 * new auto-height row, so fields appear in the order they are added. The scopes also keep the
 * created controls and handler delegates as fields, so code outside the building step can reach
 * them through one object. LocatorWriter writes strings into a DataRow, storing empty optional
 * values as DBNull. ScheduleMatch, LocatorWriter.MatchesKind and
 * CertEditorScope.MatchesInitialStore test a tuple's first item against a stored value and have
 * the shape of a predicate.
 */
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
        /// <summary>
        /// Pairs a kind string with the DataRow that Set writes into; both fields must be assigned
        /// before MatchesKind or Set is called.
        /// </summary>
        private sealed class LocatorWriter
        {
            public string kind;

            public System.Data.DataRow row;

            /// <summary>
            /// Only Item1 is compared, with ordinal string equality; the second and third tuple
            /// items play no part in the match.
            /// </summary>
            internal bool MatchesKind(System.ValueTuple<string, string, string> x)
            {
                return x.Item1 == kind;
            }

            internal void Set(string col, string value, bool @required = false)
            {
                // A missing column is skipped silently rather than throwing, so one writer can be
                // used against tables whose column sets differ.
                if (!row.Table.Columns.Contains(col))
                {
                    return;
                }
                // An empty string becomes DBNull unless required is true: Set("A", "") stores
                // DBNull, Set("A", "", true) stores "". Length is read, so value must not be null.
                row[col] = value.Length > 0 || @required ? value : System.DBNull.Value;
            }
        }

        /// <summary>
        /// Shared state for one editor form: AddRow lays fields out in grid, and the combo boxes,
        /// text box, item and handlers are kept here so later code works from this one object.
        /// </summary>
        private sealed class OdbcEditorScope
        {
            public System.Windows.Controls.Grid grid;

            public System.Windows.Media.Brush lblFg;

            /// <summary>
            /// Index of the next grid row; AddRow places its pair at rr and then increments it, so
            /// if rr lags the grid's existing row count, new fields share a row with earlier ones.
            /// </summary>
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

            internal void AddRow(string label, System.Windows.FrameworkElement @field)
            {
                // An Auto row sizes to its tallest child, so multi-line fields grow their row
                // instead of being clipped.
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition()
                {
                    Height = System.Windows.GridLength.Auto
                });
                // The caption is top-aligned with a top margin of 9 against the field's 4, so its
                // baseline sits 5 units below the field's top edge rather than centring on a tall
                // field.
                System.Windows.Controls.TextBlock caption = new System.Windows.Controls.TextBlock()
                {
                    Text = label,
                    FontSize = 11d,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = lblFg,
                    Margin = new System.Windows.Thickness(0d, 9d, 8d, 0d),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                // Any margin the caller set on the field is overwritten here, so spacing stays
                // uniform down the form.
                @field.Margin = new System.Windows.Thickness(0d, 4d, 0d, 4d);
                System.Windows.Controls.Grid.SetRow(caption, rr);
                System.Windows.Controls.Grid.SetColumn(caption, 0);
                System.Windows.Controls.Grid.SetRow(@field, rr);
                System.Windows.Controls.Grid.SetColumn(@field, 1);
                grid.Children.Add(caption);
                grid.Children.Add(@field);
                // Incremented only after both children are placed, so each call uses exactly one
                // new row.
                rr++;
            }
        }

        /// <summary>
        /// State for the dialog editor form: layout brushes, the text and combo controls for each
        /// column, and the attribute flag checkboxes built from rawAttr.
        /// </summary>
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

            /// <summary>
            /// Bit flags read from the row; BuildAttributeChecks uses them only to set each
            /// checkbox's initial state.
            /// </summary>
            public int rawAttr;

            /// <summary>
            /// Each checkbox is stored with its bit so the checked flags can later be matched back
            /// to their values; BuildAttributeChecks appends to it, so it must be created before
            /// that call.
            /// </summary>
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
            /// The initial text comes from the row through Col; the rounded frame goes into the
            /// grid while the inner TextBox is returned, so callers read and edit the value through
            /// the returned box.
            /// </summary>
            internal System.Windows.Controls.TextBox AddUnitsField(string col, string label)
            {
                (System.Windows.Controls.Border frame, System.Windows.Controls.TextBox box) = EditMSIPage.MakeRoundedField(EditMSIPage.Col(row, col), boxBg, boxBdr, valFg, false, null, "📁", "Browse");
                // The tooltip explains that these values are in dialog units rather than pixels,
                // since the numbers typed here are not screen sizes.
                box.ToolTip = "In installer units: one horizontal unit is a twelfth of the dialog font's average character width, not a pixel.";
                AddRow(label, frame);
                return box;
            }

            internal System.Windows.Controls.WrapPanel BuildAttributeChecks(System.ValueTuple<int, string>[] bits)
            {
                System.Windows.Controls.WrapPanel panel = new System.Windows.Controls.WrapPanel();
                foreach ((int bit, string text) in bits)
                {
                    // A box starts checked only when every bit of its mask is set: with rawAttr 5,
                    // bit 4 is checked, bit 2 is not, and a two-bit mask of 6 is not, because 5 &
                    // 6 is 4.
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
                    // Boxes are recorded in the same order as the bits array, one entry per
                    // element, duplicates included.
                    attrBoxes.Add((check, bit));
                    panel.Children.Add(check);
                }
                return panel;
            }

            /// <summary>
            /// The combo is editable, so the text can be any value, not just one of names; it
            /// starts as the row's current value even when that value is absent from the list.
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
                // Names are added in the given order with no sorting or removal of duplicates.
                foreach (string name in names)
                {
                    box.Items.Add(name);
                }
                // The wrapped control goes into the grid but the bare ComboBox is returned, so
                // callers attach handlers and read Text on the box itself.
                AddRow(label, EditMSIPage.RoundWrapControl(box, boxBg, boxBdr));
                return box;
            }
        }

        /// <summary>
        /// State for the task editor form: d0 holds the starting data, the text boxes and combo
        /// hold the edited values, and the Border fields keep the frames of some fields apart from
        /// their inner boxes.
        /// </summary>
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

            /// <summary>
            /// Same layout steps as the other scopes' AddRow; each scope keeps its own rr, so rows
            /// added through one scope never advance another's count.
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
        }

        /// <summary>
        /// Holds one TaskData so its Matches method can be used as a one-argument test over
        /// schedule tuples.
        /// </summary>
        private sealed class ScheduleMatch
        {
            public EditMSIPage.TaskData d;

            internal bool Matches(System.ValueTuple<string, string, bool, bool> x)
            {
                // Only Item1 is compared with d.Schedule; the two bool items in the tuple do not
                // affect the result.
                return x.Item1 == d.Schedule;
            }
        }

        private sealed partial class CertEditorScope
        {
            /// <summary>
            /// The certificate editor's grid, filled row by row through AddRow with rr as the next
            /// free row.
            /// </summary>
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
            /// Builds a wrapping note in the caption brush but does not add it to the grid; the
            /// caller decides where it goes.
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

            internal string PickFile()
            {
                // The file picker is seeded with d0.File, the value the editor opened with, not
                // the current text of fileB; its result is returned unchanged.
                return page.PickFileFromPackage("Select a file", d0.File);
            }

            internal bool MatchesInitialStore(System.ValueTuple<string, string> x)
            {
                // Compares against d0.Store, the store the editor opened with, so the match does
                // not follow later changes in storeBox.
                return x.Item1 == d0.Store;
            }
        }
    }
}
