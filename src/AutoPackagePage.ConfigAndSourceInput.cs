/*
 * Gives the auto-package page its path-box mouse selection, its text-box context menu, its config
 * loading, its Yes/No choice controls, its deploy-panel enabling and the entry points through
 * which an install source and package settings reach it. A source picked by file dialog, folder
 * picker, drag-drop, a typed path or the public SetSourcePath always ends in LoadSourceFromHeader.
 * LoadConfig fills _cfg, and ApplyConfigDefaults then copies it into the controls, so the load has
 * to run first for file values to appear. While the combos are being set,
 * _suppressVisibilityUpdate makes UpdatePanelVisibility return early, and one final call refreshes
 * the panels. The public setters mostly store _pending values, and only SetTemplateFolderUI also
 * writes the text boxes, on the dispatcher thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using SwiftPack.Engine;
using WinForms = System.Windows.Forms;

namespace SwiftPack.Views
{
    // ═══════════════════════════════════════════════════════════════════════
    // AutoPackagePage.xaml.cs  –  PSADT + IntuneWin Auto Package
    // ═══════════════════════════════════════════════════════════════════════
    public partial class AutoPackagePage : Page
    {
        /// <summary>
        /// Read-only view of _sourceFullyLoaded for callers outside the page.
        /// </summary>
        public bool IsSourceLoaded => _sourceFullyLoaded;

        // ── Drag-to-select on path TextBoxes ───────────────────────────
        private void PathBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBox; if (tb == null) return;
            Point pos   = e.GetPosition(tb);
            // Returns -1 when the point is not over a character, because snapToText is false, so
            // this tells a click on text from a click in blank space.
            int   cidx  = tb.GetCharacterIndexFromPoint(pos, false);

            // Clicked over actual text — restore normal selection if it was cleared
            if (cidx != -1)
            {
                // The event is left unhandled here, so the TextBox still places the caret itself;
                // collapsing an existing selection first makes a plain click clear the old
                // highlight.
                if (tb.SelectionLength > 0) tb.Select(cidx, 0);
                return;
            }
            // cidx == -1: in blank space

            // TRAP: if no text, never allow drag-to-select — just focus normally
            if (string.IsNullOrEmpty(tb.Text))
            {
                if (!tb.IsFocused) tb.Focus();
                return;
            }

            // Blank space next to text — check which side
            int startIdx    = tb.GetCharacterIndexFromPoint(pos, snapToText: true);
            // The left edge of the first character is compared with the right edge of the
            // end-of-text position to pick the nearer end. For example, text ending at X=120 and a
            // click at X=200 selects the end as anchor.
            Rect firstChar  = tb.GetRectFromCharacterIndex(0);
            Rect lastChar   = tb.GetRectFromCharacterIndex(tb.Text.Length);
            bool nearLeft   = Math.Abs(pos.X - firstChar.Left) < Math.Abs(pos.X - lastChar.Right);

            // Marking the event handled stops the TextBox from running its own click selection,
            // which would fight the manual drag below.
            e.Handled = true;
            if (!tb.IsFocused) tb.Focus();
            int anchor = nearLeft ? 0 : tb.Text.Length;
            tb.Select(anchor, 0);
            if (anchor == 0) tb.ScrollToHome(); else tb.ScrollToEnd();

            // Capture keeps move and up events coming while the pointer is dragged outside the
            // box, so the drag still ends and its handlers come off.
            tb.CaptureMouse();
            // Declared as null first so each lambda can refer to itself and the other one when it
            // unsubscribes.
            MouseEventHandler moveH = null;
            MouseButtonEventHandler upH = null;
            moveH = (s, me) =>
            {
                var t = s as TextBox; if (t == null) return;
                Point cp = me.GetPosition(t);
                int   C  = t.GetCharacterIndexFromPoint(cp, snapToText: true);
                Rect  last = t.GetRectFromCharacterIndex(t.Text.Length);
                Rect  first = t.GetRectFromCharacterIndex(0);
                // Clamps positions past either edge to the text ends, since the snapped index
                // alone may stop short of the last or first character.
                if (cp.X >= last.Right)  C = t.Text.Length;
                if (cp.X <= first.Left)  C = 0;
                // Selects from the fixed anchor toward the pointer in either direction. For
                // example, anchor 20 with the pointer at index 5 gives Select(5, 15).
                t.Select(Math.Min(anchor, C), Math.Abs(C - anchor));
                me.Handled = true;
            };
            upH = (s, me) =>
            {
                var t = s as TextBox; if (t == null) return;
                // Both handlers remove themselves on button up, so each blank-space press attaches
                // a fresh pair and none is left over.
                t.ReleaseMouseCapture();
                t.PreviewMouseMove       -= moveH;
                t.PreviewMouseLeftButtonUp -= upH;
                me.Handled = true;
            };
            tb.PreviewMouseMove      += moveH;
            tb.PreviewMouseLeftButtonUp += upH;
        }


        /// <summary>
        /// Builds a fresh menu bound to one TextBox. Every action and enable check captures tb, so
        /// the menu cannot be shared between boxes.
        /// </summary>
        private ContextMenu BuildTextBoxContextMenu(TextBox tb)
        {
            ContextMenu menu = new ContextMenu();

            // Apply shared styles if the resources exist
            Style menuStyle = TryFindResource("TxtBoxContextMenuStyle") as Style;
            // Missing style resources are allowed, and the menu then keeps the default look.
            if (menuStyle != null) menu.Style = menuStyle;
            Style itemStyle = TryFindResource("TxtBoxMenuItemStyle") as Style;

            // Standard items
            menu.Items.Add(MakeItem("Cut",        "✂", "Ctrl+X", () => tb.Cut(),  () => !tb.IsReadOnly && !string.IsNullOrEmpty(tb.SelectedText)));
            // Copy stays enabled whenever the box has any text, even with no selection.
            menu.Items.Add(MakeItem("Copy",       "📋", "Ctrl+C", () => tb.Copy(), () => !string.IsNullOrEmpty(tb.SelectedText) || !string.IsNullOrEmpty(tb.Text)));
            menu.Items.Add(MakeItem("Paste",      "📄", "Ctrl+V", () => tb.Paste(), () => !tb.IsReadOnly && Clipboard.ContainsText()));
            menu.Items.Add(MakeSep());
            menu.Items.Add(MakeItem("Select All", "⬛", "Ctrl+A", () => tb.SelectAll(), () => !string.IsNullOrEmpty(tb.Text)));
            // Removes the selected span by rewriting Text and then puts the caret back where the
            // selection started. For example, a selection of start 3 and length 4 in "abcdefgh"
            // leaves "abch" with the caret at 3.
            menu.Items.Add(MakeItem("Delete",     "🗑", "Del",    () => { if (!tb.IsReadOnly) { int pos = tb.SelectionStart; tb.Text = tb.Text.Remove(pos, tb.SelectionLength); tb.SelectionStart = pos; } }, () => !tb.IsReadOnly && !string.IsNullOrEmpty(tb.SelectedText)));
            menu.Items.Add(MakeSep());
            menu.Items.Add(MakeItem("Undo",       "↩", "Ctrl+Z", () => tb.Undo(), () => tb.CanUndo));
            menu.Items.Add(MakeItem("Redo",       "↪", "Ctrl+Y", () => tb.Redo(), () => tb.CanRedo));

            return menu;

            // Local function that captures menu and itemStyle. Every item it makes adds its own
            // Opened handler, so its enabled state is worked out again each time the menu opens,
            // not once at build time.
            MenuItem MakeItem(string header, string icon, string shortcut, Action action, Func<bool> hasCheck)
            {
                // Build header with icon
                StackPanel hdr = new StackPanel { Orientation = Orientation.Horizontal };
                // The fixed width of 18 lines up the labels, whatever the width of each icon
                // glyph.
                hdr.Children.Add(new TextBlock { Text = icon + "  ", Width = 18, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                hdr.Children.Add(new TextBlock { Text = header, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                MenuItem item = new MenuItem { Header = hdr, InputGestureText = shortcut };
                if (itemStyle != null) item.Style = itemStyle;
                item.Click += (s, ev) => action();
                menu.Opened += (s, ev) => item.IsEnabled = hasCheck();
                return item;
            }

            // Gives each separator a small vertical margin above and below.
            Separator MakeSep()
            {
                return new Separator { Margin = new Thickness(0, 2, 0, 2) };
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // CONFIG — load / save
        // ══════════════════════════════════════════════════════════════════
        private void LoadConfig()
        {
            // If the file is absent, _cfg is left as it already was. Any read or parse error
            // replaces it with defaults and is only written to debug output.
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string json = File.ReadAllText(ConfigPath);
                    // Lenient parsing: key case is ignored, and trailing commas and comments in
                    // the file do not cause a failure.
                    var opts    = new JsonSerializerOptions { PropertyNameCaseInsensitive = true,
                                      AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip };
                    // A file that holds just the JSON literal null deserializes to null and is
                    // turned into a default config.
                    _cfg = JsonSerializer.Deserialize<AutoPackageConfig>(json, opts) ?? new AutoPackageConfig();
                }
            }
            catch (Exception ex) { Debug.WriteLine($"[AutoPackage] Config load error: {ex.Message}"); _cfg = new AutoPackageConfig(); }
        }

        private void ApplyConfigDefaults()
        {
            // Path fields are only written when the config holds a non-blank value, so a blank
            // config never clears text already in the boxes.
            var c = _cfg;
            // Path fields — only if config has actual values (not overwriting JSON auto-load)
            if (!string.IsNullOrWhiteSpace(c.TemplateFolderPath)) {
                TxtTemplateFolder.Text = c.TemplateFolderPath;
                if (ExeTxtTemplateFolder != null) ExeTxtTemplateFolder.Text = c.TemplateFolderPath;
            }

            // Step 2 & 3 combos — suppress UpdatePanelVisibility during init
            _suppressVisibilityUpdate = true;
            // Set while _suppressVisibilityUpdate is true, so any change handler that calls
            // UpdatePanelVisibility exits at once until the single call at the end.
            SetCombo(CmbCreateMst,         c.CreateMST);
            SetCombo(CmbRemoveDesktop,     c.RemoveDesktopShortcut);
            if (!string.IsNullOrWhiteSpace(c.TemplateFolderPath)) {
                var docCombo = FindName("CmbCreateDocument") as ComboBox;
                if (docCombo != null) SetCombo(docCombo, c.CreateDocument);
                var docCombo2 = FindName("CmbCreateDocument") as ComboBox;
                if (docCombo2 != null) SetCombo(docCombo2, c.CreateDocument);
            }
            _suppressVisibilityUpdate = false;
            // Called only after the initial values have been set.
            HookRadioButtonsChecked(CmbCreateMst, CmbCreateMst_Changed);

            // App vendor from Intune settings if available
            string vendorFromCfg = !string.IsNullOrWhiteSpace(c.IntuneSettings.IntuneAppVendor)
                ? c.IntuneSettings.IntuneAppVendor
                : c.IntuneSettings.Publisher;
            // IntuneAppVendor wins over Publisher. For example, a blank IntuneAppVendor with
            // Publisher "X" shows "X", and if both are blank the text box is left untouched.
            if (!string.IsNullOrWhiteSpace(vendorFromCfg)) TxtPublisher.Text = vendorFromCfg;

            // Install and uninstall commands are applied only when the config also names a
            // template folder. Each command goes into both the MSI and the EXE boxes that exist.
            if (!string.IsNullOrWhiteSpace(c.TemplateFolderPath))
            {
                if (!string.IsNullOrWhiteSpace(c.IntuneSettings.InstallCommand)) {
                    if (TxtInstallCmd   != null) TxtInstallCmd.Text   = c.IntuneSettings.InstallCommand;
                    if (ExeTxtInstallCmd != null) ExeTxtInstallCmd.Text = c.IntuneSettings.InstallCommand;
                }
                if (!string.IsNullOrWhiteSpace(c.IntuneSettings.UninstallCommand)) {
                    if (TxtUninstallCmd   != null) TxtUninstallCmd.Text   = c.IntuneSettings.UninstallCommand;
                    if (ExeTxtUninstallCmd != null) ExeTxtUninstallCmd.Text = c.IntuneSettings.UninstallCommand;
                }
                // Show inputs if values loaded from config
                UpdateCommandRowVisibility(show: true);
                UpdateExeCommandRowVisibility(show: true);
            }

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new System.Action(() => { }));

            // Runs once the suppression flag is cleared, so the deploy panels reflect every value
            // set above.
            UpdatePanelVisibility();
        }

        private static void SetComboByContent(ComboBox cmb, string value)
        {
            // Case-insensitive match on the item content text; the first match wins, and with no
            // match the current selection stays as it was.
            if (cmb == null || string.IsNullOrWhiteSpace(value)) return;
            foreach (ComboBoxItem item in cmb.Items)
                if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                { cmb.SelectedItem = item; return; }
        }

        /// <summary>
        /// Maps the bool to the "Yes" or "No" label and matches it against the radio button
        /// contents.
        /// </summary>
        private static void SetCombo(StackPanel sp, bool value) => SetComboByContent(sp, value ? "Yes" : "No");

        private static void SetComboByContent(StackPanel sp, string value)
        {
            if (sp == null || string.IsNullOrWhiteSpace(value)) return;
            // Assigns every radio button, not just the match, so all the others are unchecked. A
            // value with no matching button leaves none checked.
            foreach (RadioButton rb in sp.Children.OfType<RadioButton>())
                rb.IsChecked = string.Equals(rb.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any checked button whose content is not the string "No" counts as yes. A label other
        /// than Yes or No, or content that is not a string, therefore reads as yes.
        /// </summary>
        private static bool ComboIsYes(StackPanel sp) =>
            sp != null && sp.Children.OfType<RadioButton>()
               .Any(rb => rb.IsChecked == true && !string.Equals((rb.Content as string), "No", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Gives the label of the first checked button, or "No" when the panel is null, nothing is
        /// checked or the content is not a string.
        /// </summary>
        private static string ComboValue(StackPanel sp) =>
            sp?.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.IsChecked == true)?.Content as string ?? "No";

        // Direct FrameworkElement overloads (for special button cases)
        private static void SetCombo(FrameworkElement ctrl, bool value)
        {
            // Dispatches on the runtime type; any element that is neither a ComboBox nor a
            // StackPanel is ignored.
            if (ctrl is ComboBox cb) SetCombo(cb, value);
            else if (ctrl is StackPanel sp) SetCombo(sp, value);
        }

        /// <summary>
        /// Gives false for any element type other than ComboBox or StackPanel.
        /// </summary>
        private static bool ComboIsYes(FrameworkElement ctrl) =>
            ctrl is ComboBox cb ? ComboIsYes(cb) :
            ctrl is StackPanel sp ? ComboIsYes(sp) : false;

        private static void SetCombo(ComboBox cmb, bool value)
        {
            // Unlike SetComboByContent, this match is exact and case-sensitive.
            string target = value ? "Yes" : "No";
            for (int i = 0; i < cmb.Items.Count; i++)
                if ((cmb.Items[i] as ComboBoxItem)?.Content?.ToString() == target)
                { cmb.SelectedIndex = i; return; }
            // With no "Yes" or "No" item, it falls back to the first item instead of leaving the
            // selection unchanged.
            cmb.SelectedIndex = 0;
        }

        private static bool ComboIsYes(ComboBox cmb)
        {
            if (cmb == null) return false;
            // SelectedIndex unreliable on non-virtualizing populated ComboBox — use SelectedItem
            var item = cmb.SelectedItem as ComboBoxItem;
            string val = item?.Content?.ToString() ?? "No";
            // Exact, case-sensitive comparison; no selection, or an item that is not a
            // ComboBoxItem, counts as "No".
            return val == "Yes";
        }

        // ══════════════════════════════════════════════════════════════════
        // DEPLOY-ONLY PANEL VISIBILITY
        // Only Step 3 (deploy) panels are managed here.
        // PSADT/MST panels are owned exclusively by CmbCreateMst_Changed.
        // ══════════════════════════════════════════════════════════════════
        private void UpdatePanelVisibility()
        {
            // Returns early during config application and before the named panel exists.
            if (_suppressVisibilityUpdate) return;
            if (PanelDeploySection == null) return;

            // Close Apps enabled when Invoke-AppDeployToolkit.ps1 exists in template folder
            bool hasAppDeploy = HasInvokeScript();
            if (TxtCloseApps != null)
            {
                TxtCloseApps.IsEnabled = hasAppDeploy;
                // Disabled fields are dimmed to 45% opacity.
                TxtCloseApps.Opacity = hasAppDeploy ? 1.0 : 0.45;
                // An empty Tag is written on every call.
                TxtCloseApps.Tag = ""; // no watermark ever
            }

            // MSI Arg List / Additional Args enabled only when user provides a template folder
            bool hasTemplateFolder = !string.IsNullOrWhiteSpace(TxtTemplateFolder?.Text?.Trim());
            if (TxtMsiArgumentList != null)
            {
                TxtMsiArgumentList.IsEnabled = hasTemplateFolder;
                TxtMsiArgumentList.Opacity = hasTemplateFolder ? 1.0 : 0.45;
            }
            if (TxtAdditionalArgs != null)
            {
                TxtAdditionalArgs.IsEnabled = hasTemplateFolder;
                TxtAdditionalArgs.Opacity = hasTemplateFolder ? 1.0 : 0.45;
            }
        }

        // True when Invoke-AppDeployToolkit.ps1 exists anywhere in the template folder.
        private bool HasInvokeScript()
        {
            // The search covers every subfolder, so a large template tree makes this slower; a
            // missing folder or a bare drive root gives false, and unreadable subfolders are skipped.
            string folder = TxtTemplateFolder.Text.Trim();
            // Trailing slashes are trimmed before the length test. For example, "D:\" becomes "D:"
            // (2 chars) and is rejected, while "D:\T" passes.
            if (string.IsNullOrWhiteSpace(folder) || folder.TrimEnd('\\', '/').Length <= 2 || !Directory.Exists(folder)) return false;
            // AttributesToSkip = 0 means hidden and system files are searched too; Any stops at
            // the first match.
            return Directory.EnumerateFiles(folder, "Invoke-AppDeployToolkit.ps1", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Any();
        }

        // ══════════════════════════════════════════════════════════════════
        // HEADER SOURCE CONTROL
        // ══════════════════════════════════════════════════════════════════
        private void BtnBrowseFile_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons share one handler path with the header controls.
            HdrBtnBrowseFile_Click(sender, e);
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            HdrBtnBrowseFolder_Click(sender, e);
        }

        // ── Header source: open file dialog (MSI or EXE) ─────────────────
        private void HdrBtnBrowseFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title            = "Select Install Source",
                Filter           = "All Install Files (*.msi;*.exe;*.ps1;*.bat;*.cmd)|*.msi;*.exe;*.ps1;*.bat;*.cmd|All Files (*.*)|*.*",
                InitialDirectory = "C:\\"
            };
            // Cancelling the dialog changes nothing.
            if (dlg.ShowDialog() != true) return;
            LoadSourceFromHeader(dlg.FileName);
        }

        // ── Header source: browse folder ──────────────────────────────────
        private void HdrBtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // The owner handle of the host window keeps the shell folder dialog tied to the page's
            // window.
            string folder = ShellFolderPicker.Browse(
                new WindowInteropHelper(System.Windows.Window.GetWindow(this)).Handle,
                title: "Select Source Folder", initialPath: @"C:\");
            // A null result means the picker was cancelled.
            if (folder != null) LoadSourceFromHeader(folder);
        }

        // ── Header source: clear ──────────────────────────────────────────
        private void HdrBtnCancelSource_Click(object sender, RoutedEventArgs e)
        {
            // The change handler is detached while clearing, so emptying the box does not trigger
            // it; the same pattern is used for TxtSource below.
            HdrTxtSource.TextChanged -= HdrTxtSource_TextChanged;
            HdrTxtSource.Clear();
            HdrTxtSource.TextChanged += HdrTxtSource_TextChanged;
            _msiPath = "";
            TxtSource.TextChanged -= TxtSource_TextChanged;
            TxtSource.Clear();
            TxtSource.TextChanged += TxtSource_TextChanged;
            // Clears the MSI property fields and the detection fields after the path and source
            // boxes are emptied.
            ClearMsiFields();
            ClearMsiDetectionFields();
            // The null-conditional allows for the EXE source box not existing.
            ExeTxtSource?.Clear();
        }

        private void HdrTxtSource_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Drops that carry no file list are ignored and left unhandled.
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            var paths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            // Only the first dropped path is used; any other paths are ignored.
            if (paths != null && paths.Length > 0) LoadSourceFromHeader(paths[0]);
            e.Handled = true;
        }

        private void HdrTxtSource_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string raw = HdrTxtSource.Text.Trim();
            // Text that does not yet name an existing file or folder does nothing, so a path typed
            // one key at a time loads only once it becomes complete.
            if (string.IsNullOrWhiteSpace(raw)) return;
            // Only act if it looks like an existing file or folder path
            if (!System.IO.File.Exists(raw) && !System.IO.Directory.Exists(raw)) return;
            LoadSourceFromHeader(raw);
        }


        /// <summary>
        /// Blank paths are ignored. Dispatcher.Invoke runs the load on the UI thread and blocks a
        /// background caller until it finishes.
        /// </summary>
        public void SetSourcePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;
            // Run on Dispatcher so LoadSourceFromHeader waits for Loaded event if needed
            Dispatcher.Invoke(() => LoadSourceFromHeader(filePath));
        }

        /// <summary>
        /// Only records values; no control is touched here.
        /// </summary>
        public void SetPackageMetadata(
            string appVendor        = "",
            string appName          = "",
            string closeApps        = "",
            string appVersion       = "",
            string uninstallPath    = "",
            string createIntunewin  = "",
            string publishToIntune  = "",
            string assignToGroup    = "",
            string msiInstallArgs   = "",
            string msiUninstallArgs = "",
            string deploymentType   = "",
            string detectionType    = "",
            string description      = "",
            string groupName        = "")
        {
            // Each argument is stored only when non-blank, so later calls merge with earlier ones.
            // For example, one call with appName "A" and another with appVersion "1.0" keep both.
            // A pending value cannot be cleared back to empty through this method.
            if (!string.IsNullOrWhiteSpace(appVendor))    _pendingAppVendor     = appVendor;
            if (!string.IsNullOrWhiteSpace(appName))      _pendingAppName       = appName;
            if (!string.IsNullOrWhiteSpace(closeApps))    _pendingCloseApps     = closeApps;
            if (!string.IsNullOrWhiteSpace(appVersion))   _pendingAppVersion    = appVersion;
            if (!string.IsNullOrWhiteSpace(uninstallPath)) _pendingUninstallPath = uninstallPath;
            if (!string.IsNullOrWhiteSpace(createIntunewin)) _pendingCreateIntunewin = createIntunewin;
            if (!string.IsNullOrWhiteSpace(publishToIntune)) _pendingPublishToIntune = publishToIntune;
            if (!string.IsNullOrWhiteSpace(assignToGroup))   _pendingAssignToGroup   = assignToGroup;
            if (!string.IsNullOrWhiteSpace(msiInstallArgs))   _pendingMsiInstallArgs   = msiInstallArgs;
            if (!string.IsNullOrWhiteSpace(msiUninstallArgs)) _pendingMsiUninstallArgs = msiUninstallArgs;
            if (!string.IsNullOrWhiteSpace(deploymentType))   _pendingDeploymentType   = deploymentType;
            if (!string.IsNullOrWhiteSpace(detectionType))    _pendingDetectionType    = detectionType;
            if (!string.IsNullOrWhiteSpace(description))      _pendingDescription      = description;
            if (!string.IsNullOrWhiteSpace(groupName))        _pendingGroupName        = groupName;
        }

        public void SetPackageTemplateFolder(string templateFolder)
        {
            // Unlike SetPackageMetadata, an empty or null value does overwrite the pending folder,
            // as "". No control is changed.
            _pendingTemplateFolder = templateFolder ?? "";
        }

        public void SetTemplateFolderUI(string templateFolder)
        {
            // Sets both pending fields as well as the two folder text boxes; null becomes "" in
            // each.
            _pendingTemplateFolder   = templateFolder ?? "";
            _pendingTemplateFolderUI = templateFolder ?? "";
            // Synchronous marshal to the UI thread, so the boxes are already updated when this
            // returns.
            Dispatcher.Invoke(() => {
                if (TxtTemplateFolder != null) TxtTemplateFolder.Text = templateFolder ?? "";
                if (ExeTxtTemplateFolder != null) ExeTxtTemplateFolder.Text = templateFolder ?? "";
            });
        }

        /// <summary>
        /// Copies Invoke-AppDeployToolkit.ps1 + Files\ from template folder into
        /// the package native folder.
        /// </summary>
        private static void ApplyPackageTemplate(string templateFolder, string packageNativeFolder)
        {
            // A missing template folder or a blank destination is a silent no-op.
            if (string.IsNullOrWhiteSpace(templateFolder) || !Directory.Exists(templateFolder)) return;
            if (string.IsNullOrWhiteSpace(packageNativeFolder)) return;
            try
            {
                // Copy PSADT script
                string srcScript  = Path.Combine(templateFolder, "Invoke-AppDeployToolkit.ps1");
                string destScript = Path.Combine(packageNativeFolder, "Invoke-AppDeployToolkit.ps1");
                // The package folder has to exist already, because File.Copy does not create it.
                // Existing files are overwritten.
                if (File.Exists(srcScript)) File.Copy(srcScript, destScript, overwrite: true);

                // Copy Files\ folder
                string srcFiles  = Path.Combine(templateFolder, "Files");
                string destFiles = Path.Combine(packageNativeFolder, "Files");
                // Each piece is copied only if it exists in the template. Any exception is
                // swallowed, so a failure partway through can leave a partial copy.
                if (Directory.Exists(srcFiles)) CopyDirectoryRecursive(srcFiles, destFiles);
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Copies depth-first and keeps relative names. For example, Files\a.txt and
        /// Files\Sub\b.txt end up at dest\a.txt and dest\Sub\b.txt.
        /// </summary>
        private static void CopyDirectoryRecursive(string src, string dest)
        {
            // Has no effect when the folder already exists, so repeated runs merge into it. Files
            // in dest that are missing from src are kept.
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(src))
            {
                string target = Path.Combine(dest, Path.GetFileName(file));
                // Overwrites same-named files; exceptions propagate to the caller.
                File.Copy(file, target, overwrite: true);
            }
            foreach (var sub in Directory.GetDirectories(src))
            {
                string targetSub = Path.Combine(dest, Path.GetFileName(sub));
                CopyDirectoryRecursive(sub, targetSub);
            }
        }

        // The host runs the steps after Create itself (its Document step included), so this
        // page's auto flow ends there.
        public void SetAfterCreateCallback(Action callback) => _onAfterCreateComplete = () => { EndAutoFlow(); callback(); };

        /// <summary>Called with the .intunewin path after a successful package run.</summary>
        public Action<string> OnIntunewinCreated { get; set; }

        /// <summary>
        /// Both pending values are stored as given, null or blank included, while _jsonInstallArgs
        /// changes only for non-blank install args.
        /// </summary>
        public void SetInstallUninstallArgs(string installArgs, string uninstallArgs)
        {
            _pendingInstallArgs   = installArgs;
            _pendingUninstallArgs = uninstallArgs;
            if (!string.IsNullOrWhiteSpace(installArgs)) _jsonInstallArgs = installArgs;
        }
    }
}
