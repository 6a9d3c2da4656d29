/*
 * Builds parts of a Windows Installer database and turns icons from files into single-image .ico
 * files. AuthorMinimalUi writes text styles, four dialogs with their controls and events, action
 * progress text and error messages through small row helpers, and draws its rows from
 * ActionTextRows and ErrorRows. ImportCabStream and InsertIcon store file contents as binary
 * stream columns, and MsiSchemaDdl yields the CREATE TABLE statements for the core tables.
 * ExeHasIcon checks a file for icon resources. ExtractIconIndexToFile and ExtractShellIconToIco
 * get an icon handle through shell32, re-encode it as PNG inside an ICO container, and free the
 * handle in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Microsoft.Win32;

using WixToolset.Dtf.WindowsInstaller;

namespace SwiftPack.Views;

public partial class ValidateSourcePage : System.Windows.Controls.Page
{
    /// <summary>
    /// With a non-negative index and one-slot arrays it writes an icon handle into the array and
    /// returns how many icons it extracted; each returned handle is owned by the caller and must be
    /// passed to DestroyIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern uint ExtractIconEx(string lpszFile, int nIconIndex,
        IntPtr[]? phiconLarge, IntPtr[]? phiconSmall, uint nIcons);

    /// <summary>
    /// Bound to user32 DestroyIcon under a separate managed name through EntryPoint; both
    /// extraction paths free their handle with it, and they ignore its result.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIconVs(IntPtr hIcon);

    /// <summary>
    /// With the icon flag the shell writes a new icon handle into the struct's hIcon, which the
    /// caller then owns; cbSizeFileInfo must be the marshalled size of that struct.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Auto)]
    private static extern IntPtr SHGetFileInfoVs(string pszPath, uint dwFileAttributes,
        ref SHFILEINFO_VS psfi, uint cbSizeFileInfo, uint uFlags);

    // -- Minimal MSI install UI + errors (WiX standard UI strings) -----------

    private static void InsertEventMapping(Database db, string dlg, string ctl, string evt, string attr)
        => DtfInsert(db, "EventMapping", ("Dialog_", dlg), ("Control_", ctl), ("Event", evt), ("Attribute", attr));

    /// <summary>
    /// The description is shown when the action starts; the template is formatted from the fields
    /// of each ActionData message, so a null template leaves the detail line blank for that action.
    /// </summary>
    private static void InsertActionText(Database db, string action, string desc, string template)
        => DtfInsert(db, "ActionText", ("Action", action), ("Description", desc), ("Template", template));

    /// <summary>
    /// Each row pairs an integer message code with a formatted template whose [n] tokens are filled
    /// from the fields of the message record.
    /// </summary>
    private static void InsertError(Database db, int err, string msg)
        => DtfInsert(db, "Error", ("Error", err), ("Message", msg));

    /// <summary>
    /// Writes styles, dialogs, action text, errors and UI sequence rows in that order and reports
    /// success as a bool. The first exception ends all remaining inserts, and rows written before
    /// it stay in the database. The Dialog, Control, event and text tables it fills are not among
    /// the tables MsiSchemaDdl creates, so they must already exist or the first insert fails and
    /// the method returns false.
    /// </summary>
    private static bool AuthorMinimalUi(Database db, Action<string> log)
    {
        try
        {
            // Style names are referenced later: DefaultFont through the DefaultUIFont property,
            // TahomaBold10 through the {\TahomaBold10} prefix in the title texts.
            InsertTextStyle(db, "DefaultFont", "Tahoma", 8, 0);
            InsertTextStyle(db, "TahomaBold10", "Tahoma", 10, 1);
            // Controls whose text has no style prefix of its own are drawn with the style this
            // property names.
            InsertProperty(db, "DefaultUIFont", "DefaultFont");

            // Shown during installation; its Cancel button is both the cancel control and the
            // control that triggers the exit path below.
            InsertDialog(db, "ProgressDlg", 5, "[ProductName] Setup", "Cancel", null, "Cancel");
            // The doubled backslash in C# source yields {\TahomaBold10}, which selects that text
            // style for the rest of the string; [ProductName] is resolved from the property at
            // runtime.
            InsertControl(db, "ProgressDlg", "Title", "Text", 20, 15, 330, 15, 0x10003, "{\\TahomaBold10}[ProductName]");
            InsertControl(db, "ProgressDlg", "Description", "Text", 20, 35, 330, 20, 0x10003, "Please wait while [ProductName] is installed.");
            InsertControl(db, "ProgressDlg", "StatusLabel", "Text", 20, 100, 50, 10, 0x10003, "Status:");
            // The null text leaves the label empty until the first ActionText event reaches it
            // through the mapping at 58.
            InsertControl(db, "ProgressDlg", "ActionText", "Text", 75, 100, 275, 10, 0x10003, null);
            InsertControl(db, "ProgressDlg", "ProgressBar", "ProgressBar", 20, 115, 330, 10, 0x10001, "Progress done");
            // Also starts blank; it receives each formatted ActionText template through the
            // ActionData subscription.
            InsertControl(db, "ProgressDlg", "ActionData", "Text", 20, 130, 330, 10, 0x10003, null);
            InsertControl(db, "ProgressDlg", "BottomLine", "Line", 0, 234, 370, 0, 1, null);
            InsertControl(db, "ProgressDlg", "Cancel", "PushButton", 304, 243, 56, 17, 0x3, "Cancel");
            // EndDialog with Exit ends the installation as a user cancel, so the installer next
            // shows the dialog sequenced for that outcome, UserExit.
            InsertControlEvent(db, "ProgressDlg", "Cancel", "EndDialog", "Exit");
            // Each mapping subscribes a control attribute to an installer event: action
            // descriptions go to ActionText, template output to ActionData, and progress ticks to
            // the bar's Progress value.
            InsertEventMapping(db, "ProgressDlg", "ActionText", "ActionText", "Text");
            InsertEventMapping(db, "ProgressDlg", "ActionData", "ActionData", "Text");
            InsertEventMapping(db, "ProgressDlg", "ProgressBar", "SetProgress", "Progress");

            // Success page, reached through the -1 sequence entry; it has a single Finish button.
            InsertDialog(db, "ExitDialog", 3, "[ProductName] Setup", "Finish", "Finish", "Finish");
            InsertControl(db, "ExitDialog", "Title", "Text", 20, 15, 330, 15, 0x10003, "{\\TahomaBold10}Installation Complete");
            InsertControl(db, "ExitDialog", "Description", "Text", 20, 40, 330, 40, 0x10003,
                "[ProductName] has been installed successfully.\n\nClick Finish to exit.");
            InsertControl(db, "ExitDialog", "BottomLine", "Line", 0, 234, 370, 0, 1, null);
            InsertControl(db, "ExitDialog", "Finish", "PushButton", 236, 243, 56, 17, 0x3, "Finish");
            // Return closes the dialog and lets the installation end normally.
            InsertControlEvent(db, "ExitDialog", "Finish", "EndDialog", "Return");

            // Shown after a fatal error through the -3 entry; Finish ends it with Exit.
            InsertDialog(db, "FatalError", 3, "[ProductName] Setup", "Finish", "Finish", "Finish");
            InsertControl(db, "FatalError", "Title", "Text", 20, 15, 330, 15, 0x10003, "{\\TahomaBold10}Installation Failed");
            InsertControl(db, "FatalError", "Description", "Text", 20, 40, 330, 40, 0x10003,
                "[ProductName] setup ended prematurely. Your system has not been modified.\n\nClick Finish to exit.");
            InsertControl(db, "FatalError", "BottomLine", "Line", 0, 234, 370, 0, 1, null);
            InsertControl(db, "FatalError", "Finish", "PushButton", 236, 243, 56, 17, 0x3, "Finish");
            InsertControlEvent(db, "FatalError", "Finish", "EndDialog", "Exit");

            // Shown after the user cancels, through the -2 entry.
            InsertDialog(db, "UserExit", 3, "[ProductName] Setup", "Finish", "Finish", "Finish");
            InsertControl(db, "UserExit", "Title", "Text", 20, 15, 330, 15, 0x10003, "{\\TahomaBold10}Installation Cancelled");
            InsertControl(db, "UserExit", "Description", "Text", 20, 40, 330, 40, 0x10003,
                "[ProductName] setup was cancelled. Your system has not been modified.\n\nClick Finish to exit.");
            InsertControl(db, "UserExit", "BottomLine", "Line", 0, 234, 370, 0, 1, null);
            InsertControl(db, "UserExit", "Finish", "PushButton", 236, 243, 56, 17, 0x3, "Finish");
            InsertControlEvent(db, "UserExit", "Finish", "EndDialog", "Exit");

            // Rows are inserted one by one, so a failure part way through leaves the rows before
            // it already in the table.
            foreach (var (action, desc, template) in ActionTextRows())
                InsertActionText(db, action, desc, template);
            foreach (var (err, msg) in ErrorRows())
                InsertError(db, err, msg);

            // Negative sequence numbers mark termination dialogs: -1 runs on success, -2 on user
            // exit, -3 on fatal error. A null condition makes each row always eligible.
            InsertSequence(db, "InstallUISequence", "FatalError", null, -3);
            InsertSequence(db, "InstallUISequence", "UserExit", null, -2);
            InsertSequence(db, "InstallUISequence", "ExitDialog", null, -1);
            // A positive number places ProgressDlg among ordinary UI-sequence actions; lower
            // numbers run earlier.
            InsertSequence(db, "InstallUISequence", "ProgressDlg", null, 1299);
            return true;
        }
        catch (Exception ex)
        {
            // The exception text goes only to the caller's log callback and is not rethrown;
            // callers see just the false result.
            log($"minimal UI skipped: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Tuples of action name, description and optional template for the ActionText table.
    /// </summary>
    private static IEnumerable<(string, string, string?)> ActionTextRows()
    {
        yield return ("AllocateRegistrySpace", "Allocating registry space", "Free space: [1]");
        yield return ("CostFinalize", "Computing space requirements", null);
        yield return ("CostInitialize", "Computing space requirements", null);
        yield return ("CreateFolders", "Creating folders", "Folder: [1]");
        yield return ("CreateShortcuts", "Creating shortcuts", "Shortcut: [1]");
        yield return ("DeleteServices", "Deleting services", "Service: [1]");
        yield return ("FileCost", "Computing space requirements", null);
        yield return ("FindRelatedProducts", "Searching for related applications", "Found application: [1]");
        yield return ("GenerateScript", "Generating script operations for action:", "[1]");
        // The template reads fields 1, 9 and 6 of the ActionData record in that order; if field 1
        // is app.exe, field 9 is C:\App\ and field 6 is 1024, the line reads "File: app.exe,
        // Directory: C:\App\,  Size: 1024".
        yield return ("InstallFiles", "Copying new files", "File: [1],  Directory: [9],  Size: [6]");
        yield return ("InstallFinalize", "Committing transaction", null);
        yield return ("InstallInitialize", "Beginning transaction", null);
        yield return ("InstallServices", "Installing new services", "Service: [2]");
        yield return ("InstallValidate", "Validating install", null);
        yield return ("ProcessComponents", "Updating component registration", null);
        yield return ("PublishFeatures", "Publishing product features", "Feature: [1]");
        yield return ("PublishProduct", "Publishing product information", null);
        // A bare [1] template shows only the first ActionData field, with no label.
        yield return ("RegisterProduct", "Registering product", "[1]");
        yield return ("RegisterUser", "Registering user", "[1]");
        yield return ("RemoveExistingProducts", "Removing applications", "Application: [1], Command line: [2]");
        yield return ("RemoveFiles", "Removing files", "File: [1], Directory: [9]");
        yield return ("RemoveFolders", "Removing folders", "Folder: [1]");
        yield return ("RemoveRegistryValues", "Removing system registry values", "Key: [1], Name: [2]");
        yield return ("RemoveShortcuts", "Removing shortcuts", "Shortcut: [1]");
        yield return ("RollbackCleanup", "Removing backup files", "File: [1]");
        yield return ("StartServices", "Starting services", "Service: [1]");
        yield return ("StopServices", "Stopping services", "Service: [1]");
        yield return ("UnpublishFeatures", "Unpublishing product features", "Feature: [1]");
        yield return ("WriteRegistryValues", "Writing system registry values", "Key: [1], Name: [2], Value: [3]");
    }

    /// <summary>
    /// Tuples of message code and template for the Error table; templates use [n] for record fields
    /// and braces for optional segments.
    /// </summary>
    private static IEnumerable<(int, string)> ErrorRows()
    {
        // Text inside double braces is kept for the log and not shown in message boxes.
        yield return (0, "{{Fatal error: }}");
        yield return (1, "{{Error [1]. }}");
        yield return (2, "Warning [1]. ");
        yield return (4, "Info [1]. ");
        yield return (5, "The installer has encountered an unexpected error installing this package. This may indicate a problem with this package. The error code is [1]. {{The arguments are: [2], [3], [4]}}");
        yield return (7, "{{Disk full: }}");
        yield return (8, "Action [Time]: [1]. [2]");
        yield return (9, "[ProductName]");
        // A single-brace segment is dropped when the fields inside it are empty; with field 2 = a,
        // 3 = b and 4 empty, this formats to "a, b".
        yield return (10, "{[2]}{, [3]}{, [4]}");
        yield return (11, "Message type: [1], Argument: [2]");
        yield return (12, "=== Logging started: [Date]  [Time] ===");
        yield return (13, "=== Logging stopped: [Date]  [Time] ===");
        yield return (14, "Action start [Time]: [1].");
        yield return (15, "Action ended [Time]: [1]. Return value [2].");
        // With field 1 empty and field 2 = 30, only "30 seconds" remains after formatting.
        yield return (16, "Time remaining: {[1] minutes }{[2] seconds}");
        yield return (17, "Out of memory. Shut down other applications before retrying.");
        yield return (18, "Installer is no longer responding.");
        yield return (19, "Installer stopped prematurely.");
        yield return (20, "Please wait while Windows configures [ProductName]");
        yield return (21, "Gathering required information...");
        yield return (22, "Removing older versions of this application...");
        yield return (23, "Preparing to remove older versions of this application...");
        // If ProductName is empty, the "{[ProductName] }" segment disappears and the text starts
        // with "Setup".
        yield return (32, "{[ProductName] }Setup completed successfully.");
        yield return (33, "{[ProductName] }Setup failed.");
        // In these file and folder messages, field 2 usually carries the path and field 3 a system
        // error code, although 1310 uses them the other way round.
        yield return (1301, "Cannot create the file '[2]'. A directory with this name already exists. Cancel the installation and try installing to a different location.");
        yield return (1303, "The installer has insufficient privileges to access this directory: [2]. The installation cannot continue. Log on as an administrator or contact your system administrator.");
        yield return (1304, "Error writing to file: [2]. Verify that you have access to that directory.");
        yield return (1305, "Error reading from file [2]. {{ System error [3].}} Verify that the file exists and that you can access it.");
        yield return (1306, "Another application has exclusive access to the file '[2]'. Please shut down all other applications, then click Retry.");
        yield return (1307, "There is not enough disk space to install this file: [2]. Free some disk space and click Retry, or click Cancel to exit.");
        yield return (1308, "Source file not found: [2]. Verify that the file exists and that you can access it.");
        yield return (1310, "Error writing to file: [3]. {{ System error [2].}} Verify that you have access to that directory.");
        yield return (1311, "Source file not found{{(cabinet)}}: [2]. Verify that the file exists and that you can access it.");
        yield return (1312, "Cannot create the directory '[2]'. A file with this name already exists. Please rename or remove the file and click Retry, or click Cancel to exit.");
        yield return (1320, "The specified path is too long: [2]");
        yield return (1321, "The installer has insufficient privileges to modify this file: [2].");
        yield return (1331, "Failed to correctly copy [2] file: CRC error.");
        yield return (1334, "The file '[2]' cannot be installed because the file cannot be found in cabinet file '[3]'. This could indicate a network error, an error reading from the CD-ROM, or a problem with this package.");
        yield return (1335, "The cabinet file '[2]' required for this installation is corrupt and cannot be used. This could indicate a network error, an error reading from the CD-ROM, or a problem with this package.");
        yield return (1336, "There was an error creating a temporary file that is needed to complete this installation.{{ Folder: [3]. System error code: [2]}}");
        yield return (1401, "Could not create key: [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel.");
        yield return (1402, "Could not open key: [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel.");
        yield return (1403, "Could not delete value [2] from key [3]. {{ System error [4].}} Verify that you have sufficient access to that key, or contact your support personnel.");
        yield return (1404, "Could not delete key [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel.");
        yield return (1405, "Could not read value [2] from key [3]. {{ System error [4].}} Verify that you have sufficient access to that key, or contact your support personnel.");
        yield return (1406, "Could not write value [2] to key [3]. {{ System error [4].}} Verify that you have sufficient access to that key, or contact your support personnel.");
        yield return (1601, "Out of disk space -- Volume: '[2]'; required space: [3] KB; available space: [4] KB. Free some disk space and retry.");
        yield return (1602, "Are you sure you want to cancel?");
        // The braced segment names the process holding the file and is dropped when fields 4 to 6
        // are empty.
        yield return (1603, "The file [2][3] is being held in use{ by the following process: Name: [4], Id: [5], Window Title: [6]}. Close that application and retry.");
        yield return (1607, "The following applications should be closed before continuing the install:");
        yield return (1704, "An installation for [2] is currently suspended. You must undo the changes made by that installation to continue. Do you want to undo those changes?");
        yield return (1706, "An installation package for the product [2] cannot be found. Try the installation again using a valid copy of the installation package '[3]'.");
        yield return (1715, "Installed [2]");
        yield return (1716, "Configured [2]");
        yield return (1717, "Removed [2]");
        yield return (1719, "The Windows Installer service could not be accessed. This can occur if the Windows Installer is not correctly installed. Contact your support personnel for assistance.");
        yield return (1728, "Configuration completed successfully.");
        yield return (1729, "Configuration failed.");
        yield return (1730, "You must be an administrator to remove this application. To remove this application, you can log on as an administrator, or contact your technical support group for assistance.");
        yield return (1909, "Could not create shortcut [2]. Verify that the destination folder exists and that you can access it.");
        yield return (1910, "Could not remove shortcut [2]. Verify that the shortcut file exists and that you can access it.");
        yield return (1920, "Service '[2]' ([3]) failed to start. Verify that you have sufficient privileges to start system services.");
        yield return (1921, "Service '[2]' ([3]) could not be stopped. Verify that you have sufficient privileges to stop system services.");
        yield return (1922, "Service '[2]' ([3]) could not be deleted. Verify that you have sufficient privileges to remove system services.");
        yield return (1923, "Service '[2]' ([3]) could not be installed. Verify that you have sufficient privileges to install system services.");
        yield return (1924, "Could not update environment variable '[2]'. Verify that you have sufficient privileges to modify environment variables.");
        yield return (1925, "You do not have sufficient privileges to complete this installation for all users of the machine. Log on as administrator and then retry this installation.");
        yield return (1930, "The description for service '[2]' ([3]) could not be changed.");
    }

    /// <summary>
    /// Stores a cabinet file under a stream name in the database's built-in stream table; the name
    /// is the row key.
    /// </summary>
    private static void ImportCabStream(Database db, string cabPath, string streamName)
    {
        // The ? markers are bound in order from fields 1 and 2 of the record passed to Execute.
        using var view = db.OpenView("INSERT INTO `_Streams` (`Name`, `Data`) VALUES (?, ?)");
        using var rec = new Record(2);
        rec.SetString(1, streamName);
        // Given a file path, this record field takes the file's contents, which become the Data
        // column when the row is executed.
        rec.SetStream(2, cabPath);
        // Execute must run while both the view and the record are alive; the using declarations
        // dispose them in reverse order at the end of the method.
        view.Execute(rec);
    }

    /// <summary>
    /// Adds a row to the Icon table created by MsiSchemaDdl; the name is its primary key, and the
    /// Shortcut table refers to it through Icon_.
    /// </summary>
    private static void InsertIcon(Database db, string iconName, string sourcePath)
    {
        using var view = db.OpenView("INSERT INTO `Icon` (`Name`, `Data`) VALUES (?, ?)");
        using var rec = new Record(2);
        rec.SetString(1, iconName);
        rec.SetStream(2, sourcePath);
        // A repeated name breaks the key and throws, and nothing in this method catches it, so the
        // exception goes to the caller.
        view.Execute(rec);
    }

    /// <summary>
    /// Reports whether the file holds at least one icon resource; any exception from the native
    /// call counts as no icon.
    /// </summary>
    private static bool ExeHasIcon(string path)
    {
        try
        {
            // The guard returns early for empty paths and missing files, so the native call is
            // reached only for existing files.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                return false;

            // nIconIndex=-1 returns the number of icon groups in the file (0 if none).
            var n = ExtractIconEx(path, -1, null, null, 0);
            return n > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the icon at the given index to icoPath and returns true if a non-empty file was
    /// written; if that index yields nothing, the first icon is tried.
    /// </summary>
    private static bool ExtractIconIndexToFile(string pePath, int index, string icoPath)
    {
        // One slot is enough, because each call asks for at most one large icon and no small ones.
        var large = new IntPtr[1];
        try
        {
            // A zero count or an empty handle both mean failure, so the fallback to index 0 runs
            // on either.
            if (ExtractIconEx(pePath, index, large, null, 1) == 0 || large[0] == IntPtr.Zero)
            {
                if (ExtractIconEx(pePath, 0, large, null, 1) == 0 || large[0] == IntPtr.Zero)
                    return false;
            }

            // Int32Rect.Empty converts the whole icon, so the bitmap's pixel size is the icon's
            // own size.
            var bmp = Imaging.CreateBitmapSourceFromHIcon(
                large[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

            // The bitmap is encoded as PNG in memory first, because the ICO entry written below
            // needs its byte length before the data.
            using var pngMs = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(pngMs);
            var pngBytes = pngMs.ToArray();

            // An ICO directory stores each dimension in one byte, with 0 standing for 256; a
            // 32-pixel icon stores 32, and anything 256 or wider stores 0.
            var w = bmp.PixelWidth >= 256 ? 0 : bmp.PixelWidth;
            var h = bmp.PixelHeight >= 256 ? 0 : bmp.PixelHeight;

            // FileMode.Create truncates any existing file at icoPath.
            using var fs = new FileStream(icoPath, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);
            // ICONDIR header: reserved 0, resource type 1 for an icon, then an image count of 1.
            bw.Write((ushort)0);
            bw.Write((ushort)1);
            bw.Write((ushort)1);
            // ICONDIRENTRY: width, height, palette count 0 and a reserved byte.
            bw.Write((byte)w);
            bw.Write((byte)h);
            bw.Write((byte)0);
            bw.Write((byte)0);
            // One colour plane and 32 bits per pixel.
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            // Size of the PNG payload in bytes, so readers know where the image ends.
            bw.Write((uint)pngBytes.Length);
            // The image starts right after the headers: 3 ushorts make 6 bytes, and the entry
            // makes 4 bytes plus 2 ushorts plus 2 uints, or 16 bytes, so 6 + 16 = 22.
            bw.Write((uint)22);
            bw.Write(pngBytes);
            bw.Flush();

            // Success means only that the written file has a non-zero length.
            return new FileInfo(icoPath).Length > 0;
        }
        catch
        {
            // Any failure, from conversion to file writing, turns into false; a partly written
            // file may remain at icoPath.
            return false;
        }
        finally
        {
            // The handle is freed on every path, success or failure; exceptions from the free are
            // swallowed so they cannot replace the return value.
            try { if (large[0] != IntPtr.Zero) DestroyIconVs(large[0]); } catch { }
        }
    }

    /// <summary>
    /// Gets the icon the shell shows for the file rather than an embedded resource by index, so it
    /// also works for files without icon resources; output follows the same ICO layout as
    /// ExtractIconIndexToFile.
    /// </summary>
    private static bool ExtractShellIconToIco(string filePath, string icoPath)
    {
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            return false;

        var shfi = new SHFILEINFO_VS();
        try
        {
            // Ask shell for the file's icon handle directly (SHGFI_ICON).
            var res = SHGetFileInfoVs(filePath, 0, ref shfi,
                (uint)Marshal.SizeOf(shfi),
                0x000000100  /* SHGFI_ICON */);

            // The call's return value is not checked; an empty handle alone decides failure here.
            if (shfi.hIcon == IntPtr.Zero)
                return false;

            var bmp = Imaging.CreateBitmapSourceFromHIcon(
                shfi.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

            using var pngMs = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(pngMs);
            var pngBytes = pngMs.ToArray();

            // Same one-byte size rule as above, where 0 stands for 256.
            var w = bmp.PixelWidth >= 256 ? 0 : bmp.PixelWidth;
            var h = bmp.PixelHeight >= 256 ? 0 : bmp.PixelHeight;

            using var fs = new FileStream(icoPath, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);
            bw.Write((ushort)0);
            bw.Write((ushort)1);
            bw.Write((ushort)1);
            bw.Write((byte)w);
            bw.Write((byte)h);
            bw.Write((byte)0);
            bw.Write((byte)0);
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            bw.Write((uint)pngBytes.Length);
            bw.Write((uint)22);
            bw.Write(pngBytes);
            bw.Flush();

            // As above, a non-empty file counts as success.
            return new FileInfo(icoPath).Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The shell handed over ownership of this handle, so it is destroyed here whether
            // conversion succeeded or not.
            try { if (shfi.hIcon != IntPtr.Zero) DestroyIconVs(shfi.hIcon); } catch { }
        }
    }

    /// <summary>
    /// Yields one CREATE TABLE statement in MSI SQL for each of fifteen core tables; the caller
    /// runs them in turn to lay out an empty schema.
    /// </summary>
    private static IEnumerable<string> MsiSchemaDdl()
    {
        // CHAR(0) declares a string column with no length limit, used here for property values
        // and, further on, registry values.
        yield return "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` CHAR(0) NOT NULL PRIMARY KEY `Property`)";
        yield return "CREATE TABLE `Directory` (`Directory` CHAR(72) NOT NULL, `Directory_Parent` CHAR(72), `DefaultDir` CHAR(255) NOT NULL LOCALIZABLE PRIMARY KEY `Directory`)";
        yield return "CREATE TABLE `Feature` (`Feature` CHAR(38) NOT NULL, `Feature_Parent` CHAR(38), `Title` CHAR(64) LOCALIZABLE, `Description` CHAR(255) LOCALIZABLE, `Display` INT, `Level` INT NOT NULL, `Directory_` CHAR(72), `Attributes` INT NOT NULL PRIMARY KEY `Feature`)";
        yield return "CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `ComponentId` CHAR(38), `Directory_` CHAR(72) NOT NULL, `Attributes` INT NOT NULL, `Condition` CHAR(255), `KeyPath` CHAR(72) PRIMARY KEY `Component`)";
        // Primary keys can span several columns; this table is keyed by the feature and component
        // pair, so each link appears once.
        yield return "CREATE TABLE `FeatureComponents` (`Feature_` CHAR(38) NOT NULL, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Feature_`, `Component_`)";
        yield return "CREATE TABLE `File` (`File` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL LOCALIZABLE, `FileSize` LONG NOT NULL, `Version` CHAR(72), `Language` CHAR(20), `Attributes` INT, `Sequence` LONG NOT NULL PRIMARY KEY `File`)";
        yield return "CREATE TABLE `Media` (`DiskId` INT NOT NULL, `LastSequence` LONG NOT NULL, `DiskPrompt` CHAR(64) LOCALIZABLE, `Cabinet` CHAR(255), `VolumeLabel` CHAR(32), `Source` CHAR(72) PRIMARY KEY `DiskId`)";
        yield return "CREATE TABLE `Registry` (`Registry` CHAR(72) NOT NULL, `Root` INT NOT NULL, `Key` CHAR(255) NOT NULL LOCALIZABLE, `Name` CHAR(255) LOCALIZABLE, `Value` CHAR(0) LOCALIZABLE, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Registry`)";
        yield return "CREATE TABLE `Shortcut` (`Shortcut` CHAR(72) NOT NULL, `Directory_` CHAR(72) NOT NULL, `Name` CHAR(128) NOT NULL LOCALIZABLE, `Component_` CHAR(72) NOT NULL, `Target` CHAR(72) NOT NULL, `Arguments` CHAR(255), `Description` CHAR(255) LOCALIZABLE, `Hotkey` INT, `Icon_` CHAR(72), `IconIndex` INT, `ShowCmd` INT, `WkDir` CHAR(72) PRIMARY KEY `Shortcut`)";
        yield return "CREATE TABLE `ServiceInstall` (`ServiceInstall` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL, `DisplayName` CHAR(255) LOCALIZABLE, `ServiceType` LONG NOT NULL, `StartType` LONG NOT NULL, `ErrorControl` LONG NOT NULL, `LoadOrderGroup` CHAR(255), `Dependencies` CHAR(255), `StartName` CHAR(255), `Password` CHAR(255), `Arguments` CHAR(255), `Component_` CHAR(72) NOT NULL, `Description` CHAR(255) LOCALIZABLE PRIMARY KEY `ServiceInstall`)";
        yield return "CREATE TABLE `ServiceControl` (`ServiceControl` CHAR(72) NOT NULL, `Name` CHAR(255) NOT NULL LOCALIZABLE, `Event` LONG NOT NULL, `Arguments` CHAR(255) LOCALIZABLE, `Wait` INT, `Component_` CHAR(72) NOT NULL PRIMARY KEY `ServiceControl`)";
        // The execute and UI sequence tables share one layout keyed by action name, so an action
        // appears at most once in each.
        yield return "CREATE TABLE `InstallExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` INT PRIMARY KEY `Action`)";
        yield return "CREATE TABLE `InstallUISequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` INT PRIMARY KEY `Action`)";
        // The OBJECT column holds binary stream data, which InsertIcon fills from a file path.
        yield return "CREATE TABLE `Icon` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)";
        // Upgrade rows are keyed by five columns together, so one upgrade code may appear in
        // several rows with different version or language ranges.
        yield return "CREATE TABLE `Upgrade` (`UpgradeCode` CHAR(38) NOT NULL, `VersionMin` CHAR(20), `VersionMax` CHAR(20), `Language` CHAR(255), `Attributes` LONG NOT NULL, `Remove` CHAR(255), `ActionProperty` CHAR(72) NOT NULL PRIMARY KEY `UpgradeCode`, `VersionMin`, `VersionMax`, `Language`, `Attributes`)";
    }
}
