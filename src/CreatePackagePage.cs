/*
 * Builds the Create Package confirmation dialogs for dropped paths and turns a dropped file into
 * install, patch, import or run lines for the package script. ShowFileActionDialog asks whether to
 * remove or execute a file. On Yes it passes the file and the drop line to InsertGenericRemoveLine
 * or InsertInstallLines and returns the updated drop line. InsertInstallLines maps the file's
 * location to a $envUserProfile or $envSystemDrive path, picks a command by extension, and hands
 * the comment and command to InsertShortcutLines. ApplyFilesExeSnippet edits the saved script text
 * instead: it adds the install line, optional NoModify/NoRepair/NoRemove registry lines and an
 * uninstall line under their section markers, skipping any whose key text is already present. It
 * then refreshes the editor and may add processes to close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace SwiftPack.Views
{
    public partial class CreatePackagePage : Page
    {
        /// <summary>
        /// Returns (add, cancelAll). A multi-item drop gets Yes, No and Cancel. A single drop gets
        /// only Yes and Cancel, and there Cancel just means no, so cancelAll is never true for a
        /// single item. The body fills rows in order: Path, spacer, Action, spacer, Note, spacer.
        /// The decision icon and the buttons then share one last auto row, in columns 0 and 1.
        /// </summary>
        private (bool add, bool cancelAll) ConfirmAddRemoveCommand(string path, bool multiple)
        {
            // The item is called a folder only when the path exists as a directory and not as a
            // file. A path that exists as neither is called a file.
            string itemType = Directory.Exists(path) && !File.Exists(path) ? "folder" : "file";
            bool add = false; bool stop = false;
            var win = BuildNewDialog("Create Package - Add Command");
            var (_, body, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, "Create Package - Add Command");
            int row = 0;
            NdAddRow(body, row++, "Path", path, lblFg, boxBg, boxBdr, valFg, isMono: true);
            NdAddSpacer(body, row++, 8);
            NdAddRow(body, row++, "Action", "Add a command to remove this " + itemType + "?", lblFg, boxBg, boxBdr, valFg, isMono: false);
            NdAddSpacer(body, row++, 8);
            NdAddRow(body, row++, "Note", "A command will be added automatically. Please review it and make any necessary changes before deploying the application.", lblFg, boxBg, boxBdr, valFg, isMono: false);
            NdAddSpacer(body, row++, 8);
            // This last row is filled by hand rather than through NdAddRow, so its RowDefinition
            // is added here. The icon and buttons below both use the current value of row, which
            // is not advanced.
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = NdDecisionIcon();
            Grid.SetRow(decIcon, row); Grid.SetColumn(decIcon, 0); body.Children.Add(decIcon);
            // Each button sets both flags and closes the window, so only one choice decides the
            // returned pair.
            var btnPanel = multiple
                ? NdMakeButtons(btnStyle,
                    ("✔ Yes", () => { add = true; stop = false; win.Close(); }),
                    ("✕ No", () => { add = false; stop = false; win.Close(); }),
                    ("✕ Cancel", () => { add = false; stop = true; win.Close(); }))
                : NdMakeButtons(btnStyle,
                    ("✔ Yes", () => { add = true; stop = false; win.Close(); }),
                    ("✕ Cancel", () => { add = false; stop = false; win.Close(); }));
            Grid.SetRow(btnPanel, row); Grid.SetColumn(btnPanel, 1); body.Children.Add(btnPanel);
            // Closing the window by its frame leaves add and stop at false, which is the same as
            // No. Cancel in a multi-item drop sets stop, so the caller ends the drop.
            win.ShowDialog(); return (add, stop);
        }
        /// <summary>
        /// Same layout and return pair as ConfirmAddRemoveCommand, but with fixed wording for
        /// executing a file. As there, Cancel ends the drop only when several items were dropped.
        /// </summary>
        private (bool add, bool cancelAll) ConfirmAddInstallCommand(string path, bool multiple)
        {
            bool add = false; bool stop = false;
            var win = BuildNewDialog("Create Package - Add Command");
            var (_, body, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, "Create Package - Add Command");
            int row = 0;
            NdAddRow(body, row++, "Path", path, lblFg, boxBg, boxBdr, valFg, isMono: true);
            NdAddSpacer(body, row++, 8);
            NdAddRow(body, row++, "Action", "Add a command to execute this file?", lblFg, boxBg, boxBdr, valFg, isMono: false);
            NdAddSpacer(body, row++, 8);
            NdAddRow(body, row++, "Note", "A command will be added automatically. Please review it and make any necessary changes before deploying the application.", lblFg, boxBg, boxBdr, valFg, isMono: false);
            NdAddSpacer(body, row++, 8);
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = NdDecisionIcon();
            Grid.SetRow(decIcon, row); Grid.SetColumn(decIcon, 0); body.Children.Add(decIcon);
            // Yes and No do not touch stop. It starts false and every button closes the window, so
            // stop is true only after Cancel in the three-button form.
            var btnPanel = multiple
                ? NdMakeButtons(btnStyle,
                    ("✔ Yes", () => { add = true; win.Close(); }),
                    ("✕ No", () => { add = false; win.Close(); }),
                    ("✕ Cancel", () => { add = false; stop = true; win.Close(); }))
                : NdMakeButtons(btnStyle,
                    ("✔ Yes", () => { add = true; win.Close(); }),
                    ("✕ Cancel", () => { add = false; win.Close(); }));
            Grid.SetRow(btnPanel, row); Grid.SetColumn(btnPanel, 1); body.Children.Add(btnPanel);
            // Closing by the window frame returns false, as No does. Cancel in a multi-item drop
            // sets stop, so the caller ends the drop.
            win.ShowDialog(); return (add, stop);
        }
        /// <summary>
        /// Returns the possibly advanced drop line together with the button choice. The radio
        /// choice only matters when the result is Yes.
        /// </summary>
        private (int, FileActionResult) ShowFileActionDialog(string filePath, int dropLine, bool multiple)
        {
            // The result starts as Cancel, so closing the window by its frame counts as Cancel,
            // not No.
            var result = FileActionResult.Cancel;
            // This starts true to match rbRemove's IsChecked = true. The Checked handlers are
            // attached after that initial value is set, so they do not fire for it and only track
            // later clicks.
            bool rbRemoveChecked = true;
            var win = BuildNewDialog("Create Package - Add Command");
            var (_, body, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, "Create Package - Add Command");
            int row = 0;
            NdAddRow(body, row++, "Path", filePath, lblFg, boxBg, boxBdr, valFg, isMono: true);
            NdAddSpacer(body, row++, 8);
            NdAddRow(body, row++, "Action", "Add a command to remove or execute this file?", lblFg, boxBg, boxBdr, valFg, isMono: false);
            NdAddSpacer(body, row++, 8);
            // This row holds the file icon and the bordered radio choice. It does not go through
            // NdAddRow, so its RowDefinition is added here and row is advanced by hand below.
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var fileIcon = new TextBlock { Text = "📄", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(fileIcon, row); Grid.SetColumn(fileIcon, 0); body.Children.Add(fileIcon);
            var choicePanel = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
            var rbRemove = new RadioButton { Content = "Remove file", IsChecked = true, Foreground = valFg, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) };
            var rbExecute = new RadioButton { Content = "Execute file", IsChecked = false, Foreground = valFg, FontSize = 12 };
            // Both radio buttons sit in the same StackPanel, so WPF groups them and checking one
            // unchecks the other. That is why only Checked events are handled.
            rbRemove.Checked += (_, _) => { rbRemoveChecked = true; };
            rbExecute.Checked += (_, _) => { rbRemoveChecked = false; };
            choicePanel.Children.Add(rbRemove);
            choicePanel.Children.Add(rbExecute);
            var choiceBorder = new Border
            {
                Background = boxBg,
                BorderBrush = boxBdr,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6, 8, 6),
                Child = choicePanel
            };
            Grid.SetRow(choiceBorder, row); Grid.SetColumn(choiceBorder, 1); body.Children.Add(choiceBorder);
            row++;
            NdAddRow(body, row++, "Note", "A command will be added automatically. Please review it and make any necessary changes before deploying the application.", lblFg, boxBg, boxBdr, valFg, isMono: false);
            NdAddSpacer(body, row++, 8);
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decIcon = NdDecisionIcon();
            Grid.SetRow(decIcon, row); Grid.SetColumn(decIcon, 0); body.Children.Add(decIcon);
            var btnPanel = multiple
                ? NdMakeButtons(btnStyle,
                    ("✔ Yes", () => { result = FileActionResult.Yes; win.Close(); }),
                    ("✕ No", () => { result = FileActionResult.No; win.Close(); }),
                    ("✕ Cancel", () => { result = FileActionResult.Cancel; win.Close(); }))
                : NdMakeButtons(btnStyle,
                    ("✔ Yes", () => { result = FileActionResult.Yes; win.Close(); }),
                    ("✕ Cancel", () => { result = FileActionResult.Cancel; win.Close(); }));
            Grid.SetRow(btnPanel, row); Grid.SetColumn(btnPanel, 1); body.Children.Add(btnPanel);
            // ShowDialog blocks until a button or the frame closes the window. Only after that are
            // result and rbRemoveChecked final.
            win.ShowDialog();
            // No and Cancel both return the incoming dropLine unchanged. The caller tells them
            // apart by the returned result.
            if (result == FileActionResult.Yes)
            {
                // Whichever helper runs, its returned line number replaces dropLine and is passed
                // back to the caller.
                dropLine = rbRemoveChecked ? InsertGenericRemoveLine(filePath, dropLine) : InsertInstallLines(filePath, dropLine);
            }
            return (dropLine, result);
        }
        /// <summary>
        /// Returns the drop line from InsertShortcutLines. For .mst or .iss without the matching
        /// .msi or .exe beside it, nothing is inserted and dropLine comes back unchanged.
        /// </summary>
        private int InsertInstallLines(string filePath, int dropLine)
        {
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            string fileName = Path.GetFileName(filePath);
            string dirPath = Path.GetDirectoryName(filePath) ?? "";
            string nameNoExt = Path.GetFileNameWithoutExtension(filePath);
            // This is the parent of the current user's profile folder, for example C:\Users\alice
            // gives C:\Users. If that parent cannot be found, C:\Users is used.
            string userProfilePath = Path.GetDirectoryName(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar))
                ?? "C:\\Users";
            string trimmedFilePath = filePath.TrimEnd(Path.DirectorySeparatorChar);
            // Only paths that start with that folder plus a separator count as user context,
            // compared ignoring case. So C:\UsersData\x.exe does not match.
            var isUserCtx = trimmedFilePath.StartsWith(userProfilePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            string adtPath;
            if (isUserCtx)
            {
                // Example: C:\Users\bob\Downloads\app.exe gives uRel bob\Downloads\app.exe. The
                // first segment, the profile folder name, is dropped, leaving
                // $envUserProfile\Downloads\app.exe. If nothing follows that segment, the file
                // name alone is used.
                string uRel = trimmedFilePath.Substring(userProfilePath.Length).TrimStart(Path.DirectorySeparatorChar);
                int uSep = uRel.IndexOf(Path.DirectorySeparatorChar); string uAfterUser = uSep >= 0 ? uRel.Substring(uSep + 1) : "";
                adtPath = string.IsNullOrEmpty(uAfterUser) ? "$envUserProfile\\" + fileName : "$envUserProfile\\" + uAfterUser;
            }
            else
            {
                // The root is replaced but its trailing separator is kept. C:\ has length 3, so
                // Substring(2) keeps \Tools\a.exe, giving $envSystemDrive\Tools\a.exe. A file on
                // D:\ is mapped the same way. With no root, the path stays as given.
                string sysRoot = Path.GetPathRoot(filePath) ?? ""; adtPath = sysRoot.Length > 0 ? "$envSystemDrive" + filePath.Substring(sysRoot.Length - 1) : filePath;
            }
            string powerShellExePath = "$envSystemDrive\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
            // User-context files get the AsUser command variants; all other files get the plain
            // ones.
            string startPx = isUserCtx ? "Start-ADTProcessAsUser" : "Start-ADTProcess";
            string startMsi = isUserCtx ? "Start-ADTMsiProcessAsUser" : "Start-ADTMsiProcess";

            string appCommentBody = "", finalCmd = "";
            switch (ext)
            {
                case ".msi":
                    // If the MSI has a product code and an installed entry is found for it, the
                    // registry's publisher, name and version are used with an empty product code.
                    // Otherwise the MSI's own properties are used, product code included.
                    var (inProdCode, inPublisher, inDisplayName, inDisplayVer) = ReadMsiAllProperties(filePath);
                    CpInstalledInfo? inReg = null;
                    if (!string.IsNullOrWhiteSpace(inProdCode))
                    {
                        inReg = LookupInstalledByProductCode(inProdCode);
                    }
                    if (inReg is not null)
                    {
                        // BuildAppComment output is stripped of leading # and spaces so it can be
                        // re-prefixed as an indented "# Install" line below.
                        appCommentBody = BuildAppComment("", inReg.Publisher, inReg.DisplayName, inReg.DisplayVersion).TrimStart('#', ' ').Trim();
                    }
                    else
                    {
                        appCommentBody = BuildAppComment(inProdCode, inPublisher, inDisplayName, inDisplayVer).TrimStart('#', ' ').Trim();
                    }
                    // If neither source gave anything usable, the comment falls back to the file
                    // name.
                    if (string.IsNullOrWhiteSpace(appCommentBody)) appCommentBody = fileName;
                    appCommentBody = "    # Install " + appCommentBody;
                    finalCmd = $"    {startMsi} -Action 'Install' -FilePath \"{adtPath}\"";
                    break;

                case ".mst":
                    // A transform needs an .msi with the same base name in the same folder. The
                    // comment text comes from that MSI, not from the .mst.
                    string mstMsiPath = Path.Combine(dirPath, nameNoExt + ".msi");
                    if (!File.Exists(mstMsiPath))
                    {
                        return dropLine;
                    }
                    else
                    {
                        var (mstProdCode, mstPublisher, mstDisplayName, mstDisplayVer) = ReadMsiAllProperties(mstMsiPath);
                        CpInstalledInfo? mstReg = null;
                        if (!string.IsNullOrWhiteSpace(mstProdCode))
                        {
                            mstReg = LookupInstalledByProductCode(mstProdCode);
                        }
                        if (mstReg is not null)
                        {
                            appCommentBody = BuildAppComment("", mstReg.Publisher, mstReg.DisplayName, mstReg.DisplayVersion).TrimStart('#', ' ').Trim();
                        }
                        else
                        {
                            appCommentBody = BuildAppComment(mstProdCode, mstPublisher, mstDisplayName, mstDisplayVer).TrimStart('#', ' ').Trim();
                        }
                        if (string.IsNullOrWhiteSpace(appCommentBody))
                        {
                            appCommentBody = nameNoExt + ".msi";
                        }
                        string mstMsiFilePath;
                        if (isUserCtx)
                        {
                            // The MSI path is built from the transform's folder using the same
                            // profile mapping. Example: C:\Users\bob\Pkg\x.mst gives
                            // $envUserProfile\Pkg\x.msi. A transform sitting directly in the
                            // profile folder gives $envUserProfile\x.msi.
                            string uRelMstPath = Path.GetDirectoryName(trimmedFilePath)!.Substring(userProfilePath.Length).TrimStart(Path.DirectorySeparatorChar);
                            int uSepMstPath = uRelMstPath.IndexOf(Path.DirectorySeparatorChar); string uAfterUserMstPath = uSepMstPath >= 0 ? uRelMstPath.Substring(uSepMstPath + 1) : "";
                            mstMsiFilePath = string.IsNullOrEmpty(uAfterUserMstPath) ? "$envUserProfile\\" + nameNoExt + ".msi" : $"$envUserProfile\\{uAfterUserMstPath}\\{nameNoExt}.msi";
                        }
                        else
                        {
                            string mstAfterRoot = Path.GetPathRoot(mstMsiPath) ?? "";
                            mstMsiFilePath = mstAfterRoot.Length > 0 ? "$envSystemDrive" + mstMsiPath.Substring(mstAfterRoot.Length - 1) : mstMsiPath;
                        }
                        string mstFilePath;
                        if (!mstMsiFilePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                        {
                            mstFilePath = mstMsiFilePath + ".mst";
                        }
                        else
                        {
                            // [..^4] drops the four characters of .msi. The transform path is
                            // therefore the MSI path ending in .mst, for example
                            // $envUserProfile\Pkg\x.mst.
                            mstFilePath = mstMsiFilePath[..^4] + ".mst";
                        }
                        appCommentBody = "    # Install " + appCommentBody;
                        // Unlike the .msi case, this command passes no -Action. The MSI and
                        // transform always share one base name.
                        finalCmd = $"    {startMsi} -FilePath \"{mstMsiFilePath}\" -Transforms \"{mstFilePath}\"";
                        break;
                    }
                case ".iss":
                    // A response file needs an .exe with the same base name beside it. Version
                    // data is read from that .exe, not from the .iss.
                    string issExePath = Path.Combine(dirPath, nameNoExt + ".exe");
                    if (!File.Exists(issExePath))
                    {
                        return dropLine;
                    }
                    else
                    {
                        string issPublisher = "", issProdName = "", issProdVer = "";
                        // Any failure reading version info is swallowed and leaves blanks. A blank
                        // product name falls back to the file description, and a blank version
                        // falls back to the file version.
                        try
                        {
                            var issFvi = FileVersionInfo.GetVersionInfo(issExePath);
                            issPublisher = issFvi.CompanyName?.Trim() ?? "";
                            issProdName = issFvi.ProductName?.Trim() ?? "";
                            issProdVer = issFvi.ProductVersion?.Trim() ?? "";
                            if (string.IsNullOrWhiteSpace(issProdName)) issProdName = issFvi.FileDescription?.Trim() ?? "";
                            if (string.IsNullOrWhiteSpace(issProdVer)) issProdVer = issFvi.FileVersion?.Trim() ?? "";
                        }
                        catch { }
                        // The installed-entry lookup uses the product name, or the .iss base name
                        // when the product name is blank.
                        CpInstalledInfo? issReg = LookupInstalledByExe(issExePath,
                            !string.IsNullOrWhiteSpace(issProdName) ? issProdName : nameNoExt);
                        // When a registry entry is found, its version is used unless it is blank,
                        // in which case the .exe's version is used.
                        string issCommentBase = issReg is not null
                                ? BuildAppComment("", issReg.Publisher, issReg.DisplayName, !string.IsNullOrWhiteSpace(issReg.DisplayVersion) ? issReg.DisplayVersion : issProdVer)
                                : BuildAppComment("", issPublisher, issProdName, issProdVer);
                        issCommentBase = issCommentBase.TrimStart('#', ' ').Trim();
                        if (string.IsNullOrWhiteSpace(issCommentBase)) issCommentBase = nameNoExt + ".exe";
                        if (isUserCtx)
                        {
                            string uRelIssExe = Path.GetDirectoryName(trimmedFilePath)!.Substring(userProfilePath.Length).TrimStart(Path.DirectorySeparatorChar);
                            int uSepExe = uRelIssExe.IndexOf(Path.DirectorySeparatorChar); string uAfterUserExe = uSepExe >= 0 ? uRelIssExe.Substring(uSepExe + 1) : "";
                            string uBase = string.IsNullOrEmpty(uAfterUserExe) ? "$envUserProfile" : "$envUserProfile\\" + uAfterUserExe;
                            string issExePx = uBase + "\\" + nameNoExt + ".exe";
                            string issIssPx = uBase + "\\" + fileName;
                            // A backtick before a quote is PowerShell's escape inside a
                            // double-quoted string, so the response-file path reaches the
                            // installer quoted right after -f1. -s runs the setup silently.
                            finalCmd = $"    {startPx} -FilePath \"{issExePx}\" -ArgumentList \"-s -f1`\"{issIssPx}`\"\" -WindowStyle \"Hidden\"";
                        }
                        else
                        {
                            string issExeRoot = Path.GetPathRoot(issExePath) ?? "";
                            // The .exe path and the .iss path each get the same
                            // root-to-$envSystemDrive mapping on their own.
                            string issExePx = issExeRoot.Length > 0 ? "$envSystemDrive" + issExePath.Substring(issExeRoot.Length - 1) : issExePath;
                            string issIssRoot = Path.GetPathRoot(filePath) ?? "";
                            string issIssPx = issIssRoot.Length > 0 ? "$envSystemDrive" + filePath.Substring(issIssRoot.Length - 1) : filePath;
                            finalCmd = $"    {startPx} -FilePath \"{issExePx}\" -ArgumentList \"-s -f1`\"{issIssPx}`\"\" -WindowStyle \"Hidden\"";
                        }
                        appCommentBody = "    # Install " + issCommentBase;
                        break;
                    }
                case ".msp":
                    appCommentBody = "    # Install " + fileName;
                    // In user context the patch runs through the MSP AsUser command with Install.
                    // Otherwise it runs through Start-ADTMsiProcess with the Patch action.
                    finalCmd = isUserCtx ? "    Start-ADTMspProcessAsUser -Action \"Install\" -FilePath \"" + adtPath + "\"" : "    Start-ADTMsiProcess -Action 'Patch' -FilePath \"" + adtPath + "\"";
                    break;
                case ".cer":
                    string cerSubject = "";
                    // The certificate's simple subject name is used for the comment. Any load
                    // failure is swallowed and falls back to the file name.
                    try { var cert = new X509Certificate2(filePath); cerSubject = cert.GetNameInfo(X509NameType.SimpleName, false)?.Trim() ?? ""; } catch { }
                    string cerDisplay = string.IsNullOrWhiteSpace(cerSubject) ? fileName : cerSubject;
                    appCommentBody = "    # Install " + cerDisplay;
                    // certutil adds the certificate to the TrustedPublisher store, with the path
                    // quoted through backtick escapes.
                    finalCmd = $"    {startPx} -FilePath \"certutil.exe\" -ArgumentList \"-addstore TrustedPublisher `\"{adtPath}`\"\" -WindowStyle \"Hidden\"";
                    break;
                case ".inf":
                    appCommentBody = "    # Install " + fileName;
                    // pnputil adds and installs the driver package. Exit code 512 is listed as
                    // ignored, so that result is not treated as a failure.
                    finalCmd = $"    {startPx} -FilePath \"pnputil.exe\" -ArgumentList \"/add-driver `\"{adtPath}`\" /install /force\" -WindowStyle \"Hidden\" -IgnoreExitCodes '512'";
                    break;
                case ".reg":
                    appCommentBody = "    # Run " + fileName;
                    // regedit with /s imports the file without a prompt.
                    finalCmd = $"    {startPx} -FilePath \"regedit.exe\" -ArgumentList \"/s `\"{adtPath}`\"\" -WindowStyle \"Hidden\"";
                    break;
                case ".bat":
                case ".cmd":
                    appCommentBody = "    # Run " + fileName;
                    finalCmd = $"    {startPx} -FilePath \"{adtPath}\" -WindowStyle \"Hidden\"";
                    break;
                case ".ps1":
                    appCommentBody = "    # Run " + fileName;
                    // The script runs in Windows PowerShell with the execution policy bypassed and
                    // no profile loaded.
                    finalCmd = $"    {startPx} -FilePath \"{powerShellExePath}\" -ArgumentList \"-ExecutionPolicy Bypass -NoProfile -File `\"{adtPath}`\"\" -WindowStyle \"Hidden\"";
                    break;

                // This branch covers .exe and every extension not listed above.
                default: // .exe
                    // Read publisher info from exe
                    string exeCompany = "", exeProduct = "", exeVersion = "";
                    // Failures reading version info are swallowed, leaving blanks. Blank product
                    // and version fall back to file description and file version.
                    try
                    {
                        var fvi = FileVersionInfo.GetVersionInfo(filePath);
                        exeCompany = fvi.CompanyName?.Trim() ?? "";
                        exeProduct = fvi.ProductName?.Trim() ?? "";
                        exeVersion = fvi.ProductVersion?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(exeProduct)) exeProduct = fvi.FileDescription?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(exeVersion)) exeVersion = fvi.FileVersion?.Trim() ?? "";
                    }
                    catch { }
                    // Without a product name, the base name is cut at the first setup, installer,
                    // platform or version token. Example: Foo-Setup-1.2.3 matches at -Setup, and
                    // .*$ removes the rest, leaving Foo.
                    string exeName = !string.IsNullOrWhiteSpace(exeProduct) ? exeProduct :
                        System.Text.RegularExpressions.Regex.Replace(
                            nameNoExt, @"[-_\.\s]?(setup|install|installer|win\d+|x64|x86|\d[\d\.\-]*).*$", "",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
                    // Example: in 7zip1900 the digit at position 0 already matches, so the whole
                    // name is removed. The empty result is shorter than 3, so it reverts to
                    // 7zip1900.
                    if (exeName.Length < 3) exeName = nameNoExt;
                    var exeReg = LookupInstalledByExe(filePath, exeName);
                    string exeComment = exeReg is not null
                        ? BuildAppComment("", exeReg.Publisher, exeReg.DisplayName, !string.IsNullOrWhiteSpace(exeReg.DisplayVersion) ? exeReg.DisplayVersion : exeVersion)
                        : BuildAppComment("", exeCompany, exeProduct, exeVersion);
                    // With a blank comment, "# " plus the file name is used, so the trim below
                    // leaves just the file name.
                    if (string.IsNullOrWhiteSpace(exeComment)) exeComment = "# " + fileName;
                    // Switch matching uses the registry publisher and name when an entry exists
                    // and they are not null; otherwise it uses the .exe metadata.
                    string pubForSw = exeReg?.Publisher ?? exeCompany;
                    string nameForSw = exeReg?.DisplayName ?? exeProduct;
                    // Matching runs on one lowercased string of file name, product name and
                    // publisher. If no built-in switch matches, /S is used.
                    var (exeBuiltIn, _) = MatchBuiltInSwitches($"{fileName} {nameForSw} {pubForSw}".ToLowerInvariant());
                    if (string.IsNullOrEmpty(exeBuiltIn)) exeBuiltIn = "/S";
                    appCommentBody = "    # Install " + exeComment.TrimStart('#', ' ').Trim();
                    // The switches go inside single quotes, so PowerShell passes them literally.
                    finalCmd = $"    {startPx} -FilePath \"{adtPath}\" -ArgumentList '{exeBuiltIn}' -WindowStyle \"Hidden\"";
                    break;
            }
            // The indented comment and command are inserted through InsertShortcutLines, and its
            // returned line becomes this method's result.
            return InsertShortcutLines(appCommentBody, finalCmd, dropLine);
        }
        /// <summary>
        /// Works on the saved script file, not on the editor text. Returns false when there is no
        /// script on disk, the unsaved text cannot be written, or any exception occurs. Returns
        /// true otherwise, even when nothing was injected.
        /// </summary>
        private bool ApplyFilesExeSnippet(string appCommentBody, string comment,
                                           string cmd, string adtPath, int dropLine,
                                           string uninstSwitch, CpInstalledInfo? reg)
        {
            if (_createdScriptPath is null || !File.Exists(_createdScriptPath)) return false;
            try
            {
                // Unsaved editor text is written first, so the read below sees the user's edits
                // and they are not overwritten. If it cannot be written, false sends the caller
                // to its plain insert into the editor, which keeps them.
                if (!TryWriteUnsavedScript()) return false;
                var content = File.ReadAllText(_createdScriptPath, new UTF8Encoding(false));
                // CRLF and lone CR both become \n, so the text has a single kind of line break
                // before the inject helpers search it for markers.
                content = content.Replace("\r\n", "\n").Replace("\r", "\n");
                bool changed = false;

                // Inject install command
                if (!content.Contains(adtPath, StringComparison.OrdinalIgnoreCase))
                {
                    // This only runs when adtPath appears nowhere in the script, ignoring case.
                    // Dropping the same file twice therefore adds one install command.
                    content = InjectAtDropLine(content, dropLine,
                        "## <Perform Installation tasks here>", comment, cmd);
                    changed = true;
                }

                // Protect from Removal / Modify / Repair
                var protectCfg = ReadCreatePackageConfigFresh() ?? _cfg!;
                // Settings come from ReadCreatePackageConfigFresh, falling back to the cached _cfg
                // only when that returns null. FlagStrict decides each of the three protection
                // options.
                bool noModify = CreatePackageConfig.FlagStrict(protectCfg.AddNoModify);
                bool noRepair = CreatePackageConfig.FlagStrict(protectCfg.AddNoRepair);
                bool noRemove = CreatePackageConfig.FlagStrict(protectCfg.AddNoRemove);
                // Protection lines need at least one option on, a registry match, and a non-empty
                // key path.
                if ((noModify || noRepair || noRemove) && reg is not null && !string.IsNullOrEmpty(reg.RegKeyPath))
                {
                    // PowerShell-style drive prefixes become full hive names. For example,
                    // HKLM:\SOFTWARE\App becomes HKEY_LOCAL_MACHINE\SOFTWARE\App. That form is
                    // used both to open the key here and inside the script lines.
                    string arpKey = reg.RegKeyPath
                        .Replace(@"HKLM:\", @"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase)
                        .Replace(@"HKCU:\", @"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase)
                        .Replace(@"HKLM\", @"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase)
                        .Replace(@"HKCU\", @"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase);
                    // Check current registry values — only inject lines for properties not yet set
                    Microsoft.Win32.RegistryKey? liveKey = null;
                    try
                    {
                        // The first segment picks the hive, and any value other than
                        // HKEY_LOCAL_MACHINE opens under CurrentUser. If opening fails or the key
                        // is missing, liveKey stays null, every GetValue check below sees null,
                        // and each enabled option gets a line.
                        var parts = arpKey.Split('\\');
                        var hive = parts[0].Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)
                            ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
                        var subPath = string.Join("\\", parts.Skip(1));
                        liveKey = hive.OpenSubKey(subPath);
                    }
                    catch { }
                    var arpLines = new List<string>();
                    var missingArpLines = new List<string>();
                    if (noModify)
                    {
                        // Skip if NoModify is already set
                        if (liveKey?.GetValue("NoModify") is null)
                            missingArpLines.Add($"    Set-ADTRegistryKey -LiteralPath \"{arpKey}\" -Name \"NoModify\" -Value \"1\" -Type \"DWord\"");
                    }
                    if (noRepair)
                    {
                        if (liveKey?.GetValue("NoRepair") is null)
                            missingArpLines.Add($"    Set-ADTRegistryKey -LiteralPath \"{arpKey}\" -Name \"NoRepair\" -Value \"1\" -Type \"DWord\"");
                    }
                    if (noRemove)
                    {
                        if (liveKey?.GetValue("NoRemove") is null)
                            missingArpLines.Add($"    Set-ADTRegistryKey -LiteralPath \"{arpKey}\" -Name \"NoRemove\" -Value \"1\" -Type \"DWord\"");
                    }
                    liveKey?.Dispose();
                    // If every enabled value already exists on this machine, no block is built.
                    // Otherwise the block is a header comment, the Set lines, and a blank line.
                    if (missingArpLines.Count > 0)
                    {
                        arpLines.Add($"    # ARP flags - {appCommentBody}");
                        arpLines.AddRange(missingArpLines);
                        arpLines.Add("");
                        // The block is skipped whenever the script already mentions this key
                        // anywhere, even if some of these values are not in it.
                        if (!content.Contains(arpKey, StringComparison.OrdinalIgnoreCase))
                        {
                            content = InjectLinesAfterMarker(content,
                                "## <Perform Post-Installation tasks here>", arpLines);
                            changed = true;
                        }
                    }
                }

                // Inject uninstall tasks
                if (reg is not null)
                {
                    // QuietUninstallString is preferred, then UninstallString. If both are blank,
                    // no uninstall line is added.
                    string uninstStr = !string.IsNullOrWhiteSpace(reg.QuietUninstallString)
                        ? reg.QuietUninstallString! : reg.UninstallString ?? "";
                    if (!string.IsNullOrWhiteSpace(uninstStr))
                    {
                        // Any uninstall string containing msiexec is skipped here; only non-MSI
                        // uninstallers get a line.
                        bool isMsi = uninstStr.Contains("msiexec", StringComparison.OrdinalIgnoreCase);
                        if (!isMsi)
                        {
                            string unExe = uninstStr; string unArgs = "";
                            if (uninstStr.StartsWith("\""))
                            {
                                int closeQ = uninstStr.IndexOf('"', 1);
                                if (closeQ > 1) { unExe = uninstStr[1..closeQ]; unArgs = uninstStr[(closeQ + 1)..].Trim(); }
                            }
                            else
                            {
                                int exeEnd = uninstStr.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                                if (exeEnd >= 0) { unExe = uninstStr[..(exeEnd + 4)]; unArgs = uninstStr[(exeEnd + 4)..].Trim(); }
                            }
                            // Priority is uninstSwitch, then the parsed arguments, then /S. The
                            // result is never blank, so the argument part is always added.
                            string silentUninstArgs = !string.IsNullOrWhiteSpace(uninstSwitch)
                                ? uninstSwitch : !string.IsNullOrWhiteSpace(unArgs) ? unArgs : "/S";
                            string argPart = string.IsNullOrWhiteSpace(silentUninstArgs)
                                ? "" : $" -ArgumentList '{silentUninstArgs.Trim()}'";
                            string unExePx = ConvertToEnvSystemDrivePath(unExe);
                            // The uninstall line always uses Start-ADTProcess, even for files
                            // dropped from a user profile.
                            var uninstLines = new List<string>
                            {
                $"    # Uninstall {appCommentBody}",
                $"    Start-ADTProcess -FilePath \"{unExePx}\"{argPart} -WindowStyle \"Hidden\"",
                ""
                            };
                            // This is skipped when the converted uninstaller path already appears
                            // in the script.
                            if (!content.Contains(unExePx, StringComparison.OrdinalIgnoreCase))
                            {
                                content = InjectLinesAfterMarker(content,
                                    "## <Perform Uninstallation tasks here>", uninstLines);
                                changed = true;
                            }
                        }
                    }
                }

                // The editor is refreshed only when something was injected. The block after it is
                // not part of this if and runs either way.
                if (changed) RefreshEditorFromText(content, comment, dropLine);
                {
                    var closeAppsCfg = ReadCreatePackageConfigFresh() ?? _cfg!;
                    // Settings are reread for this option, which uses Flag rather than FlagStrict.
                    if (CreatePackageConfig.Flag(closeAppsCfg.AddCloseAppsCommandToPs1))
                    {
                        // The process name comes from the registry's main exe when set, otherwise
                        // from adtPath. For example, $envSystemDrive\Tools\app.exe gives app.
                        string fName = !string.IsNullOrWhiteSpace(reg?.MainExePath)
                            ? Path.GetFileNameWithoutExtension(reg.MainExePath!)
                            : Path.GetFileNameWithoutExtension(adtPath);
                        AppendAppProcessesToClose(fName);
                    }
                }
                // Any exception above, including one from the refresh or the close-apps step, ends
                // in the catch and returns false instead.
                return true;
            }
            catch { return false; }
        }
    }
}
