/*
 * Rewrites an App Deploy Toolkit install script in place. It first patches the session header
 * values and merges AppProcessesToClose from three sources: the list already in the script, the
 * caller's list, and names derived from installers under Files\. It then sorts the files under
 * Files\ by extension into install and uninstall command blocks and injects them after the marker
 * comments. It can also add ARP flag commands after the Post-Installation marker. The script is
 * read once into `content`, each step returns a new string, and the result goes back to disk as
 * UTF-8 with a byte order mark. PatchInvokeScriptForExe runs this whole pass first, then reads the
 * file again to add the installer the user chose, so the first write must land before that second
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.Eventing.Reader;

namespace SwiftPack.Views;

public partial class AutoPackagePage : Page
{
    /// <summary>
    /// Patches the session header of Invoke-AppDeployToolkit.ps1, reads the Files\ subfolder
    /// of the ADT package output, classifies each file into the correct install/uninstall block,
    /// then injects those blocks into the matching markers in the script.
    /// Classification rules:
    ///   *.msi          → Start-ADTMsiProcess (install + uninstall by ProductCode if readable)
    ///   *.msp          → Start-ADTMsiProcess -Action Patch
    ///   *.exe          → Start-ADTProcess with /S (uninstall from the registry UninstallString)
    ///   *.iss          → Start-ADTProcess setup.exe -s -f1
    ///   *.bat          → Start-ADTProcess
    ///   *.reg          → regedit.exe /s
    ///   *.cer          → certutil -addstore / -delstore
    ///   *.inf          → pnputil /add-driver / /delete-driver
    /// </summary>
    private static void PatchInvokeScript(
        string scriptPath, string msiName, string mstName, string productCode,
        string closeApps, StringBuilder log, string appName = "", string appVendor = "",
        string appVersion = "", string appRevision = "", string msiArgumentList = "",
        string additionalArgs = "", bool addMsi = true, bool addMst = true, bool addMsp = true,
        bool addExe = true, bool addBat = true, bool addIss = true, bool addReg = true,
        bool addCer = true, bool addInf = true, AutoPackageConfig? cfg = null)
    {
        // Returns the comment line for an MSI using the registry as source of truth.
        string MsiComment(string msiPath, string pc)
        {
            // The registry is tried first, by ProductCode when one is known; failing that, by the
            // ProductName read from the MSI. A registry hit gives the label Publisher,
            // DisplayName, DisplayVersion, so an entry with Publisher "Vendor", DisplayName "App"
            // and DisplayVersion "2.1" yields "    # Vendor App 2.1". Callers depend on the exact
            // "    # " prefix, because they replace it to insert the words Install or Uninstall.
            var reg = !string.IsNullOrWhiteSpace(pc) ? LookupInstalledByProductCode(pc) : null;
            if (reg == null)
            {
                // A missing property leaves its TryGetValue output null, and the
                // IsNullOrWhiteSpace test then skips the name lookup.
                var props2 = ReadMsiPropertiesSTA(msiPath);
                props2.TryGetValue("ProductName", out var pn2);
                if (!string.IsNullOrWhiteSpace(pn2)) reg = LookupInstalledByExe("", pn2);
            }
            if (reg != null)
            {
                var p = new[] { reg.Publisher, reg.DisplayName, reg.DisplayVersion }
                    .Where(v => !string.IsNullOrWhiteSpace(v));
                // A registry entry with all three values blank is treated like no entry, so
                // control falls through to the MSI's own properties.
                if (p.Any()) return "    # " + string.Join(" ", p);
            }
            // The fallback label comes from the MSI's Manufacturer, ProductName and
            // ProductVersion. When all three are empty, it is just the file name, so this function
            // never returns an empty string.
            var props = ReadMsiPropertiesSTA(msiPath);
            props.TryGetValue("Manufacturer",   out var mfr);
            props.TryGetValue("ProductName",    out var prd);
            props.TryGetValue("ProductVersion", out var pv);
            var msiParts = new[] { mfr, prd, pv }.Where(v => !string.IsNullOrWhiteSpace(v));
            return msiParts.Any()
                ? "    # " + string.Join(" ", msiParts)
                : "    # " + Path.GetFileName(msiPath);
        }

        // When the script file is missing, nothing is patched, nothing is written and nothing is
        // logged.
        if (!File.Exists(scriptPath)) return;

        var content  = File.ReadAllText(scriptPath);
        var scriptDir = Path.GetDirectoryName(scriptPath)!;
        // Files\ sits next to the script. The local functions Rel and GetFiles capture this path,
        // so every relative path written into the script is measured from here.
        var filesDir  = Path.Combine(scriptDir, "Files");

        // ── Patch AppName / AppVendor / AppVersion / AppRevision in the install script header ──
        // Always overwrite — even placeholders like <Publisher> or {{Vendor}} need to be replaced
        if (!string.IsNullOrWhiteSpace(appName))
            content = PatchSessionParam(content, "AppName",    $"'{appName.Replace("'", "''")}'",       log);
        // Each header value is wrapped in PowerShell single quotes with embedded quotes doubled,
        // so a vendor written O'Neil becomes 'O''Neil'. A blank name, vendor or version leaves the
        // header's current value untouched.
        if (!string.IsNullOrWhiteSpace(appVendor))
            content = PatchSessionParam(content, "AppVendor",  $"'{appVendor.Replace("'", "''")}'",     log);
        if (!string.IsNullOrWhiteSpace(appVersion))
            content = PatchSessionParam(content, "AppVersion", $"'{appVersion.Replace("'", "''")}'",    log);
        // Unlike the three values above, AppRevision is always written; a blank revision becomes
        // '01'.
        content = PatchSessionParam(content, "AppRevision", $"'{(string.IsNullOrWhiteSpace(appRevision) ? "01" : appRevision.Replace("'", "''"))}'", log);
        // The script date is always reset to the local date at patch time, in yyyy-MM-dd form.
        content = PatchSessionParam(content, "AppScriptDate", $"'{DateTime.Now:yyyy-MM-dd}'", log);

        // ── Write incremental install name/title (vendor appname appversion appRevision) ──
        if (cfg?.AddInstallName == true || cfg?.AddInstallTitle == true)
        {
            // Each part is trimmed, its inner spaces are removed and empty parts are dropped
            // before joining with underscores. Vendor "My Vendor", name "App", version "1.0" and a
            // blank revision give "MyVendor_App_1.0". The raw revision argument is used here, not
            // the '01' default from the header.
            var incVal = string.Join("_",
                new[] { appVendor, appName, appVersion, appRevision }
                    .Select(s => s?.Trim().Replace(" ", "") ?? "")
                    .Where(s => !string.IsNullOrEmpty(s)));
            if (!string.IsNullOrWhiteSpace(incVal))
            {
                if (cfg?.AddInstallName == true)
                    content = PatchSessionParam(content, "InstallName",  $"'{incVal.Replace("'", "''")}'", log);
                if (cfg?.AddInstallTitle == true)
                    content = PatchSessionParam(content, "InstallTitle", $"'{incVal.Replace("'", "''")}'", log);
            }
        }

        // Extract ALL keys currently in AppProcessesToClose so processes added manually
        // by the user are preserved and not wiped out by a subsequent patch run.
        var existingCloseList = new System.Collections.Generic.List<string>();
        // Captures the text between @( and the first closing parenthesis. The quoted names inside
        // it are then pulled out one by one, so a re-run keeps names a user added by hand.
        var existingCloseMatch = System.Text.RegularExpressions.Regex.Match(
            content, @"AppProcessesToClose\s*=\s*@\(([^)]*)\)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (existingCloseMatch.Success)
        {
            // Extract every 'entry' between the parens, preserving the whole list
            foreach (System.Text.RegularExpressions.Match m in
                System.Text.RegularExpressions.Regex.Matches(existingCloseMatch.Groups[1].Value, @"'([^']+)'"))
            {
                // Names are trimmed, and names that are blank after trimming are discarded.
                var entry = m.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(entry))
                    existingCloseList.Add(entry);
            }
        }

        // Seed the merged list with every existing entry
        var mergedCloseList = new System.Collections.Generic.List<string>(existingCloseList);

        // Merge any caller-supplied processes
        if (!string.IsNullOrWhiteSpace(closeApps))
        {
            // The caller's list is comma separated. A name is added only if no entry of any letter
            // case is already present, so the order is existing names first, then caller names,
            // then derived ones.
            foreach (var p in closeApps.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
                if (!mergedCloseList.Contains(p, StringComparer.OrdinalIgnoreCase))
                    mergedCloseList.Add(p);
        }

        // Auto-derive additional process names from detected installers in Files\.
        if (Directory.Exists(filesDir))
        {
            // These first two scans only feed the counts in the log; the loops below enumerate the
            // folders again.
            log.AppendLine($"  [CloseApps] Scanning filesDir={filesDir}");
            var exesForLog = Directory.GetFiles(filesDir, "*.exe", SearchOption.AllDirectories);
            var msisForLog = Directory.GetFiles(filesDir, "*.msi", SearchOption.AllDirectories);
            log.AppendLine($"  [CloseApps] Found {exesForLog.Length} EXEs, {msisForLog.Length} MSIs");

            foreach (var exe in Directory.GetFiles(filesDir, "*.exe", SearchOption.AllDirectories))
            {
                string exeHint = "";
                // The file's version resource supplies the ProductName used as a registry search
                // hint. Any failure reading it is ignored, and the file stem is used instead.
                try { exeHint = FileVersionInfo.GetVersionInfo(exe).ProductName?.Trim() ?? ""; }
                catch { /* version info unavailable */ }
                if (string.IsNullOrWhiteSpace(exeHint)) exeHint = Path.GetFileNameWithoutExtension(exe);

                var exeReg = LookupInstalledByExe(exe, exeHint);
                // If the registry entry yields no process name, the exe's own stem is used. Every
                // exe under Files\ therefore contributes a name unless that name is already
                // listed.
                string derived = DeriveCloseApps(exeReg);
                if (string.IsNullOrWhiteSpace(derived))
                    derived = Path.GetFileNameWithoutExtension(exe);
                log.AppendLine($"  [CloseApps] EXE={Path.GetFileName(exe)} hint={exeHint} reg={exeReg?.DisplayName ?? "null"} proc={derived}");
                if (!string.IsNullOrWhiteSpace(derived) &&
                    !mergedCloseList.Contains(derived, StringComparer.OrdinalIgnoreCase))
                    mergedCloseList.Add(derived);
            }
            foreach (var msi in Directory.GetFiles(filesDir, "*.msi", SearchOption.AllDirectories))
            {
                var msiP = ReadMsiPropertiesSTA(msi);
                msiP.TryGetValue("ProductCode", out var msiPcVal);
                msiP.TryGetValue("ProductName", out var msiPn);
                // For MSIs the name lookup is tried before ProductCode, the reverse of MsiComment.
                // Unlike the exe loop, there is no file-name fallback, so an MSI with no registry
                // match adds nothing.
                var msiReg = !string.IsNullOrWhiteSpace(msiPn) ? LookupInstalledByExe("", msiPn) : null;
                if (msiReg == null && !string.IsNullOrWhiteSpace(msiPcVal))
                    msiReg = LookupInstalledByProductCode(msiPcVal);
                string msiDerived = DeriveCloseApps(msiReg);
                log.AppendLine($"  [CloseApps] MSI={Path.GetFileName(msi)} name={msiPn} pc={msiPcVal} reg={msiReg?.DisplayName ?? "null"} proc={msiDerived}");
                if (!string.IsNullOrWhiteSpace(msiDerived) &&
                    !mergedCloseList.Contains(msiDerived, StringComparer.OrdinalIgnoreCase))
                    mergedCloseList.Add(msiDerived);
            }
        }

        // With no names at all, the AppProcessesToClose line in the script is left as it is.
        if (mergedCloseList.Count > 0)
        {
            var quoted = string.Join(", ", mergedCloseList.Select(p => $"'{p}'"));
            content = PatchSessionParam(content, "AppProcessesToClose", $"@({quoted})", log);
            log.AppendLine($"  CloseApps: {string.Join(", ", mergedCloseList)}");
        }

        // Without Files\ there is nothing to classify, but the header edits made so far still have
        // to be saved before returning.
        if (!Directory.Exists(filesDir))
        {
            // No Files folder — still save any initial-param patches that were applied above
            File.WriteAllText(scriptPath, content, new UTF8Encoding(true));
            return;
        }

        // Classify files in Files\ by extension
        var msiFiles = GetFiles("*.msi");
        var mspFiles = GetFiles("*.msp");
        var exeFiles = GetFiles("*.exe");
        var batFiles = GetFiles("*.bat");
        var issFiles = GetFiles("*.iss");
        var regFiles = GetFiles("*.reg");
        var cerFiles = GetFiles("*.cer");
        var infFiles = GetFiles("*.inf");

        // ── Build install + uninstall blocks ──────────────────────────────
        var installBlock   = new StringBuilder();
        var uninstallBlock = new StringBuilder();

        // MSI
        if (addMsi)
        foreach (var msi in msiFiles)
        {
            // The path relative to Files\, for example sub\app.msi, is appended to
            // $adtSession.DirFiles in the generated command.
            var relMsi  = Rel(msi);
            var msiDir  = Path.GetDirectoryName(msi)!;
            var msiBase = Path.GetFileNameWithoutExtension(msi);

            // Read ProductCode from MSI to write an informative stub and uninstall line
            var msiProps   = ReadMsiPropertiesSTA(msi);
            msiProps.TryGetValue("ProductCode", out var msiProductCode);
            // An unreadable MSI gives no ProductCode. The caller's productCode is then used only
            // if this file's name matches msiName, ignoring case.
            var resolvedPc = msiProductCode ?? "";
            // If MSI is unreadable (null) but caller supplied a productCode, try matching by MsiName
            if (string.IsNullOrWhiteSpace(resolvedPc)
                && !string.IsNullOrWhiteSpace(productCode)
                && string.Equals(Path.GetFileName(msi), msiName, StringComparison.OrdinalIgnoreCase))
                resolvedPc = productCode;
            var msiComment = MsiComment(msi, resolvedPc);

            // MST transform lookup — check same dir as MSI first, then Files root, then caller-supplied mstName
            string relMst = "";
            if (addMst)
            {
                // The transform search order is: <msi stem>.mst beside the MSI, the same name at
                // the Files\ root, then mstName beside the MSI, then mstName at the root. For
                // Files\sub\app.msi with only Files\app.mst present, relMst becomes "app.mst".
                var autoMst      = msiBase + ".mst";
                var autoMstInDir = Path.Combine(msiDir, autoMst);
                var autoMstAtRoot = Path.Combine(filesDir, autoMst);
                // A match at the root can use the bare name, because its path relative to Files\
                // is just the file name.
                if (File.Exists(autoMstInDir))      relMst = Rel(autoMstInDir);
                else if (File.Exists(autoMstAtRoot)) relMst = autoMst;

                // caller-supplied mstName takes lowest priority
                if (string.IsNullOrEmpty(relMst) && !string.IsNullOrEmpty(mstName))
                {
                    var mstInDir  = Path.Combine(msiDir, mstName);
                    var mstAtRoot = Path.Combine(filesDir, mstName);
                    if (File.Exists(mstInDir))       relMst = Rel(mstInDir);
                    else if (File.Exists(mstAtRoot)) relMst = mstName;
                }
            }

            if (!string.IsNullOrEmpty(msiComment))
                installBlock.AppendLine(msiComment.Replace("    # ", "    # Install "));
            installBlock.Append($"    Start-ADTMsiProcess -Action 'Install' -FilePath \"$($adtSession.DirFiles)\\{relMsi}\"");
            if (!string.IsNullOrEmpty(relMst))
                installBlock.Append($" -Transforms \"$($adtSession.DirFiles)\\{relMst}\"");
            if (!string.IsNullOrWhiteSpace(msiArgumentList))
                installBlock.Append($" -ArgumentList ('{msiArgumentList}')");
            if (!string.IsNullOrWhiteSpace(additionalArgs))
                installBlock.Append($" -AdditionalArgumentList ('{additionalArgs}')");
            installBlock.AppendLine();
            // The second empty line leaves a blank line between consecutive install commands.
            installBlock.AppendLine();

            // An uninstall command is written only when a ProductCode was resolved; otherwise the
            // MSI gets an install line only.
            if (!string.IsNullOrWhiteSpace(resolvedPc))
            {
                if (!string.IsNullOrEmpty(msiComment))
                    uninstallBlock.AppendLine(msiComment.Replace("    # ", "    # Uninstall "));
                uninstallBlock.AppendLine($"    Start-ADTMsiProcess -Action 'Uninstall' -ProductCode \"{resolvedPc}\"");
                uninstallBlock.AppendLine();
            }

            log.AppendLine($"  MSI Install: {relMsi}" + (string.IsNullOrEmpty(relMst) ? "" : $" +MST:{relMst}"));
        }

        // MSP (patches)
        if (addMsp)
        foreach (var msp in mspFiles)
        {
            // Patches are installed only; no uninstall line is produced for them.
            var rel = Rel(msp);
            var fn  = Path.GetFileName(msp);
            installBlock.AppendLine($"    # Install {fn}");
            installBlock.AppendLine($"    Start-ADTMsiProcess -Action 'Patch' -FilePath \"$($adtSession.DirFiles)\\{rel}\"");
            installBlock.AppendLine();
            log.AppendLine($"  MSP Install: {rel}");
        }

        // EXE installers — accept any .exe found in the Files folder and install with /S.
        // The uninstall line comes from the registry UninstallString, falling back to /S for its arguments.
        // Exes whose stem matches an ISS file are skipped — the ISS block below handles them.
        if (addExe)
        {
            // Holds the stems of the .iss files, so an exe that has a matching .iss is left to the
            // ISS block.
            var issStems = new HashSet<string>(
                issFiles.Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var exe in exeFiles)
            {
                var exeStem = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
                // The skip applies only while ISS handling is on. With addIss false, setup.exe is
                // installed here with /S like any other exe.
                if (addIss && issStems.Contains(exeStem)) continue; // ISS block handles this exe

                var rel = Rel(exe);
                // Provides the "    # ..." label for the exe and the registry uninstall string
                // that matches it, if any.
                var (installComment, uninstallLine) = GetExeTitleAndUninstall(exe);
                var installArgs = " -ArgumentList '/S'";

                if (!string.IsNullOrEmpty(installComment))
                    installBlock.AppendLine(installComment.Replace("    # ", "    # Install "));
                installBlock.AppendLine($"    Start-ADTProcess -FilePath \"$($adtSession.DirFiles)\\{rel}\"{installArgs} -WindowStyle \"Hidden\"");
                installBlock.AppendLine();
                log.AppendLine($"  EXE Install: {rel}");

                // Uninstall strings that call msiexec are not turned into an exe uninstall here,
                // so an MSI-based product installed by an exe gets no uninstall line from this
                // block.
                if (!string.IsNullOrWhiteSpace(uninstallLine)
                    && !uninstallLine.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
                {
                    var (unInstaller, unArgsRaw) = SplitUninstallString(uninstallLine);
                    var unArgs = string.IsNullOrWhiteSpace(unArgsRaw) ? "/S" : unArgsRaw;
                    // The program path is rewritten through
                    // CreatePackagePage.ConvertToEnvSystemDrivePath before it goes into the
                    // script.
                    unInstaller = CreatePackagePage.ConvertToEnvSystemDrivePath(unInstaller);
                    var unLaunchArgs = $" -ArgumentList '{unArgs}'";
                    if (!string.IsNullOrEmpty(installComment))
                        uninstallBlock.AppendLine(installComment.Replace("    # ", "    # Uninstall "));
                    AppendGuardedExeUninstall(uninstallBlock, unInstaller, unLaunchArgs);
                    uninstallBlock.AppendLine();
                    log.AppendLine($"  EXE Uninstall (registry): {unInstaller}");
                }
            }
        }

        // ISS (InstallShield Silent) installers — run setup.exe -s -f1"iss" when setup.exe is a sibling
        if (addIss)
        foreach (var iss in issFiles)
        {
            var issDir  = Path.GetDirectoryName(iss)!;
            var issBase = Path.GetFileNameWithoutExtension(iss);
            // An .iss file is used only when an exe with the same stem sits beside it (setup.iss
            // with setup.exe). Otherwise it is skipped without a log line.
            var setup   = Path.Combine(issDir, issBase + ".exe");
            if (!File.Exists(setup)) continue;

            var relIss   = Rel(iss);
            var relSetup = Rel(setup);
            // The label is written unchanged, without the Install word that the exe and MSI blocks
            // insert.
            var (issInstComment, _) = GetExeTitleAndUninstall(setup);
            if (!string.IsNullOrEmpty(issInstComment))
                installBlock.AppendLine(issInstComment);
            // PowerShell backticks escape the inner quotes, so the answer file path is passed
            // quoted right after -f1.
            installBlock.AppendLine($"    Start-ADTProcess -FilePath \"$($adtSession.DirFiles)\\{relSetup}\" -ArgumentList \"-s -f1`\"$($adtSession.DirFiles)\\{relIss}`\"\" -WindowStyle \"Hidden\"");
            installBlock.AppendLine();
            log.AppendLine($"  ISS Install: {relSetup} + {relIss}");
        }

        // BAT — run anything
        if (addBat)
        foreach (var bat in batFiles)
        {
            var rel = Rel(bat);
            var fn  = Path.GetFileName(bat);
            installBlock.AppendLine($"    # Run {fn}");
            // Batch files are run on install only and never get an uninstall line.
            installBlock.AppendLine($"    Start-ADTProcess -FilePath \"$($adtSession.DirFiles)\\{rel}\" -WindowStyle \"Hidden\"");
            installBlock.AppendLine();
            log.AppendLine($"  BAT Install: {rel}");
        }

        // REG — merge with /s
        if (addReg)
        foreach (var reg in regFiles)
        {
            var rel = Rel(reg);
            var fn  = Path.GetFileName(reg);
            installBlock.AppendLine($"    # Run {fn}");
            // regedit /s imports the .reg file without a prompt. Nothing is written to undo it on
            // uninstall.
            installBlock.AppendLine($"    Start-ADTProcess -FilePath \"regedit.exe\" -ArgumentList \"/s `\"$($adtSession.DirFiles)\\{rel}`\"\" -WindowStyle \"Hidden\"");
            installBlock.AppendLine();
            log.AppendLine($"  REG Install: {rel}");
        }

        // CER — import certificates; resolve friendly name from the cert itself
        if (addCer)
        foreach (var cer in cerFiles)
        {
            var rel  = Rel(cer);
            var fn   = Path.GetFileName(cer);
            // Try to get the friendly/subject name from the certificate metadata
            string header = $"    # Install {fn}";
            // The serial stays empty unless the certificate loads, and an empty serial later means
            // no uninstall line.
            string certSerial = "";
            try
            {
                // Any exception from loading the certificate or opening the store keeps whatever
                // header and serial were already set, at worst the file-name header and an empty
                // serial.
                var xc = new System.Security.Cryptography.X509Certificates.X509Certificate2(cer);
                var certName = xc.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                certSerial = xc.SerialNumber ?? "";
                if (!string.IsNullOrWhiteSpace(certName))
                    header = $"    # Install {certName}";
                // The LocalMachine TrustedPublisher store is opened read-only and searched by
                // thumbprint.
                using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                    "TrustedPublisher",
                    System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                bool alreadyInstalled = store.Certificates.Find(
                    System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint,
                    xc.Thumbprint, false).Count > 0;
                if (alreadyInstalled && !string.IsNullOrWhiteSpace(certName))
                    header = $"    # Install {certName}";
            }
            catch { /* fallback to filename */ }

            installBlock.AppendLine(header);
            installBlock.AppendLine($"    Start-ADTProcess -FilePath \"certutil.exe\" -ArgumentList \"-addstore TrustedPublisher `\"$($adtSession.DirFiles)\\{rel}`\"\" -WindowStyle \"Hidden\"");
            installBlock.AppendLine();
            log.AppendLine($"  CER Install: {rel}");

            // certutil -delstore is given the serial number, so uninstalling a certificate depends
            // on having read one.
            if (!string.IsNullOrWhiteSpace(certSerial))
            {
                // Only the word after the hash changes, so the uninstall label matches the install
                // label.
                var uninstHeader = header.Replace("# Install", "# Uninstall");
                uninstallBlock.AppendLine(uninstHeader);
                uninstallBlock.AppendLine($"    Start-ADTProcess -FilePath \"certutil.exe\" -ArgumentList \"-delstore TrustedPublisher {certSerial}\" -WindowStyle \"Hidden\"");
                uninstallBlock.AppendLine();
                log.AppendLine($"  CER Uninstall: serial={certSerial}");
            }
            else
            {
                log.AppendLine($"  CER: no serial number found - uninstall skipped");
            }
        }

        // INF — driver packages
        if (addInf)
        foreach (var inf in infFiles)
        {
            var rel = Rel(inf);
            var fn  = Path.GetFileName(inf);
            installBlock.AppendLine($"    # Install {fn}");
            // pnputil exit code 512 is accepted as success through -IgnoreExitCodes.
            installBlock.AppendLine($"    Start-ADTProcess -FilePath \"pnputil.exe\" -ArgumentList \"/add-driver `\"$($adtSession.DirFiles)\\{rel}`\" /install /force\" -WindowStyle \"Hidden\" -IgnoreExitCodes '512'");
            installBlock.AppendLine();
            uninstallBlock.AppendLine($"    # Uninstall {fn}");
            // The driver removal line comes from CreatePackagePage.DriverUninstallLine, built from
            // the .inf file name alone.
            uninstallBlock.AppendLine(CreatePackagePage.DriverUninstallLine(fn));
            uninstallBlock.AppendLine();
            log.AppendLine($"  INF Install/Uninstall: {rel}");
        }

        // ── Inject into script ────────────────────────────────────────────
        var installStr   = installBlock.ToString().TrimEnd();
        // TrimEnd drops the blank lines that trail the last command, so the injected text ends on
        // a command.
        var uninstallStr = uninstallBlock.ToString().TrimEnd();

        // PreInstall, PreUninstall and PostUninstall markers are left blank — tech's responsibility.
        if (!string.IsNullOrEmpty(installStr))
            content = InjectAfterComment(content, "## <Perform Installation tasks here>", installStr, log);
        // A block is injected only when it has content, so an empty uninstall section leaves its
        // marker untouched.
        if (!string.IsNullOrEmpty(uninstallStr))
            content = InjectAfterComment(content, "## <Perform Uninstallation tasks here>", uninstallStr, log);

        // ── ARP flags: NoModify / NoRepair / NoRemove ────────────────────────────
        bool doNoModify = cfg?.AddNoModify ?? false;
        bool doNoRepair = cfg?.AddNoRepair ?? false;
        bool doNoRemove = cfg?.AddNoRemove ?? false;

        if (doNoModify || doNoRepair || doNoRemove)
        {
            // The label is vendor, name and version joined by spaces. It is used only when a
            // registry entry's own label turns out blank.
            var appLabel = string.Join(" ", new[] { appVendor, appName, appVersion }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            // For each uninstall hive, read the actual ARP entry to get the real DisplayName
            // string for the comment label rather than relying on appName/appVendor/appVersion.
            var exeHints = new System.Collections.Generic.Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            if (System.IO.Directory.Exists(filesDir))
            {
                // Exe/MSI files as ARP-matching hints — more specific than appName/appVendor/appVersion
                foreach (var exe in System.IO.Directory.GetFiles(filesDir, "*.exe", System.IO.SearchOption.AllDirectories))
                {
                    string exeHint = "";
                    try { exeHint = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductName?.Trim() ?? ""; }
                    catch { /* version info unavailable */ }
                    if (string.IsNullOrWhiteSpace(exeHint)) exeHint = System.IO.Path.GetFileNameWithoutExtension(exe);

                    var exeInfo = LookupInstalledByExe(exe, exeHint);
                    if (exeInfo != null && !string.IsNullOrWhiteSpace(exeInfo.RegKeyPath))
                    {
                        // Normalise gives every path the full hive name, so the same entry found
                        // twice maps to one key and the hive test further down can read it.
                        var norm = Normalise(exeInfo.RegKeyPath);
                        var exeLabelParts = new[] { exeInfo.Publisher, exeInfo.DisplayName, exeInfo.DisplayVersion }
                            .Where(v => !string.IsNullOrWhiteSpace(v));
                        if (!exeHints.ContainsKey(norm))
                            exeHints[norm] = string.Join(" ", exeLabelParts);
                    }
                }
                foreach (var m in System.IO.Directory.GetFiles(filesDir, "*.msi", System.IO.SearchOption.AllDirectories))
                {
                    var mp = ReadMsiPropertiesSTA(m);
                    mp.TryGetValue("ProductCode", out var mpPc);
                    mp.TryGetValue("ProductName", out var mpPn);
                    // Here ProductCode is tried before ProductName, the same order MsiComment
                    // uses.
                    var mReg = !string.IsNullOrWhiteSpace(mpPc) ? LookupInstalledByProductCode(mpPc) : null;
                    if (mReg == null && !string.IsNullOrWhiteSpace(mpPn)) mReg = LookupInstalledByExe("", mpPn);
                    if (mReg != null && !string.IsNullOrWhiteSpace(mReg.RegKeyPath))
                    {
                        var norm = Normalise(mReg.RegKeyPath);
                        var mLabelParts = new[] { mReg.Publisher, mReg.DisplayName, mReg.DisplayVersion }
                            .Where(v => !string.IsNullOrWhiteSpace(v));
                        if (!exeHints.ContainsKey(norm))
                            exeHints[norm] = string.Join(" ", mLabelParts);
                    }
                }
            }
            // Productcode-based lookup — covers MST/MSI packages where the resulting ARP hive path
            // lives in HKCU or a different WOW6432Node slot than the scanned exe hives suggest.
            if (!string.IsNullOrWhiteSpace(productCode))
            {
                // This lookup runs even when the file scans already found entries; its key is
                // added only if it is new.
                var pcInfo = LookupInstalledByProductCode(productCode);
                if (pcInfo != null && !string.IsNullOrWhiteSpace(pcInfo.RegKeyPath))
                {
                    var norm = Normalise(pcInfo.RegKeyPath);
                    var pcLabelParts = new[] { pcInfo.Publisher, pcInfo.DisplayName, pcInfo.DisplayVersion }
                        .Where(v => !string.IsNullOrWhiteSpace(v));
                    if (!exeHints.ContainsKey(norm))
                        exeHints[norm] = string.Join(" ", pcLabelParts);
                }
            }

            // ── Last-resort: direct hive enumeration by AppName ──────────
            // Covers cases where the software was installed outside the Files folder
            // context (e.g. via installer.exe already run on this machine) and
            // neither productCode nor exe ProductName matched the ARP DisplayName.
            if (exeHints.Count == 0 && !string.IsNullOrWhiteSpace(appName))
            {
                log.AppendLine($"  ARP: filesDir/productCode scan found nothing - scanning registry hives by AppName '{appName}'…");
                // The loop variable named bitness holds the root registry key, not a bitness
                // value.
                foreach (var (hive, bitness) in new[]
                {
                    (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",          (Microsoft.Win32.RegistryKey)Microsoft.Win32.Registry.LocalMachine),
                    (@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", (Microsoft.Win32.RegistryKey)Microsoft.Win32.Registry.LocalMachine),
                    (@"Software\Microsoft\Windows\CurrentVersion\Uninstall",           (Microsoft.Win32.RegistryKey)Microsoft.Win32.Registry.CurrentUser),
                })
                {
                    try
                    {
                        using var uk = bitness.OpenSubKey(hive);
                        if (uk == null) continue;
                        foreach (var sub in uk.GetSubKeyNames())
                        {
                            try
                            {
                                using var sk = uk.OpenSubKey(sub);
                                if (sk == null) continue;
                                var dn = sk.GetValue("DisplayName") as string ?? "";
                                if (string.IsNullOrWhiteSpace(dn)) continue;
                                // A match needs either name to contain the other, ignoring case.
                                // AppName "Editor" matches DisplayName "Editor 5 (x64)", and
                                // DisplayName "Editor" also matches AppName "Editor Pro".
                                if (!dn.Contains(appName, StringComparison.OrdinalIgnoreCase) &&
                                    !appName.Contains(dn, StringComparison.OrdinalIgnoreCase)) continue;

                                var pub = sk.GetValue("Publisher") as string ?? "";
                                var ver = sk.GetValue("DisplayVersion") as string ?? "";
                                var hivePrefix = bitness == Microsoft.Win32.Registry.LocalMachine
                                    ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
                                // Builds the key in the same full-hive form that Normalise
                                // produces, for example
                                // HKEY_LOCAL_MACHINE\SOFTWARE\...\Uninstall\<subkey>.
                                var norm = $@"{hivePrefix}\{hive}\{sub}";
                                var label = string.Join(" ", new[] { pub, dn, ver }
                                    .Where(v => !string.IsNullOrWhiteSpace(v)));
                                if (!exeHints.ContainsKey(norm))
                                {
                                    exeHints[norm] = label;
                                    log.AppendLine($"  ARP: found via hive scan → {norm}");
                                }
                            }
                            catch { /* swallow per-subkey read errors */ }
                        }
                    }
                    catch { /* swallow per-hive open errors */ }
                }

                if (exeHints.Count == 0)
                    log.AppendLine($"  ARP: app '{appName}' not found in any uninstall hive on this machine - skipped.");
            }

            if (exeHints.Count > 0)
            {
                // Collects, for each registry entry, one comment line, its Set-ADTRegistryKey
                // lines and a blank separator.
                var rawLines = new System.Collections.Generic.List<string>();
                foreach (var kv in exeHints)
                {
                    var regKeyPath = kv.Key;

                    // Read existing values from registry to check what's already set
                    Microsoft.Win32.RegistryKey? existingKey = null;
                    try {
                        // Parse HKEY_LOCAL_MACHINE\... or HKEY_CURRENT_USER\... prefix
                        var parts = regKeyPath.Split('\\');
                        var hive  = parts[0]; // HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER
                        var subPath = string.Join("\\", parts.Skip(1));
                        var rootKey = hive.Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)
                            ? Microsoft.Win32.Registry.LocalMachine
                            : Microsoft.Win32.Registry.CurrentUser;
                        // The key is opened read-only. If it is missing or cannot be opened,
                        // existingKey stays null and every requested flag counts as unset.
                        existingKey = rootKey.OpenSubKey(subPath);
                    } catch { }

                    var blockSetLines = new System.Collections.Generic.List<string>();
                    if (doNoModify)
                    {
                        // A flag already present in the registry is treated as set whatever its
                        // value is, so only absent values produce a command.
                        if (existingKey?.GetValue("NoModify") == null)
                            blockSetLines.Add($"    Set-ADTRegistryKey -LiteralPath \"{regKeyPath}\" -Name \"NoModify\" -Value \"1\" -Type \"DWord\"");
                        else
                            log.AppendLine($"  NoModify already set in registry for {regKeyPath} - skipped");
                    }
                    if (doNoRepair)
                    {
                        if (existingKey?.GetValue("NoRepair") == null)
                            blockSetLines.Add($"    Set-ADTRegistryKey -LiteralPath \"{regKeyPath}\" -Name \"NoRepair\" -Value \"1\" -Type \"DWord\"");
                        else
                            log.AppendLine($"  NoRepair already set in registry for {regKeyPath} - skipped");
                    }
                    if (doNoRemove)
                    {
                        if (existingKey?.GetValue("NoRemove") == null)
                            blockSetLines.Add($"    Set-ADTRegistryKey -LiteralPath \"{regKeyPath}\" -Name \"NoRemove\" -Value \"1\" -Type \"DWord\"");
                        else
                            log.AppendLine($"  NoRemove already set in registry for {regKeyPath} - skipped");
                    }

                    // The key is only read for the three checks above, so it is released before
                    // the entry's lines are built.
                    existingKey?.Dispose();

                    // An entry whose requested flags are all already in the registry contributes
                    // nothing, not even its comment line.
                    if (blockSetLines.Count == 0) continue; // all flags already set in registry

                    // Use the real DisplayName from the ARP entry as the comment label
                    var rawLabel = kv.Value; // label collected by the scanning loops above
                    if (string.IsNullOrWhiteSpace(rawLabel)) rawLabel = appLabel; // vendor, name and version of the app
                    // The comment must start with "# ARP flags", because the regrouping loop below
                    // finds block starts by that text.
                    var stubComment = string.IsNullOrWhiteSpace(rawLabel)
                        ? "# ARP flags - prevent Modify/Repair/Remove from Add/Remove Programs"
                        : "# ARP flags - " + rawLabel;

                    rawLines.Add($"    {stubComment}");
                    rawLines.AddRange(blockSetLines);
                    rawLines.Add("");
                }
                // trim trailing blank
                while (rawLines.Count > 0 && rawLines[rawLines.Count - 1] == "")
                    rawLines.RemoveAt(rawLines.Count - 1);
                // When every entry was skipped, only this blank line remains and the count stays
                // 1, so nothing is injected and nothing more is logged.
                rawLines.Add(""); // final blank line after all ARP flag blocks

                if (rawLines.Count > 1)
                {
                    // Rebuilds the lines into blocks. Blank lines match neither branch and are
                    // dropped, and FlushArpBlock adds one back after each block it keeps.
                    var filteredArpLines = new System.Collections.Generic.List<string>();
                    var blockComment    = new System.Collections.Generic.List<string>(); // the # comment line
                    var blockSetLines   = new System.Collections.Generic.List<string>(); // Set-ADTRegistryKey lines

                    foreach (var l in rawLines)
                    {
                        if (l.TrimStart().StartsWith("# ARP flags", StringComparison.OrdinalIgnoreCase))
                        {
                            // The block gathered so far is flushed before a new comment starts, so
                            // each comment stays with the Set lines that follow it.
                            FlushArpBlock(blockComment, blockSetLines, filteredArpLines);
                            blockComment.Add(l);
                        }
                        else if (l.TrimStart().StartsWith("Set-ADTRegistryKey", StringComparison.OrdinalIgnoreCase))
                        {
                            blockSetLines.Add(l);
                        }
                    }
                    // Flushes the last block, which has no following comment to trigger it.
                    FlushArpBlock(blockComment, blockSetLines, filteredArpLines);

                    // strip trailing blank before adding final spacer
                    while (filteredArpLines.Count > 0 && filteredArpLines[filteredArpLines.Count - 1] == "")
                        filteredArpLines.RemoveAt(filteredArpLines.Count - 1);

                    if (filteredArpLines.Count > 0)
                    {
                        // Trailing blank line so following commands aren't jammed adjacent
                        filteredArpLines.Add("");
                        var arpBlock = string.Join(Environment.NewLine, filteredArpLines);
                        // ARP commands go after the Post-Installation marker, separate from the
                        // install commands injected earlier.
                        content = InjectAfterComment(content, "## <Perform Post-Installation tasks here>", arpBlock, log);
                        log.AppendLine($"  Injected ARP flag command(s) after Post-Installation marker");
                    }
                    else
                    {
                        // Every block was dropped because the script text already contains each of
                        // its registry paths.
                        log.AppendLine($"  ARP flags already present in script for all apps - skipped");
                    }
                }
            }
            else
            {
                log.AppendLine($"  ARP flags: no matching uninstall registry entry found - skipped");
            }
        }

        // Strips the Files\ prefix and any leading separators, so <script dir>\Files\sub\a.msi
        // becomes sub\a.msi. The argument must lie under filesDir.
        string Rel(string full) => full.Substring(filesDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Searches all subfolders. Files at shallower depth come first, then ordinal path order,
        // so Files\a.exe precedes Files\x\b.exe.
        string[] GetFiles(string pattern)
        {
            if (!Directory.Exists(filesDir))
                return Array.Empty<string>();
            return Directory.GetFiles(filesDir, pattern, SearchOption.AllDirectories)
                .OrderBy(f => Path.GetDirectoryName(f)!.Length).ThenBy(f => f).ToArray();
        }

        void FlushArpBlock(List<string> blockComment, List<string> blockSetLines, List<string> filteredArpLines)
        {
            // A comment block with no set lines is dropped, and so is a block whose keys the
            // script already sets.
            if (blockSetLines.Count > 0 && !blockSetLines.All(l =>
            {
                // Reads the path out of each Set line and checks whether that path text appears
                // anywhere in the script, ignoring case. The check reads the captured `content` at
                // call time, which already includes the injected install and uninstall blocks.
                var match = System.Text.RegularExpressions.Regex.Match(l, "-LiteralPath\\s+\"([^\"]+)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return match.Success && content.Contains(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
            }))
            {
                filteredArpLines.AddRange(blockComment);
                filteredArpLines.AddRange(blockSetLines);
                filteredArpLines.Add("");
            }
            // Both working lists are cleared whether or not the block was kept, so the next block
            // starts empty.
            blockComment.Clear();
            blockSetLines.Clear();
        }

        // Converts the HKLM:\ and HKCU:\ drive forms and the HKLM\ and HKCU\ short forms to full
        // hive names. The HKEY_LOCAL_MACHINE test in the flag loop relies on this form.
        string Normalise(string path) =>
            path.Replace("HKLM:\\", "HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase)
                .Replace("HKCU:\\", "HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase)
                .Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase)
                .Replace("HKCU\\", "HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase);

        // The single write for the normal path; new UTF8Encoding(true) writes a byte order mark
        // before the text.
        File.WriteAllText(scriptPath, content, new UTF8Encoding(true));

    }

    /// <summary>
    /// EXE-source variant of <see cref="PatchInvokeScript"/>: the installer the user chose runs with
    /// its own install arguments and is removed through the chosen uninstaller (or the one the
    /// registry names); every other file in Files\ is classified by PatchInvokeScript, which also
    /// writes the ARP flags.
    /// </summary>
    private static void PatchInvokeScriptForExe(
        string scriptPath, string exeInstallPath, string installArgs, string exeUninstallPath,
        string uninstallArgs, StringBuilder log, string appName, string appVendor, string appVersion,
        bool addMsi, bool addMst, bool addMsp, bool addExe, bool addBat, bool addIss, bool addReg,
        bool addCer, bool addInf, AutoPackageConfig cfg)
    {
        // When the script is missing, neither pass runs and nothing is written.
        if (!File.Exists(scriptPath)) return;
        // The revision already written into the header is handed on, so it is not reset.
        var revMatch = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(scriptPath),
            @"(?m)^\s*AppRevision\s*=\s*'([^']*)'", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Only an .exe main installer gets the dedicated handling below; any other file type is
        // left wholly to the generic pass.
        bool mainIsExe = exeInstallPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        // When the main installer is an exe, exe classification is switched off for the whole of
        // Files\ in the generic pass, so no /S line is written for it or for any other exe.
        // ProductCode, the MSI names and the close list are all passed empty. A missing revision
        // arrives as "" and becomes '01'.
        PatchInvokeScript(scriptPath, "", "", "", "", log, appName, appVendor, appVersion,
            revMatch.Success ? revMatch.Groups[1].Value : "", "", "",
            addMsi, addMst, addMsp, addExe && !mainIsExe, addBat, addIss, addReg, addCer, addInf, cfg);
        // With exe handling off or a non-exe main installer, the generic pass is the whole job.
        if (!mainIsExe || !addExe) return;

        // Reads back the file that the generic pass has just written, so its edits are kept.
        var content  = File.ReadAllText(scriptPath);
        var filesDir = Path.Combine(Path.GetDirectoryName(scriptPath)!, "Files");
        // The copied installer is found by file name anywhere under Files\; if several copies
        // exist, the first one enumerated is used.
        var copied   = Directory.Exists(filesDir)
            ? Directory.GetFiles(filesDir, Path.GetFileName(exeInstallPath), SearchOption.AllDirectories).FirstOrDefault()
            : null;
        if (copied == null)
        {
            log.AppendLine($"  EXE {Path.GetFileName(exeInstallPath)} not found in Files\\ - install line skipped.");
            return;
        }
        var rel = copied.Substring(filesDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // BuildRuleTags supplies the "    # ..." label and the registry uninstall string for the
        // chosen installer.
        var (comment, registryUninstall) = BuildRuleTags(exeInstallPath, appName, appVendor, appVersion);

        var install = new StringBuilder();
        install.AppendLine(comment.Replace("    # ", "    # Install "));
        // Install arguments are single-quoted with embedded quotes doubled; empty arguments drop
        // -ArgumentList entirely.
        var instArgs = string.IsNullOrWhiteSpace(installArgs) ? "" : $" -ArgumentList '{installArgs.Replace("'", "''")}'";
        install.AppendLine($"    Start-ADTProcess -FilePath \"$($adtSession.DirFiles)\\{rel}\"{instArgs} -WindowStyle \"Hidden\"");
        content = InjectAfterComment(content, "## <Perform Installation tasks here>", install.ToString().TrimEnd(), log);
        log.AppendLine($"  EXE Install: {rel} {installArgs}");

        // The chosen uninstaller wins; otherwise the registry's, split into program and arguments.
        string unInstaller = exeUninstallPath, unArgs = uninstallArgs;
        if (string.IsNullOrWhiteSpace(unInstaller) && !string.IsNullOrWhiteSpace(registryUninstall)
            && !registryUninstall.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            var (program, args) = SplitUninstallString(registryUninstall);
            unInstaller = program;
            // Registry arguments fill in only when the user supplied none; a user-chosen
            // uninstaller is used with the user's arguments, even empty ones.
            if (string.IsNullOrWhiteSpace(unArgs)) unArgs = args;
        }
        // When neither the user nor the registry gives an uninstaller (or the registry one is
        // msiexec), no uninstall line is written.
        if (!string.IsNullOrWhiteSpace(unInstaller))
        {
            var uninstall = new StringBuilder();
            uninstall.AppendLine(comment.Replace("    # ", "    # Uninstall "));
            AppendGuardedExeUninstall(uninstall, CreatePackagePage.ConvertToEnvSystemDrivePath(unInstaller),
                string.IsNullOrWhiteSpace(unArgs) ? "" : $" -ArgumentList '{unArgs.Replace("'", "''")}'");
            content = InjectAfterComment(content, "## <Perform Uninstallation tasks here>", uninstall.ToString().TrimEnd(), log);
            log.AppendLine($"  EXE Uninstall: {unInstaller} {unArgs}");
        }
        // Written with a byte order mark, the same as the generic pass.
        File.WriteAllText(scriptPath, content, new UTF8Encoding(true));
    }

    /// <summary>File form of <see cref="PatchSessionParam"/>: patches one header value in the script on disk.</summary>
    private static void PatchSessionParam_Static(string scriptPath, string paramName, string value, StringBuilder log)
    {
        // Reads, patches and rewrites the whole file; a missing file is left alone.
        if (!File.Exists(scriptPath)) return;
        var content = File.ReadAllText(scriptPath);
        File.WriteAllText(scriptPath, PatchSessionParam(content, paramName, value, log), new UTF8Encoding(true));
    }

    // Runs the uninstaller only while it is still on disk, so a product already removed some
    // other way does not fail the uninstall.
    private static void AppendGuardedExeUninstall(StringBuilder block, string unInstaller, string unLaunchArgs)
    {
        // Doubled braces in the interpolated string produce literal { and } in the output, so the
        // script gets If(Test-Path "<path>"){ ... }.
        block.AppendLine($"    If(Test-Path \"{unInstaller}\"){{");
        block.AppendLine($"        Start-ADTProcess -FilePath \"{unInstaller}\"{unLaunchArgs} -WindowStyle \"Hidden\"");
        block.AppendLine("    }");
    }
}
