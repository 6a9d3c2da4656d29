/*
 * Fills the publish page from a saved JSON settings file and runs the page's browse, drag-and-drop
 * and detection-mode handlers. It also builds the borderless modal dialog used for messages,
 * confirmations and the missing-fields list. LoadIntuneDefaults reads SettingsPath once per page
 * and copies non-blank values into text boxes, combos, radio buttons and the three detection rule
 * objects, then rebuilds the rule list and adds assignment rows. LoadGraphSettings reads the same
 * file for the client and tenant ids. The fields shared across the class are _defaultsLoaded,
 * _autoSaveSuspended, _suppressPathChanged, _detectionRules and the _settingsWant flags.
 * ShowThemedMessage, ShowThemedConfirm and ShowMandatoryFieldsDialog all go through
 * ShowStatusDialog, which blocks until a button or the close cross ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage
    {
        // ── Settings persistence ─────────────────────────────────────────────────

        private void LoadIntuneDefaults()
        {
            // Selects the ComboBoxItem in [cmb] whose Content equals [value].
            void SelectCombo(System.Windows.Controls.ComboBox cmb, string value)
            {
                // A blank value leaves the current selection as it is. The match uses the item's
                // Content text, ignoring case, and the first matching item wins; if nothing
                // matches, the selection also stays unchanged.
                if (string.IsNullOrWhiteSpace(value)) return;
                // The foreach casts each item to ComboBoxItem, so every combo passed here must be
                // filled with ComboBoxItem elements.
                foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
                {
                    if (string.Equals(item.Content?.ToString(), value,
                            StringComparison.OrdinalIgnoreCase))
                    { cmb.SelectedItem = item; return; }
                }
            }

            // Splits a semi-colon or comma-separated string into a list.
            IEnumerable<string> SplitGroups(string raw) =>
                (raw ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => x.Trim())
                           .Where(x => x.Length > 0);

            // The flag is set before the try block, so the load runs at most once per page
            // instance, even when the file is missing or fails to parse.
            if (_defaultsLoaded) return;
            _defaultsLoaded   = true;
            // Auto-save stays suspended while controls are filled from settings, so the text and
            // selection changes made here are not written back as user edits. The finally block
            // clears it, also after the missing-file return below.
            _autoSaveSuspended = true;
            try
            {
                if (!System.IO.File.Exists(SettingsPath)) return;
                // Any read or parse exception is swallowed by the empty catch below. Controls that
                // were already filled before the failing step keep their new values.
                using var doc  = System.Text.Json.JsonDocument.Parse(
                                     System.IO.File.ReadAllText(SettingsPath));
                var root = doc.RootElement;

                string ReadSetting(string key)
                {
                    // A missing key and any non-string JSON value (number, bool, null, object) all
                    // read as "". For example, "FeaturedApp": true gives "", so HasVal is false
                    // and the combo is left untouched.
                    if (!root.TryGetProperty(key, out var v)) return "";
                    return v.ValueKind == System.Text.Json.JsonValueKind.String
                        ? v.GetString() ?? "" : "";
                }
                // HasVal guards most assignments so that a blank or absent setting never clears
                // what a control already holds. Yes is true only for the text "Yes" in any case;
                // "true", "1" or "" all give false.
                bool HasVal(string key) => !string.IsNullOrWhiteSpace(ReadSetting(key));
                bool Yes(string key)    => ReadSetting(key).Equals("Yes", StringComparison.OrdinalIgnoreCase);

                // ── App Basic Information ─────────────────────────────────
                if (HasVal("IntuneAppName"))    TxtAppName.Text      = ReadSetting("IntuneAppName");
                if (HasVal("IntuneAppVendor"))  TxtPublisher.Text    = ReadSetting("IntuneAppVendor");
                if (HasVal("IntuneAppVersion")) TxtAppVersion.Text   = ReadSetting("IntuneAppVersion");
                if (HasVal("Description"))      TxtDescription.Text  = ReadSetting("Description");
                if (HasVal("IntuneCategory"))   SelectCombo(CmbCategory,  ReadSetting("IntuneCategory"));
                if (HasVal("FeaturedApp"))      SelectCombo(CmbFeatured,  ReadSetting("FeaturedApp"));
                if (HasVal("Developer"))        TxtDeveloper.Text    = ReadSetting("Developer");
                // Unlike the other fields, Owner is filled only when the box is still empty, so an
                // owner already entered is never overwritten by the file.
                if (HasVal("Owner") && string.IsNullOrWhiteSpace(TxtOwner.Text))
                                                TxtOwner.Text        = ReadSetting("Owner");
                if (HasVal("InformationURL"))   TxtInfoUrl.Text      = ReadSetting("InformationURL");
                if (HasVal("PrivacyURL"))       TxtPrivacyUrl.Text   = ReadSetting("PrivacyURL");
                if (HasVal("Notes"))            TxtNotes.Text        = ReadSetting("Notes");
                if (HasVal("Logo"))             TxtIconPath.Text     = ReadSetting("Logo");

                // ── Install / Uninstall ───────────────────────────────────
                if (HasVal("InstallCommand"))   TxtInstallCmd.Text   = ReadSetting("InstallCommand");
                if (HasVal("UninstallCommand")) TxtUninstallCmd.Text = ReadSetting("UninstallCommand");
                if (HasVal("InstallationTime")) TxtInstallTime.Text  = ReadSetting("InstallationTime");
                if (HasVal("AllowAvailableUninstall"))
                {
                    // Both radio buttons are set explicitly, so the pair always reflects the
                    // stored value. Any non-blank value other than "Yes" selects No.
                    bool yes = Yes("AllowAvailableUninstall");
                    RbUninstallYes.IsChecked = yes;
                    RbUninstallNo.IsChecked  = !yes;
                }
                if (HasVal("InstallBehavior"))
                {
                    // Only "User" (any case) selects the user option. Any other non-blank value,
                    // such as "System", selects the system option.
                    bool isUser = ReadSetting("InstallBehavior").Equals("User",
                                      StringComparison.OrdinalIgnoreCase);
                    RbInstallUser.IsChecked   = isUser;
                    RbInstallSystem.IsChecked = !isUser;
                }
                if (HasVal("DeviceRestartBehaviour"))
                    SelectCombo(CmbRestartBehavior, ReadSetting("DeviceRestartBehaviour"));

                // ── Requirements ──────────────────────────────────────────
                if (HasVal("OperatingSystemArchitecture"))
                {
                    string raw = ReadSetting("OperatingSystemArchitecture");
                    // Each box is set from a substring test, so one value can tick several boxes.
                    // For example, "32-bit;64-bit" ticks x86 and x64, while "ARM64" ticks both x64
                    // and Arm64, because it contains "64" as well as "ARM".
                    ChkX86.IsChecked   = raw.Contains("32",   StringComparison.OrdinalIgnoreCase);
                    ChkX64.IsChecked   = raw.Contains("64",   StringComparison.OrdinalIgnoreCase);
                    ChkArm64.IsChecked = raw.Contains("ARM",  StringComparison.OrdinalIgnoreCase);
                }
                if (HasVal("MinimumOperatingSystem"))
                    SelectCombo(CmbMinOs, ReadSetting("MinimumOperatingSystem"));

                // ── Detection Rules ───────────────────────────────────────
                _detectionRules.Clear();
                // After the list is cleared, the three rule objects are fetched and filled below
                // whether or not their type is enabled; the Enabled flag alone carries the Yes/No
                // setting.
                var msiRule  = EnsureRule("MSI");
                var fileRule = EnsureRule("File");
                var regRule  = EnsureRule("Registry");

                // Script mode is chosen when RulesFormat contains "script" anywhere, ignoring
                // case, so "Detection Script" qualifies. A missing key reads as "" and selects
                // rules mode.
                bool useScript      = ReadSetting("RulesFormat").IndexOf("script",
                                          StringComparison.OrdinalIgnoreCase) >= 0;
                RbDetectRules.IsChecked = !useScript;
                RbDetectScript.IsChecked =  useScript;

                if (useScript)
                {
                    if (HasVal("DetectionScriptFile"))
                        TxtDetectScriptPath.Text = ReadSetting("DetectionScriptFile");
                    // Each radio button is null-checked before use. Within each pair, both buttons
                    // are set together, so a missing key leaves "No" checked.
                    if (RbSigYes != null)
                        RbSigYes.IsChecked = Yes("DetectionScriptEnforceSignatureCheck");
                    if (RbSigNo != null)
                        RbSigNo.IsChecked  = !Yes("DetectionScriptEnforceSignatureCheck");
                    if (RbScript32Yes != null)
                        RbScript32Yes.IsChecked = Yes("DetectionScriptRunAs32Bit");
                    if (RbScript32No != null)
                        RbScript32No.IsChecked  = !Yes("DetectionScriptRunAs32Bit");
                }

                // Populate rules from Intune settings keys.
                msiRule.Enabled        = Yes("DetectionTypeMSI");
                msiRule.MsiProductCode = ReadSetting("DetectionMsiProductCode");
                // Only a "Yes" setting turns on version comparison; any other value maps to "Not
                // configured".
                msiRule.MsiCheck       = Yes("DetectionMsiVersionCheck")
                                         ? "Version comparison" : "Not configured";
                msiRule.MsiOperator    = ReadSetting("DetectionMsiOperator");
                msiRule.MsiVersion     = ReadSetting("DetectionMsiValue");
                // These flags repeat the three DetectionType values alongside the rule objects'
                // Enabled flags, so the settings' original choice is still available after the
                // user edits the rules.
                _settingsWantMsi       = Yes("DetectionTypeMSI");
                _settingsWantFile      = Yes("DetectionTypeFile");
                _settingsWantReg       = Yes("DetectionTypeRegistry");

                fileRule.Enabled       = Yes("DetectionTypeFile");
                fileRule.FilePath      = ReadSetting("DetectionFileFolderPath");
                fileRule.FileName      = ReadSetting("DetectionFileFileName");
                fileRule.FileCheck     = ReadSetting("DetectionFileDetectionMethod");
                fileRule.FileOperator  = ReadSetting("DetectionFileOperator");
                // The settings key for the compared value depends on the check method. "Size in
                // MB" reads DetectionFileSizeValue, any method starting with "Date" (for example
                // "Date modified") reads DetectionFileDateValue, and anything else reads
                // DetectionFileValue. The time value is read in every case.
                fileRule.FileValue     = fileRule.FileCheck
                    .Equals("Size in MB", StringComparison.OrdinalIgnoreCase)
                    ? ReadSetting("DetectionFileSizeValue")
                    : fileRule.FileCheck.StartsWith("Date", StringComparison.OrdinalIgnoreCase)
                    ? ReadSetting("DetectionFileDateValue")
                    : ReadSetting("DetectionFileValue");
                fileRule.FileTimeValue = ReadSetting("DetectionFileTimeValue");
                fileRule.File32Bit     = Yes("DetectionFile32Bit");

                regRule.Enabled        = Yes("DetectionTypeRegistry");
                regRule.RegKeyPath     = ReadSetting("DetectionRegKeyPath");
                regRule.RegValue       = ReadSetting("DetectionRegValueName");
                regRule.RegCheck       = ReadSetting("DetectionRegDetectionMethod");
                regRule.RegOperator    = ReadSetting("DetectionRegOperator");
                regRule.RegValueData   = ReadSetting("DetectionRegistryValue");
                regRule.Reg32Bit       = Yes("DetectionReg32Bit");

                // The rule UI is rebuilt only after all three rules are filled. Next,
                // AssignmentsAvailable is split on ';' or ',', trimmed and stripped of empty
                // entries, so "GroupA; GroupB,,GroupC " adds three Available rows.
                RebuildDetectionRuleUI();

                // ── Assignments ───────────────────────────────────────────
                foreach (var name in SplitGroups(ReadSetting("AssignmentsAvailable")))
                    AddAssignmentRow(AvailableList, "Available", true, name);
            }
            catch { }
            finally
            {
                _autoSaveSuspended = false;
            }
        }

        // Loads tenant credentials from settings.
        private static GraphSettings? LoadGraphSettings()
        {
            // Returns null when the file is missing, cannot be parsed, or lacks either ClientId or
            // TenantId; both keys are required. A non-string value makes GetString throw, which
            // the catch also turns into null, while a JSON null becomes "".
            if (!System.IO.File.Exists(SettingsPath)) return null;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                                    System.IO.File.ReadAllText(SettingsPath));
                var root = doc.RootElement;
                if (root.TryGetProperty("ClientId", out var cv) &&
                    root.TryGetProperty("TenantId",  out var tv))
                    return new GraphSettings(cv.GetString() ?? "", tv.GetString() ?? "");
            }
            catch { }
            return null;
        }

        // ── Button handlers ──────────────────────────────────────────────────────

        private void BtnAutoFill_Click(object sender, RoutedEventArgs e)
        {
            // Either a script path or an app name is enough to auto-fill. The other package fields
            // are passed through even when they are null.
            if (_scriptPath != null || _appName != null)
            {
                AutoFillFromPackage(_scriptPath, _mainFilePath, _appName,
                    _appVendor, _appVersion, _intunewinPath, false);
                ShowThemedMessage("Auto-fill",
                    "ℹ", "blue", "Fields auto-filled from the current package.");
            }
            else
            {
                ShowThemedMessage("Auto-fill",
                    "⚠", "amber", "No package data available. Please create a package first.");
            }
        }

        private void BtnBrowseIntunewin_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Select .intunewin file",
                Filter = "Intunewin packages (*.intunewin)|*.intunewin|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                // TextChanged fires synchronously during the Text assignment while the flag is
                // still true. The explicit call afterwards then runs the handler with the flag
                // false and null event args.
                _suppressPathChanged   = true;
                TxtIntunewinPath.Text  = dlg.FileName;
                _suppressPathChanged   = false;
                TxtIntunewinPath_TextChanged(this, null!);
            }
        }

        private void BtnBrowseIcon_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Select icon PNG or JPG",
                Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*"
            };
            // Cancelling the dialog leaves the current icon path unchanged.
            if (dlg.ShowDialog() == true)
                TxtIconPath.Text = dlg.FileName;
        }

        // Allows any file to be dragged over a path textbox (for visual feedback).
        private void PathBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Copy is offered for any file drop, whatever its extension. Marking the event handled
            // keeps the TextBox's built-in text drag handling from replacing this effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        // Allows .intunewin files to be dropped anywhere on the page.
        private void PageGrid_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None; e.Handled = true; return;
            }
            var files   = e.Data.GetData(DataFormats.FileDrop) as string[];
            // One .intunewin in the drop is enough. For example, dragging a.txt and b.intunewin
            // together still shows Copy.
            bool isPkg  = files?.Any(f =>
                f.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase)) == true;
            e.Effects = isPkg ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        // When a .intunewin file is dropped anywhere on the page, fill the path box.
        private void PageGrid_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;
            // Only the first .intunewin file is used, and the other dropped files are ignored. The
            // publish button state is refreshed after the path handler has run.
            var first = files.FirstOrDefault(f =>
                f.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase));
            if (first != null)
            {
                _suppressPathChanged  = true;
                TxtIntunewinPath.Text = first;
                _suppressPathChanged  = false;
                TxtIntunewinPath_TextChanged(this, null!);
                UpdatePublishButton();
            }
        }

        private void IntunewinPath_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void IconPath_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // The first dropped file is taken as the icon path without checking its extension.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            if (files?.Length > 0) TxtIconPath.Text = files[0];
        }

        private void DetectMethod_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the page's XAML is still loading, before both panels
            // exist; this early return covers that case.
            if (PanelDetectRules == null || PanelDetectScript == null) return;
            bool rules = RbDetectRules.IsChecked == true;
            PanelDetectRules.Visibility  = rules ? Visibility.Visible  : Visibility.Collapsed;
            PanelDetectScript.Visibility = rules ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnBrowseDetectScript_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Select Detection Script",
                Filter = "PowerShell scripts (*.ps1)|*.ps1|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
                TxtDetectScriptPath.Text = dlg.FileName;
        }

        // Opens the Add Detection Rule dialog.
        // The placeholder is treated as "no rules yet" — not a real rule.
        private void BtnAddDetectionRule_Click(object sender, RoutedEventArgs e)
        {
            // Remove the placeholder completely before opening the dialog
            var ph = DetectionRulesList.Children.OfType<TextBlock>().FirstOrDefault();
            // Any TextBlock placed directly in the list is treated as the placeholder, and only
            // the first one is removed before the dialog opens.
            if (ph != null) DetectionRulesList.Children.Remove(ph);
            ShowAddDetectionRuleDialog();
        }

        // ── Dialog helpers ───────────────────────────────────────────────────────

        // Styled info/confirm popup:
        //   Title bar: #535663 + white text + "🚀" emoji
        //   Status:    left "Status" label, right content border (MaxHeight 320)
        //   Bottom:    circle icon + UniformGrid buttons
        private bool ShowStatusDialog(string title, string status, string bottomIcon,
                                   string style,
                                   (string label, bool isOk)[] buttons,
                                   string? headerText = null)
        {
            // headerText, when given, replaces the whole title. Otherwise the title is built from
            // the name, so "Auto-fill" becomes "Publish Package - Auto-fill".
            string windowTitle = headerText ?? $"Publish Package - {title}";
            // result stays false unless a button flagged isOk is clicked. The close cross and any
            // other way of closing the window return false.
            bool   result = false;

            var titleBg    = ResourceBrush("NavBarBgBrush");
            var pillBorder = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
            // With no window chrome and a transparent background, the rounded, shadowed pill
            // border becomes the visible frame. Because of that, the custom title bar below has to
            // supply dragging and closing.
            var win = new System.Windows.Window
            {
                Title = windowTitle,
                Width = 440, MaxWidth = 440,
                SizeToContent            = SizeToContent.Height,
                WindowStartupLocation    = WindowStartupLocation.CenterOwner,
                Owner                    = Window.GetWindow(this),
                ResizeMode               = ResizeMode.NoResize,
                WindowStyle              = WindowStyle.None,
                AllowsTransparency       = true,
                Background               = Brushes.Transparent,
                FontFamily               = new FontFamily("Segoe UI"),
                ShowInTaskbar            = false,
                Topmost                  = true
            };
            // The window is activated once it has loaded, and any exception from Activate is
            // ignored.
            win.Loaded += (_, __) => { try { win.Activate(); } catch { } };

            var pill = new Border
            {
                Background      = titleBg,
                BorderBrush     = pillBorder,
                BorderThickness = new Thickness(1.5),
                CornerRadius    = new CornerRadius(10),
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                                    { BlurRadius = 24, ShadowDepth = 4,
                                      Opacity = 0.35, Color = Colors.Black }
            };
            win.Content = pill;

            var titleBarBg  = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63));
            var titleFg  = Brushes.White;
            var closeFg = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            pill.Child = root;

            // ── Title bar ─────────────────────────────────────────────────
            var titleBar = new Border
            {
                Background      = titleBarBg,
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush     = ResourceBrush("BorderMainBrush"),
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(16, 6, 12, 6)
            };
            // Without system chrome, this handler is the only way to move the dialog.
            titleBar.MouseLeftButtonDown += (_, _) => win.DragMove();
            Grid.SetRow(titleBar, 0);

            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var logoText = new TextBlock
            {
                Text = "🚀", FontSize = 14,
                Foreground        = titleFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 8, 0)
            };
            var titleText = new TextBlock
            {
                Text              = windowTitle,
                FontSize          = 13,
                FontWeight        = FontWeights.SemiBold,
                Foreground        = titleFg,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis
            };
            var closeBtn = new Button
            {
                Content           = "✕",
                FontSize          = 11,
                Foreground        = closeFg,
                Background        = Brushes.Transparent,
                BorderThickness   = new Thickness(0),
                Cursor            = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Padding           = new Thickness(6, 2, 6, 2)
            };
            closeBtn.Click += (_, _) => { result = false; win.Close(); };
            Grid.SetColumn(logoText,  0);
            Grid.SetColumn(titleText, 1);
            Grid.SetColumn(closeBtn,  2);
            titleGrid.Children.Add(logoText);
            titleGrid.Children.Add(titleText);
            titleGrid.Children.Add(closeBtn);
            titleBar.Child = titleGrid;
            root.Children.Add(titleBar);

            // ── Content ───────────────────────────────────────────────────
            var content = new Grid { Margin = new Thickness(8), Background = Brushes.Transparent };
            // The first column is a fixed 80 px and holds the "Status" label and the icon. The
            // star column takes the rest of the 440 px width for the text box and the buttons.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(content, 1);
            root.Children.Add(content);

            var winBgBrush   = ResourceBrush("WindowBgBrush");
            var borderBrush  = ResourceBrush("BorderMainBrush");
            var textBrush    = ResourceBrush("TextPrimaryBrush");

            // "amber" and "red" pick their colours, and any other style, including "blue", falls
            // back to the blue icon colour.
            var iconColor = style switch
            {
                "amber" => Color.FromRgb(0xE6, 0x51, 0x00),
                "red"   => Color.FromRgb(0xE5, 0x35, 0x35),
                _       => Color.FromRgb(0x42, 0x9B, 0xF5)
            };

            // row tracks the index of the latest RowDefinition, and each definition is added
            // before elements are placed on it. The resulting rows are 0 spacer (8), 1 status, 2
            // spacer (10), 3 icon and buttons, and 4 spacer (8).
            int row = 0;

            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            row++;

            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var statusLabel = new TextBlock
            {
                Text = "Status", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = textBrush, VerticalAlignment = VerticalAlignment.Center
            };
            var contentBorder = new Border
            {
                Background      = winBgBrush,
                BorderBrush     = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(10, 6, 10, 6)
            };
            // Capping the height at 320 keeps long status text scrollable, while the window sizes
            // its height to the rest of its content.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 320
            };
            scroll.Content = new TextBlock
            {
                Text = status, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = textBrush,
                FontFamily = new FontFamily("Segoe UI")
            };
            contentBorder.Child = scroll;
            Grid.SetRow(statusLabel,    row); Grid.SetColumn(statusLabel,   0);
            Grid.SetRow(contentBorder,  row); Grid.SetColumn(contentBorder, 1);
            content.Children.Add(statusLabel);
            content.Children.Add(contentBorder);
            row++;

            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            row++;

            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var circleIcon = new TextBlock
            {
                Text              = bottomIcon,
                FontSize          = 22,
                Foreground        = new SolidColorBrush(iconColor),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(circleIcon, row); Grid.SetColumn(circleIcon, 0);
            content.Children.Add(circleIcon);

            // One row with a column per button gives every button the same width. For example, two
            // buttons each get half of the star column.
            var btnGrid = new UniformGrid { Rows = 1, Columns = buttons.Length };
            foreach (var (label, isOk) in buttons)
            {
                var btn = DlgBtnStyled(label, isOk ? "blue" : "neutral", 100);
                btn.Margin = new Thickness(4, 0, 4, 0);
                // Each handler captures its own isOk from the loop iteration, so a click records
                // that button's flag and then closes the window.
                btn.Click += (_, _) => { result = isOk; win.Close(); };
                btnGrid.Children.Add(btn);
            }
            Grid.SetRow(btnGrid, row); Grid.SetColumn(btnGrid, 1);
            content.Children.Add(btnGrid);
            row++;

            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });

            // ShowDialog blocks until the window closes, so result already holds the clicked
            // button's flag when it is returned.
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Shows a single OK button and discards the boolean result.
        /// </summary>
        private void ShowThemedMessage(string title, string icon, string style,
                                        string message, string? headerText = null)
            => ShowStatusDialog(title, message, icon, style,
                new[] { ("OK", true) }, headerText);

        /// <summary>
        /// Returns true only for the first button, which is labelled with a tick and okText, for
        /// example "✔  Yes". The cancel button and the close cross both return false.
        /// </summary>
        private bool ShowThemedConfirm(string title, string icon, string style,
                                        string message,
                                        string okText = "Yes", string cancelText = "No")
            => ShowStatusDialog(title, message, "❓", style, new[] { ("✔  " + okText, true), ("✕  " + cancelText, false) });

        // ── Mandatory fields dialog ───────────────────────────────────────────────

        // Shows a styled dialog listing all missing mandatory fields.
        private void ShowMandatoryFieldsDialog(List<string> missing)
        {
            // Each missing field becomes its own bullet line. For example, ["App name", "Install
            // command"] produces "• App name" and "• Install command" between the intro and the
            // closing request.
            string body = "The following mandatory fields are not filled:\n\n• " +
                          string.Join("\n• ", missing) +
                          "\n\nPlease complete them before publishing.";
            ShowStatusDialog("Mandatory fields missing", body, "⚠", "amber",
                new[] { ("OK", true) });
        }
    }
}
