using System;
using System.Text;
using System.IO;
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using System.Windows.Shapes;
using Path = System.IO.Path;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Win32;
namespace SwiftPack.Views
{
public partial class ValidateSourcePage : Page
{
    private void CreateMsi(string srcPath, string outputDir, string productName, string appName = "", string appVendor = "", string appVersion = "", Window progressWin = null)
    {
        // Per-build diagnostic log so "create" failures are diagnosable without guessing.
        string baseName = BuildStandardBaseName(appVendor, appName, appVersion);
        // The log lives in the temp folder and is keyed by vendor/name/version, so each build of
        // the same app overwrites its previous log.
        string logPath = Path.Combine(Path.GetTempPath(), "CreateMSI_" + baseName + ".log");
        // The log is started fresh, as UTF-8 without a BOM. A logging failure is swallowed and
        // never stops the build.
        try { File.WriteAllText(logPath,
            "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] === CreateMsi START  out=" + outputDir + "  name=" + productName + " ===" + Environment.NewLine,
            new System.Text.UTF8Encoding(false)); } catch { }
        // Every log write is best-effort. This helper is also passed to AuthorMinimalUi so its
        // steps land in the same log.
        void Log(string m) { try { File.AppendAllText(logPath, "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + m + Environment.NewLine, new System.Text.UTF8Encoding(false)); } catch { } }
        // The outcome of a build step goes to the footer and the log; the caller's progress
        // window closes through HideProgressOverlay (UI thread).
        void ShowStepFooter(int step, string message) { SetFooterStatus(message); Log("footer (step " + step + "): " + message); }
        void HideProgressOverlay() { try { progressWin?.Close(); } catch { } }
        // The built package's snapshot is the current capture, written in the .svr format.
        void WriteSnapshotFromCurrentMsi(string qasnapPath) => WriteQasnap(qasnapPath, false);
        try
        {
            Log("collect included items");
            // Clears per-build directory state left over from a previous run.
            _programMenuDirIdByPath.Clear(); _programMenuDirCounter = 0;
            var items = _allItems.Values.Where(i => i.IsIncluded).ToList();
            // Identity fields: an explicit value wins; otherwise the captured ARP registry
            // values (DisplayName / DisplayVersion / Publisher) are used.
            var arpProduct = items.FirstOrDefault(i => i.Category=="Registry" && i.Value=="DisplayName")?.Data;
            var arpVersion = items.FirstOrDefault(i => i.Category=="Registry" && i.Value=="DisplayVersion")?.Data;
            var arpVendor  = items.FirstOrDefault(i => i.Category=="Registry" && i.Value=="Publisher")?.Data;
            // Fallback order: explicit value, then captured ARP value, then a default. For
            // example, an empty appName with DisplayName "Foo" gives "Foo"; with neither,
            // productName is used.
            string pName = string.IsNullOrWhiteSpace(appName)    ? (arpProduct ?? productName) : appName;
            if (string.IsNullOrWhiteSpace(pName)) pName = productName;
            string pVer  = string.IsNullOrWhiteSpace(appVersion) ? (arpVersion ?? "1.0.0")     : appVersion;
            // The version is sanitised after the fallback, so captured and default values are
            // normalised too.
            pVer = SanitiseMsiVersion(pVer);
            string pMfr  = string.IsNullOrWhiteSpace(appVendor)  ? (arpVendor  ?? "Unknown")   : appVendor;
            if (string.IsNullOrWhiteSpace(pMfr)) pMfr = "Unknown";
            Log($"metadata: name='{pName}' ver='{pVer}' mfr='{pMfr}'");

            // A new ProductCode on every build, while UpgradeCode stays stable. Each build is a
            // distinct product found through the Upgrade table.
            string productCode  = NewGuidBraced();
            // UpgradeCode must be STABLE across builds of the same product: MSI's upgrade
            // detection keys on UpgradeCode, so a fresh GUID every build would make every
            // rebuild look like a separate product. Derive it from name+manufacturer so
            // rebuilds of the same app are recognized as upgrades.
            string upgradeCode  = StableUpgradeGuid(pName, pMfr);
            // Used as the package code in summary information, so every built file is unique.
            string revisionGuid = NewGuidBraced();
            Log("UpgradeCode (stable for '" + pName + "'/'" + pMfr + "'): " + upgradeCode);
            string msiPath = Path.Combine(outputDir, productName + ".msi");
            // The database is opened in Create mode below, so an old package is removed first. A
            // locked file is left in place and the error surfaces from Create.
            if (File.Exists(msiPath)) { try { File.Delete(msiPath); } catch { } }

            Log("stage payload");
            string payloadDir = Path.Combine(outputDir, productName + "_payload");
            // The payload is restaged from scratch so files from an earlier build cannot end up in
            // the cab.
            if (Directory.Exists(payloadDir)) { try { Directory.Delete(payloadDir, true); } catch { } }
            Directory.CreateDirectory(payloadDir);
            var fileRows = new List<MsiFileRow>();
            int fi=0;
            var skipped = new List<string>();
            var exeCandidates = new List<(string fileKey, string sourceAbs)>(); // exes with source path, for icon EMBEDDING
            foreach (var item in items.Where(i => i.Category == "File"))
            {
                try
                {
                    string src = !string.IsNullOrEmpty(item.SourceOnDisk) ? item.SourceOnDisk : item.DisplayPath;
                    if (!File.Exists(src)) { skipped.Add(src + "  — not found on disk"); continue; }
                    // Keys f0, f1, and so on are allocated only after the source is found. They
                    // serve as staged file names, File keys and cab entry names.
                    string fk = "f" + (fi++).ToString();
                    string local = Path.Combine(payloadDir, fk);
                    File.Copy(src, local, true);
                    var fiInfo = new FileInfo(local);
                    // The size is clamped to int.MaxValue because the File row takes an int.
                    fileRows.Add(new MsiFileRow { Key=fk, SourceAbs=local, FileName=Path.GetFileName(item.DisplayPath), Folder=Path.GetDirectoryName(item.DisplayPath)??"", SizeBytes=(int)Math.Min(fiInfo.Length,int.MaxValue) });
                    // The exe's original source path is kept for icon extraction, not the staged
                    // copy.
                    if (item.DisplayPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exeCandidates.Add((fk, src));
                }
                catch (Exception ex) { skipped.Add(item.DisplayPath + "  — " + ex.Message); }
            }
            if (skipped.Count>0) { Log($"skipped {skipped.Count} file(s):"); foreach (var s in skipped) Log("  SKIP "+s); }
            // With no staged files there is nothing to cab, so the build stops before any database
            // is created.
            if (fileRows.Count==0)
            {
                Dispatcher.Invoke(() => ShowStepFooter(0, "No files to pack - all included paths were skipped (see log)."));
                Dispatcher.Invoke(() => HideProgressOverlay());
                VsStyledMessage(null, "Create MSI", "No files were available to stage (source may already be uninstalled).\nMSI not created.", "⚠");
                return;
            }

            Log($"build cab from {fileRows.Count} files");
            string cabPath = Path.Combine(payloadDir, "payload.cab");
            if (!BuildCab(payloadDir, fileRows, cabPath, logPath))
            { Dispatcher.Invoke(() => ShowStepFooter(0,"Could not build the payload cab - see details below.")); Dispatcher.Invoke(() => HideProgressOverlay());
              VsStyledMessage(null, "Create MSI", "Failed to build payload cabinet (makecab).\nMSI not created.", "⚠"); return; }

            Log("create DTF database");
            using (var db = new WixToolset.Dtf.WindowsInstaller.Database(msiPath, WixToolset.Dtf.WindowsInstaller.DatabaseOpenMode.Create))
            {
            Log("schema");
            // Core schema failures are not caught and abort the whole build through the outer
            // catch. Only the standard empty tables below are tolerated.
            foreach (var ddl in MsiSchemaDdl()) db.Execute(ddl);
            // Standard MSI tables, created empty; a table that fails is logged and skipped.
            int stdOk = 0, stdSkip = 0;
            foreach (var ddl in MsiStandardEmptyTablesDdl())
            {
                try { db.Execute(ddl); stdOk++; }
                catch (Exception stdEx) { stdSkip++; Log("  standard table skipped (" + stdEx.Message + "): " + ddl); }
            }
            Log("standard tables: " + stdOk + " created" + (stdSkip > 0 ? ", " + stdSkip + " skipped" : ""));
            Log("property table");
            InsertProperty(db, "ProductName", pName);
            InsertProperty(db, "ProductVersion", pVer);
            InsertProperty(db, "ProductCode", productCode);
            InsertProperty(db, "UpgradeCode", upgradeCode);
            InsertProperty(db, "Manufacturer", pMfr);
            // Product language fixed to en-US (1033).
            InsertProperty(db, "ProductLanguage", "1033");
            // ALLUSERS=1 makes this a per-machine install, which matches the HKLM and Program
            // Files destinations.
            InsertProperty(db, "ALLUSERS",       "1");

            // Directory roots (canonical names referenced by file paths starting with these tokens)
            Log("directory roots");
            // TARGETDIR is the required root. The "." default dirs leave the standard folder names
            // to resolve to their system locations.
            InsertDirectory(db, "TARGETDIR",            null, "SourceDir");
            InsertDirectory(db, "ProgramFiles64Folder", "TARGETDIR", ".");
            InsertDirectory(db, "ProgramFilesFolder",   "TARGETDIR", ".");
            InsertDirectory(db, "LocalAppDataFolder",   "TARGETDIR", ".");
            InsertDirectory(db, "AppDataFolder",        "TARGETDIR", ".");
            InsertDirectory(db, "CommonAppDataFolder",  "TARGETDIR", ".");
            InsertDirectory(db, "ProgramMenuFolder",    "TARGETDIR", ".");
            InsertDirectory(db, "DesktopFolder",        "TARGETDIR", ".");

            // Create a Directory row for each unique folder path used by files
            var dirIdByPath = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            int dirCounter=0;

            string EnsureDir(string absoluteFolder)
            {
                absoluteFolder = absoluteFolder.TrimEnd('\\');
                if (string.IsNullOrEmpty(absoluteFolder))
                    return "ProgramFiles64Folder";

                if (dirIdByPath.TryGetValue(absoluteFolder, out string? existing))
                    return existing;

                var (standardId, standardPath) = MapToStandardDir(absoluteFolder);
                string relative, parentId, pathKey;

                // Folders outside every standard directory hang under a single WindowsVolume row,
                // created once and cached under the "WINVOL_ROOT" key. The drive root is stripped,
                // so "D:\Tools\Bin" becomes the segments "Tools" and "Bin", keyed as
                // "WINVOL_ROOT\Tools" and "WINVOL_ROOT\Tools\Bin". Folders on different drives
                // with the same relative path therefore share ids.
                if (standardPath == null)
                {
                    if (!dirIdByPath.TryGetValue("WINVOL_ROOT", out string? volumeId))
                    {
                        volumeId = "WindowsVolume";
                        InsertDirectory(db, volumeId, "TARGETDIR", ".");
                        dirIdByPath["WINVOL_ROOT"] = volumeId;
                    }
                    parentId = volumeId;
                    pathKey = "WINVOL_ROOT";
                    string driveRoot = Path.GetPathRoot(absoluteFolder) ?? "";
                    relative = driveRoot.Length > 0 && absoluteFolder.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase)
                        ? absoluteFolder.Substring(driveRoot.Length).Trim('\\')
                        : absoluteFolder.Trim('\\');
                }
                else
                {
                    parentId = standardId;
                    pathKey = standardPath;
                    // If the folder does not start with the standard path, only its leaf name is
                    // placed under the standard directory.
                    relative = standardPath.Length > 0 && absoluteFolder.StartsWith(standardPath, StringComparison.OrdinalIgnoreCase)
                        ? absoluteFolder.Substring(standardPath.Length).Trim('\\')
                        : Path.GetFileName(absoluteFolder);
                }

                if (!string.IsNullOrEmpty(relative))
                {
                    // Each segment gets one row, reused across calls through its cumulative key.
                    // New ids are sequential, so with the counter at 0, "Tools\Bin" gives d0 with
                    // d1 inside it. The segment name goes through MsiSafeDefaultDir.
                    foreach (string segment in relative.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                    {
                        pathKey = pathKey.Length == 0 ? segment : pathKey + "\\" + segment;
                        if (!dirIdByPath.TryGetValue(pathKey, out string? dirId))
                        {
                            dirId = "d" + dirCounter++;
                            InsertDirectory(db, dirId, parentId, MsiSafeDefaultDir(segment));
                            dirIdByPath[pathKey] = dirId;
                        }
                        parentId = dirId;
                    }
                }

                // The full folder is also cached against its deepest id, so a repeat call returns
                // from the early lookup.
                dirIdByPath[absoluteFolder] = parentId;
                return parentId;
            }

            // Single flat feature
            InsertFeature(db, "MainFeature", pName);

            Log("components/files");
            // File sequences start at 1 and increase by one per file. Media LastSequence relies on
            // this.
            int seq = 1;
            int compCounter = 0;
            var keyToComp = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); // track which file → which component (for service binding)
            foreach (var fr in fileRows)
            {
                string dirId = EnsureDir(fr.Folder);
                // One component per file, with the file itself as key path. keyToComp lets
                // services attach to the component that owns their binary.
                string comp  = "c" + (compCounter++).ToString();
                keyToComp[fr.Key] = comp;
                InsertComponent(db, comp, NewGuidBraced(), dirId, fr.Key);
                InsertFeatureComponent(db, "MainFeature", comp);
                InsertFile(db, fr.Key, comp, MsiSafeFileName(fr.FileName), fr.SizeBytes, seq++);
            }
            // Application icon, used by Add/Remove Programs (ARPPRODUCTICON), taken from
            // one of the staged executables.
            Log("icon");
            string iconStreamName = null;          // fixed MSI icon id when set
            try
            {
                (string fileKey, string sourceAbs)? chosenExe = null;
                // Scoring sorts descending and takes the first. Any exe with an icon (100000)
                // outranks every exe without one, because the size term is capped at 90000. The
                // name match (1000) is weaker than size differences over about 1000 KB. For
                // example, a 5 MB exe with no name match scores 5120, which beats a 200 KB exe
                // whose name matches (1000 + 200 = 1200).
                if (exeCandidates.Count > 0)
                {
                    // Prefer an exe that has an icon, then one whose filename matches the
                    // product name, then the largest.
                    string productKey = new string((pName ?? "").Where(char.IsLetterOrDigit)
                                                                 .Select(char.ToLowerInvariant).ToArray());
                    chosenExe = exeCandidates.OrderByDescending(e =>
                    {
                        string eKey = new string(Path.GetFileNameWithoutExtension(e.sourceAbs)
                                        .Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
                        int score = 0;
                        if (ExeHasIcon(e.sourceAbs)) score += 100000;
                        if (productKey.Length > 0 && (eKey.Contains(productKey) || productKey.Contains(eKey))) score += 1000;
                        // Size counts in whole KB, capped at 90000, so a 2 MB file adds 2048. An
                        // unreadable file simply adds nothing.
                        try { score += (int)Math.Min(new FileInfo(e.sourceAbs).Length / 1024L, 90000L); } catch { }
                        return score;
                    }).First();
                }
                if (chosenExe != null && File.Exists(chosenExe.Value.sourceAbs))
                {
                    iconStreamName = "appicon.exe";
                    InsertIcon(db, iconStreamName, chosenExe.Value.sourceAbs);
                    InsertProperty(db, "ARPPRODUCTICON", iconStreamName);
                    Log("  icon from " + Path.GetFileName(chosenExe.Value.sourceAbs) + " → " + iconStreamName);
                }
                else
                {
                    iconStreamName = null;
                    Log("  no exe available for icon");
                }
            }
            catch (Exception iex)
            {
                // Icon embed is best-effort — never abort the build over the icon.
                iconStreamName = null;
                Log("  icon skipped: " + iex.Message);
            }

            // Registry rows go to one synthesized component under ProgramFiles64Folder.
            Log("registry");
            string ownAppNorm = new string((pName ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            // Drops the captured Add/Remove Programs values that belong to this app. The installed
            // product writes its own entry, and the same predicate is counted on the next line
            // only for the log. Unnamed and "(Default)" values are not authored either.
            var regItems = items.Where(i => i.Category=="Registry" && !string.IsNullOrEmpty(i.Value) && i.Value != "(Default)" && !(i.Category=="Registry" && CoreLib.MsiSanitizeCore.SkipOwnArpRegistry(i.DisplayPath ?? i.Data, ownAppNorm))).ToList();
            int regSkippedAlreadyArp = items.Count(i => i.Category=="Registry" && CoreLib.MsiSanitizeCore.SkipOwnArpRegistry(i.DisplayPath ?? i.Data, ownAppNorm));
            if (regSkippedAlreadyArp > 0) Log($"  skipped {regSkippedAlreadyArp} ARP/Uninstall registry value(s) for this app to avoid a duplicate Add/Remove entry");
            if (regItems.Count > 0)
            {
                InsertComponent(db, "cReg", NewGuidBraced(), "ProgramFiles64Folder", null);
                InsertFeatureComponent(db, "MainFeature", "cReg");
                // Registry hive codes: 0=HKCR, 1=HKCU, 2=HKLM, 3=HKU
                int regIndex=0;
                foreach (var r in regItems)
                {
                    // Anything not recognised as HKLM, HKCR or HKU, including HKEY_CURRENT_USER,
                    // is written as hive 1.
                    int hive = r.DisplayPath.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? 2 :
                               r.DisplayPath.StartsWith("HKEY_CLASSES_ROOT",  StringComparison.OrdinalIgnoreCase) ? 0 :
                               r.DisplayPath.StartsWith("HKEY_USERS",         StringComparison.OrdinalIgnoreCase) ? 3 : 1;
                    // Strips the hive segment. For example, "HKEY_LOCAL_MACHINE\Software\Foo"
                    // becomes "Software\Foo".
                    string subKey = string.Join("\\", r.DisplayPath.Split('\\').Skip(1));
                    InsertRegistry(db, "r" + (regIndex++).ToString(), hive, subKey, r.Value, r.Data, "cReg");
                }
            }

            // Shortcuts: each row needs a target in the File table and a component with a
            // registry key path. Items in shortcuts list (Category="Shortcut") come from .lnk parsing.
            Log("shortcuts");
            var lnkItems = items.Where(i => i.Category=="Shortcut").ToList();
            if (lnkItems.Count > 0)
            {
                // Build a lookup: target absolute path → File.Key (so we can point [#f-key] at it)
                var targetByAbs = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                foreach (var fr in fileRows)
                {
                    // The key is rebuilt the same way services match below. A resolved .lnk target
                    // only hits when its absolute path equals Folder + FileName.
                    string absKey = Path.Combine(fr.Folder, fr.FileName);
                    targetByAbs[absKey] = fr.Key;
                }
                // One component per shortcut folder, not per shortcut.
                var folderComps = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                int fcIdx = 0, scIdx = 0;
                // Icons already authored for shortcuts, by source: (msiIconName, IconIndex).
                var iconBySource = new Dictionary<string,(string Name,int Index)>(StringComparer.OrdinalIgnoreCase);
                int scIconCounter = 0;
                // Resolves a shortcut icon to an Icon table id and index, trying the given location
                // first, then a system icon for web or help documents, then the target file. Any
                // path that fails falls back to the product icon at index 0.
                (string name, int index) PickShortcutIcon(string iconLocation, string targetAbsForFallback, string targetRealName,
                    WixToolset.Dtf.WindowsInstaller.Database msiDb, Dictionary<string,(string Name,int Index)> iconCache, ref int iconCounter)
                {
                    string iconFile = "";
                    int iconIndex = 0;

                    if (!string.IsNullOrWhiteSpace(iconLocation))
                    {
                        // The last comma splits off the index, so commas in the path itself survive. A
                        // comma at position 0 is treated as part of the file name, and an unparsable
                        // index stays 0.
                        int comma = iconLocation.LastIndexOf(',');
                        if (comma > 0)
                        {
                            iconFile = iconLocation.Substring(0, comma).Trim().Trim('"');
                            int.TryParse(iconLocation.Substring(comma + 1).Trim(), out iconIndex);
                        }
                        else
                        {
                            iconFile = iconLocation.Trim().Trim('"');
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(iconFile))
                        iconFile = Environment.ExpandEnvironmentVariables(iconFile);

                    string targetExt = Path.GetExtension(targetRealName).ToLowerInvariant();
                    bool isWebDocument = targetExt == ".url" || targetExt == ".html" || targetExt == ".htm" || targetExt == ".mht";
                    bool isHelpFile = targetExt == ".chm" || targetExt == ".hlp";

                    if (string.IsNullOrWhiteSpace(iconFile) || !File.Exists(iconFile))
                    {
                        if (isWebDocument)
                        {
                            string shell32 = Environment.ExpandEnvironmentVariables("%SystemRoot%\\System32\\SHELL32.dll");
                            if (File.Exists(shell32))
                            {
                                iconFile = shell32;
                                iconIndex = 13;
                            }
                        }
                        else if (isHelpFile)
                        {
                            string helpViewer = Environment.ExpandEnvironmentVariables("%SystemRoot%\\hh.exe");
                            if (File.Exists(helpViewer))
                            {
                                iconFile = helpViewer;
                                iconIndex = 0;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(iconFile) || !File.Exists(iconFile))
                    {
                        if (!string.IsNullOrWhiteSpace(targetAbsForFallback) && File.Exists(targetAbsForFallback))
                        {
                            iconFile = targetAbsForFallback;
                            iconIndex = 0;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(iconFile) || !File.Exists(iconFile))
                        return (iconStreamName, 0);

                    string iconExt = Path.GetExtension(iconFile).ToLowerInvariant();
                    // Only .exe, .dll and .ico files are used as Icon table sources; any other
                    // existing file still falls back to the product icon.
                    if (iconExt != ".exe" && iconExt != ".dll" && iconExt != ".ico")
                        return (iconStreamName, 0);

                    // The cache key is file plus index, so shortcuts sharing one icon reuse a single
                    // Icon row.
                    string sourceKey = iconFile + "|" + iconIndex;
                    if (iconCache.TryGetValue(sourceKey, out var cached))
                        return (cached.Item1, cached.Item2);

                    long size;
                    try
                    {
                        size = new FileInfo(iconFile).Length;
                    }
                    catch
                    {
                        return (iconStreamName, 0);
                    }

                    string storedFile;
                    int storedIndex;
                    // Sources up to 2 MiB (2,097,152 bytes) are embedded whole. Larger ones have just
                    // the requested icon extracted to a .ico in the payload folder, which then uses
                    // index 0.
                    if (size <= 2L * 1024 * 1024)
                    {
                        storedFile = iconFile;
                        storedIndex = iconIndex;
                    }
                    else
                    {
                        // The extracted file name uses the current counter value, and the counter only
                        // advances where the Icon id is made below. The extracted file and its Icon id therefore share a
                        // number, such as scico3.ico and ico3.ico.
                        string extracted = Path.Combine(payloadDir, $"scico{iconCounter}.ico");
                        if (ExtractIconIndexToFile(iconFile, iconIndex, extracted))
                        {
                            storedFile = extracted;
                            storedIndex = 0;
                            iconExt = ".ico";
                        }
                        else
                        {
                            Log($"    icon extract failed ({Path.GetFileName(iconFile)},{iconIndex}) → product fallback");
                            return (iconStreamName, 0);
                        }
                    }

                    // The id keeps the source extension, such as ico0.exe. The counter advances even
                    // if the insert below fails, so ids are never reused.
                    string newIconId = "ico" + iconCounter++ + iconExt;
                    try
                    {
                        InsertIcon(msiDb, newIconId, storedFile);
                        var entry = (newIconId, storedIndex);
                        iconCache[sourceKey] = entry;
                        Log($"    icon source {Path.GetFileName(iconFile)},{iconIndex} → {newIconId} (idx {storedIndex})");
                        return entry;
                    }
                    catch (Exception ex)
                    {
                        Log("    icon source failed (" + Path.GetFileName(iconFile) + "): " + ex.Message);
                        return (iconStreamName, 0);
                    }
                }
                foreach (var sc in lnkItems)
                {
                    // DisplayPath is the folder/name.lnk path; the shortcut name is the
                    // last component with .lnk stripped.
                    var (lnkTargetAbs, lnkArgs, lnkWorkDir, lnkIconPath) = ResolveLnk(sc.DisplayPath);
                    string scBaseName = Path.GetFileNameWithoutExtension(sc.DisplayPath);
                    string targetKey = null;
                    if (!string.IsNullOrEmpty(lnkTargetAbs) && !targetByAbs.TryGetValue(lnkTargetAbs, out targetKey))
                    {
                        // The resolved absolute target may not literally match a staged File
                        // row; fall back to a match on the target's file name.
                        string tgtName = Path.GetFileName(lnkTargetAbs);
                        // When several staged files share a name, the first one in staging order
                        // wins.
                        var fuzzy = fileRows.FirstOrDefault(fr => fr.FileName.Equals(tgtName, StringComparison.OrdinalIgnoreCase));
                        if (fuzzy != null) targetKey = fuzzy.Key;
                    }
                    // If the .lnk pointed at something we didn't stage, fall back to any File
                    // row whose base name matches the shortcut's display name.
                    if (string.IsNullOrEmpty(targetKey))
                    {
                        var fuzzy = fileRows.FirstOrDefault(fr => Path.GetFileNameWithoutExtension(fr.FileName).Equals(scBaseName, StringComparison.OrdinalIgnoreCase));
                        if (fuzzy != null) { targetKey = fuzzy.Key; Log("  shortcut '" + scBaseName + "' matched staged file by base name → " + fuzzy.FileName); }
                    }
                    if (string.IsNullOrEmpty(targetKey))
                    {
                        Log($"  shortcut SKIP (no staged target): {sc.DisplayPath}  (resolved target='{lnkTargetAbs}')");
                        continue;
                    }
                    string fullFolder = Path.GetDirectoryName(sc.DisplayPath) ?? "";
                    string shortcutsDir = EnsureProgramMenuSubDir(db, fullFolder);
                    // Shortcuts in the same Program Menu folder share one component. It is keyed
                    // by the directory id, not by the path text.
                    if (!folderComps.TryGetValue(shortcutsDir, out var compName))
                    {
                        compName = "cSc" + (fcIdx++).ToString();
                        InsertComponent(db, compName, NewGuidBraced(), shortcutsDir, null);
                        InsertFeatureComponent(db, "MainFeature", compName);
                        // A registry value under HKCU serves as the component's key path.
                        InsertRegistry(db, "rk" + compName, +1, $"Software\\{pMfr}\\{pName}\\Shortcuts", compName, "1", compName);
                        folderComps[shortcutsDir] = compName;
                    }
                    string targetName = fileRows.FirstOrDefault(fr=>fr.Key==targetKey)?.FileName ?? "";
                    // Shortcut icon: the shell's icon for the .lnk first, otherwise one picked
                    // from the .lnk's icon path or its target.
                    string scIconName = null; int scIconIndex = 0;
                    try
                    {
                        // The counter advances only when extraction succeeds. A failed attempt
                        // leaves its file name to be reused by the next shortcut.
                        string icoOut = Path.Combine(payloadDir, $"scico{scIconCounter}.ico");
                        if (ExtractShellIconToIco(sc.DisplayPath, icoOut))
                        {
                            string icoName = "ico" + scIconCounter++ + ".ico";
                            InsertIcon(db, icoName, icoOut);
                            scIconName = icoName; scIconIndex = 0;
                            Log("    icon source SHELL(displayed) → " + icoName);
                        }
                    }
                    catch (Exception shellIconEx) { Log("    shell icon failed: " + shellIconEx.Message); }
                    if (scIconName == null)
                    {
                        // scIconCounter is passed by ref, so icon names chosen here continue the
                        // same ico0, ico1 numbering.
                        var picked = PickShortcutIcon(lnkIconPath, lnkTargetAbs, targetName, db, iconBySource, ref scIconCounter);
                        scIconName = picked.name; scIconIndex = picked.index;
                    }
                    InsertShortcut(db, "s" + (scIdx++).ToString(),
                        dir:           shortcutsDir,
                        name:          scBaseName,
                        comp:          compName,
                        target:        $"[#{targetKey}]",
                        arguments:     lnkArgs,
                        iconId:        scIconName,
                        iconIndex:     scIconIndex);
                    Log($"  shortcut: '{scBaseName}' in {shortcutsDir} → [#{targetKey}]" +
                      (string.IsNullOrWhiteSpace(lnkArgs)     ? "" : $" args='{lnkArgs}'") +
                      (string.IsNullOrEmpty(scIconName)       ? "" : $" icon={scIconName},{scIconIndex}"));
                }
            }

            // Service registrations: walk Service items and map their binary source file
            // to the component created above, then emit a ServiceInstall row.
            Log("services");
            var svcItems = items.Where(i => i.Category=="Service").ToList();
            int svcCount = 0;
            foreach (var sv in svcItems)
            {
                // The service binary path must match a File row whose Folder + FileName
                // reconstruct the same absolute path.
                string binary = (sv.DataType ?? "");
                if (string.IsNullOrWhiteSpace(binary)) continue;
                // The match is an exact, case-insensitive comparison of the full path. A service
                // whose binary was not staged gets no rows at all.
                var fileMatch = fileRows.FirstOrDefault(x => string.Equals(Path.Combine(x.Folder,x.FileName), binary, StringComparison.OrdinalIgnoreCase));
                if (fileMatch == null) continue;
                if (!keyToComp.TryGetValue(fileMatch.Key, out string svcComp)) continue;
                // svcCount advances only after both rows are written, so svcN and svccN always
                // pair up with no gaps. A Service row holds the service name in DisplayPath and
                // its display name in Value.
                InsertServiceInstall(db, "svc" + svcCount.ToString(),
                                     name:        sv.DisplayPath,
                                     display:     sv.Value,
                                     startType:   MapServiceStart(sv.Data),
                                     comp:        svcComp);
                // Pair every ServiceInstall with a ServiceControl row.
                InsertServiceControl(db, "svcc" + svcCount.ToString(),
                                     name:        sv.DisplayPath,
                                     comp:        svcComp);
                svcCount++;
            }

            Log("media + sequences");
            // LastSequence is seq - 1, which equals the number of File rows because File sequences
            // run 1..N. The "#" prefix names a stream inside the package; it must match the name
            // imported by ImportCabStream.
            InsertMedia(db, 1, seq-1, "#payload.cab");
            // Upgrade table: rows that set the corresponding properties when an older/newer
            // product with the same UpgradeCode is found.
            // Attributes: 1 = migrate features; 258 = only detect, minimum version inclusive.
            InsertUpgrade(db, upgradeCode, ""     , pVer,  1,    "SWP_OLDERFOUND");
            InsertUpgrade(db, upgradeCode, pVer,   "",     258,  "SWP_NEWERFOUND");
            // IMPORTANT: properties referenced in these conditions must also be whitelisted
            // in SecureCustomProperties.
            InsertProperty(db, "SecureCustomProperties", "SWP_OLDERFOUND;SWP_NEWERFOUND");
            Log("upgrade table authored");
            // Standard MSI InstallExecuteSequence.
            foreach (var (name, cond, order) in InstallExecuteSequenceRows())
                InsertSequence(db, "InstallExecuteSequence", name, cond, order);
            // Minimal InstallUISequence.
            foreach (var (name, cond, order) in InstallUISequenceRows())
                InsertSequence(db, "InstallUISequence", name, cond, order);
            Log(AuthorMinimalUi(db, Log)
                ? "minimal UI authored (ProgressDlg / ExitDialog / FatalError / UserExit)"
                : "minimal UI NOT authored - package installs silently");

            Log("summary information");
            var si = db.SummaryInfo;
            si.CodePage  = 1252;
            si.Title     = pName;
            si.Subject   = pName;
            si.Author    = pMfr;
            si.Keywords  = "Installer";
            si.Comments  = pName;
            si.Template  = "x64;1033";
            si.RevisionNumber   = revisionGuid;
            si.PageCount = 200;                 // minimum MSI version (Windows Installer 2.0)
            si.WordCount = 2;                   // bit0=long filenames, bit1=compressed
            Log("summary set");
            Log("import cab stream");
            // The stream is imported inside the open database before Commit, under the same name
            // the Media row references.
            ImportCabStream(db, cabPath, "payload.cab");
            Log("commit");
            db.Commit();
            Log("commit done");
            }
            // Write a snapshot of the built package next to it. Best-effort - a failure
            // never fails the built MSI.
            try
            {
                string qasnapPath = Path.Combine(outputDir, productName + ".svr");
                // This runs after the using block has closed the database, so the snapshot reads
                // the committed package.
                Dispatcher.Invoke(() => WriteSnapshotFromCurrentMsi(qasnapPath));
                Log("qasnap written: " + qasnapPath);
                // Remove the previously recorded snapshot superseded by this one.
                try
                {
                    if (!string.IsNullOrEmpty(_lastSnapPath)
                        && !string.Equals(_lastSnapPath, qasnapPath, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(_lastSnapPath))
                    { File.Delete(_lastSnapPath); Log("removed stale capture qasnap: " + _lastSnapPath); }
                }
                catch (Exception delEx) { Log("stale qasnap cleanup skipped: " + delEx.Message); }
                // Remembered so the next build can delete this snapshot if its path differs.
                _lastSnapPath = qasnapPath;
            }
            catch (Exception snEx) { Log("qasnap write skipped: " + snEx.Message); }
            // The payload folder is removed only after the cab has been embedded. Deleting it
            // earlier would leave nothing to import.
            try { if (Directory.Exists(payloadDir)) { Directory.Delete(payloadDir, true); Log("payload folder deleted"); } }
            catch (Exception cleanupEx) { Log("payload cleanup skipped: " + cleanupEx.Message); }
            Dispatcher.Invoke(() => HideProgressOverlay());
            // Success is judged only by whether the MSI file exists on disk.
            if (File.Exists(msiPath))
            {
                SetFooterStatus("MSI created: " + msiPath);
                var skippedCopy = skipped.ToList();
                Dispatcher.Invoke(() =>
                {
                    ShowStepFooter(0, "MSI created");
                    ShowMsiResultDialog(msiPath, logPath, skippedCopy, null);
                });
            }
            else
                Dispatcher.Invoke(() => { ShowStepFooter(0, "MSI creation failed - see details below.");
                    ShowMsiResultDialog(msiPath, logPath, skipped.ToList(), "MSI authoring completed but file not found on disk."); });
        }
        catch (Exception ex)
        {
            // Any unhandled step failure is logged with its stack and reported in the footer. The
            // overlay is hidden here because the early returns are not reached.
            Log("EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            Log("STACK: " + ex.StackTrace);
            Dispatcher.Invoke(() => ShowStepFooter(0, "MSI creation failed - see details below."));
            Dispatcher.Invoke(() => HideProgressOverlay());
            Dispatcher.Invoke(() => ShowMsiResultDialog("", logPath, new List<string>(), ex.Message));
        }
    }
}
}
