/*
 * Builds two parts of the MSI editing page: a form for a scheduled task that a custom action row
 * creates, and a scaled drawing of one dialog's controls. The task form splits the create row's
 * Target command into fields, and every field change rebuilds the create and remove commands and
 * writes them straight back into the create and remove rows. The dialog canvas is cleared and
 * redrawn by RenderDlgCanvas when the layout view is chosen or the zoom changes, keeping the zoom,
 * a visual-to-item map and drag state in page fields. Pictures for Bitmap, Icon and picture
 * PushButton controls come from BinaryImage, which caches each result by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        /// <summary>
        /// Builds a label/field grid for one task and puts it in TaskEditorHost. _taskEditorLoading
        /// is set while the form is built, and RebuildTaskCommands does nothing while it is set.
        /// </summary>
        void ShowTaskEditor(TaskItem item)
        {
            // With no host, or an item without a create row, nothing is shown or changed and the
            // loading flag is never touched.
            if (TaskEditorHost == null || item.CreateRow == null) return;
            _taskEditorLoading = true;
            // Theme brushes, each with a fixed fallback when the resource is not found.
            var bg = Application.Current.TryFindResource("InputBgBrush") as Brush ?? Brushes.White;
            var bdr = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            var lblFg = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            var fg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            // The label column is a fixed 118 wide; the field column takes the rest of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // rr is the next free row; each Add call appends one auto-height row, so rows appear
            // in the order Add is called.
            int rr = 0;
            void Add(string labelText, FrameworkElement content)
            {
                var label = new TextBlock { Text = labelText, FontSize = 12, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                Grid.SetRow(label, rr); Grid.SetColumn(label, 0);
                Grid.SetRow(content, rr); Grid.SetColumn(content, 1);
                // This overwrites whatever margin the content already had, so spacing between rows
                // stays uniform.
                content.Margin = new Thickness(0, 3, 0, 3);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.Children.Add(label); grid.Children.Add(content); rr++;
            }
            if (!item.Managed)
            {
                // A hand-written action: read it, leave it alone. Editing it is the Custom Actions page's job.
                Add("Custom action", new TextBlock { Text = Col(item.CreateRow, "Action"), FontSize = 12, Foreground = fg, TextWrapping = TextWrapping.Wrap });
                Add("Command", new TextBlock { Text = Col(item.CreateRow, "Target"), FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = fg, TextWrapping = TextWrapping.Wrap });
                Add("", new TextBlock { Text = "This package already creates a task through its own custom action. Edit it under Custom actions; this view only manages the ones it wrote itself.",
                    FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap });
                // The flag is a page field checked by RebuildTaskCommands, so it is cleared here
                // before this early return.
                TaskEditorHost.Content = grid; _taskEditorLoading = false; return;
            }
            // Splits the row's current Target command into the TaskData values that seed each
            // input below.
            var d = ParseTaskCommand(item.Key, Col(item.CreateRow, "Target"));
            // MakeRoundedField returns a pair: Item1 is the wrapper placed in the grid, Item2 the
            // inner TextBox that is read and watched.
            var nameB = MakeRoundedField(d.TaskName, bg, bdr, fg, false, null, "📁", "Browse");
            Add("Task name", nameB.Item1);
            var progB = MakeRoundedField(d.Program, bg, bdr, fg, false, null, "📁", "Browse");
            progB.Item2.ToolTip = "The program the task runs. Directory properties work here: the command line is resolved when the install script is written, not when it runs.";
            Add("Program", progB.Item1);
            var argB = MakeRoundedField(d.Arguments, bg, bdr, fg, false, null, "📁", "Browse");
            Add("Arguments", argB.Item1);
            var schedBox = new ComboBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), Background = bg, Foreground = fg, BorderBrush = bdr };
            foreach (var sched in TaskSchedules)
                schedBox.Items.Add(new ComboBoxItem { Content = sched.Item2, Tag = sched.Item1 });
            int sIdx = Array.FindIndex(TaskSchedules, s => s.Item1 == d.Schedule);
            // A parsed schedule missing from TaskSchedules selects the second entry, and
            // ReadFields then reports that entry's Tag, not the parsed value.
            schedBox.SelectedIndex = sIdx >= 0 ? sIdx : 1;
            Add("Runs", RoundWrapControl(schedBox, bg, bdr));
            var intF = MakeRoundedField(d.Interval, bg, bdr, fg, false, null, "📁", "Browse");
            intF.Item2.ToolTip = "Every N days, weeks or months.";
            Add("Every", intF.Item1);
            var timeF = MakeRoundedField(d.StartTime, bg, bdr, fg, false, null, "📁", "Browse");
            timeF.Item2.ToolTip = "24-hour HH:MM.";
            Add("At", timeF.Item1);
            var dateF = MakeRoundedField(d.StartDate, bg, bdr, fg, false, null, "📁", "Browse");
            dateF.Item2.ToolTip = "Optional first run date, in the target machine's short date format.";
            Add("Starting", dateF.Item1);
            var userF = MakeRoundedField(d.RunAs, bg, bdr, fg, false, null, "📁", "Browse");
            userF.Item2.ToolTip = "SYSTEM needs no password. A named account does, and it is stored in the package in clear text unless you hide the target.";
            Add("Run as", userF.Item1);
            var pwdF = MakeRoundedField(d.Password, bg, bdr, fg, false, null, "📁", "Browse");
            Add("Password", pwdF.Item1);
            var highest = new CheckBox { Content = "Run with highest privileges", IsChecked = d.Highest, Foreground = fg, FontSize = 12, Margin = new Thickness(0, 6, 0, 6) };
            Add("", highest);
            var cmdText = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = lblFg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            Add("Commands", cmdText);
            // Every one of these text boxes feeds ReadFields, so any keystroke in any of them
            // regenerates both commands.
            TextBox[] textBoxes = { nameB.Item2, progB.Item2, argB.Item2, intF.Item2, timeF.Item2, dateF.Item2, userF.Item2, pwdF.Item2 };
            foreach (var tb in textBoxes) tb.TextChanged += (s, e) => RebuildTaskCommands();
            schedBox.SelectionChanged += (s, e) => RebuildTaskCommands();
            // Both Checked and Unchecked are hooked because IsChecked changes either way.
            highest.Checked += (s, e) => RebuildTaskCommands();
            highest.Unchecked += (s, e) => RebuildTaskCommands();
            TaskEditorHost.Content = grid;
            _taskEditorLoading = false;
            // One rebuild after the flag clears sets the enabled states and the Commands text from
            // the loaded values, and also writes the regenerated commands into the rows before any
            // edit is made.
            RebuildTaskCommands();

            // Snapshot of the form: every text is trimmed except Password, which is kept exactly
            // as typed. Schedule falls back to "DAILY" when nothing is selected or the Tag is not
            // a string.
            EditMSIPage.TaskData ReadFields()
            {
                return new EditMSIPage.TaskData()
                {
                    Key = item.Key,
                    TaskName = nameB.Item2.Text.Trim(),
                    Program = progB.Item2.Text.Trim(),
                    Arguments = argB.Item2.Text.Trim(),
                    Schedule = (schedBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "DAILY",
                    Interval = intF.Item2.Text.Trim(),
                    StartTime = timeF.Item2.Text.Trim(),
                    StartDate = dateF.Item2.Text.Trim(),
                    RunAs = userF.Item2.Text.Trim(),
                    Password = pwdF.Item2.Text,
                    Highest = highest.IsChecked.GetValueOrDefault()
                };
            }

            // Local function closing over the item and the controls above; it is the single place
            // where the form's values reach the create and remove rows.
            void RebuildTaskCommands()
            {
                if (_taskEditorLoading || item.CreateRow == null)
                {
                    return;
                }
                EditMSIPage.TaskData data = ReadFields();
                // With an empty task name nothing is written, and the enabled states and the
                // Commands text keep their last values.
                if (data.TaskName.Length == 0)
                {
                    return;
                }
                // FirstOrDefault yields a default tuple for an unknown schedule: null strings and
                // both flags false. That disables the interval and time fields, and the ?? below
                // falls back to the raw schedule name.
                System.ValueTuple<string, string, bool, bool> schedule = EditMSIPage.TaskSchedules.FirstOrDefault(x => x.Item1 == data.Schedule);
                // Item3 gates the interval field, Item4 gates time and date; fields are dimmed to
                // half opacity and disabled, not hidden, so the grid keeps its shape. Disabled
                // fields still feed their text into ReadFields.
                intF.Item1.Opacity = schedule.Item3 ? 1d : 0.5;
                intF.Item2.IsEnabled = schedule.Item3;
                timeF.Item1.Opacity = schedule.Item4 ? 1d : 0.5;
                timeF.Item2.IsEnabled = schedule.Item4;
                dateF.Item1.Opacity = schedule.Item4 ? 1d : 0.5;
                dateF.Item2.IsEnabled = schedule.Item4;
                // A password is asked for only when RunAs is non-empty and not SYSTEM in any case:
                // "system" or "" disables the field, "svc" enables it.
                bool needsPassword = !data.RunAs.Equals("SYSTEM", System.StringComparison.OrdinalIgnoreCase) && data.RunAs.Length > 0;
                pwdF.Item1.Opacity = needsPassword ? 1d : 0.5;
                pwdF.Item2.IsEnabled = needsPassword;
                // Both commands come from the same snapshot, so the uninstall command always
                // matches the task the install command creates.
                string create = EditMSIPage.BuildTaskCreate(data);
                string remove = EditMSIPage.BuildTaskRemove(data);
                // Each write happens only when the row's table has a Target column; a missing
                // remove row is skipped.
                if (item.CreateRow.Table.Columns.Contains("Target"))
                {
                    item.CreateRow["Target"] = create;
                }
                System.Data.DataRow removeRow = item.RemoveRow;
                if (removeRow != null && removeRow.Table.Columns.Contains("Target"))
                {
                    removeRow["Target"] = remove;
                }
                // Runs after the row writes so the page's edit count reflects them.
                UpdateEditCount();
                // Refreshes the item's shown name and schedule, using the schedule's display
                // label, or the raw schedule value when it is not in TaskSchedules.
                item.Update(data.TaskName, schedule.Item2 ?? data.Schedule);
                // Read-only preview of what was just written into the rows.
                cmdText.Text = "install    " + create + "\nuninstall  " + remove + "\n\nCustomAction type 3106, source SystemFolder, deferred without impersonation";
            }
        }
        /// <summary>
        /// Reads a column as an integer; empty or non-numeric text gives 0, so "abc" and "" both
        /// become 0.
        /// </summary>
        static int UnitOf(DataRow r, string col) => int.TryParse(Col(r, col), out var v) ? v : 0;
        void DlgViewToggle_Click(object sender, RoutedEventArgs e)
        {
            // Only a button tagged "layout" shows the canvas; any other tag, or a sender that is
            // not a button, shows the properties area.
            bool layout = (sender as Button)?.Tag as string == "layout";
            if (DlgPropsArea != null) DlgPropsArea.Visibility = layout ? Visibility.Collapsed : Visibility.Visible;
            if (DlgCanvasArea != null) DlgCanvasArea.Visibility = layout ? Visibility.Visible : Visibility.Collapsed;
            // The canvas is drawn only when switching to it, so a hidden canvas is not rebuilt.
            if (layout) RenderDlgCanvas();
        }
        // Zoom the preview: in and out go in quarter steps between 0.5x and 4x, and the middle button puts it back to the
        // default size.
        void DlgZoom_Click(object sender, RoutedEventArgs e)
        {
            // A button with no tag counts as "in"; any tag other than "in" or "out" resets the
            // scale. From 0.6, "out" gives 0.5 by the clamp, not 0.35.
            string dir = (sender as Button)?.Tag as string ?? "in";
            _dlgScale = dir == "in" ? Math.Min(4.0, _dlgScale + 0.25)
                      : dir == "out" ? Math.Max(0.5, _dlgScale - 0.25)
                                     : DlgUnitScaleDefault;
            RenderDlgCanvas();
        }
        // Pick which dialog's layout to draw. A dialog is itself; for a control it is the dialog it sits on, found by its Dialog_ column.
        DlgItem DlgForCanvas()
        {
            // Only a selected DlgItem counts; dialogs are returned as they are, and kinds other
            // than dialog or control give null.
            if (DlgTree?.SelectedItem is not DlgItem it) return null;
            if (it.Kind == DlgKind.Dialog) return it;
            if (it.Kind != DlgKind.Control) return null;
            // For a control, its dialog is searched among the children of the tree's top-level
            // items by name, ignoring case; the first match wins.
            if (DlgTree.ItemsSource is not IEnumerable items) return null;
            foreach (var o in items)
                if (o is DlgItem g)
                    foreach (var d in g.Children)
                        if (string.Equals(d.Name, it.DialogName, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }
        // Draw the selected dialog at the current zoom, controls placed on their real X/Y/Width/Height.
        void RenderDlgCanvas()
        {
            if (DlgCanvas == null) return;
            // Clearing _dlgVisuals with the children keeps the map from pointing at visuals that
            // are no longer on the canvas.
            DlgCanvas.Children.Clear(); _dlgVisuals.Clear();
            // _dlgCanvasDialog records which dialog is drawn, or null when none is.
            var dlg = DlgForCanvas(); _dlgCanvasDialog = dlg;
            if (dlg?.Row == null)
            {
                if (DlgCanvasInfo != null) DlgCanvasInfo.Text = "Select a dialog to lay out.";
                // A zero-size canvas takes no space while nothing is selected.
                DlgCanvas.Width = DlgCanvas.Height = 0; return;
            }
            int W = UnitOf(dlg.Row, "Width"), H = UnitOf(dlg.Row, "Height");
            // A missing or non-positive size falls back to 370 by 270 units.
            if (W <= 0) W = 370; if (H <= 0) H = 270;
            // Everything goes through _dlgScale, so the Zoom buttons really do resize what is shown.
            double s = _dlgScale;
            // The extra 20 is an unscaled title bar strip, which is why every control's Y is
            // shifted down by 20. At scale 1.5 a 370x270 dialog gives a 555 x 425 canvas.
            DlgCanvas.Width = W * s; DlgCanvas.Height = H * s + 20;
            var fg = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            var muted = Application.Current.TryFindResource("TextMutedBrush") as Brush ?? Brushes.Gray;
            var bdr = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.Gray;
            // Fixed translucent brushes for the dialog face, title bar and selection, independent
            // of the theme.
            var face = new SolidColorBrush(Color.FromArgb(24, 136, 136, 136));
            var titleBg = new SolidColorBrush(Color.FromArgb(42, 108, 99, 255));
            var selBrush = new SolidColorBrush(Color.FromRgb(108, 99, 255));
            var frame = new Border { Width = W * s, Height = H * s + 20, Background = face, BorderBrush = bdr, BorderThickness = new Thickness(1) };
            Canvas.SetLeft(frame, 0); Canvas.SetTop(frame, 0); DlgCanvas.Children.Add(frame);
            var titleBar = new Border { Width = W * s - 2, Height = 20, Background = titleBg };
            // The title is the Title column with font blocks and accelerators removed, or the
            // dialog's name when that is empty.
            titleBar.Child = new TextBlock
            {
                Text = DlgDisplayText(Col(dlg.Row, "Title")) is { Length: > 0 } titleText ? titleText : dlg.Name,
                FontSize = 11,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = fg
            };
            Canvas.SetLeft(titleBar, 1); Canvas.SetTop(titleBar, 1); DlgCanvas.Children.Add(titleBar);
            // Only a selected control has a name here; with a dialog selected the name is empty
            // and no control is drawn as selected.
            string selectedName = (DlgTree?.SelectedItem as DlgItem) is { Kind: DlgKind.Control } sel ? sel.Name : "";
            // Groups controls by their exact rectangle, built with the same clamps as the drawing
            // loop so that loop's lookup finds the same key.
            var overlaps = new Dictionary<string, List<DlgItem>>();
            foreach (var ch in dlg.Children)
            {
                if (ch.Row == null) continue;
                string rec = UnitOf(ch.Row, "X") + "," + UnitOf(ch.Row, "Y") + "," + Math.Max(1, UnitOf(ch.Row, "Width")) + "," + Math.Max(1, UnitOf(ch.Row, "Height"));
                if (!overlaps.TryGetValue(rec, out var g)) overlaps[rec] = g = new List<DlgItem>();
                g.Add(ch);
            }
            foreach (var c in dlg.Children)
            {
                if (c.Row == null) continue;
                int x = UnitOf(c.Row, "X"), y = UnitOf(c.Row, "Y");
                int w = Math.Max(1, UnitOf(c.Row, "Width")), h = Math.Max(1, UnitOf(c.Row, "Height"));
                // An Attributes value that does not parse counts as 0: not visible, and no picture
                // flag.
                int attrs = int.TryParse(Col(c.Row, "Attributes"), out var a) ? a : 0;
                // Bit 1 of Attributes is read as the visible flag.
                bool visible = (attrs & 1) != 0;
                bool isSel = string.Equals(c.Name, selectedName, StringComparison.OrdinalIgnoreCase);
                // Controls sharing X/Y/Width/Height form a wizard step: one is on screen at a time and the others sit hidden underneath. Only
                // that on-screen one is drawn, or a three-page wizard's three pages land on top of each other and none of them reads.
                var group = overlaps[x + "," + y + "," + w + "," + h];
                if (group.Count > 1)
                {
                    // The drawn member is the selected control if it is in the group, else the
                    // first visible one, else the first. With pages A, B, C where only B is
                    // visible, B is drawn; selecting C draws C instead.
                    var front = (selectedName.Length > 0 ? group.FirstOrDefault(p => string.Equals(p.Name, selectedName, StringComparison.OrdinalIgnoreCase)) : null)
                                ?? group.FirstOrDefault(p => int.TryParse(Col(p.Row, "Attributes"), out var pa) && (pa & 1) != 0)
                                ?? group[0];
                    if (!ReferenceEquals(c, front)) continue;
                }
                string type = Col(c.Row, "Type"), text = Col(c.Row, "Text");
                // Bitmap and Icon controls draw the picture their Text column names; a PushButton does too when its Bitmap or Icon
                // attribute is set.
                string bt = type.ToLowerInvariant();
                // Type is compared in lower case, so the Control table's casing does not matter.
                bool isButton = bt == "pushbutton";
                bool usesBitmapOrIcon = isButton && (attrs & 0xC0000) != 0;
                string imgNote = "";
                // Only picture-bearing controls call BinaryImage; for others the note stays empty
                // and no image line appears in the tooltip.
                System.Windows.Media.ImageSource img = (bt is "bitmap" or "icon") || usesBitmapOrIcon
                    ? BinaryImage(text, out imgNote) : null;
                // Sizes are scaled here, while the tooltip below reports the unscaled dialog
                // units.
                var visual = BuildControlVisual(type, text, c.Name, w * s, h * s, visible, isSel, fg, muted, bdr, selBrush, img);
                Canvas.SetLeft(visual, x * s); Canvas.SetTop(visual, y * s + 20);
                visual.Cursor = Cursors.SizeAll;
                visual.ToolTip = $"{c.Name}  ({Col(c.Row, "Type")})\n{x}, {y}  {w} x {h} units"
                      + (visible ? "" : "\nNot visible")
                      + (img == null && imgNote.Length > 0 ? "\nImage not shown: " + imgNote : "")
                      + (group.Count > 1 ? "\nStacked with: " + string.Join(", ", group.Where(p => !ReferenceEquals(p, c)).Select(p => p.Name)) + "\nThe installer shows one of these at a time; select one in the tree to draw it." : "");
                DlgCanvas.Children.Add(visual);
                // Maps each drawn visual back to its item; hidden members of a stacked group have
                // no entry.
                _dlgVisuals[visual] = c;
                if (isSel)
                {
                    var grip = new Rectangle { Width = 8, Height = 8, Fill = selBrush, Cursor = Cursors.SizeNWSE, Tag = "grip" };
                    // The 8x8 grip is centred on the control's bottom-right corner, hence the
                    // minus 4 on both axes.
                    Canvas.SetLeft(grip, (x + w) * s - 4); Canvas.SetTop(grip, (y + h) * s + 20 - 4);
                    // Pressing the grip starts a resize: it records the control, the press point
                    // and the control's rectangle in the drag fields and captures the mouse on the
                    // canvas. Handled keeps the press from also being handled further up.
                    grip.MouseLeftButtonDown += (s2, e2) => { _dlgDragItem = c; _dlgResizing = true; _dlgDragStart = e2.GetPosition(DlgCanvas); _dlgDragX = x; _dlgDragY = y; _dlgDragW = w; _dlgDragH = h; DlgCanvas.CaptureMouse(); e2.Handled = true; };
                    DlgCanvas.Children.Add(grip);
                }
                // Copies of the loop values for the press handler below.
                var ci = c; int ix = x, iy = y, iw = w, ih = h;
                // Pressing a control selects it in the tree, focuses the canvas and starts a move
                // drag with the same drag fields as the grip, but with resizing off.
                visual.MouseLeftButtonDown += (s2, e2) => { ci.IsSelected = true; DlgCanvas.Focus(); _dlgDragItem = ci; _dlgResizing = false; _dlgDragStart = e2.GetPosition(DlgCanvas); _dlgDragX = ix; _dlgDragY = iy; _dlgDragW = iw; _dlgDragH = ih; DlgCanvas.CaptureMouse(); e2.Handled = true; };
            }
            // The control count includes hidden stacked members that were not drawn.
            if (DlgCanvasInfo != null) DlgCanvasInfo.Text = $"{dlg.Name}  ·  {W} x {H} units  ·  {dlg.Children.Count} control(s)" +
                $"  ·  {_dlgScale:0.##}x preview";
        }
        // The drawn picture for a control, read off the Binary table by the name its Text column points at, or from the file a
        // row added here came from. The second value is empty when there is a picture and explains why there is not when there
        // is not. Results are cached by name.
        ImageSource BinaryImage(string binaryName, out string note)
        {
            // The note is reset first so every return path leaves it defined.
            note = "";
            if (binaryName.Length == 0) { note = "the control's Text names no Binary row"; return null; }
            // Failures are cached with their note, so later calls for the same name return the
            // same null and note without reading again.
            if (_binaryImages.TryGetValue(binaryName, out var cached)) { note = cached.Item2; return cached.Item1; }
            ImageSource src = null;
            try
            {
                byte[] data = null;
                // A file added for this name is used while it still exists on disk; otherwise the
                // bytes come from the Binary table of the package at _msiPath, which also sets the
                // note.
                if (_addedBinarySources.TryGetValue(binaryName, out var pending) && File.Exists(pending))
                    data = File.ReadAllBytes(pending);
                else data = ReadTableStream(_msiPath, "Binary", "Name", binaryName, out note);
                // Empty or missing bytes leave the picture null with whatever note the read left,
                // which is empty for an empty added file.
                if (data != null && data.Length > 0)
                {
                    try
                    {
                        using (var ms = new MemoryStream(data))
                        {
                            // OnLoad decodes fully before the stream is disposed at the end of the
                            // using block.
                            var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            // An Icon (.ico) holds several sizes; the largest frame is the one drawn.
                            if (dec.Frames.Count > 0)
                            {
                                // The largest frame by pixel area wins and ties keep the earlier
                                // one: frames of 16x16, 48x48 and 32x32 give the 48x48 one.
                                BitmapFrame best = dec.Frames[0];
                                foreach (var f in dec.Frames)
                                    if (f.PixelWidth * f.PixelHeight > best.PixelWidth * best.PixelHeight) best = f;
                                // Frozen so the cached image is read-only and can be shared by
                                // every later render.
                                best.Freeze();
                                src = best; note = "";
                            }
                            else note = "the row holds no image frames";
                        }
                    }
                    catch { note = "the row's bytes are not a picture Windows can decode"; }
                }
            }
            catch (Exception ex) { note = ex.Message; }
            // Successes and failures alike are stored, keyed by the exact name.
            _binaryImages[binaryName] = (src, note);
            return src;
        }
        // The text an MSI control shows: leading {\Style} or {&Style} font blocks dropped, cut at the first line break.
        static string DlgDisplayText(string text)
        {
            // Examples: "{\DlgFontBold8}Welcome\r\nMore" gives "Welcome", "{&Tahoma8}Save &As"
            // gives "Save As", and "A && B" gives "A & B".
            string t = text ?? "";
            // A block with no closing brace stops the loop and stays in the text.
            while (t.Length > 2 && t[0] == '{' && (t[1] == '\\' || t[1] == '&'))
            {
                int close = t.IndexOf('}');
                if (close < 0) break;
                t = t.Substring(close + 1);
            }
            int cut = t.IndexOfAny(new[] { '\r', '\n' });
            if (cut >= 0) t = t.Substring(0, cut);
            // "&&" is a literal ampersand; a lone "&" only marks the next letter of a control as its keyboard accelerator.
            return t.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&");
        }
        // A stand-in for each control, styled after what it is, with its Text as the label when it has one. The real MSI draws the
        // control; this is enough to show where it goes and roughly how big it is.
        static FrameworkElement BuildControlVisual(string type, string text, string name, double w, double h, bool visible, bool selected, Brush fg, Brush muted, Brush bdr, Brush sel, ImageSource image = null)
        {
            // Labels longer than 60 characters are cut to 60 and get "..." appended.
            string label = DlgDisplayText(text);
            if (label.Length > 60) label = label.Substring(0, 60) + "...";
            string t = type.ToLowerInvariant();
            var tb = new TextBlock { Text = label, FontSize = 10, Foreground = visible ? fg : muted, TextTrimming = TextTrimming.CharacterEllipsis,
                                     VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0), HorizontalAlignment = t == "pushbutton" ? HorizontalAlignment.Center : HorizontalAlignment.Left };
            // A minimum of 2 keeps even a zero-size control visible; the selected control gets the
            // selection brush at thickness 2.
            var b = new Border { Width = Math.Max(2, w), Height = Math.Max(2, h), BorderBrush = selected ? sel : bdr, BorderThickness = new Thickness(selected ? 2 : 1), Child = tb };
            switch (t)
            {
                case "pushbutton":
                    b.CornerRadius = new CornerRadius(3);
                    b.Background = new SolidColorBrush(Color.FromArgb(48, 136, 136, 136));
                    if (image != null)
                        // A picture button shows its picture in place of the caption.
                        b.Child = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(2) };
                    break;
                case "maskededit": case "edit": case "pathedit":
                    b.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                    break;
                case "line":
                    // A line is drawn as a 1-high top border only, with no text.
                    b.Height = 1; b.BorderThickness = new Thickness(0, 1, 0, 0); b.Child = null;
                    break;
                case "groupbox":
                    b.Background = Brushes.Transparent; tb.VerticalAlignment = VerticalAlignment.Top;
                    break;
                case "icon": case "bitmap":
                    if (image != null)
                    {
                        // The picture itself, scaled to fit the control's rectangle.
                        b.Background = Brushes.Transparent;
                        b.Child = new Image { Source = image, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1) };
                    }
                    else
                    {
                        b.Background = new SolidColorBrush(Color.FromArgb(34, 76, 154, 255));
                        tb.Text = label.Length > 0 ? label : "(image)";
                        tb.HorizontalAlignment = HorizontalAlignment.Center;
                    }
                    break;
                case "progressbar":
                    b.Background = new SolidColorBrush(Color.FromArgb(51, 52, 199, 123));
                    break;
                case "checkbox": case "radiobuttongroup":
                    // Checkboxes and radio button groups get a box glyph before their label.
                    b.Background = Brushes.Transparent; tb.Text = "☐ " + label;
                    break;
                case "combobox": case "directorycombo":
                    b.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                    // A combo with no label shows only the arrow, right-aligned.
                    tb.Text = (label.Length > 0 ? label + "  ▾" : "▾");
                    tb.HorizontalAlignment = label.Length > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                    break;
                case "listview": case "volumecostlist": case "listbox": case "directorylist": case "selectiontree":
                    b.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                    // List-like controls show an empty box; their Text is not displayed.
                    tb.Text = ""; break;
                case "text": case "scrollabletext":
                    b.Background = Brushes.Transparent;
                    // Text controls are borderless unless selected.
                    b.BorderThickness = new Thickness(selected ? 2 : 0);
                    break;
                default:
                    b.Background = Brushes.Transparent; break;
            }
            // A hidden control gets the muted border at thickness 1 or 2 and 0.55 opacity, which
            // also gives text and line controls a full border.
            if (!visible)
            {
                b.BorderBrush = muted; b.BorderThickness = new Thickness(selected ? 2 : 1); b.Opacity = 0.55;
            }
            return b;
        }
    }
}
