/*
 * Scans a package's Files folder for installers and support files and turns each one into
 * PowerShell ADT command lines, which it writes into a deploy script after its install, uninstall
 * and post-installation markers. PatchInstallCommands fills separate install and uninstall lists
 * in a fixed file-type order, and collects ARP uninstall registry keys from installed-app lookups
 * and from the script text. It then uses SectionContains to skip sections that already hold
 * commands, and InjectLinesAfterMarker to insert each block. All steps read and replace one
 * in-memory copy of the script, which is written back only if something changed, and a list of log
 * messages is returned. The remaining helpers work out relative paths, place single commands at a
 * marker or drop position, and read an MSI ProductCode through COM on an STA thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;

namespace SwiftPack.Views;

public partial class CreatePackagePage
{
    // ── PATCH INSTALL SCRIPT (Files-directory injection) ──

    private static List<string> PatchInstallCommands(string scriptPath,
        string filesDir, string manualInstallArgs = "",
        string manualUninstallSource = "", string manualUninstallArgs = "",
        bool addMsi = true, bool addMst = true, bool addMsp = true,
        bool addExe = true, bool addBat = true, bool addIss = true,
        bool addReg = true, bool addCer = true, bool addInf = true, bool addPs1 = true,
        CreatePackageConfig? cfg = null)
    {
        // Convert absolute Files\ path to $adtSession-relative path for Deploy scripts
        string DirFilesPath(string rel) => @"$($adtSession.DirFiles)\" + rel;

        // Called on both command lists just before injection, because InjectLinesAfterMarker adds
        // only the leading blank and relies on the list to end with one; e.g. ["cmd", "", ""]
        // becomes ["cmd", ""], and an empty list ends up holding a single blank.
        static void NormaliseTrailingBlank(List<string> lst)
        {
            while (lst.Count > 0 && lst[lst.Count - 1] == "") lst.RemoveAt(lst.Count - 1);
            lst.Add(""); // always exactly one trailing blank
        }

        // Collects human-readable progress messages for the caller; the two early returns below
        // give back a one-message log and leave the script untouched.
        var log         = new List<string>();
        if (!File.Exists(scriptPath))
        {
            log.Add("Script not found");
            return log;
        }
        if (!Directory.Exists(filesDir))
        {
            log.Add(@"Files\ folder not found - no commands injected");
            return log;
        }

        // The whole script is held in txt; every injection below replaces txt with a new string,
        // and the file is rewritten only at the end when contentChanged is set.
        var txt = File.ReadAllText(scriptPath, Encoding.UTF8);
        // The install and uninstall lists fill in file-type order (msi, msp, exe, iss, bat/cmd,
        // ps1, reg, cer, inf), and each item adds a comment line, its command and a blank line;
        // close collects process names for AppProcessesToClose.
        var installCmds = new List<string>();
        var uninstCmds  = new List<string>();
        var close = new List<string>();

        bool addCloseAppsCommandToPs1 = CreatePackageConfig.Flag(cfg?.AddCloseAppsCommandToPs1);

        /* Collect processes-to-close values from exe/msi files only when the option is enabled.
           If disabled, skip all such logic. ps1/bat/cmd/reg are never added. */
        if (addCloseAppsCommandToPs1)
        {
            // Exe: ProductName lookup then registry lookup
            foreach (var exeFile in Directory.GetFiles(filesDir, "*.exe",
                SearchOption.AllDirectories))
            {
                // Version info that cannot be read, or an empty ProductName, falls back to the
                // file name without extension for the lookup.
                string wsDescription = "";
                try { wsDescription = FileVersionInfo.GetVersionInfo(exeFile).ProductName?.Trim() ?? ""; }
                catch { }
                if (string.IsNullOrWhiteSpace(wsDescription))
                    wsDescription = Path.GetFileNameWithoutExtension(exeFile);

                // This overload takes a path and a description and returns the installed-app
                // record; DeriveCloseApps turns that record into a close value, and a blank result
                // falls back to the exe's base name, e.g. "setup.exe" gives "setup".
                var installed = LookupInstalledByExe(exeFile, wsDescription);
                var closeVal = DeriveCloseApps(installed);

                if (string.IsNullOrWhiteSpace(closeVal))
                    closeVal = Path.GetFileNameWithoutExtension(exeFile);
                // Duplicates are dropped case-insensitively, so "Setup" and "setup" are kept once
                // with the first casing seen; the order follows what Directory.GetFiles returns.
                if (!string.IsNullOrWhiteSpace(closeVal) && !close.Contains(closeVal, StringComparer.OrdinalIgnoreCase))
                    close.Add(closeVal);
            }
            // Msi: look up by display name first, then registry by ProductCode
            foreach (var msiFile in Directory.GetFiles(filesDir, "*.msi", SearchOption.AllDirectories))
            {
                // Only the ProductCode and display name are needed for the process lookup.
                var (msiProdCode, _, msiDisplayName, _) = ReadMsiAllProperties(msiFile);

                CpInstalledInfo? installed = null;
                if (!string.IsNullOrWhiteSpace(msiDisplayName))
                    installed = LookupInstalledByExe("", msiDisplayName);

                // The ProductCode lookup runs only when the display-name lookup found nothing;
                // unlike exe files, an msi that matches neither gets no file-name fallback.
                if (installed == null && !string.IsNullOrWhiteSpace(msiProdCode))
                    installed = LookupInstalledByProductCode(msiProdCode);

                var closeVal = DeriveCloseApps(installed);
                if (!string.IsNullOrWhiteSpace(closeVal) && !close.Contains(closeVal, StringComparer.OrdinalIgnoreCase))
                    close.Add(closeVal);
            }
        }

        /* Msi installs: Start-ADTMsiProcess -Action 'Install'
           Mst (optional): same line with -Transforms when addMst=true */
        if (addMsi)
        foreach (var msiFile in EnumerateFilesRelative(filesDir, "*.msi"))
        {
            // Paths are made relative to filesDir so DirFilesPath can root them at the session's
            // files folder, e.g. Files\x64\app.msi becomes "$($adtSession.DirFiles)\x64\app.msi".
            var rel       = GetRelativePath(filesDir, msiFile);
            var dir       = Path.GetDirectoryName(msiFile)!;
            var nameNoExt = Path.GetFileNameWithoutExtension(msiFile);
            var fileName  = Path.GetFileName(msiFile);
            var (prodCode, mfr, dispName, version) = ReadMsiAllProperties(msiFile);
            // The label prefers the "# ..." comment built from the MSI properties, with its
            // leading hashes and spaces stripped; a blank comment leaves the plain file name.
            var comment   = BuildAppComment(prodCode, mfr, dispName, version);
            var msiName   = string.IsNullOrWhiteSpace(comment) ? fileName
                            : comment.TrimStart('#', ' ').Trim();

            // Transform: addMst=true and .mst exists — same line with -Transforms
            string? mstRel = null;
            // A transform pairs with an MSI only by the same base name in the same folder (app.msi
            // with app.mst); an .mst under any other name is ignored.
            if (addMst)
            {
                var mstFile = Path.Combine(dir, nameNoExt + ".mst");
                if (File.Exists(mstFile))
                    mstRel = GetRelativePath(filesDir, mstFile);
            }

            installCmds.Add($"    # Install {msiName}");
            if (string.IsNullOrEmpty(mstRel))
                installCmds.Add($"    Start-ADTMsiProcess -Action 'Install' -FilePath \"{DirFilesPath(rel)}\"");
            else
                installCmds.Add($"    Start-ADTMsiProcess -Action 'Install' -FilePath \"{DirFilesPath(rel)}\" -Transforms \"{DirFilesPath(mstRel)}\"");
            installCmds.Add("");

            uninstCmds.Add($"    # Uninstall {msiName}");
            // Use ProductCode when available — guarantees exact match, no ambiguity
            var uninstCmd = string.IsNullOrEmpty(prodCode)
                ? $"    Start-ADTMsiProcess -Action 'Uninstall' -FilePath \"{DirFilesPath(rel)}\""
                : $"    Start-ADTMsiProcess -Action 'Uninstall' -ProductCode \"{prodCode}\"";
            uninstCmds.Add(uninstCmd);
            uninstCmds.Add("");
            log.Add($"MSI: {rel}" + (string.IsNullOrEmpty(mstRel) ? "" : $" +MST:{mstRel}"));
        }

        /* Msp install: Start-ADTMsiProcess -Action 'Patch' */
        if (addMsp)
        foreach (var mspFile in EnumerateFilesRelative(filesDir, "*.msp"))
        {
            // Patches get an install line only; no uninstall line is produced for them.
            var rel      = GetRelativePath(filesDir, mspFile);
            var fileName = Path.GetFileName(mspFile);
            installCmds.Add($"    # Install {fileName}");
            installCmds.Add($"    Start-ADTMsiProcess -Action 'Patch' -FilePath \"{DirFilesPath(rel)}\"");
            installCmds.Add("");
            log.Add($"MSP: {rel}");
        }

        /* Exe installs: Start-ADTProcess with -ArgumentList (skipping exe that has a .iss pair). */
        if (addExe)
        {
        // Base names of every .iss in the tree, compared case-insensitively and regardless of
        // folder; an exe whose base name is in this set is left to the ISS block when addIss is
        // on.
        var issBaseNames = new HashSet<string>(
            EnumerateFilesRelative(filesDir, "*.iss")
                .Select(f => Path.GetFileNameWithoutExtension(f)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var exeFile in EnumerateFilesRelative(filesDir, "*.exe"))
        {
            var exeBaseName = Path.GetFileNameWithoutExtension(exeFile);
            // With addIss off, paired exe files are treated like any other exe here.
            if (addIss && issBaseNames.Contains(exeBaseName)) continue;

            var rel      = GetRelativePath(filesDir, exeFile);
            var fileName = Path.GetFileName(exeFile);
            // The lower-cased file name is the key passed to MatchBuiltInSwitches for known silent
            // switches.
            var lower    = fileName.ToLowerInvariant();

            // The one-argument overload returns a tuple: the display comment, the uninstall
            // executable and arguments captured for the installed app, and the installed record.
            var (guiComment, detectedUninstallExe, detectedUninstallArgs, exeInstalled) = LookupInstalledByExe(exeFile);

            var (defaultInstallArgs, defaultUninstallArgs) = MatchBuiltInSwitches(lower);
            // Argument precedence is the manual arguments, then the built-in install switch, then
            // "/S"; e.g. with no manual text and no built-in match the line ends in -ArgumentList
            // '/S'. The manual arguments apply to every exe in the folder.
            var effectiveInstallArgs = !string.IsNullOrWhiteSpace(manualInstallArgs) ? manualInstallArgs
                                        : (!string.IsNullOrEmpty(defaultInstallArgs) ? defaultInstallArgs : "/S");

            var installSuffix = $" -ArgumentList '{effectiveInstallArgs}'";

            if (!string.IsNullOrEmpty(guiComment))
                installCmds.Add($"    # Install {guiComment.TrimStart('#', ' ').Trim()}");
            else
                installCmds.Add($"    # Install {fileName}");
            installCmds.Add($"    Start-ADTProcess -FilePath \"{DirFilesPath(rel)}\"{installSuffix} -WindowStyle \"Hidden\"");
            installCmds.Add("");

            // Determine uninstall command: manual source first, then detected ARP uninstall path
            string uninstLine;
            // Stays empty when the uninstall runs from the files folder; it is set only for
            // uninstallers addressed by a path on the target machine.
            string effectiveUninstallPath = "";

            // A manually chosen uninstall source takes precedence over anything detected from the
            // installed app.
            if (!string.IsNullOrWhiteSpace(manualUninstallSource))
            {
                var uninstFile = Path.GetFileName(manualUninstallSource);
                // A source counts as part of the package when its path starts with filesDir, or
                // when a file of the same name sits at the top level of the folder.
                bool inFilesDir = manualUninstallSource.StartsWith(filesDir, StringComparison.OrdinalIgnoreCase);
                bool isFile    = inFilesDir
                                 || Directory.GetFiles(filesDir, uninstFile,
                                        SearchOption.TopDirectoryOnly).Any();
                // Manual uninstall arguments win over the built-in uninstall switch; when both are
                // empty the line carries no -ArgumentList.
                var effectiveUninstallArgs = !string.IsNullOrWhiteSpace(manualUninstallArgs) ? manualUninstallArgs : defaultUninstallArgs;
                var uninstallSuffix        = string.IsNullOrEmpty(effectiveUninstallArgs) ? ""
                                             : $" -ArgumentList '{effectiveUninstallArgs}'";
                // A source inside the files folder keeps its subfolder; one found by name alone
                // sits at the top.
                var uninstRel = inFilesDir ? GetRelativePath(filesDir, manualUninstallSource) : uninstFile;
                if (isFile)
                    uninstLine = $"    Start-ADTProcess -FilePath \"{DirFilesPath(uninstRel)}\"{uninstallSuffix} -WindowStyle \"Hidden\"";
                else
                {
                    // A source outside the package is taken as a path on the target machine and
                    // rewritten by ConvertToEnvSystemDrivePath before use.
                    effectiveUninstallPath = ConvertToEnvSystemDrivePath(manualUninstallSource);
                    uninstLine = $"    Start-ADTProcess -FilePath \"{effectiveUninstallPath}\"{uninstallSuffix} -WindowStyle \"Hidden\"";
                }
            }
            else if (!string.IsNullOrWhiteSpace(detectedUninstallExe))
            {
                // Here the precedence is the built-in uninstall switch, then the arguments
                // captured from the installed app, then "/S".
                var detectedExePath = ConvertToEnvSystemDrivePath(detectedUninstallExe);
                var effectiveUninstallArgs = !string.IsNullOrWhiteSpace(defaultUninstallArgs) ? defaultUninstallArgs
                                             : !string.IsNullOrWhiteSpace(detectedUninstallArgs) ? detectedUninstallArgs
                                             : "/S";  // safe EXE default
                var argSuffix = string.IsNullOrEmpty(effectiveUninstallArgs) ? "" : $" -ArgumentList '{effectiveUninstallArgs.Trim()}'";
                effectiveUninstallPath = detectedExePath;
                uninstLine = $"    Start-ADTProcess -FilePath \"{detectedExePath}\"{argSuffix} -WindowStyle \"Hidden\"";
            }
            else
                uninstLine = "";

            // When neither a manual source nor a detected uninstaller exists, the exe gets no
            // uninstall comment or command at all.
            if (!string.IsNullOrEmpty(uninstLine))
            {
                var uninstGuiComment = !string.IsNullOrEmpty(guiComment)
                    ? $"    # Uninstall {guiComment.TrimStart('#', ' ').Trim()}" : $"    # Uninstall {fileName}";
                uninstCmds.Add(uninstGuiComment);
                // AddGuardedUninstall receives the target-machine path, which is empty for
                // files-folder sources, together with the finished command line.
                AddGuardedUninstall(uninstCmds, effectiveUninstallPath, uninstLine);
                uninstCmds.Add("");
            }
            log.Add($"EXE: {rel}");
        }
        } // end if addExe

        /* Iss-compiled exe: Start-ADTProcess with -s -f1 then uninstall via ARP capture */
        if (addIss)
        foreach (var issFile in EnumerateFilesRelative(filesDir, "*.iss"))
        {
            // An .iss file is used only when an exe of the same base name sits in the same folder;
            // otherwise it is skipped without a log entry.
            var issDir    = Path.GetDirectoryName(issFile)!;
            var issBase   = Path.GetFileNameWithoutExtension(issFile);
            var compiledExeFull = Path.Combine(issDir, issBase + ".exe");
            if (!File.Exists(compiledExeFull)) continue;

            var issRel        = GetRelativePath(filesDir, issFile);
            var compiledRel   = GetRelativePath(filesDir, compiledExeFull);
            var compiledName  = Path.GetFileName(compiledExeFull);

            // The installed-app lookup is made against the compiled exe, not against the response
            // file.
            var (issComment, issUninstallExe, issUninstallArgs, _) = LookupInstalledByExe(compiledExeFull);

            var issGuiRaw = !string.IsNullOrEmpty(issComment) ? issComment.TrimStart('#', ' ').Trim() : compiledName;

            installCmds.Add($"    # Install {issGuiRaw}");
            // The backticks escape the inner double quotes for PowerShell, so the argument passed
            // is -s -f1"<DirFiles>\setup.iss" with the response-file path quoted.
            installCmds.Add($"    Start-ADTProcess -FilePath \"{DirFilesPath(compiledRel)}\" -ArgumentList \"-s -f1`\"{DirFilesPath(issRel)}`\"\" -WindowStyle \"Hidden\"");
            installCmds.Add("");

            /* Determine uninstall using the captured ARP uninstall path (issUninstallExe).
               Declared uninstall args take priority; the built-in switch is the fallback.
               If no uninstall path was captured, no uninstall line is added. */
            if (!string.IsNullOrWhiteSpace(issUninstallExe))
            {
                // Only the uninstall half of the built-in switches is used, and for this block the
                // arguments captured from the installed app take precedence over it, the reverse
                // of the exe block.
                var (_, dArgs) = MatchBuiltInSwitches(compiledName.ToLowerInvariant());
                var effectiveUninstallArgs = !string.IsNullOrWhiteSpace(issUninstallArgs) ? issUninstallArgs
                                             : dArgs;
                var issArgSuffix = string.IsNullOrEmpty(effectiveUninstallArgs) ? ""
                                   : $" -ArgumentList '{effectiveUninstallArgs.Trim()}'";
                // The captured uninstaller is a path on the target machine, so it goes through
                // ConvertToEnvSystemDrivePath rather than DirFilesPath.
                var issExeRel   = ConvertToEnvSystemDrivePath(issUninstallExe);

                uninstCmds.Add($"    # Uninstall {issGuiRaw}");
                AddGuardedUninstall(uninstCmds, issExeRel,
                    $"    Start-ADTProcess -FilePath \"{issExeRel}\"{issArgSuffix} -WindowStyle \"Hidden\"");
                uninstCmds.Add("");
            }

            log.Add($"ISS: {compiledRel} + {issRel}");
        }

        /* Bat/Cmd: Start-ADTProcess only, no uninstall possible */
        if (addBat)
        foreach (var batFile in EnumerateFilesRelative(filesDir, "*.bat")
                                   .Concat(EnumerateFilesRelative(filesDir, "*.cmd")))
        {
            // The .bat list and the .cmd list are each sorted on their own and then joined, so
            // every .bat runs before any .cmd.
            var rel      = GetRelativePath(filesDir, batFile);
            var fileName = Path.GetFileName(batFile);
            installCmds.Add($"    # Run {fileName}");
            installCmds.Add($"    Start-ADTProcess -FilePath \"{DirFilesPath(rel)}\" -WindowStyle \"Hidden\"");
            installCmds.Add("");
            log.Add($"BAT: {rel}");
        }

        /* PS1: Start-ADTProcess running powershell.exe with -File argument, no uninstall possible */
        if (addPs1)
        foreach (var ps1File in EnumerateFilesRelative(filesDir, "*.ps1"))
        {
            var rel      = GetRelativePath(filesDir, ps1File);
            var fileName = Path.GetFileName(ps1File);
            installCmds.Add($"    # Run {fileName}");
            // The script runs through Windows PowerShell found under $envSystemDrive, with
            // -ExecutionPolicy Bypass and -NoProfile, and its path is escaped with backticks as in
            // the ISS line.
            installCmds.Add($"    Start-ADTProcess -FilePath \"$envSystemDrive\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\" -ArgumentList \"-ExecutionPolicy Bypass -NoProfile -File `\"{DirFilesPath(rel)}`\"\" -WindowStyle \"Hidden\"");
            installCmds.Add("");
            log.Add($"PS1: {rel}");
        }

        /* Reg: Start-ADTProcess regedit.exe /s, no uninstall possible */
        if (addReg)
        foreach (var regFile in EnumerateFilesRelative(filesDir, "*.reg"))
        {
            var rel      = GetRelativePath(filesDir, regFile);
            var fileName = Path.GetFileName(regFile);
            installCmds.Add($"    # Run {fileName}");
            // regedit /s imports the file silently; the path is built inline and matches what
            // DirFilesPath would produce.
            installCmds.Add($"    Start-ADTProcess -FilePath \"regedit.exe\" -ArgumentList \"/s `\"$($adtSession.DirFiles)\\{rel}`\"\" -WindowStyle \"Hidden\"");
            installCmds.Add("");
            log.Add($"REG: {rel}");
        }

        /* Cer: Start-ADTProcess certutil.exe -addstore TrustedPublisher.
           Installed → add uninstall line. Not Installed → install line only. */
        if (addCer)
        foreach (var cerFile in EnumerateFilesRelative(filesDir, "*.cer"))
        {
            // The display name defaults to the file name and is replaced below by the
            // certificate's subject when one can be read.
            var rel      = GetRelativePath(filesDir, cerFile);
            var fileName = Path.GetFileName(cerFile);

            // Resolve subject, serial number and installed status
            string serialNumber = "";
            bool isInstalled    = false;
            // Any failure, such as an unreadable certificate or store, leaves the file name, an
            // empty serial and isInstalled false, so no uninstall line is added.
            try
            {
                using var fileCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cerFile);
                string subject     = fileCert.GetNameInfo(
                    System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) ?? "";
                serialNumber = fileCert.SerialNumber ?? "";

                // Presence is checked by thumbprint in the local machine TrustedPublisher store,
                // opened read-only, on the machine building the package.
                using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                    "TrustedPublisher",
                    System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                isInstalled = store.Certificates.Find(
                    System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint,
                    fileCert.Thumbprint, false).Count > 0;

                // Whenever the subject's simple name is not blank it becomes the label, whatever
                // the installed status.
                if (isInstalled && !string.IsNullOrWhiteSpace(subject))
                    fileName = subject;
                else if (!string.IsNullOrWhiteSpace(subject))
                    fileName = subject;
            }
            catch { }

            installCmds.Add($"    # Install {fileName}");
            installCmds.Add($"    Start-ADTProcess -FilePath \"certutil.exe\" -ArgumentList \"-addstore TrustedPublisher `\"$($adtSession.DirFiles)\\{rel}`\"\" -WindowStyle \"Hidden\"");
            installCmds.Add("");

            // Uninstall line only when cert is already trusted in this environment
            if (isInstalled && !string.IsNullOrWhiteSpace(serialNumber))
            {
                uninstCmds.Add($"    # Uninstall {fileName}");
                uninstCmds.Add($"    Start-ADTProcess -FilePath \"certutil.exe\" -ArgumentList \"-delstore TrustedPublisher {serialNumber}\" -WindowStyle \"Hidden\"");
                uninstCmds.Add("");
            }
            log.Add($"CER: {rel}" + (isInstalled ? " (installed - uninstall added)" : " (not installed - uninstall skipped)"));
        }

        /* Driver inf: pnputil /add-driver install line, always paired with an uninstall line. */
        if (addInf)
        foreach (var infFile in EnumerateFilesRelative(filesDir, "*.inf"))
        {
            // Drivers are staged and installed with pnputil; exit code 512 is passed to
            // -IgnoreExitCodes.
            var rel      = GetRelativePath(filesDir, infFile);
            var fileName = Path.GetFileName(infFile);

            installCmds.Add($"    # Install {fileName}");
            installCmds.Add($"    Start-ADTProcess -FilePath \"pnputil.exe\" -ArgumentList \"/add-driver `\"{DirFilesPath(rel)}`\" /install /force\" -WindowStyle \"Hidden\" -IgnoreExitCodes '512'");
            installCmds.Add("");

            // Always add uninstall line
            uninstCmds.Add($"    # Uninstall {fileName}");
            // The uninstall line takes only the .inf file name, so a driver found in a subfolder
            // is matched by name alone on the target machine.
            uninstCmds.Add(DriverUninstallLine(fileName));
            uninstCmds.Add("");
            log.Add($"INF: {rel}");
        }

        /* ---- ARP uninstall keys ----
           Collect the uninstall registry keys of installed apps matching the exe files
           (labelled with publisher, name and version), plus the uninstall key paths
           already present in the script (unlabelled). */
        var regKeyMap = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Scans every exe in the tree, including those skipped above by an .iss pair or by addExe
        // being off; the description tries ProductName, then FileDescription, then the base name.
        foreach (var exeFile in Directory.GetFiles(filesDir, "*.exe", SearchOption.AllDirectories))
        {
            try
            {
                string wsDescription = "";
                try { var fvi = FileVersionInfo.GetVersionInfo(exeFile);
                      wsDescription = fvi.ProductName?.Trim() ?? "";
                      if (string.IsNullOrWhiteSpace(wsDescription))
                          wsDescription = fvi.FileDescription?.Trim() ?? ""; }
                catch { }
                if (string.IsNullOrWhiteSpace(wsDescription))
                    wsDescription = Path.GetFileNameWithoutExtension(exeFile);
                var installed = LookupInstalledByExe(exeFile, wsDescription);
                // The first exe mapped to a key keeps its label; later exe files resolving to the
                // same key are ignored.
                if (installed != null && !string.IsNullOrEmpty(installed.RegKeyPath)
                    && !regKeyMap.ContainsKey(installed.RegKeyPath))
                {
                    // The label joins the non-blank publisher, name and version with spaces, e.g.
                    // "Contoso Tool 2.1".
                    var metaParts = new[] { installed.Publisher, installed.DisplayName, installed.DisplayVersion }
                        .Where(s => !string.IsNullOrWhiteSpace(s));
                    regKeyMap[installed.RegKeyPath] = string.Join(" ", metaParts);
                }
            }
            catch { }
        }
        // Picks up uninstall key paths already written in the script in full-hive form, under HKLM
        // SOFTWARE (optionally WOW6432Node) or HKCU Software, each match ending at a double quote
        // or line break.
        foreach (Match m in Regex.Matches(txt,
            @"(?:HKEY_LOCAL_MACHINE\\SOFTWARE(?:\\WOW6432Node)?|HKEY_CURRENT_USER\\Software)\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\[^\x22\r\n]+",
            RegexOptions.IgnoreCase))
        {
            var existingKey = m.Value.Trim();
            // Keys found only in the script get an empty label, which is replaced by the config's
            // app tag when the ARP comment is written.
            if (!regKeyMap.ContainsKey(existingKey)) regKeyMap[existingKey] = "";
        }

        // A snapshot of the key list, used only to check that at least one key exists.
        var existingKeyPaths = regKeyMap.Keys.ToList();

        bool contentChanged = false;

        NormaliseTrailingBlank(installCmds);
        NormaliseTrailingBlank(uninstCmds);

        // Inject install commands — skip if any operation already present under install marker
        const string installMarker   = "## <Perform Installation tasks here>";
        const string uninstallMarker = "## <Perform Uninstallation tasks here>";
        // Both checks look only at the 500 characters from the marker onward, so any existing MSI
        // install or Start-ADTProcess line there stops the whole install block from being
        // injected.
        var hasInstall = SectionContains(txt, installMarker,
                             @"Start-ADTMsiProcess -Action 'Install'")
                         || SectionContains(txt, installMarker,
                             @"Start-ADTProcess -FilePath");
        if (!hasInstall && installCmds.Count > 0)
        {
            txt = InjectLinesAfterMarker(txt, installMarker, installCmds);
            contentChanged = true;
            log.Add($"Injected {installCmds.Count} Install line(s)");
        }
        else log.Add("Install commands already present - skipped");

        // The uninstall check runs on the text after the install injection, but its window starts
        // at the uninstall marker, so the lines just injected are not seen.
        var hasUninstall = SectionContains(txt, uninstallMarker,
                               @"Start-ADTMsiProcess -Action 'Uninstall'")
                           || SectionContains(txt, uninstallMarker,
                               @"Start-ADTProcess -FilePath");
        if (!hasUninstall && uninstCmds.Count > 0)
        {
            txt = InjectLinesAfterMarker(txt, uninstallMarker, uninstCmds);
            contentChanged = true;
            log.Add($"Injected {uninstCmds.Count} Uninstall line(s)");
        }
        else log.Add("Uninstall commands already present - skipped");

        /* ARP flags: inject NoModify=1, NoRepair=1, NoRemove=1 when any checkbox is checked.
           Commands are grouped per package after the Post-Installation marker.
           One group per key in regKeyMap; values already set in the registry are skipped. */
        var noModifyFlag = CreatePackageConfig.FlagStrict(cfg?.AddNoModify);
        var noRepairFlag = CreatePackageConfig.FlagStrict(cfg?.AddNoRepair);
        var noRemoveFlag = CreatePackageConfig.FlagStrict(cfg?.AddNoRemove);

        if ((noModifyFlag || noRepairFlag || noRemoveFlag) && existingKeyPaths.Count > 0)
        {
            // The fallback label comes from the configured vendor, name and version, with blanks
            // dropped.
            var appTag = string.Join(" ", new[] { cfg?.AppVendor, cfg?.AppName, cfg?.AppVersion }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            var allArpLines = new List<string>();
            foreach (var kvp in regKeyMap)
            {
                // Abbreviated hive prefixes are expanded so that hive detection and the written
                // -LiteralPath use one form, e.g. "HKLM:\SOFTWARE\..." becomes
                // "HKEY_LOCAL_MACHINE\SOFTWARE\...".
                var key = kvp.Key
                    .Replace(@"HKLM:\", @"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase)
                    .Replace(@"HKCU:\", @"HKEY_CURRENT_USER\",  StringComparison.OrdinalIgnoreCase)
                    .Replace(@"HKLM\",  @"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase)
                    .Replace(@"HKCU\",  @"HKEY_CURRENT_USER\",  StringComparison.OrdinalIgnoreCase);

                // Check if registry key exists and which values are already set
                RegistryKey? existingKeyDef = null;
                try
                {
                    // Any first segment other than HKEY_LOCAL_MACHINE is opened under CurrentUser;
                    // a missing key or a failure leaves existingKeyDef null, so every flag counts
                    // as unset.
                    var keyParts  = key.Split('\\');
                    var hive      = keyParts[0].Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)
                                    ? Registry.LocalMachine : Registry.CurrentUser;
                    var subKey    = string.Join("\\", keyParts.Skip(1));
                    existingKeyDef = hive.OpenSubKey(subKey);
                }
                catch { }

                var pkgCmds = new List<string>();
                if (noModifyFlag)
                {
                    // GetValue returns null both for a missing value and, through the null key,
                    // for a missing key, so either case emits the command.
                    if (existingKeyDef?.GetValue("NoModify") == null)
                        pkgCmds.Add($"    Set-ADTRegistryKey -LiteralPath \"{key}\" -Name \"NoModify\" -Value \"1\" -Type \"DWord\"");
                    else
                        log.Add($"NoModify already set in registry for {key} - skipped");
                }
                if (noRepairFlag)
                {
                    if (existingKeyDef?.GetValue("NoRepair") == null)
                        pkgCmds.Add($"    Set-ADTRegistryKey -LiteralPath \"{key}\" -Name \"NoRepair\" -Value \"1\" -Type \"DWord\"");
                    else
                        log.Add($"NoRepair already set in registry for {key} - skipped");
                }
                if (noRemoveFlag)
                {
                    if (existingKeyDef?.GetValue("NoRemove") == null)
                        pkgCmds.Add($"    Set-ADTRegistryKey -LiteralPath \"{key}\" -Name \"NoRemove\" -Value \"1\" -Type \"DWord\"");
                    else
                        log.Add($"NoRemove already set in registry for {key} - skipped");
                }
                // The key was opened only to read values and is disposed before the next entry.
                existingKeyDef?.Dispose();

                if (pkgCmds.Count > 0)
                {
                    // Keys found in the script carry no label and fall back to the app tag, and
                    // then to a generic comment.
                    var pkgLabel = kvp.Value;
                    if (string.IsNullOrWhiteSpace(pkgLabel)) pkgLabel = appTag;
                    var comment = string.IsNullOrWhiteSpace(pkgLabel)
                        ? "# ARP flags - prevent Modify/Repair/Remove from Add/Remove Programs"
                        : $"# ARP flags - {pkgLabel}";
                    allArpLines.Add($"    {comment}");
                    allArpLines.AddRange(pkgCmds);
                    allArpLines.Add("");
                }
            }

            while (allArpLines.Count > 0 && allArpLines[allArpLines.Count - 1] == "") allArpLines.RemoveAt(allArpLines.Count - 1);
            allArpLines.Add("");

            // More than one entry means at least one package block exists beyond the single
            // trailing blank.
            if (allArpLines.Count > 1)
            {
                // Keep only the ARP blocks whose commands are not yet in the script
                var filteredArpLines = new List<string>();
                var blockComment     = new List<string>();
                var blockSetLines    = new List<string>();

                // Keeps from the current block only the Set-ADTRegistryKey lines whose trimmed
                // text is not already in the script, ignoring case, and writes the block's comment
                // first; a block with no new lines is dropped along with its comment.
                void FlushArpBlock()
                {
                    var newSetLines = blockSetLines
                        .Where(l => !txt.Contains(l.Trim(), StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (newSetLines.Count > 0)
                    {
                        filteredArpLines.AddRange(blockComment);
                        filteredArpLines.AddRange(newSetLines);
                        filteredArpLines.Add("");
                    }
                    blockComment.Clear();
                    blockSetLines.Clear();
                }

                // Blank lines are ignored here, because FlushArpBlock adds its own separator; each
                // "# ARP flags" comment closes the previous block.
                foreach (var arpLine in allArpLines)
                {
                    if (arpLine.TrimStart().StartsWith("# ARP flags", StringComparison.OrdinalIgnoreCase))
                    {
                        FlushArpBlock();
                        blockComment.Add(arpLine);
                    }
                    else if (arpLine.TrimStart().StartsWith("Set-ADTRegistryKey", StringComparison.OrdinalIgnoreCase))
                        blockSetLines.Add(arpLine);
                }
                // The final block has no following comment to close it, so it is flushed here.
                FlushArpBlock();

                while (filteredArpLines.Count > 0 && filteredArpLines[filteredArpLines.Count - 1] == "")
                    filteredArpLines.RemoveAt(filteredArpLines.Count - 1);

                // Inject after Post-Installation marker
                const string postInstallMarker = "## <Perform Post-Installation tasks here>";
                if (filteredArpLines.Count > 0)
                {
                    // The trailing blank is added here because InjectLinesAfterMarker supplies
                    // only the leading one.
                    filteredArpLines.Add("");
                    txt = InjectLinesAfterMarker(txt, postInstallMarker, filteredArpLines);
                    contentChanged = true;
                    log.Add("Injected ARP flag command(s) after Post-Installation marker");
                }
                else log.Add("ARP flags already present in script for all apps - skipped");
            }
        }

        // Always update AppProcessesToClose when the option is enabled
        if (addCloseAppsCommandToPs1 && close.Count > 0)
        {
            // E.g. close ["app", "Tool"] gives "@('app', 'Tool')".
            var procsVal = "@('" + string.Join("', '", close) + "')";
            // Every line that starts with AppProcessesToClose = keeps that prefix, and the rest of
            // the line is replaced, e.g. "    AppProcessesToClose = @()" becomes "
            // AppProcessesToClose = @('app', 'Tool')".
            var updated  = Regex.Replace(txt,
                @"(?m)^(\s*AppProcessesToClose\s*=\s*).*$",
                m => m.Groups[1].Value + procsVal,
                RegexOptions.IgnoreCase);
            // Comparing with the old text keeps an unchanged value from marking the script as
            // modified.
            if (updated != txt)
            {
                txt = updated;
                contentChanged = true;
                log.Add($"AppProcessesToClose = {procsVal}");
            }
        }

        // The script is saved as UTF-8 with a byte-order mark.
        if (contentChanged)
            File.WriteAllText(scriptPath, txt, new UTF8Encoding(true));

        return log;
    }

    /* ---- Helper: true if searchText appears within 500 chars following the marker ---- */
    private static bool SectionContains(string content, string marker, string searchText)
    {
        // Only the first occurrence of the marker, matched case-insensitively, is examined; a
        // missing marker counts as "not present".
        var markerIdx = content.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIdx < 0) return false;
        const int searchWindowChars = 500; // ~10-15 lines of typical PS code
        // The window starts at the marker itself and is cut at the end of the text, e.g. a marker
        // at index 1000 in 1200 characters gives a 200-character window.
        var windowEnd = Math.Min(markerIdx + searchWindowChars, content.Length);
        var window = content.Substring(markerIdx, windowEnd - markerIdx);
        return window.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /* ---- Helper: inject one line immediately after the first line containing marker ---- */
    private static string InjectAfterMarker(string content, string marker, string lineToInject)
    {
        // Splitting on '\n' alone keeps any '\r' at the end of existing lines, and joining with
        // '\n' restores the original separators; inserted lines carry no '\r'.
        var lines = content.Split('\n').ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                lines.Insert(i + 1, lineToInject);
                return string.Join("\n", lines);
            }
        }
        // Only the first line that contains the marker receives the line.
        return content; // marker not found
    }

    /* ---- Helper: insert a command + comment at the drop cursor position ---- */
    /* Inserts comment + command at the nearest blank seam around dropLine,
       adding a blank line above and below only where none is present. */
    private static string InjectAtDropLine(string content, int dropLine, string installMarker,
                                           string comment, string cmd)
    {
        // Content split this way always yields at least one line, so the index chosen below is
        // never negative.
        var lines = content.Split('\n').ToList();

        // Clamp dropLine to the script's lines
        int bestSeam = dropLine >= 0 && dropLine < lines.Count ? dropLine : lines.Count - 1;

        // A drop on the marker line clears the blanks after it; since the marker line is not
        // blank, one blank is then added above and below the command.
        if (lines[bestSeam].Contains(installMarker, StringComparison.OrdinalIgnoreCase))
        {
            // Dropped on the marker itself: remove ALL blank lines immediately after marker
            while (bestSeam + 1 < lines.Count && lines[bestSeam + 1].Trim() == "")
                lines.RemoveAt(bestSeam + 1);
        }
        else
        {
            // Snap to the start of a contiguous blank run
            while (bestSeam > 0 && (lines[bestSeam].Trim() == "" && lines[bestSeam - 1].Trim() == ""))
                bestSeam--;
        }

        // Inject: [blank] comment, command, [blank] — only add blanks when none exist there
        var toInsert = new List<string>();
        bool hasBlankAbove = lines[bestSeam].Trim() == "";
        bool hasBlankBelow = bestSeam + 1 < lines.Count && lines[bestSeam + 1].Trim() == "";
        if (!hasBlankAbove) toInsert.Add("");
        toInsert.Add(comment);
        toInsert.Add(cmd);
        if (!hasBlankBelow) toInsert.Add("");
        // Inserting in reverse at the same index leaves the block in its original order.
        for (int k = toInsert.Count - 1; k >= 0; k--)
            lines.Insert(bestSeam + 1, toInsert[k]);

        return string.Join("\n", lines);
    }

    /* ---- Helper: inject multi-line block after first line containing marker ---- */
    /* Guarantees exactly one blank line between marker and first injected line.
       The trailing blank line is supplied by the caller. */
    private static string InjectLinesAfterMarker(string content, string marker,
                                                 IList<string> linesToInject)
    {
        // An empty block returns the content unchanged.
        if (linesToInject.Count == 0) return content;
        var lines = content.Split('\n').ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                // Remove all existing blank lines between marker and next non-blank line
                while (i + 1 < lines.Count && lines[i + 1].Trim() == "")
                    lines.RemoveAt(i + 1);
                // Build block: [blank] + lines - insert in reverse
                var block = new List<string> { "" };
                // E.g. marker, "", "", "X" with [cmd1, ""] becomes marker, "", cmd1, "", "X".
                block.AddRange(linesToInject);
                // Trailing blank ensured by caller
                for (int k = block.Count - 1; k >= 0; k--)
                    lines.Insert(i + 1, block[k]);
                return string.Join("\n", lines);
            }
        }
        // When no line contains the marker the content is returned unchanged.
        return content;
    }

    // Full paths of the files under dir (all subfolders) matching pattern, ordered by their
    // path relative to dir.
    private static IEnumerable<string> EnumerateFilesRelative(string dir, string pattern)
    {
        // A missing folder yields an empty sequence instead of an exception.
        if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
        // Sorting by relative path, ignoring case, gives the commands a fixed order regardless of
        // what the file system returns.
        return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories)
                        .OrderBy(f => GetRelativePath(dir, f), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The uninstall line for a driver. pnputil deletes a driver by its driver-store name
    /// (oemNN.inf), which the target machine gives it at install, so it is looked up there.
    /// </summary>
    internal static string DriverUninstallLine(string infFileName) =>
        $"    Get-WindowsDriver -Online | Where-Object {{ $_.OriginalFileName -like '*\\{infFileName.Replace("'", "''")}' }} | ForEach-Object {{ Start-ADTProcess -FilePath \"pnputil.exe\" -ArgumentList \"/delete-driver $($_.Driver) /uninstall /force\" -WindowStyle \"Hidden\" }}";

    /* ---- Helper: make path relative to base (falls back to filename if not under base) ---- */
    private static string GetRelativePath(string basePath, string filePath)
    {
        // A file directly in the base folder returns its bare name, e.g. C:\Pkg\Files\a.msi gives
        // "a.msi".
        var fileDir = Path.GetDirectoryName(filePath) ?? basePath;
        if (string.Equals(fileDir, basePath, StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(filePath);
        // A path outside the base gets a result with ".." segments from Path.GetRelativePath; the
        // bare file name is used only when that call throws.
        try { return Path.GetRelativePath(basePath, filePath); }
        catch { return Path.GetFileName(filePath); }
    }

    /* ---- Helper: read ProductCode from MSI Property table via STA thread ---- */
    /* WindowsInstaller COM must run on an STA thread to avoid threading issues.
       We use a dedicated STA thread and join it synchronously - safe to call from
       any thread including background thread-pool threads. */
    private static string ReadMsiProductCode(string msiPath)
    {
        // The result is written on the worker thread and read only after Join, so the caller sees
        // the final value.
        string result = "";
        var t = new Thread(() =>
        {
            object? installer = null;
            object? db        = null;
            object? view      = null;
            try
            {
                // A machine without the Windows Installer ProgID leaves the result empty.
                var instType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                if (instType is null) return;
                installer    = Activator.CreateInstance(instType);
                const int msiOpenDatabaseModeReadOnly = 0;
                db           = instType.InvokeMember("OpenDatabase",
                               System.Reflection.BindingFlags.InvokeMethod,
                               null, installer, new object[] { msiPath, msiOpenDatabaseModeReadOnly });
                // The query returns the Value column of the ProductCode row from the MSI's
                // Property table.
                view         = db!.GetType().InvokeMember("OpenView",
                               System.Reflection.BindingFlags.InvokeMethod,
                               null, db, new object[] { "SELECT Value FROM Property WHERE Property='ProductCode'" });
                var viewType = view!.GetType();
                viewType.InvokeMember("Execute", System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                // Fetch yields null when the table has no ProductCode row, leaving the result
                // empty.
                var rec      = viewType.InvokeMember("Fetch",
                               System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                if (rec != null)
                {
                    var recType = rec.GetType();
                    // StringData field 1 is the first and only selected column, Value.
                    result = recType.InvokeMember("StringData",
                              System.Reflection.BindingFlags.GetProperty, null, rec, new object[] { 1 }) as string ?? "";
                    result = result.Trim();
                    Marshal.ReleaseComObject(rec);
                }
            }
            catch { }
            finally
            {
                // COM objects are released in reverse order of creation, each guarded so one
                // failed release does not skip the others.
                if (view      != null) { try { Marshal.ReleaseComObject(view);      } catch { } }
                if (db        != null) { try { Marshal.ReleaseComObject(db);        } catch { } }
                if (installer != null) { try { Marshal.ReleaseComObject(installer); } catch { } }
            }
        });
        // The apartment state must be set before Start; the thread is marked background so it
        // cannot keep the process alive.
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        // Join blocks the caller with no timeout until the COM work finishes.
        t.Join();
        return result;
    }
}
