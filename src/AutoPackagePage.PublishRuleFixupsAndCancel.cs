using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SwiftPack.Views
{
public partial class AutoPackagePage : Page
{
    // ── Operator string fix (localized → Intune API values) ─────────────────
    /// <summary>
    /// Walks DetectionRulesList, reads each rule's RuleType + operator string from the Tag, then
    /// replaces the operator ComboBox items with the canonical Intune API values and sets the right index.
    /// </summary>
    void FixFileOperatorOptionsInPublishPage(object publishPage)
    {
        try
        {
            // FindName is called through reflection because publishPage is typed as object; any
            // missing method or a result that is not a Panel ends the method silently.
            var rules = publishPage?.GetType()
                ?.GetMethod("FindName", new[] { typeof(string) })
                ?.Invoke(publishPage, new object[] { "DetectionRulesList" }) as Panel;
            if (rules == null) return;

            var intuneOps = new[] { "Equals", "Not equal to", "Greater than or equal to", "Greater than",
                                    "Less than or equal to", "Less than" };

            // The layout is assumed as Border → Grid whose Children[1] is the fields StackPanel;
            // rules of any other shape are skipped rather than failing.
            foreach (var rule in rules.Children)
            {
                if (!(rule is Border border)) continue;
                if (!(border.Child is Grid ruleGrid)) continue;
                if (ruleGrid.Children.Count < 2) continue;
                if (!(ruleGrid.Children[1] is StackPanel fieldsStack)) continue;

                // Determine rule type + operator from Tag via reflection
                string? fileOp = null;
                string? regOp  = null;
                string? msiOp  = null;
                var tag = border.Tag;
                // A rule with no Tag, or a RuleType other than File, Registry or MSI, leaves all
                // three overrides null.
                if (tag != null)
                {
                    var tagType = tag.GetType();
                    string rt = tagType.GetProperty("RuleType")?.GetValue(tag)?.ToString() ?? "";
                    if (rt.Equals("File",     StringComparison.OrdinalIgnoreCase))
                        fileOp = tagType.GetProperty("FileOperator")?.GetValue(tag)?.ToString();
                    if (rt.Equals("Registry", StringComparison.OrdinalIgnoreCase))
                        regOp  = tagType.GetProperty("RegOperator")?.GetValue(tag)?.ToString();
                    if (rt.Equals("MSI",      StringComparison.OrdinalIgnoreCase))
                        msiOp  = tagType.GetProperty("MsiOperator")?.GetValue(tag)?.ToString();
                }

                // Find the operator ComboBox within this rule's detail panel
                foreach (var panelChild in fieldsStack.Children)
                {
                    if (!(panelChild is Grid fieldGrid)) continue;
                    if (fieldGrid.Children.Count < 2) continue;

                    string label = "";
                    if (fieldGrid.Children[0] is TextBlock lbl)
                        label = lbl.Text ?? "";

                    // Only the field row whose first child is a TextBlock reading "Operator" is
                    // handled; rows without a label get an empty string and are skipped.
                    if (!label.Equals("Operator", StringComparison.OrdinalIgnoreCase)) continue;

                    // Plain ComboBox
                    if (fieldGrid.Children[1] is ComboBox cmb2)
                    {
                        // A plain ComboBox is given the MSI operator, while the wrapped ComboBox
                        // gets the File operator or, failing that, the Registry one; for other
                        // rule types both overrides are null.
                        ReplaceOperatorItems(cmb2, intuneOps, msiOp);
                        continue;
                    }
                    // StackPanel wrapper (ComboBox first)
                    if (fieldGrid.Children[1] is StackPanel sp && sp.Children.Count > 0)
                    {
                        if (sp.Children[0] is ComboBox cmb3)
                            ReplaceOperatorItems(cmb3, intuneOps, fileOp ?? regOp);
                    }
                }
            }
        }
        catch (Exception ex) { Debug.WriteLine($"[FixOp] {ex}"); }
    }

    /// <summary>True if the operator ComboBox currently holds the localized German set (vs the canonical English set).</summary>
    static bool IsOperatorComboBox(ComboBox cmb)
    {
        // An empty ComboBox is never treated as an operator box and is left untouched.
        if (cmb.Items.Count == 0) return false;
        string first = (cmb.Items[0] as ComboBoxItem)?.Content?.ToString() ?? "";
        // Only the first item is inspected; any box whose first entry contains one of these
        // fragments counts as an operator box.
        return first.Contains("gleich", StringComparison.OrdinalIgnoreCase)
            || first.Contains("neuer",  StringComparison.OrdinalIgnoreCase)
            || first.Contains("Older",  StringComparison.OrdinalIgnoreCase)
            || first.Equals("Equals",   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the ComboBox items with the canonical English Intune/Graph API
    /// operator strings and sets the correct selected index.
    ///
    /// The German set is EXACTLY 6 operators — the same count as the Intune set — so replacing by
    /// index would never trigger on count alone. Detection is therefore based on the CONTENT of the
    /// operators (German vs English), not on the index count. Calling this twice just re-applies the
    /// same canonical English set.
    /// </summary>
    static void ReplaceOperatorItems(ComboBox cmb, string[] intuneOps, string? overrideValue = null)
    {
        // Only touch an operator ComboBox. RegisterName/FindName can resolve to a non-operator control
        // (e.g. the rule TYPE dropdown) that shares the name, and replacing ITS items with operators
        // would destroy the rule types.
        if (!IsOperatorComboBox(cmb)) return;

        // An operator read from the rule's Tag wins over whatever the ComboBox currently shows;
        // with neither, current is empty and index 0 ("Equals") is selected.
        string current = overrideValue
            ?? ((cmb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");

        // Map German → canonical English (same order as intuneOps)
        var deMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Gleich",                      "Equals"                          },
            { "Ungleich",                    "Not equal to"                    },
            { "Neuer oder gleich",           "Greater than or equal to"        },
            { "Neuer",                       "Greater than"                    },
            { "Älter oder gleich",           "Less than or equal to"           },
            { "Älter",                       "Less than"                       },
            // Alternative English spellings
            { "More recent or equal to",     "Greater than or equal to"        },
            { "More recent",                 "Greater than"                    },
            { "Older or equal to",           "Less than or equal to"           },
            { "Older",                       "Less than"                       },
        };
        // Strings that are neither German nor the alternative English keys pass through unchanged
        // and only match if they already equal a canonical entry.
        if (deMap.TryGetValue(current, out var english)) current = english;

        // The items are rebuilt from intuneOps every time, so a second call on an already
        // canonical box yields the same six items and keeps the selection.
        cmb.Items.Clear();
        int selectedIdx = 0;
        for (int i = 0; i < intuneOps.Length; i++)
        {
            cmb.Items.Add(new ComboBoxItem { Content = intuneOps[i] });
            if (intuneOps[i].Equals(current, StringComparison.OrdinalIgnoreCase))
                selectedIdx = i;
        }
        // With no match selectedIdx stays 0, so an unknown operator silently becomes "Equals".
        cmb.SelectedIndex = selectedIdx;
    }

    /// <summary>
    /// Splits the combined date+time TextBoxes of Date-typed detection rules into separate
    /// date and time boxes.
    /// </summary>
    void SplitDateTimeBoxesInPublishPage(object publishPage)
    {
        try
        {
            var rules = publishPage?.GetType()
                ?.GetMethod("FindName", new[] { typeof(string) })
                ?.Invoke(publishPage, new object[] { "DetectionRulesList" }) as Panel;
            if (rules == null) return;

            foreach (var rule in rules.Children)
            {
                if (!(rule is Border border)) continue;
                if (!(border.Child is Grid ruleGrid) || ruleGrid.Children.Count < 2) continue;
                if (!(ruleGrid.Children[1] is StackPanel fieldsStack)) continue;

                foreach (var panelChild in fieldsStack.Children)
                {
                    if (!(panelChild is Grid fieldGrid)) continue;
                    if (fieldGrid.Children.Count < 2) continue;
                    if (!(fieldGrid.Children[1] is StackPanel sp)) continue;
                    if (sp.Children.Count < 2) continue;

                    // ComboBox [0] + valueGrid [1]
                    if (!(sp.Children[0] is ComboBox cmb)) continue;
                    string op = (cmb.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "";

                    // Already split?
                    if (sp.Children.Count >= 3 && sp.Children[2] is System.Windows.Controls.TextBox) continue;

                    // valueGrid is Children[1] (a Grid containing the combined TextBox)
                    if (!(sp.Children[1] is Grid valueGrid) || valueGrid.Children.Count == 0) continue;
                    if (!(valueGrid.Children[0] is TextBox combinedBox)) continue;

                    // Find the value type from the Value ComboBox
                    string vtype = "";
                    // The value type comes from the first field row whose second child is a
                    // ComboBox, searched from the top of the rule each time.
                    foreach (var child in fieldsStack.Children)
                    {
                        if (!(child is Grid g) || g.Children.Count < 2) continue;
                        if (!(g.Children[1] is ComboBox vcmb)) continue;
                        vtype = (vcmb.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "";
                        break;
                    }

                    // Only value types beginning with "Date" are split; all other rules keep their
                    // single combined box.
                    if (!vtype.StartsWith("Date", StringComparison.OrdinalIgnoreCase)) continue;

                    string full = combinedBox.Text ?? "";
                    string datePart, timePart;
                    int spaceIdx = full.IndexOf(' ');
                    // The text is split at the first space, so "X Y Z" gives date "X" and time "Y
                    // Z". No space, or a leading space, keeps the whole text as the date and uses
                    // "12:00:00 AM" as the time.
                    if (spaceIdx > 0)
                    {
                        datePart = full[..spaceIdx].Trim();
                        timePart = full[(spaceIdx + 1)..].Trim();
                    }
                    else { datePart = full; timePart = "12:00:00 AM"; }

                    combinedBox.Width = 130;
                    combinedBox.Text  = datePart;

                    var timeBox = new System.Windows.Controls.TextBox
                    {
                        Text        = timePart,
                        Height      = 24,
                        Width       = 110,
                        FontSize    = 11,
                        Padding     = new System.Windows.Thickness(6, 0, 6, 0),
                        Margin      = new System.Windows.Thickness(6, 0, 0, 0),
                        Style       = System.Windows.Application.Current.TryFindResource("ModernTextBoxStyle") as System.Windows.Style
                    };
                    // Resource references, unlike fixed brushes, follow later theme changes.
                    timeBox.SetResourceReference(Control.BackgroundProperty,  "InputBgBrush");
                    timeBox.SetResourceReference(Control.ForegroundProperty,  "TextPrimaryBrush");
                    timeBox.SetResourceReference(Control.BorderBrushProperty, "BorderMainBrush");

                    var capturedValBox  = combinedBox;
                    var capturedTimeBox = timeBox;
                    capturedTimeBox.TextChanged += (s2, e2) =>
                    {
                        string tod = capturedTimeBox.Text.Trim();
                        // The handler only logs, and only when the text has a space and its first
                        // part contains a dot; it writes nothing back to either box.
                        if (!tod.Contains(' ')) return;
                        var parts = tod.Split(' ', 2);
                        if (!parts[0].Contains('.')) return;
                        System.Diagnostics.Debug.WriteLine($"[DateSplit.TimeChanged] '{tod}' → date='{capturedValBox.Text}' time='{parts[1]}'");
                    };

                    int vgIdx = sp.Children.IndexOf(valueGrid);
                    // The time box goes directly after valueGrid, which puts it in slot 2 where
                    // the already-split check looks for it.
                    sp.Children.Insert(vgIdx + 1, timeBox);
                }
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[DateSplit] {ex}"); }
    }

    /// <summary>
    /// Replaces each rule heading in DetectionRulesList with a CheckBox that is checked according to
    /// the wanted rule types (MSI / File / Registry); existing CheckBoxes are only re-checked.
    /// </summary>
    void RemoveDetectionRuleRadioButtons(object publishPage, bool wantMsi = true, bool wantFile = true, bool wantReg = true)
    {
        try
        {
            var rules = publishPage?.GetType()
                ?.GetMethod("FindName", new[] { typeof(string) })
                ?.Invoke(publishPage, new object[] { "DetectionRulesList" }) as Panel;
            if (rules == null) return;

            // Each child of rules is a Border (one per detection rule)
            foreach (var rule in rules.Children)
            {
                if (!(rule is Border border)) continue;
                if (!(border.Child is Grid ruleGrid)) continue;
                // Children[0] of each rule grid is expected to be the heading Border; rules
                // without one are left alone.
                if (ruleGrid.Children.Count == 0) continue;

                // ruleGrid.Children[0] is the rule heading Border (StackPanel, TextBlock or CheckBox)
                if (!(ruleGrid.Children[0] is Border radioBorder)) continue;

                string? headingText = "";

                // Heading StackPanel: first TextBlock holds the heading text
                if (radioBorder.Child is StackPanel hdrStack)
                {
                    headingText = hdrStack.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
                }
                else if (radioBorder.Child is TextBlock hdrTb)
                {
                    headingText = hdrTb.Text;
                }
                else if (radioBorder.Child is CheckBox checkBox)
                {
                    // An existing CheckBox is only re-checked and then skipped, so calling this
                    // again never wraps a heading twice.
                    headingText = checkBox.Content?.ToString() ?? "";
                    checkBox.IsChecked = headingText.Equals("MSI", StringComparison.OrdinalIgnoreCase) ? wantMsi
                                       : headingText.Equals("File", StringComparison.OrdinalIgnoreCase) ? wantFile
                                       : headingText.Equals("Registry", StringComparison.OrdinalIgnoreCase) ? wantReg
                                       : true;
                    continue;
                }

                // Headings other than MSI, File or Registry, including empty ones, are always
                // checked.
                bool addChk = headingText.Equals("MSI", StringComparison.OrdinalIgnoreCase) ? wantMsi
                            : headingText.Equals("File", StringComparison.OrdinalIgnoreCase) ? wantFile
                            : headingText.Equals("Registry", StringComparison.OrdinalIgnoreCase) ? wantReg
                            : true;

                var chk = new System.Windows.Controls.CheckBox
                {
                    Content      = headingText,
                    IsChecked    = addChk,
                    FontSize     = 11,
                    FontWeight   = System.Windows.FontWeights.SemiBold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Cursor       = System.Windows.Input.Cursors.Hand,
                };
                
                chk.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
                
                // Replacing the Border's child drops the previous heading element and whatever
                // handlers it carried.
                radioBorder.Child = chk;
            }
        }
        catch (Exception ex) { Debug.WriteLine($"[RuleTypes] {ex}"); }
    }

    void UpdateDetectionText()
    {
    }

    void MsiVersionCheck_Changed(object sender, RoutedEventArgs e) { }

    void CmbCreateMst_Changed(object sender, RoutedEventArgs e)
    {
        string folder = TxtTemplateFolder?.Text.Trim() ?? "";
        // RebuildCommands only runs when the template folder is empty or does not exist.
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) RebuildCommands();

        // RemoveDesktop is only valid with CreateMST — drop back to No otherwise.
        if (CmbRemoveDesktop != null && !ComboIsYes(CmbCreateMst)) SetComboByContent(CmbRemoveDesktop, "No");
    }

    void CmbInstallContext_Changed(object sender, RoutedEventArgs e) =>
        UpdatePanelVisibility();

    void CmbUninstallPkg_Changed(object sender, RoutedEventArgs e) =>
        UpdatePanelVisibility();

    void CmbRemoveDesktop_Changed(object sender, RoutedEventArgs e) => UpdatePanelVisibility();

    // ── Create / Cancel ─────────────────────────────

    void SetProgress(int val) =>
        Dispatcher.BeginInvoke(() =>
        {
            // BeginInvoke lets SetProgress be called from worker threads; the update is queued and
            // applied later on the UI thread.
            PrgProgress.Value = val;
        });

    /// <summary>
    /// Locks the package view once: the inputs of the content card are locked and the browse, clear,
    /// refresh and create buttons are hidden.
    /// </summary>
    private void ApplyPackageViewLock()
    {
        // The flag makes the lock one-way: once applied, later calls do nothing and this method
        // offers no way back.
        if (_pkgViewLockApplied) return;
        _pkgViewLockApplied = true;

        // Package/Content card (Border PkgContentCard) — one-liner.
        AutoViewLock.LockInputs(PkgContentCard);

        // Header-hosted buttons (live in the page header, outside PkgContentCard).
        AutoViewLock.Hide(HdrBtnBrowseFile);
        AutoViewLock.Hide(HdrBtnBrowseFolder);
        AutoViewLock.Hide(HdrBtnCancelSource);
        // Lock must be EXCLUSIVE: while the view is locked, hide the other interactive bits.
        AutoViewLock.Hide(BtnRefresh);
        AutoViewLock.Hide(BtnClearAll);

        // Install-switch Cancel + Browse (not inside PkgContentCard).
        AutoViewLock.Hide(BtnBrowseTemplate);
        AutoViewLock.Hide(BtnClearTemplate);
        AutoViewLock.Hide(ExeBtnBrowseFile);
        AutoViewLock.Hide(ExeBtnBrowseFolder);
        AutoViewLock.Hide(ExeBtnCancelSource);
        AutoViewLock.Hide(ExeBtnBrowseUninstallFile);
        AutoViewLock.Hide(ExeBtnCancelUninstallSource);
        AutoViewLock.Hide(ExeBtnBrowseTemplate);
        AutoViewLock.Hide(ExeBtnClearTemplate);
        // The inline ✕ buttons are found by their content rather than by name, so only buttons
        // whose string content trims to "✕" are hidden.
        HideInlineClearButtons(PkgContentCard);

        // Create is hidden outright in this mode.
        BtnCreate.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Recursively hides the inline ✕ clear buttons below <paramref name="root"/>, walking both the
    /// visual and the logical tree.
    /// </summary>
    private static void HideInlineClearButtons(System.Windows.DependencyObject? root)
    {
        if (root is null) return;
        if (root is System.Windows.Controls.Button b && b.Content is string s && s.Trim() == "✕")
            b.Visibility = System.Windows.Visibility.Collapsed;
        // Only Visual and Visual3D nodes may be passed to VisualTreeHelper; the logical walk also
        // reaches content not yet in the visual tree. Nodes can be visited twice, which is
        // harmless because hiding is idempotent.
        if (root is System.Windows.Media.Visual || root is System.Windows.Media.Media3D.Visual3D)
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++) HideInlineClearButtons(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
        }
        foreach (var o in System.Windows.LogicalTreeHelper.GetChildren(root))
            if (o is System.Windows.DependencyObject d) HideInlineClearButtons(d);
    }

    void SetBusy(bool busy)
    {
        BtnCreate.IsEnabled = !busy;
        BtnRefresh.IsEnabled = !busy;
        BtnClearAll.IsEnabled = !busy;
        BtnCancel.IsEnabled = busy;
        HdrBtnBrowseFile.IsEnabled = !busy;
        HdrBtnBrowseFolder.IsEnabled = !busy;
        HdrBtnCancelSource.IsEnabled = !busy;
        // These buttons are null-checked, unlike the ones above, so SetBusy also works when they
        // do not exist.
        if (ExeBtnBrowseUninstallFile != null) ExeBtnBrowseUninstallFile.IsEnabled = !busy;
        if (ExeBtnCancelUninstallSource != null) ExeBtnCancelUninstallSource.IsEnabled = !busy;
        if (BtnBrowseTemplate != null) BtnBrowseTemplate.IsEnabled = !busy;
        if (BtnClearTemplate != null) BtnClearTemplate.IsEnabled = !busy;
        if (ExeBtnBrowseTemplate != null) ExeBtnBrowseTemplate.IsEnabled = !busy;
        if (ExeBtnClearTemplate != null) ExeBtnClearTemplate.IsEnabled = !busy;

        // Lock all text input fields during busy (but ensure they are editable when idle)
        SetAllTextBoxesReadOnly(this, busy);

        PrgProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The status text is cleared whenever busy changes, whether it is starting or ending.
        TxtStatus.Text = "";
    }

    private static void SetAllTextBoxesReadOnly(System.Windows.DependencyObject parent, bool readOnly)
    {
        int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            // A TextBox whose state actually changes is not descended into; one that already has
            // the wanted state is recursed like any other visual.
            if (child is System.Windows.Controls.TextBox tb)
            {
                if (tb.IsReadOnly != readOnly)
                {
                    tb.IsReadOnly = readOnly;
                    continue;
                }
            }
            SetAllTextBoxesReadOnly(child, readOnly);
        }
    }

    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr processHandle);

    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr processHandle);

    // Freezes / thaws every thread of the running child process while the cancel dialog is open.
    private static void SuspendProcess(Process proc)
    {
        try { NtSuspendProcess(proc.Handle); } catch { }
    }

    private static void ResumeProcess(Process proc)
    {
        try { NtResumeProcess(proc.Handle); } catch { }
    }

    void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel only acts while a creation run is live and not yet cancelled; a second click
        // while the dialog is open is ignored through _creationPaused.
        if (_createCts == null || _createCts.IsCancellationRequested) return;
        if (_creationPaused) return;

        _creationPaused = true;
        _createPause.Reset();
        var proc = _activeIntuneProc;
        if (proc != null && !proc.HasExited) SuspendProcess(proc);

        // The process is suspended and the pause event reset before the dialog opens, so neither
        // the external process nor code waiting on _createPause advances while the user decides.
        if (ShowCancelCreationDialog())
        {
            // The process is resumed before Cancel so that it is not left suspended once creation
            // is being cancelled.
            if (proc != null && !proc.HasExited) ResumeProcess(proc);
            _createCts?.Cancel();
            _creationPaused = false;
        }
        else
        {
            _creationPaused = false;
            if (proc != null && !proc.HasExited) ResumeProcess(proc);
            // Declining is the only path that sets _createPause again; the confirm path leaves it
            // reset and relies on the cancellation token.
            _createPause.Set();
        }
    }
}
}
