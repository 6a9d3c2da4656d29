/*
 * Builds three helpers for the auto-packaging page. The first is a modal Yes/No dialog, assembled
 * entirely in code, that asks whether to cancel a package creation in progress. The second is a
 * recursive directory copy that overwrites read-only targets and skips the destination when it
 * lies inside the source. The third produces an MSI transform: it copies the MSI to a "_bak" file,
 * writes a PowerShell script that edits that copy through the Windows Installer COM object, diffs
 * it against the read-only original into the .mst, and then deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SwiftPack.Views;

public partial class AutoPackagePage : Page
{
    /// <summary>
    /// Blocks until the window closes and returns the value captured by the button closures. Only
    /// Yes yields true; No, the ✕ button or any other way of closing yields false.
    /// </summary>
    private bool ShowCancelCreationDialog()
    {
        // Starts false so that every close path other than Yes reports "don't cancel".
        bool result = false;

        // With no system chrome and a transparent background, the rounded outer Border draws the
        // whole visible frame and its shadow. The width is fixed at 460 while the height follows
        // the wrapped text.
        var win = new Window
        {
            Title = "Auto Package - Cancel Creation",
            Width = 460, MaxWidth = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Segoe UI"),
            ShowInTaskbar = false,
        };

        // Theme brushes are resolved when the dialog opens, so it follows the current theme; the
        // fallback applies when the key is missing or the resource is not a Brush.
        var borderBg = Application.Current.TryFindResource("WindowBgBrush") as Brush ?? Brushes.White;
        var borderBrush = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? Brushes.LightGray;

        var outerBorder = new Border
        {
            Background = borderBg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Effect = new DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18, Color = Colors.Black
            },
        };
        win.Content = outerBorder;

        // Row 0 holds the custom title bar and row 1 the content; both rows size to their content.
        var mainGrid = new Grid();
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outerBorder.Child = mainGrid;

        // This colour is a literal rather than a theme resource, so the title bar looks the same
        // under every theme.
        var titleBg = new SolidColorBrush(Color.FromRgb(0x53, 0x56, 0x63)); // #535663

        var titleBar = new Border
        {
            Background       = titleBg,
            BorderBrush      = borderBrush,
            BorderThickness  = new Thickness(0, 0, 0, 1),
            CornerRadius     = new CornerRadius(10, 10, 0, 0),
            Padding          = new Thickness(16, 6, 12, 6),
        };
        // Without system chrome this is the only way to move the window; DragMove is called from a
        // left-button-down handler, which is where it may be used.
        titleBar.MouseLeftButtonDown += (_, _) => win.DragMove();
        Grid.SetRow(titleBar, 0);

        var titleGrid = new Grid();
        // Auto icon, star text filling the rest, auto close button, which pushes the ✕ to the
        // right edge.
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleIcon = new TextBlock
        {
            Text = "⚡", FontSize = 14,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        var titleText = new TextBlock
        {
            Text = "Auto Package - Cancel Creation",
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var closeBtn = new Button
        {
            Content = "✕", FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 2, 6, 2),
        };
        // Closing here leaves result at false, the same as answering No.
        closeBtn.Click += (_, _) => win.Close();

        Grid.SetColumn(titleIcon, 0);
        Grid.SetColumn(titleText, 1);
        Grid.SetColumn(closeBtn, 2);
        titleGrid.Children.Add(titleIcon);
        titleGrid.Children.Add(titleText);
        titleGrid.Children.Add(closeBtn);
        titleBar.Child = titleGrid;
        mainGrid.Children.Add(titleBar);

        var outerGrid = new Grid();
        outerGrid.Margin = new Thickness(8);
        Grid.SetRow(outerGrid, 1);
        mainGrid.Children.Add(outerGrid);

        // labelBdr uses the same key as borderBrush but has a different fallback colour, so the
        // two can differ only when the resource is missing.
        var labelBg   = Application.Current.TryFindResource("InputBgBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xF0, 0xF1, 0xF8));
        var labelBdr  = Application.Current.TryFindResource("BorderMainBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xDD, 0xDF, 0xEA));
        var labelFg   = Application.Current.TryFindResource("TextSecondaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0x55, 0x5C, 0x7A));
         var warnFg    = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x2E));

        // Rows are appended in order as content is added: 0 Status, 1 spacer of 8, 2 Action, 3
        // spacer of 8, 4 buttons. The SetRow indices below depend on this order.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var lblStatus = new TextBlock
        {
            Text = "Status", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = labelFg, VerticalAlignment = VerticalAlignment.Center
        };
        var valStatus = new Border
        {
            Background = labelBg, BorderBrush = labelBdr, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
            Child = new TextBlock
            {
                 Text = "Package creation is in progress. Any partially created files and folders will remain on disk.",
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = warnFg
            }
        };

        // Label in the fixed 62-wide column, message box in the star column.
        Grid.SetRow(lblStatus, 0); Grid.SetColumn(lblStatus, 0);
        Grid.SetRow(valStatus, 0); Grid.SetColumn(valStatus, 1);

        grid.Children.Add(lblStatus);
        grid.Children.Add(valStatus);

        // ── Row: blank spacer ─────────────────────────────────────────────
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });

        // Row for Action label and message
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var lblAction = new TextBlock
        {
            Text = "Action", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = labelFg, VerticalAlignment = VerticalAlignment.Center
        };
        var valAction = new Border
        {
            Background = labelBg, BorderBrush = labelBdr, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
            Child = new TextBlock
            {
                Text         = "Do you want to cancel it?",
                FontSize     = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground   = warnFg,
            }
        };

        // Row 2, because row 1 is the spacer added just above.
        Grid.SetRow(lblAction, 2); Grid.SetColumn(lblAction, 0);
        Grid.SetRow(valAction, 2); Grid.SetColumn(valAction, 1);
        grid.Children.Add(lblAction);
        grid.Children.Add(valAction);

        // Spacer row before buttons
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });

        // Row for the icon and the Yes/No buttons
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // This is null when the resource is missing, and assigning a null Style leaves the buttons
        // with their default look.
        var secondaryStyle = Application.Current.TryFindResource("SecondaryButtonStyle") as Style;

        // Two-column container for Yes and No buttons.
        var btnGrid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 2 };

        // Yes button.
        var btnYes = new Button
        {
            Content         = "✔ Yes",
            Style           = secondaryStyle,
            FontSize        = 11,
            FontWeight      = FontWeights.SemiBold,
            Height          = 28,
            Padding         = new Thickness(6, 0, 6, 0),
            Margin          = new Thickness(0, 0, 4, 0),
        };
        ApApplyPrimaryLook(btnYes);
        // result is set before Close, so it is already in place when ShowDialog returns.
        btnYes.Click += (_, _) => { result = true; win.Close(); };

        // No button (IsDefault so Enter selects it).
        var btnNo = new Button
        {
            Content         = "✕ No",
            Style           = secondaryStyle,
            FontSize        = 11,
            FontWeight      = FontWeights.SemiBold,
            Height          = 28,
            Padding         = new Thickness(6, 0, 6, 0),
            Margin          = new Thickness(4, 0, 0, 0),
            IsDefault       = true,
        };
        // Sets false explicitly, even though false is already the starting value.
        btnNo.Click  += (_, _) => { result = false; win.Close(); };

        btnGrid.Children.Add(btnYes);
        btnGrid.Children.Add(btnNo);

        // The buttons sit under the message boxes in column 1, while the icon fills the label
        // column of the same row.
        Grid.SetRow(btnGrid, 4);
        Grid.SetColumn(btnGrid, 1);
        grid.Children.Add(btnGrid);

        // Decision icon in the label column
        var decisionIcon = ApDecisionIcon();
        Grid.SetRow(decisionIcon, 4);
        Grid.SetColumn(decisionIcon, 0);
        grid.Children.Add(decisionIcon);

        outerGrid.Children.Add(grid);

        // ShowDialog does not return until the window closes, so result holds the final answer
        // when it is read.
        win.ShowDialog();
        return result;
    }
    /// <summary>
    /// Merges src into dest recursively, creating folders as needed and overwriting files of the
    /// same name. Files that cannot be copied are skipped without being reported.
    /// </summary>
    private static void CopyDirectory(string src, string dest)
    {
        // Creating dest first means that when dest lies inside src, the GetDirectories call below
        // can list dest or its parent, which is what the skip check guards against.
        Directory.CreateDirectory(dest);
        // Full path with trailing separators trimmed, so "C:\Out\" and "C:\Out" compare equal in
        // the loop below.
        string destFull = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Only files directly in src are copied here; deeper levels come from the recursive calls.
        foreach (var file in Directory.GetFiles(src))
        {
            var destFile = Path.Combine(dest, Path.GetFileName(file));
            try
            {
                // Clear read-only attribute before overwriting, otherwise the copy would throw.
                if (File.Exists(destFile))
                {
                    // Only the ReadOnly bit is cleared; every other attribute is kept.
                    var attrs = File.GetAttributes(destFile);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(destFile, attrs & ~FileAttributes.ReadOnly);
                }
                File.Copy(file, destFile, overwrite: true);
            }
            catch (UnauthorizedAccessException) { /* skip locked/system files */ }
            catch (IOException)                { /* skip files in use */ }
        }
        // A subfolder that is dest, or an ancestor of it, is not descended into. With src C:\Pkg
        // and dest C:\Pkg\Out\Copy, the folder C:\Pkg\Out is skipped, so nothing else inside it is
        // copied either. Appending the separator keeps C:\Pkg\Output from matching C:\Pkg\Out, and
        // paths are compared ignoring case.
        foreach (var dir in Directory.GetDirectories(src))
        {
            string dirFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!destFull.StartsWith(dirFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(dirFull, destFull, StringComparison.OrdinalIgnoreCase))
                CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// Writes one PowerShell script and runs it, collecting its output in log. A null properties
    /// list means no Property changes. The .mst records how the edited copy differs from the
    /// original.
    /// </summary>
    private static void CreateMstViaPs(string msiPath, string mstPath,
        List<AutoMstProperty>? properties, bool removeDesktop,
        StringBuilder log)
    {
        // For example, "C:\x\app.msi" becomes "C:\x\app.msi_bak". Any stale backup is replaced
        // with a fresh copy, and any old .mst is deleted so that a run with no difference leaves
        // no earlier transform behind.
        var tempMsi = msiPath + "_bak";
        if (File.Exists(tempMsi)) File.Delete(tempMsi);
        File.Copy(msiPath, tempMsi, overwrite: true);
        if (File.Exists(mstPath)) File.Delete(mstPath);

        var sb = new StringBuilder();
        // Stop turns non-terminating errors into terminating ones, so they reach the script's
        // catch and finally blocks.
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine("$msiOpenDatabaseModeReadOnly = 0");
        sb.AppendLine("$msiOpenDatabaseModeTransact = 1");
        sb.AppendLine("$msiTransformErrorNone = 0");
        sb.AppendLine("$msiTransformValidationNone = 0");
        // Declare outer hooks early so finally{} can always reference them,
        // even if something fails before COM objects are assigned.
        sb.AppendLine("$windowsInstaller = $null; $database1 = $null; $database2 = $null");
        // This outer try has no catch: an error ends the rest of the script, but the finally still
        // releases COM objects and removes the copy.
        sb.AppendLine("try {");
        sb.AppendLine("$windowsInstaller = New-Object -ComObject windowsInstaller.Installer");
        // The original is opened read-only; the copy is opened in transact mode, so edits are held
        // until Commit. Paths go into single-quoted PowerShell literals, where a quote is escaped
        // by doubling it, e.g. a'b becomes a''b.
        sb.AppendLine("$database1 = $windowsInstaller.GetType().InvokeMember('OpenDatabase', 'InvokeMethod', $Null, $windowsInstaller, @('" + msiPath.Replace("'", "''") + "', $msiOpenDatabaseModeReadOnly))");
        sb.AppendLine("$database2 = $windowsInstaller.GetType().InvokeMember('OpenDatabase', 'InvokeMethod', $Null, $windowsInstaller, @('" + tempMsi.Replace("'", "''") + "', $msiOpenDatabaseModeTransact))");

        // Read existing Property names so we can use UPDATE vs INSERT correctly
        sb.AppendLine("# Read existing properties into hashtable");
        sb.AppendLine("$existingProps = @{}");
        // Reads every Property row of the copy into a hashtable used as a set of names (column 1).
        // Lookups in a PowerShell @{} hashtable ignore case.
        sb.AppendLine("$pqv = $database2.GetType().InvokeMember('OpenView', 'InvokeMethod', $Null, $database2, ('SELECT Property,Value FROM Property'))");
        sb.AppendLine("$pqv.GetType().InvokeMember('Execute', 'InvokeMethod', $Null, $pqv, $Null)");
        // Fetch returns null after the last record, which ends the loop.
        sb.AppendLine("while ($true) { $pr = $pqv.GetType().InvokeMember('Fetch', 'InvokeMethod', $Null, $pqv, $Null); if ($pr -eq $null) { break }; $pk = $pr.GetType().InvokeMember('StringData', 'GetProperty', $Null, $pr, 1); $existingProps[$pk] = $true }");
        sb.AppendLine("$pqv.GetType().InvokeMember('Close', 'InvokeMethod', $Null, $pqv, $Null)");
        sb.AppendLine("[System.Runtime.InteropServices.Marshal]::ReleaseComObject($pqv) | Out-Null");

        // A null list counts as empty; null entries and entries with a blank name are skipped
        // without any output.
        foreach (var p in properties ?? new List<AutoMstProperty>())
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Property)) continue;
            // Values are escaped twice: once here for the MSI SQL literal, then again for the
            // PowerShell literal. Traced: a'b becomes a''b in SQL, then a''''b in the script;
            // PowerShell reads that back as a''b, and SQL as a'b.
            var valEsc  = (p.Value ?? "").Replace("'", "''");
            var propEsc = p.Property.Replace("'", "''");
            // For empty string values, only UPDATE existing properties — never INSERT empty rows.
            // For non-empty values, UPDATE if exists, INSERT if new.
            var updateQuery = $"UPDATE `Property` SET `Value`='{valEsc}' WHERE `Property`='{propEsc}'";
            var insertQuery = $"INSERT INTO `Property` (`Property`, `Value`) VALUES ('{propEsc}', '{valEsc}')";
            // Queries go into single-quoted PowerShell strings so values are taken literally.
            var updateLit = updateQuery.Replace("'", "''");
            var insertLit = insertQuery.Replace("'", "''");
            // Each property runs in its own try, so a failure prints an ERR line and the remaining
            // properties are still applied.
            sb.AppendLine($"try {{");
            // Only null or "" take this branch; a whitespace-only value counts as non-empty and
            // can be inserted.
            if (string.IsNullOrEmpty(p.Value))
            {
                // Empty value - only clear if already in MSI, skip if not
                sb.AppendLine($"  if ($existingProps['{propEsc}']) {{");
                sb.AppendLine($"    $query = '{updateLit}'");
                sb.AppendLine($"    $view = $database2.GetType().InvokeMember('OpenView', 'InvokeMethod', $Null, $database2, ($query))");
                sb.AppendLine($"    $view.GetType().InvokeMember('Execute', 'InvokeMethod', $Null, $view, $Null)");
                sb.AppendLine($"    $view.GetType().InvokeMember('Close', 'InvokeMethod', $Null, $view, $Null)");
                sb.AppendLine($"    [System.Runtime.InteropServices.Marshal]::ReleaseComObject($view) | Out-Null");
                sb.AppendLine($"    Write-Output 'SET: {propEsc} (update only)'");
                sb.AppendLine($"  }} else {{ Write-Output 'SKIP: {propEsc} (not in MSI, empty value)' }}");
            }
            else
            {
                // UPDATE or INSERT is chosen when the script runs, from the hashtable filled from
                // the copy.
                sb.AppendLine($"  if ($existingProps['{propEsc}']) {{ $query = '{updateLit}' }} else {{ $query = '{insertLit}' }}");
                sb.AppendLine($"  $view = $database2.GetType().InvokeMember('OpenView', 'InvokeMethod', $Null, $database2, ($query))");
                sb.AppendLine($"  $view.GetType().InvokeMember('Execute', 'InvokeMethod', $Null, $view, $Null)");
                sb.AppendLine($"  $view.GetType().InvokeMember('Close', 'InvokeMethod', $Null, $view, $Null)");
                sb.AppendLine($"  [System.Runtime.InteropServices.Marshal]::ReleaseComObject($view) | Out-Null");
                // These Write-Output lines are the per-property results that end up in the
                // collected output.
                sb.AppendLine($"  Write-Output 'SET: {propEsc} = {valEsc}'");
            }
            sb.AppendLine($"}} catch {{ Write-Output ('ERR: {propEsc} - ' + $_.Exception.Message) }}");
        }

        // Remove desktop shortcuts: Shortcut rows whose Directory_ is DesktopFolder
        // are collected and then DELETEd by primary key (Shortcut column).
        if (removeDesktop)
        {
            // The removal has its own try, so if the Shortcut view cannot be opened or executed,
            // the failure is only reported and the transform is still generated.
            sb.AppendLine("# Remove desktop shortcuts");
            sb.AppendLine("try {");
            // Read all shortcuts to find desktop-based ones
            sb.AppendLine("  $dsQuery = 'SELECT Shortcut, Name, Directory_ FROM Shortcut'");
            sb.AppendLine("  $dsView = $database2.GetType().InvokeMember('OpenView', 'InvokeMethod', $Null, $database2, ($dsQuery))");
            sb.AppendLine("  $dsView.GetType().InvokeMember('Execute', 'InvokeMethod', $Null, $dsView, $Null)");
            sb.AppendLine("  $dsToDelete = @{}");
            sb.AppendLine("  while ($true) {");
            sb.AppendLine("    $dsRec = $dsView.GetType().InvokeMember('Fetch', 'InvokeMethod', $Null, $dsView, $Null)");
            sb.AppendLine("    if ($dsRec -eq $null) { break }");
            sb.AppendLine("    $dsKey  = $dsRec.GetType().InvokeMember('StringData', 'GetProperty', $Null, $dsRec, 1)");
            sb.AppendLine("    $dsDir  = $dsRec.GetType().InvokeMember('StringData', 'GetProperty', $Null, $dsRec, 3)");
            // Column 3 is Directory_, matched exactly, so shortcuts in folders below DesktopFolder
            // are kept. Keying the hashtable by the primary key removes duplicates.
            sb.AppendLine("    if ($dsDir -eq 'DesktopFolder') { $dsToDelete[$dsKey] = $dsKey }");
            sb.AppendLine("  }");
            sb.AppendLine("  $dsView.GetType().InvokeMember('Close', 'InvokeMethod', $Null, $dsView, $Null)");
            sb.AppendLine("  [System.Runtime.InteropServices.Marshal]::ReleaseComObject($dsView) | Out-Null");
            // DELETE each found shortcut by its primary key value
            sb.AppendLine("  foreach ($dsKey in $dsToDelete.Keys) {");
            // PowerShell receives this inside double quotes: each doubled backtick yields one
            // backtick around the identifiers, and $dsKey is expanded into the query.
            sb.AppendLine("    $delQuery = \"DELETE FROM ``Shortcut`` WHERE ``Shortcut``='$dsKey'\"");
            sb.AppendLine("    $delView = $database2.GetType().InvokeMember('OpenView', 'InvokeMethod', $Null, $database2, ($delQuery))");
            sb.AppendLine("    $delView.GetType().InvokeMember('Execute', 'InvokeMethod', $Null, $delView, $Null)");
            sb.AppendLine("    $delView.GetType().InvokeMember('Close', 'InvokeMethod', $Null, $delView, $Null)");
            sb.AppendLine("    [System.Runtime.InteropServices.Marshal]::ReleaseComObject($delView) | Out-Null");
            sb.AppendLine("    Write-Output ('Removed desktop shortcut: ' + $dsKey)");
            sb.AppendLine("  }");
            sb.AppendLine("} catch { Write-Output ('Desktop shortcut removal skipped: ' + $_.Exception.Message) }");
        }

        // Commit writes the held edits to the copy and must come before GenerateTransform, which
        // compares the two databases.
        sb.AppendLine("$database2.GetType().InvokeMember('Commit', 'InvokeMethod', $Null, $database2, $Null)");

        // The edited copy is diffed against the original, and the differences are written to
        // mstPath. A false result means nothing differed, so no summary info is added.
        sb.AppendLine("$gt = $database2.GetType().InvokeMember('GenerateTransform', 'InvokeMethod', $Null, $database2, @($database1, '" + mstPath.Replace("'", "''") + "'))");
        sb.AppendLine("if ($gt) {");
        // The transform's summary info is created against the original, with error and validation
        // conditions both set to zero.
        sb.AppendLine("  $database2.GetType().InvokeMember('CreateTransformSummaryInfo', 'InvokeMethod', $Null, $database2, @($database1, '" + mstPath.Replace("'", "''") + "', $msiTransformErrorNone, $msiTransformValidationNone))");
        sb.AppendLine("  Write-Output 'MST_OK'");
        sb.AppendLine("} else {");
        sb.AppendLine("  Write-Output 'MST_NODIFF: the configured changes made no difference to this MSI (values already identical) - no transform written'");
        sb.AppendLine("}");
        // The finally runs whether or not the script failed. The variables were set to $null
        // earlier, so these checks hold even when the COM objects were never created.
        sb.AppendLine("} finally {");
        // Release COM objects before deleting backup so the file handle is freed
        sb.AppendLine("if ($database1 -ne $null) { [System.Runtime.InteropServices.Marshal]::ReleaseComObject($database1) | Out-Null }");
        sb.AppendLine("if ($database2 -ne $null) { [System.Runtime.InteropServices.Marshal]::ReleaseComObject($database2) | Out-Null }");
        sb.AppendLine("if ($windowsInstaller -ne $null) { [System.Runtime.InteropServices.Marshal]::ReleaseComObject($windowsInstaller) | Out-Null }");
        // Force GC so .NET finalizers release any remaining COM references
        // before we try to delete the temp MSI file
        sb.AppendLine("[System.GC]::Collect(); [System.GC]::WaitForPendingFinalizers()");
        // SilentlyContinue keeps a still-locked file from raising an error inside finally; the C#
        // loop below retries the deletion.
        sb.AppendLine("Remove-Item -LiteralPath '" + tempMsi.Replace("'", "''") + "' -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("}");

        RunPsScript(sb.ToString(), log, true);

        // Retry cleanup in case GC hadn't released the file handle yet
        for (int i = 0; i < 3 && File.Exists(tempMsi); i++)
        {
            try { File.Delete(tempMsi); } catch { System.Threading.Thread.Sleep(300); }
        }
        // The copy sits next to the MSI, so a leftover file is reported in the log.
        if (File.Exists(tempMsi))
            log.AppendLine($"  ⚠ Could not delete {Path.GetFileName(tempMsi)} - remove it manually or it will be packaged.");
    }
}
