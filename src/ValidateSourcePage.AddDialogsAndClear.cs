/*
 * Builds the modal dialogs the source-validation page uses to add a source/destination pair, add a
 * registry value and confirm clearing a capture, plus a folder picker, a settings handler and a
 * helper that shortens profile paths. Each dialog is made by SvBuildDialog and SvBuildDialogShell
 * and filled row by row on the content grid using a local row counter r. A decision icon and a
 * button bar go on the last row, and then the method waits in ShowDialog. Button handlers set a
 * captured local result or flag and close the window, so cancelling or closing the window yields
 * null or false. The clear handler resets page state, stops the process poller, detaches list
 * sources and disables the three export buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Returns the trimmed source and destination only after OK passes validation. The
        /// destination is never checked on disk. Cancel, Escape or closing the window returns null.
        /// </summary>
        private (string Source, string Dest)? ShowSourceDestDialog(
            string title, bool isFolder, string initialDirectory = "")
        {
            var dlg = SvBuildDialog(title);
            // Only the content grid, label brush and button style from the shell tuple are used
            // here.
            var (_, cg, _, _, lblFg, _, btnStyle) =
                SvBuildDialogShell(dlg, title, isFolder ? "📁" : "📄");

            int r = 0;
            // Both boxes are declared before any row is built because the KeyDown lambdas call
            // OkClick, which reads srcTb and destTb. Both are assigned before any key can be
            // pressed.
            TextBox srcTb = null, destTb = null;
            // In either box, Return acts as OK and Escape acts as Cancel.
            srcTb  = AddTextRow("Source", t => t.KeyDown += (_, e) => { if (e.Key == Key.Return) OkClick(); if (e.Key == Key.Escape) CancelClick(); },
                defaultDest: false);
            destTb = AddTextRow("Destination",
                t => t.KeyDown += (_, e) => { if (e.Key == Key.Return) OkClick(); if (e.Key == Key.Escape) CancelClick(); },
                defaultDest: true);
            // This caller-supplied destination replaces the placeholder path that AddTextRow puts in
            // the destination box.
            if (!string.IsNullOrEmpty(initialDirectory)) destTb.Text = initialDirectory;

            // The row counter is shared with AddTextRow, which advances it once per field. The icon and
            // the button bar therefore land on the row after the spacer.
            SvAddSpacer(cg, r++, 6);
            (string Source, string Dest)? result = null;

            // This row definition is for the row after the spacer, which holds both the icon and
            // the button bar.
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = SvDecisionIcon();
            Grid.SetRow(decIcon, r); Grid.SetColumn(decIcon, 0);
            cg.Children.Add(decIcon);

            var btnBar = SvMakeButtons(btnStyle,
                ("✔ OK",    OkClick),
                ("✕ Cancel", CancelClick));
            Grid.SetRow(btnBar, r); Grid.SetColumn(btnBar, 1);
            cg.Children.Add(btnBar);

            // ShowDialog blocks until a handler closes dlg. Only OkClick assigns result.
            dlg.ShowDialog();
            return result;

            // Puts the label and a styled box on row r, then advances r. A source box starts
            // empty. A destination box starts with "C:\" for folders or "C:\file.txt" for files.
            TextBox AddTextRow(string label, Action<TextBox> onEnter, bool defaultDest = false)
            {
                SvAddLabel(cg, r, label, lblFg, 4);
                var box = new TextBox
                {
                    Style = SourceValidationResources.Find<Style>("FormTextBox"),
                    Text = defaultDest ? (isFolder ? @"C:\" : @"C:\file.txt") : "",
                    Margin = new Thickness(0, 0, 0, 2)
                };
                // The callback receives the box before it is placed, so the key handlers are
                // attached at creation.
                onEnter(box);
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(box, r); Grid.SetColumn(box, 1);
                cg.Children.Add(box);
                r++;
                return box;
            }

            // Checks run in order: both fields must be non-empty after trimming, then the source
            // must exist as a folder when isFolder is true or as a file otherwise. The first
            // failure shows a warning owned by the dialog and leaves it open for correction. For
            // example, with isFolder true and a missing "D:\Setup" source, the folder warning
            // appears and result stays null.
            void OkClick()
            {
                var src = srcTb.Text.Trim();
                var dst = destTb.Text.Trim();
                if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dst))
                { ThemedMsg.Warning("Both source and destination are required.", "Source Validation", dlg); return; }
                if (isFolder && !System.IO.Directory.Exists(src))
                { ThemedMsg.Warning("Source folder does not exist:\n" + src, "Source Validation", dlg); return; }
                if (!isFolder && !System.IO.File.Exists(src))
                { ThemedMsg.Warning("Source file does not exist:\n" + src, "Source Validation", dlg); return; }
                result = (src, dst);
                dlg.Close();
            }
            void CancelClick() => dlg.Close();
        }

        /// <summary>
        /// Returns the chosen folder or null on cancel. If anything in the folder dialog throws, a
        /// file dialog is shown instead and the selected file's directory is returned, so choosing
        /// "C:\Apps\Tool\setup.exe" gives "C:\Apps\Tool".
        /// </summary>
        private string PickFolderRaw(string title)
        {
            try
            {
                var fd = new Microsoft.Win32.OpenFolderDialog { Title = title };
                return fd.ShowDialog() == true ? fd.FolderName : null;
            }
            catch
            {
                var fd = new Microsoft.Win32.OpenFileDialog { Title = title + " (select any file inside the folder)" };
                return fd.ShowDialog() == true
                    ? System.IO.Path.GetDirectoryName(fd.FileName) : null;
            }
        }

        /// <summary>
        /// Returns hive, subkey, value name, data and type. Only the key path is required. The
        /// value name may be empty, and the data is kept untrimmed, unlike the other text fields.
        /// </summary>
        private (string Hive, string Subkey, string Name, string Data, string Type)?
            ShowAddRegistryDialog(string defaultHive = "", string defaultKeyPath = "")
        {
            var dlg = SvBuildDialog("Source Validation - Add Registry");
            var (_, cg, _, _, lblFg, _, btnStyle) =
                SvBuildDialogShell(dlg, "Source Validation - Add Registry", "🗝");

            int r = 0;

            AddLabel("Hive");
            var (hiveBorder, hive) = SvRoundedComboBox();
            hiveBorder.Margin = new Thickness(0, 2, 0, 2);
            foreach (var h in new[] { "HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER",
                                      "HKEY_CLASSES_ROOT", "HKEY_USERS" })
                hive.Items.Add(h);
            // defaultHive is matched case-insensitively against the four names. For example,
            // "hkey_current_user" selects index 1, while "HKCU" or an empty value keeps index 0,
            // HKEY_LOCAL_MACHINE.
            int hiveIdx = 0;
            if (!string.IsNullOrEmpty(defaultHive))
                for (int i = 0; i < hive.Items.Count; i++)
                    if (string.Equals(hive.Items[i]?.ToString(), defaultHive, StringComparison.OrdinalIgnoreCase))
                    { hiveIdx = i; break; }
            hive.SelectedIndex = hiveIdx;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(hiveBorder, r); Grid.SetColumn(hiveBorder, 1);
            cg.Children.Add(hiveBorder); r++;

            AddLabel("Key path");
            // AddTextBox adds its row at the current index but does not advance the counter, so each
            // call is followed by an explicit r++. AddLabel must use the same r before that
            // increment so the label and the box share a row.
            var keyTb = AddTextBox();
            r++;
            if (!string.IsNullOrEmpty(defaultKeyPath)) keyTb.Text = defaultKeyPath;

            AddLabel("Value name");
            var nameTb = AddTextBox();
            r++;

            AddLabel("Value data");
            var dataTb = AddTextBox();
            r++;

            AddLabel("Type");
            var (typeBorder, typeCombo) = SvRoundedComboBox();
            typeBorder.Margin = new Thickness(0, 2, 0, 2);
            foreach (var t in new[] { "REG_SZ", "REG_EXPAND_SZ", "REG_DWORD",
                                      "REG_QWORD", "REG_MULTI_SZ", "REG_BINARY" })
                typeCombo.Items.Add(t);
            // REG_SZ is preselected. It matches the fallback used when the Add button builds the
            // result.
            typeCombo.SelectedIndex = 0;
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(typeBorder, r); Grid.SetColumn(typeBorder, 1);
            cg.Children.Add(typeBorder); r++;

            // The spacer takes one row, and r then points at the row for the icon and the buttons.
            SvAddSpacer(cg, r++, 4);
            (string Hive, string Subkey, string Name, string Data, string Type)? result = null;

            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = SvDecisionIcon();
            Grid.SetRow(decIcon, r); Grid.SetColumn(decIcon, 0);
            cg.Children.Add(decIcon);

            var btnBar = SvMakeButtons(btnStyle,
                ("✔ Add",    () => {
                    var kp = keyTb.Text.Trim();
                    if (string.IsNullOrEmpty(kp))
                    { ThemedMsg.Warning("Key path is required.", "Source Validation", dlg); return; }
                    // The ?? fallbacks apply only when a combo has no selected item. They repeat
                    // the initial selections.
                    result = (hive.SelectedItem?.ToString() ?? "HKEY_LOCAL_MACHINE",
                              kp, nameTb.Text.Trim(), dataTb.Text,
                              typeCombo.SelectedItem?.ToString() ?? "REG_SZ");
                    dlg.Close();
                }),
                ("✕ Cancel", () => dlg.Close()));
            Grid.SetRow(btnBar, r); Grid.SetColumn(btnBar, 1);
            cg.Children.Add(btnBar);

            dlg.ShowDialog();
            return result;

            // Adds no row definition and leaves r unchanged. The box or combo that follows
            // supplies the row and the increment.
            void AddLabel(string text)
            {
                SvAddLabel(cg, r, text, lblFg, 0);
            }

            TextBox AddTextBox()
            {
                var tb = new TextBox
                {
                    Style       = SourceValidationResources.Find<Style>("FormTextBox"),
                    Margin      = new Thickness(0, 2, 0, 2)
                };
                cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(tb, r); Grid.SetColumn(tb, 1);
                cg.Children.Add(tb);
                return tb;
            }
        }

        /// <summary>
        /// Returns without prompting when there are no items, no source text and no snapshot path.
        /// Otherwise the clear happens only if the user presses Clear in the confirmation dialog.
        /// </summary>
        private void BtnClearAll_Click(object s, System.Windows.RoutedEventArgs e)
        {
            // Skip if nothing to clear
            if (_allItems.Count == 0 &&
                string.IsNullOrEmpty(TxtSourceFile?.Text) &&
                string.IsNullOrEmpty(_lastSnapPath)) return;

            // Confirmation dialog
            bool confirmed = false;
            var dlg = SvBuildDialog("Source Validation - Clear Capture");
            var (_, cg, boxBg, boxBdr, lblFg, valFg, btnStyle) =
                SvBuildDialogShell(dlg, "Source Validation - Clear Capture", "🗑");

            int r = 0;
            SvAddRow(cg, r++, "Clear",
                "Clear all captured data?\nThis removes all files, registry, services and other captured items.",
                lblFg, boxBg, boxBdr, valFg);
            SvAddSpacer(cg, r++, 4);

            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = SvDecisionIcon();
            Grid.SetRow(decIcon, r); Grid.SetColumn(decIcon, 0);
            cg.Children.Add(decIcon);

            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var btnBar = SvMakeButtons(btnStyle,
                ("✔ Clear",  () => { confirmed = true;  dlg.Close(); }),
                ("✕ Cancel", () => { confirmed = false; dlg.Close(); }));
            Grid.SetRow(btnBar, r); Grid.SetColumn(btnBar, 1);
            cg.Children.Add(btnBar);

            dlg.ShowDialog();
            // Closing the window from the title bar leaves confirmed false, so nothing is cleared.
            if (!confirmed) return;

            // User confirmed — proceed with clear
            TxtSourceFile.Text = "";

            // Clear all captured data
            _allItems.Clear();
            _tempItems.Clear();
            _eventItems.Clear();
            _eventRecordIds.Clear();
            _eventBaselineUtc = DateTime.MinValue;
            // The poller is stopped here, before the process sets it works with are emptied.
            StopProcessPoller();
            _seenProcs.Clear();
            _knownPids.Clear();
            _appBaseline         = null; _taskBaseline = null;
            _odbcBaseline        = null; _driverBaseline = null;
            _tempBaseline        = null; _driverPayloadDone.Clear();
            _envBaseline         = null;
            _firewallBaseline    = null; _firewallRegDone.Clear();
            _serviceRegDone.Clear();

            // Reset selection and search state
            _selectedTreeNode  = null; _selectedListItem = null; _selectedRegNode = null;
            // An index of -1 marks that no search match is current.
            _searchMatches.Clear(); _searchMatchIdx = -1;

            _packageAppInfo   = null;
            _appInfoCacheKey  = "\x00";

            _lastSnapPath        = "";
            _sysSkippedCount     = 0;
            _lastCapturedSource  = "";
            _captureRunning      = false;

            // Clear UI
            TvFiles.ItemsSource         = null;
            TvShortcuts.Items.Clear();
            TvRegistry.ItemsSource      = null;
            LvAll.ItemsSource           = null;
            LvEnv.ItemsSource           = null;
            LvCerts.ItemsSource         = null;
            LvServices.ItemsSource      = null;
            LvFirewall.ItemsSource      = null;
            LvDrivers.ItemsSource       = null;
            LvOdbc.ItemsSource          = null;
            LvTasks.ItemsSource         = null;
            LvProcess.ItemsSource       = null;
            LvApps.ItemsSource          = null;
            TxtSearch.Text              = "";
            TxtSearchCount.Text         = "";
            UpdateIncludeExcludeButtons();
            SummaryPanel.Children.Clear();
            TxtCounts.Text              = "";

            // The export buttons stay disabled until later code enables them again. Each one is
            // checked for null before use.
            if (BtnCreateQasnap is not null) BtnCreateQasnap.IsEnabled = false;
            if (BtnCreateMsi    is not null) BtnCreateMsi.IsEnabled    = false;
            if (BtnSaveQasnap   is not null) BtnSaveQasnap.IsEnabled   = false;

            // The footer tells the user what to do next, and the log records that the user cleared
            // the data.
            SetFooterStatus("Cleared - browse a source file and click Execute to begin capture");
            LogAction("All captured data cleared by user");
        }

        /// <summary>
        /// Passes the click straight to the settings opener.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSourceValidationSettings();
        }

        // Convert an absolute path to form persisted in .qasnap exclusion lists.
        // If the path is under %USERPROFILE%, return the suffix starting with
        // the path separator, so the path is kept as a portable user-profile fragment.
        private static string MakePortableExclusionPath(string path)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(path)) return path;
            try
            {
                // For example, with the profile "C:\Users\Name", the input "
                // C:\Users\Name\AppData\Local\App " is trimmed and becomes "\AppData\Local\App".
                string p = path.Trim();
                string profile = System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/');
                // Requiring the backslash after the profile keeps "C:\Users\Namesake\x" from
                // matching. The profile folder itself, or a path using '/' after it, is returned
                // trimmed but otherwise unchanged.
                if (!string.IsNullOrEmpty(profile) &&
                    p.StartsWith(profile + "\\", System.StringComparison.OrdinalIgnoreCase))
                    return p.Substring(profile.Length); // leading '\' remains
                // Any exception returns the original, untrimmed path.
                return p;
            }
            catch { return path; }
        }
    }
}
