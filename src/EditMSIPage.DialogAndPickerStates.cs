/*
 * Holds the state behind the page's modal editors and pickers: each class keeps the controls and
 * brushes that were built for one window, and handles that window's events. The window's code
 * fills in the public fields, then wires up the handlers. Save or Accept writes the user's choice
 * into `result` before closing the window; Cancel sets `result` to null and closes it. The three
 * tree pickers build their trees the same way, with a recursive AddNode over InstallDirNode. Each
 * item that AddNode creates is also added to a flat `items` list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SwiftPack.Views;

    public partial class EditMSIPage
    {
        private sealed partial class UpgradeDialogState
        {
            /// <summary>
            /// Builds the UpgradeData from trimmed text and from the checkboxes; `== true` makes an
            /// indeterminate (null) checkbox count as false. The result is stored before the window
            /// closes.
            /// </summary>
            internal void Save()
            {
                result = new UpgradeData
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
                };
                win.Close();
            }

            /// <summary>
            /// A null result is the only thing that tells a cancelled dialog apart from a saved
            /// one.
            /// </summary>
            internal void Cancel()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Puts the caret in the upgrade code box once the window is shown.
            /// </summary>
            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                codeBox.Focus();
            }
        }

        /// <summary>
        /// State for the component editor. `cg` and `r` act as a row cursor for laying out fields,
        /// and `init` supplies both the starting values and the values the dialog passes through
        /// unchanged.
        /// </summary>
        private sealed class ComponentDialogState
        {
            public Grid cg;
            public Brush lblFg;
            /// <summary>
            /// Index of the next free row in `cg`; AddField advances it by two for each field.
            /// </summary>
            public int r;
            public EditMSIPage page;
            public ComponentData init;
            public ComponentData result;
            public TextBox dirBox;
            public TextBox idBox;
            public TextBox kpBox;
            public TextBox condBox;
            public ComboBox locBox;
            public CheckBox cPerm;
            public CheckBox cNever;
            public CheckBox c64;
            public CheckBox cUninst;
            public CheckBox cShared;
            public Window win;

            /// <summary>
            /// Adds two Auto-height rows: the label goes in row r and the field in row r+1, both
            /// spanning two columns. For example, with r=0 the label lands in row 0, the field in
            /// row 1, and r ends at 2. Passing `first` drops the label's top margin so the first
            /// field sits flush with the top.
            /// </summary>
            internal void AddField(string text, FrameworkElement field, bool first = false)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, first ? 0 : 10, 0, 4)
                };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0); Grid.SetColumnSpan(lbl, 2);
                cg.Children.Add(lbl);
                r++;
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(field, r); Grid.SetColumn(field, 0); Grid.SetColumnSpan(field, 2);
                cg.Children.Add(field);
                r++;
            }

            /// <summary>
            /// Only creates the checkbox; placing it in a panel is left to the caller. The fixed
            /// width of 230 gives every toggle the same footprint.
            /// </summary>
            internal CheckBox AddToggle(string label, bool on)
            {
                var cb = new CheckBox
                {
                    Content = label, IsChecked = on, Foreground = lblFg, FontSize = 12,
                    Width = 230, Margin = new Thickness(0, 4, 12, 4),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                return cb;
            }

            /// <summary>
            /// Opens the page's folder picker starting from the component's current directory and
            /// returns whatever that picker returns.
            /// </summary>
            internal string PickDirectory()
            {
                return page.PickDirectoryKey("Select a folder", init.Directory);
            }

            /// <summary>
            /// Matches on the option's display Text, not its Value, against the stored location.
            /// </summary>
            internal bool MatchesLocation((string Text, string Value) x)
            {
                return x.Text == init.Location;
            }

            /// <summary>
            /// Location comes from the selected item's Tag, falling back to "Local" when nothing is
            /// selected or the Tag is not a string. RegKeyPath, SharedDll, Odbc, Transitive and
            /// DisableReflection are copied from `init` because this state has no controls for
            /// them. Unlike the upgrade dialog, the text fields are not trimmed.
            /// </summary>
            internal void Save()
            {
                result = new ComponentData
                {
                    Directory = dirBox.Text, ComponentId = idBox.Text, KeyPath = kpBox.Text,
                    Condition = condBox.Text,
                    Location = (locBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Local",
                    RegKeyPath = init.RegKeyPath, SharedDll = init.SharedDll, Odbc = init.Odbc, Transitive = init.Transitive,
                    DisableReflection = init.DisableReflection, Permanent = cPerm.IsChecked == true,
                    NeverOverwrite = cNever.IsChecked == true,
                    Bit64 = c64.IsChecked == true,
                    UninstallOnSupersede = cUninst.IsChecked == true,
                    Shared = cShared.IsChecked == true
                };
                win.Close();
            }

            /// <summary>
            /// Null result marks the component edit as cancelled.
            /// </summary>
            internal void Cancel()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Starts the user in the directory field.
            /// </summary>
            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                dirBox.Focus();
            }
        }

        /// <summary>
        /// State for the feature editor. It also carries the box colours so AddCombo can style
        /// combos like the text fields.
        /// </summary>
        private sealed class FeatureDialogState
        {
            public Grid cg;
            public Brush lblFg;
            public int r;
            public Brush boxBg;
            public Brush valFg;
            public Brush boxBdr;
            public EditMSIPage page;
            public FeatureData init;
            public FeatureData result;
            public TextBox titleBox;
            public TextBox descBox;
            public TextBox lvlBox;
            public TextBox dirBox;
            public ComboBox visCombo;
            public ComboBox instCombo;
            public Window win;

            /// <summary>
            /// Same two-rows-per-field layout as the component dialog: the label in row r, the
            /// field in row r+1, and r advanced by two.
            /// </summary>
            internal void AddField(string text, FrameworkElement field, bool first = false)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    Margin = new Thickness(0, first ? 0 : 10, 0, 4)
                };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0); Grid.SetColumnSpan(lbl, 2);
                cg.Children.Add(lbl);
                r++;
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(field, r); Grid.SetColumn(field, 0); Grid.SetColumnSpan(field, 2);
                cg.Children.Add(field);
                r++;
            }

            /// <summary>
            /// Each option becomes an item whose Content is the display text and whose Tag is the
            /// stored value; Save reads the Tag back. The initial selection is the first option
            /// whose Value equals `sel`, or index 0 when none matches. For example, with options
            /// valued "A","B" and sel "B", index 1 is selected; with sel null, index 0. The combo
            /// is returned unplaced.
            /// </summary>
            internal ComboBox AddCombo((string Value, string Text)[] opts, string sel)
            {
                var cmb = new ComboBox
                {
                    FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
                    Background = boxBg, Foreground = valFg, BorderBrush = boxBdr
                };
                foreach (var o in opts)
                {
                    var item = new ComboBoxItem { Content = o.Text, Tag = o.Value };
                    cmb.Items.Add(item);
                }
                int at = Array.FindIndex(opts, o => o.Value == sel);
                cmb.SelectedIndex = at >= 0 ? at : 0;
                return cmb;
            }

            /// <summary>
            /// Opens the page's folder picker seeded with the feature's current directory.
            /// </summary>
            internal string PickDirectory()
            {
                return page.PickDirectoryKey("Select a folder", init.Directory);
            }

            /// <summary>
            /// Display falls back to "Expanded" and Install to "Local" when no combo item with a
            /// string Tag is selected. Level is kept as raw text, not parsed.
            /// </summary>
            internal void Save()
            {
                result = new FeatureData
                {
                    Title = titleBox.Text, Description = descBox.Text, Level = lvlBox.Text,
                    Directory = dirBox.Text,
                    Display = (visCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Expanded",
                    Install = (instCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Local"
                };
                win.Close();
            }

            /// <summary>
            /// Null result marks the feature edit as cancelled.
            /// </summary>
            internal void Cancel()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Selecting the text before focusing means typing replaces the existing title.
            /// </summary>
            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                titleBox.SelectAll();
                titleBox.Focus();
            }
        }

        /// <summary>
        /// State for a list picker with a preview pane. `preview` renders an item's key to an
        /// image, and `onBrowse` offers an outside value that is not in the list.
        /// </summary>
        private sealed class PreviewPickerState
        {
            public ListBox list;
            public Func<string, ImageSource> preview;
            public List<(string, string)> items;
            public string result;
            public Window win;
            public Func<string> onBrowse;

            /// <summary>
            /// Closes only when the selected entry is a ListBoxItem with a string Tag; otherwise
            /// the window stays open and `result` is untouched.
            /// </summary>
            internal void AcceptSelected()
            {
                if (list.SelectedItem is ListBoxItem li && li.Tag is string tag)
                {
                    result = tag;
                    win.Close();
                }
            }

            /// <summary>
            /// If `onBrowse` is missing or returns null, the picker stays open so the user can
            /// still choose from the list.
            /// </summary>
            internal void Browse()
            {
                string picked = onBrowse?.Invoke();
                if (picked == null)
                    return;
                result = picked;
                win.Close();
            }

            internal void Cancel()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Sets the same null result as Cancel, so a caller cannot tell the two apart from
            /// `result`.
            /// </summary>
            internal void Dismiss()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Double-clicking an entry behaves like pressing the accept button.
            /// </summary>
            internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
            {
                AcceptSelected();
            }
        }

        /// <summary>
        /// Drives the image and caption beside a PreviewPickerState, reading that picker's list,
        /// preview function and items.
        /// </summary>
        private sealed class PreviewPaneState
        {
            public Image shot;
            public TextBlock caption;
            public PreviewPickerState picker;

            /// <summary>
            /// The key is the selected item's string Tag, or "" when there is none; the preview
            /// function is called only for a non-empty key. The caption is chosen in this order: an
            /// empty list, then no selection, then a null image, then the key with pixel size. For
            /// example, a 640x480 BitmapSource for key K gives "K\n640 x 480 px". A non-bitmap
            /// ImageSource shows only the key and an empty second line.
            /// </summary>
            internal void UpdatePreview()
            {
                string key = picker.list.SelectedItem is ListBoxItem li && li.Tag is string tag ? tag : "";
                ImageSource img = key.Length > 0 ? picker.preview(key) : null;
                shot.Source = img;
                string size = img is BitmapSource bmp ? bmp.PixelWidth + " x " + bmp.PixelHeight + " px" : "";
                caption.Text = picker.items.Count == 0 ? "Nothing here to preview."
                    : key.Length == 0 ? "Select an item to see it here."
                    : img == null ? key + "\nNo preview: this row does not hold a picture Windows can decode."
                    : key + "\n" + size;
            }

            /// <summary>
            /// Refreshes the preview on every selection change, including when the selection is
            /// cleared.
            /// </summary>
            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// State for the file picker: a folder tree on the left and that folder's files on the
        /// right. The chosen file is returned in `[#key]` form.
        /// </summary>
        private sealed class FilePickerState
        {
            /// <summary>
            /// File rows found anywhere in the directory tree, gathered by CollectPlaced; the set
            /// keeps each row only once.
            /// </summary>
            public HashSet<DataRow> placed;
            public SolidColorBrush selBg;
            public SolidColorBrush iconBrush;
            public List<TreeViewItem> items;
            public EditMSIPage page;
            public ListView list;
            public TextBox box;
            public string title;
            public string result;
            public Window win;

            /// <summary>
            /// Walks the node and every descendant depth-first, adding each node's file rows to
            /// `placed`.
            /// </summary>
            internal void CollectPlaced(InstallDirNode n)
            {
                foreach (DataRow row in n.FileRows)
                    placed.Add(row);
                foreach (InstallDirNode child in n.Children)
                    CollectPlaced(child);
            }

            /// <summary>
            /// Overrides the system highlight brushes in the element's own resources. Selected
            /// items then use `selBg` with white text whether or not the control has focus.
            /// </summary>
            internal void ApplySelectionColors(FrameworkElement c)
            {
                c.Resources[SystemColors.HighlightBrushKey] = selBg;
                c.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = selBg;
                c.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
                c.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
            }

            /// <summary>
            /// Builds a header from a folder icon, the node's display name and its file count in
            /// brackets, and tags the item with the node so selection handlers can recover it. The
            /// recursion adds parents to `items` before their children, and the top-level item is
            /// returned.
            /// </summary>
            internal TreeViewItem AddNode(InstallDirNode n, ItemCollection into)
            {
                var header = new StackPanel { Orientation = Orientation.Horizontal };
                header.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = MsiIcons.Folder,
                    Stroke = iconBrush,
                    Fill = Brushes.Transparent,
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    Width = 15,
                    Height = 15,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                header.Children.Add(new TextBlock { Text = n.Display, VerticalAlignment = VerticalAlignment.Center });
                header.Children.Add(new TextBlock
                {
                    Text = "  [" + n.Files + "]",
                    FontSize = 11,
                    Opacity = 0.65,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var item = new TreeViewItem { Header = header, Tag = n, Padding = new Thickness(2) };
                into.Add(item);
                items.Add(item);
                foreach (InstallDirNode child in n.Children)
                    AddNode(child, item.Items);
                return item;
            }

            /// <summary>
            /// A null node gives an empty list. Deleted or detached rows are skipped. The rows are
            /// sorted by LongName, ordinal and case-insensitive, and each FileRow gets the page's
            /// edit-count callback. The text box is cleared because the list's selection starts
            /// empty.
            /// </summary>
            internal void ShowFiles(InstallDirNode node)
            {
                var rows = new List<FileRow>();
                if (node != null)
                {
                    foreach (DataRow row in node.FileRows)
                    {
                        if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                            rows.Add(new FileRow(row, page.UpdateEditCount));
                    }
                }
                rows.Sort((a, b) => string.Compare(a.LongName, b.LongName, StringComparison.OrdinalIgnoreCase));
                list.ItemsSource = rows;
                box.Text = "";
            }

            /// <summary>
            /// A selection that is not a TreeViewItem tagged with a node passes null and so empties
            /// the file list.
            /// </summary>
            internal void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> ev)
            {
                ShowFiles((ev.NewValue as TreeViewItem)?.Tag as InstallDirNode);
            }

            /// <summary>
            /// Shows the selected file as a `[#key]` reference, e.g. key F1 gives `[#F1]`; no
            /// selection or an empty key clears the box.
            /// </summary>
            internal void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                var row = list.SelectedItem as FileRow;
                box.Text = row != null && row.Key.Length > 0 ? "[#" + row.Key + "]" : "";
            }

            /// <summary>
            /// Without a selected file that has a non-empty key, a message explains the two panes
            /// and the window stays open. The result is built from the row's key, not from the text
            /// box, so edits to the box do not change what is returned.
            /// </summary>
            internal void Accept()
            {
                var row = list.SelectedItem as FileRow;
                if (row == null || row.Key.Length == 0)
                {
                    page.MstMessage("Select a file on the right.\n\nThe tree on the left holds the package's folders; choosing one shows the files that install into it.",
                        title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                result = "[#" + row.Key + "]";
                win.Close();
            }

            internal void Cancel()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Accepts only when a file row is selected, so a double-click on empty space shows no
            /// warning.
            /// </summary>
            internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
            {
                if (list.SelectedItem is FileRow)
                    Accept();
            }
        }

        /// <summary>
        /// State for picking a directory key. The tree fills two read-only fields, and the key
        /// field's text is what Accept returns.
        /// </summary>
        private sealed class FolderPickerState
        {
            public SolidColorBrush iconBrush;
            public List<TreeViewItem> items;
            public Grid cg;
            public Brush lblFg;
            public Brush valFg;
            public Brush boxBg;
            public Brush boxBdr;
            /// <summary>
            /// Next free row in `cg`; AddReadOnlyField advances it by one.
            /// </summary>
            public int r;
            public TextBox keyBox;
            public TextBox pathBox;
            public EditMSIPage page;
            public string title;
            public string result;
            public Window win;

            /// <summary>
            /// Same tree building as the file picker, but each item's tooltip also shows the node's
            /// key and bracketed form.
            /// </summary>
            internal TreeViewItem AddNode(InstallDirNode n, ItemCollection into)
            {
                var header = new StackPanel { Orientation = Orientation.Horizontal };
                header.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = MsiIcons.Folder,
                    Stroke = iconBrush,
                    Fill = Brushes.Transparent,
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    Width = 15,
                    Height = 15,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                header.Children.Add(new TextBlock { Text = n.Display, VerticalAlignment = VerticalAlignment.Center });
                header.Children.Add(new TextBlock
                {
                    Text = "  [" + n.Files + "]",
                    FontSize = 11,
                    Opacity = 0.65,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var item = new TreeViewItem
                {
                    Header = header,
                    Tag = n,
                    Padding = new Thickness(2),
                    ToolTip = n.Key + "   " + n.Bracketed
                };
                into.Add(item);
                items.Add(item);
                foreach (InstallDirNode child in n.Children)
                    AddNode(child, item.Items);
                return item;
            }

            /// <summary>
            /// Uses one Auto row per field: the label in column 0 and a bordered read-only box in
            /// column 1; r advances by one. The inner TextBox is returned so the selection handler
            /// can set its text. The arrow cursor keeps it from looking editable.
            /// </summary>
            internal TextBox AddReadOnlyField(string label, string tip)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var value = new TextBox
                {
                    FontSize = 12,
                    Padding = new Thickness(8, 5, 8, 5),
                    IsReadOnly = true,
                    Background = Brushes.Transparent,
                    Foreground = valFg,
                    BorderThickness = new Thickness(0),
                    ToolTip = tip,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Arrow
                };
                var frame = new Border
                {
                    Background = boxBg,
                    BorderBrush = boxBdr,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    SnapsToDevicePixels = true,
                    Margin = new Thickness(0, 2, 0, 2),
                    Child = value
                };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
                Grid.SetRow(frame, r); Grid.SetColumn(frame, 1);
                cg.Children.Add(lbl);
                cg.Children.Add(frame);
                r++;
                return value;
            }

            /// <summary>
            /// Fills the key and bracketed path from the selected node; when no node is selected,
            /// both fields are cleared.
            /// </summary>
            internal void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> ev)
            {
                var node = (ev.NewValue as TreeViewItem)?.Tag as InstallDirNode;
                keyBox.Text = node?.Key ?? "";
                pathBox.Text = node?.Bracketed ?? "";
            }

            /// <summary>
            /// An empty key means no folder was chosen: a message is shown and the window stays
            /// open. Otherwise the trimmed key becomes the result.
            /// </summary>
            internal void Accept()
            {
                string key = keyBox.Text.Trim();
                if (key.Length == 0)
                {
                    page.MstMessage("Select a folder in the tree.", title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                result = key;
                win.Close();
            }

            internal void Cancel()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Accepts only once a folder has filled the key field, so a stray double-click shows
            /// no message.
            /// </summary>
            internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
            {
                if (keyBox.Text.Trim().Length > 0)
                    Accept();
            }
        }

        /// <summary>
        /// State for a picker that returns a folder path. The tree seeds an editable box, and
        /// Accept returns that box's text after MsiTokenizePath has processed it.
        /// </summary>
        private sealed class FolderPathPickerState
        {
            public SolidColorBrush iconBrush;
            public List<TreeViewItem> items;
            public TextBox box;
            public string result;
            public Window win;

            /// <summary>
            /// Same recursive tree building as the other pickers, without tooltips.
            /// </summary>
            internal TreeViewItem AddNode(InstallDirNode n, ItemCollection into)
            {
                var header = new StackPanel { Orientation = Orientation.Horizontal };
                header.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = MsiIcons.Folder,
                    Stroke = iconBrush,
                    Fill = Brushes.Transparent,
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    Width = 15,
                    Height = 15,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                header.Children.Add(new TextBlock { Text = n.Display, VerticalAlignment = VerticalAlignment.Center });
                header.Children.Add(new TextBlock
                {
                    Text = "  [" + n.Files + "]",
                    FontSize = 11,
                    Opacity = 0.65,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var item = new TreeViewItem { Header = header, Tag = n, Padding = new Thickness(2) };
                into.Add(item);
                items.Add(item);
                foreach (InstallDirNode child in n.Children)
                    AddNode(child, item.Items);
                return item;
            }

            /// <summary>
            /// Only a real node overwrites the box; other selection changes leave whatever the user
            /// typed.
            /// </summary>
            internal void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> ev)
            {
                if (ev.NewValue is TreeViewItem item && item.Tag is InstallDirNode node)
                    box.Text = node.Bracketed;
            }

            /// <summary>
            /// Empty or whitespace-only text does nothing and shows no message. Otherwise the
            /// trimmed text is passed through MsiTokenizePath, and that output, not the raw text,
            /// becomes the result.
            /// </summary>
            internal void Accept()
            {
                string text = box.Text.Trim();
                if (text.Length == 0)
                    return;
                result = MsiTokenizePath(text);
                win.Close();
            }

            /// <summary>
            /// Null result marks the path picker as cancelled.
            /// </summary>
            internal void Cancel()
            {
                result = null;
                win.Close();
            }

            /// <summary>
            /// Enter accepts the box's current text, which may be typed by hand rather than chosen
            /// in the tree.
            /// </summary>
            internal void OnKeyDown(object sender, KeyEventArgs ev)
            {
                if (ev.Key == Key.Enter)
                    Accept();
            }
        }
    }
