using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SwiftPack.Views
{
    public partial class EditMSIPage
    {
        /// <summary>New-feature dialog: Title, Description, install level, visibility in
        /// the feature tree, default directory and install option.</summary>
        FeatureData? PromptFeature(string title, FeatureData init)
        {
            var win = BuildNewDialog(title);
            var (shell, cg, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);
            win.Width = 480; win.MaxWidth = 480;
            int r = 0;

            // A labelled field in the dialog's two-column grid.
            void NdAddRow(int row, string label, UIElement field)
            {
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = label, FontSize = 12, Foreground = lblFg,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 10, 4)
                };
                Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
                cg.Children.Add(lbl);
                Grid.SetRow(field, row); Grid.SetColumn(field, 1);
                cg.Children.Add(field);
            }

            var (titleCtl, titleBox) = MakeRoundedField(init.Title, boxBg, boxBdr, valFg, false, null);
            NdAddRow(r++, "Title", titleCtl);
            var (descCtl, descBox) = MakeRoundedField(init.Description, boxBg, boxBdr, valFg, false, null);
            NdAddRow(r++, "Description", descCtl);
            var (levelCtl, levelBox) = MakeRoundedField(init.Level, boxBg, boxBdr, valFg, false, null);
            NdAddRow(r++, "Install level (1 installs by default, 0 disables)", levelCtl);

            (string val, string lbl)[] visItems =
            {
                ("Hidden", "Hidden"), ("Collapsed", "Collapsed"), ("Expanded", "Expanded")
            };
            var visCombo = MakeRoundCombo(visItems, init.Display);
            NdAddRow(r++, "Visibility in the feature tree", RoundWrapControl(visCombo, boxBg, boxBdr));

            // The browse button lists only directories already in the package; cancelling it
            // leaves the field unchanged.
            var (dirCtl, dirBox) = MakeRoundedField(init.Directory, boxBg, boxBdr,
                valFg, false, () => PickFromPackage("Browse Directories", PackageDirs()),
                pickerGlyph: "📁", pickerTip: "Browse");
            NdAddRow(r++, "Default directory (optional)", dirCtl);

            (string val, string lbl)[] instItems =
            {
                ("Local",     "Install locally"),
                ("Source",    "Run from source"),
                ("Advertise", "Advertised (install on demand)")
            };
            var instCombo = MakeRoundCombo(instItems, init.Install);
            NdAddRow(r++, "Install option", RoundWrapControl(instCombo, boxBg, boxBdr));

            // An 8-pixel spacer, then one row shared by the decision icon in column 0 and the
            // buttons spanning both columns.
            NdAddSpacer(cg, r++, 8);
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon();
            Grid.SetRow(icon, r); Grid.SetColumn(icon, 0);
            cg.Children.Add(icon);
            // Stays null unless OK is pressed, so Cancel or closing the window returns null.
            FeatureData? result = null;
            // What the dialog hands back: a field's text without surrounding spaces, a combo's
            // chosen value (its Tag).
            string GetRoundText(TextBox box) => (box.Text ?? "").Trim();
            string? Tag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

            // OK reads every field at that moment; a combo with no tagged selection falls back to
            // "Hidden" and "Local". The level text is passed on as typed.
            var btns = NdMakeButtons(btnStyle,
                ("✔ OK", () => { result = new FeatureData {
                    Title = GetRoundText(titleBox), Description = GetRoundText(descBox), Level = GetRoundText(levelBox),
                    Display = (Tag(visCombo) ?? "Hidden"), Install = (Tag(instCombo) ?? "Local"), Directory = GetRoundText(dirBox) }; win.Close(); }),
                ("✕ Cancel", () => { win.Close(); }));
            Grid.SetRow(btns, r); Grid.SetColumn(btns, 0); Grid.SetColumnSpan(btns, 2);
            cg.Children.Add(btns);
            // Focus is deferred to Loaded because the box is not part of a shown window until
            // ShowDialog runs.
            titleBox.Loaded += (_, _) => { titleBox.Focus(); titleBox.SelectAll(); };
            // ShowDialog blocks until the window closes, so result holds whatever the OK handler
            // set.
            win.ShowDialog();
            return result;
        }

        /// <summary>A combo of (value, label) items, the value carried in each item's Tag;
        /// the item whose value matches current is selected, else the first.</summary>
        static ComboBox MakeRoundCombo((string val, string lbl)[] items, string current)
        {
            var box = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 4, 8, 4), BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
            };
            foreach (var (val, lbl) in items) box.Items.Add(new ComboBoxItem { Content = lbl, Tag = val });
            // Matching ignores case, so a stored "expanded" selects "Expanded"; no match falls
            // back to the first item.
            int idx = Array.FindIndex(items, x => string.Equals(x.val, current, StringComparison.OrdinalIgnoreCase));
            box.SelectedIndex = idx >= 0 ? idx : 0;
            return box;
        }

        // ---------- relational key helpers ----------

        /// <summary>A key not yet used in the table's column: baseKey itself, else
        /// baseKey_1, baseKey_2, … and as a last resort a random suffix.</summary>
        static string UniqueKey(DataTable t, string col, string baseKey)
        {
            // Keys that differ only in case count as the same, so "key" is taken when "Key"
            // exists.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Without that column nothing is recorded and baseKey comes back unchanged.
            if (t.Columns.Contains(col))
                foreach (DataRow r in t.Rows)
                {
                    // A deleted row's key is free to reuse; skipping it also avoids reading a
                    // deleted row, which throws.
                    if (r.RowState == DataRowState.Deleted) continue;
                    var v = r[col]?.ToString() ?? "";
                    if (v.Length > 0) used.Add(v);
                }
            if (!used.Contains(baseKey)) return baseKey;
            // Suffixes are tried in order, so with "Drv" and "Drv_1" taken the result is "Drv_2".
            for (int n = 1; n < 100000; n++) { var c = baseKey + "_" + n; if (!used.Contains(c)) return c; }
            // Reached only after 99,999 numbered suffixes are taken; six hex digits of a new GUID
            // make a clash unlikely.
            return baseKey + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>The 8.3 form of a long name: its letters and digits upper-cased, the
        /// stem cut to six characters plus "~1" ("FILE~1" when nothing is left), the
        /// extension cut to three.</summary>
        static string ShortName(string name)
        {
            // Anything but letters and digits is dropped, spaces and dots included, and letters
            // are upper-cased with invariant rules. char.IsLetterOrDigit also accepts non-ASCII
            // letters.
            string Clean(string s) { var b = new System.Text.StringBuilder(); foreach (var ch in s) if (char.IsLetterOrDigit(ch)) b.Append(char.ToUpperInvariant(ch)); return b.ToString(); }
            // For a name like ".gitignore" the stem is empty and the extension is "gitignore",
            // giving "FILE~1.GIT".
            var stem = Clean(Path.GetFileNameWithoutExtension(name));
            var ext = Clean(Path.GetExtension(name).TrimStart('.'));
            // Example: "setup helper.exe" gives stem "SETUPHELPER", cut to "SETUPH~1";
            // "readme.txt" keeps all six letters as "README~1".
            string baseName = stem.Length > 6 ? stem.Substring(0, 6) + "~1" : (stem.Length > 0 ? stem + "~1" : "FILE~1");
            // The extension is cut to three, so "data.json" gives "DATA~1.JSO"; a name without an
            // extension gets no dot.
            return ext.Length > 0 ? baseName + "." + (ext.Length > 3 ? ext.Substring(0, 3) : ext) : baseName;
        }

        /// <summary>A long file name in a Component's File.FileName form: "short|long".</summary>
        static string FileNameField(string longName)
            => ShortName(longName) + "|" + longName;

        /// <summary>A rounded, single-border text box, its content centered vertically
        /// (top-aligned when multiline), with an optional picker button on the right.
        /// Returns the Border and the box.</summary>
        static (Border wrap, TextBox box) MakeRoundedField(string text, Brush bg, Brush bdr, Brush fg,
            bool multiline = false, Func<string?>? picker = null,
            string pickerGlyph = "📁", string pickerTip = "Browse", bool readOnly = false)
        {
            const double radius = 6;
            // Used only for multiline boxes, as their minimum height; single-line boxes size to
            // their text.
            const double boxH = 58;
            var box = new TextBox
            {
                Text = text, FontSize = 12, Foreground = fg,
                Background = Brushes.Transparent, CaretBrush = fg,
                SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x6C, 0x63, 0xFF)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 5, 8, 5),
                VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = multiline ? boxH : 0,
                IsReadOnly = readOnly,
            };
            // The Border draws the only outline and the rounded corners; the box inside has no
            // border and a transparent background.
            var border = new Border
            {
                Background = bg, BorderBrush = bdr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius),
                SnapsToDevicePixels = true,
            };
            if (picker != null)
            {
                var dock = new DockPanel { LastChildFill = true };
                var pickBtn = new Button
                {
                    Content = pickerGlyph, FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand,
                    Foreground = fg, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(4, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = pickerTip,
                };
                // A null from the picker, such as a cancelled dialog, leaves the text as it was.
                pickBtn.Click += (_, _) => { var p = picker(); if (p != null) box.Text = p; };
                DockPanel.SetDock(pickBtn, Dock.Right);
                dock.Children.Add(pickBtn);
                // The box is added last so LastChildFill gives it the width the right-docked
                // button leaves.
                dock.Children.Add(box);
                border.Child = dock;
            }
            else border.Child = box;
            return (border, box);
        }

        /// Wrap a Control in a rounded, single-border shell (matches MakeRoundedField /
        /// MakeRoundCombo). Used to give dropdowns (level/visible/install/component/
        /// directory/icon) the same rounded look as the text fields next to them.
        static FrameworkElement RoundWrapControl(Control inner, Brush bg, Brush bdr)
        {
            // keep the native ComboBox look (rounded wrapper collides with its template corners)
            if (inner is ComboBox cb) { cb.Height = 28; cb.VerticalContentAlignment = VerticalAlignment.Center; return cb; }
            const double radius = 6;
            // The inner control drops its own background and border so only the shell's rounded
            // frame shows.
            inner.Background = Brushes.Transparent;
            inner.BorderThickness = new Thickness(0);
            var shell = new Border
            {
                Background = bg, BorderBrush = bdr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius),
                SnapsToDevicePixels = true,
            };
            shell.Child = inner;
            return shell;
        }

        /// <summary>Opens an MSI read-only and reads one row's stream into memory. null =
        /// gone / unreadable, with the reason in why.</summary>
        static byte[]? ReadTableStream(string msiPath, string table, string keyCol, string key, out string why)
        {
            why = "";
            // An empty path, an empty key or a file not on disk all return before any MSI handle
            // is opened.
            if (msiPath.Length == 0 || key.Length == 0 || !File.Exists(msiPath)) { why = "no saved package to read from"; return null; }
            uint db = 0, view = 0, rec = 0;
            try
            {
                var rc = MsiApi.MsiOpenDatabaseW(msiPath, IntPtr.Zero, out db);
                if (rc != 0) { why = $"the package could not be opened (error {rc})"; return null; }
                // Single quotes in the key are doubled so it stays one literal: O'Neil is matched
                // as 'O''Neil'.
                string sql = $"SELECT `Data` FROM `{table}` WHERE `{keyCol}` = '{key.Replace("'", "''")}'";
                rc = MsiApi.MsiDatabaseOpenViewW(db, sql, out view);
                if (rc != 0) { why = $"the {table} table could not be queried (error {rc})"; return null; }
                rc = MsiApi.MsiViewExecute(view, 0);
                if (rc != 0) { why = $"the {table} query would not run (error {rc})"; return null; }
                rc = MsiApi.MsiViewFetch(view, out rec);
                // Any nonzero result here, including no matching row, is reported as a missing
                // row.
                if (rc != 0) { why = $"the {table} table has no row named “{key}” (error {rc})"; return null; }
                uint size = MsiApi.MsiRecordDataSize(rec, 1);
                if (size == 0) // no size reported — ask through an empty buffer instead
                {
                    uint probe = 0;
                    // A null buffer makes the call report the stream's byte count in probe instead
                    // of reading; a failing call leaves size at 0, which the next check reports as
                    // an empty stream.
                    if (MsiApi.MsiRecordReadStream(rec, 1, null, ref probe) == 0) size = probe;
                }
                if (size == 0) { why = "the row's stream is empty"; return null; }
                // Caps the read at 8 MB (8,388,608 bytes), which also keeps the int cast below in
                // range.
                if (size > 8 * 1024 * 1024) { why = "the stream is larger than 8 MB"; return null; }
                var buf = new byte[(int)size];
                uint took = size;
                rc = MsiApi.MsiRecordReadStream(rec, 1, buf, ref took);
                if (rc != 0) { why = $"the stream could not be read (error {rc})"; return null; }
                // MsiRecordReadStream sets took to the number of bytes it actually read, so the
                // buffer is cut to that count when the stream yields fewer than the size reported.
                if (took != size) Array.Resize(ref buf, (int)took);
                return buf;
            }
            catch (Exception ex) { why = ex.Message; return null; }
            finally
            {
                // Runs on every return and on exceptions. Only handles that were opened are
                // nonzero, and they are released in reverse order: record, then view (closed
                // before its handle goes), then database.
                if (rec != 0) MsiApi.MsiCloseHandle(rec);
                if (view != 0) { MsiApi.MsiViewClose(view); MsiApi.MsiCloseHandle(view); }
                if (db != 0) MsiApi.MsiCloseHandle(db);
            }
        }

        /// <summary>Render an item's Icon stream for the picker preview — a staged file if
        /// one was added, else the package's own bytes. null = nothing to show.</summary>
        ImageSource? IconPreview(string iconName)
        {
            try
            {
                byte[]? bytes = null;
                // A staged file takes precedence over the package's stored icon; if the staged
                // path no longer exists, the package bytes are read instead.
                if (_addedIconSources.TryGetValue(iconName, out var add) && File.Exists(add))
                    bytes = File.ReadAllBytes(add); // staged add — not committed to the MSI yet
                if (bytes == null)
                    bytes = ReadTableStream(_msiPath, "Icon", "Name", iconName, out _);
                if (bytes == null || bytes.Length == 0) return null;
                using var ms = new MemoryStream(bytes);
                // OnLoad decodes the image now, so the frames stay usable after the using
                // statement disposes the memory stream.
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) return null;
                // a multi-size .ico has one frame per size — prefer the largest one
                var best = decoder.Frames[0];
                // Frames are compared by pixel area, and the first of equal-sized frames wins:
                // with 16×16, 32×32 and 48×48 frames, the 48×48 one (2,304 pixels) is shown.
                foreach (var f in decoder.Frames)
                    if (f.PixelWidth * f.PixelHeight > best.PixelWidth * best.PixelHeight) best = f;
                best.Freeze(); // hand it across without pinning the stream
                return best;
            }
            catch { return null; }
        }

        /// <summary>A list picker over the package's own contents (value|label), with an
        /// optional Browse button and preview. null = cancelled.</summary>
        string? PickFromPackage(string title, List<(string val, string lbl)> items,
            Func<string?>? onBrowse = null, Func<string, ImageSource?>? preview = null,
            string current = "")
        {
            const double radius = 6;
            var win = BuildNewDialog(title);
            var (shell, g, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);
            int r = 0;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = "Select", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0) };
            var list = new ListBox
            {
                FontSize = 12, Background = boxBg, Foreground = valFg,
                BorderBrush = boxBdr, BorderThickness = new Thickness(1),
                Height = 260, Margin = new Thickness(0, 6, 0, 0),
            };
            foreach (var item in items)
            {
                var lb = new ListBoxItem
                {
                    Content = item.lbl,
                    Tag = item.val,
                    Foreground = valFg
                };
                list.Items.Add(lb);
            }
            // The placeholder has no Tag and is never selected, so OK and double-click do nothing
            // on an empty list.
            if (items.Count == 0) list.Items.Add(new ListBoxItem
                { Content = "(nothing available)", IsEnabled = false, Foreground = Brushes.Gray });
            int selIdx = -1;
            // The current value is matched ignoring case; with no match the first item is
            // selected, and with no items nothing is.
            if (!string.IsNullOrEmpty(current))
                for (int i = 0; i < items.Count; i++)
                    if (string.Equals(items[i].val, current, StringComparison.OrdinalIgnoreCase))
                    { selIdx = i; break; }
            if (selIdx < 0 && items.Count > 0) selIdx = 0;
            if (selIdx >= 0) list.SelectedIndex = selIdx;
            Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
            Grid.SetRow(list, r); Grid.SetColumn(list, 1);
            g.Children.Add(lbl); g.Children.Add(list); r++;
            if (preview != null)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var shot = new Image { Width = 64, Height = 64, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                RenderOptions.SetBitmapScalingMode(shot, BitmapScalingMode.HighQuality);
                var caption = new TextBlock { FontSize = 11, Foreground = lblFg, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                var pv = new StackPanel { Orientation = Orientation.Horizontal };
                pv.Children.Add(shot); pv.Children.Add(caption);
                var boxPv = new Border
                {
                    Background = boxBg, BorderBrush = boxBdr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius),
                    SnapsToDevicePixels = true,
                    Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0), MinHeight = 88,
                    Child = pv,
                };
                var lblPv = new TextBlock { Text = "Preview", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = lblFg, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 16, 0, 0) };
                Grid.SetRow(lblPv, r); Grid.SetColumn(lblPv, 0);
                Grid.SetRow(boxPv, r); Grid.SetColumn(boxPv, 1);
                g.Children.Add(lblPv); g.Children.Add(boxPv); r++;
                // Cleared first so an item without a value, or one the preview can't render,
                // leaves no stale image.
                void UpdatePreview()
                {
                    caption.Text = "";
                    shot.Source = null;
                    shot.Visibility = Visibility.Collapsed;
                    if (list.SelectedItem is ListBoxItem it && it.Tag is string v && !string.IsNullOrEmpty(v))
                    {
                        caption.Text = it.Content?.ToString() ?? v;
                        var img = preview(v);
                        if (img != null) { shot.Source = img; shot.Visibility = Visibility.Visible; }
                    }
                }
                list.SelectionChanged += (_, _) => UpdatePreview();
                // Called once so the preselected item is previewed before any selection change.
                UpdatePreview();
            }
            NdAddSpacer(g, r++, 8);
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = NdDecisionIcon();
            Grid.SetRow(icon, r); Grid.SetColumn(icon, 0);
            g.Children.Add(icon);
            string? result = null;
            // With onBrowse set, a Browse result is returned directly without going through the
            // list; a null from it keeps the dialog open.
            var btns = onBrowse == null
                ? NdMakeButtons(btnStyle,
                    ("✔ OK", () => { if (list.SelectedItem is ListBoxItem it && it.Tag is string v) { result = v; win.Close(); } }),
                    ("✕ Cancel", () => { win.Close(); }))
                : NdMakeButtons(btnStyle,
                    ("📁 Browse", () => { var p = onBrowse(); if (p != null) { result = p; win.Close(); } }),
                    ("✔ OK", () => { if (list.SelectedItem is ListBoxItem it && it.Tag is string v) { result = v; win.Close(); } }),
                    ("✕ Cancel", () => { win.Close(); }));
            // The buttons sit in column 1 only; the decision icon has column 0 of the same row.
            Grid.SetRow(btns, r); Grid.SetColumn(btns, 1);
            g.Children.Add(btns);
            // Double-click acts as OK; when no tagged item is selected it does nothing.
            list.MouseDoubleClick += (_, _) =>
            { if (list.SelectedItem is ListBoxItem it && it.Tag is string v) { result = v; win.Close(); } };
            win.ShowDialog();
            // null when the dialog is closed by Cancel or the window's close box.
            return result;
        }
    }
}
