/*
 * Binds WPF form controls to the open package's Property table and its summary information stream.
 * PopulateProductInfo fills the product and Add/Remove Programs fields from GetProperty, then
 * calls PopulateSummaryInfo, which reads the stream through MsiApi and copies the values into
 * _summaryOriginal. Both fill methods run with _loadingForm set, so the commit, click and
 * selection handlers return instead of writing values back. User changes go to SetProperty or to
 * SetSummary. SetSummary keeps in _summaryEdits only the values that differ from the copy in
 * _summaryOriginal. WriteSummaryToFile later writes those pending edits into a given file and
 * persists them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    // Structured forms over the Property table and the summary information stream.
    public partial class EditMSIPage
    {
        // ── product information, adding / removing ──────────────────────────────────────

        // Fills the product forms from the Property table. The fields are enabled only while
        // a package with a Property table is open.
        private void PopulateProductInfo()
        {
            // Nothing is filled or enabled while FpProductName is null.
            if (FpProductName == null) return;
            // While this flag is set, FormField_Commit, ChkArp_Click and the selection handlers
            // return early, so the assignments below are not taken as edits. The finally block
            // clears the flag even if a fill throws.
            _loadingForm = true;
            try
            {
                // An empty _msiPath short-circuits, so the Property table is only looked up when a
                // path is set. Both conditions must hold for the fields to be enabled.
                bool open = _msiPath.Length > 0 && EnsureTableCached("Property") != null;

                FpProductName.Text    = GetProperty("ProductName");
                FpProductVersion.Text = GetProperty("ProductVersion");
                FpManufacturer.Text   = GetProperty("Manufacturer");
                FpProductCode.Text    = GetProperty("ProductCode");
                FpUpgradeCode.Text    = GetProperty("UpgradeCode");
                FaProductIcon.Text    = GetProperty("ARPPRODUCTICON");
                FaContact.Text        = GetProperty("ARPCONTACT");
                FaPhone.Text          = GetProperty("ARPTELEPHONE");
                FaSupportUrl.Text     = GetProperty("ARPURLINFOABOUT");
                FaUpdateUrl.Text      = GetProperty("ARPURLUPDATEINFO");
                FaHelpLink.Text       = GetProperty("ARPHELPLINK");

                // A checkbox is checked when its property is "1".
                ChkHideModify.IsChecked      = GetProperty("ARPNOMODIFY")          == "1";
                ChkHideRepair.IsChecked      = GetProperty("ARPNOREPAIR")          == "1";
                ChkHideRemove.IsChecked      = GetProperty("ARPNOREMOVE")          == "1";
                ChkSystemComponent.IsChecked = GetProperty("ARPSYSTEMCOMPONENT")  == "1";

                // The install-directory and launch-condition fields are filled by their own
                // refresh methods. Here they are only enabled or disabled, with null checks for
                // the controls that may be absent.
                RefreshInstallDirField();
                FpInstallDir.IsEnabled = open;
                BtnBrowseInstallDir.IsEnabled = open;
                RefreshLaunchConditionField();
                if (FpLaunchCond != null) FpLaunchCond.IsEnabled = open;
                if (BtnEditLaunchCond != null) BtnEditLaunchCond.IsEnabled = open;

                // PopulateSummaryInfo saves and restores _loadingForm rather than clearing it, so
                // the flag set above stays on until this method's finally.
                PopulateSummaryInfo(open);

                foreach (var tb in new[] { FpProductName, FpProductVersion, FpManufacturer,
                                           FpProductCode, FpUpgradeCode,
                                           FaProductIcon, FaContact, FaPhone, FaSupportUrl, FaUpdateUrl, FaHelpLink })
                    tb.IsEnabled = open;
                BtnRegenProduct.IsEnabled = BtnRegenUpgrade.IsEnabled = open;
                if (BtnBrowseArpIcon != null) BtnBrowseArpIcon.IsEnabled = open;
                foreach (var cb in new[] { ChkHideModify, ChkHideRepair, ChkHideRemove, ChkSystemComponent })
                    cb.IsEnabled = open;
            }
            finally { _loadingForm = false; }
        }

        // A text field commits when it loses focus, and also on Enter.
        private void FormField_Commit(object sender, RoutedEventArgs e)
        {
            // Returns during fills, for senders that are not text boxes, and for boxes without a
            // string Tag. Even the three special boxes below need a string Tag to get past this
            // check. Null Text is treated as "".
            if (_loadingForm || !(sender is TextBox tb) || !(tb.Tag is string tag)) return;
            string value = tb.Text ?? "";

            // The install directory is applied through ApplyInstallDirPath. The field is then
            // refreshed so that it shows the resulting value rather than the raw typed text.
            if (tb == FpInstallDir)
            {
                ApplyInstallDirPath(value);
                RefreshInstallDirField();
                return;
            }
            // Only the language part of the Template changes. TemplateWithLanguage keeps whatever
            // platform is current, including a pending edit.
            if (tb == FsLanguage)
            {
                SetSummary(MsiApi.PID_TEMPLATE, TemplateWithLanguage(value));
                return;
            }
            // The package code is held in the PID_REVNUMBER summary property.
            if (tb == FsPackageCode)
            {
                string code = value.Trim();
                // An empty or all-whitespace entry skips validation and is stored as "", clearing
                // the code.
                if (code.Length > 0)
                {
                    if (!Guid.TryParse(code, out Guid guid))
                    {
                        MstMessage("The package code has to be a GUID, written as {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}.",
                            "Package code", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // On an invalid GUID the box reverts to the pending edit, or else to the
                        // value read from the file. If neither exists, previous stays null and the
                        // box becomes "".
                        if (!_summaryEdits.TryGetValue(MsiApi.PID_REVNUMBER, out string previous))
                            _summaryOriginal.TryGetValue(MsiApi.PID_REVNUMBER, out previous);
                        tb.Text = previous ?? "";
                        return;
                    }
                    // Any form that Guid.TryParse accepts is normalised. For example,
                    // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" becomes
                    // "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}".
                    code = "{" + guid.ToString().ToUpperInvariant() + "}";
                }
                tb.Text = code;
                SetSummary(MsiApi.PID_REVNUMBER, code);
                return;
            }

            // A "prop:Name" tag writes property Name. A "sum:N" tag writes summary property N,
            // which must be decimal digits because uint.Parse is used. Any other tag writes
            // nothing.
            if (tag.StartsWith("prop:"))
                SetProperty(tag.Substring(5), value);
            else if (tag.StartsWith("sum:"))
                SetSummary(uint.Parse(tag.Substring(4)), value);
        }

        private void FormField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter commits the field at once, and the key is marked handled so it goes no
            // further.
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                FormField_Commit(sender, e);
                e.Handled = true;
            }
        }

        // Add/Remove Programs checkboxes write their property from the tag.
        private void ChkArp_Click(object sender, RoutedEventArgs e)
        {
            // Same guards as FormField_Commit: no writes during fills or for boxes without a
            // string Tag.
            if (_loadingForm || !(sender is CheckBox cb) || !(cb.Tag is string tag)) return;
            // IsChecked is nullable, so an indeterminate box counts as unchecked.
            bool isChecked = cb.IsChecked == true;
            // A "flag:" box writes "1" when checked; a "noflag:" box is the inverse and
            // writes "0" when checked.
            if (tag.StartsWith("noflag:"))
                SetProperty(tag.Substring(7), isChecked ? "0" : "1");
            else if (tag.StartsWith("flag:"))
                SetProperty(tag.Substring(5), isChecked ? "1" : "0");
        }

        // ── add / remove programs icon ─────────────────────────────────────────────────

        // Picks the Add/Remove Programs icon from the package's icons or from disk.
        private void BtnBrowseArpIcon_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a package is open.
            if (_msiPath.Length == 0) return;
            // The picker receives the package's icons, a way to add an icon from disk, a preview,
            // and the current field text. A null result means nothing was chosen and leaves both
            // the field and the property unchanged.
            var chosen = PickFromPackage("Select an icon", PackageIcons(),
                AddIconFromDisk, IconPreview, FaProductIcon.Text ?? "");
            if (chosen == null) return;
            FaProductIcon.Text = chosen;
            SetProperty("ARPPRODUCTICON", chosen);
        }

        // ── languages: Template summary information, "platform;languageIDs" ────────────

        // Pick the languages the package declares, from the known list with their
        // Windows language IDs.
        private void BtnPickLanguage_Click(object sender, RoutedEventArgs e)
        {
            if (_msiPath.Length == 0 || FsLanguage == null) return;

            // Parses the current language IDs, splitting on commas, semicolons and spaces.
            // Non-numeric tokens are dropped and duplicates collapse: "1033, 1031;x;1033" gives
            // {1033, 1031}.
            var current = new HashSet<int>();
            foreach (string tok in (FsLanguage.Text ?? "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(tok.Trim(), out int id)) current.Add(id);

            Window win = BuildNewDialog("Languages");
            // Only the grid, the brushes and the button style from the shell are used. The dialog
            // is fixed at 470 wide.
            var (_, grid, cardBg, border, mutedFg, valFg, btnStyle) = BuildNewDialogShell(win, "Languages");
            win.Width    = 470;
            win.MaxWidth = 470;

            // row counts the next free grid row. Every element adds its RowDefinition before being
            // placed, and row is then advanced.
            int row = 0;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lead = new TextBlock { Text = "Languages this package declares in its Template summary property. More than one may be checked for a multi-language package.",
                FontSize = 11, Foreground = mutedFg, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 8) };
            Grid.SetRow(lead, row); Grid.SetColumn(lead, 0); Grid.SetColumnSpan(lead, 2);
            grid.Children.Add(lead);
            row++;

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var listPanel = new StackPanel();
            var checks = new List<(int Id, CheckBox Cb)>();
            // Builds one checkbox, pre-checks it when its ID is already in the Template, and
            // records the (id, box) pair that the OK handler reads. The "(id)" suffix is shown
            // only for positive IDs.
            void Add(int id, string name)
            {
                var cb = new CheckBox
                {
                    Content = name + (id > 0 ? $"   ({id})" : ""),
                    Foreground = valFg, FontSize = 12, Margin = new Thickness(0, 2, 0, 2),
                    IsChecked = current.Contains(id)
                };
                listPanel.Children.Add(cb);
                checks.Add((id, cb));
            }
            // Languages the Template already names but the list lacks are kept, marked as such.
            foreach (int id in current)
                if (!SummaryLanguages.Any(l => l.Item1 == id)) Add(id, "language ID not in this list");
            // Unlisted IDs are added before the known list, so they appear at the top.
            foreach (var l in SummaryLanguages) Add(l.Item1, l.Item2);

            // The list has a fixed height of 340 and scrolls when its entries are taller.
            var listScroll = new ScrollViewer { Content = listPanel, Height = 340,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var listBorder = new Border { Background = cardBg, BorderBrush = border,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6), SnapsToDevicePixels = true, Child = listScroll };
            Grid.SetRow(listBorder, row); Grid.SetColumn(listBorder, 0); Grid.SetColumnSpan(listBorder, 2);
            grid.Children.Add(listBorder);
            row++;

            // An 8-unit spacer takes a row of its own between the list and the buttons.
            NdAddSpacer(grid, row++, 8);

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var dIcon = NdDecisionIcon();
            Grid.SetRow(dIcon, row); Grid.SetColumn(dIcon, 0); grid.Children.Add(dIcon);
            // OK rewrites the field and the Template. Cancel closes the dialog and changes
            // neither.
            var btnRow = NdMakeButtons(btnStyle, ("✔ OK", () =>
            {
                var picked = new List<int>();
                // IDs are gathered in checkbox order, not typed order. Checking nothing gives ""
                // and a Template of "platform;".
                foreach (var (id, cb) in checks) if (cb.IsChecked == true) picked.Add(id);
                FsLanguage.Text = string.Join(",", picked);
                // A field commits when it loses focus; the button has taken the focus, so
                // the change has to be applied directly as well.
                SetSummary(MsiApi.PID_TEMPLATE, TemplateWithLanguage(FsLanguage.Text));
                win.DialogResult = true; win.Close();
            }), ("✕ Cancel", () => { win.DialogResult = false; win.Close(); }));
            Grid.SetRow(btnRow, row); Grid.SetColumn(btnRow, 1); grid.Children.Add(btnRow);

            // Blocks until OK or Cancel closes the window. The dialog result is not read, because
            // OK has already applied the change.
            win.ShowDialog();
        }

        // ── new codes ──────────────────────────────────────────────────────────────────

        private void BtnRegenPackageCode_Click(object sender, RoutedEventArgs e)
        {
            if (_msiPath.Length == 0) return;
            // Each click creates a fresh GUID in the same braced upper-case form that
            // FormField_Commit produces.
            string code = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            FsPackageCode.Text = code;
            SetSummary(MsiApi.PID_REVNUMBER, code);
        }

        /// <summary>
        /// Same pattern as the package code, but the product code is written to the Property table.
        /// </summary>
        private void BtnRegenProduct_Click(object sender, RoutedEventArgs e)
        {
            if (_msiPath.Length == 0) return;
            string code = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            FpProductCode.Text = code;
            SetProperty("ProductCode", code);
        }

        /// <summary>
        /// Same pattern for the upgrade code, which is also written to the Property table.
        /// </summary>
        private void BtnRegenUpgrade_Click(object sender, RoutedEventArgs e)
        {
            if (_msiPath.Length == 0) return;
            string code = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            FpUpgradeCode.Text = code;
            SetProperty("UpgradeCode", code);
        }

        // ── summary information ────────────────────────────────────────────────────────

        // Fills the summary fields from the package and clears any pending summary edits.
        private void PopulateSummaryInfo(bool open)
        {
            // Returns before touching the pending edits when FsTitle is null.
            if (FsTitle == null) return;
            // Clearing both dictionaries throws away unsaved summary edits, so repopulating after
            // an edit loses it.
            _summaryEdits.Clear();
            _summaryOriginal.Clear();
            // With no open package every field ends up "", because nothing is read.
            var read = open ? ReadSummary(_msiPath) : new Dictionary<uint, string>();
            // Every ID in SummaryPids gets an entry, with "" when it was missing or unreadable, so
            // the lookups below see "" rather than a missing key.
            foreach (uint pid in SummaryPids)
            {
                read.TryGetValue(pid, out string value);
                _summaryOriginal[pid] = value ?? "";
            }

            FsTitle.Text    = _summaryOriginal[MsiApi.PID_TITLE];
            FsSubject.Text  = _summaryOriginal[MsiApi.PID_SUBJECT];
            FsAuthor.Text   = _summaryOriginal[MsiApi.PID_AUTHOR];
            FsKeywords.Text = _summaryOriginal[MsiApi.PID_KEYWORDS];
            FsComments.Text = _summaryOriginal[MsiApi.PID_COMMENTS];
            // The schema field shows PID_PAGECOUNT, which is where the stream keeps the schema
            // number.
            FsSchema.Text   = _summaryOriginal[MsiApi.PID_PAGECOUNT];
            if (FsPackageCode != null) FsPackageCode.Text = _summaryOriginal[MsiApi.PID_REVNUMBER];
            // The language field shows only the text after the Template's semicolon.
            if (FsLanguage != null) FsLanguage.Text = SummaryLanguage(_summaryOriginal[MsiApi.PID_TEMPLATE]);

            // The caller may already have set the flag, so it is restored rather than cleared.
            // Filling the combo boxes would otherwise fire their selection handlers and record
            // edits.
            bool wasLoading = _loadingForm;
            _loadingForm = true;
            try
            {
                // Items read "id - name". FsCodePage_SelectionChanged recovers the number from the
                // text before the first space.
                if (FsCodePage != null)
                {
                    FsCodePage.Items.Clear();
                    foreach (var (id, name) in SummaryCodePages)
                        FsCodePage.Items.Add(id.ToString() + " - " + name);
                    // Stays -1, leaving nothing selected, when the stored code page is not an
                    // integer, for example "".
                    int index = -1;
                    if (int.TryParse(_summaryOriginal[MsiApi.PID_CODEPAGE], out int codePage))
                    {
                        for (int i = 0; i < SummaryCodePages.Length; i++)
                        {
                            if (SummaryCodePages[i].Item1 == codePage) { index = i; break; }
                        }
                        // An integer code page missing from the list gets its own entry at the top
                        // so it still shows. For example, a stored 12345 inserts "12345 - not a
                        // listed code page" at index 0.
                        if (index < 0)
                        {
                            FsCodePage.Items.Insert(0, codePage.ToString() + " - not a listed code page");
                            index = 0;
                        }
                    }
                    FsCodePage.SelectedIndex = index;
                }

                if (FsPlatform != null)
                {
                    // _platformValues matches FsPlatform.Items index for index, because the
                    // selection handler looks up the value by SelectedIndex. Both lists must be
                    // cleared and inserted into together.
                    FsPlatform.Items.Clear();
                    _platformValues.Clear();
                    foreach (var (value, label) in SummaryPlatforms)
                    {
                        FsPlatform.Items.Add(label);
                        _platformValues.Add(value);
                    }
                    // A Template with no semicolon is taken wholly as the platform, and an empty
                    // Template gives "".
                    string platform = SummaryPlatform(_summaryOriginal[MsiApi.PID_TEMPLATE]);
                    int index = -1;
                    for (int i = 0; i < _platformValues.Count; i++)
                    {
                        if (string.Equals(_platformValues[i], platform, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
                    }
                    // An unlisted platform, including "", is inserted at index 0 of both lists so
                    // that the two stay aligned.
                    if (index < 0)
                    {
                        FsPlatform.Items.Insert(0, platform + " - not a listed platform");
                        _platformValues.Insert(0, platform);
                        index = 0;
                    }
                    FsPlatform.SelectedIndex = index;
                }

                // Index 1 means the SUMINFO_NO_ELEVATE bit is set in Word Count and index 0 means
                // it is clear. A value that is not an integer leaves nothing selected.
                if (FsUac != null)
                    FsUac.SelectedIndex = int.TryParse(_summaryOriginal[MsiApi.PID_WORDCOUNT], out int bits)
                        ? ((bits & MsiApi.SUMINFO_NO_ELEVATE) != 0 ? 1 : 0)
                        : -1;
            }
            finally { _loadingForm = wasLoading; }

            // The package code and language boxes, like the other optional controls here, may be
            // null and are skipped.
            foreach (var tb in new[] { FsTitle, FsSubject, FsAuthor, FsKeywords, FsComments, FsSchema, FsPackageCode, FsLanguage })
                if (tb != null) tb.IsEnabled = open;
            if (FsCodePage != null) FsCodePage.IsEnabled = open;
            if (FsPlatform != null) FsPlatform.IsEnabled = open;
            if (FsUac != null) FsUac.IsEnabled = open;
            if (BtnRegenPackageCode != null) BtnRegenPackageCode.IsEnabled = open;
            if (BtnPickLanguage != null) BtnPickLanguage.IsEnabled = open;
        }

        private void FsCodePage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also covers the null selection that Items.Clear produces during a fill.
            if (_loadingForm || FsCodePage == null) return;
            string sel = FsCodePage.SelectedItem as string;
            if (sel == null) return;
            // "1252 - name" yields "1252". Text without a space is parsed whole.
            int space = sel.IndexOf(' ');
            if (int.TryParse(space > 0 ? sel.Substring(0, space) : sel, out int cp))
                SetSummary(MsiApi.PID_CODEPAGE, cp.ToString());
        }

        // The Template value is "platform;languageIDs".
        private static string SummaryLanguage(string template)
        {
            // "Intel;1033" gives "1033". With no semicolon, or a null Template, the result is ""
            // and the Substring call is never reached.
            int semi = (template ?? "").IndexOf(';');
            return semi < 0 ? "" : template.Substring(semi + 1);
        }
        private static string SummaryPlatform(string template)
        {
            // "Intel;1033" gives "Intel". With no semicolon the whole Template is the platform,
            // and null gives "".
            int semi = (template ?? "").IndexOf(';');
            return semi < 0 ? (template ?? "") : template.Substring(0, semi);
        }

        // The Template as it stands now, with any pending edit taken into account.
        private string CurrentTemplate()
        {
            _summaryOriginal.TryGetValue(MsiApi.PID_TEMPLATE, out string stored);
            // The pending edit wins over the stored value, so a platform change followed by a
            // language change builds on the first change instead of undoing it.
            return _summaryEdits.TryGetValue(MsiApi.PID_TEMPLATE, out string edited) ? edited : (stored ?? "");
        }
        private string TemplateWithLanguage(string language)
        {
            // A current Template of "Intel;1033" with language " 1031 " gives "Intel;1031".
            return SummaryPlatform(CurrentTemplate()) + ";" + (language ?? "").Trim();
        }
        private string TemplateWithPlatform(string platform)
        {
            // A current Template of "Intel;1033" with platform "x64" gives "x64;1033".
            return (platform ?? "").Trim() + ";" + SummaryLanguage(CurrentTemplate());
        }

        private void FsPlatform_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingForm || FsPlatform == null) return;
            int sel = FsPlatform.SelectedIndex;
            // Ignores no selection and any index that has no matching entry in _platformValues.
            if (sel < 0 || sel >= _platformValues.Count) return;
            string platform = _platformValues[sel];
            SetSummary(MsiApi.PID_TEMPLATE, TemplateWithPlatform(platform));

            // Reports the new platform; a 64-bit choice gets a reminder about the components.
            bool is64 = platform.Equals("x64", StringComparison.OrdinalIgnoreCase)
                     || platform.Equals("Arm64", StringComparison.OrdinalIgnoreCase)
                     || platform.Equals("Intel64", StringComparison.OrdinalIgnoreCase);
            // An empty platform is reported as "unspecified".
            if (TxtStatus != null)
                TxtStatus.Text = is64
                    ? "Platform set to " + platform + ". This lets the package run on that processor; it does not by itself make its components 64-bit."
                    : "Platform set to " + (platform.Length == 0 ? "unspecified" : platform) + ".";
        }

        // Choice 1 sets bit 8 of Word Count; any other choice clears it.
        private void FsUac_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection (-1) writes nothing.
            if (_loadingForm || FsUac == null || FsUac.SelectedIndex < 0) return;
            // Starts from the value read from the file, not from a pending edit. A missing or
            // non-integer value starts from 0.
            _summaryOriginal.TryGetValue(MsiApi.PID_WORDCOUNT, out string stored);
            int bits = 0;
            if (!int.TryParse(stored, out bits)) bits = 0;
            // Only the SUMINFO_NO_ELEVATE bit changes, and every other Word Count bit is kept.
            int want = FsUac.SelectedIndex == 1 ? (bits | MsiApi.SUMINFO_NO_ELEVATE) : (bits & ~MsiApi.SUMINFO_NO_ELEVATE);
            SetSummary(MsiApi.PID_WORDCOUNT, want.ToString());
        }

        // ── summary information file I/O ───────────────────────────────────────────────

        private static Dictionary<uint, string> ReadSummary(string path)
        {
            // Returns an empty dictionary when the stream cannot be opened. Exceptions are
            // swallowed, and the handle is closed in finally on every path.
            var result = new Dictionary<uint, string>();
            uint hSummary = 0;
            try
            {
                // An update count of 0 opens the summary information read-only.
                if (MsiApi.MsiGetSummaryInformationW(0, path, 0, out hSummary) != 0 || hSummary == 0)
                    return result;
                foreach (uint pid in SummaryPids)
                {
                    long ft = 0;
                    uint len = 0;
                    // The first call passes no buffer and a length of 0. It reports each
                    // property's type, returns integer values directly, and for strings returns
                    // the needed length.
                    uint rc = MsiApi.MsiSummaryInfoGetPropertyW(hSummary, pid, out uint type, out int iValue,
                        ref ft, null, ref len);
                    if (type == MsiApi.VT_I2 || type == MsiApi.VT_I4)
                        result[pid] = iValue.ToString();
                    else if (type == MsiApi.VT_LPSTR)
                    {
                        if (rc == MsiApi.ERROR_MORE_DATA || rc == 0)
                        {
                            // The returned length excludes the terminating null, so one is added
                            // before the buffer is sized for the second call.
                            len++;
                            var sb = new StringBuilder((int)len);
                            if (MsiApi.MsiSummaryInfoGetPropertyW(hSummary, pid, out type, out iValue,
                                    ref ft, sb, ref len) == 0)
                                result[pid] = sb.ToString();
                        }
                    }
                }
            }
            catch { }
            finally { if (hSummary != 0) MsiApi.MsiCloseHandle(hSummary); }
            return result;
        }

        // Records a summary edit; a value equal to the original drops the pending edit.
        private void SetSummary(uint pid, string val)
        {
            // null is stored as "", the same form the original values use.
            if (val == null) val = "";
            _summaryOriginal.TryGetValue(pid, out string original);
            // Setting a value back to its original text removes the pending edit. For example,
            // retyping the stored title drops the count by one.
            if ((original ?? "") == val)
                _summaryEdits.Remove(pid);
            else
                _summaryEdits[pid] = val;
            // The message changes only while edits remain, so removing the last edit leaves the
            // previous status text showing.
            if (_summaryEdits.Count > 0)
                TxtStatus.Text = $"{_summaryEdits.Count} summary information edit(s) pending - applied when saving a new MSI.";
        }

        // Put the summary edits back into the file. Code page, schema and word count are
        // written as integers; everything else as a string.
        private void WriteSummaryToFile(string path)
        {
            // Without pending edits the file is not opened at all.
            if (_summaryEdits.Count == 0) return;
            uint hSummary = 0;
            try
            {
                // Passing the edit count as the update count opens the summary information for
                // writing that many properties.
                if (MsiApi.MsiGetSummaryInformationW(0, path, (uint)_summaryEdits.Count, out hSummary) != 0
                    || hSummary == 0)
                    return;
                // ft fills the FILETIME argument and stays 0, since no date properties are written
                // here.
                long ft = 0;
                foreach (var kv in _summaryEdits)
                {
                    // Property 1 (code page, VT_I2), 14 (schema) and 15 (word count, VT_I4) are
                    // numeric in the stream; a value that does not parse as an integer is skipped
                    // rather than written as text.
                    if (kv.Key == MsiApi.PID_CODEPAGE || kv.Key == MsiApi.PID_PAGECOUNT || kv.Key == MsiApi.PID_WORDCOUNT)
                    {
                        // The code page is written as VT_I2 and schema and word count as VT_I4.
                        if (int.TryParse(kv.Value, out int n))
                            MsiApi.MsiSummaryInfoSetPropertyW(hSummary, kv.Key, kv.Key == MsiApi.PID_CODEPAGE ? MsiApi.VT_I2 : MsiApi.VT_I4, n, ref ft, null);
                    }
                    else
                    {
                        MsiApi.MsiSummaryInfoSetPropertyW(hSummary, kv.Key, MsiApi.VT_LPSTR, 0, ref ft, kv.Value);
                    }
                }
                // Persist commits the new values to the file. Failures are not reported, and
                // _summaryEdits is not cleared here.
                MsiApi.MsiSummaryInfoPersist(hSummary);
            }
            catch { }
            finally { if (hSummary != 0) MsiApi.MsiCloseHandle(hSummary); }
        }
    }
}
