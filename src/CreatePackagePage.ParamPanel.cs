/*
 * Builds the parameter-input column for a selected function and supports its browse buttons and
 * value formatting. BuildParamPanel resets _paramControls and the generated rows, then either
 * swaps Col2's scroll content for one multi-line script box (Add-PSScript) or adds an optional
 * return-variable row plus one row per parameter: a checkbox for switches, a combo for value sets,
 * or a text box with an optional browse button for path-like names. Each input is stored in
 * _paramControls under its parameter name and reports edits through OnParamControlChanged. Browse
 * buttons carry their TextBox in Tag and the parameter name in DataContext, which
 * BrowseParamPath_Click reads back to pick regedit, a folder picker, a file-or-folder picker or a
 * file dialog. The browse checks read _selectedFunc, not the func argument, so they match func
 * only when _selectedFunc is set to it before the panel is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        /// <summary>
        /// Rebuilds the whole panel on every call. Nothing from the previous function survives
        /// except the first two children of PanelParams and, if needed, the restored scroll viewer
        /// settings.
        /// </summary>
        private void BuildParamPanel(AdtFunction func)
        {
            // Readers of _paramControls look inputs up by parameter name, so stale entries from
            // the previous function must go before any new control is registered.
            _paramControls.Clear();

            // Always restore Col2 to its default ScrollViewer > PanelParams state.
            // Add-PSScript swaps this for a Border with a resizable ScriptBlock box;
            // resetting here ensures all subsequent functions render correctly.
            if (_col2ScrollViewer != null && _col2ScrollViewer.Content != PanelParams)
            {
                // Height NaN returns the viewer to auto sizing. The script-box path pins Height to
                // a measured pixel value, and that value would otherwise stay in force.
                _col2ScrollViewer.Content                  = PanelParams;
                _col2ScrollViewer.Height                   = double.NaN;
                _col2ScrollViewer.VerticalScrollBarVisibility   = ScrollBarVisibility.Auto;
                _col2ScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            // Clear any previously generated controls (keep label + func combo)
            // PanelParams children: TextBlock (label), ComboBox (func picker) — preserve first two
            while (PanelParams.Children.Count > 2)
                PanelParams.Children.RemoveAt(PanelParams.Children.Count - 1);

            // Only the return-value branch below assigns this again, so functions without a return
            // value end up with no variable box.
            _varNameControl = null;

            // Add-PSScript has a ScriptBlock param that accepts multi-line PowerShell code
            // and must not be exposed as a single-line TextBox. For this function we
            // render a resizable TextBox that scales with the window so the user can
            // write complete multi-line PowerShell code.
            if (string.Equals(func.Name, "Add-PSScript", StringComparison.OrdinalIgnoreCase))
            {
                // AcceptsReturn and AcceptsTab let Enter and Tab insert newlines and tab
                // characters into the code instead of moving focus or being ignored.
                var tb = new TextBox
                {
                    AcceptsReturn  = true,
                    AcceptsTab     = true,
                    TextWrapping   = TextWrapping.Wrap,
                    VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    FontFamily     = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize       = 12,
                    BorderThickness = new Thickness(0),
                    Padding        = new Thickness(10, 8, 10, 8),
                    VerticalAlignment   = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // Use DynamicResource so colours honour theme switches
                tb.SetResourceReference(Control.BackgroundProperty,      "InputBgBrush");
                tb.SetResourceReference(Control.ForegroundProperty,      "TextPrimaryBrush");
                tb.SetResourceReference(TextBoxBase.CaretBrushProperty,     "AccentBlueBrush");
                tb.SetResourceReference(TextBoxBase.SelectionBrushProperty, "AccentBlueBrush");
                // Wired directly here because this branch returns before the general change-wiring
                // switch at the end of the method.
                tb.TextChanged += (_, _) => OnParamControlChanged();
                // This is the only entry in _paramControls for Add-PSScript. Every other parameter
                // of this function gets no control, because the method returns before the
                // per-parameter loop.
                _paramControls["ScriptBlock"] = tb;

                // Wrap the TextBox in a rounded Border.
                var wrapper = new Border
                {
                    BorderThickness     = new Thickness(0),
                    CornerRadius        = new CornerRadius(6),
                    Margin              = new Thickness(8, 4, 8, 8),
                    VerticalAlignment   = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child               = tb
                };
                // The wrapper uses the same background as the box, so the rounded corners blend
                // with the editor area.
                wrapper.SetResourceReference(Border.BackgroundProperty,  "InputBgBrush");
                wrapper.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");

                // Drive border colour from focus state
                tb.GotKeyboardFocus  += (_, _) => wrapper.SetResourceReference(Border.BorderBrushProperty, "AccentBlueBrush");
                // Switching between the accent and main border brushes gives the wrapper a visible
                // focus ring, since the TextBox itself has zero border thickness.
                tb.LostKeyboardFocus += (_, _) => wrapper.SetResourceReference(Border.BorderBrushProperty, "BorderMainBrush");

                // Replace Col2's PanelParams ScrollViewer content with the wrapper.
                var parent = PanelParams.Parent;
                // The swap only happens when PanelParams sits directly inside a ScrollViewer.
                // Otherwise the wrapper is appended inside PanelParams.
                if (parent is ScrollViewer sv)
                {
                    // Remembering the viewer lets the next call detect, through its Content check,
                    // that the wrapper is showing and put PanelParams back.
                    _col2ScrollViewer = sv;
                    sv.Content = wrapper;
                    // The vertical scrollbar is hidden and horizontal scrolling is disabled, so the
                    // inner TextBox scrolls and wraps itself instead of growing the outer viewer.
                    sv.VerticalScrollBarVisibility   = ScrollBarVisibility.Hidden;
                    sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

                    // Push ScrollViewer height to its actual height each time Col2 resizes while the
                    // script box is shown, overriding the ScrollViewer's natural content height.
                    sv.SizeChanged += (_, _) =>
                    {
                        double h = sv.ActualHeight;
                        // These handlers stay attached after the panel is rebuilt. Comparing
                        // Content with this particular wrapper makes older ones do nothing once
                        // another function or a newer script box is shown.
                        if (h > 0 && sv.Content == wrapper) sv.Height = h;
                    };
                    // Covers the case where the viewer loads after this branch runs.
                    sv.Loaded += (_, _) => { if (sv.ActualHeight > 0 && sv.Content == wrapper) sv.Height = sv.ActualHeight; };
                    // Queued at Loaded priority so layout has run and ActualHeight holds a
                    // measured value even when Loaded has already fired for the viewer.
                    Dispatcher.InvokeAsync(() => { if (sv.ActualHeight > 0 && sv.Content == wrapper) sv.Height = sv.ActualHeight; },
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }
                else
                {
                    // Fallback: just give it a generous fixed height
                    wrapper.MinHeight = 300;
                    // Lands after the preserved label and function picker, so the minimum height
                    // stands in for the window-driven sizing.
                    PanelParams.Children.Add(wrapper);
                }

                // Skips both the return-value row and the per-parameter rows, so Add-PSScript
                // shows only the script box.
                return;
            }

            // Return-value variable row for Get-ADT* functions
            if (func.HasReturnValue)
            {
                // The variable row is added before any parameter rows, so it always appears
                // directly under the function picker.
                var rows = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

                var labelGrid = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var varNameLabel = new TextBlock
                {
                    FontSize = 11, VerticalAlignment = VerticalAlignment.Center
                };
                varNameLabel.Inlines.Add(new System.Windows.Documents.Run("Variable")
                {
                    FontWeight = FontWeights.SemiBold, Foreground = ResourceBrush("TextPrimaryBrush")
                });
                Grid.SetColumn(varNameLabel, 0);
                labelGrid.Children.Add(varNameLabel);
                rows.Children.Add(labelGrid);

                var inputGrid = new Grid();
                inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The dollar sign is a fixed visual prefix outside the text box, so the box is
                // meant to hold the bare variable name.
                var dollarPfx = new TextBlock
                {
                    Text = "$", FontSize = 11, FontWeight = FontWeights.Normal,
                    Foreground = ResourceBrush("TextPrimaryBrush"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 2, 0)
                };
                Grid.SetColumn(dollarPfx, 0);
                inputGrid.Children.Add(dollarPfx);

                var varBox = MakeParamTextBox();
                varBox.ToolTip = "Optional variable name to capture the return value. Leave blank to discard.";
                Grid.SetColumn(varBox, 1);
                inputGrid.Children.Add(varBox);
                rows.Children.Add(inputGrid);

                PanelParams.Children.Add(rows);
                // Kept separately from _paramControls, so the variable name never collides with a
                // real parameter name.
                _varNameControl  = varBox;
                varBox.TextChanged += (_, _) => OnParamControlChanged();
            }

            // Row order follows the order of func.Parameters.
            foreach (var param in func.Parameters)
            {
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

                // Label Grid — Column 0: param name (left)
                var labelGrid = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lbl = new TextBlock
                {
                    FontSize = 11, VerticalAlignment = VerticalAlignment.Center
                };
                // Set on the TextBlock so the name Run inherits it. The asterisk Run overrides it
                // with its own brush.
                lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

                // Name Run — SemiBold only (Foreground set by DynamicResource above)
                lbl.Inlines.Add(new System.Windows.Documents.Run(param.Name)
                {
                    FontWeight = FontWeights.SemiBold
                });

                // " *" Run marks mandatory params in AccentRedBrush via DynamicResource
                if (param.Mandatory)
                {
                    // Appended after the name Run, so a mandatory parameter reads, for example,
                    // "Path *".
                    var asteriskRun = new System.Windows.Documents.Run(" *");
                    asteriskRun.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "AccentRedBrush");
                    lbl.Inlines.Add(asteriskRun);
                }

                // Mutual exclusion hint on AccountName / SID / WellKnownSIDName
                if (param.Name is "AccountName" or "SID" or "WellKnownSIDName")
                    lbl.ToolTip = "Mutually exclusive - use only one of: AccountName, SID, or WellKnownSIDName";

                Grid.SetColumn(lbl, 0);
                labelGrid.Children.Add(lbl);

                row.Children.Add(labelGrid);

                // Holds the input element itself. For path parameters this is the TextBox, not the
                // grid that also holds the browse button.
                FrameworkElement control;

                // Checked before the value set, so a switch parameter gets a checkbox even if it
                // also lists valid values.
                if (param.IsSwitch)
                {
                    var switchLbl = new TextBlock
                    {
                        Text       = "Enable",
                        FontSize   = 11,
                    };
                    switchLbl.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    // TryFindResource returns null when the style key is absent, which leaves the
                    // checkbox with its default style.
                    var chk = new CheckBox
                    {
                        Margin = new Thickness(2, 2, 0, 0),
                        Style  = TryFindResource("RoundedParamCheckBox") as Style,
                        Content = switchLbl
                    };
                    control = chk;
                    row.Children.Add(control);
                }
                else if (param.ValidSet.Count > 0)
                {
                    var combo = new ComboBox
                    {
                        FontSize  = 11,
                        Style     = TryFindResource("RoundedParamCombo") as Style
                    };
                    // Index 0 stands for no explicit value. With ValidSet {"A","B"} the items are
                    // "(default)", "A", "B", and SelectedIndex 0 starts the combo on "(default)".
                    combo.Items.Add(new ComboBoxItem { Content = "(default)", IsSelected = true });
                    foreach (var val in param.ValidSet)
                        combo.Items.Add(new ComboBoxItem { Content = val });
                    combo.SelectedIndex = 0;
                    control = combo;
                    row.Children.Add(control);
                }
                else
                {
                    // Matching is by substring. "NewTransformPath" qualifies through "path",
                    // "Transforms" through "transform", and any (function, parameter) pair in
                    // _noBrowseParams gets a plain text box instead.
                    bool isPathParam =
                        (IsPathParam(param.Name) || IsTransformsLikeParam(param.Name))
                        && !IsSuppressedBrowseParam(param.Name);

                    if (isPathParam)
                    {
                        // Registry parameters keep the same text box-plus-button layout. Only the
                        // icon, the tooltip and the click behaviour differ.
                        bool isRegistry    = IsRegistryBrowseParam(param.Name);
                        string icon        = isRegistry ? "🗂" : "📁";
                        string tooltip     = isRegistry ? "Open Registry Editor" : "Browse";

                        var grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var txt = MakeParamTextBox();
                        Grid.SetColumn(txt, 0);
                        // Tag and DataContext carry the target TextBox and the parameter name to
                        // BrowseParamPath_Click, which has no other link back to this row.
                        var btn = new Button
                        {
                            Content = icon,
                            Height  = 32, Width = 34,
                            Margin  = new Thickness(4, 0, 0, 0),
                            FontSize = 13,
                            Style   = TryFindResource("RoundedIconButton") as Style,
                            ToolTip = tooltip,
                            Tag     = txt,
                            DataContext = param.Name
                        };
                        btn.Click += BrowseParamPath_Click;
                        Grid.SetColumn(btn, 1);
                        grid.Children.Add(txt);
                        grid.Children.Add(btn);
                        row.Children.Add(grid);
                        control = txt;
                    }
                    else
                    {
                        var txt = MakeParamTextBox();
                        row.Children.Add(txt);
                        control = txt;
                    }
                }

                // The indexer overwrites silently. If two parameters share a name, both rows are
                // shown, but only the last control is kept for lookup.
                _paramControls[param.Name] = control;
                PanelParams.Children.Add(row);

                // Wire change detection on the just-created control
                switch (control)
                {
                    case TextBox txt:
                        txt.TextChanged += (_, _) => OnParamControlChanged();
                        break;
                    case CheckBox chk:
                        chk.Checked   += (_, _) => OnParamControlChanged();
                        chk.Unchecked += (_, _) => OnParamControlChanged();
                        break;
                    case ComboBox combo:
                        combo.SelectionChanged += (_, _) => OnParamControlChanged();
                        break;
                }
            }
        }

        /// <summary>
        /// Shared by the variable box, plain parameters and path parameters, so every text input
        /// gets the same size and style.
        /// </summary>
        private TextBox MakeParamTextBox()
        {
            var tb = new TextBox
            {
                FontSize  = 11,
                Style     = TryFindResource("RoundedParamTextBox") as Style
            };
            return tb;
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones. pathMode 0 wraps each value in
        /// single quotes, doubling any embedded quote. Mode 1 passes each value through
        /// MakePortable and mode 2 through MakePortableDestination; both then wrap it in double
        /// quotes, so PowerShell expands $env: and $(...) inside it. For example, "a, b's" in mode
        /// 0 gives ('a','b''s').
        /// </summary>
        private string FormatArrayValue(string raw, int pathMode = 0)
        {
            var items = raw.Split(',')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => pathMode == 2 ? MakePortableDestination(s)
                           : pathMode == 1 ? MakePortable(s) : s)
                .Select(s => pathMode == 0 ? $"'{s.Replace("'", "''")}'" : $"\"{s}\"")
                .ToList();

            // A single value is returned bare, for example 'x'. Input with no non-empty pieces
            // yields "()".
            if (items.Count == 1) return items[0];
            return "(" + string.Join(",", items) + ")";
        }

        // ── Param panel helpers ───────────────────────────────────────────────

        private static bool IsPathParam(string name)
        {
            // Substring test, so names such as "Profile" (containing "file") or "Directory"
            // (containing "dir") also count as paths.
            var n = name.ToLowerInvariant();
            return n.Contains("path") || n.Contains("destination") ||
                   n.Contains("dir")  || n.Contains("folder")      ||
                   n.Contains("file") || n.Contains("source");
        }

        private static bool IsTransformsLikeParam(string name)
        {
            // Both the transform and patch checks look for these words, so "PatchPath" and
            // "Transforms" both count as transform-like.
            var n = name.ToLowerInvariant();
            return n.Contains("transform") || n.Contains("patch");
        }

        private static bool IsDestinationParam(string name)
        {
            var n = name.ToLowerInvariant();
            // Also a substring test, so "DestinationFolder" and "InstallPath" both match.
            return n.Contains("destination") || n.Contains("targetpath") || n.Contains("installpath");
        }

        // Same as MakePortable but replaces the drive letter with $env:SystemDrive and
        // any user-specific username under Users\<someone>\ with $env:USERNAME.
        // This is correct for destination params like NewTransformPath where files are
        // written back to the machine, not read from the package root.
        // e.g. C:\Users\someone\AppData → $env:SystemDrive\Users\$env:USERNAME\AppData
        private string MakePortableDestination(string path)
        {
            // Null, empty or whitespace input is returned unchanged, before MakePortable is
            // called.
            if (string.IsNullOrWhiteSpace(path)) return path;
            // First apply standard portable rewrites
            var portable = MakePortable(path);
            // If MakePortable already produced a $(...) value, leave it alone
            if (portable.StartsWith("$(", StringComparison.Ordinal)) return portable;
            // Replace drive letter with $env:SystemDrive and any username under Users\ with $env:USERNAME
            // We use variables instead of a username so the transform applies to whoever is logged in.
            portable = System.Text.RegularExpressions.Regex.Replace(
                portable, @"^[A-Za-z]:\\", _ => "$env:SystemDrive\\");
            // Runs only on paths whose drive was just rewritten, because the pattern is anchored
            // at $env:SystemDrive\Users\. Group 3 is either the next backslash or the end of the
            // string, so "C:\Users\someone" with no trailing part is also rewritten.
            portable = System.Text.RegularExpressions.Regex.Replace(
                portable, @"^(\$env:SystemDrive\\Users\\)([^\\]+)(\\|$)", m =>
                {
                    var user     = m.Groups[2].Value;
                    // Shared profile folders are not per-user, so C:\Users\Public\Desktop stays
                    // $env:SystemDrive\Users\Public\Desktop.
                    var wellKnown = new[] { "Public", "Default", "Default User", "All Users" };
                    bool isSpecial = wellKnown.Any(w =>
                        user.Equals(w, StringComparison.OrdinalIgnoreCase));
                    // Rebuilds the match from its groups. Only the user segment changes, and the
                    // rest of the path after the match is left as it was.
                    return isSpecial ? m.Value : m.Groups[1].Value + "$env:USERNAME" + m.Groups[3].Value;
                }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return portable;
        }

        /// <summary>
        /// Relies on the type text, so "String[]" is an array and an empty or null Type is not.
        /// </summary>
        private static bool IsArrayParam(AdtParam param) =>
            !string.IsNullOrEmpty(param.Type) && param.Type.EndsWith("[]", StringComparison.Ordinal);

        private static bool IsFolderParam(string name)
        {
            var n = name.ToLowerInvariant();
            // Destination names count as folders here, so a "Destination" parameter reaching the
            // folder check in BrowseParamPath_Click gets a folder picker.
            return n.Contains("folder") || n.Contains("dir") ||
                   n.Contains("destination") || n.Contains("directory");
        }

        // ── Browse helpers (param controls) ───────────────────────────────────

        private bool IsFileOrFolderParam(string paramName)
        {
            // Applies only to parameters named Path or LiteralPath, and only for functions listed
            // in _fileOrFolderFunctions.
            if (_selectedFunc == null) return false;
            return (paramName.Equals("Path", StringComparison.OrdinalIgnoreCase)
                 || paramName.Equals("LiteralPath", StringComparison.OrdinalIgnoreCase))
                && _fileOrFolderFunctions.Contains(_selectedFunc.Name);
        }

        // Destination/output folder params that should never accept a file.
        private bool IsFolderOnlyBrowseParam(string paramName)
        {
            // A fixed set of function and parameter pairs, compared without regard to case, that
            // always get a folder picker.
            if (_selectedFunc == null) return false;
            var fn = _selectedFunc.Name;
            if (fn.Equals("Copy-ADTContentToCache", StringComparison.OrdinalIgnoreCase)
                && paramName.Equals("LiteralPath", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fn.Equals("Dismount-ADTWimFile", StringComparison.OrdinalIgnoreCase)
                && paramName.Equals("Path", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fn.Equals("Mount-ADTWimFile", StringComparison.OrdinalIgnoreCase)
                && paramName.Equals("Path", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fn.Equals("New-ADTFolder", StringComparison.OrdinalIgnoreCase)
                && paramName.Equals("LiteralPath", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fn.Equals("New-ADTMsiTransform", StringComparison.OrdinalIgnoreCase)
                && paramName.Equals("NewTransformPath", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fn.Equals("Remove-ADTContentFromCache", StringComparison.OrdinalIgnoreCase)
                && (paramName.Equals("LiteralPath", StringComparison.OrdinalIgnoreCase)
                 || paramName.Equals("Path", StringComparison.OrdinalIgnoreCase)))
                return true;
            return false;
        }

        private bool IsRegistryBrowseParam(string paramName)
        {
            // Returns false with no selected function, so BuildParamPanel then shows the folder
            // icon instead of the registry one.
            if (_selectedFunc == null) return false;
            return _registryBrowseFunctions.Contains(_selectedFunc.Name)
                && (paramName.Equals("Path", StringComparison.OrdinalIgnoreCase)
                 || paramName.Equals("LiteralPath", StringComparison.OrdinalIgnoreCase));
        }

        private bool IsSuppressedBrowseParam(string paramName)
        {
            if (_selectedFunc == null) return false;
            // Looks up the exact pair of selected function name and parameter name.
            return _noBrowseParams.Contains((_selectedFunc.Name, paramName));
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. For example,
        /// New-ADTMsiTransform's NewTransformPath is transform-like, but the folder-only check
        /// comes first, so it gets a folder picker instead of an .mst dialog.
        /// </summary>
        private void BrowseParamPath_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently unless the click comes from a button built by BuildParamPanel,
            // which carries its TextBox in Tag.
            if (sender is not Button btn || btn.Tag is not TextBox tb) return;
            string paramName = btn.DataContext as string ?? "";

            // Registry editor button — launch regedit instead of opening a dialog
            if (IsRegistryBrowseParam(paramName))
            {
                // Any failure to start the editor is swallowed, and the text box is left
                // unchanged.
                try { Process.Start("regedit.exe"); } catch { }
                return;
            }

            // Folder-only destination params — always open folder picker
            if (IsFolderOnlyBrowseParam(paramName))
            {
                var folder = PickFolder("Select Folder");
                if (folder != null) tb.Text = folder;
                return;
            }

            // Function-specific: Path/LiteralPath params that accept both files and folders
            if (IsFileOrFolderParam(paramName))
            {
                var defaultDir = GetScriptFilesDir();
                // Any listed function not named here falls back to the font title.
                string filePickerTitle = _selectedFunc?.Name switch
                {
                    "Copy-ADTFile"                          => "Select Source File or Folder",
                    "Copy-ADTFileToUserProfiles"            => "Select Source File or Folder",
                    "Remove-ADTFileFromUserProfiles"        => "Select File or Folder",
                    "Remove-ADTFolder"                      => "Select File or Folder",
                    _                                       => "Select Font File or Folder"
                };
                var picked = PickFileOrFolder(filePickerTitle, defaultDir);
                if (picked != null) tb.Text = picked;
                return;
            }

            // Transform / Patch params — restrict to .mst / .msp files only
            if (IsTransformsLikeParam(paramName))
            {
                // When no Files folder is found, the dialog starts at the system drive.
                var defaultDir = GetScriptFilesDir() ?? GetSystemDrive();
                // Matched anywhere in the name, so "PatchPath" selects the .msp filter and the
                // patch title.
                bool isPatch = paramName.IndexOf("patch", StringComparison.OrdinalIgnoreCase) >= 0;
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title            = isPatch ? "Select Patch File" : "Select Transform File",
                    Filter           = isPatch ? "Patch Files (*.msp)|*.msp|All Files (*.*)|*.*" : "Transform Files (*.mst)|*.mst|All Files (*.*)|*.*",
                    InitialDirectory = Directory.Exists(defaultDir) ? defaultDir : GetSystemDrive(),
                };
                // ShowDialog returns a nullable bool. Comparing with true treats both cancel and
                // null as no selection.
                if (ofd.ShowDialog() == true) tb.Text = ofd.FileName;
                return;
            }

            // Destination / folder params — folder picker
            if (IsFolderParam(paramName))
            {
                // Reached only by folder-like names that none of the earlier, more specific checks
                // claimed.
                var folder = PickFolder("Select Folder");
                if (folder != null) tb.Text = folder;
                return;
            }


            // All other path params — plain file picker, no folder shortcut
            {
                // This fallback catches path-like names such as "SourcePath" that no earlier check
                // matched.
                var defaultDir = GetScriptFilesDir() ?? GetSystemDrive();
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title            = "Select File",
                    Filter           = "All Files (*.*)|*.*",
                    InitialDirectory = Directory.Exists(defaultDir)
                                       ? defaultDir : GetSystemDrive(),
                };
                if (ofd.ShowDialog() == true) tb.Text = ofd.FileName;
                return;
            }
        }

        /// <summary>Returns the Files\ subfolder of the template, or null if not found.</summary>
        private string? GetScriptFilesDir()
        {
            // Resolution order: first the Files folder next to the created script, then the Files
            // folder under the template path typed in the page. Each candidate is used only if the
            // folder exists.
            if (_createdScriptPath != null && File.Exists(_createdScriptPath))
            {
                var root = Path.GetDirectoryName(_createdScriptPath);
                if (root != null)
                {
                    var files = Path.Combine(root, "Files");
                    if (Directory.Exists(files)) return files;
                }
            }

            // The template text is treated as a directory path. Blank text skips this candidate
            // and the method returns null.
            var tmpl = TxtTemplatePath.Text.Trim();
            if (!string.IsNullOrEmpty(tmpl))
            {
                var files = Path.Combine(tmpl, "Files");
                if (Directory.Exists(files)) return files;
            }

            return null;
        }
    }
}
